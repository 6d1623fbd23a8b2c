using System;
using BepInEx.Logging;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaTeleportation
{
    // Notes every arch as it spawns and injects its interaction; an arch whose
    // source is missing or that is not built yet is queued for a later attempt.
    [HarmonyPatch(typeof(Structure))]
    public static class ArchSpawnPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("AfterSpawned")]
        public static void AfterSpawned(Structure __instance)
        {
            // Catch-all, because a single escaping exception unwinds straight
            // through the game's loading code.
            try
            {
                if (!ArchTargeting.IsArch(__instance)) { return; }
                ArchTargeting.NoteLoaded(__instance);

                string reason;
                if (ArchInteraction.TryInject(__instance, out reason)) { return; }
                // Only these two reasons are retried later; any other failure is final for this
                // arch.
                if (reason != "source-missing" && reason != "not-built") { return; }

                // Queued at most once, however often the arch spawns.
                for (int i = 0; i < ArchInteraction.Pending.Count; i++)
                {
                    if (ArchInteraction.Pending[i] == __instance) { return; }
                }
                ArchInteraction.Pending.Add(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Portals][attune] arch spawn hook failed: " + ex.Message);
            }
        }
    }
}
