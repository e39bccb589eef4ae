// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: applies the patches one class declares.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtensions
{
    /// <summary>Applies the class's patches: its class-level [HarmonyPatch] and the patch methods carrying their own [HarmonyPatch].</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
