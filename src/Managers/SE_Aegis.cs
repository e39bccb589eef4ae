/*
 * A shield status that is not extended when applied again. When it ends, it logs how much it
 * absorbed and adds the Aegis spent marker, which SEManAddSpentPatch uses to refuse a new Aegis.
 */
using BowsBeforeHoes.Util;
using ServerSync;

namespace BowsBeforeHoes.Managers
{
    public class SE_Aegis : SE_Shield
    {
        public override void ResetTime()
        {
        }

        public override void Stop()
        {
            base.Stop();

            if (m_character == null)
                return;

            ArrowTesting.Log(m_character,
                m_damage > m_totalAbsorbDamage
                    ? $"Aegis broke after soaking {m_damage:0} of {m_totalAbsorbDamage:0}"
                    : $"Aegis faded having soaked {m_damage:0} of {m_totalAbsorbDamage:0}");

            m_character.GetSEMan().AddStatusEffect(SpecialArrows.AegisSpentHash);
        }
    }
}
