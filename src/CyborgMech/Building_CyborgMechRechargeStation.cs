using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace CyborgMech
{
    /// <summary>
    /// The cyborg's bed: it recharges a cyborg lying on it, and rebuilds parts from the items in the
    /// hoppers next to it.
    /// </summary>
    public class Building_CyborgMechRechargeStation : Building_Bed
    {
        public CompPowerTrader compPowerTrader;

        public override void SpawnSetup()
        {
            base.SpawnSetup();
            compPowerTrader = GetComp<CompPowerTrader>();
        }

        /// <summary>
        /// The items on the hoppers around the station, as a list taken now.
        /// </summary>
        public IEnumerable<Thing> AllItemsInHopper
        {
            get
            {
                return (from x in Enumerable.Range(-1, 3)
                        from z in Enumerable.Range(-1, 3)
                        let c = Position + new IntVec3(x, 0, z)
                        where Find.ThingGrid.ThingsListAt(c).Any(t => t.def.defName == "Hopper")
                        from t in Find.ThingGrid.ThingsListAt(c)
                        where t.def.category == ThingCategory.Item
                        select t).ToList();
            }
        }

        public void Button_CallOwnerToRecharge()
        {
            foreach (Pawn owner in Find.MapPawns.AllPawnsSpawned.Where(p => p.ownership != null && p.ownership.OwnedBed == this).ToList())
            {
                if (owner.CurJob != null && owner.CurJob.def == JobDefOf.LayDown && owner.CurJob.targetA.Thing == this)
                    continue;
                owner.jobs.StartJob(new Job(JobDefOf.LayDown, this), JobCondition.InterruptForced, null, false, true, null);
            }
        }
    }
}
