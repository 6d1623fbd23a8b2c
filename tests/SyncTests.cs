/*
 * These tests cover how the portal registry keeps up with arches leaving the world. A dismantled
 * arch must lose its record, its rune and the destinations aimed at it, in memory and in the save
 * file, once about two seconds of frames have run. An arch that merely unloads near the player is
 * dropped only on the third Sync that misses it. One unloaded 30 units away, and one still loaded
 * with id 0, are kept.
 */
using System.IO;
using AskaTeleportation;
using HostStandIn;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace AskaTeleportation.Tests;

public class SyncTests
{
    // The portals' runes stand on their own; the runestone's sits under it.
    private static int Runes() => System.Linq.Enumerable.Count(Object.FindObjectsOfType<VisualEffect>(), v => v.transform.parent == null);

    [Fact]
    public void A_dismantled_arch_drops_its_record_and_rune_and_clears_the_gates_aimed_at_it()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world, jotunBlood: 15);
        var a = world.SpawnArch(new Vector3(5f, 0f, 0f));
        TestHost.Open(world, player, a);
        TestHost.Open(world, player, world.SpawnArch(new Vector3(-5f, 0f, 0f)));
        TestHost.Open(world, player, world.SpawnArch(new Vector3(0f, 0f, 5f)));
        var registry = PortalRegistry.Current;
        // Portals 2 and 3 both point at Portal 1, so removing it must reset both to 0, the value
        // of an unset destination.
        registry.SetDestination(TestHost.Record("Portal 2"), TestHost.Record("Portal 1"));
        registry.SetDestination(TestHost.Record("Portal 3"), TestHost.Record("Portal 1"));
        Assert.Equal(3, Runes());

        a.Dismantle();
        // Runs Ceiling(2.1 / (1/30)) = 63 frames before the registry is checked.
        World.Run(2.1f);

        Assert.DoesNotContain(registry.Portals, p => p.Name == "Portal 1");
        Assert.Equal(0, TestHost.Record("Portal 2").DestinationOrder);
        Assert.Equal(0, TestHost.Record("Portal 3").DestinationOrder);
        Assert.DoesNotContain("Portal 1", File.ReadAllText(PortalStore.PathFor("test-save")));
        // Three runes drop to two because Portal 1's rune goes with its arch.
        Assert.Equal(2, Runes());
    }

    [Fact]
    public void An_arch_unloaded_near_the_player_goes_after_three_syncs_and_one_far_away_stays()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world, jotunBlood: 15, at: Vector3.zero);
        var near = world.SpawnArch(new Vector3(20f, 0f, 0f));
        var far = world.SpawnArch(new Vector3(0f, 0f, 30f));
        // An arch that reports no id stays loaded near the player and is kept.
        var noId = world.SpawnArch(new Vector3(-20f, 0f, 0f));
        noId._uniqueId = 0;
        TestHost.Open(world, player, near);
        TestHost.Open(world, player, far);
        TestHost.Open(world, player, noId);
        var registry = PortalRegistry.Current;

        // Destroying the GameObjects unloads the arches without dismantling them.
        Object.DestroyImmediate(near.gameObject);
        Object.DestroyImmediate(far.gameObject);
        // The near arch, 20 units from the player, is missed twice and all three records stay. The
        // far arch, 30 units out, is never dropped.
        registry.Sync(ArchTargeting.Loaded, Vector3.zero);
        registry.Sync(ArchTargeting.Loaded, Vector3.zero);
        Assert.Equal(3, registry.Portals.Count);

        registry.Sync(ArchTargeting.Loaded, Vector3.zero);
        // Portal 1 was the near arch, opened first, so only it is gone after the third sync.
        Assert.Equal(new[] { "Portal 2", "Portal 3" }, System.Linq.Enumerable.Select(registry.Portals, p => p.Name));
    }
}
