using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.Util;

/// <summary>
/// Registers the quivers as vanity items for the quiver slot in AzuEPI and asks it, through GetSlotVanity,
/// which item to show for that slot.
/// </summary>
static class EpiVanity
{
    static readonly HashSet<int> Quivers = new();
    static string _slotName = "Quiver";
    /// <summary>
    /// Stays null when AzuEPI is absent or lacks either method. Resolve then returns hashes
    /// unchanged.
    /// </summary>
    static Func<VisEquipment, string, int, int>? _resolve;

    internal static void Register(string slotName)
    {
        _slotName = slotName;
        // Reset first so a failed re-registration never keeps an old resolver or quiver set.
        _resolve = null;
        Quivers.Clear();
        // Prefab name hashes, compared against the hashes AzuEPI returns.
        foreach (var quiver in BowsBeforeHoesPlugin.QuiverList) Quivers.Add(quiver.name.GetStableHashCode());

        try
        {
            // Reached through reflection so the plugin loads without AzuEPI.
            if (!Chainloader.PluginInfos.TryGetValue("Azumatt.AzuExtendedPlayerInventory", out var info) || !info.Instance) return;
            var api = info.Instance.GetType().Assembly.GetType("AzuEPI.API");
            var register = api?.GetMethod("RegisterSlotVanity", new[] { typeof(string), typeof(IEnumerable<string>) });
            if (register is null) return;
            // Both methods are looked up before registering, so vanity is registered only when it
            // can also be resolved.
            var resolver = api!.GetMethod("GetSlotVanity", new[] { typeof(VisEquipment), typeof(string), typeof(int) });
            if (resolver is null) return;
            register.Invoke(null, new object[] { slotName, BowsBeforeHoesPlugin.QuiverList.Select(q => q.name).ToList() });
            // A typed delegate avoids a reflective Invoke on every lookup.
            _resolve = (Func<VisEquipment, string, int, int>)Delegate.CreateDelegate(typeof(Func<VisEquipment, string, int, int>), resolver);
        }
        catch (Exception ex)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Quiver vanity is off, AzuEPI didn't take the registration: {ex.Message}");
        }
    }

    // Asks AzuEPI for the slot's vanity item; the worn item stays unless the answer is nothing (0) or a quiver.
    internal static int Resolve(VisEquipment visEquipment, int itemHash)
    {
        if (_resolve is null || itemHash == 0) return itemHash;
        var vanity = _resolve(visEquipment, _slotName, itemHash);
        return vanity != 0 && !Quivers.Contains(vanity) ? itemHash : vanity;
    }
}
