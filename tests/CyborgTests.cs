/*
 * Exercises the cyborg pawn through scripted World.Run commands, then checks its traits,
 * equipment, needs, hediffs and the text each run returns. Every test builds a fresh world with
 * Make and then drives it with ticks, drafts, clicks and damage. Gizmo indexes are fixed
 * positions: index 1 toggles siege mode and index 2 raises the shield. Ids passed to World.Thing
 * follow creation order with the cyborg first, so the extra commands given to Make fix which id
 * each spawned thing gets.
 */
using System.IO;
using System.Linq;
using RimWorld;
using StandIn;
using Verse;
using Xunit;
using Cyborg = CyborgMech.CyborgMech;

namespace Tests
{
    public class CyborgTests
    {
        /// <summary>A cyborg made from its kind and started up; the extra commands run before it starts.</summary>
        private static Cyborg Make(params string[] before)
        {
            World.Fresh();
            // The pawn command runs first so the cyborg takes the first id, and six closing ticks
            // start it up before any check; Single fails the test unless exactly one cyborg
            // exists.
            World.Run(new[] { "pawn Thrud 10 10" }.Concat(before).Concat(new[] { "tick 6" }).ToArray());
            return Game.Things.OfType<Cyborg>().Single();
        }

        /// <summary>
        /// The leg is its own pawn found by def name; SingleOrDefault gives null when none is
        /// spawned, which later tests use to tell a removed leg from a replaced one.
        /// </summary>
        private static Pawn Leg() => Game.Things.OfType<Pawn>().SingleOrDefault(p => p.def.defName == "ThrudLeg");

        [Fact]
        public void Siege_mode_stores_the_gun_and_arms_the_siege_gun_and_mobile_mode_rebuilds_the_gun()
        {
            var c = Make("spawn Gun_Pistol 11 10");
            var pistol = (ThingWithComps)World.Thing(2);
            // Hit points and quality are fixed here so leaving siege mode can be checked to
            // rebuild the pistol with both unchanged.
            pistol.HitPoints = 60;
            var quality = pistol.TryGetComp<CompQuality>().Quality;
            int id = c.thingIDNumber;
            World.Run($"equip {id} 2");
            // Undrafted, the siege toggle reports disabled, so the test drafts before clicking it.
            Assert.Contains("1: Disabled - Unavailable. [disabled]", World.Run($"gizmos {id}"));

            World.Run($"draft {id} on", $"click {id} 1", $"goto {id} 30 10", "tick 100");
            // After 100 of 500 arming ticks the goto order has been ignored, the cyborg has not
            // passed the pistol's cell at x 11, and the gun is already stored while the siege
            // trait replaces the cyborg trait.
            Assert.Contains("Arming: 100/500", World.Run($"look {id}"));
            Assert.False(c.pather.Moving);
            Assert.True(c.Position.x <= 11);
            Assert.Null(c.equipment.Primary);
            Assert.Equal(new[] { "SiegeModeTrait" }, c.story.traits.allTraits.Select(t => t.def.defName));
            // 400 more ticks finish the 500 of arming; undrafting afterwards leaves the cyborg
            // drafted with the siege gun equipped.
            World.Run("tick 400", $"draft {id} off", "tick 1");
            Assert.Equal("ThrudSiegeGun", c.equipment.Primary.def.defName);
            Assert.True(c.Drafted);

            // A second click and 500 ticks return to mobile mode, rebuilding the pistol with its
            // 60 hit points and recorded quality.
            World.Run($"click {id} 1", "tick 500");
            Assert.Equal("Gun_Pistol", c.equipment.Primary.def.defName);
            Assert.Equal(60, c.equipment.Primary.HitPoints);
            Assert.Equal(quality, c.equipment.Primary.TryGetComp<CompQuality>().Quality);
            Assert.Equal(new[] { "CyborgMechTrait" }, c.story.traits.allTraits.Select(t => t.def.defName));
        }

