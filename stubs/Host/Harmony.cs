// Stand-in for the one Harmony call that BepInEx's own Harmony build has and Lib.Harmony lacks;
// the patching itself is Lib.Harmony's.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
