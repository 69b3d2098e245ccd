// Stand-in for the game's jobs, toils, paths and lords (RimWorld Alpha 13, Verse.AI and
// Verse.AI.Group), not the real game: the members this mod calls, written from its callers, with
// the stand-in game's plain workings (straight-line paths, plain reservations).
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI.Group;
using StandIn;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B }
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, FinishedBusy, Never }

    public class Job
    {
        public JobDef def;
        public TargetInfo targetA, targetB;
        public bool applyAnesthetic;
        public int maxNumToCarry;
        public Job(JobDef def) { this.def = def; }
        public Job(JobDef def, TargetInfo a) : this(def) { targetA = a; }
        public Job(JobDef def, TargetInfo a, TargetInfo b) : this(def, a) { targetB = b; }
        public TargetInfo GetTarget(TargetIndex i) => i == TargetIndex.B ? targetB : targetA;
        public override string ToString() => def.defName + (targetA.Thing != null ? " " + targetA.Thing : "");
    }

    public class Toil
    {
        public Action initAction;
        internal Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        internal int defaultDuration;
        internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        internal JobDriver driver;
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job CurJob { get; internal set; }
        public TargetInfo TargetA => CurJob.targetA;
        protected abstract IEnumerable<Toil> MakeNewToils();
        private List<Toil> toils;
        private int index = -1, ticksLeft;
        internal bool ended;

        internal void Start()
        {
            toils = MakeNewToils().ToList();
            foreach (var t in toils) t.driver = this;
            Next();
        }

        private void Next()
        {
            while (!ended)
            {
                if (++index >= toils.Count) { pawn.jobs.EndCurrentJob(JobCondition.Succeeded); return; }
                var t = toils[index];
                ticksLeft = t.defaultDuration;
                t.initAction?.Invoke();
                if (ended || t.defaultCompleteMode != ToilCompleteMode.Instant) return;
            }
        }

        internal void DriverTick()
        {
            var t = toils[index];
            if (t.failConditions.Any(f => f())) { pawn.jobs.EndCurrentJob(JobCondition.Incompletable); return; }
            t.tickAction?.Invoke();
            if (ended) return;
            if (t.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeft <= 0) Next();
            else if (t.defaultCompleteMode == ToilCompleteMode.PatherArrival && !pawn.pather.Moving) Next();
        }

        internal Thing Target(TargetIndex i) => CurJob.GetTarget(i).Thing;
    }

    public static class Toils_Reserve
    {
        /// <summary>
        /// maxPawns is ignored in this stub, unlike the game, which lets up to that many pawns
        /// reserve the target at once.
        /// </summary>
        public static Toil Reserve(TargetIndex ind, int maxPawns = 1)
        {
            var t = new Toil();
            t.initAction = () =>
            {
                var d = t.Driver();
                var thing = d.Target(ind);
                if (thing != null && !Game.Reserve(d.pawn, thing)) d.pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            };
            return t;
        }
    }

    public static class Toils_Goto
    {
        public static Toil GotoCell(TargetIndex ind, PathEndMode pe) => Goto(ind, pe);
        public static Toil GotoThing(TargetIndex ind, PathEndMode pe) => Goto(ind, pe);

        private static Toil Goto(TargetIndex ind, PathEndMode pe)
        {
            var t = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            t.initAction = () =>
            {
                var d = t.Driver();
                var target = d.CurJob.GetTarget(ind);
                IntVec3 cell = pe == PathEndMode.InteractionCell && target.Thing is Building b ? b.InteractionCell : target.Cell;
                d.pawn.pather.StartPath(cell, pe == PathEndMode.Touch || pe == PathEndMode.ClosestTouch);
            };
            return t;
        }
    }

    public static class Toils_General
    {
        public static Toil Wait(int ticks) => new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = ticks };
    }

    public static class Toils_Haul
    {
        public static Toil StartCarryThing(TargetIndex ind)
        {
            var t = new Toil();
            t.initAction = () =>
            {
                var d = t.Driver();
                var thing = d.Target(ind);
                if (thing.Spawned) Game.DeSpawn(thing);
                d.pawn.carriedThing = thing;
                if (thing is Pawn p) p.carrier = d.pawn;
            };
            return t;
        }

        public static Toil DepositHauledThingInContainer(TargetIndex containerInd)
        {
            var t = new Toil();
            t.initAction = () =>
            {
                var d = t.Driver();
                var thing = d.pawn.carriedThing;
                d.pawn.DropCarried(false);
                if (thing != null) ((Building_Casket)d.Target(containerInd)).TryAcceptThing(thing);
            };
            return t;
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOnDestroyedNullOrForbidden<T>(this T f, TargetIndex ind) where T : Toil
        {
            f.failConditions.Add(() => { var d = f.Driver(); var t = d.Target(ind); return t == null || t.Destroyed || t.IsForbidden(d.pawn); });
            return f;
        }
        public static T FailOn<T>(this T f, Func<bool> condition) where T : Toil
        {
            f.failConditions.Add(condition);
            return f;
        }
        internal static JobDriver Driver(this Toil t) => t.driver;
    }

    public static class GenAI
    {
        public static bool CanBeArrested(this Pawn p) => p.RaceProps.Humanlike && !p.Dead;
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// maxPawns is ignored here too, while the game counts it when checking whether the target
        /// can still be reserved.
        /// </summary>
        public static bool CanReserveAndReach(this Pawn p, TargetInfo target, PathEndMode pe, Danger maxDanger, int maxPawns = 1)
            => Game.CanReserve(p, target.Thing) && p.CanReach(target, pe, maxDanger);
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        internal Job curJob;
        internal JobDriver curDriver;
        internal Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Only the job is used in this stub. The other arguments, lastJobEndCondition, jobGiver,
        /// resumeCurJobAfterwards, cancelBusyStances and thinkTree, are ignored. So a job asked to
        /// resume afterwards is dropped here, while the game queues it.
        /// </summary>
        public void StartJob(Job job, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, ThinkTreeDef thinkTree = null)
        {
            if (job == null) { Log.Error($"{pawn} was given a null job"); return; }
            CleanupCurrentJob();
            curJob = job;
            curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.CurJob = job;
            curDriver.Start();
        }

        /// <summary>
        /// The condition is ignored and no think tree is asked for a next job, so the pawn only
        /// falls back to waiting; the game instead picks its next job.
        /// </summary>
        public void EndCurrentJob(JobCondition c)
        {
            CleanupCurrentJob();
            WaitIfIdle();
        }

        /// <summary>Ends the current job without choosing another.</summary>
        internal void CleanupCurrentJob()
        {
            if (curJob == null) return;
            curDriver.ended = true;
            curJob = null;
            curDriver = null;
            Game.ReleaseAll(pawn);
            pawn.pather?.StopDead();
            pawn.DropCarried(true);
        }

        /// <summary>As in the game, a spawned pawn that is up and has nothing else to do waits.</summary>
        internal void WaitIfIdle()
        {
            if (curJob == null && pawn.Spawned && !pawn.Downed && !pawn.Dead) StartJob(new Job(DefDatabase<JobDef>.GetNamed("Wait")));
        }

        private bool Idle => curDriver == null || curDriver is JobDriver_Wait;

        internal void JobTrackerTick()
        {
            if (Idle) pawn.GetLord()?.curToil?.IdleTick(pawn);
            if (Idle) Game.IdleTick(pawn);
            WaitIfIdle();
            curDriver?.DriverTick();
        }
    }

    /// <summary>Walks one cell a tick in a straight line toward the destination, around single walls.</summary>
    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        private IntVec3 destination = IntVec3.Invalid;
        private bool touch;
        private int lastTick = -1;
        public IntVec3 nextCell;
        internal Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }
        public bool Moving => destination.IsValid;
        private bool Arrived(IntVec3 c) => c == destination || touch && Math.Abs(c.x - destination.x) <= 1 && Math.Abs(c.z - destination.z) <= 1;

        internal void StartPath(IntVec3 dest, bool touch)
        {
            destination = dest;
            this.touch = touch;
            if (Arrived(pawn.Position)) StopDead(); else nextCell = Step(pawn.Position);
        }

        public void StopDead() { destination = IntVec3.Invalid; nextCell = pawn.Position; }

        private IntVec3 Step(IntVec3 from)
        {
            int dx = Math.Sign(destination.x - from.x), dz = Math.Sign(destination.z - from.z);
            var options = new[] { new IntVec3(dx, 0, dz), new IntVec3(dx, 0, 0), new IntVec3(0, 0, dz) };
            foreach (var o in options)
                if ((o.x != 0 || o.z != 0) && (!(from + o).Impassable() || touch && from + o == destination)) return from + o;
            return from;
        }

        internal void PatherTick()
        {
            // Moves exactly one cell a tick whatever the pawn's speed or the terrain, unlike the
            // game, where move speed and path cost set the ticks per cell.
            if (!Moving || lastTick == Game.Ticks) return;
            lastTick = Game.Ticks;
            var next = Step(pawn.Position);
            // A blocked step just stops the pawn, and a PatherArrival toil then moves on as if the
            // pawn had arrived. In the game, a pather that finds no path ends the job.
            if (next == pawn.Position) { StopDead(); return; }
            var d = next - pawn.Position;
            pawn.Rotation = Math.Abs(d.x) > Math.Abs(d.z) ? (d.x > 0 ? Rot4.East : Rot4.West) : (d.z > 0 ? Rot4.North : Rot4.South);
            pawn.Position = next;
            if (Arrived(next)) StopDead(); else nextCell = Step(next);
        }
    }

    public class Pawn_MindState
    {
        private readonly Pawn pawn;
        public int canLovinTick = -99999;
        public int exitMapAfterTick = -99999;
        public IntVec3 forcedGotoPosition = IntVec3.Invalid;
        public bool canFleeIndividual = true;
        internal Pawn_MindState(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Once exitMapAfterTick passes, the pawn is destroyed where it stands; in the game, it is
        /// instead given a job to walk off the map.
        /// </summary>
        internal void MindStateTick()
        {
            if (exitMapAfterTick > 0 && Game.Ticks >= exitMapAfterTick && !pawn.Downed)
            {
                Game.Report($"{pawn} leaves the map");
                pawn.Destroy();
            }
        }
    }

    public abstract class ThinkNode
    {
        public abstract ThinkResult TryIssueJobPackage(Pawn pawn);
    }

    public struct ThinkResult
    {
        private readonly Job job;
        internal ThinkResult(Job job) { this.job = job; }
        public Job Job => job;
    }

    public class JobDriver_Goto : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils() { yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell); }
    }

    public class JobDriver_Wait : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils() { yield return new Toil { defaultCompleteMode = ToilCompleteMode.Never }; }
    }

    /// <summary>Walks to the turret's interaction cell and mans it for as long as the job lasts.</summary>
    public class JobDriver_ManTurret : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
            var man = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            man.tickAction = () => ((ThingWithComps)Target(TargetIndex.A)).GetComp<CompMannable>()?.ManForATick(pawn);
            yield return man;
        }
    }

    /// <summary>Carries the target off the map.</summary>
    public class JobDriver_Kidnap : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch).FailOnDestroyedNullOrForbidden(TargetIndex.A);
            yield return Toils_General.Wait(60);
            yield return Toils_Haul.StartCarryThing(TargetIndex.A);
            var leave = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            // Walks straight to the z = 0 edge of the pawn's own column, where the game picks an
            // exit cell on the map edge.
            leave.initAction = () => pawn.pather.StartPath(new IntVec3(pawn.Position.x, 0, 0), false);
            yield return leave;
            yield return new Toil { initAction = () => { var t = pawn.carriedThing; Game.Report($"{pawn} leaves the map with {t}"); pawn.carriedThing = null; t?.Destroy(); pawn.Destroy(); } };
        }
    }

    /// <summary>Carries the target to the bed in B and lays it down there.</summary>
    public class JobDriver_TakeToBed : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A);
            yield return Toils_Reserve.Reserve(TargetIndex.B);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch).FailOnDestroyedNullOrForbidden(TargetIndex.A).FailOnDestroyedNullOrForbidden(TargetIndex.B);
            yield return Toils_Haul.StartCarryThing(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.Touch).FailOnDestroyedNullOrForbidden(TargetIndex.B);
            yield return new Toil
            {
                initAction = () =>
                {
                    var patient = (Pawn)pawn.carriedThing;
                    var bed = Target(TargetIndex.B);
                    pawn.carriedThing = null;
                    patient.carrier = null;
                    GenSpawn.Spawn(patient, bed.Position);
                    patient.jobs.StartJob(new Job(JobDefOf.LayDown, bed));
                    Game.Report($"{pawn} lays {patient} on {bed}");
                }
            };
        }
    }

    /// <summary>Goes to the bed in A and lies in it until something else comes up.</summary>
    public class JobDriver_LayDown : JobDriver
    {
        /// <summary>
        /// The pawn only stands on the cell with no end. Unlike the game's lay-down job, it
        /// restores no rest.
        /// </summary>
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Never };
        }
    }

    /// <summary>Goes to the food in A and eats one of it.</summary>
    public class JobDriver_Ingest : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Reserve.Reserve(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch).FailOnDestroyedNullOrForbidden(TargetIndex.A);
            yield return Toils_General.Wait(100);
            yield return new Toil
            {
                initAction = () =>
                {
                    var food = Target(TargetIndex.A);
                    pawn.needs.food.CurLevel += food.def.nutrition;
                    Game.Report($"{pawn} eats {food.def.label}");
                    if (--food.stackCount <= 0) food.Destroy();
                }
            };
        }
    }

    public class JobDriver_Lovin : JobDriver
    {
        /// <summary>
        /// Only waits 250 ticks; unlike the game, it has no partner and gives no thought
        /// afterwards.
        /// </summary>
        protected override IEnumerable<Toil> MakeNewToils() { yield return Toils_General.Wait(250); }
    }
}

