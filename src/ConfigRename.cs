using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace AskaTeleportation;

/// <summary>
/// First-launch migration after the mod's identity was renamed to Bifrost. BepInEx bakes the
/// identity into the config path and never moves files, so the old settings and portal
/// registries would otherwise strand in the old names. Later launches find nothing to move.
///
/// Everything here is best-effort: a failed move logs and lets the mod run on its defaults,
/// it never keeps it from loading.
/// </summary>
internal static class ConfigRename
{
    private const string Prefix = "[Portals][rename]";
    private const string OldGuid = "ixretro.teleportation";
    private const string OldRegistryFolder = "Teleportation";

    internal static void Run(ConfigFile config, ManualLogSource log)
    {
        // Settings first, so a reload brings the moved values in before the rest of startup reads
        // them.
        MoveSettings(config, log);
        MoveDevSettings(log);
        MoveRegistry(log);
    }

    private static void MoveSettings(ConfigFile config, ManualLogSource log)
    {
        var liveWritten = false;
        string livePath = null;
        try
        {
            // Read the live path off the config itself rather than rebuilding it by hand.
            livePath = config.ConfigFilePath;
            // The legacy file sits in the same config folder under the old identity.
            var legacy = Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
            var backup = legacy + ".migrated";

            // A live file means migration already ran or the user set new values; the legacy file
            // is never copied over it.
            if (File.Exists(livePath))
            {
                // The new file wins; finish or clean up the legacy archive.
                if (File.Exists(backup)) { File.Delete(backup); log.LogInfo($"{Prefix} deleted the migrated legacy settings: {backup}"); }
                else if (File.Exists(legacy)) { File.Move(legacy, backup, overwrite: true); log.LogInfo($"{Prefix} legacy settings archived to {backup}"); }
                return;
            }
            // No legacy file: a fresh install, nothing to move.
            if (!File.Exists(legacy)) return;

            log.LogInfo($"{Prefix} legacy settings found: {legacy}");

            // Stage the copy beside the live file, then move it into place, so a failed copy
            // never leaves a half-written file under the live name.
            var staging = livePath + ".tmp";
            File.Copy(legacy, staging, overwrite: true);
            File.Move(staging, livePath, overwrite: true);
            liveWritten = true;
            log.LogInfo($"{Prefix} settings moved to {livePath}");

            // The config is still open from before the copy. Reload picks the new file up.
            config.Reload();
            // Archived rather than deleted, so a later launch sees the backup and cleans it up.
            File.Move(legacy, backup, overwrite: true);
            log.LogInfo($"{Prefix} legacy settings archived to {backup}");
        }
        catch (Exception e)
        {
            // Never keep the mod from starting. If the new file had already been written, remove
            // it so it is not taken for a real config on the next launch.
            log.LogWarning($"{Prefix} the settings could not be moved; the old file is untouched. {e}");
            // Removing the new file lets the next launch retry from the untouched legacy file.
            if (liveWritten && livePath != null)
            {
                try { File.Delete(livePath); }
                catch (Exception e2) { log.LogWarning($"{Prefix} the half-written settings file could not be removed: {e2.Message}"); }
            }
        }
    }

    private static void MoveDevSettings(ManualLogSource log)
    {
        try
        {
            var legacy = Path.Combine(Paths.ConfigPath, OldGuid + ".dev.cfg");
            var dev = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".dev.cfg");
            // An existing dev file is never overwritten; the legacy one stays put.
            if (!File.Exists(legacy) || File.Exists(dev)) return;
            File.Move(legacy, dev);
            log.LogInfo($"{Prefix} dev settings moved to {dev}");
        }
        catch (Exception e)
        {
            log.LogWarning($"{Prefix} the dev settings could not be moved; the old file is untouched. {e}");
        }
    }

    private static void MoveRegistry(ManualLogSource log)
    {
        try
        {
            var legacyDir = Path.Combine(Paths.ConfigPath, OldRegistryFolder);
            var dir = Path.Combine(Paths.ConfigPath, PortalStore.RegistryFolder);
            if (!Directory.Exists(legacyDir)) return;
            Directory.CreateDirectory(dir);

            var files = Directory.GetFiles(legacyDir);
            var moved = 0;
            for (var i = 0; i < files.Length; i++)
            {
                var name = Path.GetFileName(files[i]);
                var target = Path.Combine(dir, name);
                // Files already present under the new name win; the legacy copy is left in place.
                if (File.Exists(target)) { log.LogInfo($"{Prefix} kept the existing {name}; the legacy copy stays at {files[i]}"); continue; }
                File.Move(files[i], target);
                moved++;
            }
            log.LogInfo($"{Prefix} moved {moved} of {files.Length} portal registry file(s) to {dir}");
            // The legacy folder is removed only when nothing is left in it, so skipped files keep
            // it.
            if (Directory.GetFiles(legacyDir).Length == 0 && Directory.GetDirectories(legacyDir).Length == 0)
            {
                Directory.Delete(legacyDir);
                log.LogInfo($"{Prefix} removed the empty legacy folder {legacyDir}");
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"{Prefix} the portal registries could not be moved; the old folder is untouched. {e}");
        }
    }
}
