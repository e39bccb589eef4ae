using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality
{
    //Sets base FOV
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    static class GameCameraGetCameraPositionPatch
    {
        [HarmonyPriority(Priority.VeryLow)]
        static void Postfix(GameCamera __instance, float dt, Vector3 pos, Quaternion rot)
        {
            if (__instance == null || BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off ||
                BowsBeforeHoesPlugin.BaseFov != 0f)
            {
                return;
            }

            BowsBeforeHoesPlugin.BaseFov = __instance.m_fov;
        }
    }
}
