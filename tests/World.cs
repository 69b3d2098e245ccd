using System;
using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The stand-in game with this mod loaded from the repository root, driven by console commands.</summary>
    public static class World
    {
        public static readonly string Root = FindRoot();

        /// <summary>The errors the first load of the mod reported.</summary>
        public static string[] LoadErrors;

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>An empty map at tick 0, with the mod loaded once per run.</summary>
        public static void Fresh()
        {
            // The mod's assemblies are the ones this test project references, as the game loads each once.
            _ = new[] { typeof(CommonRadar.Radar), typeof(CyborgMech.CyborgMech), typeof(Ixdevel.Ixdevel), typeof(ValkyrieHelmet.Sacrifice) };
            bool first = LoadErrors == null;
            Game.Start(Root);
            if (first) LoadErrors = Game.Errors.ToArray();
            Game.Errors.Clear();
            Verse.Rand.random = new Random(1);
        }

        public static Verse.Thing Thing(int id) => Game.Things.Find(t => t.thingIDNumber == id);

        /// <summary>Makes Rand give these values in turn (Value, and Range through them), then 0.5.</summary>
        public static void Roll(params double[] values) => Verse.Rand.random = new Rolls(values);

        private class Rolls : Random
        {
            private readonly System.Collections.Generic.Queue<double> values;
            public Rolls(double[] values) { this.values = new System.Collections.Generic.Queue<double>(values); }
            public override double NextDouble() => values.Count > 0 ? values.Dequeue() : 0.5;
            public override int Next(int min, int max) => min + (int)(NextDouble() * (max - min));
        }

        public static string Run(params string[] commands)
        {
            var output = new StringWriter();
            Game.Out = output;
            try { foreach (var c in commands) Game.Execute(c); }
            finally { Game.Out = Console.Out; }
            return output.ToString();
        }
    }
}
