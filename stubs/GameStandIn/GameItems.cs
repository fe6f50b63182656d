// Stand-in for the game's items: ItemDrop with its ItemData/SharedData, the item types, skills and attack data,
// the item prefab database (ObjectDB), the inventory grid, Vector2i and the stable string hash.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 31 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    // The same value on every run and machine (32-bit FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ (uint)(c & 0xff)) * 16777619;
                h = (h ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)h;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows,
        ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Fishing
    }
}

public class Attack
{
    public bool m_requiresReload;
    // Seconds a reload takes (GetWeaponLoadingTime).
    public float m_reloadTime = 2f;
    // What the attack fires (ammunition): a prefab with the projectile's model.
    public GameObject m_attackProjectile;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, OneHandedWeapon, Bow, Shield, Ammo, TwoHandedWeapon, Torch, Tool,
            Attach_Atgeir, TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            // Where the item is carried when it is not the type's usual place (None: by m_itemType).
            public ItemType m_attachOverride = ItemType.None;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public float GetBaseBlockPower(int quality)
            => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetWeaponLoadingTime()
            => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 0f;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            SharedData s = item.m_shared;
            StringBuilder sb = new StringBuilder();
            sb.Append(s.m_name);
            sb.Append("\n$item_type: ").Append(s.m_itemType);
            if (s.m_skillType != Skills.SkillType.None) sb.Append("\n$item_skilltype: ").Append(s.m_skillType);
            sb.Append("\n$item_quality: ").Append(qualityLevel);
            if (s.m_useDurability)
                sb.Append("\n$item_durability: ").Append(Mathf.CeilToInt(item.m_durability)).Append('/')
                  .Append(Mathf.CeilToInt(s.m_maxDurability));
            if (s.m_itemType == ItemType.Shield)
                sb.Append("\n$item_blockpower: ").Append(item.GetBaseBlockPower(qualityLevel));
            if (s.m_itemType == ItemType.Ammo || item.m_stack > 1)
                sb.Append("\n$item_stack: ").Append(item.m_stack).Append('/').Append(s.m_maxStackSize);
            return sb.ToString();
        }

        // Stand-in only: a new item of the same kind (shared data is shared, as between items of one prefab).
        internal ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            c.m_equipped = false;
            return c;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    // Prefabs live under this inactive object: active themselves, but not in the running world.
    private Transform m_prefabRoot;

    private void Awake()
    {
        instance = this;
        GameObject root = new GameObject("Prefabs");
        root.transform.SetParent(transform, false);
        root.SetActive(false);
        m_prefabRoot = root.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(int hash)
        => m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    // Stand-in only: keeps a prefab; item prefabs are also found by GetItemPrefab (others: e.g. a projectile).
    internal void Register(GameObject prefab, bool item)
    {
        prefab.transform.SetParent(m_prefabRoot, false);
        if (item) m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // The first stack (row by row) of ammunition of that ammo type, optionally of one prefab only.
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_ammoType != ammoName) continue;
            if (matchPrefabName != null && (item.m_dropPrefab == null || item.m_dropPrefab.name != matchPrefabName)) continue;
            if (best == null || item.m_gridPos.y < best.m_gridPos.y
                || (item.m_gridPos.y == best.m_gridPos.y && item.m_gridPos.x < best.m_gridPos.x))
                best = item;
        }
        return best;
    }

    // Stand-in only: puts the item into the first free slot, row by row; false when the grid is full.
    internal bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
                return true;
            }
        return false;
    }
}
