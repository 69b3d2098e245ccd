/*
 * Runs a mechanical pawn that carries a separate leg pawn, switches between a mobile and a siege
 * weapon mode, raises a timed damage-absorbing shield, recharges on stations and repairs or
 * rebuilds itself. Tick drives nearly all of it: a setup delayed by three ticks spawns the leg,
 * then every tick pins the leg to this pawn, advances the arming, shield and cooldown counters and
 * adjusts needs. Every refreshQuickMax ticks it also handles disease, the incapacitation
 * countdown, the low-power tint and power loss. The gizmo actions only set mode and shield fields
 * and reset counters, and Tick acts on them. Graphics are static, built after spawn and swapped by
 * UpdateGraphics, and Destroy chooses between an explosion and a silent removal and drops loot.
 */
using System;
using System.Text;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using UnityEngine;
using Verse.Sound;
using CommonRadar;
using System.Collections.Generic;

namespace CyborgMech
{
    /// <summary>
    /// StaticConstructorOnStartup makes the game run the static initializers, which load the gizmo
    /// textures and the shield material, during startup.
    /// </summary>
    [StaticConstructorOnStartup]
    public class CyborgMech : Pawn
    {
        // private space
        // Boolean States		
        private bool draftedActiveOld = false;
        /// <summary>
        /// Stays false until the delayed setup in Tick completes. It is not saved, so a loaded pawn
        /// runs that setup again, which removes any nearby leg and spawns a new one.
        /// </summary>
        private bool init = false;
        private bool enhancedAI = false;
        /// <summary>
        /// Set by DoDiseaseHandling while an anesthetic hediff is present. While true, Destroy
        /// skips the explosion and the incapacitation countdown does not advance.
        /// </summary>
        private bool isAnestheticIncap = false;
        /// <summary>
        /// When true, Destroy neither explodes nor drops loot.
        /// </summary>
        public bool destroyMeWithoutExplosion = false;
        // Counters
        private int refreshBaseInfosCount = 999999;
        private int refreshBaseInfosMax = 2000;
        /// <summary>
        /// Cycles from 0 to refreshQuickMax - 1. The quick block in Tick runs each time it wraps to
        /// 0, which is every 25 ticks by default.
        /// </summary>
        private int refreshQuickCount;
        private int refreshQuickMax = 25;
        /// <summary>
        /// Counts down by refreshQuickMax at each quick refresh while the pawn is incapacitated.
        /// From 14400 with a step of 25 it reaches 0 after 576 refreshes, which is 14400 ticks, and
        /// then the pawn is destroyed.
        /// </summary>
        private int incapToExplosionCounter;
        private int incapToExplosionCounterStartValue = 14400;
        /// <summary>
        /// Hit points seen at the previous quick refresh. The large start value means the first
        /// comparison never registers a rise.
        /// </summary>
        private int incapHealthOld = 99999;

        /// <summary>
        /// Number of ticks that pass before the setup in Tick runs.
        /// </summary>
        private int initTicks = 3;
        /// <summary>
        /// Starts at 0, so the first repair pass runs on the first tick after setup. Tick then
        /// resets it to the start value, which is 1200 on a powered station and 3600 otherwise.
        /// </summary>
        private int healDamagedPartsCounter;
        private int healDamagedPartsCounterStartValue = 3600;
        /// <summary>
        /// Used as a modulus on the game tick, so the rest and bed checks run once every 30 ticks.
        /// </summary>
        private int fixRestWhenInBedCounter = 30;
        /// <summary>
        /// Number of hopper items one missing-part rebuild consumes.
        /// </summary>
        private int neededMaterialPerRecreatedBodyPart = 75;

        /// <summary>
        /// The shield can be activated again only after ShieldCooldown has counted up to this
        /// value, which is 18000 ticks.
        /// </summary>
        private static int ShieldCDConstant = 600 * 30;
        /// <summary>
        /// Number of ticks the shield stays up once activated, which is 1800.
        /// </summary>
        private static int ShieldConstant = 30 * 60;
        /// <summary>
        /// Starts at 0, so a newly made pawn cannot raise its shield until 18000 ticks have passed.
        /// </summary>
        public int ShieldCooldown = 0;
        /// <summary>
        /// Length of the arming phase after a mode switch, in ticks.
        /// </summary>
        private static int ArmConstant = 500;
        // XML settings
        private bool loaded = false; // anti-npe
        /// <summary>
        /// These defaults are kept whenever the def leaves normalHeadGraphicPathMulti empty.
        /// </summary>
        public string normalHeadGraphicPathMulti = "Things/Pawns/ThrudHead";
        public string draftedHeadGraphicPathMulti = "Things/Pawns/ThrudHead";
        public string draftedBodyGraphicPathMulti = "Things/Pawns/Thrud";
        private string thingDefName_KilledLeaving = "Plasteel";
        /// <summary>
        /// These graphics are static, so all instances share them, and every spawn rebuilds them
        /// from that pawn's own paths.
        /// </summary>
        static public Graphic nakedHeadGraphic;
        static public Graphic nakedBodyGraphic;
        static public Graphic nakedHeadGraphicHue;
        static public Graphic nakedBodyGraphicHue;
        static public Graphic draftedHeadGraphic;
        static public Graphic draftedBodyGraphic;
        static public Graphic draftedHeadGraphicHue;
        static public Graphic draftedBodyGraphicHue;
        static public Graphic hairGraphic;
        /// <summary>
        /// True while rest is at or below 0.15. It selects the red-tinted graphics.
        /// </summary>
        public bool graphicHueActive = false;
        // Texture2D
        public static Texture2D SiegeUI = ContentFinder<Texture2D>.Get("UI/SiegeMode", true);
        public static Texture2D MobileUI = ContentFinder<Texture2D>.Get("UI/Move", true);
        public static Texture2D NotReady = ContentFinder<Texture2D>.Get("UI/Null", true);
        public static Texture2D ShieldOnUI = ContentFinder<Texture2D>.Get("UI/ShieldOn", true);
        public static Texture2D ShieldOffUI = ContentFinder<Texture2D>.Get("UI/ShieldOff", true);
        /// <summary>
        /// Drawn as a rotating plane by Draw while the shield is up.
        /// </summary>
        private static readonly Material ShieldMat = MaterialPool.MatFrom("UI/ShieldEffect", ShaderDatabase.MoteGlow);
        //texts
        public string txtFloatMenuGotoBed = "CyborgMech_FloatMenu_GotoBed";
        public string txtFloatMenuSedateAndRescueCyborgMech = "CyborgMech_FloatMenu_SedateAndRescueCyborgMech";
        public string txtFloatMenuSedateCyborgMech = "CyborgMech_FloatMenu_SedateCyborgMech";

        // Equipment
        public ThingWithComps OriginEquipment = null;
        public ThingDef OriGunDef = null;
        public ThingDef OriGunStuff = null;
        public int OriGunHit = 0;
        public QualityCategory OriGunQC = QualityCategory.Awful;
        // bool
        public bool ShieldActivated = false;
        public bool IsSiegeMode = false;
        /// <summary>
        /// True means Tick should spawn a new leg. It is not saved, so it is true again after
        /// loading.
        /// </summary>
        public bool needsummon = true;
        // Thrud leg
        public Pawn ThrudLeg = new Pawn();
        public bool LegDestroyed = false;
        /// <summary>
        /// Runs from 0 up to ArmConstant while arming. Any value of ArmConstant or more means idle,
        /// and a negative value stops the count.
        /// </summary>
        public int ArmCoutdown = ArmConstant;
        /// <summary>
        /// Counts the ticks the shield has been up. The default of 2000 is at or above
        /// ShieldConstant, so the shield logic stays idle.
        /// </summary>
        public int ActivationTime = 2000;
        // Siege Gun
        public struct ProjectileWithAngle
        {
            public Projectile projectile;
            public float incidentAngle;
        }

