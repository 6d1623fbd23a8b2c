using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaTeleportation;

/// <summary>
/// Opens an arch through the game's own confirmation dialog, the way structures are
/// dismantled (<c>ConfirmActionMenu</c>), and attunes it only when the player confirms.
/// </summary>
/// <remarks>
/// The price is paid at confirm time, never at the prompt: the player sees the menu,
/// decides, and only then is the reagent taken. Cancelling or the dialog vanishing leaves
/// the inventory untouched.
/// </remarks>
internal static class ArchConfirmDialog
{
    /// <summary>
    /// The game's localization keys used as the confirm and cancel captions.
    /// </summary>
    private const string ConfirmCaptionKey = "common.confirm";
    private const string CancelCaptionKey = "common.cancel";

    private const string Prefix = "[Portals][attune]";

    /// <summary>
    /// How long after the last frame we saw our dialog alive before it is treated as gone
    /// without a callback.
    /// </summary>
    private const float VanishGraceSeconds = 5f;

    /// <summary>
    /// The handlers are kept in static fields so the managed delegates stay referenced for as long
    /// as the converted callbacks on the dialog may still call them.
    /// </summary>
    private static Action<ConfirmActionMenu> _confirmHandler;
    private static Action<ConfirmActionMenu> _cancelHandler;
    private static Structure _arch;
    private static Menu _menu;
    private static bool _tracking;
    private static float _lastAliveAt;

    /// <summary>True while our dialog is on screen.</summary>
    internal static bool IsOpen
    {
        get
        {
            // A throw while reading the menu counts as closed, so callers never see an exception
            // from this property.
            try { return _menu != null && _menu.IsActive; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} reading the dialog's state threw: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Raises the game's confirmation dialog for the given arch. Returns false if nothing
    /// is shown, so the caller does not treat the attempt as a success.
    /// </summary>
    internal static bool TryOpen(Structure arch)
    {
        if (arch == null) return false;

        if (_tracking)
        {
            // A still-open dialog blocks a second one; a vanished one is forgotten and reopened.
            if (!HasVanished())
            {
                Plugin.Log.LogInfo($"{Prefix} a confirm dialog is already open - ignoring");
                return false;
            }

            Plugin.Log.LogInfo(
                $"{Prefix} the previous confirm dialog vanished without a callback - reopening");
            Forget();
        }

        var cost = Plugin.PortalCost;
        // A free cost skips resolution. Any other cost must be resolved before a dialog is
        // offered.
        if (cost == null || (!cost.IsFree && !cost.IsResolved))
        {
            Toast(Strings.Get(Strings.ToastCostInvalid), NotificationType.Big_Notif);
            Plugin.Log.LogWarning($"{Prefix} refused: cost unresolved");
            return false;
        }

        MenuManager manager;
        try
        {
            manager = MenuManager.Instance;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} reading MenuManager.Instance threw: {e}");
            return false;
        }

        if (manager == null)
        {
            Plugin.Log.LogWarning($"{Prefix} there is no MenuManager - the confirm dialog cannot be opened.");
            return false;
        }

        var prefab = ResolvePrefab(manager, arch);
        if (prefab == null)
        {
            Plugin.Log.LogWarning(
                $"{Prefix} no ConfirmActionMenu prefab could be resolved - the confirm dialog cannot be opened.");
            return false;
        }

        // The question is built once and reused for the dialog, the log and the fallback
        // notification.
        var question = Strings.Get(Strings.DialogOpenFor, cost.Describe());

        ConfirmActionMenu.ConfirmActionMenuParameters parameters;
        try
        {
            parameters = new ConfirmActionMenu.ConfirmActionMenuParameters
            {
                Title = Strings.Get(Strings.PromptOpen),
                Message = question,
                ConfirmMessage = ConfirmCaptionKey,
                CancelMessage = CancelCaptionKey,
                CloseOnConfirm = true,
                HideCancelButton = false,
                DontCloseOnEscape = false,
            };
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} building the confirm parameters threw: {e}");
            return false;
        }

        // These are set before the callbacks are converted. Every failure path after this point
        // calls Forget, so a failed open leaves no arch behind.
        _arch = arch;
        _confirmHandler = HandleConfirm;
        _cancelHandler = HandleCancel;

        try
        {
            parameters.OnConfirm = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(_confirmHandler);
            parameters.OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(_cancelHandler);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} converting the confirm/cancel callbacks threw: {e}");
            Forget();
            return false;
        }

