/*
 * These tests cover the destination picker and the order of its entries. The first test opens two
 * portals and checks the picker then left open. It has a blank row plus Portal 1, and confirming
 * on the blank row changes nothing. Picking row 1 must set the destination in memory and in the
 * save file and show a toast. The second test checks that an input-field window opened by other
 * code still runs its own OnConfirm. The last two fix natural, case-insensitive name sorting and
 * the tie-break by attunement order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaTeleportation;
using HostStandIn;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AskaTeleportation.Tests;

public class DestinationTests
{
    [Fact]
    public void Picking_a_portal_and_confirming_sets_the_destination_and_the_blank_row_is_ignored()
    {
        var world = TestHost.Start();
        var player = TestHost.Player(world);
        TestHost.Open(world, player, world.SpawnArch(new Vector3(5f, 0f, 0f)));
        TestHost.Open(world, player, world.SpawnArch(new Vector3(-5f, 0f, 0f)));
        World.Step();

        var picker = world.OpenMenu<InputFieldConfirmActionMenu>();
        var pulldown = picker.GetComponentInChildren<TMP_Dropdown>();
        // Row 0 is blank and Portal 2 does not list itself, so Portal 1 is the only destination
        // offered.
        Assert.Equal(new[] { "", "Portal 1" }, pulldown.options.Select(o => o.text));
        // While the blank row is selected, the input field is hidden and Confirm is disabled. The
        // handler is then called directly, past the disabled button, and must leave the menu open
        // with DestinationOrder still 0.
        Assert.False(picker.InputFieldHelper.gameObject.activeSelf);
        Assert.False(picker.ConfirmButton.GetComponent<Button>().interactable);
        picker._OnConfirmButtonPressed();
        Assert.True(picker.IsActive);
        Assert.Equal(0, TestHost.Record("Portal 2").DestinationOrder);

        // Row 1 is Portal 1. Assigning the stub's value raises onValueChanged, as a user pick
        // would.
        pulldown.value = 1;
        picker.PressConfirm();
        Assert.False(picker.IsActive);
        Assert.Equal(1, TestHost.Record("Portal 2").DestinationOrder);
        // The destination must reach the save's registry file, matched on its indented JSON text,
        // not only the in-memory record.
        Assert.Contains("\"DestinationOrder\": 1", File.ReadAllText(PortalStore.PathFor("test-save")));
        Assert.True(TestHost.Toasted("Portal 2 now leads to Portal 1."));
    }

    [Fact]
    public void Another_input_field_windows_confirm_reaches_the_games_handler()
    {
        var world = TestHost.Start();
        var confirmed = false;
        // The window is opened straight from the menu prefab with its own OnConfirm, as other game
        // code would, so portal handling must not swallow that confirm.
        var menu = (InputFieldConfirmActionMenu)world.Menus.OpenMenuPrefab(world.Menus.GetPrefab<InputFieldConfirmActionMenu>(),
            new InputFieldConfirmActionMenu.InputFieldConfirmActionMenuParameters { CloseOnConfirm = true, OnConfirm = _ => confirmed = true });
        menu.PressConfirm();
        Assert.True(confirmed);
    }

    [Fact]
    public void Names_sort_naturally_ignoring_case_and_ordering_zero_padding_with_a_prefix_first()
    {
        // Digit runs compare by value, so 9 comes before 10. At equal value the shorter run goes
        // first, so 7 comes before 007, yet 007 still comes before 8 since 7 < 8. A name that is a
        // prefix of another sorts first.
        Assert.True(DestinationList.CompareNatural("Portal 9", "Portal 10") < 0);
        Assert.Equal(0, DestinationList.CompareNatural("portal 2", "Portal 2"));
        Assert.True(DestinationList.CompareNatural("Portal 7", "Portal 007") < 0);
        Assert.True(DestinationList.CompareNatural("Portal 007", "Portal 8") < 0);
        Assert.True(DestinationList.CompareNatural("Portal", "Portal 1") < 0);
    }

    [Fact]
    public void Equal_names_are_told_apart_by_their_order()
    {
        var records = new List<PortalRecord>
        {
            new() { Name = "Gate", AttunedOrder = 5 },
            new() { Name = "Portal 10", AttunedOrder = 1 },
            null,
            new() { Name = "gate", AttunedOrder = 3 },
        };
        // The null entry is dropped, and the two names that differ only in case are ordered by
        // AttunedOrder, 3 before 5. Only those tied names get their order appended, while Portal
        // 10 keeps its bare name.
        var ordered = DestinationList.Order(records);
        Assert.Equal(new[] { "gate 3", "Gate 5", "Portal 10" }, DestinationList.Labels(ordered));
    }
}
