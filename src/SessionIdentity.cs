using System;
using SandSailorStudio.Storage;
using UnityEngine;

namespace AskaTeleportation;

// The active session's id, for keying saved portal data per save slot. Found at the
// moment of need because the StorageManager exists only once a session is running:
// StorageManager.ActiveSessionID.
internal static class SessionIdentity
{
    // True when a save slot is open and its id was read; false on the title screen
    // or when reading the id failed.
    internal static bool TryGetSessionId(out string id)
    {
        id = null!;
        try
        {
            // Returns false while no StorageManager exists, as on the title screen.
            var storage = UnityEngine.Object.FindObjectOfType<StorageManager>();
            if (storage == null) return false;
            var active = storage.ActiveSessionID;
            // An empty id is treated the same as no open slot, so callers never key data by an
            // empty string.
            if (string.IsNullOrEmpty(active)) return false;
            id = active;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][store] session id read failed: {ex.Message}");
            return false;
        }
    }
}
