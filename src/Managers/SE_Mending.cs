/*
 * When it ends, it adds the Mending spent marker, which blocks a re-cast while that marker lasts.
 */
using BowsBeforeHoes.Util;
using ServerSync;

namespace BowsBeforeHoes.Managers
{
    public class SE_Mending : SE_Stats
    {
        public override void Stop()
        {
            base.Stop();

            if (m_character != null)
                m_character.GetSEMan().AddStatusEffect(SpecialArrows.MendingSpentHash);
        }
    }
}
