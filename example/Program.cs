// The start: does the host's part around the plugin and no more. BepInEx creates the plugin and
// calls Load; the game builds its world, spawns the players and arches and runs frames; the
// player aims, uses, confirms, picks and walks. Everything else is the plugin's own code.
using System;
using System.IO;
using AskaTeleportation;
using BepInEx;
using HostStandIn;
using SandSailorStudio.Localization;
using SSSGame;
using SSSGame.UI;
using TMPro;
using UnityEngine;

var configDir = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "AskaTeleportation-" + Guid.NewGuid().ToString("N")[..8]);
var sessionId = args.Length > 1 ? args[1] : "example-save";
Directory.CreateDirectory(configDir);
Paths.ConfigPath = configDir;
Console.WriteLine($"== config folder {configDir}, save slot {sessionId}");

new Plugin().Load();
var world = World.Build(sessionId);

Console.WriteLine("== the game spawns the players and the arches");
// Enough Jotun Blood for two portals at the default cost of 5, not for a third.
var player = world.SpawnPlayer(new Vector3(0f, 0f, -10f), local: true, jotunBlood: 10);
var remote = world.SpawnPlayer(new Vector3(3f, 0f, -10f), local: false);
var gateA = world.SpawnArch(new Vector3(10f, 0f, 0f), yaw: 0f);
var gateB = world.SpawnArch(new Vector3(-10f, 0f, 40f), yaw: 90f);
var third = world.SpawnArch(new Vector3(0f, 0f, 20f), yaw: 180f);
var building = world.SpawnArch(new Vector3(25f, 0f, 25f), built: false);
World.Run(2.5f);
Console.WriteLine($"== the local player has {(player.transform.Find("Teleportation_Tool") != null ? "a" : "no")} Teleportation_Tool, the remote one {(remote.transform.Find("Teleportation_Tool") != null ? "a" : "no")} Teleportation_Tool");
Console.WriteLine("== the arch under construction is finished");
building.FinishBuilding();
World.Run(2.5f);

// The player aims at an arch and uses it, confirms the open-portal dialog if it comes, and picks
// the first portal the destination picker offers if that comes.
void AimAndUse(Structure arch, string what)
{
    world.Aim(arch);
    Console.WriteLine($"== {what}: the prompt reads '{world.Prompt()}'");
    world.Use(player);
    World.Step();
    var confirm = world.OpenMenu<ConfirmActionMenu>();
    if (confirm != null)
    {
        Console.WriteLine("== the player confirms");
        confirm.PressConfirm();
    }
    World.Step(3);
    var picker = world.OpenMenu<InputFieldConfirmActionMenu>();
    if (picker == null) return;
    var pulldown = picker.GetComponentInChildren<TMP_Dropdown>();
    Console.WriteLine($"== the picker lists: {string.Join(", ", pulldown.options.ConvertAll(o => $"'{o.text}'"))}");
    pulldown.value = pulldown.options.FindIndex(o => o.text != "");
    Console.WriteLine($"== the player picks '{pulldown.captionText}' and confirms");
    picker.PressConfirm();
    World.Step();
}

AimAndUse(gateA, "the player aims at the first arch and uses it");
AimAndUse(gateB, "the player aims at the second arch and uses it");
AimAndUse(gateA, "the player uses the first portal again");
AimAndUse(third, "the player tries a third arch");

Console.WriteLine("== the player walks through the first portal");
player.transform.position = new Vector3(10f, 0f, -0.7f);
// The player walks on until the gate has carried them away.
for (int i = 0; i < 10 && Vector3.Distance(player.transform.position, gateA.transform.position) < 2f; i++)
{
    player.transform.position += new Vector3(0f, 0f, 0.2f);
    World.Step();
}
World.Step(3);
var survival = player.GetComponent<PlayerSurvival>();
Console.WriteLine($"== the player landed at {player.transform.position}, facing {player.transform.eulerAngles.y:F0} degrees");
survival.DoHardLand();
Console.WriteLine($"== a hard landing right after the teleport: health {survival.health}");
World.Run(2f);
survival.DoHardLand();
Console.WriteLine($"== a hard landing two seconds later: health {survival.health}");

Console.WriteLine("== the player renames the second portal 'Home', moves it two units east and dismantles the third arch; the game switches to German");
gateB.Rpc_ChangeName("Home");
gateB.transform.position += new Vector3(2f, 0f, 0f);
third.Dismantle();
world.Localization.SetLanguage(Language.German);
World.Run(2.5f);
world.Aim(gateB);
Console.WriteLine($"== the prompt now reads '{world.Prompt()}'");

foreach (var file in Directory.GetFiles(configDir, "portals-*.json", SearchOption.AllDirectories))
    Console.WriteLine($"== {file}\n{File.ReadAllText(file)}");
