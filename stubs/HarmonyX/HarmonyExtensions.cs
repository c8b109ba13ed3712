// The one HarmonyX member the plug-in calls that Lib.Harmony lacks: Harmony.UnpatchSelf(), which
// removes only the patches made under this Harmony instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