        // private voids
        private void ReadXmlData()
        {
            // The cast throws an InvalidCastException if this pawn's def is not a
            // ThingDef_CyborgMech.
            ThingDef_CyborgMech tdCgMech = (ThingDef_CyborgMech)this.def;
            // An empty head path counts as a def without settings, and every field keeps its
            // default.
            if (tdCgMech.normalHeadGraphicPathMulti.NullOrEmpty())
                return;
            normalHeadGraphicPathMulti = tdCgMech.normalHeadGraphicPathMulti;
            draftedHeadGraphicPathMulti = tdCgMech.draftedHeadGraphicPathMulti;
            draftedBodyGraphicPathMulti = tdCgMech.draftedBodyGraphicPathMulti;
            refreshBaseInfosMax = tdCgMech.refreshBaseInfosMax;
            refreshQuickMax = tdCgMech.refreshQuickMax;
            incapToExplosionCounterStartValue = tdCgMech.incapToExplosionCounter;
            // ai helper
            enhancedAI = tdCgMech.enhancedAI;
        }

        // overrides
        public override void ExposeData()
        {
            // The backstories are registered before the base pawn data, which includes the story,
            // is read or written.
            CyborgBackstoryHelper.AddNewBackstoriesToDatabase();
            base.ExposeData();
            Scribe_Values.LookValue<int>(ref this.refreshBaseInfosCount, "RefreshBaseInfos");
            Scribe_Values.LookValue<int>(ref this.refreshQuickCount, "RefreshQuickInfos");
            Scribe_Values.LookValue<int>(ref this.ShieldCooldown, "ShieldCooldown");
            Scribe_Values.LookValue<bool>(ref this.IsSiegeMode, "IsSiegeMode");
            Scribe_Defs.LookDef(ref this.OriGunDef, "OriGunDef");
            Scribe_Defs.LookDef(ref this.OriGunStuff, "OriGunStuff");
            Scribe_Values.LookValue<int>(ref this.OriGunHit, "OriGunHit");
            Scribe_Values.LookValue<QualityCategory>(ref this.OriGunQC, "OriGunQC");
            // Falls back to ArmConstant, which means idle, when the save has no value.
            Scribe_Values.LookValue<int>(ref this.ArmCoutdown, "ArmCoutdown", ArmConstant);
            Scribe_Values.LookValue<bool>(ref this.ShieldActivated, "ShieldActivated");
            Scribe_Values.LookValue<int>(ref this.ActivationTime, "ActivationTime", 2000);
            // Runs on both save and load. After a load it matches the restored draft state.
            this.draftedActiveOld = this.Drafted;
            loaded = true;
        }

        public override void PostMake()
        {
            base.PostMake();

        }
        public override void SpawnSetup()
        {
            CyborgBackstoryHelper.AddNewBackstoriesToDatabase();
            base.SpawnSetup();
            // The second half runs only after the current long event has finished, so the graphics
            // are built afterwards.
            LongEventHandler.ExecuteWhenFinished(SpawnSetup_Part2);
        }

