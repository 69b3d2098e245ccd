using Verse;
using RimWorld;
using System.Linq;
using System.Collections.Generic;

namespace ValkyrieHelmet
{	
	public class Radar
	{
		/// <summary>
		/// Only pawns not in a container and within Distance horizontally of Position; the query
		/// runs lazily each time it is enumerated.
		/// </summary>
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
	}
}
