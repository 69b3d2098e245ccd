/*
 * Counts what each radar query finds around (10, 10) on a map of two colonists, two pirates and
 * two stacks of gold.
 */
using System.Linq;
using CommonRadar;
using Verse;
using Xunit;

namespace Tests
{
    public class RadarTests
    {
        [Fact]
        public void Radar_finds_pawns_colonists_and_things_within_the_distance()
        {
            World.Fresh();
            World.Run("pawn Colonist 10 10 colony", "pawn Colonist 13 10 colony", "pawn Colonist 10 14 Pirate",
                "pawn Colonist 30 30 Pirate", "spawn Gold 11 10", "spawn Gold 12 12");
            var at = new IntVec3(10, 0, 10);

            Assert.Equal(4, Radar.FindAllPawns().Count());
            // Distances 0, 3 and 4 count, so a pawn exactly at the radius is inside, while (30,
            // 30) is about 28 away.
            Assert.Equal(3, Radar.FindAllPawns(at, 4f).Count());
            Assert.Equal(2, Radar.FindColonistPawns(at, 4f).Count());
            Assert.Single(Radar.FindColonistPawns(at, 2.9f));
            // Within 1.5 fall the pawn standing there (def Human) and the gold at distance 1; the
            // gold at (12, 12) is about 2.83 away.
            Assert.Equal(new[] { "Human", "Gold" }, Radar.FindAllThings(at, 1.5f).Select(t => t.def.defName).OrderByDescending(n => n));
        }
    }
}