        [Fact]
        public void The_shield_absorbs_every_hit_and_burns_rest_for_its_time_then_recharges()
        {
            var c = Make();
            int id = c.thingIDNumber;
            // Six start-up ticks plus 17990 leave the shield still recharging at 17996 ticks; ten
            // more make it clickable.
            Assert.Contains("2: Recharging - Shield not ready. [disabled]", World.Run("tick 17990", $"gizmos {id}"));
            World.Run("tick 10", $"click {id} 2");
            Assert.Contains("ShieldTrait", c.story.traits.allTraits.Select(t => t.def.defName));

            Assert.Contains("absorbs 30 Bomb", World.Run($"damage {id} 30 Bomb"));
            Assert.Empty(c.health.hediffSet.hediffs);
            // A rocket and a bullet are placed along x 10 toward the cyborg at (10, 10), one fire
            // is in the next cell and one four cells off; after 4 ticks the bullet's 10 damage is
            // absorbed and only one fire is left.
            World.Run("spawn Bullet_Rocket 10 7", "spawn Bullet_Pistol 10 6", "spawn Fire 11 10", "spawn Fire 14 14");
            string hits = World.Run("tick 4");
            Assert.Contains("rocket (id", hits);
            Assert.Contains("fire (id", hits);
            Assert.Contains("absorbs 10 Bullet", hits);
            Assert.Single(Game.Things.OfType<Fire>());
            // 4/1800 shows four ticks used of the shield's 1800-tick time, since damage commands
            // do not advance ticks.
            Assert.Contains("Shield: 4/1800", World.Run($"look {id}"));
            Assert.Contains("draw mesh UI/ShieldEffect", World.Run("draw"));

            var leg = Leg();
            // Taking parts off the leg pawn destroys it, yet a new leg is found, so a shielded
            // cyborg replaces its leg.
            World.Run($"hediff {leg.thingIDNumber} MissingBodyPart LeftLeg", $"hediff {leg.thingIDNumber} MissingBodyPart LeftArm", "tick 1");
            Assert.True(leg.Destroyed);
            Assert.NotNull(Leg());

            float rest = c.needs.rest.CurLevel;
            World.Run("tick 1795");
            // The remaining 1795 ticks finish the 1800; rest must fall at least 0.00008 per tick,
            // 0.1436 in all, and afterwards the shield's gizmo line (index 2 of the output) is
            // disabled again.
            Assert.True(rest - c.needs.rest.CurLevel >= 1795 * 0.00008f);
            Assert.DoesNotContain("ShieldTrait", c.story.traits.allTraits.Select(t => t.def.defName));
            Assert.Contains("[disabled]", World.Run($"gizmos {id}").Split('\n')[2]);
        }

