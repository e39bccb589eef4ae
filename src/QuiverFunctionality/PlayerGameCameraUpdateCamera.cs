using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
public static class PlayerGameCameraUpdateCamera
{
    [HarmonyPriority(Priority.Last)]
    public static void Prefix(GameCamera __instance)
    {
        if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off)
        {
            return;
        }

        if (BowsBeforeHoesPlugin.ZoomState != BowsBeforeHoesPlugin.CurrentZoomState.ZoomingOut &&
            BowsBeforeHoesPlugin.ZoomState != BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn)
        {
            return;
        }

        __instance.m_fov = BowsBeforeHoesPlugin.NewZoomFov;
    }
}
