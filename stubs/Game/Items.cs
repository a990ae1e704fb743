// Stand-in for the game's ItemDrop (an item lying in the world) and its ItemData / SharedData: plain fields, real clone and stack comparison.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    // ZDO keys the drop keeps its item state under, so the owner's ZDO is the truth Load() reads.
    private const string StackKey = "stack";
    private const string QualityKey = "quality";
    private const string VariantKey = "variant";
    private const string WorldLevelKey = "worldLevel";

    /// <summary>Seconds after spawning before an automatic pickup may take the drop.</summary>
    public float m_autoPickupDelay = 0.5f;

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    public void Awake()
    {
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        // Instantiate copies the component field by field, so a clone would share the prefab's
        // item; each drop gets its own copy (shared data stays shared with the prefab).
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        if (ZdoOrNull() != null)
        {
            if (ZdoOrNull().GetLong(StackKey, -1L) >= 0)
                Load();
            else
                Save();
        }
    }

    public void OnDestroy()
    {
        m_nview = null;
    }

    /// <summary>Reads the item state back from the drop's ZDO, when it has one.</summary>
    public void Load()
    {
        ZDO zdo = ZdoOrNull();
        if (zdo == null || m_itemData == null)
            return;
        m_itemData.m_stack = (int)zdo.GetLong(StackKey, m_itemData.m_stack);
        m_itemData.m_quality = (int)zdo.GetLong(QualityKey, m_itemData.m_quality);
        m_itemData.m_variant = (int)zdo.GetLong(VariantKey, m_itemData.m_variant);
        m_itemData.m_worldLevel = (int)zdo.GetLong(WorldLevelKey, m_itemData.m_worldLevel);
    }

    /// <summary>Writes the item state into the drop's ZDO, when it has one.</summary>
    public void Save()
    {
        ZDO zdo = ZdoOrNull();
        if (zdo == null || m_itemData == null)
            return;
        zdo.Set(StackKey, (long)m_itemData.m_stack);
        zdo.Set(QualityKey, (long)m_itemData.m_quality);
        zdo.Set(VariantKey, (long)m_itemData.m_variant);
        zdo.Set(WorldLevelKey, (long)m_itemData.m_worldLevel);
    }

    /// <summary>Sets the stack (no clamping: a drop may hold an oversized stack) and saves it.</summary>
    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        Save();
    }

    /// <summary>With the auto pickup delay, a fresh drop is refused until m_autoPickupDelay has passed.</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!autoPickupDelay)
            return true;
        return Time.time - m_spawnTime >= m_autoPickupDelay;
    }

    /// <summary>True for a building piece that carries an ItemDrop (not an item to pick up).</summary>
    public bool IsPiece()
    {
        return GetComponent<Piece>() != null;
    }

    private ZDO ZdoOrNull()
    {
        if (m_nview == null)
            m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    private static string PrefabName(string objectName)
    {
        const string cloneSuffix = "(Clone)";
        if (objectName == null)
            return "";
        int at = objectName.IndexOf(cloneSuffix, StringComparison.Ordinal);
        return (at >= 0 ? objectName.Substring(0, at) : objectName).Trim();
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null
                ? new Dictionary<string, string>(m_customData)
                : new Dictionary<string, string>();
            return copy;
        }

        /// <summary>
        /// Items that may share one stack: same item name, quality, variant, world level and custom
        /// data.
        /// </summary>
        public bool IsSameType(ItemData other)
        {
            if (other == null || m_shared == null || other.m_shared == null)
                return false;
            return m_shared.m_name == other.m_shared.m_name &&
                   m_quality == other.m_quality &&
                   m_variant == other.m_variant &&
                   m_worldLevel == other.m_worldLevel &&
                   SameCustomData(m_customData, other.m_customData);
        }

        private static bool SameCustomData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            int countA = a?.Count ?? 0;
            int countB = b?.Count ?? 0;
            if (countA != countB)
                return false;
            if (countA == 0)
                return true;
            foreach (KeyValuePair<string, string> pair in a)
            {
                if (!b.TryGetValue(pair.Key, out string value) || value != pair.Value)
                    return false;
            }
            return true;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared?.m_icons;
            if (icons == null || icons.Length == 0)
                return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        /// <summary>Weight of the whole stack.</summary>
        public float GetWeight()
        {
            return m_shared != null ? m_shared.m_weight * m_stack : 0f;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            if (m_shared == null)
                return 0f;
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public override string ToString()
        {
            return (m_shared != null ? m_shared.m_name : "<no shared data>") + " x" + m_stack + " q" + m_quality + " at " + m_gridPos;
        }

        /// <summary>What every item of one kind has in common; one instance per prefab.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_questItem;
            public string m_setName = "";
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public Attack m_secondaryAttack;
        }
    }
}

/// <summary>Stand-in for the game's status effect asset: only a name (items point at it).</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}
