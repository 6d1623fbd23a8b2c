/*
 * Runs ahead of the game's hard-landing handler and decides on each call whether the original
 * runs. It compares Time.time with a timestamp that TeleportEngine sets.
 */
using System;
using HarmonyLib;
using UnityEngine;
using SSSGame;

namespace AskaTeleportation
{
    // Skips hard-land fall damage while the suppress window after a teleport is open.
    [HarmonyPatch(typeof(PlayerSurvival))]
    public static class PlayerDamagePatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerSurvival.DoHardLand))]
        public static bool Prefix(PlayerSurvival __instance)
        {
            try
            {
                if (Time.time < TeleportEngine.SuppressDamageUntil)
                {
                    if (Plugin.DebugLogging) Plugin.Log.LogInfo("Teleport: hard-land fall damage suppressed (teleport window).");
                    // Returning false from a Harmony prefix skips DoHardLand entirely, so no fall
                    // damage is applied for this landing.
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // On any exception the prefix returns true, so the game's normal landing and
                // damage still run.
                Plugin.Log.LogError("PlayerDamagePatch error (letting hard-land through): " + ex);
                return true;
            }
        }
    }
}
