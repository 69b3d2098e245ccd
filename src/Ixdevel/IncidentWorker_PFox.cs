/*
 * Brings one PFox pawn in near a map entry cell, but not while toxic fallout is active. It gets a
 * short random stay. If a cell outside the colony near the map centre is found, it is sent to walk
 * there. A letter announces it.
 */
using System;
using Verse;
using RimWorld;
using Verse.AI;

namespace Ixdevel
{
    public class IncidentWorker_PFox : IncidentWorker
    {
        protected override bool StorytellerCanUseNowSub()
        {
            return !Find.MapConditionManager.ConditionIsActive(MapConditionDefOf.ToxicFallout);
        }

        public override bool TryExecute(IncidentParms parms)
        {
            IntVec3 playerStartSpot;
            bool result;
            // Without an entry cell nothing spawns, and the incident reports failure.
            if (!RCellFinder.TryFindRandomPawnEntryCell(out playerStartSpot))
            {
                result = false;
            }
            else
            {
                PawnKindDef pawnKindDef = PawnKindDef.Named("PFox");
                float points = IncidentMakerUtility.DefaultParmsNow(Find.Storyteller.def, IncidentCategory.ThreatBig).points;
                int count = Rand.RangeInclusive(2, 4);
                // This is the stay length in ticks, a fifth to three tenths of a 60,000-tick day.
                int stayTicks = Rand.RangeInclusive(12000, 18000);
                IntVec3 centerCell = IntVec3.Invalid;
                if (!RCellFinder.TryFindRandomCellOutsideColonyNearTheCenterOfTheMap(playerStartSpot, 10f, out centerCell))
                {
                    // Resetting to Invalid on failure lets the IsValid check below skip the forced
                    // walk.
                    centerCell = IntVec3.Invalid;
                }
                IntVec3 loc = CellFinder.RandomClosewalkCellNear(playerStartSpot, 10);
                // The pawn is generated with no faction.
                Pawn pawn = PawnGenerator.GeneratePawn(pawnKindDef, null);
                GenSpawn.Spawn(pawn, loc, Rot4.Random);
                pawn.mindState.exitMapAfterTick = Find.TickManager.TicksGame + stayTicks;
                if (centerCell.IsValid)
                {
                    // The forced target is a walkable cell within 10 of the centre cell, not the
                    // centre cell itself.
                    pawn.mindState.forcedGotoPosition = CellFinder.RandomClosewalkCellNear(centerCell, 10);
                }
                Find.LetterStack.ReceiveLetter("LetterLabelFoxPasses".Translate(), "LetterFoxPasses".Translate(), LetterType.Good, pawn, null);
                result = true;
            }
            return result;
        }
    }
}
