// Stand-in for the game's items: an item lying in the world (ItemDrop) and the item data it carries into inventories.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop
{
    public ItemData m_itemData = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // A clone's self-reference points at the clone; the registered prefab is the one to drop and save as.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    public void Start()
    {
        Load();
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
    }

    /// <summary>
    /// Only stack, quality, variant and world level are written to the ZDO here. The game's
    /// ItemDrop also stores durability and crafter data, which this stub's ItemData does not have.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public partial class ItemData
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
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();
        public SharedData m_shared = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return m_variant >= 0 && m_variant < icons.Length ? icons[m_variant] : null;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetDrawEitrDrain() => m_shared.m_attack.m_drawEitrDrain;

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Trinket:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, Game.m_worldLevel, stackOverride, false);
        }

        /// <summary>
        /// Only description, stack, quality, weight and ammo-type lines are built here. The game's
        /// tooltip also lists durability, damage, armour and other stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            var text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1)
                text.Append($"\n$item_stack: <color=orange>{stack}/{item.m_shared.m_maxStackSize}</color>");
            if (item.m_shared.m_maxQuality > 1 && !compact)
                text.Append($"\n$item_quality: <color=orange>{qualityLevel}</color>");
            text.Append($"\n$item_weight: <color=orange>{item.GetWeight(crafting ? item.m_stack : stack):0.0}</color>");
            if (!string.IsNullOrEmpty(item.m_shared.m_ammoType) && item.m_shared.m_itemType != ItemType.Ammo && !compact)
                text.Append($"\n$item_ammotype: <color=orange>{item.m_shared.m_ammoType}</color>");
            return text.ToString();
        }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public string m_ammoType = "";
            public string m_setName = "";
            public bool m_teleportable = true;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new();
            public StatusEffect m_attackStatusEffect;
            public EffectList m_triggerEffect = new();
            public EffectList m_blockEffect = new();
            public EffectList m_startEffect = new();
            public EffectList m_holdStartEffect = new();
            public EffectList m_hitEffect = new();
            public EffectList m_hitTerrainEffect = new();
            public EffectList m_trailStartEffect = new();
        }
    }
}
