/*
 * Exercises the Valkyrie gear through console commands on fresh maps. Worn with its armour, the
 * helmet lights its wearer with a VGlower, stores and returns her weapon, dashes, mends itself and
 * leads to lovin in a shared bed. Without the armour, or with a conflicting shirt, the wearer
 * drops everything, and a man or a downed wearer is killed by lightning. The sacrifice casket sums
 * the value of what it receives until it pays out a helmet and armour, the beacon burns after
 * calling visitors, the battery is worn but never drawn, and FindAltarFor picks the nearest usable
 * casket.
 */
using System.IO;
using System.Linq;
using RimWorld;
using StandIn;
using Verse;
using Xunit;

namespace Tests
{
    public class ValkyrieTests
    {
        /// <summary>A woman (id 1) wearing the helmet (id 2) and the armour (id 3).</summary>
        private static Pawn Valkyrie(params string[] more)
        {
            World.Fresh();
            // Commands passed in more get ids from 4 up.
            World.Run(new[] { "pawn Colonist 10 10 colony female 25", "spawn ValkyrieHelmet 11 10", "spawn ValkyrieArmor 12 10", "wear 1 2", "wear 1 3" }.Concat(more).ToArray());
            return (Pawn)World.Thing(1);
        }

        private static Thing Glower() => Game.Things.SingleOrDefault(t => t.def.defName == "VGlower");

        [Fact]
        public void The_helmet_dashes_to_a_wall_switches_weapons_lights_its_wearer_and_mends_itself()
        {
            var v = Valkyrie("spawn Wall 10 17", "spawn Gun_Pistol 9 10", "equip 1 5");
            var helmet = (Apparel)v.apparel.WornApparel.Single(a => a.def.defName == "ValkyrieHelmet");
            helmet.HitPoints = 150;
            // At tick 119 the weapon gizmo is still blank and disabled, but the light already sits
            // on the wearer.
            World.Run("tick 119");
            Assert.Contains("2:  -  [disabled]", World.Run("gizmos 1"));
            Assert.Equal(v.Position, Glower().Position);
            // The click at tick 120 takes the pistol away, and the click 120 ticks later gives it
            // back.
            World.Run("tick 1", "click 1 2");
            Assert.Null(v.equipment.Primary);
            World.Run("tick 120", "click 1 2");
            Assert.Equal("Gun_Pistol", v.equipment.Primary.def.defName);

            // At tick 340 the dash is still recharging; twenty ticks later it can be used.
            Assert.Contains("1: Recharging - Dash not ready. [disabled]", World.Run("tick 100", "gizmos 1"));
            // The dash toward (10, 30) stops at (10, 16), the cell before the wall at (10, 17),
            // and leaves the wearer waiting; one tick later, while she is still drafted, the light
            // is gone.
            World.Run("tick 20", "draft 1 on", "click 1 1", "goto 1 10 30", "tick 1");
            Assert.Equal(new IntVec3(10, 0, 16), v.Position);
            Assert.Equal("Wait", v.CurJob.def.defName);
            World.Run("tick 1");
            Assert.Null(Glower());

            World.Run("draft 1 off", "goto 1 20 16", "tick 3");
            Assert.Equal(v.Position, Glower().Position);
            // Runs to the next multiple of 3600: from tick 365 the command is tick 3235, after
            // which one hit point has been mended.
            World.Run("tick " + (3600 - Game.Ticks % 3600));
            Assert.Equal(151, helmet.HitPoints);
        }

        /// <summary>
        /// With false only the helmet is worn; with true the armour and then the shirt are put on
        /// as well. In both cases the wearer is stripped within 120 ticks and the helmet lies on
        /// the map.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Without_the_armour_or_with_a_shirt_that_conflicts_with_checkerb_the_wearer_drops_everything(bool armourAndShirt)
        {
            World.Fresh();
            World.Run("pawn Colonist 10 10 colony female 25", "spawn ValkyrieHelmet 11 10", "spawn ValkyrieArmor 12 10", "spawn Apparel_Shirt 9 9", "wear 1 2");
            if (armourAndShirt) World.Run("wear 1 3", "wear 1 4");
            World.Run("tick 120");
            Assert.Empty(((Pawn)World.Thing(1)).apparel.WornApparel);
            Assert.True(World.Thing(2).Spawned);
        }

