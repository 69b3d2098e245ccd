/*
 * A mannable turret that an eligible operator can switch into a charging mode with its command
 * button. Charging then runs tick by tick on power and finally replaces both the building and its
 * operator with a generated pawn. The float menu sends a pawn to man the turret. Tick checks the
 * operator and advances the charge. GetGizmos reads the shared Chargable, isCharging and power
 * flags to choose the button state. SpawnSetup must run first, since Tick and GetGizmos both read
 * the power component it caches.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using System.Linq;


namespace CyborgMech
{
    public class ThrudBase : Building_TurretGun
    {
        public CompPowerTrader compPowerTrader;
        /// <summary>
        /// Set by Tick once an operator passing the gender and age check has manned the turret.
        /// </summary>
        private bool Chargable = false;
        private bool isCharging = false;
        /// <summary>
        /// Ticks of charge done so far, counting up to 2000; it drives the power draw and effects
        /// in Tick and goes back to 0 when power is lost.
        /// </summary>
        private int ChargeCount = 0;
        public static Texture2D Initiate = ContentFinder<Texture2D>.Get("UI/Initiate", true);
        public static Texture2D NotReady = ContentFinder<Texture2D>.Get("UI/Null", true);
        public static Texture2D UIOff = ContentFinder<Texture2D>.Get("UI/Blink_Off", true);

        public override IEnumerable<Gizmo> GetGizmos()
        {

            List<Gizmo> directCombine = new List<Gizmo>();
            Command_Action StartCharge = new Command_Action();


            if (Chargable == true && isCharging == false && compPowerTrader.PowerOn == true)
            {
                StartCharge.icon = Initiate;
                StartCharge.defaultDesc = "InitiateText".Translate();
                StartCharge.defaultLabel = "Initiate".Translate();
                StartCharge.action = new Action(Charge);

            }

            if (Chargable == true && isCharging == true && compPowerTrader.PowerOn == true)
            {
                StartCharge.icon = UIOff;
                StartCharge.defaultDesc = "SystemIsInitiating".Translate();
                StartCharge.defaultLabel = "Initiating".Translate();
                StartCharge.Disable();
            }

            // Checked last so it overrides the earlier branches: a ready turret that loses power
            // shows as not ready and disabled.
            if ((Chargable != true) || (compPowerTrader.PowerOn != true))
            {
                StartCharge.icon = NotReady;
                StartCharge.defaultDesc = "InitiateRejectText".Translate();
                StartCharge.defaultLabel = "SystemNotReady".Translate();
                StartCharge.Disable();
            }

            StartCharge.hotKey = KeyBindingDefOf.Misc3;
            StartCharge.activateSound = SoundDefOf.Click;
            // The fixed group key lets this button act on every selected turret of this type
            // together.
            StartCharge.groupKey = 887767441;
            directCombine.Add(StartCharge);

            List<Gizmo> VanillaList = base.GetGizmos().ToList<Gizmo>();
            {
                if (VanillaList != null)
                {
                    // Only the first two base gizmos are kept, after the charge button.
                    directCombine.Add(VanillaList[0]);
                    directCombine.Add(VanillaList[1]);

                    return directCombine.AsEnumerable<Gizmo>();
                }
            }

            return directCombine.AsEnumerable<Gizmo>();

        }

        private void Charge()
        {
            isCharging = true;
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            {

                Action action = delegate
                {
                    // The pawn is undrafted first, then ordered to man this building.
                    selPawn.drafter.Drafted = false;
                    Job job = new Job(JobDefOf.ManTurret, this);
                    selPawn.drafter.TakeOrderedJob(job);
                };

                yield return new FloatMenuOption("ActivateThrudSystem".Translate(), action, MenuOptionPriority.Medium,
                    null, null);
            }
        }

        public override void SpawnSetup()
        {
            base.SpawnSetup();
            compPowerTrader = GetComp<CompPowerTrader>();
        }




        public override void Tick()
        {
            base.Tick();
            if (mannableComp.MannedNow == true)
            {
                // Operators failing the check are pushed off the turret instead of enabling it.
                if (mannableComp.ManningPawn.gender != Gender.Female || ((mannableComp.ManningPawn.ageTracker.AgeBiologicalYears > 30)))
                {

                    // Runs twice. Each step moves the pawn one cell along (0,0,-1) turned by the
                    // building's rotation and stops early at an impassable cell. The job is then
                    // ended so the pawn stops manning.
                    for (int i = 1; i < 3; i++)
                    {
                        IntVec3 TelePos = mannableComp.ManningPawn.Position + new IntVec3(0, 0, -1).RotatedBy(base.Rotation);

                        if (TelePos.Impassable())
                        {
                            break;
                        }
                        mannableComp.ManningPawn.Position = TelePos;

                    }
                    mannableComp.ManningPawn.jobs.EndCurrentJob(JobCondition.InterruptForced);

                }

                if (mannableComp.ManningPawn.gender == Gender.Female && !(mannableComp.ManningPawn.ageTracker.AgeBiologicalYears > 30))
                {

                    Chargable = true;

                }

                if (isCharging == true && ChargeCount < 2000 && compPowerTrader.PowerOn == true)
                {
                    // The draw grows with the charge: 1000 W at ChargeCount 0 and 10995 W at 1999.
                    compPowerTrader.PowerOutput = -(ChargeCount * 5 + 1000);
                    ChargeCount = ChargeCount + 1;
                    if (ChargeCount >= 1700)
                    {
                        // From 1700 on, every tenth tick throws a lightning glow sized
                        // ChargeCount*0.0007, which is 1.19 at 1700. From 1880 on, the remaining
                        // ticks throw smoke instead.
                        if (ChargeCount % 10 == 0)
                        {
                            IntVec3 RandomPos = this.Position.RandomAdjacentCell8Way();

                            MoteThrower.ThrowLightningGlow(RandomPos.ToVector3() + new Vector3(0, 1, 0), ChargeCount * 0.0007f);

                        }

                        else if (ChargeCount >= 1880)
                        {
                            MoteThrower.ThrowSmoke(DrawPos + new Vector3(0, 0, -1).RotatedBy(Rotation.AsAngle), 3f);

                        }
                    }



                    if (ChargeCount >= 2000)
                    {
                        // On completion, a pawn generated from the operator is spawned here, then
                        // the operator is killed and the turret is removed without leftovers.
                        GenSpawn.Spawn(CyborgMechGenerator.GeneratePawn("Thrud", Faction, mannableComp.ManningPawn, Gender.Female), Position);
                        mannableComp.ManningPawn.Destroy(DestroyMode.Kill);
                        Destroy(DestroyMode.Vanish);


                    }

                }
                else
                {
                    // Losing power cancels and resets any charge and drops the draw to 150 W. With
                    // power on and no charge running, nothing changes here.
                    if (compPowerTrader.PowerOn == false)
                    {
                        isCharging = false;
                        ChargeCount = 0;
                        compPowerTrader.PowerOutput = -150f;

                    }

                }


            }


        }

    }
}
