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
            Game.Start(Root);
            Verse.Rand.random = new Random(1);
        }

        public static Verse.Thing Thing(int id) => Game.Things.Find(t => t.thingIDNumber == id);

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
