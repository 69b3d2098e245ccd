/*
 * Drives the Thrud base and the cyborg generator through console commands. A fit pilot mans a
 * powered base, and 2000 ticks after the Initiate gizmo is clicked the pilot is dead, the base is
 * gone and a single CyborgMech exists that copies parts of the pilot's story. An unfit pilot is
 * refused, and losing power throws away the charge. Cyborgs generated from nothing are named after
 * their def and numbered, and plain Thrud pawns are replaced at start-up by a CyborgMech with a
 * leg that follows it.
 */
using System.Linq;
using RimWorld;
using StandIn;
using Verse;
using Xunit;

namespace Tests
{
    public class ThrudBaseTests
    {
        /// <summary>
        /// Spawns pilot 1 and base 2, powers the base, gives the pilot the first menu option on it
        /// and runs ten ticks; the returned text ends with the base's gizmo list.
        /// </summary>
        private static string ManBase(string pilot)
        {
            World.Fresh();
            return World.Run("pawn Colonist 10 10 colony " + pilot, "spawn ThrudBase 10 15", "power 2 on", "choose 2 1 0", "tick 10", "gizmos 2");
        }

        [Fact]
        public void A_young_woman_manning_a_powered_base_is_made_into_a_Thrud_cyborg()
        {
            Assert.Contains("0: Initiate - ", ManBase("female 25"));
            var pilot = (Pawn)World.Thing(1);
            World.Run("click 2 0", "tick 100");
            // While charging, the base draws 1495 W, against 150 W once power is lost.
            Assert.Contains("power on, -1495 W, manned by", World.Run("look 2"));
            // 100 plus 1900 makes the 2000 ticks after the click; the power test shows that 1999
            // are not enough.
            World.Run("tick 1900");

            Assert.True(pilot.Dead);
            Assert.Null(World.Thing(2));
            var cyborg = Game.Things.OfType<CyborgMech.CyborgMech>().Single();
            Assert.Equal(pilot.Name.ToString(), cyborg.Name.ToString());
            Assert.Equal(18, cyborg.ageTracker.AgeBiologicalYears);
            Assert.Equal(pilot.story.hairColor, cyborg.story.hairColor);
            Assert.Same(pilot.story.childhood, cyborg.story.childhood);
            Assert.Contains(CyborgMech.CyborgBackstoryHelper.BackstoryDefNameIdentifier, cyborg.story.adulthood.uniqueSaveKey);
            Assert.Equal("Shaved", cyborg.story.hairDef.defName);
            Assert.Equal(new[] { "CyborgMechTrait" }, cyborg.story.traits.allTraits.Select(t => t.def.defName));
            foreach (var skill in DefDatabase<SkillDef>.AllDefs)
            {
                var old = pilot.skills.GetSkill(skill);
                // A skill with no XP earned becomes 3; any other becomes half its level, rounded
                // down, plus 6, so level 9 gives 4 + 6 = 10.
                Assert.Equal(old.XpTotalEarned == 0f ? 3 : old.level / 2 + 6, cyborg.skills.GetSkill(skill).level);
            }
        }

        /// <summary>
        /// A man of 40 and a woman of 31 are refused, while women of 25 and 30 are accepted in the
        /// other tests.
        /// </summary>
        [Theory]
        [InlineData("male 40")]
        [InlineData("female 31")]
        public void An_unfit_pilot_is_pushed_back_two_cells_and_the_base_stays_not_ready(string pilot)
        {
            string gizmos = ManBase(pilot);
            var p = (Pawn)World.Thing(1);
            // After ten ticks the pilot stands at (10, 12), three cells short of the base at (10,
            // 15), and waits.
            Assert.Equal(new IntVec3(10, 0, 12), p.Position);
            Assert.Equal("Wait", p.CurJob.def.defName);
            Assert.Contains("0: Not ready - Needs power and a fit pilot. [disabled]", gizmos);
        }

