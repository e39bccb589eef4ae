/*
 * A stats effect that slows its target, swapping in a separate boss speed at setup and logging the
 * result.
 */
using BowsBeforeHoes.Util;
using ServerSync;

namespace BowsBeforeHoes.Managers
{
    public class SE_Pinned : SE_Stats
    {
        // Used in place of m_speedModifier on bosses.
        public float m_bossSpeedModifier = -0.2f;

        public override void Setup(Character character)
        {
            base.Setup(character);

            // Applied after base Setup, so the boss value replaces the normal modifier.
            if (character.IsBoss())
                m_speedModifier = m_bossSpeedModifier;

            ArrowTesting.Log(Player.m_localPlayer,
                $"Pinned {Localization.instance.Localize(character.m_name)} at {m_speedModifier:P0} speed for {m_ttl:0} s");
        }
    }
}
