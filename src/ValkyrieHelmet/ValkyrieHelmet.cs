/*
 * Helmet apparel whose tick logic drives a dash, a weapon swap, a light that follows the wearer
 * and rules on who may wear it. GetWornGizmos only offers commands. The dash button merely arms
 * the blinkable flag, and Tick performs the jump on the next tick the wearer moves, while the swap
 * button runs SwitchWeapon_ at once. Tick shares the cooldown counters with the gizmos, keeps a
 * spawned VGlower thing on the wearer's cell, and drops or kills wearers who fail its checks.
 * ExposeData saves the stored weapon and the light, and flags the light for a respawn after
 * loading.
 */
using UnityEngine;
using System.Linq;
using Verse;
using RimWorld;
using Verse.AI;
using System.Collections.Generic;

namespace ValkyrieHelmet {
    public class ValkyrieHelmet : Apparel {
        /// <summary>
        /// Icons are loaded once, when the class is first used, and ContentFinder is asked to
        /// report a missing texture.
        /// </summary>
        public static Texture2D UIOn = ContentFinder<Texture2D>.Get("UI/Blink_On", true);
        public static Texture2D UIOff = ContentFinder<Texture2D>.Get("UI/Blink_Off", true);
        public static Texture2D UIS = ContentFinder<Texture2D>.Get("UI/SwitchWeapon", true);
        public static Texture2D UISNull = ContentFinder<Texture2D>.Get("UI/SwitchWeaponNull", true);
        /// <summary>
        /// Dash recharge in ticks: cooldown rises by one per tick only while the dash is not armed,
        /// so a full recharge after a dash takes 360 ticks.
        /// </summary>
        private static int BlinkCD = 360;
        /// <summary>
        /// Ticks that must pass after a swap before the swap command is enabled again.
        /// </summary>
        private static int SwitchCD = 120;
        public bool lightIsOn = false;    //光源开启状态
        public bool refreshIsNecessary = false;//储存读档后光源配置
        /// <summary>
        /// Set by the dash command and cleared by blink and by the no-wearer or in-bed branch of
        /// Tick; while it is set, cooldown stops counting.
        /// </summary>
        private bool blinkable = false;//判定冲刺是否可用
        private int cooldown = 0;//进入冷却时的计时器
        private int switchCooldown = 0;//可换武器
        public bool hasarmor = false;//检查装备
        /// <summary>
        /// Holds the weapon rebuilt from the stored fields during a swap; it is a newly made thing,
        /// not the instance that was put away.
        /// </summary>
        public ThingWithComps OriginEquipment = null;
        /// <summary>
        /// OriGunDef, OriGunStuff, OriGunHit and OriGunQC describe the weapon put away by the last
        /// swap, and a null OriGunDef means nothing is stored.
        /// </summary>
        public ThingDef OriGunDef = null;
        public ThingDef OriGunStuff = null;
        public int OriGunHit = 0;
        public QualityCategory OriGunQC = QualityCategory.Awful;
        /// <summary>
        /// The light is a separate VGlower thing spawned on the map, not part of the helmet.
        /// </summary>
        public Thing headLight;//存储头灯

