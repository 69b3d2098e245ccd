// Stand-in for the game (RimWorld Alpha 13), not the real game: its map, clock, loading of a mod
// (assemblies, defs, Keyed strings, textures) and its plain reports, written for this mod's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;

namespace StandIn
{
    public static partial class Game
    {
        public const int Size = 250;
        public static TextWriter Out = Console.Out;
        internal static readonly List<Thing> Things = new List<Thing>();
        private static readonly Dictionary<IntVec3, List<Thing>> grid = new Dictionary<IntVec3, List<Thing>>();
        internal static int Ticks, NextId = 1;
        internal static readonly List<string> Errors = new List<string>();
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        private static readonly List<string> contentFolders = new List<string>();
        internal static bool Loading;
        internal static readonly List<Action> WhenFinished = new List<Action>();
        internal static readonly Dictionary<FactionDef, Faction> Factions = new Dictionary<FactionDef, Faction>();
        internal static readonly List<Lord> Lords = new List<Lord>();
        private static readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
        private static bool counting, started;
        private static readonly SortedDictionary<string, int> counts = new SortedDictionary<string, int>();

        public static void Report(string line) => Out.WriteLine(line);

        /// <summary>Motes, sounds and drawing while ticking are counted and summed up after the ticks.</summary>
        internal static void Count(string key, string where = "")
        {
            if (!counting) { Report(key + where); return; }
            counts.TryGetValue(key, out int n);
            counts[key] = n + 1;
        }

        internal static List<Thing> ThingsAt(IntVec3 c) => grid.TryGetValue(c, out var l) ? l : new List<Thing>();
        private static List<Thing> Cell(IntVec3 c) => grid.TryGetValue(c, out var l) ? l : grid[c] = new List<Thing>();

        internal static void Spawn(Thing t, IntVec3 c)
        {
            t.position = c;
            t.spawned = true;
            Things.Add(t);
            Cell(c).Add(t);
        }

        internal static void DeSpawn(Thing t)
        {
            Things.Remove(t);
            Cell(t.position).Remove(t);
            t.spawned = false;
            if (t is Pawn p) p.jobs?.CleanupCurrentJob();
        }

        internal static void Move(Thing t, IntVec3 c)
        {
            Cell(t.position).Remove(t);
            t.position = c;
            Cell(c).Add(t);
        }

        internal static bool TextureExists(string path) =>
            path != null && contentFolders.Any(f => File.Exists(Path.Combine(f, "Textures", path + ".png")));

        internal static bool CanReserve(Pawn p, Thing t) => t == null || !reservations.TryGetValue(t, out var o) || o == p;
        internal static bool Reserve(Pawn p, Thing t)
        {
            if (!CanReserve(p, t)) return false;
            reservations[t] = p;
            return true;
        }
        internal static void ReleaseAll(Pawn p)
        {
            foreach (var t in reservations.Where(r => r.Value == p).Select(r => r.Key).ToList()) reservations.Remove(t);
        }

        /// <summary>The game's part for an idle pawn: a forced goto, a raider kidnapping a downed colonist, or sleep in its own bed.</summary>
        internal static void IdleTick(Pawn p)
        {
            // The game picks an idle pawn's jobs from its think tree; here only these three cases
            // are tried, in this order, and a pawn that matches none of them is given no job.
            if (p.Downed || p.Drafted) return;
            if (p.mindState.forcedGotoPosition.IsValid)
            {
                var c = p.mindState.forcedGotoPosition;
                p.mindState.forcedGotoPosition = IntVec3.Invalid;
                p.jobs.StartJob(new Job(JobDefOf.Goto, c));
            }
            else if (p.RaceProps.Humanlike && p.Faction != null && p.Faction.def.hostile)
            {
                var victim = GenClosest.ClosestThing_Global(p.Position, Find.MapPawns.AllPawnsSpawned.Where(o => o.Downed && o.Faction?.def == FactionDefOf.Colony), 15f, o => CanReserve(p, o));
                if (victim != null) p.jobs.StartJob(new Job(JobDefOf.Kidnap, victim));
            }
            else if (p.needs.rest.CurLevel < 0.2f && p.ownership.OwnedBed != null) p.jobs.StartJob(new Job(JobDefOf.LayDown, p.ownership.OwnedBed));
        }

