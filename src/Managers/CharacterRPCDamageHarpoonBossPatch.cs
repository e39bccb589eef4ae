/*
 * Before damage is applied, a Bows hit carrying the harpooned status loses that status when the
 * target is a boss. The damage itself is left unchanged.
 */
using HarmonyLib;

namespace BowsBeforeHoes.Managers
{
    // Bosses don't get harpooned by bow hits.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class CharacterRPCDamageHarpoonBossPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit.m_statusEffectHash == SpecialArrows.HarpoonedHash &&
                hit.m_skill == Skills.SkillType.Bows &&
                __instance.IsBoss())
            {
                hit.m_statusEffectHash = 0;
            }
        }
    }
}
