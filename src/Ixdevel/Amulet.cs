/*
 * While worn, this apparel records the wearer's biological age and, every 1800 ticks, sets it
 * back, adds the "Immortal" thought and clears tendable non-injury hediffs other than anesthetic.
 * The init flag and Age are saved with the item. Init clears when the item is unworn, so the next
 * wearer's age is recorded fresh.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Ixdevel
{
    public class Amulet : Apparel
    {
        public bool init = false;

        /// <summary>
        /// Biological age in ticks, taken on the first tick the item is worn.
        /// </summary>
        public long Age;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.LookValue<bool>(ref this.init, "init",false,false);
            Scribe_Values.LookValue<long>(ref this.Age, "Age",0,false);
        }
        public override void Tick()
        {
            base.Tick();
            if (!this.init && wearer != null)
            {
                this.Age = wearer.ageTracker.AgeBiologicalTicks;
                init = true;
            }
            if (this.init && wearer == null)
            {
                init = false;
            }
            // Fires once per 1800 ticks (game ticks 11, 1811, …). For example, with Age 1,000,000,
            // age may climb to 1,036,000; past that it snaps back to 1,000,000.
            if (Find.TickManager.TicksGame % 1800 == 11 && (wearer != null))
            {
                // Stop agetracker
                if (wearer.ageTracker.AgeBiologicalTicks > this.Age + 36000)
                {
                    wearer.ageTracker.AgeBiologicalTicks = this.Age;
                }
                // Realise Bliss
                wearer.needs.mood.thoughts.TryGainThought(ThoughtDef.Named("Immortal"));
                // Healing
                IEnumerable<Hediff> healths = wearer.health.hediffSet.GetTendableNonInjuryNonMissingPartHediffs();
                if (healths != null && healths.Count() > 0)
                {
                    // ToList snapshots the hediffs, so removing them inside the loop doesn't
                    // disturb the enumeration.
                    foreach (Hediff h in healths.ToList())
                    {
                        if (h.def == HediffDefOf.Anesthetic)
                        {
                            continue;
                        }
                        else
                        {
                            h.DirectHeal(100);
                            wearer.health.hediffSet.hediffs.Remove(h);
                            wearer.health.Notify_HediffChanged(h);
                        }
                    }
                }
            }
        }
    }
}
