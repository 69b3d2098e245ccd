// Stand-in for the game's pawns and their trackers (RimWorld Alpha 13), not the real game: the
// members this mod calls, written from its callers, with the stand-in game's plain workings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse.AI;
using Verse.AI.Group;
using StandIn;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Pawn_AgeTracker ageTracker;
        public Pawn_HealthTracker health;
        public Pawn_StoryTracker story;
        public Pawn_JobTracker jobs;
        public Pawn_MindState mindState;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_PathFollower pather;
        public Pawn_DraftController drafter;
        public Pawn_RelationsTracker relations;
        public Pawn_GuestTracker guest;
        public Pawn_NeedsTracker needs;
        public Pawn_WorkSettings workSettings;
        public Pawn_SkillTracker skills;
        public Pawn_InventoryTracker inventory;
        public Pawn_Ownership ownership;
        internal Pawn_DrawTracker drawer;
        internal Thing carriedThing;
        internal Pawn carrier;

        public Name Name { get; set; }
        public RaceProperties RaceProps => def.race;
        public bool Dead => health != null && health.dead;
        public bool Downed => health != null && health.Downed;
        public bool Drafted => drafter != null && drafter.Drafted;
        public bool InContainer => holder != null || carrier != null;
        public Job CurJob => jobs?.curJob;
        public Pawn_DrawTracker Drawer => drawer ?? (drawer = new Pawn_DrawTracker(this));
        internal override string Label => Name?.ToStringShort ?? base.Label;
        public override float MarketValue => def.marketValue;

        internal void DropCarried(bool place)
        {
            var t = carriedThing;
            if (t == null) return;
            carriedThing = null;
            if (t is Pawn p) p.carrier = null;
            if (place && !t.Destroyed) GenPlace.TryPlaceThing(t, Position, ThingPlaceMode.Near, out _);
        }

        public override void DrawAt(Vector3 drawLoc) => Game.Count("draw " + string.Join(", ", Drawer.renderer.graphics.All), " at " + drawLoc);

        public override void SpawnSetup()
        {
            base.SpawnSetup();
            Drawer.renderer.graphics.ResolveAllGraphics();
            jobs?.WaitIfIdle();
        }

        public override void Tick()
        {
            base.Tick();
            if (Dead) { apparel?.Tick(); return; }
            if (carriedThing != null) carriedThing.position = Position;
            ageTracker.AgeBiologicalTicks++;
            if (!Downed) pather.PatherTick();
            jobs.JobTrackerTick();
            needs.NeedsTick();
            apparel.Tick();
            equipment.Primary?.Tick();
            health.HealthTick();
            mindState.MindStateTick();
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var g in base.GetGizmos()) yield return g;
            if (Faction != null && Faction.def == FactionDefOf.Colony && drafter != null)
                yield return new Command_Action
                {
                    defaultLabel = Drafted ? "Undraft" : "Draft",
                    defaultDesc = "Toggle drafted.",
                    action = () => drafter.Drafted = !drafter.Drafted
                };
            if (apparel != null)
                foreach (var a in apparel.WornApparel.ToList())
                    foreach (var g in a.GetWornGizmos()) yield return g;
        }

        public override void PreApplyDamage(DamageInfo dinfo, out bool absorbed)
        {
            base.PreApplyDamage(dinfo, out absorbed);
            if (!absorbed) health.PreApplyDamage(dinfo, out absorbed);
        }

        internal override void ApplyDamage(DamageInfo dinfo) => health.ApplyDamage(dinfo);

        /// <summary>Killing a pawn leaves it dead where it lies, as its corpse.</summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // Unlike the game, which despawns a killed pawn and spawns a Corpse thing that holds
            // it, this stub keeps the pawn spawned and only marks its health as dead.
            if (mode == DestroyMode.Kill && !Dead && !Destroyed && health != null) { health.Kill(); return; }
            jobs?.EndCurrentJob(JobCondition.InterruptForced);
            base.Destroy(mode);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars && ageTracker == null) PawnComponentsUtility.CreateInitialComponents(this);
            Scribe_Defs.LookDef(ref kindDef, "kindDef");
            Scribe_Values.LookValue(ref gender, "gender");
            // Name, age, hediffs and drafted state are written here as flat values on the pawn
            // node, while the game saves the name and each tracker in nodes of their own, so these
            // saves do not follow the game's layout.
            if (Name is NameTriple || Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Name as NameTriple ?? new NameTriple(null, null, null);
                Scribe_Values.LookValue(ref n.first, "nameFirst");
                Scribe_Values.LookValue(ref n.nick, "nameNick");
                Scribe_Values.LookValue(ref n.last, "nameLast");
                if (n.nick != null) Name = n;
            }
            long age = ageTracker.AgeBiologicalTicks, birth = ageTracker.BirthAbsTicks;
            Scribe_Values.LookValue(ref age, "ageBiologicalTicks");
            Scribe_Values.LookValue(ref birth, "birthAbsTicks");
            ageTracker.AgeBiologicalTicks = age; ageTracker.BirthAbsTicks = birth;
            story?.ExposeData();
            health.ExposeData();
            needs.ExposeData();
            skills?.ExposeData();
            apparel.ExposeData();
            equipment.ExposeData();
            inventory.container.ExposeData("inventory");
            bool drafted = Drafted;
            Scribe_Values.LookValue(ref drafted, "drafted");
            drafter.drafted = drafted;
            Scribe_Values.LookValue(ref mindState.exitMapAfterTick, "exitMapAfterTick", -99999);
            Scribe_Values.LookValue(ref mindState.forcedGotoPosition, "forcedGotoPosition", IntVec3.Invalid);
            Thing bed = ownership.OwnedBed;
            Scribe_References.LookReference(ref bed, "ownedBed");
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && bed is Building_Bed b) ownership.Claim(b);
        }
    }

    public class Pawn_AgeTracker
    {
        internal const int TicksPerYear = 3600000;
        public long AgeBiologicalTicks { get; set; }
        public long BirthAbsTicks { get; set; }
        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / TicksPerYear);
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        private ThingWithComps primary;
        internal Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => primary;
        public void DestroyAllEquipment(DestroyMode mode = DestroyMode.Vanish)
        {
            var p = primary;
            primary = null;
            p?.Destroy(mode);
        }
        public void AddEquipment(ThingWithComps eq)
        {
            if (eq.Spawned) Game.DeSpawn(eq);
            if (primary != null) { var old = primary; primary = null; GenPlace.TryPlaceThing(old, pawn.Position, ThingPlaceMode.Near, out _); }
            primary = eq;
        }
        internal void ExposeData()
        {
            Scribe_Things.LookList(primary == null ? new List<Thing>() : new List<Thing> { primary }, "equipment", t => primary = (ThingWithComps)t);
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingContainer container;
        internal Pawn_InventoryTracker(Pawn pawn) { container = new ThingContainer(pawn); }
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer;
        internal Pawn_DrawTracker(Pawn pawn) { renderer = new PawnRenderer { graphics = new PawnGraphicSet(pawn) }; }
    }

    public class PawnRenderer { public PawnGraphicSet graphics; }

    public class PawnGraphicSet
    {
        private readonly Pawn pawn;
        public List<ApparelGraphicRecord> apparelGraphics = new List<ApparelGraphicRecord>();
        public Graphic hairGraphic, headGraphic, nakedGraphic;
        internal PawnGraphicSet(Pawn pawn) { this.pawn = pawn; }

        internal void ResolveAllGraphics()
        {
            nakedGraphic = pawn.kindDef?.lifeStages.FirstOrDefault()?.bodyGraphicData?.Graphic ?? pawn.def.graphicData?.Graphic;
            if (pawn.story != null)
            {
                headGraphic = GraphicDatabase.Get(typeof(Graphic_Multi), pawn.story.headGraphicPath, pawn.story.SkinColor, Vector2.one);
                if (pawn.story.hairDef != null)
                    hairGraphic = GraphicDatabase.Get(typeof(Graphic_Multi), pawn.story.hairDef.texPath, pawn.story.hairColor, Vector2.one);
            }
            ResolveApparelGraphics();
        }

        internal void ResolveApparelGraphics()
        {
            apparelGraphics.Clear();
            if (pawn.apparel == null || pawn.story == null) return;
            foreach (var a in pawn.apparel.WornApparel)
                if (ApparelGraphicRecordGetter.TryGetGraphicApparel(a, pawn.story.BodyType, out var rec)) apparelGraphics.Add(rec);
        }

        internal IEnumerable<Graphic> All =>
            new[] { nakedGraphic, headGraphic, hairGraphic }.Concat(apparelGraphics.Select(r => r.graphic)).Where(g => g != null);
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Names here come from these fixed lists, one first name and nickname drawn independently
        /// and one last name, where the game draws names from its name database.
        /// </summary>
        private static readonly string[] FirstNames = { "Ann", "Bo", "Cara", "Dov", "Eli", "Fay", "Gus", "Hana", "Ivo", "Jun" };
        private static readonly string[] LastNames = { "Archer", "Brook", "Cole", "Dale", "Ekker", "Frost", "Grant", "Hale" };

        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction)
        {
            var p = (Pawn)ThingMaker.MakeThing(kind.race);
            p.kindDef = kind;
            p.SetFactionDirect(faction);
            PawnComponentsUtility.CreateInitialComponents(p);
            p.gender = Rand.Value < 0.5f ? Gender.Male : Gender.Female;
            int years = p.RaceProps.Humanlike ? Rand.RangeInclusive(18, 60) : Rand.RangeInclusive(1, 10);
            p.ageTracker.AgeBiologicalTicks = (long)years * Pawn_AgeTracker.TicksPerYear + Rand.Range(0, Pawn_AgeTracker.TicksPerYear);
            p.ageTracker.BirthAbsTicks = GenTicks.TicksAbs - p.ageTracker.AgeBiologicalTicks;
            if (p.story != null)
            {
                p.story.childhood = BackstoryDatabase.allBackstories.Values.Where(b => b.slot == BackstorySlot.Childhood).RandomElement();
                p.story.adulthood = BackstoryDatabase.allBackstories.Values.Where(b => b.slot == BackstorySlot.Adulthood).RandomElement();
                p.story.skinWhiteness = Rand.Value;
                p.story.crownType = Rand.Value < 0.5f ? CrownType.Average : CrownType.Narrow;
                p.story.headGraphicPath = GraphicDatabaseHeadRecords.GetHeadRandom(p.gender, p.story.SkinColor, p.story.crownType).GraphicPath;
                p.story.hairDef = DefDatabase<HairDef>.AllDefs.RandomElement();
                p.story.hairColor = PawnHairColors.RandomHairColor(p.story.SkinColor, years);
                foreach (var s in DefDatabase<SkillDef>.AllDefs)
                {
                    var r = p.skills.GetSkill(s);
                    if (r.TotallyDisabled) continue;
                    r.level = Rand.RangeInclusive(0, 10);
                    r.xpSinceLastLevel = r.level == 0 ? 0f : Rand.Range(0f, 500f);
                }
                p.Name = new NameTriple(FirstNames.RandomElement(), FirstNames.RandomElement(), LastNames.RandomElement());
                p.needs.mood.thoughts.TryGainThought(ThoughtDef.Named("Naked"));
            }
            p.needs.SetInitialLevels();
            return p;
        }
    }

    public static class HealthUtility
    {
        public static void GiveInjuriesToKill(Pawn p)
        {
            var torso = p.health.parts.First(b => b.vital);
            for (int i = 0; i < 100 && !p.Dead; i++)
                p.health.AddInjury(DefDatabase<HediffDef>.GetNamed("Cut"), torso, 10f);
            p.health.CheckState();
        }

        public static void GiveInjuriesToForceDowned(Pawn p)
        {
            for (int i = 0; i < 200 && !p.Downed && !p.Dead; i++)
            {
                var part = p.health.parts.Where(b => !b.vital && !p.health.hediffSet.PartIsMissing(b)).RandomElement();
                if (part == null) break;
                p.health.AddInjury(DefDatabase<HediffDef>.GetNamed("Cut"), part, 3f);
            }
            p.health.CheckState();
        }
    }

    public class Hediff
    {
        public HediffDef def;
        internal Pawn pawn;
        internal BodyPartRecord part;
        internal float severity = 1f;
        internal List<HediffComp> comps = new List<HediffComp>();
        public BodyPartRecord Part => part;
        public virtual void DirectHeal(float amount) { severity -= amount; }
        public override string ToString() => def.label ?? def.defName;
    }

    public class Hediff_Injury : Hediff
    {
        internal bool Tended => this.TryGetComp<HediffComp_Tendable>().tended;
        public override void DirectHeal(float amount)
        {
            if (amount <= 0f) return;
            severity -= amount;
            if (severity <= 0f) { pawn.health.hediffSet.hediffs.Remove(this); pawn.health.Notify_HediffChanged(this); }
        }
        public override string ToString() => $"{base.ToString()} {severity:0.#} on {part}" + (Tended ? " (tended)" : "");
    }

    public class Hediff_MissingPart : Hediff
    {
        public override string ToString() => $"missing {part}";
    }

    public class HediffComp { internal Hediff parent; }

    public class HediffComp_Tendable : HediffComp
    {
        internal bool tended;
        internal float quality;
        public void CompTended(float quality, int batchPosition = 0) { tended = true; this.quality = quality; }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public void Clear() => hediffs.Clear();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public IEnumerable<Hediff_Injury> GetInjuriesTendable() => hediffs.OfType<Hediff_Injury>().Where(h => !h.Tended);
        /// <summary>Diseases and drugs: every hediff that is neither an injury nor a missing part. Lazy, like the game's.</summary>
        public IEnumerable<Hediff> GetTendableNonInjuryNonMissingPartHediffs() => hediffs.Where(h => !(h is Hediff_Injury) && !(h is Hediff_MissingPart));
        internal bool PartIsMissing(BodyPartRecord p) => hediffs.Any(h => h is Hediff_MissingPart && h.part == p);
        internal float DamageOn(BodyPartRecord p) =>
            PartIsMissing(p) ? p.maxHealth : Math.Min(p.maxHealth, hediffs.OfType<Hediff_Injury>().Where(h => h.part == p).Sum(h => h.severity));
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public PawnCapacitiesHandler capacities;
        public SummaryHealthHandler summaryHealth;
        internal readonly List<BodyPartRecord> parts;
        internal bool dead;

        internal Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            capacities = new PawnCapacitiesHandler(this);
            summaryHealth = new SummaryHealthHandler(this);
            // The body here is always these six parts, sized by baseHealthScale; the game builds a
            // pawn's body from its race's body def, which has many more parts.
            float s = pawn.RaceProps.baseHealthScale;
            parts = new List<BodyPartRecord>
            {
                new BodyPartRecord { name = "Torso", maxHealth = 40 * s, vital = true },
                new BodyPartRecord { name = "Head", maxHealth = 25 * s, vital = true },
                new BodyPartRecord { name = "LeftArm", maxHealth = 30 * s },
                new BodyPartRecord { name = "RightArm", maxHealth = 30 * s },
                new BodyPartRecord { name = "LeftLeg", maxHealth = 30 * s, leg = true },
                new BodyPartRecord { name = "RightLeg", maxHealth = 30 * s, leg = true },
            };
        }

        internal bool Downed => !dead && (capacities.GetEfficiency(PawnCapacityDefOf.Consciousness) <= 0.3f
            || capacities.GetEfficiency(PawnCapacityDefOf.Moving) <= 0.15f || summaryHealth.SummaryHealthPercent < 0.4f);

        public void PreApplyDamage(DamageInfo dinfo, out bool absorbed) { absorbed = false; }
        public void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt) { }
        public void Notify_HediffChanged(Hediff h) => CheckState();
        public void Reset() { hediffSet.Clear(); dead = false; }

        internal void AddHediff(Hediff h)
        {
            h.pawn = pawn;
            hediffSet.hediffs.Add(h);
        }

        internal void AddInjury(HediffDef def, BodyPartRecord part, float amount)
        {
            var h = (Hediff)Activator.CreateInstance(def.hediffClass);
            h.def = def; h.part = part; h.severity = amount;
            h.comps.Add(new HediffComp_Tendable { parent = h });
            AddHediff(h);
            if (hediffSet.DamageOn(part) >= part.maxHealth)
            {
                hediffSet.hediffs.RemoveAll(x => x.part == part);
                AddHediff(new Hediff_MissingPart { def = DefDatabase<HediffDef>.GetNamed("MissingBodyPart"), part = part });
            }
        }

        internal void ApplyDamage(DamageInfo dinfo)
        {
            var part = dinfo.part?.part;
            string name = dinfo.Def?.defName;
            if (name == "HealInjury")
            {
                var inj = hediffSet.hediffs.OfType<Hediff_Injury>().FirstOrDefault(h => part == null || h.part == part);
                inj?.DirectHeal(dinfo.Amount);
            }
            else if (name == "RestoreBodyPart")
            {
                hediffSet.hediffs.RemoveAll(h => h is Hediff_MissingPart && h.part == part);
                Game.Report($"{pawn} has {part} restored");
            }
            else
            {
                part = part ?? parts.Where(b => !hediffSet.PartIsMissing(b)).RandomElement();
                if (part == null) return;
                AddInjury(dinfo.Def.hediff ?? DefDatabase<HediffDef>.GetNamed("Cut"), part, dinfo.Amount);
                Game.Report($"{pawn} takes {dinfo.Amount} {name} on {part}");
            }
            CheckState();
        }

        private bool wasDowned;
        internal void CheckState()
        {
            if (dead) return;
            if (parts.Any(p => p.vital && hediffSet.PartIsMissing(p)) || summaryHealth.SummaryHealthPercent <= 0.15f) { Kill(); return; }
            if (Downed && !wasDowned)
            {
                Game.Report($"{pawn} is downed");
                if (pawn.CurJob?.def != JobDefOf.LayDown) pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
            }
            wasDowned = Downed;
        }

        internal void Kill()
        {
            if (dead) return;
            pawn.jobs?.CleanupCurrentJob();
            dead = true;
            Game.Report($"{pawn} dies");
        }

        /// <summary>Tended injuries heal a point every 600 ticks; anesthetic wears off after 3000.</summary>
        internal void HealthTick()
        {
            if (Game.Ticks % 600 == 0)
                foreach (var h in hediffSet.hediffs.OfType<Hediff_Injury>().Where(h => h.Tended).ToList()) h.DirectHeal(1f);
            foreach (var h in hediffSet.hediffs.Where(h => h.def == HediffDefOf.Anesthetic).ToList())
            {
                h.severity -= 1f / 3000f;
                if (h.severity <= 0f) { hediffSet.hediffs.Remove(h); Notify_HediffChanged(h); }
            }
            CheckState();
        }

        internal void ExposeData()
        {
            Scribe_Values.LookValue(ref dead, "dead");
            int n = hediffSet.hediffs.Count;
            Scribe_Values.LookValue(ref n, "hediffCount");
            for (int i = 0; i < n; i++)
            {
                var h = Scribe.mode == LoadSaveMode.Saving ? hediffSet.hediffs[i] : null;
                HediffDef def = h?.def;
                string part = h?.part?.name;
                float severity = h?.severity ?? 0f;
                bool tended = h is Hediff_Injury inj && inj.Tended;
                Scribe_Defs.LookDef(ref def, "hediff" + i);
                Scribe_Values.LookValue(ref part, "hediffPart" + i);
                Scribe_Values.LookValue(ref severity, "hediffSeverity" + i);
                Scribe_Values.LookValue(ref tended, "hediffTended" + i);
                if (Scribe.mode != LoadSaveMode.LoadingVars || def == null) continue;
                h = (Hediff)Activator.CreateInstance(def.hediffClass);
                h.def = def; h.part = parts.FirstOrDefault(p => p.name == part); h.severity = severity;
                h.comps.Add(new HediffComp_Tendable { parent = h, tended = tended });
                AddHediff(h);
            }
            wasDowned = Downed;
        }
    }

    public class PawnCapacitiesHandler
    {
        private readonly Pawn_HealthTracker health;
        internal PawnCapacitiesHandler(Pawn_HealthTracker health) { this.health = health; }
        public bool CanBeAwake => GetEfficiency(PawnCapacityDefOf.Consciousness) > 0.3f;
        public bool CapableOf(PawnCapacityDef d) => GetEfficiency(d) > 0f;

        /// <summary>Consciousness falls with head damage and anesthetic; moving with leg damage.</summary>
        public float GetEfficiency(PawnCapacityDef d)
        {
            // The game works out each capacity from the body parts and hediffs that affect it;
            // here only head damage and anesthetic feed consciousness, the two legs feed Moving,
            // and any other capacity gives the consciousness value.
            if (health.dead) return 0f;
            var set = health.hediffSet;
            var head = health.parts[1];
            float consciousness = 1f - set.DamageOn(head) / head.maxHealth;
            if (set.HasHediff(HediffDefOf.Anesthetic)) consciousness = Math.Min(consciousness, 0.1f);
            if (d == PawnCapacityDefOf.Consciousness) return consciousness;
            if (d == PawnCapacityDefOf.Moving)
            {
                var legs = health.parts.Where(p => p.leg).ToList();
                float m = legs.Sum(p => 1f - set.DamageOn(p) / p.maxHealth) / legs.Count;
                return consciousness <= 0.3f ? 0f : m;
            }
            return consciousness;
        }
    }

    public class SummaryHealthHandler
    {
        private readonly Pawn_HealthTracker health;
        internal SummaryHealthHandler(Pawn_HealthTracker health) { this.health = health; }
        public float SummaryHealthPercent =>
            1f - health.parts.Sum(p => health.hediffSet.DamageOn(p)) / health.parts.Sum(p => p.maxHealth);
    }
}
