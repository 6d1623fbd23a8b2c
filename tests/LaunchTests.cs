/*
 * These tests cover plugin start-up against its settings file and legacy data, and text lookup.
 * The first test expects a fresh folder to get a config with the default cost, rainbow flag and
 * colour, plus a load line in the log. It then restarts with a cost lacking its count and an
 * unreadable colour, expecting an error and a warning. The second test seeds old-named settings, a
 * dev file and two registry folders. One launch must move them without overwriting newer
 * registries, and the next launch removes the .migrated archive. The last test expects texts
 * missing in German to fall back to English.
 */
using System.IO;
using System.Linq;
using AskaTeleportation;
using BepInEx.Logging;
using SandSailorStudio.Localization;
using UnityEngine;
using Xunit;

namespace AskaTeleportation.Tests;

public class LaunchTests
{
    [Fact]
    public void Load_writes_the_default_settings_and_refuses_a_cost_without_a_colon()
    {
        var dir = TestHost.NewFolder();
        TestHost.Start(dir);
        var cfg = File.ReadAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"));
        Assert.Contains("PortalCost = Item_Magic_EyeOfOdin:5", cfg);
        Assert.Contains("RuneRainbow = True", cfg);
        Assert.Contains("RuneColor = #33FF66", cfg);
        // ManualLogSource.History collects every logged line, formatted as level and source in
        // brackets, so the tests can match exact messages.
        Assert.Contains(ManualLogSource.History, l => l == "[Info:Bifrost] Bifrost v1.0.0 loaded.");

        // The cost names an item but has no ':count' part. It must end up neither free nor
        // resolved, so it cannot be opened at a guessed price.
        TestHost.StartWithSettings("PortalCost = Item_Magic_EyeOfOdin\nRuneColor = not-a-colour");
        Assert.Contains(ManualLogSource.History, l => l.StartsWith("[Error:Bifrost] [Portals][cost] bad PortalCost 'Item_Magic_EyeOfOdin'"));
        Assert.False(Plugin.PortalCost.IsFree);
        Assert.False(Plugin.PortalCost.IsResolved);
        Assert.Contains(ManualLogSource.History, l => l.StartsWith("[Warning:Bifrost] [Portals][visual] RuneColor 'not-a-colour'"));
        // #33FF66 gives 0x33/255 = 0.2, 0xFF/255 = 1 and 0x66/255 = 0.4, so the default colour
        // stays in force after the bad value.
        Assert.Equal(new Color(0.2f, 1f, 0.4f, 1f), Plugin.RuneColor);
    }

    [Fact]
    public void The_legacy_settings_and_registries_move_on_the_first_launch_and_the_archive_goes_on_the_next()
    {
        var dir = TestHost.NewFolder();
        // The old-named settings carry cost 2 against the default 5, so reading 2 afterwards shows
        // they were carried over rather than defaulted.
        File.WriteAllText(Path.Combine(dir, "ixretro.teleportation.cfg"), "[Portals]\nPortalCost = Item_Magic_EyeOfOdin:2\n");
        File.WriteAllText(Path.Combine(dir, "ixretro.teleportation.dev.cfg"), "dev");
        Directory.CreateDirectory(Path.Combine(dir, "Teleportation"));
        Directory.CreateDirectory(Path.Combine(dir, PortalStore.RegistryFolder));
        File.WriteAllText(Path.Combine(dir, "Teleportation", "portals-a.json"), "legacy a");
        File.WriteAllText(Path.Combine(dir, "Teleportation", "portals-b.json"), "legacy b");
        // portals-b.json exists in both folders. The copy already in the new folder must win and
        // the legacy one stays in place, while portals-a.json, only in the old folder, must show
        // up in the new one.
        File.WriteAllText(Path.Combine(dir, PortalStore.RegistryFolder, "portals-b.json"), "new b");

        TestHost.Start(dir);
        Assert.Equal(2, Plugin.PortalCost.Count);
        Assert.Contains("PortalCost = Item_Magic_EyeOfOdin:2", File.ReadAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg")));
        Assert.False(File.Exists(Path.Combine(dir, "ixretro.teleportation.cfg")));
        Assert.True(File.Exists(Path.Combine(dir, "ixretro.teleportation.cfg.migrated")));
        // The dev file is carried over under the new name with its content unchanged.
        Assert.Equal("dev", File.ReadAllText(Path.Combine(dir, "ixretro.bifrost.dev.cfg")));
        Assert.Equal("legacy a", File.ReadAllText(Path.Combine(dir, PortalStore.RegistryFolder, "portals-a.json")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(dir, PortalStore.RegistryFolder, "portals-b.json")));
        Assert.Equal("legacy b", File.ReadAllText(Path.Combine(dir, "Teleportation", "portals-b.json")));

        // On the second launch the .migrated archive is deleted, and the cost still reads 2 from
        // the new config file.
        TestHost.Start(dir);
        Assert.False(File.Exists(Path.Combine(dir, "ixretro.teleportation.cfg.migrated")));
        Assert.Equal(2, Plugin.PortalCost.Count);
    }

    [Fact]
    public void Texts_fall_back_to_English_and_the_prompt_labels_follow_a_language_switch()
    {
        var world = TestHost.Start();
        TestHost.Player(world);
        var arch = world.SpawnArch(new Vector3(5f, 0f, 0f));
        world.Aim(arch);
        Assert.Equal("Open portal", world.Prompt());

        // The German table holds none of the plugin's keys. Lookups therefore fall back to English
        // with the argument filled in, an unknown key comes back as itself, and the prompt stays
        // the same.
        world.Localization.SetLanguage(Language.German);
        Assert.Equal("Portal 3 is open.", Strings.Get(Strings.ToastOpened, "Portal 3"));
        Assert.Equal("no.such.key", Strings.Get("no.such.key"));
        Assert.Equal("Open portal", world.Localization.LocalizedStrings["PortalOpenInteractionConfig.menu"]);
        Assert.Equal("Open portal", world.Prompt());
    }
}
