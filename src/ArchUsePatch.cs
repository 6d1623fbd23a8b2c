using System;
using System.Collections.Generic;
using HarmonyLib;
using SSSGame;

namespace AskaTeleportation;

/// <summary>
/// The portal arch's Use interaction. This prefix replaces the game's handler for the portal
/// arch only; every other structure keeps the game's own behaviour.
/// </summary>
internal static class ArchUsePatch
{
    /// <summary>
    /// Shared log tag for the attune path; the destination refusal logs under its own tag.
    /// </summary>
    private const string Prefix = "[Portals][attune]";
    /// <summary>
    /// Keys already warned about, so a failing prefix or toast warns once per session rather than
    /// on every use.
    /// </summary>
    private static readonly HashSet<string> _logged = new();

    internal static void Register()
    {
        // A failed patch leaves the game's own Use handler in place; the mod still loads.
        try
        {
            Harmony.CreateAndPatchAll(typeof(UsePrefixPatch));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Prefix} Interaction.Use not patched: {e.Message}");
        }
    }

    /// <summary>
    /// Only the first warning for each key is logged; later ones with the same key are dropped.
    /// </summary>
    private static void WarnOnce(string key, string message)
    {
        if (_logged.Add(key)) Plugin.Log.LogWarning($"{Prefix} {message}");
    }

    [HarmonyPatch(typeof(Interaction), nameof(Interaction.Use))]
    internal static class UsePrefixPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Interaction __instance, ref bool __result)
        {
            try
            {
                if (!ArchInteraction.TryGetArch(__instance, out var arch) || arch == null)
                    return true; // not the portal arch: the game opens its own interaction

                // The game's handler is skipped, so Use reports false to the caller.
                __result = false;
                OnInteract(arch);
                return false;
            }
            catch (Exception e)
            {
                // Any failure falls back to the game's handler instead of swallowing the
                // interaction.
                WarnOnce("use-prefix", "Use prefix failed, deferring to the game: " + e.Message);
                return true;
            }
        }
    }

    /// <summary>The chosen structure was not built as a portal: make it one, or pick a destination.</summary>
    internal static void OnInteract(Structure arch)
    {
        // A null arch does nothing.
        if (arch == null) return;
        var reg = PortalRegistry.Current;
        // No registry yet means no portal can be found or made, so the player gets a red notice.
        if (reg == null) { Toast(Strings.Get(Strings.ToastNotReady), NotificationType.BAD_NOTIFICATION); return; }

        // An arch with no record is offered as a new portal rather than a destination chooser.
        if (!reg.TryFindByArch(arch, out var record))
        {
            ArchConfirmDialog.TryOpen(arch);
            return;
        }

        // With fewer than two portals there is nowhere to travel, so the chooser is never opened.
        if (reg.Portals.Count < 2)
        {
            Toast(Strings.Get(Strings.ToastNeedTwo), NotificationType.BAD_NOTIFICATION);
            Plugin.Log.LogInfo("[Portals][destination] refused: only one portal");
            return;
        }
        PortalTool.RequestDestinationDialog(record);
    }

    internal static void Toast(string message) => Toast(message, NotificationType.NOTIFICATION);

    /// <summary>
    /// Bad notifications are shown as a red stacking toast; anything else, or a failed red toast,
    /// goes through the default Display.
    /// </summary>
    internal static void Toast(string message, NotificationType type)
    {
        if (type == NotificationType.BAD_NOTIFICATION)
        {
            try
            {
                var text = message;
                // The message's hash is its stack key, so repeated copies of one notice share a
                // key.
                var hash = message.GetHashCode();
                // Each red notice shows for one second.
                float seconds = 1f;
                var red = new UnityEngine.Color(0.85f, 0.2f, 0.18f, 1f);
                NotificationMenu.DisplayStacking(NotificationType.BAD_NOTIFICATION,
                    StackingType.Queue, ref text, ref hash, ref seconds, null, red, red);
                return;
            }
            catch (Exception e)
            {
                // A failed red toast falls through to the default Display below.
                WarnOnce("toast-red", "red notification failed, using default: " + e.Message);
            }
        }
        try
        {
            var t = message;
            NotificationMenu.Display(type, ref t);
        }
        catch (Exception e)
        {
            WarnOnce("toast", "notification failed: " + e.Message);
        }
    }
}
