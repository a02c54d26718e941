// Stand-in for the HarmonyX extension that BepInEx ships and Lib.Harmony lacks, written for this
// project; it is not HarmonyX's code.
namespace HarmonyLib
{
    /// <summary>
    /// HarmonyX's instance shortcut for removing every patch that this Harmony instance applied.
    /// </summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