        internal static void DoTicks(int n)
        {
            counting = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    Ticks++;
                    foreach (var t in Things.ToList())
                    {
                        if (!t.spawned) continue;
                        // Every spawned thing gets Tick on every tick here, whereas the game ticks
                        // each thing by its def's ticker type, so rare and long tickers run less
                        // often there.
                        try { t.Tick(); }
                        catch (Exception e) { Log.Error($"Exception ticking {t}: {e.GetType().Name}: {e.Message} {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}"); }
                    }
                }
            }
            finally
            {
                counting = false;
                if (counts.Count > 0) Report("counted: " + string.Join(", ", counts.Select(c => $"{c.Key} x{c.Value}")));
                counts.Clear();
            }
        }

        internal static void Reset()
        {
            foreach (var t in Things.ToList()) DeSpawn(t);
            grid.Clear(); reservations.Clear(); Lords.Clear(); Find.MapConditionManager.active.Clear();
            Ticks = 0;
            NextId = 1;
        }

        /// <summary>Loads the game's own Core and the mod in the folder as the game does; each failure is an error line.</summary>
        public static void Start(string modFolder)
        {
            if (started) { Reset(); return; }
            started = true;
            Loading = true;
            string core = Path.Combine(AppContext.BaseDirectory, "Core");
            contentFolders.Add(core);
            contentFolders.Add(modFolder);
            foreach (string dll in Directory.Exists(Path.Combine(modFolder, "Assemblies")) ? Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll").OrderBy(f => f) : Enumerable.Empty<string>())
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name)) continue;
                try { Assembly.LoadFrom(dll); } catch (Exception e) { Log.Error($"Could not load {dll}: {e.Message}"); }
            }
            foreach (string folder in contentFolders) LoadDefs(folder);
            foreach (var r in resolvers) r();
            resolvers.Clear();
            foreach (var t in typeof(Game).Assembly.GetTypes().Where(t => t.Name.EndsWith("DefOf")))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static)) f.SetValue(null, LookupDef(f.FieldType, f.Name));
            foreach (string folder in contentFolders)
            {
                // Only English Keyed strings are read here, whatever the game's language would be;
                // the game reads the Keyed files of its active language.
                string dir = Path.Combine(folder, "Languages", "English", "Keyed");
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.xml"))
                {
                    var doc = new XmlDocument { PreserveWhitespace = true };
                    doc.Load(file);
                    foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>()) Keyed[e.Name] = e.InnerText;
                }
            }
            foreach (var t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); } catch (Exception e) { Log.Error($"Static constructor of {t} failed: {e.InnerException?.Message}"); }
            }
            FinishLoading();
            Report($"loaded {Path.GetFullPath(modFolder)}: {Errors.Count} errors");
        }

        private static void FinishLoading()
        {
            Loading = false;
            foreach (var a in WhenFinished.ToList()) a();
            WhenFinished.Clear();
        }

        private static IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static readonly List<Action> resolvers = new List<Action>();
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        internal static Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out var t)) return t;
            var all = AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).ToList();
            t = all.FirstOrDefault(x => x.FullName == name) ?? all.FirstOrDefault(x => x.Name == name && x.Assembly == typeof(Game).Assembly) ?? all.FirstOrDefault(x => x.Name == name);
            if (t != null) typeCache[name] = t;
            return t;
        }

        private static Type RootDefType(Type t)
        {
            while (t.BaseType != typeof(Def)) t = t.BaseType;
            return t;
        }

        internal static Def LookupDef(Type type, string defName)
        {
            var d = (Def)typeof(DefDatabase<>).MakeGenericType(RootDefType(type)).GetMethod("Lookup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { defName });
            if (d == null || !type.IsInstanceOfType(d)) { Log.Error($"Could not resolve cross-reference to {type.Name} named {defName}"); return null; }
            return d;
        }

        private static void LoadDefs(string folder)
        {
            string dir = Path.Combine(folder, "Defs");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    string typeName = el.HasAttribute("Class") ? el.GetAttribute("Class") : el.Name;
                    var type = FindType(typeName);
                    if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error($"Could not find def type {typeName} in {Path.GetFileName(file)}"); continue; }
                    try
                    {
                        var def = (Def)Fill(type, el);
                        typeof(DefDatabase<>).MakeGenericType(RootDefType(type)).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { def });
                    }
                    catch (Exception e) { Log.Error($"Could not load {typeName} in {Path.GetFileName(file)}: {e.InnerException?.Message ?? e.Message}"); }
                }
            }
        }

        /// <summary>Makes an object of the type from the element: child elements set fields of the same name.</summary>
        private static object Fill(Type type, XmlElement el)
        {
            var o = Activator.CreateInstance(type);
            foreach (XmlElement c in el.ChildNodes.OfType<XmlElement>())
            {
                var f = type.GetField(c.Name, BindingFlags.Public | BindingFlags.Instance);
                if (f == null) { Log.Error($"XML error: {c.Name} doesn't correspond to any field in type {type.Name}"); continue; }
                if (typeof(Def).IsAssignableFrom(f.FieldType))
                {
                    string name = c.InnerText.Trim();
                    resolvers.Add(() => f.SetValue(o, LookupDef(f.FieldType, name)));
                }
                else f.SetValue(o, Parse(f.FieldType, c));
            }
            return o;
        }

        private static object Parse(Type t, XmlElement el)
        {
            string text = el.InnerText.Trim();
            if (t == typeof(string)) return text;
            if (t == typeof(Type))
            {
                var found = FindType(text);
                if (found == null) Log.Error("Could not find a type named " + text);
                return found;
            }
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t.IsPrimitive) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                var item = t.GetGenericArguments()[0];
                foreach (XmlElement li in el.ChildNodes.OfType<XmlElement>())
                {
                    if (!typeof(Def).IsAssignableFrom(item)) { list.Add(Parse(item, li)); continue; }
                    int i = list.Add(null);
                    string name = li.InnerText.Trim();
                    resolvers.Add(() => list[i] = LookupDef(item, name));
                }
                return list;
            }
            return Fill(el.HasAttribute("Class") ? FindType(el.GetAttribute("Class")) : t, el);
        }
    }
}
