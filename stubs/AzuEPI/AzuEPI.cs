// Stand-in for the extended player inventory plug-in: its API adds equipment slots, keeps the items
// registered as a slot's vanity and the vanity item a character chose for a slot, which that
// character then shows instead of the worn one.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AzuEPI;

[BepInPlugin(AzuExtendedPlayerInventory.API.GUID, "AzuEPI", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
}

public static class API
{
    /// <summary>An equipment slot: its name, the item it shows for a player and the items it takes.</summary>
    public record Slot(string Name, Func<Player, ItemDrop.ItemData> GetItem, Func<ItemDrop.ItemData, bool> IsValid);

    public static readonly List<Slot> Slots = new();

    public static readonly Dictionary<string, List<string>> SlotVanity = new();

    /// <summary>The vanity item's prefab name a character chose for a slot.</summary>
    public static readonly Dictionary<(VisEquipment, string), string> ChosenVanity = new();

    public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)
    {
        Slots.Add(new Slot(slotName, getItem, isValid));
        return true;
    }

    public static void RegisterSlotVanity(string slotName, IEnumerable<string> prefabNames) =>
        SlotVanity[slotName] = prefabNames.ToList();

    public static int GetSlotVanity(VisEquipment visEquipment, string slotName, int itemHash) =>
        ChosenVanity.TryGetValue((visEquipment, slotName), out string name) ? name.GetStableHashCode() : itemHash;
}
