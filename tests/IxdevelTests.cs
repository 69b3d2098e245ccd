/*
 * Tests the Ixdevel and fox pawns and the amulet by running World.Run scripts on a fresh world and
 * checking the incident text, pawn state and things left behind. World.Roll supplies the random
 * values that decide whether a hit is absorbed and where the rest of its effects go. Things are
 * found by type, by def name or by creation-order id.
 */
using System.IO;
using System.Linq;
using RimWorld;
using StandIn;
using Verse;
using Verse.AI.Group;
using Xunit;

namespace Tests
{
    public class IxdevelTests
    {
        /// <summary>
        /// Last picks the Ixdevel spawned last, the one the arrival test checks for the lord and
        /// the leave timer.
        /// </summary>
        private static Ixdevel.Ixdevel Monster() => Game.Things.OfType<Ixdevel.Ixdevel>().Last();

        [Fact]
        public void The_Ixdevel_comes_after_a_year_outside_the_colony_with_lightning_a_lord_a_stay_and_a_letter()
        {
            World.Fresh();
            World.Run("pawn Colonist 125 125 colony");
            Assert.Contains("storyteller can use it now: False", World.Run("incident IxdevelIncoming"));
            string second = World.Run("time 7300000", "incident IxdevelIncoming");
            // The incident is blocked at the start and allowed once time reaches 7300000; firing
            // it logs nine lightning strikes.
            Assert.Contains("storyteller can use it now: True", second);
            Assert.Contains("letter: Ixdevel: Ixdevel is coming.", second);
            Assert.Equal(9, second.Split('\n').Count(l => l.StartsWith("lightning at")));

            var monsters = Game.Things.OfType<Ixdevel.Ixdevel>().ToList();
            Assert.Equal(2, monsters.Count);
            var lord = monsters[1].GetLord();
            Assert.IsType<LordJob_DefendPoint>(lord.curJob);
            Assert.Same(monsters[0].GetLord(), lord);
            Assert.False(monsters[1].Position.InHorDistOf(new IntVec3(125, 0, 125), 40f));
            // It lands more than 40 cells from the colonist at (125, 125) and will leave 90000 to
            // 180000 ticks after arrival.
            Assert.InRange(monsters[1].mindState.exitMapAfterTick, 7300000 + 90000, 7300000 + 180000);
        }

        [Fact]
        public void Hits_on_the_Ixdevel_are_mostly_absorbed_and_the_first_through_turns_it_on_the_colony_to_burn_its_buildings()
        {
            World.Fresh();
            World.Run("pawn Colonist 125 125 colony", "incident IxdevelIncoming");
            var m = Monster();
            int id = m.thingIDNumber;
            World.Run($"spawn ThrudBase {m.Position.x + 20} {m.Position.z}", $"spawn Wall {m.Position.x + 3} {m.Position.z}");
            var turret = Game.Things.Single(t => t.def.defName == "ThrudBase");
            var wall = Game.Things.Single(t => t.def.defName == "Wall");

            World.Roll(0.5);
            // A roll of 0.5 absorbs the whole 5 Cut hit.
            Assert.Contains("absorbs 5 Cut", World.Run($"damage {id} 5"));
            World.Roll(0.95, 0.5, 0.9);
            string through = World.Run($"damage {id} 5");
            Assert.Contains("incident: SolarFlare", through);
            Assert.Contains("radius 9 Bomb", through);
            Assert.IsType<LordJob_AssaultColony>(m.GetLord().curJob);
            Assert.Same(m.GetLord().Graph.StartingToil, m.GetLord().curToil);
            Assert.Equal(400, turret.HitPoints);
            // The first hit through, with rolls 0.95, 0.5 and 0.9, fires a solar flare and a
            // radius 9 bomb, restarts the lord as an assault from its first toil, leaves one
            // hediff and spares the turret 20 cells off and the wall 3 cells off.
            Assert.Equal(300, wall.HitPoints);
            Assert.Single(m.health.hediffSet.hediffs);

            World.Roll(0.95, 0.5, 0.1);
            string near = World.Run($"damage {id} 5");
            Assert.DoesNotContain("SolarFlare", near);
            // With a last roll of 0.1 there is no flare; the wall 3 cells away drops from 300 to
            // 150, the turret keeps 400, and at least four strikes are logged.
            Assert.Equal(150, wall.HitPoints);
            Assert.Equal(400, turret.HitPoints);
            Assert.True(near.Split('\n').Count(l => l.StartsWith("lightning")) >= 4);

            World.Run("tick 5400");
            // Within 5400 ticks the monster has tended at least one of its injuries.
            Assert.Contains(m.health.hediffSet.hediffs.OfType<Hediff_Injury>(), h => h.TryGetComp<HediffComp_Tendable>().tended);
        }

