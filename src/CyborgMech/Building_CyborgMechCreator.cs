using Verse;

namespace CyborgMech
{
    public class Building_CyborgMechCreator
    {
        /// <summary>
        /// Makes a cyborg of the kind from the original, in the original's faction, and spawns it.
        /// </summary>
        public static CyborgMech CreateCyborgMech(string defName, IntVec3 position, Gender gender, CyborgMech original)
        {
            CyborgMech cyborg = CyborgMechGenerator.GeneratePawn(defName, original.Faction, original, gender);
            GenSpawn.Spawn(cyborg, position);
            return cyborg;
        }
    }
}
