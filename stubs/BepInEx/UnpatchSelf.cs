// Stand-in for the UnpatchSelf member that BepInEx's Harmony build has and the served Lib.Harmony
// lacks: removes the patches made by this Harmony instance only.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
