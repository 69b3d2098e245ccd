using RimWorld;
using Verse;

namespace CyborgMech
{
    /// <summary>
    /// The cyborg backstory: its key holds the identifier and names the work it disables; it is
    /// put into the game's backstory database while cyborgs are made or loaded.
    /// </summary>
    public static class CyborgBackstoryHelper
    {
        public const string BackstoryDefNameIdentifier = "CyborgMech_Backstory";

        public static WorkTags GetBasicWorkDisables()
        {
            return WorkTags.Social | WorkTags.Artistic | WorkTags.Cooking | WorkTags.ManualDumb | WorkTags.Firefighting | WorkTags.Violent | WorkTags.Hunting;
        }

        public static string GetBackstoryUniqueKey(WorkTags workDisables)
        {
            return BackstoryDefNameIdentifier + "_" + workDisables.ToString().Replace(", ", "_");
        }

        public static void AddNewBackstoriesToDatabase()
        {
            string key = GetBackstoryUniqueKey(GetBasicWorkDisables());
            if (BackstoryDatabase.allBackstories.ContainsKey(key))
                return;
            Backstory backstory = new Backstory();
            backstory.uniqueSaveKey = key;
            backstory.title = "CyborgMech_Backstory_title".Translate();
            backstory.slot = BackstorySlot.Adulthood;
            backstory.workDisables = GetBasicWorkDisables();
            BackstoryDatabase.allBackstories.Add(key, backstory);
        }

        public static void RemoveNewBackstoriesFromDatabase()
        {
            BackstoryDatabase.allBackstories.Remove(GetBackstoryUniqueKey(GetBasicWorkDisables()));
        }
    }
}
