/*
 * Stand-in for one overload that src/Plugin.cs calls and Lib.Harmony lacks: PatchAll with a type.
 * It hands on to Lib.Harmony, whose class processor applies the method-level [HarmonyPatch]
 * attributes of that one class.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
