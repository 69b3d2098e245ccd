/*
 * Finds pawns and things on the current map near a cell. Pawn queries filter spawned pawns by
 * horizontal distance, the colonist query narrows that by faction, and the thing query scans a
 * square of cells around the position.
 */
using Verse;
using RimWorld;
using System.Linq;
using System.Collections.Generic;

namespace CommonRadar
{	
	public class Radar
	{
		public static IEnumerable<Pawn> FindAllPawns(IntVec3 Position, float Distance)
		{
			return from p in Find.MapPawns.AllPawnsSpawned
				where !p.InContainer && p.Position.InHorDistOf(Position, Distance)
				select p;
		}
		public static IEnumerable<Pawn> FindAllPawns()
		{
			return Find.MapPawns.AllPawnsSpawned;
		}
		/// <summary>
		/// The colony's pawns among FindAllPawns(Position, Distance).
		/// </summary>
		public static IEnumerable<Pawn> FindColonistPawns(IntVec3 Position, float Distance)
		{
			return from p in FindAllPawns(Position, Distance)
				where p.Faction != null && p.Faction.def == FactionDefOf.Colony
				select p;
		}
		/// <summary>
		/// Every thing on the cells within Distance horizontally of Position; lazy like FindAllPawns.
		/// </summary>
		public static IEnumerable<Thing> FindAllThings(IntVec3 Position, float Distance)
		{
			int r = (int)Distance;
			// The square spans 2r+1 cells per axis and the distance test trims it to a circle;
			// with Distance 2.5, r is 2 and corners about 2.83 away are dropped.
			return from x in Enumerable.Range(Position.x - r, 2 * r + 1)
				from z in Enumerable.Range(Position.z - r, 2 * r + 1)
				let c = new IntVec3(x, 0, z)
				where c.InHorDistOf(Position, Distance)
				from t in Find.ThingGrid.ThingsListAt(c)
				select t;
		}
	}
}
