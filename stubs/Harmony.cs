// Lib.Harmony lacks the loader's UnpatchSelf, so it hands on to UnpatchAll with this instance's id.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
