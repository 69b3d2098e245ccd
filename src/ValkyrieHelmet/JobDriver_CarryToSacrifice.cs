/*
 * Job that carries the pawn in target A into the Sacrifice in target B. The carrier reserves both
 * targets, walks to the pawn and lifts it, then walks to the container's interaction cell. It
 * waits 120 ticks there and deposits the pawn inside.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace ValkyrieHelmet
{
    public class JobDriver_CarryToSacrifice : JobDriver
    {
        public Pawn Takee {
            get {
                return (Pawn)this.CurJob.targetA.Thing;
            }
        }

        public Sacrifice DropBox {
            get {
                return (Sacrifice)this.CurJob.GetTarget(TargetIndex.B).Thing;
            }
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A, 1);
            yield return Toils_Reserve.Reserve(TargetIndex.B, 1);
            // Fails if either target is destroyed, null or forbidden, if an arrest job targets a
            // pawn that cannot be arrested, or if the carrier cannot reach the container on foot
            // through doors.
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch).FailOnDestroyedNullOrForbidden(TargetIndex.A).FailOnDestroyedNullOrForbidden(TargetIndex.B).FailOn(() => this.CurJob.def == JobDefOf.Arrest && !this.Takee.CanBeArrested()).FailOn(() => !this.pawn.CanReach(this.DropBox, PathEndMode.OnCell, Danger.Deadly, false, TraverseMode.PassDoors));
            yield return Toils_Haul.StartCarryThing(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.InteractionCell).FailOnDestroyedNullOrForbidden(TargetIndex.A);
            yield return Toils_General.Wait(120);
            yield return Toils_Haul.DepositHauledThingInContainer(TargetIndex.B);
            yield break;
        }
    }
}
