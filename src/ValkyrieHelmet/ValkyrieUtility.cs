/*
 * Apparel that hides itself and a helper that locates a sacrifice casket. Invisible removes its
 * own graphic record from its wearer's renderer each tick, so it never shows on the pawn.
 * FindAltarFor searches from the sleeper's position for the closest SacrificeCasket the traveler
 * can reserve and reach.
 */
using System;
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;

namespace ValkyrieHelmet
{
    /// <summary>
    /// Each tick while worn, deletes its own graphic from the wearer's apparel graphics, so the
    /// item stays invisible even when graphics are rebuilt.
    /// </summary>
    public class Invisible : Apparel
    {
        public bool init = false;

        public override void SpawnSetup()
        {
            base.SpawnSetup();

        }

        public override void Tick()
        {
            base.Tick();
            // Runs every tick while worn, as the wearer's apparel graphics may be rebuilt at any
            // time; the flag is cleared when the item is taken off.
            if (wearer !=null)
            {
                ApparelGraphicRecord apparelGraphicRecord;
                ApparelGraphicRecordGetter.TryGetGraphicApparel(this, wearer.story.BodyType, out apparelGraphicRecord);
                wearer.Drawer.renderer.graphics.apparelGraphics.Remove(apparelGraphicRecord);
                init = true;
            }
            if (init==true && wearer==null)
            {
                init = false;
            }
        }
    }
        public static class ValkyrieUtility
        {
            /// <summary>
            /// Returns the closest reachable SacrificeCasket from the sleeper's position that the
            /// traveler can reserve and reach, shares the traveler's faction, is not forbidden to
            /// the traveler and is not burning, or null.
            /// </summary>
            public static Sacrifice FindAltarFor(Pawn sleeper, Pawn traveler, bool sleeperWillBePrisoner, bool checkSocialProperness, bool forceCheckMedBed)
            {
            Sacrifice altar;
            Predicate<Thing> casketValidator = delegate(Thing t)
            {
                
                if (!traveler.CanReserveAndReach(t, PathEndMode.OnCell, Danger.None, 1))
                {
                    return false;
                }
                altar = (Sacrifice)t;
                return altar.Faction==traveler.Faction && !altar.IsForbidden(traveler) && !altar.IsBurning();
                
            };
            // The 9999 search distance leaves the search effectively unlimited; the result
            // overwrites the value the validator last stored in altar.
            altar = (Sacrifice)GenClosest.ClosestThingReachable(sleeper.Position, ThingRequest.ForDef(DefDatabase<ThingDef>.GetNamed("SacrificeCasket")), PathEndMode.OnCell, TraverseParms.For(traveler, Danger.Some, TraverseMode.PassDoors, false), 9999f, casketValidator, null, -1, false);
            return altar;
            }
        }
    }
