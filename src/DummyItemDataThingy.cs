/*
 * Keeps a quiver's ammo inventory as item data and stores it in Value as "width;height;base64".
 * Get returns the existing data, or moves an entry saved under the older Backpacks key into new
 * data, or creates empty data on request. The constructor sizes the inventory from the item's
 * prefab and quality, and every change to the inventory saves it and refreshes the local player's
 * weight. Resize moves items into a smaller or larger grid, and Upgraded reapplies the default
 * size after a quality change. Only arrows, bolts and eitr arrows are accepted.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BowsBeforeHoes.Managers;
using ItemDataManager;
using UnityEngine;

namespace BowsBeforeHoes;

public class DummyItemDataThingy : ItemData
{
    // Older saves kept quiver contents under the Backpacks mod's key; Get moves them over to this item data.
    private const string LegacyBackpacksGuid = "org.bepinex.plugins.backpacks";
    public readonly Inventory Inventory;
    public const int MaxQuiverColumns = 10;

    public DummyItemDataThingy()
    {
        // SafeItem turns any exception from reading Item into null, so data not yet tied to an
        // item gets the fallback size: Columns("", 1) gives 3, so the grid is 3x1.
        var defaultSize = GetDefaultContainerSize();
        Inventory = new Inventory("Items", Player.m_localPlayer?.GetInventory().m_bkg, defaultSize.x, defaultSize.y);
        // With this handler, every change to the inventory rewrites Value through Save.
        Inventory.m_onChanged += InventoryChanged;
    }

    /// <summary>
    /// Base column count for each quiver prefab; Columns adds one at quality 3 or higher and caps
    /// the total at MaxQuiverColumns.
    /// </summary>
    private static readonly Dictionary<string, int> QuiverColumns = new()
    {
        { "BBH_Runed_Quiver", 2 },
        { "BBH_Leather_Quiver", 3 },
        { "BBH_BlackForest_Quiver", 3 },
        { "BBH_Bonecrest_Quiver", 4 },
        { "BBH_Ranger_Quiver", 5 },
        { "BBH_PlainsLox_Quiver", 6 },
        { "BBH_Yagluth_Quiver", 7 },
        { "BBH_Seeker_Quiver", 7 },
        { "BBH_Eitr_Quiver", 7 },
        { "BBH_OdinPlus_Quiver", 8 },
        { "BBH_Frostbound_Quiver", 9 }
    };

    public static DummyItemDataThingy? Get(ItemDrop.ItemData? item, bool create = false)
    {
        if (item is null) return null;
        var itemData = item.Data();
        if (itemData.Get<DummyItemDataThingy>() is { } data) return data;

        // Legacy keys are matched by prefix, so a key with any suffix after the type name also
        // counts; the first matching entry wins.
        var legacyKey = LegacyBackpacksGuid + "#" + typeof(DummyItemDataThingy).FullName;
        string? foundKey = null;
        string? legacyValue = null;
        foreach (var entry in item.m_customData)
        {
            if (!entry.Key.StartsWith(legacyKey, StringComparison.Ordinal)) continue;
            foundKey = entry.Key;
            legacyValue = entry.Value;
            break;
        }

        // Without create, an item that has neither new nor legacy data gets no data attached.
        if (!create && legacyValue is null) return null;

        var container = itemData.GetOrCreate<DummyItemDataThingy>();
        if (legacyValue is null) return container;

        // The legacy string is loaded into this inventory before its key is removed, so the
        // contents move across once and that lookup does not find them again.
        container.Value = legacyValue;
        container.Load();
        item.m_customData.Remove(foundKey!);
        return container;
    }

    private void InventoryChanged()
    {
        Save();
        Player.m_localPlayer?.GetInventory().UpdateTotalWeight();
    }

    public static bool isAllowed(ItemDrop.ItemData? item)
    {
        // The item must be Ammo and use one of these three ammo types; a null item is refused.
        return item is { m_shared: { m_itemType: ItemDrop.ItemData.ItemType.Ammo, m_ammoType: "$ammo_arrows" or "$ammo_bolts" or "$ammo_eitrarrows" } };
    }
    
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        return isAllowed(item);
    }

    public bool CanAddItemManually(ItemDrop.ItemData item)
    {
        // Makes the same check as CanAddItem, but also shows the local player a centered "can't
        // place" message when it refuses.
        bool add = isAllowed(item);
        if (!add)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantplace"));
        }
        return add;
    }

    public static int Columns(string prefabName, int quality)
    {
        int columns = QuiverColumns.TryGetValue(prefabName, out var c) ? c : 3;
        // Examples: BBH_Runed_Quiver at quality 2 gives 2; BBH_Frostbound_Quiver at quality 3
        // gives 9+1=10; an unknown prefab at quality 3 gives 4.
        return Mathf.Min(MaxQuiverColumns, columns + (quality >= 3 ? 1 : 0));
    }

    public Vector2i GetDefaultContainerSize()
    {
        var item = SafeItem();
        // The grid is always one row high, and quality is clamped to at least 1.
        return new Vector2i(Columns(item?.m_dropPrefab != null ? item!.m_dropPrefab.name : "", Mathf.Max(1, item?.m_quality ?? 1)), 1);
    }

    private ItemDrop.ItemData? SafeItem()
    {
        try
        {
            return Item;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resizes a quiver's inventory to its default size, making the inventory first when the quiver has none yet.
    /// </summary>
    public static void SyncSize(ItemDrop.ItemData? item)
    {
        if (Get(item, true) is { } quiver) quiver.Resize(quiver.GetDefaultContainerSize());
    }

    public bool Resize(Vector2i dimensions)
    {
        // Refuses when more slots are filled than the new grid holds; for example, 5 items in a
        // 5x1 grid can't shrink to 4x1.
        if (Inventory.m_width * Inventory.m_height - Inventory.GetEmptySlots() > dimensions.x * dimensions.y)
        {
            return false;
        }

        // Empty slots inside the new bounds, in row-major order. Because of the capacity check,
        // there are at least as many as there are items outside the bounds.
        var emptySlots = new List<Vector2i>();
        for (var y = 0; y < dimensions.y; y++)
        {
            for (var x = 0; x < dimensions.x; x++)
            {
                if (Inventory.GetItemAt(x, y) is null)
                {
                    emptySlots.Add(new Vector2i(x, y));
                }
            }
        }

        foreach (var item in Inventory.m_inventory)
        {
            if (item.m_gridPos.x >= dimensions.x || item.m_gridPos.y >= dimensions.y)
            {
                // Pull from front to preserve item order
                Vector2i firstEmpty = emptySlots[0];
                emptySlots.RemoveAt(0);
                item.m_gridPos = firstEmpty;
            }
        }

        // The size changes only after the out-of-bounds items have been moved in, and Save then
        // writes the new width and height to Value.
        Inventory.m_width = dimensions.x;
        Inventory.m_height = dimensions.y;
        
        Save();

        return true;
    }

    public override void Upgraded()
    {
        // At quality 3 this grows the quiver by one column. The UI is rebuilt so that it shows the
        // new grid.
        Resize(GetDefaultContainerSize());
        Util.Functions.RecreateUI(null);
    }

    public bool IsEquipable() => false;

    /// <summary>
    /// Whether this quiver may take in arrows on pickup; follows the autofill setting.
    /// </summary>
    public bool MayAutoPickup(ItemDrop.ItemData item) => BowsBeforeHoesPlugin.AutofillQuiver.Value == BowsBeforeHoesPlugin.Toggle.On;

    public override void Save()
    {
        ZPackage pkg = new();
        Inventory.Save(pkg);
        // For example, a 3x1 inventory is stored as "3;1;" followed by the base64 bytes of the
        // package.
        Value = $"{Inventory.m_width};{Inventory.m_height};{Convert.ToBase64String(pkg.GetArray())}";
    }

    public override void Load()
    {
        var data = Value.Split(';');
        // A malformed Value leaves the inventory unchanged. Otherwise it is cleared and resized
        // before Inventory.Load, so the items land in the saved grid.
        if (data.Length < 3) return;
        if (!int.TryParse(data[0], out var width) || !int.TryParse(data[1], out var height)) return;
        Inventory.m_inventory.Clear();
        Inventory.m_width = width;
        Inventory.m_height = height;
        Inventory.Load(new ZPackage(Convert.FromBase64String(data[2])));
    }
}
