// Stand-in for the one call the loader's own fork of Harmony has and Lib.Harmony lacks:
// harmony.UnpatchSelf(), handed on to Lib.Harmony's UnpatchAll with this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
