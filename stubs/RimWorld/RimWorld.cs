// Stand-in for the game's RimWorld namespace (Alpha 13), not the real game: the types and members
// this mod calls, written from its callers, with the stand-in game's plain workings. What the game
// does by itself (motes, sounds, weather, incidents of its own) is reported as one line.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using StandIn;

namespace RimWorld
{
    public enum QualityCategory { Awful, Shoddy, Poor, Normal, Good, Superior, Excellent, Masterwork, Legendary }
    public enum ArtGenerationContext { Outsider, Colony }
    public enum IncidentCategory { Misc, ThreatSmall, ThreatBig }
    public enum Passion { None, Minor, Major }
    public enum BodyType { Male, Female }
    public enum BackstorySlot { Childhood, Adulthood }
    public enum ApparelLayer { OnSkin, Middle, Shell, Belt, Overhead }

    public class ApparelProperties
    {
        public List<ApparelLayer> layers = new List<ApparelLayer>();
        public List<string> bodyPartGroups = new List<string>();
        public string wornGraphicPath;
        internal bool ConflictsWith(ApparelProperties o) => layers.Intersect(o.layers).Any() && bodyPartGroups.Intersect(o.bodyPartGroups).Any();
    }

    public class Apparel : ThingWithComps
    {
        public Pawn wearer;
        public virtual IEnumerable<Gizmo> GetWornGizmos() { yield break; }
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            wearer?.apparel.Remove(this);
            base.Destroy(mode);
        }
    }

    public class Building_Casket : Building
    {
        internal ThingContainer innerContainer;
        public Building_Casket() { innerContainer = new ThingContainer(this); }
        public bool HasAnyContents => innerContainer.things.Count > 0;
        public Thing ContainedThing => innerContainer.things.FirstOrDefault();
        public virtual bool TryAcceptThing(Thing t, bool allowSpecialEffects = true)
        {
            if (HasAnyContents) return false;
            if (t is Pawn p) { p.jobs?.EndCurrentJob(JobCondition.InterruptForced); p.carrier = null; }
            innerContainer.TryAdd(t);
            Game.Report($"{t} is put into {this}");
            return true;
        }
        public override void ExposeData() { base.ExposeData(); innerContainer.ExposeData("contents"); }
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            var pos = Position;
            base.Destroy(mode);
            foreach (var t in innerContainer.things.ToList()) { innerContainer.Remove(t); GenPlace.TryPlaceThing(t, pos, ThingPlaceMode.Near, out _); }
        }
    }

    public class Building_TurretGun : Building
    {
        public CompMannable mannableComp;
        internal bool holdFire;
        public override void SpawnSetup() { base.SpawnSetup(); mannableComp = GetComp<CompMannable>(); }
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var g in base.GetGizmos()) yield return g;
            yield return new Command_Action { defaultLabel = holdFire ? "Fire at will" : "Hold fire", defaultDesc = "Toggle holding fire.", action = () => holdFire = !holdFire };
            // This stop command is always disabled here because the stub turret keeps no forced
            // target; the game enables it while the turret has a forced target and clears that
            // target when it is used.
            var stop = new Command_Action { defaultLabel = "Stop forced attack", defaultDesc = "Clear the forced target.", action = () => { } };
            stop.Disable("No forced target.");
            yield return stop;
        }
    }

    public class Building_Bed : Building
    {
        internal readonly List<Pawn> owners = new List<Pawn>();
        public bool Medical;
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var g in base.GetGizmos()) yield return g;
            yield return new Command_Action { defaultLabel = Medical ? "Medical: on" : "Medical: off", defaultDesc = "Toggle medical use.", action = () => Medical = !Medical };
        }
        public override void ExposeData() { base.ExposeData(); Scribe_Values.LookValue(ref Medical, "medical"); }
        public override string GetInspectString() =>
            string.Join(", ", new[] { base.GetInspectString(), owners.Count > 0 ? "owner: " + string.Join(", ", owners) : null, Medical ? "medical" : null }.Where(s => !string.IsNullOrEmpty(s)));
    }

    public class CompQuality : ThingComp
    {
        private QualityCategory quality;
        public QualityCategory Quality => quality;
        internal override void Initialize() => quality = (QualityCategory)Rand.RangeInclusive(0, 8);
        /// <summary>
        /// The source argument is ignored in this stub, which only stores the quality; the game's
        /// SetQuality also passes the source on to the thing's art comp, if it has one, to
        /// initialize its art.
        /// </summary>
        public void SetQuality(QualityCategory q, ArtGenerationContext source = ArtGenerationContext.Outsider) => quality = q;
        internal override void PostExposeData() => Scribe_Values.LookValue(ref quality, "quality", QualityCategory.Normal);
        internal override string CompInspectString() => "quality " + quality;
    }

    /// <summary>Power is switched on and off by the player (the console); the draw is what the building sets.</summary>
    public class CompPowerTrader : ThingComp
    {
        private bool powerOn;
        private float powerOutput;
        public bool PowerOn { get => powerOn; set => powerOn = value; }
        public float PowerOutput { get => powerOutput; set => powerOutput = value; }
        internal override void Initialize() => powerOutput = -props.basePowerConsumption;
        internal override void PostExposeData()
        {
            Scribe_Values.LookValue(ref powerOn, "powerOn");
            Scribe_Values.LookValue(ref powerOutput, "powerOutput");
        }
        internal override string CompInspectString() => $"power {(powerOn ? "on" : "off")}, {powerOutput} W";
    }

    /// <summary>
    /// Manned while a pawn doing its ManTurret job stood at it this tick or the last; the answer
    /// holds for the rest of the tick once asked.
    /// </summary>
    public class CompMannable : ThingComp
    {
        private Pawn manningPawn, answer;
        private int lastManTick = -99, answerTick = -1;
        internal void ManForATick(Pawn p) { manningPawn = p; lastManTick = Game.Ticks; }
        public bool MannedNow => ManningPawn != null;
        public Pawn ManningPawn
        {
            get
            {
                if (answerTick != Game.Ticks)
                {
                    answerTick = Game.Ticks;
                    answer = Game.Ticks - lastManTick <= 1 && manningPawn?.CurJob?.def == JobDefOf.ManTurret ? manningPawn : null;
                }
                return answer;
            }
        }
        internal override string CompInspectString() => MannedNow ? "manned by " + manningPawn : "not manned";
    }

    public class CompGlower : ThingComp
    {
        internal override string CompInspectString() => "glow radius " + props.glowRadius;
    }

    public static class QualityUtility
    {
        public static QualityCategory RandomTraderItemQuality() => (QualityCategory)Rand.RangeInclusive((int)QualityCategory.Poor, (int)QualityCategory.Excellent);
        public static bool TryGetQuality(this Thing t, out QualityCategory qc)
        {
            var c = t.TryGetComp<CompQuality>();
            qc = c?.Quality ?? QualityCategory.Normal;
            return c != null;
        }
    }

    public struct ApparelGraphicRecord
    {
        internal Graphic graphic;
        internal Apparel sourceApparel;
    }

    public static class ApparelGraphicRecordGetter
    {
        public static bool TryGetGraphicApparel(Apparel a, BodyType bt, out ApparelGraphicRecord rec)
        {
            rec = default(ApparelGraphicRecord);
            string path = a.def.apparel?.wornGraphicPath;
            if (string.IsNullOrEmpty(path)) return false;
            // The body type suffix is added for every layer in this stub; the game leaves it off
            // for apparel whose outermost layer is overhead, so hats use the plain path there.
            rec = new ApparelGraphicRecord { graphic = GraphicDatabase.Get(typeof(Graphic_Multi), path + "_" + bt, Color.white, Vector2.one), sourceApparel = a };
            return true;
        }
    }

    public class Pawn_StoryTracker
    {
        private readonly Pawn pawn;
        public float skinWhiteness;
        public CrownType crownType;
        public Color hairColor;
        public Backstory childhood, adulthood;
        public HairDef hairDef;
        public TraitSet traits;
        internal string headGraphicPath;
        internal Pawn_StoryTracker(Pawn pawn) { this.pawn = pawn; traits = new TraitSet(); }
        public BodyType BodyType => pawn.gender == Gender.Female ? BodyType.Female : BodyType.Male;
        public Color SkinColor => Color.Lerp(new Color(0.35f, 0.25f, 0.2f), new Color(1f, 0.9f, 0.8f), skinWhiteness);

        internal void ExposeData()
        {
            string c = childhood?.uniqueSaveKey, a = adulthood?.uniqueSaveKey;
            Scribe_Values.LookValue(ref c, "childhood");
            Scribe_Values.LookValue(ref a, "adulthood");
            Scribe_Values.LookValue(ref skinWhiteness, "skinWhiteness");
            Scribe_Values.LookValue(ref crownType, "crownType");
            Scribe_Values.LookValue(ref hairColor, "hairColor");
            Scribe_Defs.LookDef(ref hairDef, "hairDef");
            Scribe_Values.LookValue(ref headGraphicPath, "headGraphicPath");
            string t = string.Join(";", traits.allTraits.Select(x => x.def.defName + ":" + x.degree));
            Scribe_Values.LookValue(ref t, "traits");
            if (Scribe.mode != LoadSaveMode.LoadingVars) return;
            childhood = c == null ? null : BackstoryDatabase.GetWithKey(c);
            adulthood = a == null ? null : BackstoryDatabase.GetWithKey(a);
            foreach (var s in (t ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                traits.GainTrait(new Trait(TraitDef.Named(s.Split(':')[0])) { degree = int.Parse(s.Split(':')[1]) });
        }
    }

    public class Backstory
    {
        public string uniqueSaveKey;
        public string title;
        public BackstorySlot slot;
        public WorkTags workDisables;
        public override string ToString() => title;
    }

    public static class BackstoryDatabase
    {
        /// <summary>
        /// Only these four backstories exist in this stub, so any other key gives null with an
        /// error; the game fills its backstory database from its data files.
        /// </summary>
        public static Dictionary<string, Backstory> allBackstories = new[]
        {
            new Backstory { uniqueSaveKey = "Farmkid", title = "farm kid", slot = BackstorySlot.Childhood },
            new Backstory { uniqueSaveKey = "Bookworm", title = "bookworm", slot = BackstorySlot.Childhood, workDisables = WorkTags.ManualDumb },
            new Backstory { uniqueSaveKey = "Soldier", title = "soldier", slot = BackstorySlot.Adulthood, workDisables = WorkTags.Artistic },
            new Backstory { uniqueSaveKey = "Doctor", title = "doctor", slot = BackstorySlot.Adulthood, workDisables = WorkTags.Violent },
        }.ToDictionary(b => b.uniqueSaveKey);

        public static Backstory GetWithKey(string key)
        {
            if (allBackstories.TryGetValue(key, out var b)) return b;
            Log.Error("Backstory not found matching identifier " + key);
            return null;
        }
    }

    public class HairDef : Def { public string texPath; }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef d) => allTraits.Any(t => t.def == d);
        public void GainTrait(Trait t) { if (!HasTrait(t.def)) allTraits.Add(t); }
    }

    public class Trait
    {
        public TraitDef def;
        public int degree;
        public Trait(TraitDef def) { this.def = def; }
        public override string ToString() => def.label ?? def.defName;
    }

    public class TraitDef : Def { public static TraitDef Named(string defName) => DefDatabase<TraitDef>.GetNamed(defName); }
    public class ThoughtDef : Def
    {
        public float baseMoodEffect;
        public static ThoughtDef Named(string defName) => DefDatabase<ThoughtDef>.GetNamed(defName);
    }
    public class SkillDef : Def { public WorkTags disablingWorkTags; }

    public class SkillRecord
    {
        internal Pawn pawn;
        internal SkillDef def;
        public int level;
        public float xpSinceLastLevel;
        public Passion passion;
        public bool TotallyDisabled => pawn.story != null
            && (((pawn.story.childhood?.workDisables ?? WorkTags.None) | (pawn.story.adulthood?.workDisables ?? WorkTags.None)) & def.disablingWorkTags) != 0;
        /// <summary>The xp of the levels reached (1000 for the first, 1000 more for each next) plus the xp since.</summary>
        public float XpTotalEarned => Enumerable.Range(1, Math.Max(level, 0)).Sum(l => 1000f * l) + xpSinceLastLevel;
        public override string ToString() => $"{def.defName} {level}" + (passion != Passion.None ? " " + passion : "") + (TotallyDisabled ? " (disabled)" : "");
    }

    public class Pawn_SkillTracker
    {
        private readonly Pawn pawn;
        internal readonly List<SkillRecord> skills;
        internal Pawn_SkillTracker(Pawn pawn)
        {
            this.pawn = pawn;
            skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { pawn = pawn, def = d }).ToList();
        }
        public SkillRecord GetSkill(SkillDef d) => skills.First(s => s.def == d);
        internal void ExposeData()
        {
            foreach (var s in skills)
            {
                Scribe_Values.LookValue(ref s.level, s.def.defName);
                Scribe_Values.LookValue(ref s.xpSinceLastLevel, s.def.defName + "Xp");
                Scribe_Values.LookValue(ref s.passion, s.def.defName + "Passion");
            }
        }
    }

    public class Pawn_RelationsTracker { public Pawn_RelationsTracker(Pawn pawn) { } }
    public class Pawn_GuestTracker { public void Init() { } }

    public class Pawn_WorkSettings
    {
        internal bool enabled;
        public void EnableAndInitialize() => enabled = true;
    }

    public class Pawn_Ownership
    {
        private readonly Pawn pawn;
        internal Pawn_Ownership(Pawn pawn) { this.pawn = pawn; }
        public Building_Bed OwnedBed { get; private set; }
        internal void Claim(Building_Bed bed)
        {
            OwnedBed?.owners.Remove(pawn);
            OwnedBed = bed;
            if (!bed.owners.Contains(pawn)) bed.owners.Add(pawn);
        }
    }

    public class Pawn_DraftController
    {
        private readonly Pawn pawn;
        internal bool drafted;
        internal Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }
        /// <summary>Drafting or undrafting ends the pawn's current job.</summary>
        public bool Drafted
        {
            get => drafted;
            set { if (value == drafted) return; drafted = value; pawn.jobs.EndCurrentJob(JobCondition.InterruptForced); }
        }
        public void TakeOrderedJob(Job job) => pawn.jobs.StartJob(job, JobCondition.InterruptForced);
    }

    public class Pawn_ApparelTracker
    {
        private readonly Pawn pawn;
        private readonly List<Apparel> worn = new List<Apparel>();
        internal Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }
        public List<Apparel> WornApparel => worn;

        public bool CanWearWithoutDroppingAnything(ThingDef apDef) => !worn.Any(a => a.def.apparel.ConflictsWith(apDef.apparel));

        public void Wear(Apparel a, bool dropReplacedApparel = true)
        {
            if (a.Spawned) Game.DeSpawn(a);
            foreach (var old in worn.Where(o => o.def.apparel.ConflictsWith(a.def.apparel)).ToList())
            {
                Remove(old);
                if (dropReplacedApparel) GenPlace.TryPlaceThing(old, pawn.Position, ThingPlaceMode.Near, out _); else old.Destroy();
            }
            a.wearer = pawn;
            worn.Add(a);
            pawn.Drawer.renderer.graphics.ResolveApparelGraphics();
        }

        internal void Remove(Apparel a)
        {
            worn.Remove(a);
            a.wearer = null;
            pawn.Drawer.renderer.graphics.ResolveApparelGraphics();
        }

        public void DropAll(IntVec3 pos, bool forbid = true)
        {
            foreach (var a in worn.ToList())
            {
                Remove(a);
                GenPlace.TryPlaceThing(a, pos, ThingPlaceMode.Near, out _);
                a.forbidden = forbid;
                Game.Report($"{pawn} drops {a}");
            }
        }

        public void DestroyAll(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (var a in worn.ToList()) { Remove(a); a.Destroy(mode); }
        }

        internal void Tick() { foreach (var a in worn.ToList()) if (a.wearer == pawn) a.Tick(); }

        internal void ExposeData() => Scribe_Things.LookList(worn.Cast<Thing>().ToList(), "apparel", t => { ((Apparel)t).wearer = pawn; worn.Add((Apparel)t); });
    }

    public class Pawn_NeedsTracker
    {
        private readonly Pawn pawn;
        public Need_Mood mood;
        public Need_Rest rest = new Need_Rest();
        public Need_Food food = new Need_Food();
        public Need_Joy joy;
        public Need_Comfort comfort;
        internal Pawn_NeedsTracker(Pawn pawn)
        {
            this.pawn = pawn;
            if (pawn.RaceProps.Humanlike) { mood = new Need_Mood(); joy = new Need_Joy(); comfort = new Need_Comfort(); }
        }
        private IEnumerable<Need> All => new Need[] { mood, rest, food, joy, comfort }.Where(n => n != null);
        public void SetInitialLevels() { foreach (var n in All) n.CurLevel = n is Need_Rest || n is Need_Food ? 1f : 0.5f; }

        /// <summary>Every 150 ticks: rest falls awake and rises in bed, food, joy and comfort fall.</summary>
        internal void NeedsTick()
        {
            if (Game.Ticks % 150 != 0) return;
            rest.CurLevel += pawn.InBed() ? 0.003f : -0.0015f;
            food.CurLevel -= 0.002f;
            if (joy != null) joy.CurLevel -= 0.002f;
            if (comfort != null) comfort.CurLevel -= 0.001f;
            if (mood != null) mood.CurLevel = 0.5f + mood.thoughts.thoughts.Sum(t => t.baseMoodEffect) / 100f;
        }

        internal void ExposeData()
        {
            foreach (var n in All)
            {
                float l = n.CurLevel;
                Scribe_Values.LookValue(ref l, n.GetType().Name);
                n.CurLevel = l;
            }
            if (mood == null) return;
            string t = string.Join(";", mood.thoughts.thoughts.Select(x => x.defName));
            Scribe_Values.LookValue(ref t, "thoughts");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                foreach (var s in (t ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) mood.thoughts.TryGainThought(ThoughtDef.Named(s));
        }
    }

    public abstract class Need
    {
        private float curLevel;
        public float CurLevel { get => curLevel; set => curLevel = Math.Clamp(value, 0f, 1f); }
    }
    public class Need_Mood : Need { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class Need_Rest : Need { }
    public class Need_Food : Need { }
    public class Need_Joy : Need { }
    public class Need_Comfort : Need { }

    public class ThoughtHandler
    {
        internal readonly List<ThoughtDef> thoughts = new List<ThoughtDef>();
        public void RemoveThoughtsOfDef(ThoughtDef d) => thoughts.RemoveAll(t => t == d);
        public void TryGainThought(ThoughtDef d) { if (d != null && !thoughts.Contains(d)) thoughts.Add(d); }
    }

    public class Faction
    {
        public FactionDef def;
        public override string ToString() => def.defName;
    }

    public class FactionDef : Def { public bool hostile; }
    public class StorytellerDef : Def { }

    public static class FactionUtility
    {
        public static Faction DefaultFactionFrom(FactionDef fd)
        {
            if (fd == null) return null;
            if (!Game.Factions.TryGetValue(fd, out var f)) Game.Factions[fd] = f = new Faction { def = fd };
            return f;
        }
    }

    public static class PawnComponentsUtility
    {
        public static void CreateInitialComponents(Pawn p)
        {
            p.ageTracker = p.ageTracker ?? new Pawn_AgeTracker();
            p.health = p.health ?? new Pawn_HealthTracker(p);
            p.mindState = p.mindState ?? new Pawn_MindState(p);
            p.jobs = p.jobs ?? new Pawn_JobTracker(p);
            p.pather = p.pather ?? new Pawn_PathFollower(p);
            p.needs = p.needs ?? new Pawn_NeedsTracker(p);
            p.apparel = p.apparel ?? new Pawn_ApparelTracker(p);
            p.equipment = p.equipment ?? new Pawn_EquipmentTracker(p);
            p.inventory = p.inventory ?? new Pawn_InventoryTracker(p);
            p.drafter = p.drafter ?? new Pawn_DraftController(p);
            p.ownership = p.ownership ?? new Pawn_Ownership(p);
            if (!p.RaceProps.Humanlike) return;
            p.story = p.story ?? new Pawn_StoryTracker(p);
            p.skills = p.skills ?? new Pawn_SkillTracker(p);
            p.workSettings = p.workSettings ?? new Pawn_WorkSettings();
            p.guest = p.guest ?? new Pawn_GuestTracker();
        }
    }

    public static class PawnHairColors
    {
        private static readonly Color[] Colors = { new Color(0.2f, 0.15f, 0.1f), new Color(0.5f, 0.35f, 0.2f), new Color(0.8f, 0.7f, 0.4f), new Color(0.6f, 0.2f, 0.1f) };
        public static Color RandomHairColor(Color skinColor, int ageYears) => ageYears > 50 && Rand.Value < 0.5f ? new Color(0.7f, 0.7f, 0.7f) : Colors.RandomElement();
    }

    /// <summary>The stand-in's kinds carry no inventory or tech hediffs, so these give none.</summary>
    public static class PawnInventoryGenerator { public static void GenerateInventoryFor(Pawn p) { } }
    public static class PawnTechHediffsGenerator { public static void GeneratePartsAndImplantsFor(Pawn p) { } }

    public class IncidentDef : Def
    {
        public Type workerClass = typeof(IncidentWorker);
        public MapConditionDef mapCondition;
        private IncidentWorker worker;
        public static IncidentDef Named(string defName) => DefDatabase<IncidentDef>.GetNamed(defName);
        public IncidentWorker Worker
        {
            get
            {
                if (worker == null) { worker = (IncidentWorker)Activator.CreateInstance(workerClass); worker.def = this; }
                return worker;
            }
        }
    }

    /// <summary>The game's own incidents: reported, and nothing else.</summary>
    public class IncidentWorker
    {
        public IncidentDef def;
        internal bool StorytellerCanUseNow() => StorytellerCanUseNowSub();
        protected virtual bool StorytellerCanUseNowSub() => true;
        public virtual bool TryExecute(IncidentParms parms) { Game.Report("incident: " + def.defName); return true; }
    }

    public class IncidentWorker_MakeMapCondition : IncidentWorker
    {
        public override bool TryExecute(IncidentParms parms)
        {
            // The condition lasts a fixed 60000 ticks from now in this stub; the game picks its
            // duration at random from the condition def's range.
            Find.MapConditionManager.active[def.mapCondition] = Game.Ticks + 60000;
            return base.TryExecute(parms);
        }
    }

    public class IncidentParms { public float points; }

    public static class IncidentMakerUtility
    {
        /// <summary>Threat points grow with the colony's people and buildings.</summary>
        public static IncidentParms DefaultParmsNow(StorytellerDef def, IncidentCategory cat) => new IncidentParms
        {
            points = 35f + 100f * Find.MapPawns.AllPawnsSpawned.Count(p => p.Faction?.def == FactionDefOf.Colony) + 10f * Find.ListerBuildings.allBuildingsColonist.Count
        };
    }

    public class Storyteller { public StorytellerDef def => DefDatabase<StorytellerDef>.AllDefs.FirstOrDefault(); }

    public class MapConditionManager
    {
        internal readonly Dictionary<MapConditionDef, int> active = new Dictionary<MapConditionDef, int>();
        public bool ConditionIsActive(MapConditionDef d) => d != null && active.TryGetValue(d, out int end) && Game.Ticks < end;
    }

    public class WeatherManager { public WeatherEventHandler eventHandler = new WeatherEventHandler(); }

    public class WeatherEvent_LightningStrike : WeatherEvent
    {
        private readonly IntVec3 loc;
        public WeatherEvent_LightningStrike(IntVec3 forcedStrikeLoc) { loc = forcedStrikeLoc; }
        internal override void Fire() => Game.Report("lightning at " + loc);
    }

    public static class MoteThrower
    {
        public static void ThrowText(Vector3 loc, string text, int timeBeforeStartFadeout = -1) => Game.Report($"mote ThrowText at {loc}: {text}");
        public static void ThrowText(Vector3 loc, string text, Color color, int timeBeforeStartFadeout = -1) => ThrowText(loc, text);
        public static void ThrowSmoke(Vector3 loc, float size) => Game.Count("mote ThrowSmoke");
        public static void ThrowMicroSparks(Vector3 loc) => Game.Count("mote ThrowMicroSparks");
        public static void ThrowDustPuff(Vector3 loc, float scale) => Game.Count("mote ThrowDustPuff");
        public static void ThrowDustPuff(IntVec3 cell, float scale) => Game.Count("mote ThrowDustPuff");
        public static void ThrowFireGlow(IntVec3 c, float size) => Game.Count("mote ThrowFireGlow");
        public static void ThrowLightningGlow(Vector3 loc, float size) => Game.Count("mote ThrowLightningGlow");
        public static void ThrowStatic(Vector3 loc, ThingDef moteDef, float scale = 1f) => Game.Count("mote " + moteDef?.defName);
    }

    public class Fire : Thing { }
    public class Projectile_DoomsdayRocket : Projectile { }

    /// <summary>Gives lovin with the partner in the pawn's bed, if there is one.</summary>
    public class JobGiver_DoLovin : ThinkNode
    {
        public override ThinkResult TryIssueJobPackage(Pawn pawn)
        {
            var partner = pawn.GetPartnerInMyBed();
            return new ThinkResult(partner == null ? null : new Job(DefDatabase<JobDef>.GetNamed("Lovin"), partner));
        }
    }

    /// <summary>Gives eating the nearest food the pawn may use, if there is any.</summary>
    public class JobGiver_GetFood : ThinkNode
    {
        public override ThinkResult TryIssueJobPackage(Pawn pawn)
        {
            var food = GenClosest.ClosestThing_Global(pawn.Position, Game.Things.Where(t => t.def.nutrition > 0f), 9999f,
                t => !t.IsForbidden(pawn) && Game.CanReserve(pawn, t));
            return new ThinkResult(food == null ? null : new Job(JobDefOf.Ingest, food));
        }
    }

    public class LordJob_AssaultColony : LordJob
    {
        /// <summary>
        /// All the arguments are ignored in this stub, and the graph holds only one assault toil;
        /// the game uses them to build further states for kidnapping, fleeing and sapping.
        /// </summary>
        public LordJob_AssaultColony(Faction f, bool canKidnap = true, bool canTimeoutOrFlee = true, bool sappers = false) { }
        public override StateGraph CreateGraph() => new StateGraph { StartingToil = new LordToil_AssaultColony() };
    }

    /// <summary>Sends the lord's idle pawns toward the nearest colonist.</summary>
    public class LordToil_AssaultColony : LordToil
    {
        internal override void IdleTick(Pawn p)
        {
            var target = GenClosest.ClosestThing_Global(p.Position, Find.MapPawns.AllPawnsSpawned.Where(o => o.Faction?.def == FactionDefOf.Colony));
            if (target != null && !target.Position.InHorDistOf(p.Position, 3f)) p.jobs.StartJob(new Job(JobDefOf.Goto, target.Position));
        }
    }

    public static class FilthMaker
    {
        public static void MakeFilth(IntVec3 c, ThingDef filthDef, int count = 1)
        {
            var t = ThingMaker.MakeThing(filthDef);
            t.stackCount = count;
            if (c.InBounds) GenSpawn.Spawn(t, c);
        }
    }

    public static class DropPodUtility
    {
        /// <summary>
        /// Things are placed near the centre at once in this stub, with no pod, no opening delay
        /// and no roof punching; the game sends incoming drop pods that land and open after
        /// openDelay ticks.
        /// </summary>
        public static void DropThingsNear(IntVec3 center, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = true, bool leaveSlag = false, bool canRoofPunch = true)
        {
            foreach (var t in things)
            {
                GenPlace.TryPlaceThing(t, center, ThingPlaceMode.Near, out _);
                Game.Report($"drop pod at {t.Position}: {t} {t.TryGetComp<CompQuality>()?.CompInspectString()}");
            }
        }
    }

    public static class RCellFinder
    {
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result)
        {
            for (int i = 0; i < 100; i++)
            {
                int a = Rand.Range(0, Game.Size), e = Rand.Range(0, 2) * (Game.Size - 1);
                result = Rand.Value < 0.5f ? new IntVec3(a, 0, e) : new IntVec3(e, 0, a);
                if (!result.Impassable()) return true;
            }
            result = IntVec3.Invalid;
            return false;
        }

        /// <summary>A passable cell near the map's centre (within 40, then farther), at least the distance from every colony pawn and building.</summary>
        public static bool TryFindRandomCellOutsideColonyNearTheCenterOfTheMap(IntVec3 pos, float minDistToColony, out IntVec3 result)
        {
            var colony = Game.Things.Where(t => t.Faction?.def == FactionDefOf.Colony).Select(t => t.Position).ToList();
            var center = new IntVec3(Game.Size / 2, 0, Game.Size / 2);
            for (int i = 0; i < 200; i++)
            {
                result = CellFinder.RandomClosewalkCellNear(center, 40 + i / 2);
                var c = result;
                if (!c.Impassable() && colony.All(p => !p.InHorDistOf(c, minDistToColony))) return true;
            }
            result = IntVec3.Invalid;
            return false;
        }
    }

    public static class GenDate { public static int YearsPassed => GenTicks.TicksAbs / Pawn_AgeTracker.TicksPerYear; }

    public static class ForbidUtility
    {
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
        public static bool IsForbidden(this Thing t, Pawn p) => t.forbidden && p.Faction?.def == FactionDefOf.Colony;
    }

    public static class FireUtility
    {
        public static bool IsBurning(this Thing t) => Game.ThingsAt(t.Position).Any(f => f is Fire);
    }

    public static class RestUtility
    {
        public static bool InBed(this Pawn p) => p.CurJob?.def == JobDefOf.LayDown && Game.ThingsAt(p.Position).Any(t => t is Building_Bed) && !p.pather.Moving;
    }

    public static class LovePartnerRelationUtility
    {
        public static Pawn GetPartnerInMyBed(this Pawn p) =>
            p.InBed() ? Find.MapPawns.AllPawnsSpawned.FirstOrDefault(o => o != p && o.Position == p.Position && o.InBed()) : null;
    }

    public static class ThingDefOf { public static ThingDef Gold, Silver, Plasteel, Steel, FilthBlood, Fire; }
    public static class JobDefOf { public static JobDef Arrest, Kidnap, ManTurret, Ingest, LayDown, Goto; }
    public static class DamageDefOf { public static DamageDef Cut, Blunt, Flame, Bomb, HealInjury, RestoreBodyPart; }
    public static class SoundDefOf { public static SoundDef Click, BulletImpactMetal; }
    public static class KeyBindingDefOf { public static KeyBindingDef Misc3, Misc4; }
    public static class HediffDefOf { public static HediffDef Anesthetic; }
    public static class PawnCapacityDefOf { public static PawnCapacityDef Moving, Consciousness; }
    public static class FactionDefOf { public static FactionDef Colony; }
    public static class MapConditionDefOf { public static MapConditionDef ToxicFallout; }
}

