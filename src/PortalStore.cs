/*
 * Reads and writes a session's portal registry as indented JSON, one file per session id under the
 * BepInEx config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;

namespace AskaTeleportation;

internal static class PortalStore
{
    internal const string RegistryFolder = "Bifrost";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    internal static string PathFor(string sessionId)
        => Path.Combine(Paths.ConfigPath, RegistryFolder, $"portals-{sessionId}.json");

    /// <summary>
    /// Never throws and never returns null: a missing, null-deserializing or unreadable file yields
    /// a fresh registry for the session, and a warning is logged on failure. Missing Portals or
    /// SessionId fields are filled in so callers can use both directly.
    /// </summary>
    internal static RegistryFile Load(string sessionId)
    {
        var path = PathFor(sessionId);
        try
        {
            if (!File.Exists(path)) return new RegistryFile { SessionId = sessionId };

            var file = JsonSerializer.Deserialize<RegistryFile>(File.ReadAllText(path), Options);
            if (file is null) return new RegistryFile { SessionId = sessionId };

            file.Portals ??= new List<PortalRecord>();
            file.SessionId ??= sessionId;
            return file;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Portals][store] load failed for {sessionId} ({e.Message}); starting empty.");
            return new RegistryFile { SessionId = sessionId };
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling first and copies it over the real file, so a failed serialization
    /// or write leaves the previous file as it was. Failures are logged rather than thrown.
    /// </summary>
    internal static void Save(RegistryFile file)
    {
        var path = PathFor(file.SessionId);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, Options));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Portals][store] save failed for {file.SessionId}: {e.Message}");
        }
    }
}