        Menu dialog;
        try
        {
            dialog = manager.OpenMenuPrefab(prefab, parameters);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} opening the confirm dialog threw: {e}");
            Forget();
            return false;
        }

        // If the call returns null without throwing, no callback will ever arrive, so tracking is
        // dropped here.
        if (dialog == null)
        {
            Plugin.Log.LogWarning($"{Prefix} OpenMenuPrefab returned nothing - the confirm dialog did not open.");
            Forget();
            return false;
        }

        _menu = dialog;
        _tracking = true;
        // Starting the grace clock at open time means a dialog never seen alive still gets the
        // full five seconds.
        _lastAliveAt = SafeNow();

        Plugin.Log.LogInfo(
            $"{Prefix} dialog opened for the arch at {ArchInteraction.PositionText(arch)}: '{question}'");

        // If the localizer does not pass raw text through, the dialog may not read as
        // written, so the question is repeated as a plain notification.
        if (!RawTextRenders(Strings.Get(Strings.PromptOpen)))
        {
            Plugin.Log.LogWarning(
                $"{Prefix} the localizer does not pass unknown keys through, so the dialog's " +
                "title and message may not read as written - repeating the question as a notification.");
            Toast(question);
        }

        return true;
    }

    /// <summary>The player said yes: take the reagent, then attune.</summary>
    private static void HandleConfirm(ConfirmActionMenu menu)
    {
        // Copy the arch before Forget clears the field, so later state changes cannot affect this
        // attunement.
        var arch = _arch;
        // Clearing first lets a new dialog open even if Attune throws or returns early.
        Forget();

        try
        {
            Attune(arch);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} handling the confirmation threw: {e}");
        }
    }

    private static void HandleCancel(ConfirmActionMenu menu)
    {
        Forget();
        Plugin.Log.LogInfo($"{Prefix} cancelled");
    }

    /// <summary>
    /// The point where the reagent leaves the player and the arch gains a record.
    /// </summary>
    private static void Attune(Structure arch)
    {
        // A null arch reaches this point only when the dialog was confirmed after tracking was
        // cleared. Nothing is charged.
        if (arch == null) return;

        var registry = PortalRegistry.Current;
        if (registry == null)
        {
            Toast(Strings.Get(Strings.ToastNotReady), NotificationType.Big_Notif);
            return;
        }

        // Refuse an arch that is gone, dismantled or not built, so a confirmed dialog
        // cannot record a phantom portal or charge the player's reagent.
        if (!ArchTargeting.TrySnapshot(arch, out var snapshot))
        {
            Toast(Strings.Get(Strings.ToastGone), NotificationType.Big_Notif);
            Plugin.Log.LogWarning(
                $"{Prefix} confirm refused: the arch is gone, dismantled or not built - nothing taken");
            return;
        }

        // Re-attuning an arch that is already recorded is refused before any cost is checked or
        // taken.
        if (registry.TryFindByArch(arch, out var existing))
        {
            // Already attuned - nothing is taken.
            Toast(Strings.Get(Strings.ToastAlreadyOpen, existing.Name));
            return;
        }

        // The cost is checked again here because the earlier check ran when the prompt opened, not
        // when the player confirmed.
        var cost = Plugin.PortalCost;
        if (cost == null || (!cost.IsFree && !cost.IsResolved))
        {
            Toast(Strings.Get(Strings.ToastCostInvalid), NotificationType.Big_Notif);
            Plugin.Log.LogWarning($"{Prefix} confirm refused: cost unresolved");
            return;
        }

        // This stays 0 for a free cost. The summary log then reports "consumed 0 (free)".
        var consumed = 0;
        if (!cost.IsFree)
        {
            var inventory = PlayerInventory();
            if (inventory == null)
            {
                Toast(Strings.Get(Strings.ToastNotReady), NotificationType.Big_Notif);
                Plugin.Log.LogWarning($"{Prefix} confirm refused: no player inventory");
                return;
            }

            int have;
            try { have = inventory.GetItemQuantity(cost.Info); }
            catch (Exception e)
            {
                Toast(Strings.Get(Strings.ToastNotReady), NotificationType.Big_Notif);
                Plugin.Log.LogWarning($"{Prefix} confirm refused: inventory read failed: {e.Message}");
                return;
            }

            // Checking the quantity first means a short inventory is refused before anything is
            // removed.
            if (have < cost.Count)
            {
                Toast(Strings.Get(Strings.ToastNeedCost, cost.Describe()), NotificationType.Big_Notif);
                Plugin.Log.LogInfo(
                    $"{Prefix} confirm refused: have {have}, need {cost.Count} {cost.ItemName}");
                return;
            }

            // RemoveItems reports how many items it actually removed, and that count can be lower
            // than requested.
            try { consumed = inventory.RemoveItems(cost.Info, cost.Count); }
            catch (Exception e)
            {
                // If the removal throws, the amount removed is unknown, so no refund is attempted.
                Plugin.Log.LogWarning($"{Prefix} confirm aborted: cost removal failed: {e.Message}");
                return;
            }

            // For example, with a cost of 5 and only 3 removed, those 3 are put back and no record
            // is made.
            if (consumed < cost.Count)
            {
                // Only part of the cost was removed: return exactly that much.
                Plugin.Log.LogWarning(
                    $"{Prefix} confirm aborted: removed {consumed} of {cost.Count} {cost.ItemName}");
                Refund(inventory, cost, consumed);
                Toast(Strings.Get(Strings.ToastNeedCost, cost.Describe()), NotificationType.Big_Notif);
                return;
            }
        }

        // The record is created only after the full cost has been taken, or when the cost is free.
        var record = registry.Attune(snapshot);

        // A tinting problem degrades to the untinted attunement; the record is already saved.
        try { PortalVisuals.Apply(record, arch); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                $"{Prefix} the rune could not be applied to {record.Name}: {e.Message}");
        }

        PortalNaming.ApplyPortalName(arch, record);

        Toast(Strings.Get(Strings.ToastOpened, record.Name));
        Plugin.Log.LogInfo(
            $"{Prefix} confirmed: consumed {consumed} {(cost.IsFree ? "(free)" : cost.ItemName)}, attuned {record.Name}");

        // With another portal on the ring the new one has somewhere to go.
        if (registry.Portals.Count >= 2)
        {
            PortalTool.RequestDestinationDialog(record);
        }
    }

    /// <summary>Best-effort put of a partially removed cost back into the inventory.</summary>
    private static void Refund(ItemCollection inventory, ItemCost cost, int consumed)
    {
        // A refund of zero or less, or one missing its inventory or cost, does nothing.
        if (inventory == null || cost == null || consumed <= 0) return;

        try
        {
            var added = inventory.AddItems(cost.Info, consumed);
            // A shortfall is only logged. The player is not told about it and nothing is retried.
            if (added < consumed)
            {
                Plugin.Log.LogError(
                    $"{Prefix} refund incomplete: {added} of {consumed} {cost.ItemName} returned - " +
                    $"{consumed - added} lost");
            }
            else
            {
                Plugin.Log.LogInfo($"{Prefix} refunded {consumed} {cost.ItemName}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(
                $"{Prefix} refund failed: {consumed} {cost.ItemName} lost: {e}");
        }
    }

    private static ItemCollection PlayerInventory()
    {
        try
        {
            var character = PortalTool.LocalCharacter;
            if (character == null) return null;

            var inventory = character.Inventory;
            // A character without an inventory yields null, which Attune turns into a "not ready"
            // refusal.
            return inventory != null ? inventory.GetItemCollection() : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Prefix} player inventory lookup failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// True once our dialog has been gone for longer than the grace period.
    /// </summary>
    private static bool HasVanished()
    {
        // When nothing is tracked, there is nothing to wait for, so this counts as vanished.
        if (!_tracking) return true;

        var now = SafeNow();
        bool alive;
        try { alive = _menu != null && _menu.IsActive; }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} reading the dialog's state threw: {e}");
            alive = false;
        }

        if (alive)
        {
            _lastAliveAt = now;
            return false;
        }

        // With the dialog last seen alive at 100s, a check at 106s reports vanished (6 > 5), but a
        // check at 104s does not. A dialog that briefly reads inactive is therefore not dropped at
        // once.
        return now - _lastAliveAt > VanishGraceSeconds;
    }

    private static void Forget()
    {
        _tracking = false;
        _menu = null;
        _arch = null;
    }

    internal static void Reset()
    {
        Forget();
        // Reset also clears the grace timestamp, which Forget leaves alone.
        _lastAliveAt = 0f;
    }

    /// <summary>
    /// Reads the unscaled clock; a throw is logged and treated as zero.
    /// </summary>
    private static float SafeNow()
    {
        try { return Time.unscaledTime; }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} reading the clock threw: {e}");
            // A clock reading of zero can make the grace difference negative, which keeps a
            // tracked dialog counted as open.
            return 0f;
        }
    }

    /// <summary>
    /// Whether the localizer passes text it does not recognise straight through.
    /// </summary>
    private static bool RawTextRenders(string sample)
    {
        // An empty or null sample has nothing to compare, so it counts as rendering, and no repeat
        // notification is shown.
        if (string.IsNullOrEmpty(sample)) return true;

        try
        {
            var manager = SandSailorStudio.Localization.LocalizationManager.Instance;
            if (manager == null)
            {
                Plugin.Log.LogInfo(
                    $"{Prefix} there is no LocalizationManager to check raw-text rendering against - " +
                    "assuming the text renders as written.");
                return true;
            }

            // The second argument is passed exactly as the game's localizer expects. The check
            // looks only at whether the output equals the input.
            var rendered = manager.Loc(sample, false);
            // Ordinal comparison means any change the localizer makes, including case, counts as
            // not passing through.
            var passesThrough = string.Equals(rendered, sample, StringComparison.Ordinal);

            Plugin.Log.LogInfo(
                $"{Prefix} raw-text check: Loc(\"{sample}\") -> \"{rendered}\" " +
                $"(renders as written: {(passesThrough ? "yes" : "NO")}).");
            return passesThrough;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Prefix} the raw-text check threw: {e}");
            // On failure the text is assumed to render, so the question is not shown twice.
            return true;
        }
    }

    /// <summary>
    /// The confirm dialog prefab: the manager's registered one is preferred and the
    /// arch's dismantle dialog is the fallback.
    /// </summary>
    private static ConfirmActionMenu ResolvePrefab(MenuManager manager, Structure prefabSource)
    {
        try
        {
            // The prefab registered with the manager takes priority. The arch's dismantle dialog
            // is used only when none is registered or the lookup throws.
            var registered = manager.GetPrefab<ConfirmActionMenu>();
            if (registered != null) return registered;

            Plugin.Log.LogInfo(
                $"{Prefix} MenuManager has no registered ConfirmActionMenu prefab - " +
                "falling back to the arch's own dismantle dialog.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                $"{Prefix} MenuManager.GetPrefab<ConfirmActionMenu>() failed ({e.Message}) - " +
                "falling back to the arch's own dismantle dialog.");
        }

        try
        {
            if (prefabSource != null)
            {
                var dismantleMenu = prefabSource._confirmDismantleMenu;
                if (dismantleMenu != null)
                {
                    return dismantleMenu;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(
                $"{Prefix} reading the arch's dismantle dialog prefab threw: {e}");
        }

        // Null here makes TryOpen refuse without showing anything.
        return null;
    }

    private static void Toast(string message)
    {
        Toast(message, NotificationType.Normal);
    }

    private static void Toast(string message, NotificationType type)
    {
        // Refusals are shown in red; on failure the default notification is used.
        if (type == NotificationType.Big_Notif)
        {
            try
            {
                var title = message;
                // The hash comes from the message text, so repeated refusals with the same wording
                // share one hash.
                var hash = message.GetHashCode();
                // Refusals are shown for one second.
                var duration = 1f;
                // The same red is passed for both colour arguments.
                var red = new Color(0.85f, 0.20f, 0.18f, 1f);
                NotificationMenu.DisplayStacking(
                    NotificationType.Big_Notif, StackingType.Default, ref title, ref hash, ref duration, null,
                    red, red);
                return;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} red notification failed, using default: {e.Message}");
            }
        }

        // This is reached for normal notifications, and for red ones whose stacking display threw.
        try
        {
            var text = message;
            NotificationMenu.Display(type, ref text, false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Prefix} notification failed: {e.Message}");
        }
    }
}
