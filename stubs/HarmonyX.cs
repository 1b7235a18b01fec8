// HarmonyX's one call beyond Lib.Harmony, written over the real Lib.Harmony package.
namespace HarmonyLib;
public static class HarmonyXExtensions {
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
