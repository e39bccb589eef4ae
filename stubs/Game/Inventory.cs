// Stand-in for the game's inventory: a grid of item stacks, weight, adding, removing, moving and saving.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool IsTeleportable() => m_inventory.All(item => item.m_shared.m_teleportable);

    public bool ContainsItemByName(string name) => m_inventory.Any(item => item.m_shared.m_name == name);

    public float GetTotalWeight() => m_totalWeight;

    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(item => item.GetWeight());

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
        => (name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
           && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(item => Matches(item, name, quality, matchWorldLevel)).Sum(item => item.m_stack);

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        return m_inventory
            .Where(item => (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable
                               or ItemDrop.ItemData.ItemType.Consumable)
                           && item.m_shared.m_ammoType == ammoName
                           && (matchPrefabName == null || item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName))
            .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x)
            .FirstOrDefault();
    }

    private static bool CanStack(ItemDrop.ItemData stack, ItemDrop.ItemData item)
        => stack != item && item.m_shared.m_maxStackSize > 1 && stack.m_shared.m_name == item.m_shared.m_name
           && stack.m_quality == item.m_quality && stack.m_worldLevel == item.m_worldLevel;

    private int RoomFor(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (CanStack(stack, item))
                room += Math.Max(0, max - stack.m_stack);
        return room;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        for (int x = 0; x < m_width; x++)
            if (GetItemAt(x, y) == null)
                return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Fills matching stacks first, then empty slots, one full stack per slot; the caller has checked the room.
    private void Put(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0) break;
            if (!CanStack(stack, item)) continue;
            int take = Math.Min(left, max - stack.m_stack);
            if (take <= 0) continue;
            stack.m_stack += take;
            left -= take;
        }

        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return RoomFor(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Contains(item)) return true;
        if (RoomFor(item) < item.m_stack) return false;
        Put(item);
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_worldLevel = Game.m_worldLevel;
        if (RoomFor(item) < amount) return false;
        Put(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }

        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (RoomFor(item) >= item.m_stack)
        {
            fromInventory.RemoveItem(item);
            Put(item);
            Changed();
            return;
        }

        int moved = Math.Min(item.m_stack, RoomFor(item));
        if (moved <= 0) return;
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = moved;
        Put(part);
        fromInventory.RemoveItem(item, moved);
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item) return true;
        if (target != null)
        {
            if (!CanStack(target, item)) return false;
            int take = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (take <= 0) return false;
            target.m_stack += take;
            fromInventory.RemoveItem(item, take);
            Changed();
            return true;
        }

        if (amount == item.m_stack)
        {
            if (fromInventory != this) fromInventory.RemoveItem(item);
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(item)) m_inventory.Add(item);
            Changed();
            return true;
        }

        ItemDrop.ItemData part = item.Clone();
        part.m_stack = amount;
        part.m_equipped = false;
        part.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(part);
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    // Places an item at a given empty slot, used for swaps.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
            MoveItemToThis(fromInventory, item);
    }

    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped || !m_inventory.Any(stack => CanStack(stack, item))) continue;
            int amount = Math.Min(item.m_stack, RoomFor(item));
            if (amount <= 0) continue;
            if (amount == item.m_stack)
            {
                fromInventory.RemoveItem(item);
                Put(item);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                Put(part);
                fromInventory.RemoveItem(item, amount);
            }

            moved += amount;
        }

        Changed();
        if (message && moved > 0 && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"$msg_stackall {moved}");
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            Dictionary<string, string> data = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (KeyValuePair<string, string> pair in data)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>
    /// The version number is read and then discarded, so the fields are always read in this stub's
    /// own Save order. The game's Inventory checks the version to decide which fields follow.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int e = 0; e < entries; e++)
            {
                string key = pkg.ReadString();
                data[key] = pkg.ReadString();
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }

        Changed();
    }
}
