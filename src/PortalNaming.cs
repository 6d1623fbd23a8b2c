using BepInEx.Logging;
using SSSGame;

namespace AskaTeleportation
{
    // Naming on attune: an arch without a custom name gets "Portal {order}".
    internal static class PortalNaming
    {
        const string Prefix = "[Portals][name]";

        // A custom name is the player's and stays. Otherwise the arch is renamed over rpc, and
        // the record and the portals file take the same name.
        internal static void ApplyPortalName(Structure arch, PortalRecord record)
        {
            if (arch == null || record == null) return;
            try
            {
                string existing = arch.GetCustomName();
                // A whitespace-only custom name counts as none and gets replaced.
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    Plugin.Log.LogInfo($"{Prefix} the arch is already called '{existing}' - leaving the player's name alone.");
                    return;
                }

                // The default name uses the attunement order: the third arch attuned becomes
                // "Portal 3".
                string name = "Portal " + record.AttunedOrder;
                arch.Rpc_ChangeName(name);
                // The record takes the name only after the rpc call returned, so a throwing rpc
                // leaves the record unchanged.
                record.Name = name;
                PortalRegistry registry = PortalRegistry.Current;
                // With no current registry the name is set in memory but not written to the
                // portals file.
                if (registry != null) registry.Save();
                Plugin.Log.LogInfo($"{Prefix} arch renamed to {name}");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"{Prefix} renaming the arch threw: {ex}");
                // Renaming failures only toast and log; attunement itself is not undone.
                ArchUsePatch.Toast(Strings.Get(Strings.ToastRenameFailed));
            }
        }
    }
}
