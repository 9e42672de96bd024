// Stands in for HarmonyX's Harmony.PatchAll(Type): applies the attributed patches of one class
// through the real Lib.Harmony package.
namespace HarmonyLib
{
    public static class HarmonyPatchAllShim
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
