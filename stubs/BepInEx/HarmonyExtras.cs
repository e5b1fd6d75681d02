// Stand-in for the loader's HarmonyX extra: Harmony.UnpatchSelf, handed on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
