// Stand-in for the game's humanoids: an inventory, the equipment slots, equipping, picking up and drawing and loosing a bow.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Humanoid
{
    public Inventory m_inventory;
    public VisEquipment m_visEquipment;
    public EffectList m_pickupEffects = new();

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;

    public float m_attackDrawTime;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    private IEnumerable<ItemDrop.ItemData> EquippedSlots() =>
        new[] { m_rightItem, m_leftItem, m_ammoItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem }
            .Where(item => item != null);

    /// <summary>
    /// The triggerEquipEffects flag is ignored in this stub, and no equip effect plays. The game's
    /// Humanoid plays the item's equip effects when that flag is set.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
        }

        if (IsItemEquiped(item)) item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;

    /// <summary>
    /// The triggerEquipEffects flag is ignored in this stub, and no unequip effect plays. The
    /// game's Humanoid plays the item's unequip effects when that flag is set.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in EquippedSlots().ToList())
            UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && EquippedSlots().Contains(item);

    public float GetEquipmentWeight() => EquippedSlots().Sum(item => item.m_shared.m_weight);

    public int GetSetCount(string setName) => EquippedSlots().Count(item => item.m_shared.m_setName == setName);

    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>
    /// Only the right-hand and left-hand items reach VisEquipment here, and isRagdoll is ignored,
    /// so armour never shows on the model. The game's Humanoid also passes armour items such as
    /// helmet, chest and legs to VisEquipment.
    /// </summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_variant ?? 0);
    }

    public bool Pickup(GameObject go, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        drop.Load();
        if (!drop.CanPickup(autoPickupDelay)) return false;

        int stack = drop.m_itemData.m_stack;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;

        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        ShowPickupMessage(drop.m_itemData, stack);
        return true;
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_attackDrawTime <= 0f || !weapon.m_shared.m_attack.m_bowDraw) return 0f;
        Attack attack = weapon.m_shared.m_attack;
        float duration = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration <= 0f ? 1f : Mathf.Clamp01(m_attackDrawTime / duration);
    }

    public void UpdateAttack(bool attack, bool attackHold, bool blockHold, float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || blockHold)
        {
            m_attackDrawTime = 0f;
            return;
        }

        if (!weapon.m_shared.m_attack.m_bowDraw)
        {
            if (attack) StartAttack(weapon);
            return;
        }

        if (attackHold)
        {
            if (m_attackDrawTime > 0f || Attack.StartDraw(this, weapon)) m_attackDrawTime += dt;
            return;
        }

        if (m_attackDrawTime > 0f) StartAttack(weapon);
        m_attackDrawTime = 0f;
    }

    public bool StartAttack(ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.Clone().Start(this, weapon);
}
