// Stand-in for the one member that the loader's own Harmony build has and Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            // Patches every [HarmonyPatch] method of the type under a new Harmony id.
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