namespace Verse.AI.Group
{
    public class Lord
    {
        internal LordJob curJob;
        internal LordToil curToil;
        internal readonly List<Pawn> ownedPawns = new List<Pawn>();
        public StateGraph Graph { get; private set; }
        public void SetJob(LordJob j) { curJob = j; Graph = j.CreateGraph(); curToil = Graph.StartingToil; }
        public void GotoToil(LordToil t) => curToil = t;
        public void AddPawn(Pawn p) => ownedPawns.Add(p);
        public override string ToString() => $"{curJob?.GetType().Name}/{curToil?.GetType().Name}";
    }

    public abstract class LordJob
    {
        public abstract StateGraph CreateGraph();
    }

    public class LordToil
    {
        internal virtual void IdleTick(Pawn p) { }
    }

    /// <summary>
    /// The graph holds only a starting toil, so a lord never changes toil by itself; in the game,
    /// transitions in the graph move it between toils.
    /// </summary>
    public class StateGraph
    {
        public LordToil StartingToil { get; set; }
    }

    public static class LordUtility
    {
        public static Lord GetLord(this Pawn p) => Game.Lords.FirstOrDefault(l => l.ownedPawns.Contains(p));
    }

    public static class LordMaker
    {
        /// <summary>
        /// The faction is ignored here, unlike the game, where the new lord belongs to it.
        /// </summary>
        public static Lord MakeNewLord(Faction f, LordJob job, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord();
            lord.SetJob(job);
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            Game.Lords.Add(lord);
            return lord;
        }
    }

    public class LordJob_DefendPoint : LordJob
    {
        private readonly IntVec3 point;
        public LordJob_DefendPoint(IntVec3 point) { this.point = point; }
        public override StateGraph CreateGraph() => new StateGraph { StartingToil = new LordToil_DefendPoint { point = point } };
    }

    /// <summary>Keeps the lord's idle pawns within 10 cells of the point.</summary>
    public class LordToil_DefendPoint : LordToil
    {
        internal IntVec3 point;
        /// <summary>
        /// Starts a Goto job straight to the point, where the game's toil instead gives the pawns a
        /// defend duty that their think tree acts on.
        /// </summary>
        internal override void IdleTick(Pawn p)
        {
            if (!p.Position.InHorDistOf(point, 10f)) p.jobs.StartJob(new Job(JobDefOf.Goto, point));
        }
    }
}
