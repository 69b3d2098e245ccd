/*
 * Defines a pawn that acts every 1,800 game ticks. It patches one of its own injuries and removes
 * colonist buildings within five cells. It then takes one random stack of the first material found
 * among gold, silver, plasteel and steel. Eighty percent goes into its inventory and the whole
 * stack is removed, with a letter giving the original count. Each hit it does not absorb calls
 * lightning onto a random nearby colonist.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;
using CommonRadar;

namespace Ixdevel
{
    public class PFox : Pawn
    {
        public override void Tick()
        {
            base.Tick();
            // This is keyed to the global tick count, so every fox runs it on the same ticks.
            if (Find.TickManager.TicksGame % 1800 == 0)
            {
                DoHealDamagedBodyPart(false);
                List<Building> buildings = Find.ListerBuildings.allBuildingsColonist;
                // It iterates over a copy, since destroying a building takes it out of the
                // lister's list and would break enumeration of the original.
                foreach (Building building in buildings.ToList())
                {
                    // Horizontal distance must be under 5: an offset of (3,3), about 4.24, is
                    // destroyed, while (3,4), exactly 5, is not.
                    if ((building.Position - Position).LengthHorizontal < 5f)
                    {
                        building.Destroy(DestroyMode.Vanish);
                    }
                }
                // At most one stack is taken per pass. If there is no gold, silver, plasteel or
                // steel, nothing is taken.
                int stackCount = 0;
                List<Thing> stacks = Find.ListerThings.ThingsOfDef(ThingDefOf.Gold);
                if (stacks.Count > 0)
                {
                    Thing stack = stacks.RandomElement<Thing>();
                    Thing stolen = ThingMaker.MakeThing(ThingDefOf.Gold, null);
                    // The fox receives 80% of the stack, truncated; for example, a stack of 57
                    // yields 45, and a stack of 1 yields nothing.
                    stolen.stackCount = (int)(stack.stackCount * 0.8f);
                    // The original count is kept for the letter, because the stack is destroyed
                    // next.
                    stackCount = stack.stackCount;
                    // A zero-count thing is never added, so a one-item stack is simply lost.
                    if (stolen.stackCount > 0) inventory.container.TryAdd(stolen);
                    // The whole stack is destroyed, so the untaken 20 percent is lost as well.
                    stack.Destroy(DestroyMode.Vanish);
                    Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + stackCount.ToString() + ThingDefOf.Gold.label, LetterType.Good, this, null);
                }
                else
                {
                    stacks = Find.ListerThings.ThingsOfDef(ThingDefOf.Silver);
                    if (stacks.Count > 0)
                    {
                        Thing stack = stacks.RandomElement<Thing>();
                        Thing stolen = ThingMaker.MakeThing(ThingDefOf.Silver, null);
                        stolen.stackCount = (int)(stack.stackCount * 0.8f);
                        stackCount = stack.stackCount;
                        if (stolen.stackCount > 0) inventory.container.TryAdd(stolen);
                        stack.Destroy(DestroyMode.Vanish);
                        Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + stackCount.ToString() + ThingDefOf.Silver.label, LetterType.Good, this, null);
                    }
                    else
                    {
                        stacks = Find.ListerThings.ThingsOfDef(ThingDefOf.Plasteel);
                        if (stacks.Count > 0)
                        {
                            Thing stack = stacks.RandomElement<Thing>();
                            Thing stolen = ThingMaker.MakeThing(ThingDefOf.Plasteel, null);
                            stolen.stackCount = (int)(stack.stackCount * 0.8f);
                            stackCount = stack.stackCount;
                            if (stolen.stackCount > 0) inventory.container.TryAdd(stolen);
                            stack.Destroy(DestroyMode.Vanish);
                            Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + stackCount.ToString() + ThingDefOf.Plasteel.label, LetterType.Good, this, null);
                        }
                        else
                        {
                            // Steel is the last fallback; each branch differs only in its
                            // ThingDef.
                            stacks = Find.ListerThings.ThingsOfDef(ThingDefOf.Steel);
                            if (stacks.Count > 0)
                            {
                                Thing stack = stacks.RandomElement<Thing>();
                                Thing stolen = ThingMaker.MakeThing(ThingDefOf.Steel, null);
                                stolen.stackCount = (int)(stack.stackCount * 0.8f);
                                stackCount = stack.stackCount;
                                if (stolen.stackCount > 0) inventory.container.TryAdd(stolen);
                                stack.Destroy(DestroyMode.Vanish);
                                Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + stackCount.ToString() + ThingDefOf.Steel.label, LetterType.Good, this, null);
                            }
                        }
                    }
                }
            }
        }

        public override void PreApplyDamage(DamageInfo dinfo, out bool absorbed)
        {
            base.PreApplyDamage(dinfo, out absorbed);
            // Damage the base already absorbed triggers no lightning.
            if (absorbed)
            {
                return;
            }
            // These are the colonist pawns the radar helper returns for the fox's position with a
            // 45-cell radius.
            IEnumerable<Pawn> colonists = Radar.FindColonistPawns(Position, 45f);
            if (colonists.Count<Pawn>() > 0)
            {
                // One strike lands on a random listed colonist, on every unabsorbed hit.
                WeatherEvent_LightningStrike weatherEvent_LightningStrike = new WeatherEvent_LightningStrike(colonists.RandomElement<Pawn>().Position);
                Find.WeatherManager.eventHandler.AddEvent(weatherEvent_LightningStrike);
            }
        }

        /// <summary>
        /// Tends one random tendable injury and heals it a little. enhancedAI makes the tend
        /// quality 1 and the heal up to 2; otherwise the quality is random and the heal is up to 1.
        /// </summary>
        private void DoHealDamagedBodyPart(bool enhancedAI)
        {
            IEnumerable<Hediff_Injury> injuries = health.hediffSet.GetInjuriesTendable();
            if (!(injuries.Count<Hediff_Injury>() > 0))
            {
                return;
            }
            Hediff_Injury hediff_Injury = injuries.RandomElement<Hediff_Injury>();
            HediffComp_Tendable hediffComp_Tendable = hediff_Injury.TryGetComp<HediffComp_Tendable>();
            if (hediffComp_Tendable != null)
            {
                hediffComp_Tendable.CompTended(enhancedAI ? 1f : Rand.Value, 0);
            }
            // The only call passes false, so this heals 0 or 1 with equal chance, and half the
            // passes heal nothing.
            hediff_Injury.DirectHeal(Rand.RangeInclusive(0, enhancedAI ? 2 : 1));
        }
    }
}