        [Fact]
        public void A_hit_through_may_strike_a_colonist_at_full_health_and_strip_her_with_a_battery()
        {
            World.Fresh();
            World.Run("incident IxdevelIncoming");
            var m = Monster();
            World.Run($"pawn Colonist {m.Position.x + 5} {m.Position.z} colony", $"spawn Apparel_Shirt {m.Position.x + 6} {m.Position.z}");
            var victim = Game.Things.OfType<Pawn>().Single(p => p.Faction?.def == FactionDefOf.Colony);
            var shirt = (Apparel)Game.Things.Single(t => t.def.defName == "Apparel_Shirt");
            World.Run($"wear {victim.thingIDNumber} {shirt.thingIDNumber}");

            World.Roll(0.95, 0.9);
            string hit = World.Run($"damage {m.thingIDNumber} 5");
            // Rolls 0.95 and 0.9 send the strike to the colonist 5 cells away; her shirt comes off
            // and stays spawned, and no battery is left on the map.
            Assert.Contains($"lightning at {victim.Position}", hit);
            Assert.Contains("mote ThrowText", hit);
            Assert.Empty(victim.apparel.WornApparel);
            Assert.True(shirt.Spawned);
            Assert.DoesNotContain(Game.Things, t => t.def.defName == "BatteryUnit");
        }

        [Fact]
        public void The_fox_comes_from_the_edge_toward_the_centre_but_not_in_toxic_fallout()
        {
            World.Fresh();
            string fox = World.Run("incident PFoxIncoming");
            Assert.Contains("storyteller can use it now: True", fox);
            Assert.Contains("letter: Fox: A fox is passing.", fox);
            var p = Game.Things.OfType<Ixdevel.PFox>().Single();
            // The map indexes run 0 to 249, so the fox starts within 10 cells of an edge; it
            // leaves after 12000 to 18000 ticks and starts a Goto within one tick.
            Assert.True(new[] { p.Position.x, p.Position.z, 249 - p.Position.x, 249 - p.Position.z }.Min() <= 10);
            Assert.InRange(p.mindState.exitMapAfterTick, 12000, 18000);
            World.Run("tick 1");
            Assert.Equal("Goto", p.CurJob.def.defName);

            // Once toxic fallout is running, the fox incident is blocked.
            Assert.Contains("storyteller can use it now: False", World.Run("incident ToxicFallout", "incident PFoxIncoming"));
        }

        [Fact]
        public void The_fox_heals_razes_buildings_near_it_steals_gold_first_and_calls_lightning_when_hit()
        {
            World.Fresh();
            // Ids are fox 1, the wall 3 cells away 2, the wall 10 cells away 3, steel 4, gold 5
            // and the colonist 6.
            World.Run("pawn PFox 50 50", "spawn Wall 53 50", "spawn Wall 60 50", "spawn Steel 100 100 40", "spawn Gold 101 100 57", "pawn Colonist 60 60 colony");
            var fox = (Pawn)World.Thing(1);
            Assert.Contains("lightning at (60, 60)", World.Run("damage 1 5"));
            string theft = World.Run("tick 1800");

            Assert.True(fox.health.hediffSet.GetInjuriesTendable().Count() == 0);
            Assert.Null(World.Thing(2));
            Assert.NotNull(World.Thing(3));
            Assert.Contains("letter: Theft: A fox stole 57gold", theft);
            // Within 1800 ticks the fox is healed, razes only the near wall and steals the 57
            // gold, leaving a stack of 45 in its inventory; the steel goes in the next 1800 ticks,
            // leaving 32 of the 40.
            Assert.Equal(45, fox.inventory.container.things.Single().stackCount);
            Assert.NotNull(World.Thing(4));
            World.Run("tick 1800");
            Assert.Null(World.Thing(4));
            Assert.Equal(32, fox.inventory.container.things.Single(t => t.def == ThingDefOf.Steel).stackCount);
        }

        [Fact]
        public void The_amulet_holds_its_wearers_age_heals_her_diseases_but_anesthetic_and_keeps_across_a_save()
        {
            World.Fresh();
            World.Run("pawn Colonist 10 10 colony female 30", "pawn Colonist 12 10 colony female 40", "spawn Amulet 11 10", "wear 1 3", "hediff 1 Flu", "hediff 1 Anesthetic");
            var wearer = (Pawn)World.Thing(1);
            long age = wearer.ageTracker.AgeBiologicalTicks;
            World.Run("tick 1811");
            // Within 1811 ticks flu is cured while anesthetic stays, and the wearer gains the
            // Immortal thought.
            Assert.Equal(new[] { "Anesthetic" }, wearer.health.hediffSet.hediffs.Select(h => h.def.defName));
            Assert.Contains("Immortal", wearer.needs.mood.thoughts.thoughts.Select(t => t.defName));

            string file = Path.Combine(Path.GetTempPath(), "amulet-test.xml");
            World.Run("tick 20000", "save " + file, "load " + file, "tick 20000");
            wearer = (Pawn)World.Thing(1);
            // Across 40000 ticks and a save, biological age may grow by at most 36000 + 1800
            // ticks.
            Assert.InRange(wearer.ageTracker.AgeBiologicalTicks, age, age + 36000 + 1800);

            var other = (Pawn)World.Thing(2);
            // The first wearer switches to the new amulet 4 so amulet 3 can go to the second
            // colonist, whose age is then held the same way.
            World.Run("spawn Amulet 11 11", "wear 1 4", "tick 1", "wear 2 3", "tick 1");
            long otherAge = other.ageTracker.AgeBiologicalTicks;
            World.Run("tick 40000");
            Assert.InRange(other.ageTracker.AgeBiologicalTicks, otherAge, otherAge + 36000 + 1800);
        }
    }
}