namespace Verse
{
    public abstract class WeatherEvent { internal abstract void Fire(); }
    public class WeatherEventHandler { public void AddEvent(WeatherEvent e) => e.Fire(); }

    public abstract class Gizmo
    {
        internal bool disabled;
        internal string disabledReason;
        public void Disable(string reason = null) { disabled = true; disabledReason = reason; }
    }

    public abstract class Command : Gizmo
    {
        public Texture2D icon;
        public string defaultLabel, defaultDesc;
        public KeyBindingDef hotKey;
        public SoundDef activateSound;
        public int groupKey;
        internal virtual void Run() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        internal override void Run() { if (activateSound != null) Game.Count("sound " + activateSound.defName); action?.Invoke(); }
    }

    public class Command_Target : Command
    {
        internal override void Run() => Game.Report("needs a target");
    }

    public class FloatMenuOption
    {
        internal string label;
        internal Action action;
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Medium, Action mouseoverGuiAction = null, Thing revalidateClickTarget = null)
        {
            this.label = label; this.action = action;
        }
    }

    /// <summary>Flies one cell a tick along its facing and hits the first pawn or impassable thing in its way.</summary>
    public class Projectile : ThingWithComps
    {
        public Vector3 ExactPosition => DrawPos + new Vector3(0f, 1f, 0f);
        public Quaternion ExactRotation => Quaternion.LookRotation(Rotation.FacingCell.ToVector3());
        public override void Tick()
        {
            base.Tick();
            var next = Position + Rotation.FacingCell;
            if (!next.InBounds) { Destroy(); return; }
            Position = next;
            var hit = Game.ThingsAt(next).FirstOrDefault(t => t is Pawn p && !p.Dead || t.def.passability == Passability.Impassable);
            if (hit != null) Impact(hit);
        }
        internal virtual void Impact(Thing hit)
        {
            Destroy();
            hit.TakeDamage(new DamageInfo(def.projectile.damageDef, def.projectile.damageAmountBase, this));
        }
    }

    public class Projectile_Explosive : Projectile
    {
        /// <summary>
        /// In this stub the hit thing first takes the projectile's own damage, and then an
        /// explosion of fixed radius 1.9 follows; the game's explosive projectile does not deal
        /// that direct hit and explodes with the radius set in its def.
        /// </summary>
        internal override void Impact(Thing hit)
        {
            base.Impact(hit);
            GenExplosion.DoExplosion(Position, 1.9f, def.projectile.damageDef, this);
        }
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        internal TargetInfo maker;
        public static SoundInfo InWorld(TargetInfo maker, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { maker = maker };
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef def, SoundInfo info) => Game.Count("sound " + def?.defName);
    }
}
