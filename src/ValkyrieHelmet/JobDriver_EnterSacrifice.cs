/*
 * Job in which a pawn walks to the interaction cell of the Sacrifice in target A, waits 250 ticks
 * and then puts itself into it.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace ValkyrieHelmet
{
    public class JobDriver_EnterSacrifice : JobDriver
    {

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A, 1);
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.InteractionCell);
            yield return Toils_General.Wait(250);
            // TryAcceptThing is given the pawn itself, so the pawn hands over its own body instead
            // of something it carries.
            Toil toil = new Toil()
            {
                initAction = delegate ()
                {
                    ((Sacrifice)this.TargetA.Thing).TryAcceptThing(this.pawn, true);
                },
                defaultCompleteMode = ToilCompleteMode.FinishedBusy
            };
            yield return toil; 
            yield break;
        }
    }
}
