using System;
using System.IO;
using System.Linq;
using AskaTeleportation;
using BepInEx;
using HarmonyLib;
using HostStandIn;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using Xunit;

// Harmony patches and the plugin's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaTeleportation.Tests;

// Starts the plugin as BepInEx and the game do, on the stand-in host.
internal static class TestHost
{
    internal static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "AskaTeleportation.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // A fresh world and a fresh launch: the previous launch's patches are removed first, so each
    // game method carries the plugin's patches once.
    internal static World Start(string configDir = null, string sessionId = "test-save")
    {
        World.Reset();
        new Harmony("AskaTeleportation.Tests").UnpatchAll();
        Paths.ConfigPath = configDir ?? NewFolder();
        new Plugin().Load();
        return World.Build(sessionId);
    }

    internal static World StartWithSettings(string settings)
    {
        var dir = NewFolder();
        File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"), "[Portals]\n" + settings + "\n");
        return Start(dir);
    }

    // The local player, with its tool started and the save's registry loaded.
    internal static PlayerCharacter Player(World world, int jotunBlood = 10, Vector3? at = null)
    {
        var player = world.SpawnPlayer(at ?? new Vector3(0f, 0f, -10f), local: true, jotunBlood: jotunBlood);
        World.Step(2);
        return player;
    }

    // Aim at an arch, use it and confirm the open-portal dialog.
    internal static void Open(World world, Character player, Structure arch)
    {
        world.Aim(arch);
        world.Use(player);
        World.Step();
        world.OpenMenu<ConfirmActionMenu>().PressConfirm();
        World.Step(3);
    }

    internal static int JotunBlood(World world, Character player)
        => player.Inventory.GetItemCollection().GetItemQuantity(world.Item(World.JotunBloodAsset));

    internal static PortalRecord Record(string name) => PortalRegistry.Current.Portals.Single(p => p.Name == name);

    internal static bool Toasted(string text) => NotificationMenu.Shown.Any(t => t.EndsWith(": " + text));
}
