using System;
using System.Linq;
using BowsBeforeHoes.Extensions;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
static class InventoryGetAmmoItemPatch
{
    private static void Postfix(Inventory __instance, string ammoName, string matchPrefabName,
        ref ItemDrop.ItemData __result)
    {
        if (Player.m_localPlayer == null) return;
        Inventory? ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory is not null)
        {
            foreach (ItemDrop.ItemData? itemData in ammoInventory.m_inventory.Where(itemData =>
                         itemData.m_equipped))
            {
                __result = itemData;
            }
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
static class HumanoidGetAmmoItemPatch
{
    private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
    {
        if (Player.m_localPlayer == null) return;
        if (Player.m_localPlayer.GetCurrentWeapon().m_dropPrefab.name == "FishingRod") return;
        Inventory? ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory is not null)
        {
            foreach (ItemDrop.ItemData? item in ammoInventory.m_inventory)
            {
                if (item is not null && item.m_equipped)
                {
                    __result = item;
                    return;
                }
            }

            ItemDrop.ItemData? firstItem = ammoInventory.m_inventory.FirstOrDefault();
            if (firstItem is not null)
            {
                firstItem.m_equipped = true;
                __result = firstItem;
            }
        }
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
static class InventoryContainsItemPatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (Player.m_localPlayer == null) return true;
        Inventory? ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory is not null)
        {
            foreach (ItemDrop.ItemData? itemData in ammoInventory.m_inventory)
            {
                if (itemData == item)
                {
                    __result = true;
                    return false; // Skip the original method
                }
            }
        }

        return true;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]
{
    typeof(ItemDrop.ItemData), typeof(int)
})]
static class InventoryRemoveItemItemDataIntPatch
{
    private static void Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount)
    {
        if (Player.m_localPlayer == null) return;
        Inventory ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory == null) return;
        if (item is null || item.m_shared is null) return;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack)
        {
            ammoInventory.RemoveItem(item);
        }

        if (!ammoInventory.m_inventory.Contains(item)) return;
        item.m_stack -= amount;
        ammoInventory.Changed();
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]
{
    typeof(string), typeof(int), typeof(int), typeof(bool)
})]
static class InventoryRemoveItemStringIntIntPatch
{
    private static void Prefix(Inventory __instance, string name, int amount, int itemQuality = -1)
    {
        if (Player.m_localPlayer == null) return;
        Inventory ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory == null) return;
        foreach (ItemDrop.ItemData? item in ammoInventory.m_inventory)
        {
            if (item != null && item.m_shared != null && item.m_shared.m_name == name)
            {
                if (itemQuality < 0 || item.m_quality == itemQuality)
                {
                    int removeAmount = Mathf.Min(item.m_stack, amount);
                    item.m_stack -= removeAmount;
                    amount -= removeAmount;

                    if (amount <= 0)
                        break;
                }
            }
        }

        ammoInventory.m_inventory.RemoveAll(x => x.m_stack <= 0);
        ammoInventory.Changed();
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]
{
    typeof(int)
})]
static class InventoryRemoveItemIntPatch
{
    private static void Prefix(Inventory __instance, int index)
    {
        if (Player.m_localPlayer == null) return;
        Inventory ammoInventory = Player.m_localPlayer.GetQuiverBarInventory();
        if (ammoInventory == null) return;
        if (__instance.m_inventory != ammoInventory.m_inventory) return;
        if (index < 0 || index >= ammoInventory.m_inventory.Count) return;
        ammoInventory.m_inventory.RemoveAt(index);
        ammoInventory.Changed();
    }
}
