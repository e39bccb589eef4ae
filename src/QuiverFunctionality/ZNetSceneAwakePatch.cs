using AzuExtendedPlayerInventory;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
static class ZNetSceneAwakePatch
{
    private static void Postfix(ZNetScene __instance)
    {
        foreach (GameObject quiver in BowsBeforeHoesPlugin.QuiverList)
        {
            Functions.CreateQuiverSlot(__instance, Utils.GetPrefabName(quiver));
        }

        GameObject? dvergerObj = __instance.GetPrefab("BowSpineSnap");
        if (dvergerObj == null)
        {
            return;
        }

        //Copy the BowSpineSnap effects to our bows
        ItemDrop dvergerBow = dvergerObj.GetComponent<ItemDrop>();

        foreach (GameObject bow in BowsBeforeHoesPlugin.BowList)
        {
            ItemDrop? bowItemDrop = bow.GetComponent<ItemDrop>();
            if (bowItemDrop == null)
            {
                continue;
            }

            bowItemDrop.m_itemData.m_shared.m_triggerEffect = dvergerBow.m_itemData.m_shared.m_triggerEffect;
            bowItemDrop.m_itemData.m_shared.m_blockEffect = dvergerBow.m_itemData.m_shared.m_blockEffect;
            bowItemDrop.m_itemData.m_shared.m_startEffect = dvergerBow.m_itemData.m_shared.m_startEffect;
            bowItemDrop.m_itemData.m_shared.m_holdStartEffect = dvergerBow.m_itemData.m_shared.m_holdStartEffect;
            bowItemDrop.m_itemData.m_shared.m_hitEffect = dvergerBow.m_itemData.m_shared.m_hitEffect;
            bowItemDrop.m_itemData.m_shared.m_hitTerrainEffect = dvergerBow.m_itemData.m_shared.m_hitTerrainEffect;
            bowItemDrop.m_itemData.m_shared.m_trailStartEffect = dvergerBow.m_itemData.m_shared.m_trailStartEffect;
        }

        //Generate the docs
        Functions.AutoDoc();

        Functions.CreateProjectiles(__instance);

        Functions.UpdateArrowChances(true);

        if (API.IsLoaded())
        {
            string slotLabel = "Quiver";
            if (Localization.instance != null)
            {
                slotLabel = Localization.instance.Localize("$bbh_slot_quiver");
            }

            API.AddSlot(slotLabel,
                (player) => Functions.GetQuiverSlot(player, Functions.GetEquippedQuiverSlotName(player)!),
                Functions.IsQuiverSlotAndEmpty);
        }
    }
}
