/*
 * Ixdevel is a pawn that shields itself from most damage and, whenever a hit gets through, strikes
 * back at the colony. PreApplyDamage first lets healing pass straight to the health tracker and
 * then rolls the shield. On an unabsorbed hit it switches its lord to an assault on the colony
 * once and fires a solar flare. It then applies the damage and picks one of two retaliations:
 * burning buildings with lightning and an explosion, or lightning on a colonist. Separately, Tick
 * heals one tendable injury every 5400 ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;

namespace Ixdevel
{
    public class Ixdevel : Pawn
    {
        /// <summary>
        /// Set on the first hit that gets past the shield so the assault order and solar flare
        /// happen only once per pawn; nothing here resets it.
        /// </summary>
        public bool Assault = false;
        public int LastRecordTick;
        public override void PreApplyDamage(DamageInfo dinfo, out bool absorbed)
        {
            // The base call fills absorbed; the branches below read it, so it must run first.
            base.PreApplyDamage(dinfo, out absorbed);
            if (dinfo.Def == DamageDefOf.HealInjury)
            {
                // Healing skips the shield roll entirely, so heal effects always land.
                this.health.PreApplyDamage(dinfo, out absorbed);
                return;
            }
            // The shield holds when a roll in 0..1 is at or under a threshold that starts at 0.88
            // and grows with GenDate.YearsPassed; once the threshold reaches 1 every hit is
            // absorbed.
            if (Rand.Range(0f, 1) <= 0.88 + GenDate.YearsPassed / 400)
            {
                absorbed = true;
                MoteThrower.ThrowStatic(this.DrawPos, ThingDef.Named("Mote_ShieldEffect"), 3.75f);
            }
            else {
                // Damage the base call already absorbed gets no retaliation.
                if (absorbed)
                {
                    return;
                }
                else if (this.Assault == false)
                {
                    this.Assault = true;

                    // Replacing the lord job and jumping to its starting toil turns whatever group
                    // the pawn belongs to into an assault on the pawn's faction's enemies at once.
                    LordUtility.GetLord(this).SetJob(new LordJob_AssaultColony(this.Faction, true, true, false));
                    LordToil startingToil = LordUtility.GetLord(this).Graph.StartingToil;
                    LordUtility.GetLord(this).GotoToil(startingToil);
                    IncidentParms incidentParms = new IncidentParms();
                    IncidentDef incidentDef = IncidentDef.Named("SolarFlare");
                    incidentDef.Worker.TryExecute(incidentParms);
                }
                // The hit is applied only after the shield roll failed, and before the retaliation
                // effects.
                this.health.PreApplyDamage(dinfo, out absorbed);
                // 80% of unabsorbed hits lead to building damage plus an explosion; the other 20%
                // target a single colonist.
                if (Rand.Range(0f, 1f) < 0.8)
                {
                    IEnumerable<Pawn> victims;
                    // Within that branch, a roll above 0.75 (25%) burns combat-target buildings
                    // over a wide radius of 64 + 2 × years cells for a fifth of their max hit
                    // points, truncated to int.
                    if (Rand.Range(0f, 1) > 0.75)
                    {
                        foreach (Building building in Find.ListerBuildings.allBuildingsColonistCombatTargets)
                        {
                            if ((building.Position - this.Position).LengthHorizontal < 64+GenDate.YearsPassed*2)
                            {
                                building.TakeDamage(new DamageInfo(DamageDefOf.Flame, (int)(building.MaxHitPoints / 5f), null, null, null));
                            }
                        }
                    }
                    else {
                        // The other 75% burns every colonist building within 8 + years / 4 cells
                        // for half its max hit points.
                        foreach (Building building in Find.ListerBuildings.allBuildingsColonist)
                        {
                            if ((building.Position - this.Position).LengthHorizontal < 8+GenDate.YearsPassed/4)
                            {
                                building.TakeDamage(new DamageInfo(DamageDefOf.Flame, building.MaxHitPoints/2, null, null, null));
                            }
                        }
                        // Four extra strikes land at random offsets of up to 30 cells on each axis
                        // around the pawn.
                        for (int i = 0; i < 4; i++)
                        {
                            WeatherEvent_LightningStrike lightningStrike = new WeatherEvent_LightningStrike(this.Position + new IntVec3(Rand.Range(-30, 30), 0, Rand.Range(-30, 30)));
                            Find.WeatherManager.eventHandler.AddEvent(lightningStrike);
                        }
                    }
                    victims = CommonRadar.Radar.FindColonistPawns(this.Position, 35+GenDate.YearsPassed/4);
                    // With no colonists near, lightning falls on random pawns within 45 cells
                    // instead; more than one other pawn is needed.
                    if (victims.Count()<=0)
                    {
                        List<Pawn> Pawns = CommonRadar.Radar.FindAllPawns(this.Position, 45).ToList();
                        Pawns.Remove(this);
                        if (Pawns.Count()>1)
                        {
                            // Strike count is pawns / 10 + years, e.g. 25 pawns in year 0 gives 2
                            // strikes; RandomElement may pick the same pawn twice.
                            for (int i = 0; i < Pawns.Count()/10+GenDate.YearsPassed; i++)
                            {
                                WeatherEvent_LightningStrike lightningStrike = new WeatherEvent_LightningStrike(Pawns.RandomElement().Position);
                                Find.WeatherManager.eventHandler.AddEvent(lightningStrike);
                            }
                        }
                    }
                    // The explosion always follows in this branch, centred on the pawn itself,
                    // radius 9.
                    GenExplosion.DoExplosion(this.Position, 9f, DamageDefOf.Bomb, this, null, null, null, null, 0f, false, null, 0f);
                }
                else{
                    IEnumerable<Pawn> victims;
                    // Search radius grows with years passed: 30 cells in year 0, 32 in year 2.
                    victims = CommonRadar.Radar.FindColonistPawns(this.Position, 30+GenDate.YearsPassed);
                    if (victims.Count()>0)
                    {
                        Pawn victim = victims.RandomElement();
                        WeatherEvent_LightningStrike lightningStrike = new WeatherEvent_LightningStrike(victim.Position);
                        Find.WeatherManager.eventHandler.AddEvent(lightningStrike);
                        // The extra effect only hits a colonist at full health who is not a Thrud
                        // and who could not put on a BatteryUnit without dropping something.
                        if (victim.health.summaryHealth.SummaryHealthPercent>=1f&&victim.def!=ThingDef.Named("Thrud") && !victim.apparel.CanWearWithoutDroppingAnything(ThingDef.Named("BatteryUnit")))
                        {
                            MoteThrower.ThrowText(victim.DrawPos, "!!!");
                            // A token 1-point flame hit, passed to PostApplyDamage directly, marks
                            // the victim.
                            victim.health.PostApplyDamage(new DamageInfo(DamageDefOf.Flame, 1, null, null, null), 3f);
                            if (!victim.apparel.CanWearWithoutDroppingAnything(ThingDef.Named("BatteryUnit")) && victim.health.summaryHealth.SummaryHealthPercent >= 1f)
                            {
                                Apparel BatteryUnit = (Apparel)ThingMaker.MakeThing(ThingDef.Named("BatteryUnit"));
                                // Wearing the unit and then destroying it at once leaves the
                                // victim without whatever the unit replaced.
                                victim.apparel.Wear(BatteryUnit);
                                BatteryUnit.Destroy(DestroyMode.Vanish);
                            }
                        }
                    }
                    else
                    {
                        List<Pawn> Pawns = CommonRadar.Radar.FindAllPawns(this.Position, 45).ToList();
                        Pawns.Remove(this);
                        if (Pawns.Count() > 1)
                        {
                            // Unlike the 80% branch there is no year bonus here, so fewer than 10
                            // other pawns gives zero strikes.
                            for (int i = 0; i < Pawns.Count() / 10; i++)
                            {
                                WeatherEvent_LightningStrike lightningStrike = new WeatherEvent_LightningStrike(Pawns.RandomElement().Position);
                                Find.WeatherManager.eventHandler.AddEvent(lightningStrike);
                            }
                        }
                    }
                }
            }
        }

        public override void Tick()
        {            
            base.Tick();

            // 5400-tick period; at other ticks only the base tick runs.
            if (Find.TickManager.TicksGame % 5400 == 0)
            {
                this.DoHealDamagedBodyPart(false);
            }
        }

        /// <summary>
        /// Picks one random tendable injury, tends it (quality 1 when enhancedAI, otherwise random)
        /// and heals 0 to 1 points, or 0 to 2 when enhancedAI; returns without effect if nothing is
        /// tendable.
        /// </summary>
        private void DoHealDamagedBodyPart(bool enhancedAI)
        {
            IEnumerable<Hediff_Injury> injuriesTendable = health.hediffSet.GetInjuriesTendable();
            if (!(injuriesTendable.Count() > 0))
                return;
            Hediff_Injury randomElement = injuriesTendable.RandomElement<Hediff_Injury>();
            HediffComp_Tendable compTendable = randomElement.TryGetComp<HediffComp_Tendable>();
            if (compTendable != null)
            {
                compTendable.CompTended(enhancedAI ? 1f : Rand.Value);
            }
            randomElement.DirectHeal(Rand.RangeInclusive(0, enhancedAI ? 2 : 1));
        }

    }
}
