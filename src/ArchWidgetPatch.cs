using HarmonyLib;
using SSSGame;

namespace AskaTeleportation;

/// <summary>
/// Skips the storage widget refresh for a portal arch session whose refresh is unsafe and
/// lets it through otherwise.
/// </summary>
internal static class ArchWidgetPatch
{
    private const string Prefix = "[Portals][attune]";

    internal static void Register()
    {
        try
        {
            Harmony.CreateAndPatchAll(typeof(RefreshWidgetDataPrefixPatch));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning(
                $"{Prefix} PlayerStorageInteractionSession.RefreshWidgetData not patched: {e.Message}");
        }
    }

    /// <summary>
    /// Patching only RefreshWidgetData leaves every other session step to the game.
    /// </summary>
    [HarmonyPatch(typeof(PlayerStorageInteractionSession), nameof(PlayerStorageInteractionSession.RefreshWidgetData))]
    internal static class RefreshWidgetDataPrefixPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(PlayerStorageInteractionSession __instance)
        {
            try
            {
                // Returning false skips the refresh only when the session belongs to an arch and
                // that arch reports an unsafe refresh; all else runs as usual.
                return !(ArchInteraction.TryGetArch(__instance, out var arch) && ArchInteraction.WidgetRefreshUnsafe(arch));
            }
            catch (System.Exception)
            {
                // Any failure lets the refresh run, so the game's widget is never left stale by
                // this patch.
                return true; // anything unexpected, let the game handle it
            }
        }
    }
}
