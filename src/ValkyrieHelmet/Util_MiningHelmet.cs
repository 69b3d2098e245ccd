/*
 * Gives shared access to one named thing definition.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace ValkyrieHelmet
{
    public static class Util_MiningHelmet
    {
        /// <summary>
        /// Looked up on every read, never cached.
        /// </summary>
        public static ThingDef miningHelmetGlowerDef => ThingDef.Named("VGlower");
    }
}
