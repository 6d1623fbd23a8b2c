/*
 * Tests that crossing an open portal's gate moves the local player to the destination portal, and
 * the cases where it does not. TwoPortals builds a world with two opened arches and a hill under
 * the second one. Walk then moves the player one frame at a time across the plane z = 0, where
 * arch A stands. The tests check the landing spot and facing, the registry's last-trip numbers and
 * the toasts shown.
 */
using System.Linq;
using AskaTeleportation;
using HostStandIn;
using SSSGame;
using UnityEngine;
using Xunit;

namespace AskaTeleportation.Tests;

public class TravelTests
{
    // Two open portals: A at (10, 0, 0) facing +z, B at (-10, 0, 40) facing +x on a terrain hill
    // whose top stands at 3.
    private static (World, PlayerCharacter, Structure, Structure) TwoPortals()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        var a = world.SpawnArch(new Vector3(10f, 0f, 0f), yaw: 0f);
        var b = world.SpawnArch(new Vector3(-10f, 0f, 40f), yaw: 90f);
        TestHost.Open(world, player, a);
        TestHost.Open(world, player, b);
        // The null-conditional cancels an input-field dialog only if one is left open after the
        // second open, so no menu is up when the tests start walking.
        world.OpenMenu<SSSGame.UI.InputFieldConfirmActionMenu>()?.PressCancel();
        var hill = new GameObject("Hill", typeof(BoxCollider), typeof(Terrain));
        hill.transform.position = new Vector3(-10f, 0f, 40f);
        // The box is centred at y 0 and is 6 tall, so its top is at 0 + 6 / 2 = 3. That gives the
        // landing height used in the first test.
        hill.GetComponent<BoxCollider>().size = new Vector3(10f, 6f, 10f);
        return (world, player, a, b);
    }

    // The player walks along z in steps of a fifth of a unit, one step a frame.
    private static void Walk(Character player, float x, int fromFifths, int toFifths)
    {
        int step = toFifths >= fromFifths ? 1 : -1;
        // Both ends are included. For example, Walk(x, -4, 1) visits z = -0.8, -0.6, … 0.2, and
        // Walk(x, 1, -4) walks the same steps back.
        for (int z = fromFifths; z != toFifths + step; z += step)
        {
            player.transform.position = new Vector3(x, 0f, z / 5f);
            World.Step();
        }
    }

    [Fact]
    public void Crossing_a_gate_lands_the_player_in_front_of_its_destination_on_the_ground_facing_its_way()
    {
        var (world, player, _, _) = TwoPortals();
        PortalRegistry.Current.SetDestination(TestHost.Record("Portal 1"), TestHost.Record("Portal 2"));

        // The last two steps go from z = 0 to z = 0.2, so the player passes through A's plane.
        Walk(player, 10f, -4, 1);
        World.Step(3);

        // B stands at x = -10 facing +x, so -8.5 is 1.5 units in front of it. The height is the
        // hill top, 3, plus the plugin's drop height.
        Assert.Equal(new Vector3(-8.5f, 3f + Plugin.SafeDropHeight, 40f), player.transform.position);
        Assert.Equal(90f, player.transform.eulerAngles.y, 2);
        Assert.Equal(90f, world.CameraPivot.eulerAngles.y, 2);
        Assert.Equal(1, PortalRegistry.Current.LastCameFrom);
        Assert.Equal(2, PortalRegistry.Current.LastTravelledTo);
        Assert.True(TestHost.Toasted("Travelled to Portal 2."));
    }

    [Fact]
    public void Walking_up_to_a_gate_sends_nowhere_and_a_gate_without_destination_says_so()
    {
        var (_, player, _, _) = TwoPortals();
        // Stopping at z = -0.2 keeps the player short of the gate, so nothing is sent and no toast
        // appears.
        Walk(player, 10f, -4, -1);
        Assert.Equal(new Vector3(10f, 0f, -0.2f), player.transform.position);
        Assert.False(TestHost.Toasted("This portal has no destination yet."));

        // Jumping from -0.2 to 0.2 crosses the gate. With no destination the player is left where
        // the walk put them, and the toast is shown.
        Walk(player, 10f, 1, 2);
        Assert.Equal(new Vector3(10f, 0f, 0.4f), player.transform.position);
        Assert.True(TestHost.Toasted("This portal has no destination yet."));
    }

    [Fact]
    public void A_knocked_down_or_mounted_player_does_not_travel()
    {
        var (world, player, _, _) = TwoPortals();
        PortalRegistry.Current.SetDestination(TestHost.Record("Portal 1"), TestHost.Record("Portal 2"));
        player.KnockedDown = true;
        Walk(player, 10f, -4, 1);
        player.KnockedDown = false;
        player.MountedObject = new GameObject("Horse");
        // The walk back crosses the gate a second time. The final position of -0.8 and a
        // LastTravelledTo of 0 show that neither crossing teleported.
        Walk(player, 10f, 1, -4);

        Assert.Equal(new Vector3(10f, 0f, -0.8f), player.transform.position);
        Assert.Equal(0, PortalRegistry.Current.LastTravelledTo);
    }

    [Fact]
    public void A_hard_landing_does_no_damage_inside_the_window_after_a_teleport_and_does_after_it()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        var survival = player.GetComponent<PlayerSurvival>();
        var engine = player.GetComponentInChildren<TeleportEngine>();
        Assert.True(engine.Request(new Vector3(50f, 0f, 50f), Vector3.forward));
        World.Step(3);

        survival.DoHardLand();
        Assert.Equal(100f, survival.health);
        World.Run(2f);
        survival.DoHardLand();
        Assert.Equal(100f - PlayerSurvival.HardLandDamage, survival.health);
    }
}
