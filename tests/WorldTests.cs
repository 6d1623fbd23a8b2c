/*
 * Tests that the plugin hooks into the world as expected. Only the local player gets the tool. A
 * save's registry file is read, repaired and written back. Arches get a storage deposit copied
 * from the Eye of Odin. An open portal shows a rune effect whose colour follows the settings.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using AskaTeleportation;
using HostStandIn;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Network;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace AskaTeleportation.Tests;

public class WorldTests
{
    [Fact]
    public void Only_the_local_player_gets_the_tool()
    {
        var world = TestHost.Start();
        var local = world.SpawnPlayer(Vector3.zero, local: true);
        var remote = world.SpawnPlayer(new Vector3(2f, 0f, 0f), local: false);
        var npc = new GameObject("Wolf").AddComponent<Character>();
        npc.AuthorityMask = 1;
        // A spawned character that is not a player must get no tool either.
        npc.Spawned();

        var tool = local.transform.Find("Teleportation_Tool");
        Assert.NotNull(tool.GetComponent<TeleportEngine>());
        Assert.NotNull(tool.GetComponent<PortalTool>());
        Assert.Null(remote.transform.Find("Teleportation_Tool"));
        Assert.Null(npc.transform.Find("Teleportation_Tool"));
        // LocalCharacter is checked only after a frame has run.
        World.Step();
        Assert.Same(local, PortalTool.LocalCharacter);
    }

    [Fact]
    public void The_save_slots_registry_loads_repaired_and_is_written_back()
    {
        var dir = TestHost.NewFolder();
        // The file name carries the session id that is passed to Start below, "slot-7".
        var path = Path.Combine(dir, PortalStore.RegistryFolder, "portals-slot-7.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The file has three faults to repair: a null entry, two portals sharing AttunedOrder 1,
        // and Bay whose destination is its own order.
        File.WriteAllText(path, """
            { "Version": 1, "SessionId": "slot-7", "Portals": [
              null,
              { "Name": "Bay", "UniqueId": 11, "AttunedOrder": 1, "DestinationOrder": 1 },
              { "Name": "Hill", "UniqueId": 12, "AttunedOrder": 1, "DestinationOrder": 0 } ] }
            """);
        var world = TestHost.Start(dir, "slot-7");
        // Spawning the player and stepping loads this slot's registry and saves it again.
        TestHost.Player(world);

        var saved = JsonSerializer.Deserialize<RegistryFile>(File.ReadAllText(path));
        // The null entry is dropped and the orders are renumbered 1 and 2. Bay's destination
        // pointed at itself, so it is cleared to 0.
        Assert.Equal(new[] { "Bay", "Hill" }, saved.Portals.Select(p => p.Name));
        Assert.Equal(new[] { 1, 2 }, saved.Portals.Select(p => p.AttunedOrder));
        Assert.Equal(0, saved.Portals[0].DestinationOrder);
        Assert.Equal(2, PortalRegistry.Current.Portals.Count);
    }

    [Fact]
    public void A_built_arch_gets_a_deposit_cloned_from_the_Eye_of_Odin_and_an_unbuilt_one_once_it_is_built()
    {
        var world = TestHost.Start();
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        var area = arch.transform.Find("ActivityInteractionArea");
        var holder = area.Find("PortalDeposit");
        // The true argument includes inactive children, and Single fails unless there is exactly
        // one storage interaction.
        var storage = holder.GetComponentsInChildren<StorageInteraction>(true).Single();
        var container = holder.Find("Container").GetComponent<ItemContainerComponent>();

        Assert.Equal(StorageInteraction.StorageInteractionType.IsInventoryMenu, storage.storageType);
        Assert.Same(container, storage.storageContainer);
        Assert.Same(container.container, storage.Container);
        Assert.Same(arch.gameObject, storage.host);
        var archInteractable = area.GetComponent<NetworkObjectInteractable>();
        Assert.Same(archInteractable, storage.interactable);
        Assert.Contains(storage, archInteractable.registered);
        Assert.Contains(storage, area.GetComponent<StructureInteractionArea>().interactions);
        var eyeCollection = world.EyeOfOdin.GetComponent<InventoryComponent>().GetItemCollection();
        // The deposit's container is separate from the Eye of Odin's inventory, so items put in an
        // arch do not land in the Eye's items.
        Assert.False(eyeCollection.Contains(container.container));
        Assert.NotSame(eyeCollection, container.container.Inventory);

        var unbuilt = world.SpawnArch(new Vector3(-5f, 0f, 0f), built: false);
        TestHost.Player(world);
        Assert.Null(unbuilt.transform.Find("ActivityInteractionArea/PortalDeposit"));
        unbuilt.FinishBuilding();
        // The deposit is added within 2.1 seconds of building finishing, not when the arch is
        // spawned.
        World.Run(2.1f);
        Assert.NotNull(unbuilt.transform.Find("ActivityInteractionArea/PortalDeposit"));
    }

    /// <summary>
    /// Finds the one effect placed exactly at the arch's position. It fails if there are none or
    /// several.
    /// </summary>
    private static VisualEffect RuneAt(Structure arch)
        => Object.FindObjectsOfType<VisualEffect>().Single(v => v.transform.position == arch.transform.position);

    [Fact]
    public void An_open_portal_shows_a_scaled_rune_cycling_through_the_rainbow()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        TestHost.Open(world, player, arch);

        var rune = RuneAt(arch);
        Assert.Equal(new Vector3(3f, 3f, 3f), rune.transform.localScale);
        var before = rune.GetVector4("Color");
        World.Step(10);
        // Ten frames are enough for the rainbow cycle to change the colour. The light's red
        // channel follows the effect's colour.
        Assert.NotEqual(before, rune.GetVector4("Color"));
        Assert.Equal(rune.GetComponent<Light>().color.r, rune.GetVector4("Color").x);
    }

    [Fact]
    public void With_the_rainbow_off_the_rune_takes_RuneColor()
    {
        var world = TestHost.StartWithSettings("RuneRainbow = false\nRuneColor = cyan");
        var player = TestHost.Player(world);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        TestHost.Open(world, player, arch);
        World.Step();

        // cyan is read as red 0, green 1, blue 1 and alpha 1. With the rainbow off, that colour
        // stays fixed.
        Assert.Equal(new Vector4(0f, 1f, 1f, 1f), RuneAt(arch).GetVector4("Color"));
    }
}