        /// <summary>
        /// Built anew on every call from the current counters, so the buttons turn on by themselves
        /// once Tick has counted up. Right after a dash cooldown is 0, so the button shows as
        /// disabled and recharging, and at 360 it becomes an enabled Dash button.
        /// </summary>
        public override IEnumerable<Gizmo> GetWornGizmos() {
            List<Gizmo> list = new List<Gizmo>();
            Command_Action Blink = new Command_Action();
            if (cooldown >= BlinkCD) {
                Blink.icon = ValkyrieHelmet.UIOn;
                Blink.defaultDesc = "DashEnabled".Translate();
                Blink.defaultLabel = "Dash".Translate();
                // Clicking does not dash by itself: it only arms the dash, which Tick carries out
                // on the next tick the wearer is moving to another cell.
                Blink.action = CanBlink;
            }
            if (cooldown < BlinkCD) {
                Blink.icon = ValkyrieHelmet.UIOff;
                Blink.defaultDesc = "DashDisabled".Translate();
                Blink.defaultLabel = "Recharging".Translate();
                Blink.Disable();
            };
            Blink.hotKey = KeyBindingDefOf.Misc3;
            Blink.activateSound = SoundDefOf.Click;
            // Fixed group keys let the same command on several selected wearers merge into one
            // button.
            Blink.groupKey = 887767441;
            Command_Action SwitchWeapon = new Command_Action();
            // switchCooldown is incremented only while below BlinkCD, so it can rise past SwitchCD;
            // any value from SwitchCD up to BlinkCD keeps the swap available.
            if (switchCooldown >= SwitchCD) {
                SwitchWeapon.icon = ValkyrieHelmet.UIS;
                SwitchWeapon.defaultDesc = "SwitchWeapon".Translate();
                SwitchWeapon.defaultLabel = "SwitchWeapon".Translate();
                SwitchWeapon.action = SwitchWeapon_;
            } else {
                SwitchWeapon.icon = ValkyrieHelmet.UISNull;
                SwitchWeapon.Disable();
            };
            SwitchWeapon.hotKey = KeyBindingDefOf.Misc4;
            SwitchWeapon.activateSound = SoundDefOf.Click;
            SwitchWeapon.groupKey = 313676141;
            list.Add(Blink);
            list.Add(SwitchWeapon);
            return list.AsEnumerable<Gizmo>();
        }

        //替换武器系统
        private void SwitchWeapon_() {
            // The stored weapon must be rebuilt before the held one is recorded, because recording
            // overwrites the same fields. Holding a rifle with a sword stored, the sword is built
            // first. The rifle's def, stuff, hit points and quality then replace the sword's, the
            // rifle is destroyed and the sword is equipped.
            if (OriGunDef != null) {
                OriginEquipment = (ThingWithComps)ThingMaker.MakeThing(OriGunDef, OriGunStuff);
                OriginEquipment.HitPoints = OriGunHit;
                OriginEquipment.TryGetComp<CompQuality>()?.SetQuality(OriGunQC, ArtGenerationContext.Colony);
            } else { OriginEquipment = null; };
            // With empty hands nothing is recorded and OriGunDef is cleared, so the next swap
            // equips nothing.
            if (wearer.equipment.Primary != null) {
                OriGunDef = wearer.equipment.Primary.def;
                OriGunStuff = wearer.equipment.Primary.Stuff;
                OriGunHit = wearer.equipment.Primary.HitPoints;
                wearer.equipment.Primary.TryGetQuality(out OriGunQC);
                wearer.equipment.DestroyAllEquipment();
            } else { OriGunDef = null; };
            if (OriginEquipment != null) {
                wearer.equipment.AddEquipment(OriginEquipment);
            };
            // The command stays disabled until Tick counts switchCooldown back up to SwitchCD.
            switchCooldown = 0;
        }

        //替换武器系统结束
        private void CanBlink() { blinkable = true; }
        private void CantBlink() { blinkable = false; }

