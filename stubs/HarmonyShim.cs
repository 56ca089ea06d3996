// Shim, not Harmony itself: HarmonyX's static Harmony.UnpatchID, which Lib.Harmony lacks, handed on to
// Lib.Harmony's UnpatchAll for that ID.
namespace HarmonyLib;

public static class HarmonyShim
{
    extension(Harmony)
    {
        public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
    }
}
