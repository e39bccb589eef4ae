/*
 * Two patches on the same AddStatusEffect overload. The prefix looks up the requested effect in
 * SpecialArrows.SpentFor; when the character already holds the matching spent marker, it skips the
 * original and returns null. The postfix, when test logging is on, reports each request for an
 * effect SpecialArrows counts as its own, skipping requests the prefix has already logged.
 */
using System.Linq;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.Managers
{
    // Refuse the re-cast while the character's still carrying the last burst's window.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class SEManAddSpentPatch
    {
        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            // Effects with no SpentFor entry, or whose marker is absent, run as normal.
            if (!SpecialArrows.SpentFor.TryGetValue(nameHash, out int spentHash) || !__instance.HaveStatusEffect(spentHash))
                return true;

            // Any marker other than Aegis or Mending is labelled Rimeward.
            ArrowTesting.Log(Player.m_localPlayer, "Blocked by " +
                (spentHash == SpecialArrows.AegisSpentHash ? "Aegis" :
                 spentHash == SpecialArrows.MendingSpentHash ? "Mending" : "Rimeward") + " cooldown");
            __result = null;
            return false;
        }
    }

    // Logs anything that asks for one of our status effects.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class SEManAddStatusEffectLogPatch
    {
        private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
        {
            if (!ArrowTesting.Logging || !SpecialArrows.IsOurs(nameHash) || __instance.m_character == null)
                return;

            // Already logged by the cooldown gate.
            if (__result == null && SpecialArrows.SpentFor.TryGetValue(nameHash, out int held) && __instance.HaveStatusEffect(held))
                return;

            string who = __instance.m_character == Player.m_localPlayer
                ? "you"
                : Localization.instance.Localize(__instance.m_character.m_name);

            ArrowTesting.Log(Player.m_localPlayer, __result == null
                ? $"Status {nameHash} not applied on {who} (already has it, or ObjectDB is missing it)"
                : $"{__result.name} on {who}, {__result.m_startEffects.m_effectPrefabs.Count(e => e?.m_prefab != null)} start effect(s)");
        }
    }
}
