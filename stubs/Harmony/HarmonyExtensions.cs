// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony 2.4.3 lacks: hands on to UnpatchAll(Id).
namespace HarmonyLib;
public static class HarmonyExtensions { public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id); }
