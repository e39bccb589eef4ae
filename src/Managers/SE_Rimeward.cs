using BowsBeforeHoes.Util;
using ServerSync;

namespace BowsBeforeHoes.Managers
{
    public class SE_Rimeward : SE_React
    {
        public override void ResetTime()
        {
            // Deliberately not extended by a second hit: the burst's whole point
            // is that the window closes.
        }

        /// <summary>
        /// Stopping adds the spent marker, which makes SEManAddSpentPatch refuse the next Rimeward.
        /// </summary>
        public override void Stop()
        {
            base.Stop();

            if (m_character != null)
                m_character.GetSEMan().AddStatusEffect(SpecialArrows.RimewardSpentHash);
        }
    }
}