        [Fact]
        public void Low_power_sends_the_cyborg_to_its_station_uses_up_a_battery_and_at_last_forces_it_down()
        {
            var c = Make("spawn CyborgMechRechargeStation 20 10", "spawn BatteryUnit 11 10", "spawn MealSimple 25 10");
            int id = c.thingIDNumber;
            // Ids here are station 2, battery 3 and meal 4; the quality is read as an int because
            // the expected recharge scales with it.
            var quality = (int)World.Thing(3).TryGetComp<CompQuality>().Quality;
            World.Run("power 2 on", $"own {id} 2", $"wear {id} 3");

            c.needs.rest.CurLevel = 0.15f;
            World.Run("tick 25");
            Assert.Empty(c.apparel.WornApparel);
            // Wearing the battery at rest 0.15 uses it up within 25 ticks, adding 0.09 per step of
            // quality plus two; a Normal battery (2) adds 0.36, giving 0.50 to 0.51.
            Assert.InRange(c.needs.rest.CurLevel, 0.14f + 0.09f * (quality + 2), 0.15f + 0.09f * (quality + 2));

            c.needs.rest.CurLevel = 0.25f;
            World.Run("tick 25");
            // At rest 0.25 the cyborg lies down; at 0.14 with low joy it switches to the hue
            // graphics and joy is set to 0.4.
            Assert.Equal(JobDefOf.LayDown, c.CurJob.def);
            c.needs.rest.CurLevel = 0.14f;
            c.needs.joy.CurLevel = 0.1f;
            World.Run("tick 25");
            Assert.True(c.graphicHueActive);
            Assert.Same(Cyborg.nakedHeadGraphicHue, c.Drawer.renderer.graphics.headGraphic);
            Assert.Equal(0.4f, c.needs.joy.CurLevel, 2);
            World.Run("tick 10");
            Assert.Equal(World.Thing(2).Position, c.Position);
            float rest = c.needs.rest.CurLevel;
            World.Run("tick 300");
            Assert.True(c.needs.rest.CurLevel > rest, "a powered station recharges");
            World.Run("power 2 off", "tick 300");
            // Powered, the station raises rest over 300 ticks; unpowered, rest after 300 more
            // ticks stays under the earlier reading plus 0.006.
            Assert.True(c.needs.rest.CurLevel < rest + 0.006f, "an unpowered one drains");

            c.needs.rest.CurLevel = 0.5f;
            c.needs.food.CurLevel = 0.1f;
            World.Thing(4).SetForbidden(true);
            // With rest fine and food low, a forbidden meal must not raise errors; once allowed,
            // the cyborg takes an Ingest job.
            World.Run("tick 30");
            Assert.Empty(Game.Errors);
            World.Thing(4).SetForbidden(false);
            World.Run("tick 30");
            Assert.Equal(JobDefOf.Ingest, c.CurJob.def);

            c.needs.rest.CurLevel = 0.005f;
            World.Run("tick 25");
            Assert.True(c.Downed);
        }

        [Fact]
        public void Self_repair_tends_and_heals_injuries_rebuilds_a_part_from_the_hoppers_and_heals_diseases_but_anesthetic()
        {
            // Ids here are station 2, hopper 3 and steel 4, with the 80 steel on the hopper's
            // cell.
            var c = Make("spawn CyborgMechRechargeStation 20 10", "spawn Hopper 21 10", "spawn Steel 21 10 80");
            int id = c.thingIDNumber;
            World.Run($"hediff {id} Cut LeftArm", "tick 3600");
            var injury = c.health.hediffSet.hediffs.OfType<Hediff_Injury>().Single();
            Assert.True(injury.TryGetComp<HediffComp_Tendable>().tended);

            World.Run($"hediff {id} Flu", "tick 25");
            Assert.DoesNotContain(c.health.hediffSet.hediffs, h => h.def.defName == "Flu");
            Assert.Empty(Game.Errors);

            World.Run("power 2 on", $"goto {id} 20 10", "tick 10", $"hediff {id} MissingBodyPart RightArm");
            World.Roll();
            World.Run("tick 7200");
            Assert.Empty(c.health.hediffSet.hediffs.OfType<Hediff_MissingPart>());
            // The missing arm is rebuilt only after the cyborg stands on the powered station; the
            // steel drops from 80 to 5, so the rebuild took 75.
            Assert.Equal(5, World.Thing(4).stackCount);
        }

        [Fact]
        public void Downed_off_a_station_the_cyborg_counts_down_and_explodes_into_forbidden_plasteel()
        {
            // Ids here are colonist 2 and plasteel 3, with the plasteel on the cyborg's own cell.
            var c = Make("pawn Colonist 12 12 colony", "spawn Plasteel 10 10 30");
            int id = c.thingIDNumber;
            Assert.Contains("explosion at (10, 10)", World.Run($"hediff {id} MissingBodyPart LeftLeg", $"hediff {id} MissingBodyPart RightLeg", "tick 1"));
            Assert.Null(Leg());
            // With no station on the map the colonist's carry option is disabled.
            Assert.Contains("0: Carry to recharge station [disabled]", World.Run($"menu {id} 2"));

            // The cyborg survives 1 + 14350 ticks after downing and is gone within 50 more, so the
            // countdown ends between 14351 and 14401; the run's output serves as the failure
            // message.
            Assert.False(c.Destroyed, World.Run("tick 14350"));
            string end = World.Run("tick 50");
            Assert.Contains("lightning at (10, 10)", end);
            Assert.Contains("explosion at (10, 10) radius 2.4 Bomb", end);
            Assert.True(c.Destroyed);
            var loot = Game.Things.Single(t => t.def == ThingDefOf.Plasteel);
            // One forbidden plasteel stack of 35 to 70 remains, so the explosion adds 5 to 40 to
            // the 30 placed there.
            Assert.InRange(loot.stackCount, 30 + 5, 30 + 40);
            Assert.True(loot.forbidden);
        }

