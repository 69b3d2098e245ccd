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
    /// <summary>
    /// A fox pawn that, besides normal pawn behaviour, periodically heals itself, removes nearby
    /// colony buildings and takes metal, and answers damage with lightning.
    /// </summary>
    public class PFox : Pawn
    {
        public override void Tick()
        {
            base.Tick();
            // Runs once every 1800 game ticks; all periodic effects share this single check.
            if (Find.TickManager.TicksGame % 1800 == 0)
            {
                DoHealDamagedBodyPart(false);
                List<Building> list = Find.ListerBuildings.allBuildingsColonist;
                // Iterates a copy because destroying a building changes the colonist building list
                // during the loop.
                foreach (Building building in list.ToList())
                {
                    // Uses horizontal distance, so anything under 5 cells away is removed, with no
                    // refund, since DestroyMode.Vanish is used.
                    if ((building.Position - Position).LengthHorizontal < 5f)
                    {
                        building.Destroy(DestroyMode.Vanish);
                    }
                }
                // Metals are tried in a fixed order of gold, silver, plasteel, then steel, and
                // only the first kind found on the map loses a stack.
                int num = 0;
                List<Thing> list2 = Find.ListerThings.ThingsOfDef(ThingDefOf.Gold);
                if (list2.Count > 0)
                {
                    Thing thing = list2.RandomElement<Thing>();
                    Thing thing2 = ThingMaker.MakeThing(ThingDefOf.Gold, null);
                    // The fox receives 80% of the stack, truncated; for example, a stack of 57
                    // yields 45, and a stack of 1 yields nothing.
                    thing2.stackCount = (int)(thing.stackCount * 0.8f);
                    // The letter reports the whole original stack size, not the smaller amount the
                    // fox carries.
                    num = thing.stackCount;
                    if (thing2.stackCount > 0) inventory.container.TryAdd(thing2);
                    // The original stack is destroyed whole, so the remaining 20% is lost, not
                    // left behind.
                    thing.Destroy(DestroyMode.Vanish);
                    Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + num.ToString() + ThingDefOf.Gold.label, LetterType.Good, this, null);
                }
                else
                {
                    list2 = Find.ListerThings.ThingsOfDef(ThingDefOf.Silver);
                    if (list2.Count > 0)
                    {
                        Thing thing3 = list2.RandomElement<Thing>();
                        Thing thing4 = ThingMaker.MakeThing(ThingDefOf.Silver, null);
                        thing4.stackCount = (int)(thing3.stackCount * 0.8f);
                        num = thing3.stackCount;
                        if (thing4.stackCount > 0) inventory.container.TryAdd(thing4);
                        thing3.Destroy(DestroyMode.Vanish);
                        Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + num.ToString() + ThingDefOf.Silver.label, LetterType.Good, this, null);
                    }
                    else
                    {
                        list2 = Find.ListerThings.ThingsOfDef(ThingDefOf.Plasteel);
                        if (list2.Count > 0)
                        {
                            Thing thing5 = list2.RandomElement<Thing>();
                            Thing thing6 = ThingMaker.MakeThing(ThingDefOf.Plasteel, null);
                            thing6.stackCount = (int)(thing5.stackCount * 0.8f);
                            num = thing5.stackCount;
                            if (thing6.stackCount > 0) inventory.container.TryAdd(thing6);
                            thing5.Destroy(DestroyMode.Vanish);
                            Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + num.ToString() + ThingDefOf.Plasteel.label, LetterType.Good, this, null);
                        }
                        else
                        {
                            list2 = Find.ListerThings.ThingsOfDef(ThingDefOf.Steel);
                            if (list2.Count > 0)
                            {
                                Thing thing7 = list2.RandomElement<Thing>();
                                Thing thing8 = ThingMaker.MakeThing(ThingDefOf.Steel, null);
                                thing8.stackCount = (int)(thing7.stackCount * 0.8f);
                                num = thing7.stackCount;
                                if (thing8.stackCount > 0) inventory.container.TryAdd(thing8);
                                thing7.Destroy(DestroyMode.Vanish);
                                Find.LetterStack.ReceiveLetter("LetterLabelFoxSteal".Translate(), "LetterFoxSteal".Translate() + num.ToString() + ThingDefOf.Steel.label, LetterType.Good, this, null);
                            }
                        }
                    }
                }
            }
        }

        public override void PreApplyDamage(DamageInfo dinfo, out bool absorbed)
        {
            base.PreApplyDamage(dinfo, out absorbed);
            if (absorbed)
            {
                return;
            }
            // Colonists within 45 cells of the fox are candidates for the strike.
            IEnumerable<Pawn> enumerable = from p in Radar.FindColonistPawns(Position, 45f)
                                           select p;
            if (enumerable.Count<Pawn>() > 0)
            {
                // One random colonist receives the strike each time the fox takes damage that is
                // not absorbed.
                WeatherEvent_LightningStrike weatherEvent_LightningStrike = new WeatherEvent_LightningStrike(enumerable.RandomElement<Pawn>().Position);
                Find.WeatherManager.eventHandler.AddEvent(weatherEvent_LightningStrike);
            }
        }

        /// <summary>
        /// Heals one random tendable injury; enhancedAI sets full tend quality and allows up to 2
        /// healing instead of up to 1.
        /// </summary>
        private void DoHealDamagedBodyPart(bool enhancedAI)
        {
            IEnumerable<Hediff_Injury> enumerable = from hd in health.hediffSet.GetInjuriesTendable()
                                                    select hd;
            if (!(enumerable.Count<Hediff_Injury>() > 0))
            {
                return;
            }
            Hediff_Injury hediff_Injury = enumerable.RandomElement<Hediff_Injury>();
            HediffComp_Tendable hediffComp_Tendable = hediff_Injury.TryGetComp<HediffComp_Tendable>();
            if (hediffComp_Tendable != null)
            {
                hediffComp_Tendable.CompTended(enhancedAI ? 1f : Rand.Value, 0);
            }
            // The heal amount may roll 0, so some calls only tend the injury.
            hediff_Injury.DirectHeal((float)Rand.RangeInclusive(0, enhancedAI ? 2 : 1));
        }
    }
}
