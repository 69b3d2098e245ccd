/*
 * Spawns one Ixdevel pawn near the middle of the map, with nine lightning strikes around its cell.
 * The pawn joins the lord of the nearest other member of its kind's default faction, or else gets
 * a new lord that defends its spawn cell. It is set to leave after a random stay, and a letter
 * announces it.
 */
using System;
using System.Linq;
using Verse;
using RimWorld;
using Verse.AI;
using Verse.AI.Group;

namespace Ixdevel
{
    public class IncidentWorker_Ixdevel : IncidentWorker
    {
        protected override bool StorytellerCanUseNowSub()
        {
            // Allowed only once GenDate counts more than one year passed.
            return GenDate.YearsPassed > 1;
        }

        public override bool TryExecute(IncidentParms parms)
        {
            // This is the stay length in ticks: 1.5 to 3 in-game days at 60,000 ticks a day.
            int stayTicks = Rand.RangeInclusive(90000, 180000);
            IntVec3 spawnCell;
            // It first looks for a cell outside the colony within 40 of a random cell that is 40
            // from the edge. Failing that, it uses a walkable cell within 10 of an entry cell.
            if (!RCellFinder.TryFindRandomCellOutsideColonyNearTheCenterOfTheMap(CellFinder.RandomNotEdgeCell(40), 40f, out spawnCell))
            {
                IntVec3 playerStartSpot;
                RCellFinder.TryFindRandomPawnEntryCell(out playerStartSpot);
                spawnCell = CellFinder.RandomClosewalkCellNear(playerStartSpot, 10);
            }
            PawnKindDef pawnKindDef = PawnKindDef.Named("Ixdevel");
            Faction faction = FactionUtility.DefaultFactionFrom(pawnKindDef.defaultFactionType);
            Pawn newPawn = PawnGenerator.GeneratePawn(pawnKindDef, faction);
            for (int i = 0; i < 9; i++)
            {
                // The neighbour minus the centre gives a unit offset, which is doubled: centre
                // (50,50) with neighbour (51,49) puts a strike at (52,48), two cells out.
                WeatherEvent_LightningStrike weatherEvent_LightningStrike = new WeatherEvent_LightningStrike((GenAdj.RandomAdjacentCell8Way(spawnCell) - spawnCell) * 2 + spawnCell);
                Find.WeatherManager.eventHandler.AddEvent(weatherEvent_LightningStrike);
            }
            GenSpawn.Spawn(newPawn, spawnCell);
            Lord lord = null;
            if (Find.MapPawns.SpawnedPawnsInFaction(faction).Any(p => p != newPawn))
            {
                Predicate<Thing> validator = (Thing p) => p != newPawn && ((Pawn)p).GetLord() != null;
                Pawn pawn = (Pawn)GenClosest.ClosestThing_Global(newPawn.Position, Find.MapPawns.SpawnedPawnsInFaction(faction), 99999f, validator);
                lord = pawn.GetLord();
            }
            // When no other faction member is spawned, the pawn gets its own lord, which holds the
            // cell it spawned on.
            if (lord == null)
            {
                LordJob_DefendPoint lordJob_DefendPoint = new LordJob_DefendPoint(newPawn.Position);
                lord = LordMaker.MakeNewLord(faction, lordJob_DefendPoint, null);
            }
            lord.AddPawn(newPawn);
            newPawn.mindState.exitMapAfterTick = Find.TickManager.TicksGame + stayTicks;
            Find.LetterStack.ReceiveLetter("LetterLabelIxdevelPasses".Translate(pawnKindDef.label).CapitalizeFirst(), "LetterIxdevelPasses".Translate(pawnKindDef.label), LetterType.Good, newPawn, null);
            return true;
        }
    }
}
