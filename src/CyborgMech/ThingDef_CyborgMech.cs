using Verse;

namespace CyborgMech
{
    /// <summary>
    /// The cyborg's race def: the values CyborgMechGenerator and CyborgMech read from the XML.
    /// </summary>
    public class ThingDef_CyborgMech : ThingDef
    {
        public int passionLevel = 0;
        public int startingSkillLevel = 6;
        public bool enhancedAI = false;
        public string normalHeadGraphicPathMulti;
        public string draftedHeadGraphicPathMulti;
        public string draftedBodyGraphicPathMulti;
        public int refreshBaseInfosMax = 2000;
        public int refreshQuickMax = 25;
        public int incapToExplosionCounter = 14400;
    }
}
