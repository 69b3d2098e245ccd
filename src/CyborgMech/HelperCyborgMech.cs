using System.Linq;
using RimWorld;
using Verse;

namespace CyborgMech
{
    public static class HelperCyborgMech
    {
        public static Building_CyborgMechRechargeStation FindMedicalRechargeStationFor(CyborgMech p)
        {
            return FindRechargeStationFor(p, true);
        }

        public static Building_CyborgMechRechargeStation FindRechargeStationFor(CyborgMech p)
        {
            return FindRechargeStationFor(p, false);
        }

        /// <summary>
        /// The nearest station of the cyborg's faction that is not forbidden: a medical one, or a
        /// plain one that no other pawn owns.
        /// </summary>
        private static Building_CyborgMechRechargeStation FindRechargeStationFor(CyborgMech p, bool medical)
        {
            return (Building_CyborgMechRechargeStation)GenClosest.ClosestThing_Global(p.Position,
                Find.ListerBuildings.allBuildingsColonist.OfType<Building_CyborgMechRechargeStation>(), 9999f,
                t => ((Building_Bed)t).Medical == medical && t.Faction == p.Faction && !t.IsForbidden(p)
                    && (medical || !Find.MapPawns.AllPawnsSpawned.Any(o => o != p && o.ownership != null && o.ownership.OwnedBed == t)));
        }
    }
}
