// Stand-in for the game's visible equipment: VisEquipment shows a character's hand items in its hands and its
// hidden items on its body (back, hip), by cloning the item prefab's model under the joint. The owner's
// Humanoid tells it what to show and it publishes that in the character's ZDO; other clients read it from there.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This interface declares no members here; the game's IMonoUpdater declares the update methods
/// that its central updater calls on each registered instance.
/// </summary>
public interface IMonoUpdater { }

public class VisEquipment : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;

    private ZNetView m_nview;

    // What to show (item hashes, 0 = nothing).
    private int m_rightItem, m_rightItemQuality;
    private int m_leftItem, m_leftItemVariant, m_leftItemQuality;
    private int m_rightBackItem, m_rightBackItemVariant, m_rightBackItemQuality;
    private int m_leftBackItem, m_leftBackItemVariant, m_leftBackItemQuality;

    // What is shown.
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;
    private int m_currentLeftItemHash, m_currentLeftItemVariant;
    private GameObject m_leftItemInstance;
    private int m_currentRightBackItemHash, m_currentRightBackItemVariant;
    private GameObject m_rightBackItemInstance;
    private int m_currentLeftBackItemHash, m_currentLeftBackItemVariant;
    private GameObject m_leftBackItemInstance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public void SetRightItem(int hash, int quality)
    {
        m_rightItem = hash;
        m_rightItemQuality = quality;
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_leftItem = hash;
        m_leftItemVariant = variant;
        m_leftItemQuality = quality;
    }

    internal void SetRightBackItem(int hash, int variant, int quality)
    {
        m_rightBackItem = hash;
        m_rightBackItemVariant = variant;
        m_rightBackItemQuality = quality;
    }

    internal void SetLeftBackItem(int hash, int variant, int quality)
    {
        m_leftBackItem = hash;
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
    }

    /// <summary>
    /// The game's VisEquipment refreshes from CustomUpdate, which is driven through IMonoUpdater,
    /// and it also tracks helmet, armour, hair, beard and other slots; this stub only syncs and
    /// shows the hand and back items, once per LateUpdate.
    /// </summary>
    private void LateUpdate()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            bool owner = m_nview.IsOwner();
            Sync(zdo, owner, "RightItem", ref m_rightItem);
            Sync(zdo, owner, "RightItemQuality", ref m_rightItemQuality);
            Sync(zdo, owner, "LeftItem", ref m_leftItem);
            Sync(zdo, owner, "LeftItemVariant", ref m_leftItemVariant);
            Sync(zdo, owner, "LeftItemQuality", ref m_leftItemQuality);
            Sync(zdo, owner, "RightBackItem", ref m_rightBackItem);
            Sync(zdo, owner, "RightBackItemVariant", ref m_rightBackItemVariant);
            Sync(zdo, owner, "RightBackItemQuality", ref m_rightBackItemQuality);
            Sync(zdo, owner, "LeftBackItem", ref m_leftBackItem);
            Sync(zdo, owner, "LeftBackItemVariant", ref m_leftBackItemVariant);
            Sync(zdo, owner, "LeftBackItemQuality", ref m_leftBackItemQuality);
        }
        SetRightHandEquipped(m_rightItem);
        SetLeftHandEquipped(m_leftItem, m_leftItemVariant);
        SetBackEquipped();
    }

    // The owner writes what changed; everyone else reads.
    private static void Sync(ZDO zdo, bool owner, string key, ref int value)
    {
        if (!owner) value = zdo.GetInt(key);
        else if (zdo.GetInt(key) != value) zdo.Set(key, value);
    }

    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = hash;
        if (hash != 0) m_rightItemInstance = AttachItem(hash, 0, m_rightHand, true, false, m_rightItemQuality);
        return true;
    }

    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash && m_currentLeftItemVariant == variant) return false;
        if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
        m_leftItemInstance = null;
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        if (hash != 0) m_leftItemInstance = AttachItem(hash, variant, m_leftHand, true, false, m_leftItemQuality);
        return true;
    }

    private void SetBackEquipped()
    {
        if (m_currentRightBackItemHash != m_rightBackItem || m_currentRightBackItemVariant != m_rightBackItemVariant)
        {
            if (m_rightBackItemInstance != null) Destroy(m_rightBackItemInstance);
            m_rightBackItemInstance = null;
            m_currentRightBackItemHash = m_rightBackItem;
            m_currentRightBackItemVariant = m_rightBackItemVariant;
            if (m_rightBackItem != 0)
                m_rightBackItemInstance = AttachBackItem(m_rightBackItem, m_rightBackItemVariant, true, m_rightBackItemQuality);
        }
        if (m_currentLeftBackItemHash != m_leftBackItem || m_currentLeftBackItemVariant != m_leftBackItemVariant)
        {
            if (m_leftBackItemInstance != null) Destroy(m_leftBackItemInstance);
            m_leftBackItemInstance = null;
            m_currentLeftBackItemHash = m_leftBackItem;
            m_currentLeftBackItemVariant = m_leftBackItemVariant;
            if (m_leftBackItem != 0)
                m_leftBackItemInstance = AttachBackItem(m_leftBackItem, m_leftBackItemVariant, false, m_leftBackItemQuality);
        }
    }

    // A hidden item's place on the body, by how the item is carried; rightHand tells which hand it came from.
    private GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        Transform joint;
        switch (s.m_attachOverride != ItemDrop.ItemData.ItemType.None ? s.m_attachOverride : s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch: joint = rightHand ? m_backMelee : m_backTool; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: joint = m_backMelee; break;
            case ItemDrop.ItemData.ItemType.Bow: joint = m_backBow; break;
            case ItemDrop.ItemData.ItemType.Shield: joint = m_backShield; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: joint = m_backTwohandedMelee; break;
            case ItemDrop.ItemData.ItemType.Tool: joint = m_backTool; break;
            case ItemDrop.ItemData.ItemType.Attach_Atgeir: joint = m_backAtgeir; break;
            default: return null;
        }
        return AttachItem(hash, variant, joint, false, true, quality);
    }

    // A copy of the prefab's model ("attach" child) under the joint, named after the item.
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        // The variant, quality, enableEquipEffects and backAttach arguments are ignored here; the
        // game's AttachItem uses an attach_back child for back items when the prefab has one,
        // applies the variant to the model and turns on equip effects for hand items.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform model = prefab != null ? prefab.transform.Find("attach") : null;
        if (model == null || joint == null) return null;
        GameObject go = Instantiate(model.gameObject);
        go.name = prefab.name;
        go.transform.SetParent(joint, false);
        go.transform.localPosition = model.localPosition;
        go.transform.localRotation = model.localRotation;
        go.transform.localScale = model.localScale;
        return go;
    }
}
