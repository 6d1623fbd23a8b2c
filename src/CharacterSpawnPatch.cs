/*
 * After every Character.Spawned call, this Harmony postfix passes the character to the shared
 * attach helper, with the TeleportEngine and PortalTool types under the name "Teleportation_Tool".
 */
using System;
using AskaShared.Game;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaTeleportation;

[HarmonyPatch(typeof(Character))]
public static class CharacterSpawnPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Character.Spawned))]
    public static void Spawned(Character __instance)
    {
        var types = new Type[] { typeof(TeleportEngine), typeof(PortalTool) };
        LocalPlayerTool.AttachOnSpawn(__instance, Plugin.Log, "Teleportation_Tool", Vector3.zero, types);
    }
}