        [Fact]
        public void A_man_who_puts_it_on_is_struck_dead_and_his_body_is_cut_up_and_stripped()
        {
            World.Fresh();
            string death = World.Run("pawn Colonist 10 10 colony male 25", "spawn ValkyrieHelmet 11 10", "wear 1 2", "tick 1");
            Assert.Contains("lightning at (10, 10)", death);
            var man = (Pawn)World.Thing(1);
            Assert.True(man.Dead);
            // Within the next 120 ticks the body takes 20000 Cut damage and loses its apparel.
            Assert.Contains("takes 20000 Cut", World.Run("tick 120"));
            Assert.Empty(man.apparel.WornApparel);
            Assert.True(World.Thing(2).Spawned);
        }

        [Fact]
        public void A_downed_wearer_being_kidnapped_is_killed()
        {
            // Ids: 4 is a man beside her, 5 a pirate and 6 a second colonist; the hediffs take
            // both legs from the wearer and from pawn 6, so both are downed.
            var v = Valkyrie("pawn Colonist 10 11 colony male 30", "hediff 1 MissingBodyPart LeftLeg", "hediff 1 MissingBodyPart RightLeg", "pawn Colonist 14 10 Pirate",
                "pawn Colonist 9 10 colony male 30", "hediff 6 MissingBodyPart LeftLeg", "hediff 6 MissingBodyPart RightLeg");
            Assert.Contains("lightning at (10, 10)", World.Run("tick 10"));
            Assert.Empty(Game.Errors);
            Assert.True(v.Dead);
            Assert.Empty(v.apparel.WornApparel);
        }

        [Fact]
        public void In_bed_beside_a_partner_the_wearer_starts_lovin()
        {
            // The wearer and pawn 4 both own bed 5 and are made tired so that both go to it.
            var v = Valkyrie("pawn Colonist 12 12 colony male 25", "spawn Bed 15 15", "own 1 5", "own 4 5");
            v.needs.rest.CurLevel = 0.1f;
            ((Pawn)World.Thing(4)).needs.rest.CurLevel = 0.1f;
            World.Run("tick 30");
            Assert.True(v.InBed());
            // Runs to the next multiple of 120, where text is thrown and the wearer's job is
            // Lovin.
            Assert.Contains("ThrowText", World.Run("tick " + (120 - Game.Ticks % 120)));
            Assert.Equal("Lovin", v.CurJob.def.defName);
        }

        [Fact]
        public void Saving_and_loading_keeps_the_light_and_the_stored_gun()
        {
            // The helmet holds the pistol (id 4) when the game is saved, so the load must restore
            // OriGunDef and bring the light back.
            var v = Valkyrie("spawn Gun_Pistol 9 10", "equip 1 4", "tick 120", "click 1 2", "tick 1");
            string file = Path.Combine(Path.GetTempPath(), "helmet-test.xml");
            World.Run("save " + file, "load " + file, "tick 1");
            var helmet = (ValkyrieHelmet.ValkyrieHelmet)((Pawn)World.Thing(1)).apparel.WornApparel.Single(a => a.def.defName == "ValkyrieHelmet");
            Assert.Equal("Gun_Pistol", helmet.OriGunDef.defName);
            Assert.Equal(World.Thing(1).Position, Glower().Position);
        }

