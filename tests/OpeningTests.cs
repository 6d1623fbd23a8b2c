/*
 * These tests cover opening a portal on an arch. They check the prompt labels before and after
 * opening, the confirm dialog and its price, and what is taken, recorded and renamed on confirm. A
 * short inventory, a cancel, an arch dismantled while its dialog is open and a cost naming no item
 * must all leave the inventory and registry untouched. A cost may be given by the item's shown
 * name or be zero. The tests also check that using the only portal asks for a second one, that the
 * Eye of Odin's interaction still runs the game's handler, and that an arch's storage widget still
 * refreshes.
 */
using System.IO;
using System.Linq;
using AskaTeleportation;
using HostStandIn;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using Xunit;

namespace AskaTeleportation.Tests;

public class OpeningTests
{
    [Fact]
    public void Aiming_shows_the_open_label_and_on_an_open_portal_the_change_destination_label()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        world.Aim(arch);
        Assert.Equal("Open portal", world.Prompt());

        TestHost.Open(world, player, arch);
        world.Aim(arch);
        Assert.Equal("Change destination", world.Prompt());
    }

    [Fact]
    public void Confirming_takes_the_cost_records_the_portal_and_renames_the_arch()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world, jotunBlood: 12);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        world.Aim(arch);
        // Use reports false on a closed arch, and the dialog is looked up only after one frame.
        Assert.False(world.Use(player));
        World.Step();
        var dialog = world.OpenMenu<ConfirmActionMenu>();
        // The default cost is 5 Jotun Blood, so 12 - 5 leaves the 7 checked below.
        Assert.Equal("Open a portal on this arch for 5 Jotun Blood?", dialog.Parameters.Message);
        dialog.PressConfirm();

        Assert.Equal(7, TestHost.JotunBlood(world, player));
        var record = TestHost.Record("Portal 1");
        // The record is tied to the arch through its unique id, and the arch takes the record's
        // name as its custom name.
        Assert.Equal(arch._uniqueId, record.UniqueId);
        Assert.Equal("Portal 1", arch.GetCustomName());
        Assert.Contains("\"Portal 1\"", File.ReadAllText(PortalStore.PathFor("test-save")));
        Assert.True(TestHost.Toasted("Portal 1 is open."));
        Assert.False(dialog.IsActive);
    }

    [Fact]
    public void A_short_inventory_a_cancel_and_an_arch_gone_meanwhile_take_nothing_and_record_nothing()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world, jotunBlood: 3);
        var arches = new[] { 5f, 10f, 15f }.Select(x => world.SpawnArch(new Vector3(x, 0f, 0f))).ToArray();

        // 3 Jotun Blood is below the default cost of 5, so the attempt is refused with a toast.
        TestHost.Open(world, player, arches[0]);
        Assert.True(TestHost.Toasted("You need 5 Jotun Blood to open a portal."));

        world.Aim(arches[1]);
        world.Use(player);
        World.Step();
        world.OpenMenu<ConfirmActionMenu>().PressCancel();

        world.Aim(arches[2]);
        world.Use(player);
        World.Step();
        // The arch is dismantled while its dialog is still open, so the confirm must find it gone
        // and charge nothing.
        arches[2].Dismantle();
        world.OpenMenu<ConfirmActionMenu>().PressConfirm();
        Assert.True(TestHost.Toasted("This arch is gone."));

        // After all three attempts the player still holds the starting 3 Jotun Blood and the
        // registry is empty.
        Assert.Equal(3, TestHost.JotunBlood(world, player));
        Assert.Empty(PortalRegistry.Current.Portals);
    }

    /// <summary>
    /// A cost of 2, given by the shown name, leaves 10 - 2 = 8. A count of 0 takes nothing and
    /// leaves 10.
    /// </summary>
    [Theory]
    [InlineData("Jotun Blood:2", 8)]
    [InlineData("Item_Magic_EyeOfOdin:0", 10)]
    public void A_cost_by_shown_name_or_a_free_one_opens_a_portal(string cost, int left)
    {
        var world = TestHost.StartWithSettings("PortalCost = " + cost);
        var player = TestHost.Player(world, jotunBlood: 10);
        TestHost.Open(world, player, world.SpawnArch(new Vector3(5f, 0f, 0f)));

        Assert.Equal(left, TestHost.JotunBlood(world, player));
        Assert.Single(PortalRegistry.Current.Portals);
    }

    [Fact]
    public void A_cost_naming_no_item_is_refused_before_the_dialog_opens()
    {
        // "Nothing" matches no asset name or shown name, so Use shows a toast and never opens the
        // dialog.
        var world = TestHost.StartWithSettings("PortalCost = Nothing:3");
        var player = TestHost.Player(world);
        world.Aim(world.SpawnArch(new Vector3(5f, 0f, 0f)));
        world.Use(player);
        World.Step();

        Assert.Null(world.OpenMenu<ConfirmActionMenu>());
        Assert.True(TestHost.Toasted("The portal cost in the settings names no known item."));
    }

    [Fact]
    public void Using_the_only_portal_asks_for_a_second_and_other_interactions_keep_the_games_handler()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        TestHost.Open(world, player, arch);

        world.Aim(arch);
        world.Use(player);
        World.Step(3);
        Assert.True(TestHost.Toasted("Open a second portal to choose a destination."));
        // The same hint must also be recorded in NotificationMenu.Shown under the BAD_NOTIFICATION
        // prefix.
        Assert.Contains(NotificationMenu.Shown, t => t.StartsWith("BAD_NOTIFICATION: Open a second"));
        Assert.Null(world.OpenMenu<InputFieldConfirmActionMenu>());

        // The Eye of Odin's storage interaction keeps the game's own handler, whose Use reports
        // true.
        world.Picking.SelectedPickable = world.EyeOfOdin.GetComponentInChildren<Pickable>();
        Assert.True(world.Use(player));
    }

    [Fact]
    public void The_storage_widget_of_an_injected_arch_still_refreshes()
    {
        var world = TestHost.Start();
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        world.Aim(arch);
        // On an arch the selected interaction is still a StorageInteraction. Its session must
        // refresh the widget without failing and count no items.
        var storage = (StorageInteraction)world.Picking.SelectedInteraction();
        var session = (PlayerStorageInteractionSession)storage.config.CreateSession(storage);

        session.RefreshWidgetData();
        Assert.Equal(0, session.WidgetItemCount);
    }
}