        /// <summary>
        /// The checks run in order, and each punishing branch returns early. They go through the
        /// no-wearer or in-bed branch, the kidnap check on a downed wearer, the wearer check and
        /// the death handling. Only a living, accepted wearer reaches the armor check, the counters
        /// and the light.
        /// </summary>
        public override void Tick() {
            base.Tick();
            //检查佩戴者
            if ((wearer == null || wearer.InBed()) && Find.TickManager.TicksGame % 120 != 0) { return; }
            if (wearer == null || wearer.InBed()) {
                SwitchOffHeadLight();
                blinkable = false;
                if (wearer == null) { return; } else {
                    // Lovin starts only when the canLovinTick of both the wearer and the bed
                    // partner has passed and the partner can be awake; the new canLovinTick then
                    // delays the next attempt.
                    if (Find.TickManager.TicksGame > wearer.mindState.canLovinTick && wearer.InBed() && !wearer.DestroyedOrNull()) {
                        Pawn pawn = wearer.GetPartnerInMyBed();
                        if (pawn == null || !pawn.health.capacities.CanBeAwake || Find.TickManager.TicksGame < pawn.mindState.canLovinTick) {
                            return;
                        }
                        MoteThrower.ThrowText(wearer.DrawPos, "!!!");
                        JobGiver_DoLovin jobGiver_DoLovin = new JobGiver_DoLovin();
                        ThinkResult thinkResult = jobGiver_DoLovin.TryIssueJobPackage(wearer);
                        wearer.jobs.StartJob(thinkResult.Job, JobCondition.None, null, false, true);
                        float factor = 1.5f;
                        factor = Rand.Gaussian(factor, 0.3f);
                        if (factor < 0.5f) {
                            factor = 0.5f;
                        }
                        // The Gaussian draw scales 2500 ticks: 1.5 gives 3750, and the floor of 0.5
                        // gives 1250.
                        wearer.mindState.canLovinTick = Find.TickManager.TicksGame + (int)(factor * 2500);
                    };
                };
            } else {
                if (wearer != null) {
                    // InHorDistOf 1.5 covers the eight cells around the wearer, since a diagonal
                    // neighbour lies about 1.41 cells away. Any such pawn running a Kidnap job
                    // makes the helmet kill the wearer and drop all worn apparel.
                    if (wearer.Downed) {
                        foreach (Pawn pawn in Find.MapPawns.AllPawns) {
                            if (pawn != wearer && pawn.Position.InHorDistOf(wearer.Position, 1.5f)) {
                                if (pawn.CurJob != null && pawn.CurJob.def == JobDefOf.Kidnap) {
                                    SwitchOffHeadLight();
                                    WeatherEvent_LightningStrike weatherEvent = new WeatherEvent_LightningStrike(wearer.Position);
                                    Find.WeatherManager.eventHandler.AddEvent(weatherEvent);
                                    HealthUtility.GiveInjuriesToKill(wearer);
                                    wearer.apparel.DropAll(wearer.Position);
                                    return;
                                }
                            }
                        }
                    }
                    // A living wearer who is not both female and humanlike is struck by lightning
                    // and given lethal injuries, and the return skips the rest of the tick.
                    if ((wearer.gender != Gender.Female || !wearer.RaceProps.Humanlike) && !wearer.Dead) {
                        WeatherEvent_LightningStrike weatherEvent = new WeatherEvent_LightningStrike(wearer.Position);
                        Find.WeatherManager.eventHandler.AddEvent(weatherEvent);
                        MoteThrower.ThrowSmoke(wearer.Position.ToVector3Shifted(), 3f);
                        MoteThrower.ThrowText(wearer.Position.ToVector3Shifted(), "DivinePunishment".Translate(), new Color(200f, 0f, 0f));
                        MoteThrower.ThrowText(wearer.Position.ToVector3Shifted() + new Vector3(0f, 0f, 1f), "Gansi".Translate(), new Color(200f, 0f, 0f));
                        HealthUtility.GiveInjuriesToKill(wearer);
                        return;
                    } else if (wearer.Dead) {
                        SwitchOffHeadLight();
                        WeatherEvent_LightningStrike weatherEvent = new WeatherEvent_LightningStrike(wearer.Position);
                        Find.WeatherManager.eventHandler.AddEvent(weatherEvent);
                        wearer.TakeDamage(new DamageInfo(DamageDefOf.Cut, 20000, null));
                        wearer.apparel.DropAll(wearer.Position);
                        return;
                    } else {
                        // The armor check runs every 120th tick. Since 3600 is a multiple of 120,
                        // the 3600-tick repair falls on one of these checks and restores one hit
                        // point each to the armor and the helmet while they are below maximum.
                        if (Find.TickManager.TicksGame % 120 == 0) {
                            List<Apparel> wornApparel = wearer.apparel.WornApparel;
                            hasarmor = false;
                            for (int i = 0; i < wornApparel.Count; i++) {
                                if (wornApparel[i].def.defName == "ValkyrieArmor") {
                                    hasarmor = true;
                                    if (Find.TickManager.TicksGame % 3600 == 0) {
                                        if (wearer.apparel.WornApparel[i].HitPoints < wearer.apparel.WornApparel[i].MaxHitPoints) {
                                            wearer.apparel.WornApparel[i].HitPoints++;
                                        };
                                        if (HitPoints < MaxHitPoints) {
                                            HitPoints++;
                                        };
                                    }
                                }
                            }
                            // Without the armor, or if wearing the checkerb def would force
                            // something off, all worn apparel is dropped, the helmet included.
                            if (!hasarmor || !wearer.apparel.CanWearWithoutDroppingAnything(ThingDef.Named("checkerb"))) {
                                wearer.apparel.DropAll(wearer.Position);
                                return;
                            }
                        }
                        //检测冷却状态
                        if (switchCooldown < BlinkCD) { switchCooldown++; }
                        ;
                        // Arming the dash freezes cooldown at its value until blink resets it to
                        // 0.
                        if (cooldown < BlinkCD && !blinkable) { cooldown++; };
                        //移动头灯****控制
                        if ((blinkable && wearer.pather.Moving) && wearer.pather.nextCell != wearer.Position) {
                            blink(wearer.pather.nextCell - wearer.Position);
                        } else if (!wearer.Drafted) { SwitchOnHeadLight(); } else if (wearer.Drafted) {
                            if (Find.TickManager.TicksGame % 6 == 0) {
                                MoteThrower.ThrowMicroSparks(wearer.Position.ToVector3Shifted());
                            };
                            SwitchOffHeadLight();
                        } else SwitchOffHeadLight();
                    }
                };
            }
        }