        [Fact]
        public void The_casket_takes_pawns_and_things_for_their_value_until_it_pays_out_a_helmet_and_armour()
        {
            World.Fresh();
            // Ids: casket 1, woman 2 downed by anaesthetic, man 3, gold 4.
            World.Run("spawn SacrificeCasket 30 30", "pawn Colonist 31 33 colony female 25", "pawn Colonist 28 27 colony male 30", "hediff 2 Anesthetic", "spawn Gold 35 35 100");
            Assert.Equal("0: Carry to sacrifice\n1: Enter casket\n", World.Run("menu 1 3").Replace("\r", ""));
            // Carrying the downed woman in brings the total to 1750 of 3000; after the save and
            // load the gold adds 1000.
            World.Run("choose 1 3 0", "tick 300");
            Assert.Contains("Sacrifice: 1750/3000", World.Run("look 1"));

            string file = Path.Combine(Path.GetTempPath(), "casket-test.xml");
            World.Run("save " + file, "load " + file, "put 4 1", "tick 60");
            Assert.Contains("Sacrifice: 2750/3000", World.Run("look 1"));
            // With no downed pawn left, only entering remains, and the man entering pays out a
            // drop pod and removes the casket.
            Assert.Equal("0: Enter casket\n", World.Run("menu 1 3").Replace("\r", ""));
            string reward = World.Run("choose 1 3 0", "tick 400");
            Assert.Contains("drop pod at", reward);
            Assert.Null(World.Thing(1));
            Assert.Equal(new[] { "ValkyrieArmor", "ValkyrieHelmet" }, Game.Things.Where(t => t.def.defName.StartsWith("Valkyrie")).Select(t => t.def.defName).OrderBy(n => n));
        }

        [Fact]
        public void The_beacon_smokes_then_flies_a_flare_among_fires_then_calls_visitors_and_burns()
        {
            World.Fresh();
            World.Run("spawn Beacon 40 40");
            Assert.Contains("0: Launch", World.Run("gizmos 1"));
            Assert.Contains("mote ThrowSmoke x299", World.Run("click 1 0", "tick 299"));
            Assert.Contains("draw Things/flare", World.Run("tick 400"));
            Assert.NotEmpty(Game.Things.OfType<Fire>());
            // Fixes the next random values, so the last tick brings both a trader and a raid.
            World.Roll(0.9, 0.1, 0.1, 0.1);
            string end = World.Run("tick 1");
            Assert.Contains("incident: OrbitalTraderArrival", end);
            Assert.Contains("incident: RaidEnemy", end);
            Assert.Null(World.Thing(1));
        }

        [Fact]
        public void The_battery_is_worn_but_never_drawn_also_by_its_next_wearer()
        {
            World.Fresh();
            // Ids: pawns 1 and 2 (2 a woman of 25), battery 3, shirt 4, helmet 5.
            World.Run("pawn Colonist 10 10 colony", "pawn Colonist 12 10 colony female 25", "spawn BatteryUnit 11 10", "spawn Apparel_Shirt 11 11", "spawn ValkyrieHelmet 11 12", "wear 1 3", "tick 1");
            var first = (Pawn)World.Thing(1);
            Assert.Single(first.apparel.WornApparel);
            Assert.Empty(first.Drawer.renderer.graphics.apparelGraphics);
            // Pawn 1 puts on the shirt and pawn 2 the battery; pawn 1 then shows one graphic (the
            // shirt) and pawn 2 none, and the helmet later gives pawn 2 one.
            World.Run("wear 1 4", "tick 1", "wear 2 3", "tick 1");
            Assert.Empty(((Pawn)World.Thing(2)).Drawer.renderer.graphics.apparelGraphics);
            Assert.Single(first.Drawer.renderer.graphics.apparelGraphics);
            World.Run("wear 2 5", "tick 1");
            Assert.Single(((Pawn)World.Thing(2)).Drawer.renderer.graphics.apparelGraphics);
        }

        [Fact]
        public void FindAltarFor_gives_the_nearest_usable_casket_of_the_travellers_faction_or_null()
        {
            World.Fresh();
            World.Run("pawn Colonist 10 10 colony", "spawn SacrificeCasket 14 10", "spawn SacrificeCasket 20 10", "spawn SacrificeCasket 16 10 Pirate");
            var p = (Pawn)World.Thing(1);
            Assert.Same(World.Thing(2), ValkyrieHelmet.ValkyrieUtility.FindAltarFor(p, p, false, false, false));
            World.Thing(2).SetForbidden(true);
            // Once casket 2 at distance 4 is forbidden, casket 3 at distance 10 is chosen over the
            // closer pirate casket at distance 6.
            Assert.Same(World.Thing(3), ValkyrieHelmet.ValkyrieUtility.FindAltarFor(p, p, false, false, false));
            World.Thing(3).SetForbidden(true);
            Assert.Null(ValkyrieHelmet.ValkyrieUtility.FindAltarFor(p, p, false, false, false));
        }
    }
}
