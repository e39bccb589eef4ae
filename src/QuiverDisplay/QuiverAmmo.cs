using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using Functions = BowsBeforeHoes.Util.Functions;

namespace BowsBeforeHoes.QuiverDisplay;

/// <summary>
/// Pick sorts equipped stacks first (true before false), then by lowest column. Ties keep the order
/// of the inventory list.
/// </summary>
internal static class QuiverAmmo
{
    /// <summary>
    /// Picks the quiver item to act on, given whatever filter the caller supplies.
    /// Equipped stacks are preferred; the quiver's slot order is the fallback.
    /// </summary>
    internal static ItemDrop.ItemData? Pick(Inventory quiver, System.Func<ItemDrop.ItemData, bool> fits) =>
        quiver.m_inventory.Where(fits).OrderByDescending(i => i.m_equipped).ThenBy(i => i.m_gridPos.x).FirstOrDefault();

    /// <summary>The quiver's currently-active arrow.</summary>
    internal static ItemDrop.ItemData? Active(Inventory quiver) => Pick(quiver, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
}

/// <summary>
/// Lets the local player's inventory ammo lookup fall back to matching ammo in the quiver.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
internal static class InventoryGetAmmoItemPatch
{
    [UsedImplicitly]
    static void Postfix(Inventory __instance, string ammoName, string? matchPrefabName, ref ItemDrop.ItemData? __result)
    {
        Player player = Player.m_localPlayer;
        // Only the local player's own inventory is affected. Containers and other characters keep
        // vanilla behaviour.
        if (player == null || __instance != player.GetInventory()) return;
        // Keep vanilla's pick when it is the player's current ammo item.
        if (__result != null && __result == player.m_ammoItem) return;

        Inventory? quiver = player.GetQuiverBarInventory();
        if (quiver == null) return;

        // Any fitting quiver stack replaces vanilla's result, including a non-null one that is not
        // the current ammo item.
        ItemDrop.ItemData? picked = QuiverAmmo.Pick(quiver, item => item.IsItemFitsFilter(ammoName, matchPrefabName));
        if (picked != null) __result = picked;
    }
}

/// <summary>
/// Adds matching quiver stacks to item counts of the local player's inventory.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class Inventory_CountItems_BBHFix
{
    [UsedImplicitly]
    private static void Postfix(Inventory __instance, string name, ref int __result, int quality = -1, bool matchWorldLevel = true)
    {
        // With no local player the right side is null and never equals __instance, so the next
        // line is only reached with a player.
        if (__instance != Player.m_localPlayer?.GetInventory()) return;

        Inventory? quiver = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiver?.m_inventory is null) return;

        // For example, 20 arrows in the inventory plus 50 in the quiver gives 70.
        __result += quiver.m_inventory.Where(itemData => itemData.IsItemFitsFilter(name, quality, matchWorldLevel)).Sum(itemData => itemData.m_stack);
    }
}

/// <summary>
/// Falls back to quiver ammo for the local player's current weapon.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
internal static class HumanoidGetAmmoItemPatch
{
    [UsedImplicitly]
    static void Postfix(Humanoid __instance, ref ItemDrop.ItemData? __result)
    {
        if (__instance != Player.m_localPlayer) return;

        Inventory? quiver = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiver == null) return;

        string? ammoType = __instance.GetCurrentWeapon()?.m_shared.m_ammoType;
        // Weapons without an ammo type keep vanilla's result.
        if (string.IsNullOrEmpty(ammoType))
            return;

        // Keep vanilla's pick when it matches the weapon's ammo type and no quiver stack of that
        // type is equipped.
        if (__result != null && __result.m_shared.m_ammoType == ammoType && !quiver.m_inventory.Any(i => i.m_equipped && i.m_shared.m_ammoType == ammoType))
            return;

        var picked = QuiverAmmo.Pick(quiver, item => item.m_shared.m_ammoType == ammoType);
        if (picked == null) return;

        // With nothing equipped in the quiver, mark the picked stack as equipped.
        if (!quiver.m_inventory.Any(i => i.m_equipped))
            picked.m_equipped = true;

        __result = picked;
    }
}

// Handles automatic ammo removal when using bows
[HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
internal static class AttackHaveAmmoPatch
{
    [UsedImplicitly]
    private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
    {
        if (!character.IsPlayer()) return;
        if (!Player.m_localPlayer) return;
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return;

        ItemDrop.ItemData? ammo = character.GetAmmoItem();
        if (ammo != null && ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
        {
            ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (ammo == null)
            {
                character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
                __result = false;
                return;
            }
        }

        ammo ??= character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        if (ammo == null)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
            __result = false;
            return;
        }

        Inventory? quiverBar = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiverBar == null) return;

        // Check if there are equipped items in the quiver bar
        if (quiverBar.m_inventory.Count(itemData => itemData.m_equipped) > 0) __result = true;
    }
}

/// <summary>
/// Treats quiver items as part of the local player's inventory for containment checks.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
internal static class InventoryContainsItemPatch
{
    [UsedImplicitly]
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Returning true lets vanilla's check run. Returning false skips it and uses __result.
        if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return true;

        Inventory? quiver = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiver is null || !quiver.m_inventory.Contains(item)) return true;

        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(int))]
internal static class InventoryRemoveItemItemDataIntPatch
{
    [UsedImplicitly]
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
    {
        // A null item, or another inventory, falls through to vanilla's RemoveItem.
        if (Player.m_localPlayer == null || item == null || __instance != Player.m_localPlayer.GetInventory()) return true;

        Inventory? quiver = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiver is null || !quiver.m_inventory.Contains(item)) return true;

        // Removal happens on the quiver and the original method is skipped, so the result is the
        // quiver's.
        __result = quiver.RemoveItem(item, amount);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
internal static class InventoryRemoveItemStringIntIntPatch
{
    [UsedImplicitly]
    private static void Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
    {
        if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;

        Inventory? quiver = Player.m_localPlayer.GetQuiverBarInventory();
        if (quiver == null) return;

        // This runs before the original, so the inventory still holds its stacks. Example: 10
        // requested with 4 held means 6 are taken from the quiver, and vanilla then removes the 4.
        int quiverAmount = amount - __instance.m_inventory.Where(itemData => itemData.IsItemFitsFilter(name, itemQuality, worldLevelBased)).Sum(itemData => itemData.m_stack);
        // If the inventory alone covers the amount, the quiver is left untouched.
        if (quiverAmount <= 0) return;

        quiver.RemoveItem(name, quiverAmount, itemQuality, worldLevelBased);
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug($"Removed {quiverAmount} {name} from quiver");
    }
}
