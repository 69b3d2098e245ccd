/*
 * A mannable turret that only enables a manual "initiate" command for certain operators. On each
 * tick, a pawn manning it who is not female or is older than 30 years is pushed up to two cells
 * along the turret's rotated +x direction and has its job ended. A pawn who meets the rule sets
 * Chargable instead. GetGizmos reads Chargable and isCharging to show one command as ready,
 * running or not ready. Clicking it calls Charge, and after that Tick increases ChargeCount.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace ValkyrieHelmet
{
    public class ThrudBase : Building_TurretGun
    {
        /// <summary>
        /// Tick sets this to true when a qualifying pawn mans the turret, and no shown code sets it
        /// back to false.
        /// </summary>
        private bool Chargable = false;
        private bool isCharging = false;
        private int ChargeCount = 0;

        public override IEnumerable<Gizmo> GetGizmos()
        {
            var gizmo = new List<Gizmo>();
            var cmd_Action = new Command_Action();

            // Only one of the three conditions below can be true, so exactly one of them sets up
            // the single command.
            if (Chargable && !isCharging)
            {
                cmd_Action.icon = Initiate;
                cmd_Action.defaultDesc =
                    "All system ready, can start initiating now.";
                cmd_Action.defaultLabel = "Initiate";
                cmd_Action.action = Charge;
            }
            if (Chargable && isCharging)
            {
                cmd_Action.icon = ValkyrieHelmet.UIOff;
                cmd_Action.defaultDesc =
                    "System is Initiating.";
                cmd_Action.defaultLabel = "Initiating";
                cmd_Action.Disable();
            }
            if (!Chargable)
            {
                cmd_Action.icon = NotReady;
                cmd_Action.defaultDesc =
                    "System is not ready, you need a female pilot younger than 30 years old.";
                cmd_Action.defaultLabel = "System Not Ready";
                cmd_Action.Disable();
            }

            cmd_Action.hotKey = KeyBindingDefOf.Misc3;
            cmd_Action.activateSound = SoundDefOf.Click;
            cmd_Action.groupKey = 887767441;
            gizmo.Add(cmd_Action);
            var baseGizmos = base.GetGizmos();
            // The custom command is listed before the base turret's gizmos.
            if (baseGizmos != null) return gizmo.AsEnumerable().Concat(baseGizmos);

            return gizmo.AsEnumerable();
        }

        private void Charge()
        {
            isCharging = true;
        }

        public override void Tick()
        {
            base.Tick();

            if (mannableComp == null || mannableComp.ManningPawn == null) return;

            // The age check uses strictly greater than, so a 30-year-old qualifies and a
            // 31-year-old is pushed away.
            if (mannableComp.ManningPawn.gender != Gender.Female ||
                mannableComp.ManningPawn.ageTracker.AgeBiologicalYears > 30)
            {
                // Runs for i = 1 and 2, so the pawn moves at most two cells and stops at the first
                // impassable cell.
                for (var i = 1; i < 3; i++)
                {
                    var pushCell = mannableComp.ManningPawn.Position +
                                  new IntVec3(1, 0, 0).RotatedBy(Rotation);
                    if (pushCell.Impassable()) break;
                    mannableComp.ManningPawn.Position = pushCell;
                }

                mannableComp.ManningPawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }

            if (mannableComp.ManningPawn.gender == Gender.Female &&
                !(mannableComp.ManningPawn.ageTracker.AgeBiologicalYears > 30)) Chargable = true;
            // Because of the early return above, this only runs while a pawn mans the turret, so
            // unmanned ticks are not counted.
            if (isCharging) ChargeCount++;
        }

        public static Texture2D Initiate = ContentFinder<Texture2D>.Get("UI/Initiate");

        public static Texture2D NotReady = ContentFinder<Texture2D>.Get("UI/Null");
    }
}
