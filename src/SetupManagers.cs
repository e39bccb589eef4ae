/*
 * Harmony postfixes that register the mod's items, arrows and quiver infusions as ZNetScene and
 * ObjectDB start up, and again when ObjectDB copies another DB. The scene postfix also restores
 * shaders, creates a slot for each quiver, copies bow effects from the Spinesnap, builds the
 * projectiles and updates the arrow chances. When AzuEPI is loaded, it adds a quiver slot there
 * and registers that slot for vanity. Both ObjectDB postfixes repeat the registration on the DB
 * being set up.
 */
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
static class ZNetSceneAwakePatch
{
    static void Postfix(ZNetScene __instance)
    {
        Parking.Register(__instance, BowsBeforeHoesPlugin.Items);
        Managers.DeepNorthArrows.Register(__instance);
        Managers.SpecialArrows.Register(__instance);
        QuiverFunctionality.QuiverInfusions.Register(__instance);
        StubShaders.Restore();

        Managers.EitrBow.ApplyLook();

        foreach(GameObject quiver in BowsBeforeHoesPlugin.QuiverList)
        {
            // One slot is created for each quiver, keyed by its prefab name.
            Functions.CreateQuiverSlot(__instance, Utils.GetPrefabName(quiver));
        }
        BorrowBowEffects(__instance);
        Functions.AutoDoc();
        Functions.CreateProjectiles(__instance);
        Functions.UpdateArrowChances(true);

        if (AzuExtendedPlayerInventory.API.IsLoaded())
        {
            // The localized slot name is used when Localization exists, otherwise "Quiver". The
            // same name goes to EpiVanity, so vanity is registered under the slot the player sees.
            var addedSlotName = Localization.instance != null ? Localization.instance.Localize("$bbh_slot_quiver") : "Quiver";

            AzuExtendedPlayerInventory.API.AddSlot(
                addedSlotName,
                player => Functions.GetQuiverSlot(player, Functions.GetEquippedQuiverSlotName(player)),
                Functions.IsQuiverSlotAndEmpty
            );
            EpiVanity.Register(addedSlotName);
        }
    }

    // Copies the Spinesnap bow's trigger, block, start, hold, hit and trail effects onto the mod's bows.
    static void BorrowBowEffects(ZNetScene scene)
    {
        var spineSnap = scene.GetPrefab("BowSpineSnap")?.GetComponent<ItemDrop>();
        // If the Spinesnap prefab is missing, every bow keeps its own effects.
        if (spineSnap is null) return;
        var source = spineSnap.m_itemData.m_shared;
        foreach (var prefab in BowsBeforeHoesPlugin.BowList)
        {
            // Prefabs without an ItemDrop are skipped.
            if (prefab.GetComponent<ItemDrop>() is not { } item) continue;
            var shared = item.m_itemData.m_shared;
            shared.m_triggerEffect = source.m_triggerEffect;
            shared.m_blockEffect = source.m_blockEffect;
            shared.m_startEffect = source.m_startEffect;
            shared.m_holdStartEffect = source.m_holdStartEffect;
            shared.m_hitEffect = source.m_hitEffect;
            shared.m_hitTerrainEffect = source.m_hitTerrainEffect;
            shared.m_trailStartEffect = source.m_trailStartEffect;
        }
    }
}
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
static class ObjectDBCopyOtherDBPatch
{
    static void Postfix(ObjectDB __instance)
    {
        Parking.Register(__instance, BowsBeforeHoesPlugin.Items, []);
        Managers.DeepNorthArrows.Register(__instance);
        Managers.SpecialArrows.Register(__instance);
        QuiverFunctionality.QuiverInfusions.Register(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
static class ObjectDBAwakePatch
{
    static void Postfix(ObjectDB __instance)
    {
        Parking.Register(__instance, BowsBeforeHoesPlugin.Items, []);
        // Deep North arrows are registered against the scene when it already exists, and against
        // this ObjectDB otherwise.
        if (ZNetScene.instance != null)
        {
            Managers.DeepNorthArrows.Register(ZNetScene.instance);
        }
        else
        {
            Managers.DeepNorthArrows.Register(__instance);
        }
        Managers.SpecialArrows.Register(__instance);
        QuiverFunctionality.QuiverInfusions.Register(__instance);
    }
}
