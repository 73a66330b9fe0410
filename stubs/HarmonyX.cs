/*
 * Stand-in for the one member of BepInEx's Harmony fork that the plug-in calls and that the Harmony
 * package served here lacks: UnpatchSelf, which removes every patch of this Harmony instance.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