        //快速移动系统
        protected void blink(IntVec3 direct) {
            // The offset is a single step to a neighbouring cell, and x+z is ±1 only for the four
            // straight steps, which get 6, while diagonals keep 5. The loop runs one time fewer
            // than that value, so a straight dash moves up to 5 cells and a diagonal one up to 4.
            // It stops before the first impassable cell.
            int maxRangeBlinkCanReach = 5;
            if (direct.x + direct.z == 1 || direct.x + direct.z == -1) { maxRangeBlinkCanReach = 6; };
            for (int i = 1; i < maxRangeBlinkCanReach; i++) {
                IntVec3 nextCell = wearer.Position + direct;
                if (GenGrid.Impassable(nextCell)) {
                    break;
                };
                // The pawn is moved by setting its position directly, cell by cell, without
                // pathing.
                wearer.Position = nextCell;
            }
            // The current job is ended forcibly after the jump, then the dash is disarmed and its
            // recharge restarts from 0.
            wearer.jobs.EndCurrentJob(JobCondition.InterruptForced);
            blinkable = false;
            cooldown = 0;
        }

        //头灯系统
        protected void SwitchOnHeadLight() {
            if (headLight.DestroyedOrNull()) {
                headLight = GenSpawn.Spawn(ThingDef.Named("VGlower"), wearer.Position);
            }
            // The light does not move, so when the wearer's cell changes it is destroyed and
            // respawned on the new cell. After loading, refreshIsNecessary forces one respawn even
            // if the cell matches.
            if (wearer.Position != headLight.Position || refreshIsNecessary) {
                SwitchOffHeadLight();
                headLight = GenSpawn.Spawn(ThingDef.Named("VGlower"), wearer.Position);
                refreshIsNecessary = false;
            }
            lightIsOn = true;
        }
        protected void SwitchOffHeadLight() {
            // Clearing the reference lets SwitchOnHeadLight see that a new light is needed.
            if (!headLight.DestroyedOrNull()) {
                headLight.Destroy(DestroyMode.Vanish);
                headLight = null;
            }
            lightIsOn = false;
        }

        //储存读写
        public override void ExposeData() {
            // The stored weapon is saved only as def, stuff, hit points and quality, which is all
            // SwitchWeapon_ needs to rebuild it. The light is saved as a reference to the spawned
            // thing.
            base.ExposeData();
            Scribe_References.LookReference<Thing>(ref this.headLight, "headLight", false);
            Scribe_Values.LookValue<bool>(ref this.lightIsOn, "lightIsOn", false, false);
            Scribe_Defs.LookDef<ThingDef>(ref OriGunDef, "OriGunDef");
            Scribe_Defs.LookDef<ThingDef>(ref OriGunStuff, "OriGunStuff");
            Scribe_Values.LookValue<int>(ref OriGunHit, "OriGunHit");
            Scribe_Values.LookValue<QualityCategory>(ref OriGunQC, "OriGunQC");
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) {    //当读取存档时重置灯光
                this.refreshIsNecessary = true;
            }
        }
    }
}
