// Stand-in for the one member that BepInEx's Harmony fork (HarmonyX) adds and the plugin calls:
// Harmony.PatchAll(Type). The patching itself is Lib.Harmony's.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
