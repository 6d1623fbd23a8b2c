/*
 * Shows a destination picker for a portal by opening the game's InputFieldConfirmActionMenu and
 * replacing its text field with a cloned game pulldown filled with the attuned portals. TryOpen
 * validates its input, opens the menu and records the choices, callback and preselected order in
 * static fields, then enters the WaitingForMenu state. Tick, polled every frame, builds the
 * pulldown once the menu is active, gives up after a timeout, and later drops the tracking of a
 * window that disappears. Cancel and confirm both end in Forget, which returns every field to
 * Idle. Only one window can be tracked at a time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
#nullable enable

namespace AskaTeleportation;

// The destination window: the game's own InputFieldConfirmActionMenu, with its input field swapped
// out for a clone of one of the game's own pulldowns, listing the player's attuned portals.
// OpenMenuPrefab can return a menu that activates a few frames later, so the furnishing is deferred
// to the first tick on which the menu is active, with a timeout counted in unscaled time.
// The converted callbacks keep their managed delegate referenced so it cannot be collected.
internal static partial class DestinationDialog
{
    private const string Prefix = "[Portals][destination]";

    // Text keys for the dialog's two buttons.
    private const string ConfirmCaptionKey = "common.confirm";
    private const string CancelCaptionKey = "common.cancel";

    // The name given to the cloned pulldown.
    private const string CloneName = "PortalDestinationDropdown";

    // The description caption the cloned pulldown carries; it is hidden to leave only the pulldown.
    private const string SourceCaptionName = "Description";

    /// <summary>
    /// Unscaled seconds TryOpen's menu may stay inactive before Tick closes it and reports failure.
    /// Example: opened at 10.0, a tick at 15.2 gives 5.2 &gt; 5 and gives up.
    /// </summary>
    private const float ActivationTimeoutSeconds = 5f;
    /// <summary>
    /// Unscaled seconds a Ready window may stay inactive before HasVanished reports it gone.
    /// </summary>
    private const float VanishGraceSeconds = 5f;

    // Placement used when the window's own input field rect cannot be read.
    private static readonly Vector2 FallbackAnchorMin = new Vector2(0.5f, 0f);
    private static readonly Vector2 FallbackAnchorMax = new Vector2(0.5f, 0f);
    private static readonly Vector2 FallbackPivot = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// Used only when the input field's RectTransform or its parent cannot be read, together with
    /// the Panel found by name.
    /// </summary>
    private static readonly Vector2 FallbackAnchoredPosition = new Vector2(0f, 65.1f);
    private static readonly Vector2 FallbackSizeDelta = new Vector2(160f, 30f);

    /// <summary>
    /// Idle: nothing tracked. WaitingForMenu: opened but not yet furnished. Ready: the pulldown is
    /// built and confirm or cancel is awaited.
    /// </summary>
    private enum State { Idle, WaitingForMenu, Ready }
    private static State _state = State.Idle;

    private static Menu? _menu;
    private static InputFieldConfirmActionMenu? _dialog;
    private static nint _menuPointer;
    private static TMP_Dropdown? _dropdown;
    private static Button? _confirmButton;
    /// <summary>
    /// The choices in DestinationList.Order's order. Pulldown rows map onto this list, shifted by
    /// one when a blank row leads.
    /// </summary>
    private static List<PortalRecord>? _ordered;
    /// <summary>
    /// Set by PopulateOptions. When true, row 0 is the blank entry and every portal row index is
    /// one more than its list index.
    /// </summary>
    private static bool _hasBlank;
    /// <summary>
    /// The AttunedOrder to preselect. Zero or less, or a value no choice carries, gives the blank
    /// row.
    /// </summary>
    private static int _selectedOrder;
    private static Action<PortalRecord>? _onPick;
    private static float _openedAt;
    private static float _lastAliveAt;
    /// <summary>
    /// Held in fields so the managed delegates outlive their converted Il2Cpp wrappers.
    /// </summary>
    private static Action<ConfirmActionMenu>? _cancelHandler;
    private static Action<int>? _valueChangedHandler;

    /// <summary>
    /// True from a successful TryOpen until Forget runs, including the frames before the menu goes
    /// active.
    /// </summary>
    internal static bool IsOpen => _state != State.Idle;

    // Opens the window for `current`. `preselected` is the portal already chosen for `current`, or
    // null; a null preselect, or one not among the choices, opens on the blank entry.
    internal static bool TryOpen(
        PortalRecord? current,
        IReadOnlyList<PortalRecord>? choices,
        PortalRecord? preselected,
        Action<PortalRecord>? onPick)
    {
        // Any of these missing means nothing to show or nobody to tell, so the call returns false
        // before touching the game.
        if (current is null || choices is null || choices.Count == 0 || onPick is null)
        {
            Plugin.Log.LogWarning($"{Prefix} the picker was asked for with nothing to pick from - not opening.");
            return false;
        }

        // A second request while a window is waiting or ready is refused, because the static
        // fields can describe only one window.
        if (_state != State.Idle)
        {
            Plugin.Log.LogInfo($"{Prefix} a destination window is already open ({_state}) - ignoring.");
            return false;
        }

        MenuManager? menus;
        try { menus = MenuManager.Instance; }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} reading MenuManager.Instance threw: {exception}");
            return false;
        }

        if (menus == null)
        {
            Plugin.Log.LogWarning($"{Prefix} there is no MenuManager - the destination window cannot be opened.");
            return false;
        }

        InputFieldConfirmActionMenu? prefab;
        try { prefab = menus.GetPrefab<InputFieldConfirmActionMenu>(); }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} MenuManager.GetPrefab<InputFieldConfirmActionMenu>() threw: {exception}");
            return false;
        }

        if (prefab == null)
        {
            Plugin.Log.LogWarning($"{Prefix} MenuManager has no InputFieldConfirmActionMenu prefab - the destination window cannot be opened.");
            return false;
        }

        InputFieldConfirmActionMenu.InputFieldConfirmActionMenuParameters parameters;
        try
        {
            // CloseOnConfirm is false, so the game does not close the window on confirm;
            // HandleConfirm closes it after reading the pulldown. The caption fields get text
            // keys, not translated text.
            parameters = new InputFieldConfirmActionMenu.InputFieldConfirmActionMenuParameters
            {
                Title = Strings.Get(Strings.DialogSelectDestination),
                Message = string.Empty,
                ConfirmMessage = ConfirmCaptionKey,
                CancelMessage = CancelCaptionKey,
                CloseOnConfirm = false,
                HideCancelButton = false,
                DontCloseOnEscape = false,
                defaultText = string.Empty,
                placeholderText = string.Empty,
                checkForProfanities = false,
            };
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} building the destination window's parameters threw: {exception}");
            return false;
        }

        // The cancel callback is converted at assignment and its managed delegate is held.
        _cancelHandler = HandleCancel;
        // A failure here or below calls Forget, so IsOpen stays false and a later TryOpen is not
        // refused.
        try { parameters.OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(_cancelHandler); }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} converting the cancel callback threw: {exception}");
            Forget();
            return false;
        }

        Menu? menu;
        // The returned menu may not be active yet. That is why the furnishing waits for Tick
        // rather than happening here.
        try { menu = menus.OpenMenuPrefab(prefab, parameters); }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} opening the destination window threw: {exception}");
            Forget();
            return false;
        }

        if (menu == null)
        {
            Plugin.Log.LogWarning($"{Prefix} OpenMenuPrefab returned nothing - the destination window did not open.");
            Forget();
            return false;
        }

        _menu = menu;
        try
        {
            _menuPointer = menu.Pointer;
            // TryCast can return null. ResolveInputFieldDiv and ResolveConfirmButton then return
            // nothing, and the fallback placement and an ungated confirm are used.
            _dialog = menu.TryCast<InputFieldConfirmActionMenu>();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} reading the opened menu threw: {exception}");
            CloseAndFail();
            return false;
        }

        _onPick = onPick;
        _ordered = DestinationList.Order(choices);
        // With no preselect, the current portal's DestinationOrder is matched against each
        // choice's AttunedOrder in PopulateOptions.
        _selectedOrder = preselected is not null
            ? preselected.AttunedOrder
            : current.DestinationOrder;
        // The state and both timestamps are set only after every step that can fail, so a failed
        // open leaves nothing half-recorded.
        _state = State.WaitingForMenu;
        _openedAt = SafeNow();
        // Seeds the vanish timer so HasVanished measures from the opening if the window is never
        // seen active.
        _lastAliveAt = _openedAt;

        Plugin.Log.LogInfo($"{Prefix} window opening for {current.Name} with {_ordered.Count} choices.");
        return true;
    }

    // Polled every frame. Furnishes the window once it has gone active, gives up if it never does,
    // and drops the tracking of a window that has vanished.
    internal static void Tick()
    {
        if (_state == State.Idle)
        {
            return;
        }

        if (_state == State.WaitingForMenu)
        {
            bool active;
            // A throwing read counts as inactive, so the activation timeout can still end the
            // wait.
            try { active = _menu != null && _menu.IsActive; }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"{Prefix} reading the window's state threw: {exception}");
                active = false;
            }

            if (active)
            {
                // Any exception from Furnish closes the window, clears the state and shows the
                // failure toast, so the state never reaches Ready half-built.
                try { Furnish(); }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"{Prefix} building the destination window threw: {exception}");
                    CloseAndFail();
                    return;
                }

                _state = State.Ready;
                // Restarts the vanish grace from the moment the window was furnished.
                _lastAliveAt = SafeNow();
                return;
            }

            // Checked only while inactive, so a window that goes active on time is never timed
            // out.
            if (SafeNow() - _openedAt > ActivationTimeoutSeconds)
            {
                Plugin.Log.LogError(
                    $"{Prefix} the window did not go active within {ActivationTimeoutSeconds:F0}s of unscaled time - giving up.");
                CloseAndFail();
            }

            return;
        }

        // A window that has gone away without a callback gets its tracking dropped, so a later open
        // never trips over an object the game has since destroyed.
        if (HasVanished())
        {
            Plugin.Log.LogInfo($"{Prefix} the destination window vanished without a callback - dropping its tracking.");
            Forget();
        }
    }

    // Clones a live pulldown from the game, places it where the window's input field sits, hides
    // the input field and fills the pulldown with the destinations.
    private static void Furnish()
    {
        Transform? panel;
        Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        // The placement is read from the input field before it is hidden further down.
        var divObject = ResolveInputFieldDiv();
        var div = divObject == null ? null : AsRect(divObject.transform);
        // A parent is required because the clone goes into that parent, in the input field's slot.
        if (div != null && div.parent != null)
        {
            anchorMin = div.anchorMin;
            anchorMax = div.anchorMax;
            pivot = div.pivot;
            anchoredPosition = div.anchoredPosition;
            sizeDelta = div.sizeDelta;
            panel = div.parent;
            Plugin.Log.LogInfo($"{Prefix} placement read from the live InputFieldDiv rect.");
        }
        else
        {
            // The menu's own Panel hosts the pulldown at the fallback placement.
            anchorMin = FallbackAnchorMin;
            anchorMax = FallbackAnchorMax;
            pivot = FallbackPivot;
            anchoredPosition = FallbackAnchoredPosition;
            sizeDelta = FallbackSizeDelta;
            // FindPanel searches the menu depth-first for the first object named Panel. A null
            // result makes Furnish throw just below.
            panel = FindPanel();
            Plugin.Log.LogWarning($"{Prefix} the live InputFieldDiv rect could not be read - using the captured placement on the menu's Panel.");
        }

        if (panel == null)
        {
            throw new InvalidOperationException("the destination window has no Panel to host the pulldown");
        }

        // Cloning a pulldown the game already has keeps the game's look and option template
        // without building one from scratch.
        var source = FindLiveDropdown(out var route);
        if (source == null)
        {
            throw new InvalidOperationException("no live pulldown could be found to clone");
        }

        Plugin.Log.LogInfo($"{Prefix} pulldown cloned from {route}.");

        // The instance is a separate copy. The source pulldown stays where it was.
        var cloneObject = UnityEngine.Object.Instantiate(source.gameObject);
        if (cloneObject == null)
        {
            throw new InvalidOperationException("cloning the live pulldown returned nothing");
        }

        cloneObject.name = CloneName;
        // Passing false keeps the clone's local layout values, which PlaceClone then overwrites
        // with the placement taken above.
        cloneObject.transform.SetParent(panel, false);
        // The source may be inactive, since Resources.FindObjectsOfTypeAll also returns inactive
        // objects, so the clone is switched on explicitly.
        cloneObject.SetActive(true);

        _dropdown = cloneObject.GetComponent<TMP_Dropdown>();
        if (_dropdown == null)
        {
            throw new InvalidOperationException("the cloned pulldown carries no TMP_Dropdown");
        }

        // The input field is hidden only after a usable TMP_Dropdown is confirmed. If any step
        // before this throws, the field is still visible.
        if (divObject != null)
        {
            divObject.SetActive(false);
        }

        // PopulateOptions must run before ResolveConfirmButton, which reads _hasBlank.
        // AttachValueChanged comes last, so setting the initial value in PopulateOptions reaches
        // no listener of this class.
        HideSourceCaption(cloneObject);
        PlaceClone(cloneObject, anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta);
        PopulateOptions();
        ResolveConfirmButton();
        AttachValueChanged();
    }

    private static void HideSourceCaption(GameObject cloneObject)
    {
        try
        {
            // Transform.Find with a plain name looks only at direct children of the clone.
            var caption = cloneObject.transform.Find(SourceCaptionName);
            if (caption != null)
            {
                caption.gameObject.SetActive(false);
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} hiding the clone's source caption threw: {exception.Message}");
        }
    }

    private static void PlaceClone(
        GameObject cloneObject,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPosition,
        Vector2 sizeDelta)
    {
        // A clone without a RectTransform cannot take the placement, so this throws into Tick's
        // failure path.
        var rect = AsRect(cloneObject.transform);
        if (rect == null)
        {
            throw new InvalidOperationException("the cloned pulldown's transform is not a RectTransform");
        }

        try
        {
            var fitter = cloneObject.GetComponent<ContentSizeFitter>();
            if (fitter != null)
            {
                fitter.enabled = false; // sizeDelta must stand — the fitter would drive the width.
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} disabling the clone's ContentSizeFitter threw: {exception.Message}");
        }

        // All five values are copied as they are, so the pulldown takes over the input field's
        // slot, or the fallback slot, exactly.
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;
        Plugin.Log.LogInfo($"{Prefix} pulldown placed: anchoredPosition={rect.anchoredPosition} sizeDelta={rect.sizeDelta} anchorMin={rect.anchorMin} anchorMax={rect.anchorMax} pivot={rect.pivot}");
    }

    // A blank first entry is added when no remembered destination is among the choices.
    private static void PopulateOptions()
    {
        var names = DestinationList.Labels(_ordered!); // never empty here — TryOpen declines a null/empty set.

        // The row to show: the preselect when one is remembered, otherwise the blank entry.
        var selectedRow = -1;
        // Zero or less skips the search and leads to the blank row. Example: orders 2, 5 and 7
        // with _selectedOrder 5 give selectedRow 1 and no blank; _selectedOrder 0 or 4 gives
        // options "", 2, 5, 7 at value 0.
        if (_selectedOrder > 0)
        {
            for (var index = 0; index < _ordered!.Count; index++)
            {
                if (_ordered[index].AttunedOrder == _selectedOrder)
                {
                    selectedRow = index;
                    break;
                }
            }
        }

        // The first match wins when several choices share the AttunedOrder.
        _hasBlank = selectedRow < 0;

        // The clone arrives with the source pulldown's options, which are cleared before the
        // destinations are added.
        _dropdown!.options.Clear();
        if (_hasBlank)
        {
            _dropdown.options.Add(new TMP_Dropdown.OptionData(string.Empty));
        }

        for (var index = 0; index < names.Count; index++)
        {
            _dropdown.options.Add(new TMP_Dropdown.OptionData(names[index]));
        }

        // RefreshShownValue updates the caption to match the value set here.
        _dropdown.value = _hasBlank ? 0 : selectedRow;
        _dropdown.RefreshShownValue();
    }

    private static void ResolveConfirmButton()
    {
        _confirmButton = null;
        // Both a missing dialog cast and a missing ConfirmButton end here. Confirm then stays
        // clickable, and HandleConfirm's own blank check still refuses an empty choice.
        var rect = _dialog == null ? null : _dialog.ConfirmButton;
        if (rect == null)
        {
            Plugin.Log.LogWarning($"{Prefix} the window exposes no ConfirmButton - confirm cannot be gated.");
            return;
        }

        _confirmButton = rect.GetComponent<Button>();
        if (_confirmButton == null)
        {
            Plugin.Log.LogWarning($"{Prefix} the ConfirmButton carries no UnityEngine.UI.Button - confirm cannot be gated.");
            return;
        }

        // Confirm starts disabled only when the blank row is shown.
        _confirmButton.interactable = !_hasBlank;
    }

    private static void AttachValueChanged()
    {
        // Converted once at the AddListener boundary and its managed delegate held.
        _valueChangedHandler = HandleValueChanged;
        // Attached once per furnished window. The listener stays on the cloned pulldown.
        _dropdown!.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<int>>(_valueChangedHandler));
    }

    private static void HandleValueChanged(int value)
    {
        try
        {
            // With no gated button there is nothing to update. Example: with a blank row, value 0
            // disables confirm and value 2 enables it; without a blank every value enables it.
            if (_confirmButton == null)
            {
                return;
            }

            // The blank entry is not a selection: confirm stays inert until a portal is picked.
            _confirmButton.interactable = !_hasBlank || value != 0;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} updating the confirm button threw: {exception.Message}");
        }
    }

    // The game's cancel path, assigned as the window's OnCancel.
    private static void HandleCancel(ConfirmActionMenu menu)
    {
        // A late cancel after Forget has already run is ignored.
        if (_state == State.Idle)
        {
            return;
        }

        // Only the tracking is dropped. The game's cancel path closes the window itself, and
        // onPick is never called.
        Forget();
        Plugin.Log.LogInfo($"{Prefix} cancelled - nothing changed.");
    }

    // Reads the pulldown's choice, closes the window and hands the caller the chosen record.
    private static bool HandleConfirm()
    {
        int value;
        // A missing dropdown reads as -1, which either case below rejects.
        try { value = _dropdown == null ? -1 : _dropdown.value; }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} reading the pulldown's selection threw: {exception}");
            return false;
        }

        // Example with a blank row: value 0 is refused, value 2 maps to index 1.
        if (_hasBlank && value <= 0)
        {
            Plugin.Log.LogInfo($"{Prefix} confirm ignored: no destination is selected.");
            return false;
        }

        // The bounds check also catches a value from options that no longer match _ordered.
        var index = _hasBlank ? value - 1 : value;
        if (_ordered is null || index < 0 || index >= _ordered.Count)
        {
            Plugin.Log.LogWarning($"{Prefix} confirm ignored: selection {value} names no portal.");
            return false;
        }

        // The pick, callback and menu are copied out because Forget, two lines down, nulls the
        // fields they come from.
        var picked = _ordered[index];
        var onPick = _onPick;
        var menu = _menu;

        // State goes Idle before the close and the callback. A cancel the close may trigger
        // therefore does nothing, and onPick may open a new window.
        Forget();

        try
        {
            if (menu != null)
            {
                // Needed because the window was opened with CloseOnConfirm false.
                menu.Close();
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning($"{Prefix} closing the destination window threw: {exception.Message}"); }

        // An exception from the callback is logged and not rethrown, so the window is already
        // closed and the state stays Idle.
        if (onPick is not null && picked is not null)
        {
            try { onPick(picked); }
            catch (Exception exception) { Plugin.Log.LogError($"{Prefix} storing the chosen destination threw: {exception}"); }
        }

        // Every path returns false, whether the pick was delivered or refused.
        return false;
    }

    internal static void Register()
    {
        // Applies the Harmony patches declared on ConfirmPressPatch. If it fails, only a warning
        // is logged and the dialog still opens, but the confirm press will not reach
        // HandleConfirm.
        try { Harmony.CreateAndPatchAll(typeof(ConfirmPressPatch)); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} InputFieldConfirmActionMenu._OnConfirmButtonPressed not patched: {exception.Message}");
        }
    }

    // Drops every reference and resets the timers without touching any game object.
    internal static void Reset()
    {
        Forget();
        // Also zeroes the timestamps that Forget leaves as they are.
        _lastAliveAt = 0f;
        _openedAt = 0f;
    }

    private static void Forget()
    {
        // Resets only this class's fields. The game's menu is neither closed nor destroyed here,
        // and the handler fields keep their delegates.
        _state = State.Idle;
        _menu = null;
        _dialog = null;
        _menuPointer = IntPtr.Zero;
        _dropdown = null;
        _confirmButton = null;
        _ordered = null;
        _hasBlank = false;
        _onPick = null;
        _selectedOrder = 0;
    }

    private static void CloseAndFail()
    {
        try
        {
            if (_menu != null)
            {
                _menu.Close();
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning($"{Prefix} closing the failed destination window threw: {exception.Message}"); }

        Forget();

        // The toast is sent after Forget, so a throwing toast still leaves the state Idle.
        try { ArchUsePatch.Toast(Strings.Get(Strings.ToastWindowFailed), NotificationType.ERROR); }
        catch (Exception exception) { Plugin.Log.LogWarning($"{Prefix} the failure toast threw: {exception.Message}"); }
    }

    // True once the window has not been active for the grace period.
    private static bool HasVanished()
    {
        // The time is read once and used both to refresh and to compare.
        var now = SafeNow();
        bool active;
        try { active = _menu != null && _menu.IsActive; }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} reading the window's state threw: {exception}");
            active = false;
        }

        if (active)
        {
            // Each active sighting pushes the deadline back, so only a continuous gap longer than
            // the grace counts. Example: last active at 20.0, inactive at 25.1 returns true.
            _lastAliveAt = now;
            return false;
        }

        // A throwing IsActive read counts as inactive, so a destroyed menu is dropped after the
        // grace instead of being retried forever.
        return now - _lastAliveAt > VanishGraceSeconds;
    }

    // InputFieldHelper.gameObject is the window's input field block. Resolved per use and never
    // held across frames.
    private static GameObject? ResolveInputFieldDiv()
    {
        try
        {
            // Fetched fresh each call, so no reference to a destroyed block is kept between
            // frames.
            var helper = _dialog == null ? null : _dialog.InputFieldHelper;
            return helper == null ? null : helper.gameObject;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} reading the window's InputFieldHelper threw: {exception.Message}");
            return null;
        }
    }

    // The window's Panel child, found by name.
    private static Transform? FindPanel()
    {
        try
        {
            // A missing menu or a failed walk yields null, which Furnish turns into an exception.
            var root = _menu == null ? null : _menu.transform;
            return root == null ? null : FindDescendant(root, "Panel");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} walking the window for its Panel threw: {exception.Message}");
            return null;
        }
    }

    private static Transform? FindDescendant(Transform root, string name)
    {
        // Depth-first, pre-order: each child is tested before its own subtree, and the first match
        // in child order is returned.
        for (var index = 0; index < root.childCount; index++)
        {
            var child = root.GetChild(index);
            if (child == null)
            {
                continue;
            }

            // The name must match exactly and is case-sensitive.
            if (string.Equals(child.name, name, StringComparison.Ordinal))
            {
                return child;
            }

            var nested = FindDescendant(child, name);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    // A pulldown to clone: a workstation's outpost pulldown, else the villager list's, else any
    // pulldown in the scene that is not inside this window.
    private static TMP_Dropdown? FindLiveDropdown(out string route)
    {
        route = "nothing";

        try
        {
            // Workstation menus are tried first. Because FindObjectsOfTypeAll also returns
            // inactive instances, a menu that is not open can still supply its pulldown.
            var workstations = UnityEngine.Resources.FindObjectsOfTypeAll<WorkstationMenu>();
            for (var index = 0; index < workstations.Length; index++)
            {
                var workstation = workstations[index];
                if (workstation == null)
                {
                    continue;
                }

                var dropdown = workstation.outpostSelectionDropdown;
                if (dropdown != null)
                {
                    route = "WorkstationMenu.outpostSelectionDropdown";
                    return dropdown;
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} the WorkstationMenu route threw: {exception.Message}");
        }

        try
        {
            // Reached only when no workstation menu with a pulldown was found, or when that search
            // threw.
            var villagerLists = UnityEngine.Resources.FindObjectsOfTypeAll<VillagerListController>();
            for (var index = 0; index < villagerLists.Length; index++)
            {
                var villagerList = villagerLists[index];
                if (villagerList == null)
                {
                    continue;
                }

                var dropdown = villagerList.outpostSelectionDropdown;
                if (dropdown != null)
                {
                    route = "VillagerListController.outpostSelectionDropdown";
                    return dropdown;
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} the VillagerListController route threw: {exception.Message}");
        }

        try
        {
            // As a last resort, any pulldown not inside this window is accepted. This can include
            // inactive pulldowns, which Furnish switches on after cloning.
            var dropdowns = UnityEngine.Resources.FindObjectsOfTypeAll<TMP_Dropdown>();
            for (var index = 0; index < dropdowns.Length; index++)
            {
                var dropdown = dropdowns[index];
                // A pulldown inside the window being furnished is passed over.
                if (dropdown != null && !IsUnderOurMenu(dropdown.transform))
                {
                    route = "Resources.FindObjectsOfTypeAll<TMP_Dropdown>() scan";
                    return dropdown;
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} the whole-scene pulldown scan threw: {exception.Message}");
        }

        return null;
    }

    private static bool IsUnderOurMenu(Transform t)
    {
        try
        {
            var root = _menu == null ? null : _menu.transform;
            if (root == null)
            {
                return false;
            }

            // Walks from the pulldown up through each parent to the scene root, looking for the
            // window's transform.
            for (var node = t; node != null; node = node.parent)
            {
                // The native Pointer is compared too, because two managed wrappers of one Il2Cpp
                // object need not be the same reference.
                if (ReferenceEquals(node, root) || node.Pointer == root.Pointer)
                {
                    return true;
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} testing a pulldown's ancestry threw: {exception.Message}");
        }

        return false;
    }

    private static RectTransform? AsRect(Transform? t)
    {
        try
        {
            // A plain Transform makes TryCast return null, so callers get null rather than an
            // exception.
            return t == null ? null : t.TryCast<RectTransform>();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Prefix} reading a RectTransform threw: {exception.Message}");
            return null;
        }
    }

    private static float SafeNow()
    {
        try
        {
            // Unscaled time keeps the timeout and grace running while the game's time scale is
            // paused or slowed. A failed read returns 0.
            return Time.unscaledTime;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"{Prefix} reading the clock threw: {exception}");
            return 0f;
        }
    }
}