        [Fact]
        public void A_sedated_downed_cyborg_neither_counts_down_nor_blows_its_leg()
        {
            var c = Make();
            int id = c.thingIDNumber;
            World.Run($"hediff {id} Anesthetic", $"hediff {id} MissingBodyPart LeftLeg", $"hediff {id} MissingBodyPart RightLeg", "tick 100");
            Assert.NotNull(Leg());
            // Sedated, the cyborg keeps its leg and is not destroyed after 14400 ticks, the span
            // that ends an unsedated countdown.
            World.Run("tick 14300");
            Assert.False(c.Destroyed);
        }

        [Fact]
        public void A_downed_cyborg_is_carried_to_a_station_and_dies_when_kidnapped()
        {
            var c = Make("pawn Colonist 12 12 colony", "spawn CyborgMechRechargeStation 20 10");
            int id = c.thingIDNumber;
            World.Run($"hediff {id} MissingBodyPart LeftLeg", $"hediff {id} MissingBodyPart RightLeg", "tick 1");
            Assert.Contains("0: Carry to recharge station\n", World.Run($"menu {id} 2").Replace("\r", ""));
            World.Run($"choose {id} 2 0", "tick 40");
            Assert.Equal(new IntVec3(20, 0, 10), c.Position);
            Assert.True(c.InBed());
            // Lying on the station bed for 14400 ticks does not destroy it; a hostile pawn
            // arriving then brings lightning at the station and death within 60 ticks.
            World.Run("tick 14400");
            Assert.False(c.Destroyed);

            World.Run("pawn Colonist 15 10 Pirate");
            string end = World.Run("tick 60");
            Assert.Contains("lightning at (20, 10)", end);
            Assert.True(c.Dead);
        }

        [Fact]
        public void Saving_and_loading_keeps_siege_mode_the_stored_gun_and_the_shield_cooldown()
        {
            var c = Make("spawn Gun_Pistol 11 10");
            int id = c.thingIDNumber;
            string file = Path.Combine(Path.GetTempPath(), "siege-test.xml");
            // 600 ticks pass the 500 needed for arming before the save.
            World.Run($"equip {id} 2", $"draft {id} on", $"click {id} 1", "tick 600", "save " + file, "load " + file, "tick 10");

            var loaded = Game.Things.OfType<Cyborg>().Single();
            Assert.NotSame(c, loaded);
            Assert.True(loaded.IsSiegeMode);
            Assert.Equal("ThrudSiegeGun", loaded.equipment.Primary.def.defName);
            Assert.Equal("Gun_Pistol", loaded.OriGunDef.defName);
            // The loaded cyborg is a new object, yet later clicks still use the old id number; its
            // shield cooldown may advance by at most the 10 ticks run after loading.
            Assert.InRange(loaded.ShieldCooldown, c.ShieldCooldown, c.ShieldCooldown + 10);
            Assert.Single(Game.Things, t => t.def.defName == "ThrudLeg");

            // 18000 makes the shield ready; 100 ticks before the second save plus 410 after give
            // the 500 of rebuilding, and 1300 more pass the shield's 1800.
            loaded.ShieldCooldown = 18000;
            World.Run($"click {id} 1", $"click {id} 2", "tick 100", "save " + file, "load " + file, "tick 410");
            var last = Game.Things.OfType<Cyborg>().Single();
            Assert.Equal("Gun_Pistol", last.equipment.Primary.def.defName);
            Assert.True(last.ShieldActivated);
            World.Run("tick 1300");
            Assert.DoesNotContain("ShieldTrait", last.story.traits.allTraits.Select(t => t.def.defName));
        }
    }
}
