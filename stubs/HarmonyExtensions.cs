// Stand-in for HarmonyX's Harmony.CreateAndPatchAll, which Lib.Harmony lacks: it hands on to
// the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
