// Stand-in for AzuExtendedPlayerInventory's API file that mods embed as source: it reaches the AzuEPI plug-in, when loaded, through reflection.
using System;
using BepInEx.Bootstrap;

namespace AzuExtendedPlayerInventory;

public static class API
{
    public const string GUID = "Azumatt.AzuExtendedPlayerInventory";

    /// <summary>Whether the AzuEPI plug-in is loaded.</summary>
    public static bool IsLoaded() => Chainloader.PluginInfos.TryGetValue(GUID, out var info) && info.Instance;

    /// <summary>
    /// Asks AzuEPI to add an equipment slot showing getItem's item and taking items isValid accepts, by calling its
    /// static AzuEPI.API.AddSlot(string, Func&lt;Player, ItemDrop.ItemData&gt;, Func&lt;ItemDrop.ItemData, bool&gt;).
    /// False when AzuEPI isn't loaded, has no such method, or refuses the slot.
    /// </summary>
    public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)
    {
        if (!IsLoaded()) return false;
        var addSlot = Chainloader.PluginInfos[GUID].Instance.GetType().Assembly.GetType("AzuEPI.API")?
            .GetMethod("AddSlot", new[] { typeof(string), typeof(Func<Player, ItemDrop.ItemData>), typeof(Func<ItemDrop.ItemData, bool>) });
        if (addSlot is not { IsStatic: true }) return false;
        return addSlot.Invoke(null, new object[] { slotName, getItem, isValid }) as bool? ?? true;
    }
}
