// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it hands on to
// Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
