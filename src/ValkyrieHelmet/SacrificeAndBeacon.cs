/*
 * A sacrifice casket and a signal beacon that both turn player actions into random incidents and
 * rewards. The casket offers orders to carry the nearest downed pawn in or to climb in, then once
 * a second destroys its contents and adds their market value to a running total. Each consumption
 * may call a trader or a raid, and reaching 3000 drops Valkyrie gear by pod and wrecks the casket.
 * The beacon's gizmo arms a launch, after which its tick runs a per-tick countdown through smoke,
 * a rising flare and a final burst of incidents before burning itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;
using Verse.AI;
using RimWorld;
using Verse.Sound;
using UnityEngine;
using Verse.AI.Group;

namespace ValkyrieHelmet
{
    public class Sacrifice : Building_Casket
    {
        public override string GetInspectString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // SacrificeCount is a float total of market value against a fixed goal of 3000.
            stringBuilder.Append(Translator.Translate("Sacrifice")+": "+this.SacrificeCount.ToString()+"/3000");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Scans every spawned pawn and keeps the downed one nearest the casket by squared
        /// distance; the carry option appears only if one exists, while the enter option is always
        /// offered.
        /// </summary>
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
        {
            Pawn downedpawn = null;
            foreach (Pawn p in Find.MapPawns.AllPawnsSpawned)
            {
                if (p.Downed)
                {
                    p.GetFloatMenuOptions(myPawn);
                    if (downedpawn == null)
                    {
                        downedpawn = p;
                    }
                    else if(downedpawn!=null && (p.Position-Position).LengthHorizontalSquared <(downedpawn.Position-Position).LengthHorizontalSquared)
                    {
                        downedpawn = p;
                    }
                }
            }

            if (downedpawn != null)
            {
                Action MakeJob = delegate
                {
                    
                    // The ordering pawn is undrafted before its job is given.
                    myPawn.drafter.Drafted = false;
                    Job job = new Job(DefDatabase<JobDef>.GetNamed("CarryToSacrifice"), downedpawn,this)
                    {
                        applyAnesthetic=true,
                        maxNumToCarry = 1
                    };
                    myPawn.drafter.TakeOrderedJob(job);
                };
                yield return new FloatMenuOption(Translator.Translate("CarryToSacrifice"), MakeJob, MenuOptionPriority.Default, null, null);
            }
            Action MakeJob2 = delegate
                {

                    myPawn.drafter.Drafted = false;
                    Job job = new Job(DefDatabase<JobDef>.GetNamed("EnterSacrifice"), this)
                    {
                        applyAnesthetic = true,
                        maxNumToCarry = 1
                    };
                    myPawn.drafter.TakeOrderedJob(job);
                };
            yield return new FloatMenuOption(Translator.Translate("EnterSacrificeCasket"), MakeJob2, MenuOptionPriority.Default, null, null);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Keeps the accumulated total across saves; the key string must stay "SacrificeCount"
            // for existing saves to load.
            Scribe_Values.LookValue<float>(ref this.SacrificeCount, "SacrificeCount");
        }

        private float SacrificeCount = 0;

        /// <summary>
        /// Work runs only on ticks divisible by 60. Because those ticks fall at offsets 0, 60, 120
        /// and 180 within each 240, the blood check fires once every 240 ticks.
        /// </summary>
        public override void Tick()
        {
            base.Tick();
            if (Find.TickManager.TicksGame % 60 != 0)
            {
                return;
            }
            if (Find.TickManager.TicksGame % 240 == 120)
            {
                FilthMaker.MakeFilth(Position.RandomAdjacentCell8Way(), ThingDefOf.FilthBlood, 1);
            }
            MoteThrower.ThrowDustPuff(Position.ToVector3Shifted(), 3f);
            // The second puff and spark sit one cell along the casket's rotation, marking its
            // other end.
            MoteThrower.ThrowDustPuff(Position.ToVector3Shifted() + new Vector3(0, 0, 1).RotatedBy(this.Rotation.AsAngle), 3f);
            MoteThrower.ThrowMicroSparks(Position.ToVector3Shifted());
            MoteThrower.ThrowMicroSparks(Position.ToVector3Shifted() + new Vector3(0, 0, 1).RotatedBy(this.Rotation.AsAngle));
            // Contents are consumed only while the goal is unmet, so a casket past 3000 keeps
            // whatever is inside.
            if (this.HasAnyContents && this.SacrificeCount < 3000f && !ContainedThing.DestroyedOrNull())
            {
                this.SacrificeCount += ContainedThing.MarketValue;
                ContainedThing.Destroy(DestroyMode.Vanish);
                // UnityEngine's integer Range returns 1 to 9, so > 8 is a 1 in 9 chance of a
                // trader and < 4 below is a 1 in 3 chance of a raid; both can happen on the same
                // sacrifice.
                if (UnityEngine.Random.Range(1, 10) > 8)
                {
                    IncidentParms incidentParms = new IncidentParms();
                    IncidentDef incidentDef = IncidentDef.Named("OrbitalTraderArrival");
                    incidentDef.Worker.TryExecute(incidentParms);
                }
                if (UnityEngine.Random.Range(1, 10) < 4)
                {
                    IncidentParms incidentParms = new IncidentParms();
                    IncidentDef incidentDef = IncidentDef.Named("RaidEnemy");
                    incidentDef.Worker.TryExecute(incidentParms);
                }

                // The goal can be overshot in one step, e.g. 2800 plus a 400-value pawn gives
                // 3200; the reward is granted when it is reached.
                if (this.SacrificeCount >= 3000f)
                {
                    Thing helmet = ThingMaker.MakeThing(ThingDef.Named("ValkyrieHelmet"));
                    helmet.TryGetComp<CompQuality>().SetQuality(QualityUtility.RandomTraderItemQuality());
                    Thing armor = ThingMaker.MakeThing(ThingDef.Named("ValkyrieArmor"));
                    armor.TryGetComp<CompQuality>().SetQuality(QualityUtility.RandomTraderItemQuality());
                    List<Thing> DroppedItem = new List<Thing>(2);
                    DroppedItem.Add(armor);
                    DroppedItem.Add(helmet);
                    // Both pieces get a trader-style random quality and arrive together in pods
                    // near the casket.
                    DropPodUtility.DropThingsNear(this.Position, DroppedItem, 110, true, false, true);
                    // 2000 blunt damage is applied to the casket itself after the reward drops.
                    this.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 2000, null, null, null));
                }
            }
        }
        
    }

    public class Beacon : Building
    {
        /// <summary>
        /// Adds a single Launch command ahead of the base gizmos; the base list is appended only
        /// when it is not null.
        /// </summary>
        public override IEnumerable<Gizmo> GetGizmos()
        {
            var gizmoList = new List<Gizmo>();
            //CommandAction

            Command_Action command_action = new Command_Action();
            command_action.icon = LaunchUI;
            command_action.defaultDesc = Translator.Translate("FlareCannonReady");
            command_action.defaultLabel = Translator.Translate("Launch");
            command_action.action = new Action(this.LaunchFlare);
            command_action.activateSound = SoundDefOf.Click;
            command_action.groupKey = 887767441;
            gizmoList.Add(command_action);
            var baseGizmos = base.GetGizmos();
            if (baseGizmos != null)
            {
                return gizmoList.AsEnumerable().Concat(baseGizmos);
            }

            return gizmoList.AsEnumerable();
        }

        /// <summary>
        /// Counts ticks since launch; it starts advancing only after LaunchFlare sets launch.
        /// </summary>
        private float countdown = 0f;
        private bool launch = false;
        public static Texture2D LaunchUI = ContentFinder<Texture2D>.Get("UI/Launch", true);
        public void LaunchFlare()
        {
            this.launch = true;
        }

        public override void Tick()
        {
            base.Tick();
            // Before launch the beacon only runs its work every 60 ticks; after launch it runs
            // every tick so the countdown advances once per tick.
            if (launch == false && Find.TickManager.TicksGame % 60 != 0)
            {
                return;
            }
            if (launch == true)
            {
                countdown++;
                Thing flare = ThingMaker.MakeThing(ThingDef.Named("flare"));
                // Phase one, countdown 1 to 299: smoke and fire glow at the base.
                if (countdown < 300f)
                {
                    MoteThrower.ThrowSmoke(Position.ToVector3(), 10f);
                    MoteThrower.ThrowFireGlow(Position, 4f);
                }
                if (countdown >= 300f && countdown <700f)
                {
                    // Phase two, countdown 300 to 699: the flare is drawn climbing (countdown −
                    // 300) / 3 units, e.g. 100 units at countdown 600, and a fire is spawned in an
                    // adjacent cell each tick.
                    flare.DrawAt(Position.ToVector3() +new Vector3(0f,10f,(countdown - 300f) / 3));
                    MoteThrower.ThrowLightningGlow(Position.ToVector3() + new Vector3(0f,2f, (countdown - 300f) / 3), 1.5f);
                    GenSpawn.Spawn(ThingDefOf.Fire, Position.RandomAdjacentCell8Way());
                }
                // Phase three from countdown 700: two independent 1 in 3 trader rolls, then a 4 in
                // 9 roll that opens a chance of a raid, an Ixdevel arrival and a PFox arrival.
                if (countdown >= 700f)
                {
                    MoteThrower.ThrowLightningGlow(Position.ToVector3() + new Vector3(0f, 2f, (countdown - 300f) / 3), 3f);
                    if (UnityEngine.Random.Range(1, 10) > 6)
                    {
                        IncidentParms incidentParms = new IncidentParms();
                        IncidentDef incidentDef = IncidentDef.Named("OrbitalTraderArrival");
                        incidentDef.Worker.TryExecute(incidentParms);
                    }
                    if (UnityEngine.Random.Range(1, 10) > 6)
                    {
                        IncidentParms incidentParms = new IncidentParms();
                        IncidentDef incidentDef = IncidentDef.Named("OrbitalTraderArrival");
                        incidentDef.Worker.TryExecute(incidentParms);
                    }
                    if (UnityEngine.Random.Range(1, 10) <5)
                    {

                        if (Rand.Range(1, 10) < 5)
                        {
                            IncidentParms incidentParms = new IncidentParms();
                            IncidentDef incidentDef = IncidentDef.Named("RaidEnemy");
                            incidentDef.Worker.TryExecute(incidentParms);
                        }
                        if (Rand.Range(1, 10)<5 && Rand.Range(1, 10) >= 4)
                        {
                            IncidentParms incidentParms = new IncidentParms();
                            IncidentDef incidentDef = IncidentDef.Named("IxdevelIncoming");
                            incidentDef.Worker.TryExecute(incidentParms);
                        }
                        if (Rand.Range(1, 10) < 4 && Rand.Range(1, 10) >= 2)
                        {
                            IncidentParms incidentParms = new IncidentParms();
                            IncidentDef incidentDef = IncidentDef.Named("PFoxIncoming");
                            incidentDef.Worker.TryExecute(incidentParms);
                        }
                    }
                    // Ends the sequence by applying 2000 flame damage to the beacon.
                    this.TakeDamage(new DamageInfo(DamageDefOf.Flame, 2000, null, null, null));
                  
                }
            }
        }

    }
}
