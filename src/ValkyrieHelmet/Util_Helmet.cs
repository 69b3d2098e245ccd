/*
 * Looks up the VGlower thing definition by name on every access.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace ValkyrieHelmet
{
	public static class Util_Helmet
	{
		public static ThingDef GlowerDef { get { return ThingDef.Named("VGlower"); } }
	}
}
