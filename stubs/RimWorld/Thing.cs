// Stand-in for the game's things (RimWorld Alpha 13, namespace Verse), not the real game: the
// members this mod calls, written from its callers, with the stand-in game's plain workings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using StandIn;

namespace Verse
{
    public class Thing
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        internal IntVec3 position;
        internal Rot4 rotation;
        internal int hitPoints;
        internal ThingDef stuff;
        internal Faction faction;
        internal bool spawned, destroyed, forbidden;
        internal ThingContainer holder;

        public IntVec3 Position
        {
            get => position;
            set { if (spawned) Game.Move(this, value); else position = value; }
        }
        public Rot4 Rotation { get => rotation; set => rotation = value; }
        public Vector3 DrawPos => position.ToVector3Shifted();
        public Faction Faction => faction;
        public void SetFactionDirect(Faction f) => faction = f;
        public int HitPoints { get => hitPoints; set => hitPoints = value; }
        public int MaxHitPoints => def.maxHitPoints;
        public ThingDef Stuff => stuff;
        public virtual float MarketValue => def.marketValue * stackCount;
        public bool Destroyed => destroyed;
        internal bool Spawned => spawned;
        internal virtual string Label => def.label ?? def.defName;
        public override string ToString() => $"{Label} (id {thingIDNumber})";

        public virtual void SpawnSetup() { }
        public virtual void Tick() { }
        public virtual void PostMake() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.LookDef(ref def, "def");
            Scribe_Values.LookValue(ref thingIDNumber, "id");
            Scribe_Values.LookValue(ref position, "pos");
            Scribe_Values.LookValue(ref rotation, "rot");
            Scribe_Values.LookValue(ref hitPoints, "health");
            Scribe_Values.LookValue(ref stackCount, "stackCount", 1);
            Scribe_Defs.LookDef(ref stuff, "stuff");
            Scribe_Values.LookValue(ref forbidden, "forbidden");
            FactionDef fd = faction?.def;
            Scribe_Defs.LookDef(ref fd, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars) faction = FactionUtility.DefaultFactionFrom(fd);
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed) return;
            destroyed = true;
            if (spawned) Game.DeSpawn(this);
            holder?.Remove(this);
            Game.Report($"{this} destroyed" + (mode == DestroyMode.Kill ? " (killed)" : ""));
        }

        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }
        public virtual string GetInspectString() => "";
        public virtual void Draw() => DrawAt(DrawPos);
        /// <summary>
        /// Draws nothing: it only counts a line naming the def's graphic and the position, where
        /// the game renders that graphic at drawLoc.
        /// </summary>
        public virtual void DrawAt(Vector3 drawLoc) => Game.Count($"draw {def.graphicData?.Graphic}", " at " + drawLoc);

        public virtual void PreApplyDamage(DamageInfo dinfo, out bool absorbed) { absorbed = false; }

        public void TakeDamage(DamageInfo dinfo)
        {
            if (destroyed) return;
            PreApplyDamage(dinfo, out bool absorbed);
            if (absorbed) { Game.Report($"{this} absorbs {dinfo.Amount} {dinfo.Def}"); return; }
            ApplyDamage(dinfo);
        }

        internal virtual void ApplyDamage(DamageInfo dinfo)
        {
            // Damage comes straight off hit points with no armour or damage worker, whereas the
            // game sends damage through the DamageDef's worker.
            HitPoints -= dinfo.Amount;
            Game.Report($"{this} takes {dinfo.Amount} {dinfo.Def}, {HitPoints}/{MaxHitPoints} hit points");
            if (HitPoints <= 0) Destroy(DestroyMode.Kill);
        }
    }

    public class ThingWithComps : Thing
    {
        internal List<ThingComp> comps = new List<ThingComp>();

        internal void InitializeComps()
        {
            comps = def.comps.Select(p =>
            {
                var c = (ThingComp)Activator.CreateInstance(p.compClass);
                c.parent = this; c.props = p; c.Initialize();
                return c;
            }).ToList();
        }
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        public override void Tick() { foreach (var c in comps) c.CompTick(); }
        public override IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmosExtra());
        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (var c in comps) c.PostExposeData();
        }
        public override string GetInspectString() => string.Join(", ", comps.Select(c => c.CompInspectString()).Where(s => s != null));
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        internal CompProperties props;
        internal virtual void Initialize() { }
        internal virtual void CompTick() { }
        internal virtual void PostExposeData() { }
        internal virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
        internal virtual string CompInspectString() => null;
    }

    public class Building : ThingWithComps
    {
        internal IntVec3 InteractionCell => Position + new IntVec3(0, 0, -1).RotatedBy(Rotation);
    }

    public class ThingContainer
    {
        internal readonly List<Thing> things = new List<Thing>();
        internal Thing owner;
        internal ThingContainer(Thing owner) { this.owner = owner; }
        public bool TryAdd(Thing item)
        {
            if (item.Spawned) Game.DeSpawn(item);
            item.holder = this;
            things.Add(item);
            return true;
        }
        internal void Remove(Thing t) { things.Remove(t); t.holder = null; }
        internal void ExposeData(string label)
        {
            var list = things.ToList();
            Scribe_Things.LookList(list, label, t => TryAdd(t));
        }
    }

    public struct DamageInfo
    {
        internal DamageDef def;
        internal int amount;
        internal Thing instigator;
        internal BodyPartDamageInfo? part;
        public DamageInfo(DamageDef def, int amount, Thing instigator = null, BodyPartDamageInfo? part = null, ThingDef source = null)
        {
            this.def = def; this.amount = amount; this.instigator = instigator; this.part = part;
        }
        public DamageDef Def => def;
        internal int Amount => amount;
    }

    public struct BodyPartDamageInfo
    {
        internal BodyPartRecord part;
        public BodyPartDamageInfo(BodyPartRecord part, bool canMissBodyPart) { this.part = part; }
    }

    public class BodyPartRecord
    {
        internal string name;
        internal float maxHealth;
        internal bool vital, leg;
        public override string ToString() => name;
    }
}
