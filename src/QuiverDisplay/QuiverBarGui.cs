using System;
using System.Linq;
using BepInEx.Bootstrap;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
public static class HudAwakePatch
{
    public static void Postfix(Hud __instance)
    {
        Quiver.CreateArrowBar(__instance);
    }
}

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterStart))]
public static class FejdStartupOnCharacterStartPatch
{
    private static void Prefix(FejdStartup __instance)
    {
        Quiver.ResetQuiverUIState();
    }
}

[HarmonyPatch(typeof(GuiScaler), nameof(GuiScaler.SetScale))]
public static class GuiScalerSetScalePatch
{
    public static float lastScale = -100;

    public static void Postfix(GuiScaler __instance, float scale)
    {
        if (scale == lastScale) return;
        lastScale = scale;
        Functions.RecreateUI();
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
public static class InventoryChangedPatch
{
    public static void
        Postfix(Inventory __instance) //Update the ammo display when the quiver inventory changes
    {
        if (__instance.m_name != "QuiverBarInventory") return;
        Quiver.SetInventoryGridAndAddTexts();
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
[HarmonyPriority(Priority.Last)]
public static class InventoryGuiShowPatch
{
    public static void Prefix(InventoryGui __instance, Container container)
    {
        if (!__instance.m_animator.GetBool("visible"))
        {
            Quiver.ToggleQuiverVisUI();
        }

        Quiver.SetInventoryGridAndAddTexts();
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
public static class InventoryGuiHidePatch
{
    public static void Prefix(InventoryGui __instance)
    {
        if (__instance.m_animator.GetBool("visible"))
        {
            Quiver.ToggleQuiverVisUI(BowsBeforeHoes.Util.Functions.QuiverEquipped());
        }
    }
}
