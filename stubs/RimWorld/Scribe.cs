// Stand-in for the game's saving and loading (RimWorld Alpha 13, Scribe), not the real game: each
// spawned thing's ExposeData is written to an XML file and read back, references resolved last.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using UnityEngine;
using StandIn;

namespace Verse
{
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlDocument doc;
        internal static XmlElement cur;
        internal static readonly List<(Thing thing, XmlElement node)> loaded = new List<(Thing, XmlElement)>();

        internal static void Write(string label, string text)
        {
            var e = doc.CreateElement(label);
            e.InnerText = text;
            cur.AppendChild(e);
        }

        internal static string Read(string label) => cur[label]?.InnerText;

        internal static string ToText(object v)
        {
            switch (v)
            {
                case IntVec3 c: return $"{c.x},{c.y},{c.z}";
                case Rot4 r: return r.ToString();
                // Only r, g and b are written, as comma-separated invariant numbers, so a color
                // always loads back with alpha 1; the game writes a color's text as RGBA(...) with
                // its alpha kept.
                case Color c: return string.Join(",", new[] { c.r, c.g, c.b }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v?.ToString();
            }
        }

        internal static object FromText(Type t, string s)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(IntVec3)) { var p = s.Split(',').Select(int.Parse).ToArray(); return new IntVec3(p[0], p[1], p[2]); }
            if (t == typeof(Rot4)) { int i = Array.IndexOf(new[] { "north", "east", "south", "west" }, s); return i < 0 ? default(Rot4) : new Rot4(i); }
            if (t == typeof(Color)) { var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray(); return new Color(p[0], p[1], p[2]); }
            if (t.IsEnum) return Enum.Parse(t, s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void LookValue<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && (forceSave || !Equals(value, defaultValue))) Scribe.Write(label, Scribe.ToText(value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string s = Scribe.Read(label);
                value = s == null ? defaultValue : (T)Scribe.FromText(typeof(T), s);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void LookDef<T>(ref T value, string label) where T : Def, new()
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.Write(label, value.defName);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string s = Scribe.Read(label);
                value = s == null ? null : DefDatabase<T>.GetNamed(s);
            }
        }
    }

    public static class Scribe_References
    {
        public static void LookReference<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null && (!refee.Destroyed || saveDestroyedThings)) Scribe.Write(label, "Thing_" + refee.thingIDNumber);
            else if (Scribe.mode == LoadSaveMode.LoadingVars) refee = null;
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                string s = Scribe.Read(label);
                refee = s == null ? null : Scribe.loaded.Select(l => l.thing).FirstOrDefault(t => "Thing_" + t.thingIDNumber == s) as T;
            }
        }
    }

    /// <summary>Things held by another (worn, equipped, contained), saved whole inside their holder.</summary>
    internal static class Scribe_Things
    {
        internal static void LookList(List<Thing> current, string label, Action<Thing> add)
        {
            var parent = Scribe.cur;
            if (Scribe.mode == LoadSaveMode.Saving && current.Count > 0)
            {
                var list = Scribe.doc.CreateElement(label);
                parent.AppendChild(list);
                foreach (var t in current) Save(t, list);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars && parent[label] != null)
                foreach (XmlElement li in parent[label].ChildNodes.OfType<XmlElement>()) add(Load(li));
            Scribe.cur = parent;
        }

        internal static void Save(Thing t, XmlElement list)
        {
            var li = Scribe.doc.CreateElement("li");
            li.SetAttribute("Class", t.GetType().FullName);
            list.AppendChild(li);
            Scribe.cur = li;
            t.ExposeData();
        }

        internal static Thing Load(XmlElement li)
        {
            var t = (Thing)Activator.CreateInstance(Game.FindType(li.GetAttribute("Class")));
            Scribe.loaded.Add((t, li));
            Scribe.cur = li;
            t.ExposeData();
            return t;
        }
    }
}

namespace StandIn
{
    using Verse;

    public static partial class Game
    {
        internal static void Save(string file)
        {
            Scribe.doc = new XmlDocument();
            var root = Scribe.doc.CreateElement("savegame");
            root.SetAttribute("ticks", Ticks.ToString());
            Scribe.doc.AppendChild(root);
            Scribe.mode = LoadSaveMode.Saving;
            try { foreach (var t in Things) Scribe_Things.Save(t, root); }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
            Scribe.doc.Save(file);
            Report($"saved {Things.Count} things to {file}");
        }

        internal static void Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            Reset();
            Ticks = int.Parse(doc.DocumentElement.GetAttribute("ticks"));
            Loading = true;
            Scribe.loaded.Clear();
            var top = new List<Thing>();
            try
            {
                Scribe.mode = LoadSaveMode.LoadingVars;
                foreach (XmlElement li in doc.DocumentElement.ChildNodes.OfType<XmlElement>()) top.Add(Scribe_Things.Load(li));
                Scribe.mode = LoadSaveMode.ResolvingCrossRefs;
                foreach (var (t, node) in Scribe.loaded) { Scribe.cur = node; t.ExposeData(); }
            }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
            NextId = Math.Max(NextId, Scribe.loaded.Select(l => l.thing.thingIDNumber).DefaultIfEmpty(0).Max() + 1);
            foreach (var t in top) GenSpawn.Spawn(t, t.position, t.rotation);
            FinishLoading();
            Report($"loaded {top.Count} things from {file}");
        }
    }
}
