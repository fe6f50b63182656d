// Stand-in for the game's characters: Character (state and poses), Humanoid (hands, hidden items, equipping),
// Player (the local player's input: hide key, controls, mouse look, running, and a small minor-action queue that
// reloads weapons) and ZSyncAnimation (animation triggers, ignored).
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
}

public class Character : MonoBehaviour
{
    protected ZSyncAnimation m_zanim;

    // Stand-in only: the pose the world gives this character (GameWorld.SetPose):
    // none, sit, sleep, swim, shelter, attack, dodge or run.
    internal string m_pose = "none";

    protected Vector3 m_velocity;
    protected bool m_blocking;
    protected bool m_crouching;
    protected float m_attackTimer;
    protected float m_dodgeTimer;

    protected virtual void Awake()
    {
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    public bool IsDead() => false;
    public bool InAttack() => m_pose == "attack" || m_attackTimer > 0f;
    public bool InDodge() => m_pose == "dodge" || m_dodgeTimer > 0f;
    public bool IsBlocking() => m_blocking;
    public bool IsCrouching() => m_crouching;
    public bool IsSwimming() => m_pose == "swim";
    public bool IsOnGround() => m_pose != "swim";
    // Attached to something that holds the body: a bed.
    public bool IsAttached() => m_pose == "sleep";
    public Vector3 GetVelocity() => m_velocity;

    // Whether this character reads the player's input now.
    protected virtual bool TakeInput() => false;

    // Only the local player's messages are shown.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false)
    {
        if (silent || this != Player.m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory(8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    // The right hand's item, else a bow or left two-hander; a shield alone is no weapon.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem);

    // One-handed weapons, torches and tools go to the right hand, shields to the left; two-handed weapons
    // (right) and bows (left) empty the other hand. Drawing a hand item forgets the hidden items.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                item.m_equipped = true;
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (UsesBothHands(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (UsesBothHands(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        OnUnequipped(item);
        SetupVisEquipment(m_visEquipment, false);
    }

    // The hotbar: equip, or unequip what is equipped.
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (!IsItemEquiped(item)) return EquipItem(item);
        UnequipItem(item);
        return true;
    }

    // Puts the hand items away into the hidden slots (shown on the back).
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_rightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem;
        if (right == null && left == null) return false;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand) m_hiddenLeftItem = left;
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    // Draws the hidden items again (those still in the inventory).
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
        SetupVisEquipment(m_visEquipment, false);
    }

    // Tells the visual what is in the hands and what is hidden (carried on the body).
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        ItemDrop.ItemData left = m_leftItem != m_rightItem ? m_leftItem : null;
        ItemDrop.ItemData hiddenLeft = m_hiddenLeftItem != m_hiddenRightItem ? m_hiddenLeftItem : null;
        visEq.SetRightItem(Hash(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 0);
        visEq.SetLeftItem(Hash(left), left != null ? left.m_variant : 0, left != null ? left.m_quality : 0);
        visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem != null ? m_hiddenRightItem.m_variant : 0,
            m_hiddenRightItem != null ? m_hiddenRightItem.m_quality : 0);
        visEq.SetLeftBackItem(Hash(hiddenLeft), hiddenLeft != null ? hiddenLeft.m_variant : 0,
            hiddenLeft != null ? hiddenLeft.m_quality : 0);
    }

    protected virtual void OnUnequipped(ItemDrop.ItemData item) { }

    private static int Hash(ItemDrop.ItemData item)
        => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    private static bool UsesBothHands(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    private const float MouseDegreesPerUnit = 0.2f;

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private ItemDrop.ItemData m_weaponLoaded;
    private Vector3 m_moveDir;
    private bool m_run;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public bool InBed() => m_pose == "sleep";
    public bool IsSleeping() => m_pose == "sleep";
    public bool IsSitting() => m_pose == "sit";
    public bool InEmote() => m_pose == "sit";
    public bool InShelter() => m_pose == "shelter";

    protected override bool TakeInput()
    {
        if (this != m_localPlayer || IsDead()) return false;
        if (InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()) return false;
        return Chat.instance == null || !Chat.instance.HasFocus();
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        bool input = TakeInput();

        // The hide key: keyboard on press, gamepad on release. Hands full: put away; hands empty: draw again.
        if (input && (ZInput.GetButtonDown("Hide") || ZInput.GetButtonUp("JoyHide")))
        {
            if (m_rightItem != null || m_leftItem != null)
            {
                if (!InAttack() && !InDodge()) HideHandItems(false, true);
            }
            else if ((!IsSwimming() || IsOnGround()) && !InDodge())
            {
                ShowHandItems(false, true);
            }
        }

        Vector3 move = Vector3.zero;
        if (input)
        {
            SetMouseLook(ZInput.GetMouseDelta());
            if (Input.GetKey(KeyCode.W)) move.z += 1f;
            if (Input.GetKey(KeyCode.S)) move.z -= 1f;
            if (Input.GetKey(KeyCode.D)) move.x += 1f;
            if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        }
        bool run = input && Input.GetKey(KeyCode.LeftShift);
        if (m_pose == "run")
        {
            move = Vector3.forward;
            run = true;
        }
        SetControls(move.normalized,
            input && Input.GetMouseButtonDown(0), input && Input.GetMouseButton(0),
            input && Input.GetMouseButtonDown(2), input && Input.GetMouseButton(2),
            input && Input.GetMouseButtonDown(1), input && Input.GetMouseButton(1),
            input && Input.GetKeyDown(KeyCode.Space), input && Input.GetKeyDown(KeyCode.LeftControl),
            run, false, false);

        m_attackTimer = Mathf.Max(0f, m_attackTimer - dt);
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        bool running = CheckRun(m_moveDir, dt);
        UpdateActionQueue(dt);
        // The body stays where it is; only the velocity it would move at is kept.
        float speed = (running ? 7f : 4f) * (InMinorActionSlowdown() ? 0.5f : 1f);
        m_velocity = transform.rotation * (m_moveDir * speed);

        // A weapon that needs loading starts reloading as soon as it is in hand and not loaded.
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && m_weaponLoaded != weapon
            && !IsReloadActionQueued())
            QueueReloadAction();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack,
        bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun,
        bool dodge)
    {
        m_moveDir = movedir;
        m_run = run || autoRun;
        m_blocking = block || blockHold;
        if (crouch) m_crouching = !m_crouching;
        if (dodge && !InDodge() && !InAttack()) m_dodgeTimer = 0.5f;
        if ((attack || secondaryAttack) && !InAttack() && !InDodge())
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            bool reload = weapon != null && weapon.m_shared.m_attack.m_requiresReload;
            // A weapon that needs loading fires only loaded, and is empty afterwards.
            if (reload && m_weaponLoaded != weapon) return;
            if (reload) m_weaponLoaded = null;
            m_attackTimer = 0.6f;
        }
    }

    // Turns the body with the mouse's sideways movement.
    public void SetMouseLook(Vector2 mouseLook)
    {
        if (mouseLook.x == 0f) return;
        transform.rotation = Quaternion.AngleAxis(mouseLook.x * MouseDegreesPerUnit, Vector3.up) * transform.rotation;
    }

    // Moving cancels the minor actions (the whole queue); returns whether the player runs.
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (moveDir.magnitude < 0.1f) return false;
        ClearActionQueue();
        return m_run && !IsCrouching();
    }

    public void ClearActionQueue() => m_actionQueue.Clear();

    // A queued minor action (equipping, reloading) slows the player down.
    public bool InMinorActionSlowdown() => m_actionQueue.Count > 0;

    public void QueueReloadAction()
    {
        if (IsReloadActionQueued()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.GetWeaponLoadingTime()
        });
    }

    private bool IsReloadActionQueued()
    {
        foreach (MinorActionData a in m_actionQueue)
            if (a.m_type == MinorActionData.ActionType.Reload) return true;
        return false;
    }

    private void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    // The first queued action runs; when its time is up it is done (a reload loads its weapon).
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload && IsItemEquiped(action.m_item))
            SetWeaponLoaded(action.m_item);
    }

    // A weapon put away is no longer loaded, and its queued actions go.
    protected override void OnUnequipped(ItemDrop.ItemData item)
    {
        if (m_weaponLoaded == item) m_weaponLoaded = null;
        m_actionQueue.RemoveAll(a => a.m_item == item);
    }
}
