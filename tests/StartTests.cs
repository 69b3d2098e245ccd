/*
 * Loads the mod on a fresh map and expects no load errors, then saves two pawns and a gold stack,
 * changes the map, loads the save back and compares the look output.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void The_mod_loads_without_errors_and_a_save_loads_back_the_same_things()
        {
            World.Fresh();
            Assert.Empty(World.LoadErrors);
            string file = Path.Combine(Path.GetTempPath(), "start-test.xml");
            World.Run("pawn Colonist 10 10 colony female 25", "pawn Colonist 12 10 colony male 40", "spawn Gold 14 10 30", "tick 200");
            string before = World.Run("look");

            Assert.Contains("saved 3 things", World.Run("save " + file));
            // The steel spawned after saving must be gone after the load, which reports three
            // things and restores the same look output.
            World.Run("spawn Steel 1 1", "tick 10");
            Assert.Contains("loaded 3 things", World.Run("load " + file));

            Assert.Equal(before, World.Run("look"));
            Assert.Contains("Female, age 25", before);
            // Unknown ids and commands each print an error line rather than failing; removing
            // carriage returns makes the comparison independent of line endings.
            Assert.Equal("look: no thing with id 999\nfrobnicate: unknown command\n", World.Run("look 999", "frobnicate").Replace("\r", ""));
        }
    }
}