        private void SpawnSetup_Part2()
        {
            // Reads the def first, so the graphic paths below come from the def and not the field
            // defaults.
            ReadXmlData();

            Color color = Color.white;
            // Create naked+drafted graphics
            CyborgMech.nakedHeadGraphic = GraphicDatabase.Get<Graphic_Multi>(normalHeadGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), color);
            CyborgMech.draftedHeadGraphic = GraphicDatabase.Get<Graphic_Multi>(draftedHeadGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), color);
            // The naked body uses the first life stage texture of the pawn kind, not a path from
            // the def.
            CyborgMech.nakedBodyGraphic = GraphicDatabase.Get<Graphic_Multi>(this.kindDef.lifeStages[0].bodyGraphicData.texPath, ShaderDatabase.Cutout, new Vector2(3f, 3f), color);
            CyborgMech.draftedBodyGraphic = GraphicDatabase.Get<Graphic_Multi>(draftedBodyGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), color);

            // create hue graphics
            Color colorHue = Color.Lerp(Color.white, Color.red, 0.3f);

            CyborgMech.nakedHeadGraphicHue = GraphicDatabase.Get<Graphic_Multi>(normalHeadGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), colorHue);
            CyborgMech.draftedHeadGraphicHue = GraphicDatabase.Get<Graphic_Multi>(draftedHeadGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), colorHue);
            CyborgMech.nakedBodyGraphicHue = GraphicDatabase.Get<Graphic_Multi>(this.kindDef.lifeStages[0].bodyGraphicData.texPath, ShaderDatabase.Cutout, new Vector2(3f, 3f), colorHue);
            CyborgMech.draftedBodyGraphicHue = GraphicDatabase.Get<Graphic_Multi>(draftedBodyGraphicPathMulti, ShaderDatabase.Cutout, new Vector2(3f, 3f), colorHue);
            CyborgMech.hairGraphic = GraphicDatabase.Get<Graphic_Multi>(this.story.hairDef.texPath, ShaderDatabase.Cutout, Vector2.one, this.story.hairColor);
            // Applies the new graphics at once and rearms the incapacitation countdown at its full
            // value.
            this.UpdateGraphics();
            this.draftedActiveOld = this.Drafted; 
            this.incapToExplosionCounter = this.incapToExplosionCounterStartValue;
        }

        /// <summary>
        /// The base destroy always uses Vanish, whatever mode is passed. Explosion and loot then
        /// depend on the flags below.
        /// </summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            bool IsInCrib = IsInBed();
            bool isDestroyed = false;
            // A consciousness below 0.02 counts as already dead, and that case suppresses the
            // explosion.
            if (this.health.capacities.GetEfficiency(PawnCapacityDefOf.Consciousness) < 0.02f)
                isDestroyed = true;

            // The guard avoids a second base destroy when Tick calls Destroy on a pawn that is
            // already destroyed.
            if (!this.Destroyed)
            {
                base.Destroy(DestroyMode.Vanish);
            }
            if (!this.destroyMeWithoutExplosion)
            {
                // The pawn explodes only if it is not sedated, not standing on a recharge station
                // and still conscious. The blast is a lightning strike plus a bomb of radius 2.4
                // at its position.
                if (!this.isAnestheticIncap && !IsInCrib)
                {
                    if (!isDestroyed)
                    {
                        WeatherEvent_LightningStrike event_LightningStrike = new WeatherEvent_LightningStrike(base.Position);
                        Find.WeatherManager.eventHandler.AddEvent(event_LightningStrike);
                        GenExplosion.DoExplosion(base.Position, 2.4f, DamageDefOf.Bomb, this);
                    }
                }
                // Loot is dropped whether or not the pawn exploded. With enhancedAI the stack
                // holds 10 to 50 items, otherwise 5 to 40, and it is placed near the position and
                // forbidden.
                if (this.enhancedAI)
                {
                    Thing thing_Loot = ThingMaker.MakeThing(ThingDef.Named(this.thingDefName_KilledLeaving));
                    // The stack count is set before placing, as the placed loot may join a stack.
                    thing_Loot.stackCount = Rand.RangeInclusive(10, 50);
                    if (GenPlace.TryPlaceThing(thing_Loot, base.Position, ThingPlaceMode.Near, out thing_Loot))
                        ForbidUtility.SetForbidden(thing_Loot, true);
                }
                else
                {
                    Thing thing_Loot = ThingMaker.MakeThing(ThingDef.Named(this.thingDefName_KilledLeaving));
                    thing_Loot.stackCount = Rand.RangeInclusive(5, 40);
                    if (GenPlace.TryPlaceThing(thing_Loot, base.Position, ThingPlaceMode.Near, out thing_Loot))
                        ForbidUtility.SetForbidden(thing_Loot, true);
                }
            }
        }

        /// <summary>
        /// Picks the head and body graphics from the drafted state and the tint flag. It returns
        /// until SpawnSetup_Part2 has built the static graphics, and it fills in hair only when the
        /// renderer has none.
        /// </summary>
        private void UpdateGraphics()
        {
            if (CyborgMech.nakedHeadGraphic == null)
                return;
            if (this.Drawer.renderer.graphics.hairGraphic == null)
                this.Drawer.renderer.graphics.hairGraphic = CyborgMech.hairGraphic;

            if (this.Drafted)
            {
                if (!this.graphicHueActive)
                {
                    this.Drawer.renderer.graphics.headGraphic = CyborgMech.draftedHeadGraphic;
                    this.Drawer.renderer.graphics.nakedGraphic = CyborgMech.draftedBodyGraphic;
                    this.Drawer.renderer.graphics.nakedGraphic = this.kindDef.lifeStages[0].bodyGraphicData.Graphic;
                }
                else
                {
                    this.Drawer.renderer.graphics.headGraphic = CyborgMech.draftedHeadGraphicHue;
                    this.Drawer.renderer.graphics.nakedGraphic = CyborgMech.draftedBodyGraphicHue;
                }
            }
            else
            {
                if (!this.graphicHueActive)
                {
                    this.Drawer.renderer.graphics.headGraphic = CyborgMech.nakedHeadGraphic;
                    this.Drawer.renderer.graphics.nakedGraphic = CyborgMech.nakedBodyGraphic;
                }
                else
                {
                    this.Drawer.renderer.graphics.headGraphic = CyborgMech.nakedHeadGraphicHue;
                    this.Drawer.renderer.graphics.nakedGraphic = CyborgMech.nakedBodyGraphicHue;
                }
            }
        }

        /// <summary>
        /// When the pawn has CyborgMechTrait, every other trait is set aside, the list is cleared
        /// and the set-aside traits are gained again, which drops that trait. SiegeModeTrait is
        /// then added at degree 1 unless the pawn already has it.
        /// </summary>
        static void GiveSiegeTrait(Pawn pawn)
        {
            TraitDef siegeTraitDef = TraitDef.Named("SiegeModeTrait");
            TraitDef cyborgTraitDef = TraitDef.Named("CyborgMechTrait");
            List<Trait> currentTraits = new List<Trait>();
            if (pawn.story.traits.HasTrait(cyborgTraitDef))
            {
                for (int i = 0; i < pawn.story.traits.allTraits.Count; i++)
                {
                    if (pawn.story.traits.allTraits[i].def != cyborgTraitDef)
                    {
                        currentTraits.Add(pawn.story.traits.allTraits[i]);
                    }
                }
            }
            pawn.story.traits.allTraits.Clear();
            for (int i = 0; i < currentTraits.Count; i++)
            {
                pawn.story.traits.GainTrait(currentTraits[i]);
            }
            if (siegeTraitDef != null && !pawn.story.traits.HasTrait(siegeTraitDef))
            {
                Trait trait = new Trait(siegeTraitDef);
                trait.degree = 1;
                pawn.story.traits.GainTrait(trait);
            }
        }

        /// <summary>
        /// Adds ShieldTrait at degree 1 unless the pawn already has it.
        /// </summary>
        static void GiveShieldTrait(Pawn pawn)
        {
            TraitDef shieldTraitDef = TraitDef.Named("ShieldTrait");
            if (shieldTraitDef != null && !pawn.story.traits.HasTrait(shieldTraitDef))
            {
                Trait trait = new Trait(shieldTraitDef);
                trait.degree = 1;
                pawn.story.traits.GainTrait(trait);
            }
        }

        /// <summary>
        /// Rebuilds the trait list without ShieldTrait by clearing it and gaining each kept trait
        /// again.
        /// </summary>
        static void RemoveShieldTrait(Pawn pawn)
        {
            TraitDef shieldTraitDef = TraitDef.Named("ShieldTrait");
            List<Trait> currentTraits = new List<Trait>();
            if (pawn.story.traits.HasTrait(shieldTraitDef))
            {
                for (int i = 0; i < pawn.story.traits.allTraits.Count; i++)
                {
                    if (pawn.story.traits.allTraits[i].def != shieldTraitDef)
                    {
                        currentTraits.Add(pawn.story.traits.allTraits[i]);
                    }
                }
            }
            pawn.story.traits.allTraits.Clear();
            for (int i = 0; i < currentTraits.Count; i++)
            {
                pawn.story.traits.GainTrait(currentTraits[i]);
            }
        }

        /// <summary>
        /// Mirrors GiveSiegeTrait: SiegeModeTrait is dropped by rebuilding the list, then
        /// CyborgMechTrait is added at degree 1 if it is absent.
        /// </summary>
        static void GiveMobileTrait(Pawn pawn)
        {
            TraitDef siegeTraitDef = TraitDef.Named("SiegeModeTrait");
            TraitDef cyborgTraitDef = TraitDef.Named("CyborgMechTrait");
            List<Trait> currentTraits = new List<Trait>();
            if (pawn.story.traits.HasTrait(siegeTraitDef))
            {
                for (int i = 0; i < pawn.story.traits.allTraits.Count; i++)
                {
                    if (pawn.story.traits.allTraits[i].def != siegeTraitDef)
                    {
                        currentTraits.Add(pawn.story.traits.allTraits[i]);
                    }
                }
            }
            pawn.story.traits.allTraits.Clear();
            for (int i = 0; i < currentTraits.Count; i++)
            {
                pawn.story.traits.GainTrait(currentTraits[i]);
            }
            if (cyborgTraitDef != null && !pawn.story.traits.HasTrait(cyborgTraitDef))
            {
                Trait trait = new Trait(cyborgTraitDef);
                trait.degree = 1;
                pawn.story.traits.GainTrait(trait);
            }
        }

        /// <summary>
        /// Records the def, stuff, hit points and quality of the current weapon, then destroys it.
        /// Setting ArmCoutdown to 0 starts arming, and Tick equips the siege gun when arming ends.
        /// </summary>
        void SiegeModeOn()
        {
            if (this.equipment.Primary != null)
            {
                this.OriGunDef = this.equipment.Primary.def;
                this.OriGunStuff = this.equipment.Primary.Stuff;
                this.OriGunHit = this.equipment.Primary.HitPoints;
                this.equipment.Primary.TryGetQuality(out this.OriGunQC);
                this.equipment.DestroyAllEquipment();
            }
            else
            {
                // A null OriGunDef tells Tick that it has no weapon to rebuild when leaving siege
                // mode.
                this.OriGunDef = null;
            }
            GiveSiegeTrait(this);
            this.pather.StopDead();
            this.IsSiegeMode = true;
            this.ArmCoutdown = 0;
        }
        /// <summary>
        /// Destroys the siege gun and restarts arming. Tick then rebuilds the recorded weapon from
        /// the OriGun fields.
        /// </summary>
        void SiegeModeOff()
        {
            this.equipment.DestroyAllEquipment();
            GiveMobileTrait(this);
            this.IsSiegeMode = false;
            this.ArmCoutdown = 0;
        }
        /// <summary>
        /// Returns the base gizmos plus a mode-toggle command and a shield command. Each command's
        /// icon, label and action depend on the current mode, draft state and counters.
        /// </summary>
        public override IEnumerable<Gizmo> GetGizmos()
        {
            List<Gizmo> uiGizmos = new List<Gizmo>();
            Command_Action action = new Command_Action();
            if (!this.IsSiegeMode && this.Drafted && !(this.ArmCoutdown < ArmConstant))
            {
                action.icon = SiegeUI;
                action.defaultDesc = "ToggleSiegeMode".Translate();
                action.defaultLabel = "SiegeMode".Translate();
                action.action = SiegeModeOn;
            }

            if (this.IsSiegeMode && this.Drafted && !(this.ArmCoutdown < ArmConstant))
            {
                action.icon = MobileUI;
                action.defaultDesc = "ToggleSiegeMode".Translate();
                action.defaultLabel = "MobileMode".Translate();
                action.action = SiegeModeOff;
            }
            // This check comes last, so it replaces either mode action whenever the pawn is
            // undrafted or still arming.
            if ((!this.Drafted) || this.ArmCoutdown < ArmConstant)
            {
                action.icon = NotReady;
                action.defaultDesc = "SystemUnavailable".Translate();
                action.defaultLabel = "OrdnanceDisabled".Translate();
                action.Disable(null);
            }
            action.hotKey = KeyBindingDefOf.Misc3;
            action.activateSound = SoundDefOf.Click;
            // The two commands use different group keys, so they are not merged with each other
            // when several pawns are selected.
            action.groupKey = 887767441;
            Command_Action actionshield = new Command_Action();
            // The shield can be activated only when it is off and ShieldCooldown has reached
            // 18000.
            if (!this.ShieldActivated && !(this.ShieldCooldown < ShieldCDConstant))
            {
                actionshield.icon = ShieldOnUI;
                actionshield.defaultDesc = "FortitudeShieldReady".Translate();
                actionshield.defaultLabel = "ActivateShield".Translate();
                actionshield.action = ActivateShield;
            }
            else
            {
                actionshield.icon = ShieldOffUI;
                actionshield.defaultDesc = "FortitudeShieldNotReady".Translate();
                actionshield.defaultLabel = "Recharging".Translate();
                actionshield.Disable(null);
            }
            actionshield.hotKey = KeyBindingDefOf.Misc4;
            actionshield.activateSound = SoundDefOf.Click;
            actionshield.groupKey = 313676141;
            uiGizmos.Add(action);
            uiGizmos.Add(actionshield);
            if (base.GetGizmos() != null)
                return base.GetGizmos().Concat(uiGizmos.AsEnumerable());
            return uiGizmos.AsEnumerable();
        }

        /// <summary>
        /// Raises the shield. ActivationTime counts from 0 to 1800 in Tick, and the cooldown starts
        /// over from 0.
        /// </summary>
        private void ActivateShield()
        {
            ShieldActivated = true;
            ActivationTime = 0;
            ShieldCooldown = 0;
            GiveShieldTrait(this);
        }

        /// <summary>
        /// While the shield is up, all damage is absorbed. Otherwise damage the base absorbed stops
        /// here, and any other damage passes through health.PreApplyDamage, which sets the final
        /// absorbed value.
        /// </summary>
        public override void PreApplyDamage(DamageInfo dinfo, out bool absorbed)
        {
            base.PreApplyDamage(dinfo, out absorbed);
            if (this.ShieldActivated)
            {
                absorbed = true;

            }
            else
            {
                if (absorbed)
                {
                    return;
                }
                // if here, no shield is active, Apply the damage
                this.health.PreApplyDamage(dinfo, out absorbed);
            }



        }

        /// <summary>
        /// Returns true when the projectile's heading is within 70 degrees of the direction from
        /// the projectile to this pawn's cell. It also stores the angle between that heading and
        /// this pawn's facing.
        /// </summary>
        public bool IsProjectileIncoming(ref ProjectileWithAngle projectileWithAngle)
        {

            //find direction from projectile to cyborg
            Vector3 difference = base.Position.ToVector3() - projectileWithAngle.projectile.ExactPosition;
            //convert vector to rotation
            Quaternion qDifference = Quaternion.LookRotation(difference);
            //convert cyborg direction to rotation
            Quaternion qCyborg = Quaternion.LookRotation(base.Rotation.FacingCell.ToVector3());

            //the angle of incidence
            projectileWithAngle.incidentAngle = Quaternion.Angle(projectileWithAngle.projectile.ExactRotation, qCyborg);

            //the difference (if the incident angle is nearly 0, then it's coming straight on)
            float deltaAngle = Quaternion.Angle(projectileWithAngle.projectile.ExactRotation, qDifference);

            // For example, a heading 30 degrees off the line to this pawn counts as incoming,
            // while one 90 degrees off counts as passing by.
            if (deltaAngle < 70)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans the eight cells around the pawn, but not its own cell, and collects the
        /// projectiles that are heading toward it. It also destroys any fire in those cells.
        /// </summary>
        public List<ProjectileWithAngle> GetIncomingProjectiles()
        {
            List<ProjectileWithAngle> incomingBullets = new List<ProjectileWithAngle>();

            //cells
            List<IntVec3> cellsAround = new List<IntVec3>();
            cellsAround.Add(base.Position + new IntVec3(1, 0, 0));
            cellsAround.Add(base.Position + new IntVec3(1, 0, 1));
            cellsAround.Add(base.Position + new IntVec3(1, 0, -1));
            cellsAround.Add(base.Position + new IntVec3(0, 0, 1));
            cellsAround.Add(base.Position + new IntVec3(0, 0, -1));
            cellsAround.Add(base.Position + new IntVec3(-1, 0, 0));
            cellsAround.Add(base.Position + new IntVec3(-1, 0, 1));
            cellsAround.Add(base.Position + new IntVec3(-1, 0, -1));
            //get all items in these cells
            List<Thing> FiresToRemove = new List<Thing>();
            foreach (IntVec3 anAdjCell in cellsAround)
            {
                List<Thing> listThing = Find.ThingGrid.ThingsListAt(anAdjCell);
                foreach (Thing t in listThing)
                {
                    if (t is Projectile)
                    {
                        ProjectileWithAngle projectileWithAngle;
                        projectileWithAngle.projectile = t as Projectile;
                        projectileWithAngle.incidentAngle = 0;
                        if (this.IsProjectileIncoming(ref projectileWithAngle))
                        {
                            incomingBullets.Add(projectileWithAngle);
                        }
                    }
                    if (t is Fire)
                    {
                        FiresToRemove.Add(t);
                    }
                }
            }
            // The fires are destroyed only after the scan, so the cell lists are not changed while
            // they are being enumerated.
            foreach (Thing f in FiresToRemove)
            { f.Destroy(); }
            return incomingBullets;
        }
        /// <summary>
        /// Used while standing still. Only explosive projectiles and doomsday rockets are
        /// destroyed. Others are left to fly on, and their damage is absorbed in PreApplyDamage
        /// while the shield is up.
        /// </summary>
        public void TryAbsorbIncomingProjectiles()
        {
            List<ProjectileWithAngle> incomingProjectiles = GetIncomingProjectiles();
            foreach (ProjectileWithAngle projectileWithAngle in incomingProjectiles)
            {
                // Projectiles that fly overhead are ignored.
                if (projectileWithAngle.projectile.def.projectile.flyOverhead)
                { continue; }
                SoundInfo info = SoundInfo.InWorld(projectileWithAngle.projectile.Position, MaintenanceType.None);
                SoundDefOf.BulletImpactMetal.PlayOneShot(info);
                // The glow size grows with base damage. For example, a damage of 15 gives (15 + 5)
                // / 20 = 1.0.
                float sweepAngle = (projectileWithAngle.projectile.def.projectile.damageAmountBase + 5) / 20f;
                MoteThrower.ThrowLightningGlow(projectileWithAngle.projectile.ExactPosition, sweepAngle);
                //explosive projectiles are destroyed when they hit the shield
                if (projectileWithAngle.projectile is Projectile_Explosive || projectileWithAngle.projectile is Projectile_DoomsdayRocket)
                {
                    // destroy the projectile
                    projectileWithAngle.projectile.Destroy();
                }
            }
        }
        /// <summary>
        /// Used while moving. It destroys every projectile and fire that the radar finds within 1.4
        /// cells, whatever direction they are heading.
        /// </summary>
        private void TryAbsorbIncomingProjectilesMoving()
        {
            IEnumerable<Thing> radar = CommonRadar.Radar.FindAllThings(base.Position, 1.4f);
            List<Thing> ProjectilesToRemove = new List<Thing>();
            foreach (Thing item in radar)
            {
                if (item is Projectile)
                {
                    SoundInfo info = SoundInfo.InWorld(item.Position, MaintenanceType.None);
                    SoundDefOf.BulletImpactMetal.PlayOneShot(info);
                    // Items are collected during the scan and destroyed afterwards, so the radar
                    // results are not changed while they are being enumerated.
                    ProjectilesToRemove.Add(item);
                }
                else if (item is Fire)
                {
                    ProjectilesToRemove.Add(item);
                }
            }

            foreach (Thing item in ProjectilesToRemove)
            {
                MoteThrower.ThrowLightningGlow(item.DrawPos, 1.5f);
                item.Destroy();
            }
        }

        /// <summary>
        /// Appends progress lines for arming and shield activation while each counter is in its
        /// active range, and returns the base string when neither is active.
        /// </summary>
        public override string GetInspectString()
        {
            string baseString = base.GetInspectString();
            if (this.ArmCoutdown >= 0 && this.ArmCoutdown < CyborgMech.ArmConstant && this.ActivationTime >= 0 && this.ActivationTime < CyborgMech.ShieldConstant)
            {
                StringBuilder strBupdateTime = new StringBuilder();
                strBupdateTime.Append("ShieldActivate".Translate() + ": " + this.ActivationTime + "/" + CyborgMech.ShieldConstant);
                strBupdateTime.Append("NewModeArming".Translate() + ": " + this.ArmCoutdown + "/" + CyborgMech.ArmConstant);
                return baseString + strBupdateTime;
            }
            else if (this.ArmCoutdown >= 0 && this.ArmCoutdown < CyborgMech.ArmConstant)
            {
                StringBuilder strBupdateTime = new StringBuilder();
                strBupdateTime.Append("NewModeArming".Translate() + ": " + this.ArmCoutdown + "/" + CyborgMech.ArmConstant);
                return baseString + strBupdateTime;
            }
            else if (this.ActivationTime >= 0 && this.ActivationTime < CyborgMech.ShieldConstant)
            {
                StringBuilder strBupdateTime = new StringBuilder();
                strBupdateTime.Append("ShieldActivate".Translate() + ": " + this.ActivationTime + "/" + CyborgMech.ShieldConstant);
                return baseString + strBupdateTime;
            }
            return base.GetInspectString();
        }

        /// <summary>
        /// While the shield is up, it draws the shield material above the pawn, scaled to 3.75.
        /// </summary>
        public override void Draw()
        {
            base.Draw();
            if (ShieldActivated && ActivationTime < ShieldConstant)
            {
                var s = new Vector3(3.75f, 3.75f, 3.75f);
                var matrix = new Matrix4x4();
                // Integer division turns the tick into a slow angle in degrees. For example, tick
                // 3650 gives 365 % 360 = 5.
                var rot = (Find.TickManager.TicksGame / 10) % 360;
                matrix.SetTRS(DrawPos + new Vector3(0, 1, -0.25f), Quaternion.AngleAxis(rot, Vector3.up), s);
                Graphics.DrawMesh(MeshPool.plane10, matrix, ShieldMat, 0);
            }
        }

        /// <summary>
        /// Order matters below: setup, the out-of-action handling, leg upkeep, arming, siege lock,
        /// shield, needs, repair, the quick refresh and then the slow refresh. Several of these
        /// steps return early.
        /// </summary>
        public override void Tick()
        {
            base.Tick();
            // Anti null
            if (!init)
            {
                this.initTicks--;
                if (initTicks <= 0)
                {
                    // A pawn whose adulthood backstory lacks the mod's identifier is removed
                    // silently and recreated at the same cell with the same gender.
                    if (!this.story.adulthood.uniqueSaveKey.Contains(CyborgBackstoryHelper.BackstoryDefNameIdentifier))
                    {
                        IntVec3 position = this.Position;
                        this.destroyMeWithoutExplosion = true;
                        this.Destroy();
                        Building_CyborgMechCreator.CreateCyborgMech(this.def.defName, position, gender, this);

                        return;
                    }
                    // The backstories are removed from the database once the identifier check has
                    // passed.
                    CyborgBackstoryHelper.RemoveNewBackstoriesFromDatabase();
                    // Removes the first ThrudLeg pawn within 1.0 cell, so a reloaded pawn does not
                    // end up with two legs. Each pawn found along the way shows its def name as
                    // floating text.
                    IEnumerable<Pawn> radar = CommonRadar.Radar.FindAllPawns(base.Position, 1.0f);
                    if (radar != null)
                    {
                        foreach (Pawn item in radar)
                        {
                            MoteThrower.ThrowText(this.DrawPos, item.def.defName, -1);
                            if (item.def.defName == "ThrudLeg") { item.Destroy(); break; }
                        }
                    }


                    // needsummon is cleared before spawning, so the setup spawns only one leg.
                    if (needsummon)
                    {
                        needsummon = false;
                        Pawn newBody = PawnGenerator.GeneratePawn(PawnKindDef.Named("ThrudLeg"), this.Faction);
                        ThrudLeg = (Pawn)GenSpawn.Spawn(newBody, this.Position);
                        LegDestroyed = false;
                    }

                    // Drops any existing Naked thought.
                    this.needs.mood.thoughts.RemoveThoughtsOfDef(ThoughtDef.Named("Naked"));
                    this.init = true;
                }

            }
            // No further logic runs until the setup has completed.
            if (!init)
            {
                return;
            }
            // Downed, dead, destroyed, in a container, or at the default position all count as out
            // of action. Siege mode is cleared and a leg still standing explodes unless the pawn
            // is sedated.
            if (this.Downed || this.Dead || this.Destroyed || this.Position == new IntVec3() || this.InContainer)
            {
                this.IsSiegeMode = false;
                // The leg explodes only while it still exists and the pawn has no anesthetic. The
                // explosion uses the leg as its instigator, and the leg is then destroyed.
                if (!LegDestroyed && !ThrudLeg.DestroyedOrNull())
                {
                    if (!this.health.hediffSet.HasHediff(HediffDefOf.Anesthetic))
                    {
                        GenExplosion.DoExplosion(base.Position, 2.4f, DamageDefOf.Bomb, ThrudLeg);
                        ThrudLeg.Destroy();
                        LegDestroyed = true;
                        pather.StopDead();
                    }
                }
                // A pawn inside a container needs a new leg once it comes out.
                if (this.InContainer) { needsummon = true; }

                // A downed pawn is killed by a lightning strike and lethal injuries as soon as any
                // pawn within 1.5 cells is on a kidnap job.
                if (this.Downed)
                {
                    IEnumerable<Pawn> pawns = Find.MapPawns.AllPawns;
                    foreach (Pawn item in pawns)
                    {
                        if (item != this && item.Position.InHorDistOf(Position, 1.5f))
                        {
                            if (item.CurJob != null && item.CurJob.def == JobDefOf.Kidnap)
                            {
                                WeatherEvent_LightningStrike event_LightningStrike = new WeatherEvent_LightningStrike(base.Position);
                                Find.WeatherManager.eventHandler.AddEvent(event_LightningStrike);
                                HealthUtility.GiveInjuriesToKill(this);

                                return;
                            }
                        }
                    }
                }
                else
                {
                    // A pawn that is out of action but not downed skips the rest of the tick.
                    return;
                }
            }

            if (!this.Downed)
            {

                // After the leg explodes, a new one is spawned once the pawn is up again.
                if (ThrudLeg.DestroyedOrNull() && LegDestroyed)
                {
                    Pawn newBody = PawnGenerator.GeneratePawn(PawnKindDef.Named("ThrudLeg"), this.Faction);
                    ThrudLeg = (Pawn)GenSpawn.Spawn(newBody, this.Position);
                    LegDestroyed = false;
                    // Drafting is switched on and then off, so the pawn ends up undrafted.
                    this.drafter.Drafted = true;
                    this.drafter.Drafted = false;
                }
                else if (needsummon)
                {

                    // When a leg is requested, a pawn standing on a powered station gets a new leg
                    // in place of its current one.
                    if (this.IsInBed() && this.IsBedOn())
                    {
                        this.ThrudLeg.Destroy();
                        Pawn newBody = PawnGenerator.GeneratePawn(PawnKindDef.Named("ThrudLeg"), this.Faction);
                        ThrudLeg = (Pawn)GenSpawn.Spawn(newBody, this.Position);
                        LegDestroyed = false;
                        this.drafter.Drafted = true;
                        this.drafter.Drafted = false;
                    }
                }
            }

            // The leg is moved onto this pawn's cell and rotation every tick and shares this
            // pawn's pather object. If the leg falls, this pawn is forced down and a new leg is
            // requested.
            if (init && !(ThrudLeg == null) && !this.Downed && !this.InContainer)
            {
                ThrudLeg.Position = Position;
                ThrudLeg.Rotation = Rotation;
                ThrudLeg.pather = pather;
                if (ThrudLeg.Downed || ThrudLeg.Dead || ThrudLeg.DestroyedOrNull())
                {
                    HealthUtility.GiveInjuriesToForceDowned(this);
                    needsummon = true;
                }
            }

            // Arming advances by one per tick. It stops movement and throws dust, plus a glow
            // every 25 ticks.
            if (ArmCoutdown < ArmConstant && !(ArmCoutdown < 0))
            {
                ArmCoutdown++;
                if (pather.Moving)
                {
                    pather.StopDead();
                }
                MoteThrower.ThrowDustPuff(GenAdj.RandomAdjacentCell8Way(base.Position), 1f);
                if (ArmCoutdown % 25 == 0)
                    MoteThrower.ThrowLightningGlow(GenAdj.RandomAdjacentCell8Way(base.Position).ToVector3(), 1.5f);
                // Starting from 0, the counter reaches 499 on the 499th tick, when the weapon is
                // added once. The next tick reaches 500 and arming ends.
                if (ArmCoutdown == ArmConstant - 1)
                {
                    if (this.IsSiegeMode)
                    {
                        equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(ThingDef.Named("ThrudSiegeGun")));
                    }
                    else
                    {
                        if (this.OriGunDef != null && !IsSiegeMode)
                        {

                            // The recorded weapon is rebuilt with its stuff, hit points and
                            // quality. The quality is set only if the weapon has a quality comp.
                            OriginEquipment = (ThingWithComps)ThingMaker.MakeThing(this.OriGunDef, this.OriGunStuff);
                            this.OriginEquipment.HitPoints = this.OriGunHit;
                            this.OriginEquipment.TryGetComp<CompQuality>()?.SetQuality(this.OriGunQC, ArtGenerationContext.Colony);
                            equipment.AddEquipment(OriginEquipment);
                        }
                    }
                }
            }
            // In siege mode the pawn cannot move and is kept drafted.
            if (IsSiegeMode)
            {
                if (pather.Moving)
                {
                    pather.StopDead();
                }
                if (!Drafted)
                {
                    this.drafter.Drafted = true;
                }
            }

            // The cooldown counts only while the shield is down and stops at 18000.
            if (!ShieldActivated && ShieldCooldown < ShieldCDConstant) { this.ShieldCooldown++; }
            if (ShieldActivated && ActivationTime < ShieldConstant)
            {
                // Each shield tick drains rest by 0.00008. Over the full 1800 ticks that is 0.144.
                this.needs.rest.CurLevel -= 0.00008f;
                if (pather.Moving)
                {
                    TryAbsorbIncomingProjectilesMoving();
                }
                else
                {
                    TryAbsorbIncomingProjectiles();
                }
                if (Rand.Range(0f, 1f) > 0.98f)
                {
                    MoteThrower.ThrowLightningGlow(DrawPos + new Vector3(Rand.Range(-1.4f, 1.4f), 0, Rand.Range(-1.4f, 1.4f)), 0.5f);
                }
                if (ThrudLeg.Downed || ThrudLeg.health.summaryHealth.SummaryHealthPercent < 0.7) // if the leg is downed or badly damaged, replace it
                {
                    ThrudLeg.Destroy();
                    Pawn newBody = PawnGenerator.GeneratePawn(PawnKindDef.Named("ThrudLeg"), this.Faction);
                    ThrudLeg = (Pawn)GenSpawn.Spawn(newBody, this.Position);
                    LegDestroyed = false;
                }
                ActivationTime++;
            }
            // The shield drops and its trait is removed once ActivationTime reaches 1800.
            if (ActivationTime >= ShieldConstant && ShieldActivated)
            {
                ShieldActivated = false;
                RemoveShieldTrait(this);
            }
            // A pawn inside a container loses its leg and is flagged to get a new one.
            if (this.InContainer)
            {
                ThrudLeg.Destroy();
                needsummon = true;
                LegDestroyed = true;
            }

            // Drops all worn apparel whenever the pawn cannot wear the checkera def without
            // dropping something.
            if (!this.apparel.CanWearWithoutDroppingAnything(ThingDef.Named("checkera")))
            {
                this.apparel.DropAll(Position);
            }

            // Every 30 ticks rest is lowered by 0.0009 in a bed that is not a recharge station, by
            // 0.0008 when off a station and not downed, and by 0.0011 on an unpowered station.
            if (Find.TickManager.TicksGame % this.fixRestWhenInBedCounter == 0)
            {
                if (RestUtility.InBed(this))
                {
                    Building_CyborgMechRechargeStation rechargeStation;
                    if (!this.IsInAIRechargeStation(out rechargeStation))
                    {
                        this.needs.rest.CurLevel -= 0.0009f;
                    }
                }
                if (!IsInBed())
                {
                    if (!this.Downed)
                    {
                        this.needs.rest.CurLevel -= 0.0008f;
                    }
                }

                if (IsInBed())
                {
                    if (!IsBedOn())
                    {
                        this.needs.rest.CurLevel -= 0.0011f;
                        
                    }
                    // The repair interval is 1200 ticks on a powered station and 3600 on an
                    // unpowered one. Off a station it keeps its last value.
                    if (IsBedOn() && IsInBed())
                    {
                        healDamagedPartsCounterStartValue = 1200;
                    }
                    else
                    {
                        healDamagedPartsCounterStartValue = 3600;
                    }

                    // A hungry, rested, undrafted pawn on a station starts a food job when the job
                    // giver finds one.
                    if (this.needs.food.CurLevel <= 0.15f && this.needs.rest.CurLevel >= 0.4f && !this.Drafted)
                    {
                        JobGiver_GetFood foodJob = new JobGiver_GetFood();
                        Job job = foodJob.TryIssueJobPackage(this).Job;
                        if (job != null)
                            this.jobs.StartJob(job, JobCondition.None, null, false, true, null);
                    }
                }
            }
            // Joy and comfort never stay at or below 0.35, because they are raised to 0.4.
            if (this.needs != null && this.needs.joy != null && this.needs.joy.CurLevel <= 0.35f) this.needs.joy.CurLevel = 0.4f;
            if (this.needs != null && this.needs.comfort != null && this.needs.comfort.CurLevel <= 0.35f) this.needs.comfort.CurLevel = 0.4f;

            // When the counter runs out, one injury on this pawn and one on the leg are worked on,
            // or missing parts if there are no injuries, and the counter is reset.
            this.healDamagedPartsCounter--;
            if (this.healDamagedPartsCounter <= 0)
            {
                this.DoHealDamagedBodyPart(this.enhancedAI);
                if (!this.ThrudLeg.DestroyedOrNull())
                {
                    this.HealDamagedBodyPart(true, ThrudLeg);
                }
                this.healDamagedPartsCounter = this.healDamagedPartsCounterStartValue;
            }


            // The counter wraps to 0 on reaching refreshQuickMax, which makes the next check true
            // once per cycle.
            this.refreshQuickCount++;
            if (!(this.refreshQuickCount < this.refreshQuickMax))
                this.refreshQuickCount = 0;

            if (this.refreshQuickCount == 0)
            {
                this.DoDiseaseHandling();

                // A pawn that was destroyed elsewhere is destroyed again through the silent path,
                // with no explosion or loot.
                if (this.Destroyed)
                {
                    this.destroyMeWithoutExplosion = true;
                    this.Destroy(DestroyMode.Vanish);
                    return;
                }
                // A dead pawn, or one that is not sedated, not on a station and is downed or has
                // moving below 0.1, advances the countdown. At 0 or below it is destroyed with an
                // explosion.
                if (this.Dead || (!this.isAnestheticIncap && !this.IsInBed()
                    && (this.Downed || (this.health.capacities.GetEfficiency(PawnCapacityDefOf.Moving) < 0.1f))))
                {
                    this.incapToExplosionCounter -= this.refreshQuickMax;
                    if (!(this.incapToExplosionCounter > 0))
                    {
                        this.Destroy(DestroyMode.Kill);
                        return;
                    }
                }
                // The countdown is rearmed to its full value when a downed pawn's hit points rise,
                // or when a pawn that is not downed has a partly spent count.
                if (this.Downed && this.HitPoints > this.incapHealthOld || (!this.Downed && this.incapToExplosionCounter < this.incapToExplosionCounterStartValue))
                    this.incapToExplosionCounter = this.incapToExplosionCounterStartValue;
                this.incapHealthOld = this.HitPoints;
                float RestRedLine = 0.15f;
                // Rest at or below 0.15 turns on the red tint, and rest above 0.15 turns it off.
                // UpdateGraphics runs only when the flag changes.
                if (this.needs.rest.CurLevel <= RestRedLine && !this.graphicHueActive)
                {
                    this.graphicHueActive = true;
                    this.UpdateGraphics();
                }
                else if (this.needs.rest.CurLevel > RestRedLine && this.graphicHueActive)
                {
                    this.graphicHueActive = false;
                    this.UpdateGraphics();
                }

                // At 0.011 rest or less the pawn is forced down. Between that and 0.3 it tries to
                // go to its station.
                if (this.needs.rest.CurLevel <= 0.011f)
                {
                    // forced down when power is out
                    if (!this.Downed)
                    {
                        HealthUtility.GiveInjuriesToForceDowned(this);
                    }
                }
                else if (this.needs.rest.CurLevel < 0.3f)
                    TryGoRecharging();

                // At 0.15 rest or less a worn BatteryUnit is used up. The last one found counts,
                // and all apparel is destroyed.
                if (this.needs.rest.CurLevel <= 0.15f)
                {
                    bool hasBattery = false;
                    List<Apparel> aList = apparel.WornApparel;

                    Apparel battery = new Apparel();
                    for (int j = 0; j < aList.Count; j++)
                    {
                        if (aList[j].def.defName == "BatteryUnit")
                        {
                            hasBattery = true;
                            battery = aList[j];
                        }
                    }
                    if (hasBattery)
                    {
                        apparel.DestroyAll();
                        QualityCategory qualityCat = QualityCategory.Awful;
                        battery.TryGetQuality(out qualityCat);
                        // The gain is 0.09 times the quality's enum value plus 2. For example, an
                        // enum value of 3 gives 0.09 * 5 = 0.45.
                        this.needs.rest.CurLevel += 0.09f * ((int)qualityCat + 2);
                    }
                }
            }

            this.refreshBaseInfosCount++;
            if (!(this.refreshBaseInfosCount < this.refreshBaseInfosMax))
            {
                this.refreshBaseInfosCount = 0;
                //Cyborgs cannot flee individually
                this.mindState.canFleeIndividual = false;

                //Base Thought - technical complication
                this.needs.mood.thoughts.TryGainThought(ThoughtDef.Named("CyborgMechBaseThought"));
            }
        }

        /// <summary>
        /// For another pawn clicking on this downed pawn, it offers a rescue job to a medical
        /// recharge station, or failing that to any recharge station. When neither exists, the
        /// option has no action.
        /// </summary>
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
        {
            if ((myPawn != this) && this.Downed)
            {
                var rechargeStation = HelperCyborgMech.FindMedicalRechargeStationFor(this);
                if (rechargeStation == null)
                    rechargeStation = HelperCyborgMech.FindRechargeStationFor(this);
                if (rechargeStation != null)
                {
                    yield return new FloatMenuOption("CarryToRechargeStation".Translate(), delegate
                    {
                        // The rescuer is undrafted, then ordered to carry the pawn under
                        // anesthetic, one pawn at a time.
                        myPawn.drafter.Drafted = false;
                        Job job = new Job(DefDatabase<JobDef>.GetNamed("CyborgMech_Rescue", true), this, rechargeStation)
                        {
                            applyAnesthetic = true,
                            maxNumToCarry = 1
                        };
                        myPawn.drafter.TakeOrderedJob(job);
                    }, MenuOptionPriority.Low, null, null);
                }
                else
                {
                    // no recharge station found
                    yield return new FloatMenuOption("CarryToRechargeStation".Translate(), null, MenuOptionPriority.Low, null, null);
                }
            }
        }

        /// <summary>
        /// Fully heals and removes every tendable hediff that is neither an injury nor a missing
        /// part, except anesthetic. It also records whether anesthetic is present.
        /// </summary>
        private void DoDiseaseHandling()
        {
            bool isAnesthetic = false;
            IEnumerable<Hediff> tendableNonInjuryNonMissingPartHediffs = this.health.hediffSet.GetTendableNonInjuryNonMissingPartHediffs();
            if ((tendableNonInjuryNonMissingPartHediffs != null) && tendableNonInjuryNonMissingPartHediffs.Count<Hediff>() > 0)
            {
                // ToList copies the hediffs, so removing them from the live list does not break
                // the loop.
                foreach (Hediff hediff in tendableNonInjuryNonMissingPartHediffs.ToList())
                {
                    if (hediff.def == HediffDefOf.Anesthetic)
                    {
                        isAnesthetic = true;
                        continue; // anesthetic is not healed
                    }

                    hediff.DirectHeal(100.0f);
                    this.health.hediffSet.hediffs.Remove(hediff);
                    this.health.Notify_HediffChanged(hediff);

                }
            }
            this.isAnestheticIncap = isAnesthetic;

        }
        /// <summary>
        /// Repairs the given pawn, which here is the leg. It tends one random injury at full
        /// quality with enhancedAI, or at random quality otherwise, and heals 0 to 2 or 0 to 1
        /// points.
        /// </summary>
        private void HealDamagedBodyPart(bool enhancedAI, Pawn pawn)
        {
            IEnumerable<Hediff_Injury> tendableInjuries = pawn.health.hediffSet.GetInjuriesTendable();
            if (tendableInjuries.Count<Hediff_Injury>() == 0)
            {
                List<Hediff> hediffs = pawn.health.hediffSet.hediffs;
                for (int i = 0; i < hediffs.Count; i++)
                {
                    if (hediffs[i] is Hediff_MissingPart)
                    {
                        // A leg with no injuries but a missing part sets this pawn's needsummon,
                        // which gets it replaced.
                        needsummon = true;
                        return;
                    }
                }
            }
            else
            {
                Hediff_Injury hediffInjury = tendableInjuries.RandomElement<Hediff_Injury>();
                HediffComp_Tendable hediffComp_Tendable = hediffInjury.TryGetComp<HediffComp_Tendable>();
                if (hediffComp_Tendable != null)
                {
                    hediffComp_Tendable.CompTended(enhancedAI ? 1.0f : Rand.Value); //removing tendFlags on 'lowered' injuries if cyborgMechEnhancedAI is active
                }

                // The station check uses this pawn, not the pawn being repaired. On a station the
                // injury is only tended.
                if (this.IsInBed()) return;
                hediffInjury.DirectHeal(Rand.RangeInclusive(0, enhancedAI ? 2 : 1));
            }
        }

        /// <summary>
        /// Tends and heals one random injury on this pawn the same way. With no injuries left, it
        /// goes on to rebuilding missing parts.
        /// </summary>
        private void DoHealDamagedBodyPart(bool enhancedAI)
        {
            IEnumerable<Hediff_Injury> tendableInjuries = this.health.hediffSet.GetInjuriesTendable();
            if (tendableInjuries.Count<Hediff_Injury>() == 0)
            {
                this.DoHealMissingBodyPart(enhancedAI);
                return;
            }
            Hediff_Injury hediffInjury = tendableInjuries.RandomElement<Hediff_Injury>();
            HediffComp_Tendable hediffComp_Tendable = hediffInjury.TryGetComp<HediffComp_Tendable>();
            if (hediffComp_Tendable != null)
            {
                hediffComp_Tendable.CompTended(enhancedAI ? 1.0f : Rand.Value); //removing tendFlags on 'lowered' injuries if cyborgMechEnhancedAI is active
            }
            if (this.IsInBed()) return;
            hediffInjury.DirectHeal(Rand.RangeInclusive(0, enhancedAI ? 2 : 1));
        }
        /// <summary>
        /// Rebuilds one random missing part only while the pawn is on a recharge station whose
        /// hopper holds at least 75 items. The materials are consumed before the 50% roll, so a
        /// failed roll still uses them.
        /// </summary>
        private void DoHealMissingBodyPart(bool enhancedAI)
        {
            List<Hediff_MissingPart> missingParts = this.GetMissingBodyparts();

            //if there are no missing parts, done.   return
            if (missingParts == null || missingParts.Count == 0) return;

            //can't heal missing parts unless there is a recharge station of some sort
            Building_CyborgMechRechargeStation rechargeStation;
            if (this.IsInAIRechargeStation(out rechargeStation))
            {
                // is there any material there to work with?   the machine needs a certain number of raw materials to rebuild parts...
                IEnumerable<Thing> materialsList = rechargeStation.AllItemsInHopper;
                if (materialsList == null || materialsList.Count() == 0) return;

                //count the materials
                int countMaterialsInHopper = 0;
                // Adds up the stack counts of everything in the hopper.
                for (int i = 0; i < materialsList.Count(); i++)
                {
                    countMaterialsInHopper += materialsList.ElementAt(i).stackCount;
                }
                //if there is not enough materials, return
                if (countMaterialsInHopper < neededMaterialPerRecreatedBodyPart) return;

                // consume the materials from the hopper
                int materialsRemaining = this.neededMaterialPerRecreatedBodyPart;
                // Stacks are consumed in order until 75 items are taken. For example, with stacks
                // of 50 and 40, the first is destroyed and 25 are still owed, then the second is
                // cut to 15.
                for (int i = 0; i < materialsList.Count(); i++)
                {
                    materialsRemaining -= materialsList.ElementAt(i).stackCount;
                    // all consumed? destroy the entire stack, or modulate its stack size
                    if (materialsRemaining >= 0)
                        materialsList.ElementAt(i).Destroy();
                    else materialsList.ElementAt(i).stackCount = -materialsRemaining;

                    // remaining materials requirement all consumed?  we don't need to go farther back in the stack
                    if (materialsRemaining <= 0) break;
                }

                // chance to recreate missing body parts
                if (Rand.Value < 0.5f) return;

                // Shows how many parts were missing before this rebuild.
                MoteThrower.ThrowText(this.DrawPos, missingParts.Count.ToString());

                // choose a body part to rebuild
                BodyPartRecord bodyPart;
                Hediff_MissingPart hediffMissing = missingParts.RandomElement<Hediff_MissingPart>();
                bodyPart = hediffMissing.Part;

                DamageDef damageDef = DamageDefOf.RestoreBodyPart;
                var damageInfo_BodyPart = new BodyPartDamageInfo(bodyPart, false);
                // A RestoreBodyPart damage of 1 aimed at the chosen part restores it.
                var damageInfo = new DamageInfo(damageDef, 1, null, damageInfo_BodyPart, null);
                TakeDamage(damageInfo);

            }
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is missing, so callers must check for
        /// null.
        /// </summary>
        public List<Hediff_MissingPart> GetMissingBodyparts()
        {
            List<Hediff_MissingPart> missingBodyparts = new List<Hediff_MissingPart>();

            List<Hediff> hediffs = this.health.hediffSet.hediffs;
            for (int i = 0; i < hediffs.Count; i++)
            {
                if (hediffs[i] is Hediff_MissingPart) missingBodyparts.Add((Hediff_MissingPart)hediffs[i]);
            }
            if (missingBodyparts.Count == 0) return null;
            return missingBodyparts;
        }

        private void TryGetFood()
        {
            this.jobs.StartJob(new Job(JobDefOf.Ingest), JobCondition.None, null, false, true, null);
        }

        /// <summary>
        /// Calls the pawn to its own station only when it is undrafted, owns a recharge station, is
        /// not already on it and the station is powered.
        /// </summary>
        private void TryGoRecharging()
        {
            if (this.Drafted) return;
            if (this.ownership.OwnedBed == null) return;
            Building_CyborgMechRechargeStation rechargeStation = this.ownership.OwnedBed as Building_CyborgMechRechargeStation;
            if (rechargeStation == null) return;
            if (rechargeStation.Position == this.Position) return;
            if (!rechargeStation.compPowerTrader.PowerOn) return;
            rechargeStation.Button_CallOwnerToRecharge();
        }

        private double GetDistance(IntVec3 p1, IntVec3 p2)
        {
            int q1 = Math.Abs(p1.x - p2.x);
            int q2 = Math.Abs(p1.y - p2.y);
            int q3 = Math.Abs(p1.z - p2.z);
            return Math.Sqrt((q1 * q1) + (q2 * q2) + (q3 * q3));
        }

        /// <summary>
        /// Counts as in bed only when a recharge station occupies the pawn's cell. Ordinary beds do
        /// not count.
        /// </summary>
        private bool IsInBed()
        {
            Building_CyborgMechRechargeStation thingAt = Find.ThingGrid.ThingAt<Building_CyborgMechRechargeStation>(this.Position);
            if (thingAt == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only when a recharge station occupies the pawn's cell and it has power.
        /// </summary>
        private bool IsBedOn()
        {
            Building_CyborgMechRechargeStation thingAt = Find.ThingGrid.ThingAt<Building_CyborgMechRechargeStation>(this.Position);
            if (thingAt == null)
            {
                return false;
            }
            if (thingAt.compPowerTrader.PowerOn)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the recharge station on the pawn's cell through the out parameter, or null if
        /// there is none.
        /// </summary>
        private bool IsInAIRechargeStation(out Building_CyborgMechRechargeStation rechargeStation)
        {
            rechargeStation = Find.ThingGrid.ThingAt<Building_CyborgMechRechargeStation>(this.Position);
            return rechargeStation != null;
        }

    }
}
