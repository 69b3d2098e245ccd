// Stand-in for the game's Verse namespace (RimWorld Alpha 13), not the real game: the types and
// members this mod calls, written from its callers, with the plain workings of the stand-in game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using StandIn;
using RimWorld;

namespace Verse
{
    public enum DestroyMode { Vanish, Kill }
    public enum Gender { None, Male, Female }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }
    public enum ThingPlaceMode { Direct, Near }
    public enum TraverseMode { ByPawn, PassDoors }
    public enum Danger { Unspecified, None, Some, Deadly }
    public enum LetterType { Good, BadNonUrgent, BadUrgent }
    public enum MenuOptionPriority { Low, Medium, Default, High }
    public enum CrownType { Undefined, Average, Narrow }
    public enum ThingCategory { None, Item, Pawn, Building, Projectile, Mote, Ethereal, Filth }
    public enum Passability { Standable, Impassable }
    [Flags]
    public enum WorkTags
    {
        None = 0, ManualDumb = 1, ManualSkilled = 2, Violent = 4, Caring = 8, Social = 16, Intellectual = 32,
        Animals = 64, Artistic = 128, Crafting = 256, Cooking = 512, Firefighting = 1024, Hauling = 2048,
        Mining = 4096, PlantWork = 8192, Hunting = 16384
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public float LengthHorizontalSquared => x * x + z * z;
        public float LengthHorizontal => (float)Math.Sqrt(LengthHorizontalSquared);
        public bool InHorDistOf(IntVec3 other, float maxDist) => (this - other).LengthHorizontalSquared <= maxDist * maxDist;
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        internal bool InBounds => x >= 0 && z >= 0 && x < Game.Size && z < Game.Size;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator *(IntVec3 a, int i) => new IntVec3(a.x * i, a.y * i, a.z * i);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => x * 73856093 ^ y * 19349663 ^ z * 83492791;
        /// <summary>
        /// Only x and z are printed, as "(x, z)"; the game's IntVec3 prints all three coordinates
        /// as "(x, y, z)".
        /// </summary>
        public override string ToString() => $"({x}, {z})";
    }

    /// <summary>A facing. As in the game, the default value is North.</summary>
    public struct Rot4
    {
        private byte rot; // 0 north, 1 east, 2 south, 3 west
        internal Rot4(int r) { rot = (byte)r; }
        internal int AsInt => rot;
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 Random => new Rot4(Rand.Range(0, 4));
        public float AsAngle => AsInt * 90f;
        public IntVec3 FacingCell => new IntVec3(0, 0, 1).RotatedBy(this);
        public static bool operator ==(Rot4 a, Rot4 b) => a.rot == b.rot;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rot != b.rot;
        public override bool Equals(object o) => o is Rot4 r && r == this;
        public override int GetHashCode() => rot;
        public override string ToString() => new[] { "north", "east", "south", "west" }[AsInt];
    }

    public struct TargetInfo
    {
        private Thing thing;
        private IntVec3 cell;
        public Thing Thing => thing;
        internal IntVec3 Cell => thing != null ? thing.Position : cell;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo { thing = t, cell = IntVec3.Invalid };
        public static implicit operator TargetInfo(IntVec3 c) => new TargetInfo { cell = c };
        public override string ToString() => thing != null ? thing.ToString() : cell.ToString();
    }

    public static class Rand
    {
        internal static System.Random random = new System.Random();
        public static float Value => (float)random.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + Value * (max - min);
        public static int RangeInclusive(int min, int max) => Range(min, max + 1);
        public static float Gaussian(float centerX = 0f, float widthFactor = 1f)
        {
            double u = 1.0 - random.NextDouble(), v = random.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * v)) * widthFactor + centerX;
        }
    }

    public static class Log
    {
        /// <summary>
        /// The text is stored in Game.Errors and reported as a line, instead of going to the game's
        /// log.
        /// </summary>
        public static void Error(string text) { Game.Errors.Add(text); Game.Report("error: " + text); }
    }

    public static class LongEventHandler
    {
        /// <summary>Runs the action once the current long event (loading) is done, else at once.</summary>
        public static void ExecuteWhenFinished(Action a)
        {
            if (Game.Loading) Game.WhenFinished.Add(a); else a();
        }
    }

    public static class GenTicks { public static int TicksAbs => Game.Ticks; }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Translator
    {
        public static string Translate(this string key)
        {
            if (Game.Keyed.TryGetValue(key, out string s)) return s;
            Log.Error("Missing translation key: " + key);
            return key;
        }
        public static string Translate(this string key, params object[] args) => string.Format(key.Translate(), args);
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> src)
        {
            var list = src.ToList();
            return list.Count == 0 ? default(T) : list[Rand.Range(0, list.Count)];
        }
    }

    public static class Gen
    {
        public static IntVec3 RotatedBy(this IntVec3 v, Rot4 rot)
        {
            switch (rot.AsInt)
            {
                case 1: return new IntVec3(v.z, v.y, -v.x);
                case 2: return new IntVec3(-v.x, v.y, -v.z);
                case 3: return new IntVec3(-v.z, v.y, v.x);
                default: return v;
            }
        }
        public static Vector3 RotatedBy(this Vector3 v, float angle)
        {
            double a = angle * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            return new Vector3((float)(v.x * c + v.z * s), v.y, (float)(-v.x * s + v.z * c));
        }
    }

    public static class GenGrid
    {
        public static bool Impassable(this IntVec3 c) =>
            !c.InBounds || Game.ThingsAt(c).Any(t => t.def.passability == Passability.Impassable);
    }

    public static class GenAdj
    {
        internal static readonly IntVec3[] AdjacentCells8Way =
        {
            new IntVec3(1, 0, 0), new IntVec3(1, 0, 1), new IntVec3(0, 0, 1), new IntVec3(-1, 0, 1),
            new IntVec3(-1, 0, 0), new IntVec3(-1, 0, -1), new IntVec3(0, 0, -1), new IntVec3(1, 0, -1)
        };
        public static IntVec3 RandomAdjacentCell8Way(this IntVec3 root) => root + AdjacentCells8Way[Rand.Range(0, 8)];
    }

    public static class ThingUtility
    {
        public static bool DestroyedOrNull(this Thing t) => t == null || t.Destroyed;
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing t) where T : ThingComp => (t as ThingWithComps)?.GetComp<T>();
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff h) where T : HediffComp => h.comps.OfType<T>().FirstOrDefault();
    }

    public static class Reachability
    {
        /// <summary>Every in-bounds cell is reachable in the stand-in.</summary>
        public static bool CanReach(this Pawn p, TargetInfo dest, Verse.AI.PathEndMode pe, Danger maxDanger, bool canBash = false, TraverseMode mode = TraverseMode.ByPawn)
            => p.Spawned && dest.Cell.InBounds;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var t = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(Thing));
            t.def = def;
            t.stuff = stuff;
            t.hitPoints = def.maxHitPoints;
            t.thingIDNumber = Game.NextId++;
            if (t is ThingWithComps twc) twc.InitializeComps();
            t.PostMake();
            return t;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc) => Spawn(ThingMaker.MakeThing(def), loc);
        public static Thing Spawn(Thing t, IntVec3 loc) => Spawn(t, loc, t is Pawn ? Rot4.South : Rot4.North);
        public static Thing Spawn(Thing t, IntVec3 loc, Rot4 rot)
        {
            if (t.Spawned) Game.DeSpawn(t);
            t.rotation = rot;
            Game.Spawn(t, loc);
            t.SpawnSetup();
            return t;
        }
    }

    public static class GenPlace
    {
        /// <summary>
        /// Places the thing on the nearest standable cell to the center (Near) or on it (Direct); on a cell
        /// holding a stack of its kind with room, that stack takes it in and is the resulting thing.
        /// </summary>
        public static bool TryPlaceThing(Thing t, IntVec3 center, ThingPlaceMode mode, out Thing lastResultingThing)
        {
            Thing Stack(IntVec3 o) => Game.ThingsAt(o).FirstOrDefault(x => x.def == t.def && x.stackCount + t.stackCount <= x.def.stackLimit);
            bool Free(IntVec3 o) => !o.Impassable() && (Stack(o) != null || !Game.ThingsAt(o).Any(x => x.def.category == ThingCategory.Item));
            IntVec3 c = center;
            for (int r = 0; mode == ThingPlaceMode.Near && r < 10 && !Free(c); r++)
                c = Enumerable.Range(0, 40).Select(i => center + new IntVec3(Rand.RangeInclusive(-r - 1, r + 1), 0, Rand.RangeInclusive(-r - 1, r + 1))).FirstOrDefault(Free, c);
            lastResultingThing = null;
            if (!c.InBounds) return false;
            lastResultingThing = Stack(c);
            // Merging only raises the stack's count, and t is neither destroyed nor spawned,
            // whereas the game's stack absorption destroys a fully absorbed thing. Only a stack
            // with room for all of t counts, so no partial merge happens.
            if (lastResultingThing != null) { lastResultingThing.stackCount += t.stackCount; return true; }
            lastResultingThing = GenSpawn.Spawn(t, c);
            return true;
        }
    }

    public static class GenExplosion
    {
        public static void DoExplosion(IntVec3 center, float radius, DamageDef damType, Thing instigator, SoundDef explosionSound = null, ThingDef projectile = null, ThingDef source = null, ThingDef postExplosionSpawnThingDef = null, float postExplosionSpawnChance = 0f, bool applyDamageToExplosionCellsNeighbors = false, ThingDef preExplosionSpawnThingDef = null, float preExplosionSpawnChance = 0f)
        {
            // Only reports the explosion: nothing in the radius takes damage and nothing is
            // spawned, while the game's explosion damages things around the center.
            Game.Report($"explosion at {center} radius {radius} {damType?.defName}");
        }
    }

    public struct ThingRequest
    {
        internal ThingDef def;
        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { def = def };
    }

    public struct TraverseParms
    {
        internal Pawn pawn;
        public static TraverseParms For(Pawn p, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn, bool canBash = false)
            => new TraverseParms { pawn = p };
    }

    public static class GenClosest
    {
        /// <summary>
        /// Reachability, path end mode and traverse parameters are ignored: the nearest thing by
        /// straight distance among things of the def wins, while the game searches by regions and
        /// skips what the pawn cannot reach.
        /// </summary>
        public static Thing ClosestThingReachable(IntVec3 root, ThingRequest req, Verse.AI.PathEndMode pe, TraverseParms tp, float maxDistance = 9999f, Predicate<Thing> validator = null, IEnumerable<Thing> customGlobalSearchSet = null, int searchRegionsMax = -1, bool forceGlobalSearch = false)
            => ClosestThing_Global(root, customGlobalSearchSet ?? Find.ListerThings.ThingsOfDef(req.def), maxDistance, validator);
        public static Thing ClosestThing_Global(IntVec3 center, IEnumerable searchSet, float maxDistance = 99999f, Predicate<Thing> validator = null)
            => searchSet.Cast<Thing>().Where(t => t.Position.InHorDistOf(center, maxDistance) && (validator == null || validator(t)))
                .OrderBy(t => (t.Position - center).LengthHorizontalSquared).FirstOrDefault();
    }

    public static class CellFinder
    {
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, int radius)
        {
            for (int i = 0; i < 100; i++)
            {
                var c = root + new IntVec3(Rand.RangeInclusive(-radius, radius), 0, Rand.RangeInclusive(-radius, radius));
                if (!c.Impassable() && c.InHorDistOf(root, radius)) return c;
            }
            return root;
        }
        public static IntVec3 RandomNotEdgeCell(int minEdgeDistance)
            => new IntVec3(Rand.Range(minEdgeDistance, Game.Size - minEdgeDistance), 0, Rand.Range(minEdgeDistance, Game.Size - minEdgeDistance));
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass;
        public ThingCategory category;
        public GraphicData graphicData;
        public int maxHitPoints = 100;
        public float marketValue;
        public int stackLimit = 1;
        public float nutrition;
        public Passability passability;
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
        public ApparelProperties apparel;
        public ProjectileProperties projectile;
        public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
    }

    public class CompProperties
    {
        public Type compClass;
        public float basePowerConsumption;
        public float glowRadius;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public float baseHealthScale = 1f;
        public bool Humanlike => humanlike;
    }

    public class ProjectileProperties
    {
        public bool flyOverhead;
        public int damageAmountBase = 10;
        public DamageDef damageDef;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public FactionDef defaultFactionType;
        public List<PawnKindLifeStage> lifeStages = new List<PawnKindLifeStage>();
        public static PawnKindDef Named(string defName) => DefDatabase<PawnKindDef>.GetNamed(defName);
    }

    public class PawnKindLifeStage { public GraphicData bodyGraphicData; }

    public class JobDef : Def { public Type driverClass; public string reportString; }
    public class HediffDef : Def { public Type hediffClass = typeof(Hediff); }
    public class DamageDef : Def { public HediffDef hediff; }
    public class KeyBindingDef : Def { }
    public class SoundDef : Def { }
    public class PawnCapacityDef : Def { }
    public class ThinkTreeDef : Def { }
    public class MapConditionDef : Def { }

    public static class DefDatabase<T> where T : Def, new()
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        internal static void Add(T def) { if (byName.TryAdd(def.defName, def)) defs.Add(def); }
        internal static Def Lookup(string defName) => byName.TryGetValue(defName, out T d) ? d : null;
        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defName != null && byName.TryGetValue(defName, out T d)) return d;
            if (errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return null;
        }
    }

    public class Graphic
    {
        internal string path;
        internal Color color;
        internal Vector2 drawSize;
        internal virtual IEnumerable<string> TexturePaths => new[] { path };
        public override string ToString() => path + (color.r == 1f && color.g == 1f && color.b == 1f ? "" : " " + color);
    }

    public class Graphic_Single : Graphic { }

    public class Graphic_Multi : Graphic
    {
        public string GraphicPath => path;
        internal override IEnumerable<string> TexturePaths => new[] { path + "_north", path + "_south", path + "_east" };
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass = typeof(Graphic_Single);
        public Graphic Graphic => GraphicDatabase.Get(graphicClass, texPath, Color.white, Vector2.one);
    }

    public static class GraphicDatabase
    {
        private static readonly Dictionary<string, Graphic> cache = new Dictionary<string, Graphic>();
        public static Graphic Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new()
            => Get(typeof(T), path, color, drawSize);
        internal static Graphic Get(Type type, string path, Color color, Vector2 drawSize)
        {
            // The key leaves out drawSize and shader, so a later request that differs only in
            // those gets the first graphic; the game's cache tells such requests apart.
            string key = type.Name + "|" + path + "|" + color;
            if (cache.TryGetValue(key, out Graphic g)) return g;
            g = (Graphic)Activator.CreateInstance(type);
            g.path = path; g.color = color; g.drawSize = drawSize;
            foreach (string p in g.TexturePaths) ContentFinder<Texture2D>.Get(p);
            return cache[key] = g;
        }
    }

    public static class GraphicDatabaseHeadRecords
    {
        public static Graphic_Multi GetHeadRandom(Gender g, Color skinColor, CrownType crownType)
            => (Graphic_Multi)GraphicDatabase.Get(typeof(Graphic_Multi), $"Things/Pawns/Humanlike/Heads/{g}_{crownType}", skinColor, Vector2.one);
    }

    public static class ShaderDatabase
    {
        public static Shader Cutout = new Shader { name = "Cutout" };
        public static Shader MoteGlow = new Shader { name = "MoteGlow" };
    }

    public static class MaterialPool
    {
        public static Material MatFrom(string texPath, Shader shader)
        {
            ContentFinder<Texture2D>.Get(texPath);
            // A new Material is made on every call, so two calls with the same path give different
            // objects; the game's pool hands back the same material for the same path and shader.
            return new Material { path = texPath };
        }
    }

    public static class MeshPool { public static Mesh plane10 = new Mesh { name = "plane10" }; }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Looks the path up under the Textures/ folder of the loaded mods; never throws.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only Texture2D is made here: for any other T an existing path still gives null,
            // unlike the game's finder, which also loads audio clips and other asset types.
            if (Game.TextureExists(itemPath)) return new Texture2D { path = itemPath } as T;
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at '{itemPath}'");
            return null;
        }
    }

    public static class Find
    {
        public static MapPawns MapPawns { get; } = new MapPawns();
        public static TickManager TickManager { get; } = new TickManager();
        public static RimWorld.WeatherManager WeatherManager { get; } = new RimWorld.WeatherManager();
        public static ThingGrid ThingGrid { get; } = new ThingGrid();
        public static ListerBuildings ListerBuildings { get; } = new ListerBuildings();
        public static ListerThings ListerThings { get; } = new ListerThings();
        public static LetterStack LetterStack { get; } = new LetterStack();
        public static RimWorld.MapConditionManager MapConditionManager { get; } = new RimWorld.MapConditionManager();
        public static RimWorld.Storyteller Storyteller { get; } = new RimWorld.Storyteller();
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned => Game.Things.OfType<Pawn>().Where(p => !p.Dead).ToList();
        public IEnumerable<Pawn> AllPawns => AllPawnsSpawned;
        public List<Pawn> SpawnedPawnsInFaction(RimWorld.Faction f) => AllPawnsSpawned.Where(p => p.Faction == f).ToList();
    }

    public class TickManager { public int TicksGame => Game.Ticks; }

    public class ThingGrid
    {
        public List<Thing> ThingsListAt(IntVec3 c) => Game.ThingsAt(c);
        public T ThingAt<T>(IntVec3 c) where T : Thing => Game.ThingsAt(c).OfType<T>().FirstOrDefault();
    }

    public class ListerThings
    {
        public List<Thing> ThingsOfDef(ThingDef def) => Game.Things.Where(t => t.def == def).ToList();
    }

    public class ListerBuildings
    {
        public List<Building> allBuildingsColonist =>
            Game.Things.OfType<Building>().Where(b => b.Faction != null && b.Faction.def == RimWorld.FactionDefOf.Colony).ToList();
        /// <summary>The colony's buildings worth attacking: turrets and powered buildings.</summary>
        public IEnumerable<Building> allBuildingsColonistCombatTargets =>
            allBuildingsColonist.Where(b => b is RimWorld.Building_TurretGun || b.TryGetComp<RimWorld.CompPowerTrader>() != null);
    }

    public class LetterStack
    {
        /// <summary>
        /// Only reports a line; no letter is shown or kept, unlike the game's letter stack.
        /// </summary>
        public void ReceiveLetter(string label, string text, LetterType type, TargetInfo lookTarget, string debugText = null)
            => Game.Report($"letter: {label}: {text}");
    }

    public class Name
    {
        public virtual string ToStringShort => "";
    }

    public class NameTriple : Name
    {
        internal string first, nick, last;
        public NameTriple(string first, string nick, string last) { this.first = first; this.nick = nick; this.last = last; }
        public override string ToStringShort => nick;
        public override string ToString() => $"{first} '{nick}' {last}";
    }
}