        [Fact]
        public void Losing_power_resets_the_charge_and_the_draw()
        {
            Assert.Contains("0: Initiate", ManBase("female 30"));
            World.Run("click 2 0", "tick 1000", "power 2 off", "tick 1");
            Assert.Contains("power off, -150 W", World.Run("look 2"));
            Assert.Contains("[disabled]", World.Run("gizmos 2"));

            // After a fresh click the base survives 1999 ticks and goes on the next, so the 1000
            // ticks charged before the power cut were not kept.
            World.Run("power 2 on", "click 2 0", "tick 1999");
            Assert.NotNull(World.Thing(2));
            World.Run("tick 1");
            Assert.Null(World.Thing(2));
        }

        [Fact]
        public void A_cyborg_made_from_nothing_is_named_after_its_def_and_numbered()
        {
            World.Fresh();
            var def = (CyborgMech.ThingDef_CyborgMech)ThingDef.Named("Thrud");
            var first = CyborgMech.CyborgMechGenerator.GeneratePawn("Thrud", null, null);
            GenSpawn.Spawn(first, new IntVec3(10, 0, 10));
            // The flag is set on the def taken from the database, so the finally block resets it
            // even when an assertion fails.
            def.enhancedAI = true;
            try
            {
                var second = CyborgMech.CyborgMechGenerator.GeneratePawn("Thrud", null, null);
                Assert.Equal("Thrud", first.Name.ToStringShort);
                // The first cyborg, already spawned, keeps the plain name; the second gets the
                // name in upper case and the number 2.
                Assert.Equal("THRUD 2", second.Name.ToStringShort);
                Assert.Equal(Gender.Female, second.gender);
                Assert.Equal(FactionDefOf.Colony, second.Faction.def);
                Assert.All(second.skills.skills, s => Assert.Equal(6, s.level));
                Assert.All(second.skills.skills.Where(s => !s.TotallyDisabled), s => Assert.Equal(Passion.Minor, s.passion));
            }
            finally { def.enhancedAI = false; }
        }

        [Fact]
        public void A_cyborg_of_the_games_own_making_is_remade_at_start_up_with_a_new_leg_that_follows_it()
        {
            World.Fresh();
            // These are ordinary pawns of the Thrud and ThrudLeg defs, ids 1 and 2.
            World.Run("pawn Thrud 10 10", "pawn ThrudLeg 10 10");
            var original = (Pawn)World.Thing(1);
            // After six ticks the original and its leg are destroyed, and the single CyborgMech
            // that takes over keeps the name and has no Naked thought.
            World.Run("tick 6");

            Assert.True(original.Destroyed);
            Assert.True(World.Thing(2) == null, "the leftover leg is removed");
            var cyborg = Game.Things.OfType<CyborgMech.CyborgMech>().Single();
            Assert.Equal(original.Name.ToString(), cyborg.Name.ToString());
            Assert.Contains(CyborgMech.CyborgBackstoryHelper.BackstoryDefNameIdentifier, cyborg.story.adulthood.uniqueSaveKey);
            Assert.DoesNotContain(cyborg.needs.mood.thoughts.thoughts, t => t.defName == "Naked");
            Assert.Contains(cyborg.needs.mood.thoughts.thoughts, t => t.defName == "CyborgMechBaseThought");
            Assert.False(cyborg.mindState.canFleeIndividual);
            var leg = Game.Things.OfType<Pawn>().Single(p => p.def.defName == "ThrudLeg");

            // The cyborg moves one cell per tick, from (10, 10) to (13, 10) in three ticks, and
            // the leg ends on its cell; after the turn north the leg reaches (13, 13).
            World.Run($"goto {cyborg.thingIDNumber} 20 10", "tick 3");
            Assert.Equal(new IntVec3(13, 0, 10), cyborg.Position);
            Assert.Equal(cyborg.Position, leg.Position);
            World.Run($"goto {cyborg.thingIDNumber} 13 20", "tick 3");
            Assert.Equal(new IntVec3(13, 0, 13), leg.Position);
            Assert.False(leg.Destroyed);

            leg.Destroy();
            // Without its leg the cyborg is downed, and no explosion is reported.
            Assert.DoesNotContain("explosion", World.Run("tick 3"));
            Assert.True(cyborg.Downed);
        }
    }
}
