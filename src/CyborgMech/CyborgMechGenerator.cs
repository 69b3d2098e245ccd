/*
 * Builds a cyborg pawn from a kind def. It creates the thing, sets faction, components, age,
 * starting hediffs and needs. For humanlike races it then fills in the head graphic, backstories,
 * hair, skills and traits, and finally sets the name and inventory. GetXMLData copies per-def
 * settings into static fields at the start of each generation, and the skill and naming helpers
 * read those fields later, so the helpers rely on GeneratePawn having loaded them for the same
 * def. When an origin pawn is given, its hair colour, childhood backstory, name and skills carry
 * over.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI.Group;
using CommonRadar;
using System.Linq;
using System.Reflection;

namespace CyborgMech
{

    public static class CyborgMechGenerator
    {

        #region xml data

        /// <summary>
        /// Shared state overwritten on every generation: 1 gives every enabled skill a minor
        /// passion, 2 a major one, and any other value none.
        /// </summary>
        static int    passionLevel = 0;

        /// <summary>
        /// Base level for every skill; FinalLevelOfSkill derives origin-based levels from it.
        /// </summary>
        static int    startingSkillLevel = 6;

        /// <summary>
        /// When set, GetName upper-cases the nickname.
        /// </summary>
        static bool   enhancedAI = false;

        /// <summary>
        /// The cast throws if the pawn's def is not a ThingDef_CyborgMech.
        /// </summary>
        static void GetXMLData(CyborgMech pawn)
        {
            ThingDef_CyborgMech cyborgDef = (ThingDef_CyborgMech)pawn.def;
            passionLevel = cyborgDef.passionLevel;
            startingSkillLevel = cyborgDef.startingSkillLevel;
            enhancedAI = cyborgDef.enhancedAI;
        }

        #endregion

        /// <summary>
        /// Resolves the kind def by name and starts the retry counter at zero.
        /// </summary>
        public static CyborgMech GeneratePawn( string kindDefName, Faction faction, Pawn OriginP, Gender gender = Gender.Female )
        {
            return GeneratePawn( PawnKindDef.Named( kindDefName ), faction, OriginP, gender, 0 );
        }

        public static CyborgMech GeneratePawn( PawnKindDef kindDef, Faction faction, Pawn OriginP, Gender gender = Gender.Female, int tries = 0 )
        {
            // Runs first so that the keys GetBackstory looks up already exist in the backstory
            // database.
            CyborgBackstoryHelper.AddNewBackstoriesToDatabase();

            // The race of the kind def must produce a CyborgMech instance, or this cast throws.
            CyborgMech pawn = (CyborgMech)ThingMaker.MakeThing(kindDef.race, null);
            GetXMLData(pawn);

            if ( faction == null )
                faction = FactionUtility.DefaultFactionFrom( kindDef.defaultFactionType );
            pawn.kindDef = kindDef;
            pawn.SetFactionDirect( faction );

            // Components must exist before needs, story, skills and work settings are touched
            // further down.
            PawnComponentsUtility.CreateInitialComponents( pawn );
            pawn.relations = new Pawn_RelationsTracker( pawn );
            if ( pawn.guest != null )
                pawn.guest.Init();

            pawn.gender = gender;

            // The age is set before hair colour is chosen, since RandomHairColor reads
            // AgeBiologicalYears.
            SetBirthday( pawn );

            GenerateInitialHediffs( pawn );

            pawn.needs.SetInitialLevels();

            if ( pawn.RaceProps.Humanlike )
            {
                // Skin and crown are fixed before the head lookup, so the random head matches
                // them.
                pawn.story.skinWhiteness = 1.0f;
                pawn.story.crownType = CrownType.Average;
                string randomHead = GraphicDatabaseHeadRecords.GetHeadRandom( pawn.gender, pawn.story.SkinColor, pawn.story.crownType ).GraphicPath;

                // The head path field is not public, so it is written through reflection; if the
                // field is not found, SetValue is called on null and throws.
                FieldInfo fieldHeadpath = typeof(Pawn_StoryTracker).GetField("headGraphicPath", BindingFlags.NonPublic | BindingFlags.Instance);
                fieldHeadpath.SetValue(pawn.story, randomHead);

                if ( OriginP == null )
                {
                    pawn.story.hairColor = PawnHairColors.RandomHairColor( pawn.story.SkinColor, pawn.ageTracker.AgeBiologicalYears );
                    pawn.story.childhood = GetBackstory();
                    pawn.story.adulthood = GetBackstory();
                    pawn.story.hairDef = GetHair();
                    MakeSkillsFromBackstory( pawn );
                }
                else
                {
                    // A copy keeps the origin's hair colour and childhood but receives the cyborg
                    // adulthood backstory.
                    pawn.story.hairColor = OriginP.story.hairColor;
                    pawn.story.childhood = OriginP.story.childhood;
                    pawn.story.adulthood = GetBackstory();
                    pawn.story.hairDef = GetHair();
                    MakeSkillsFromBackstory( pawn, OriginP );
                }

                GiveTraitsTo( pawn );
                // Work settings are initialised only for pawns of the colony faction.
                if ( pawn.workSettings != null && faction.def == FactionDefOf.Colony )
                    pawn.workSettings.EnableAndInitialize();
            }

            // Naming 
            if ( OriginP == null )
                pawn.Name = GetName(pawn.def);
            else
                pawn.Name = OriginP.Name;
            PawnInventoryGenerator.GenerateInventoryFor( pawn );

            // A dead pawn is discarded and a fresh one is built; tries runs from 0 to 10, so up to
            // eleven attempts are made before null is returned.
            if ( !pawn.Dead )
                return pawn;
            if ( tries < 10 )
                return GeneratePawn( kindDef, faction, OriginP, gender, tries + 1 );

            return null;
        }

        static HairDef GetHair()
        {
            // Every cyborg gets the same hair def, looked up by name.
            return DefDatabase<HairDef>.GetNamed( "Shaved" );
        }

        static Backstory GetBackstory()
        {
            // The key is derived from the union of disabled work tags, so each call returns the
            // same backstory for childhood and adulthood alike.
            WorkTags workTags = CyborgBackstoryHelper.GetBasicWorkDisables();
            workTags = workTags | WorkTags.Social;
            workTags = workTags | WorkTags.Artistic;
            workTags = workTags | WorkTags.Cooking;
            workTags = workTags | WorkTags.ManualDumb;
            workTags = workTags | WorkTags.Firefighting;
            workTags = workTags | WorkTags.Violent;
            workTags = workTags | WorkTags.Hunting;
            String backstoryKey = CyborgBackstoryHelper.GetBackstoryUniqueKey( workTags );

            return BackstoryDatabase.GetWithKey( backstoryKey );
        }

        /// <summary>
        /// All parts come from translation keys. A null result from Radar.FindAllPawns leaves the
        /// nickname without a suffix.
        /// </summary>
        static Name GetName(ThingDef pawnDef)
        {
            string nsuffix = "";
            IEnumerable<Pawn> allPawns = Radar.FindAllPawns();
            if(allPawns != null)
            {
                // sameDefCount counts pawns of this def that already exist; with 0 there is no
                // suffix, with 2 the nickname ends in " 3".
                int sameDefCount = allPawns.Where(p => p.def.defName == pawnDef.defName).Count();
                if(sameDefCount > 0)
                   nsuffix = " " + (sameDefCount+1);
            }
            String firstname, nickname, lastname;
            firstname = "CyborgMech_Basename_first".Translate();
            nickname =  "CyborgMech_Basename_nick".Translate() + nsuffix;
            lastname =  "CyborgMech_Basename_last".Translate();
            if(enhancedAI)
                nickname = nickname.ToUpper(); 
            NameTriple result = new NameTriple( firstname,  nickname, lastname);
            return result;
        }

        static void SetBirthday( Pawn pawn )
        {
            // 18 years at 3,600,000 ticks per year gives 64,800,000 biological ticks, and the
            // birth tick is set that far before the current absolute tick.
            int age = 18;

            pawn.ageTracker.AgeBiologicalTicks = (long)(age * 3600000f);
            pawn.ageTracker.BirthAbsTicks = GenTicks.TicksAbs - pawn.ageTracker.AgeBiologicalTicks;
        }

        public static void MakeSkillsFromBackstory( CyborgMech pawn, Pawn OriginP = null )
        {
            foreach ( SkillDef current in DefDatabase<SkillDef>.AllDefs )
            {
                int levelOfSkill = FinalLevelOfSkill( current, OriginP );
                SkillRecord skill = pawn.skills.GetSkill( current );
                // The level is assigned before the disabled check, so disabled skills still get a
                // level but keep their existing xp and passion.
                skill.level = levelOfSkill;
                if ( skill.TotallyDisabled )
                    continue;
                skill.xpSinceLastLevel = 0f;
                switch ( passionLevel )
                {
                case  1:
                        skill.passion = Passion.Minor;
                        break;
                case  2:
                        skill.passion = Passion.Major;
                        break;
                default:
                        skill.passion = Passion.None;
                    break;
                }
            }
        }

        /// <summary>
        /// With startingSkillLevel 6: there is no origin, so the result is 6; if the origin skill
        /// has no xp earned, it is 3; if the origin level is 10, it is 5 + 6 = 11. The result is
        /// not clamped here.
        /// </summary>
        static int FinalLevelOfSkill( SkillDef sDef, Pawn OriginP = null )
        {
            if ( OriginP != null )
                if ( OriginP.skills.GetSkill( sDef ).XpTotalEarned == 0f )
                    return  startingSkillLevel - 3;
                else
                    return (int)(OriginP.skills.GetSkill( sDef ).level * 0.5) + startingSkillLevel;
            else
                return startingSkillLevel;
        }

        private static string CyborgMech_BaseTraitDefName = "CyborgMechTrait";
        private static int    CyborgMech_BaseTraitDegree = 1;

        private static void GiveTraitsTo( Pawn pawn )
        {
            if ( pawn.story == null )
                return;

            // Existing traits are cleared, so the pawn ends with only the cyborg trait, or no
            // traits if that def is missing.
            pawn.story.traits.allTraits.Clear();

            TraitDef trait = DefDatabase<TraitDef>.AllDefsListForReading.Find((tr) => tr.defName == CyborgMech_BaseTraitDefName );
            if ( trait != null && !pawn.story.traits.HasTrait( trait )) {
                Trait newTrait = new Trait(trait);
                newTrait.degree = CyborgMech_BaseTraitDegree;
                pawn.story.traits.GainTrait( newTrait );
            }
        }

        /// <summary>
        /// Each pass clears hediffs and regenerates parts and implants, and the first result that
        /// can move is kept. After a failed pass the health is reset and movement is checked again.
        /// After 81 failures an error is logged and the pawn is left as is.
        /// </summary>
        static void GenerateInitialHediffs( Pawn pawn )
        {
            int tries = 0;
            while ( true )
            {
                pawn.health.hediffSet.Clear();
                PawnTechHediffsGenerator.GeneratePartsAndImplantsFor( pawn );
                if ( pawn.health.capacities.CapableOf( PawnCapacityDefOf.Moving ) )
                    return;
                pawn.health.Reset();
                tries++;
                if ( tries > 80 )
                {
                    Log.Error( "Could not generate old age injuries that allow pawn to move: " + pawn );
                    return;
                }
                if ( pawn.health.capacities.CapableOf( PawnCapacityDefOf.Moving ) )
                    return;
            }
        }

    }
}
