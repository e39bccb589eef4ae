using System.Linq;
using BowsBeforeHoes.QuiverDisplay;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

/// restores the quiver slot from the equipped items after a load
[HarmonyPatch(typeof(Player), nameof(Player.Load))]
internal static class PlayerLoadPatch
{
    private static void Postfix(Player __instance)
    {
        // The quiver slot is rebuilt from m_equipped flags loaded from the save.
        foreach (var item in __instance.m_inventory.GetEquippedItems().Where(i => i.IsQuiverSlot()))
        {
            __instance.SetQuiverSlot(item.GetQuiverSlotName(), item);
            // The equipment was set up while the slot was still empty.
            __instance.SetupEquipment();
            if (__instance == Player.m_localPlayer) Functions.RecreateUI(null);
        }
    }
}

/// quivers can be equipped
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
internal static class ItemDropItemDataPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
    {
        // OR keeps every vanilla equipable item equipable.
        __result = __result || __instance.IsQuiverSlot();
    }
}

/// clears the quiver slot when its item is taken off
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class HumanoidUnEquipItemPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Only players have custom slots.
        if (!__instance.IsPlayer() || !item.IsQuiverSlot()) return;
        var slotName = item.GetQuiverSlotName();
        // only clear the slot if it actually holds this item
        if (!slotName.IsValidCustomSlotName() || __instance.GetQuiverSlot(slotName) != item) return;

        __instance.SetQuiverSlot(slotName, null);
        __instance.SetupEquipment();
        if (__instance == Player.m_localPlayer) Quiver.ToggleQuiverVisUI(false);
    }
}

/// a quiver counts as equipped while it sits in the quiver slot
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
internal static class HumanoidIsItemEquipedPatch
{
    private static void Postfix(Humanoid __instance, ref bool __result, ItemDrop.ItemData item)
    {
        // A vanilla true result is kept as is.
        if (__result || !__instance.IsPlayer() || !item.IsQuiverSlot()) return;
        __result = __instance.GetQuiverSlot(item.GetQuiverSlotName()) == item;
    }
}

/// tells the quiver visual which item is worn
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
internal static class HumanoidSetupVisEquipmentPatch
{
    private static void Postfix(Humanoid __instance, VisEquipment visEq)
    {
        var quiverVisual = visEq.GetComponent<QuiverVisual>();
        if (quiverVisual == null) return;
        var quiver = __instance.GetEquippedQuiver();
        quiverVisual.SetQuiverItem(quiver?.m_dropPrefab != null ? quiver.m_dropPrefab.name.GetStableHashCode() : 0);
    }
}

/// equipping a quiver puts it into the quiver slot and takes off any other worn quiver
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
public static class HumanoidEquipItemPatch
{
    public static void Postfix(Humanoid __instance, bool __result, ItemDrop.ItemData item)
    {
        // Failed equips, non-players and equips during loading are skipped; PlayerLoadPatch
        // restores the slot after a load.
        if (!__result || __instance is not Player player || player.m_isLoading || !item.IsQuiverSlot()) return;

        // only one quiver is worn at a time
        foreach (var previous in player.GetInventory().GetAllItems().Where(i =>
                     i != item && i.IsQuiverSlot() && (i.m_equipped || player.GetEquippedQuiver() == i)).ToList())
        {
            player.UnequipItem(previous, false);
            previous.m_equipped = false;
        }

        // The slot is set before SetupEquipment, so IsItemEquiped and SetupVisEquipment see the
        // new quiver.
        player.SetQuiverSlot(item.GetQuiverSlotName(), item);

        item.m_equipped = true;

        DummyItemDataThingy.SyncSize(item);

        player.SetupEquipment();

        if (player == Player.m_localPlayer) Functions.RecreateUI(null);
    }
}

/// takes off every item held in the custom slots as well
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
internal static class HumanoidUnequipAllItemsPatch
{
    private static void Postfix(Humanoid __instance)
    {
        if (Functions.customSlotItemData.TryGetValue(__instance, out var dict))
            // ToList(), because UnequipItem removes from the dictionary this is enumerating
            foreach (var item in dict.Values.ToList()) __instance.UnequipItem(item, false);
    }
}
