using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using AzuExtendedPlayerInventory;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
static class InventoryGuiOnSelectedItemPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
        InventoryGrid.Modifier mod)
    {
        if (__instance.m_dragGo == null)
        {
            return true;
        }

        if (item == null)
        {
            return true;
        }

        if (__instance.m_dragItem == null)
        {
            return true;
        }

        if (!DummyItemDataThingy.isAllowed(__instance.m_dragItem))
        {
            return true;
        }

        DummyItemDataThingy? bbh = ItemDataManager.ItemExtensions.Data(item)
            ?.Get<DummyItemDataThingy>();
        if (bbh == null)
        {
            return true;
        }

        if (bbh.Inventory.CanAddItem(__instance.m_dragItem, __instance.m_dragItem.m_stack))
        {
            bbh.Inventory.AddItem(__instance.m_dragItem);
            Functions.TrashItem(__instance,
                grid.GetInventory() == __instance.m_dragInventory
                    ? grid.GetInventory()
                    : __instance.m_dragInventory, __instance.m_dragItem, __instance.m_dragItem.m_stack);

            return false;
        }

        Player player = Player.m_localPlayer;
        player.RemoveEquipAction(__instance.m_dragItem);
        player.UnequipItem(__instance.m_dragItem);
        bbh.Inventory.MoveItemToThis(player.GetInventory(), __instance.m_dragItem);
        __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f);
        return false;
    }
}
