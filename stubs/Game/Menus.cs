// Stand-in for the game's menus: the MenuManager opening menus from prefabs, the confirm and
// input-field confirm dialogs with buttons the host can press, the workstation menu with its
// outpost pulldown, and the notification toasts, which are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SandSailorStudio.UI
{
    public class MenuParameters : Il2CppSystem.Object { }

    public class Menu : MonoBehaviour
    {
        public bool IsActive => this != null && gameObject.activeInHierarchy;

        public virtual void Open(MenuParameters parameters) { }

        public void Close()
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    public class MenuManager : MonoBehaviour
    {
        public readonly List<Menu> prefabs = new();

        public static MenuManager Instance { get; private set; }

        private void Awake() => Instance = this;

        public T GetPrefab<T>() where T : Menu => prefabs.OfType<T>().FirstOrDefault(p => p.GetType() == typeof(T));

        public Menu OpenMenuPrefab(Menu prefab, MenuParameters parameters)
        {
            var menu = Instantiate(prefab);
            menu.gameObject.SetActive(true);
            menu.Open(parameters);
            return menu;
        }
    }
}

namespace SSSGame.UI
{
    using SandSailorStudio.Localization;
    using SandSailorStudio.UI;

    public class ConfirmActionMenu : Menu
    {
        public class ConfirmActionMenuParameters : MenuParameters
        {
            public string Title, Message, ConfirmMessage, CancelMessage;
            public bool CloseOnConfirm, HideCancelButton, DontCloseOnEscape;
            public Il2CppSystem.Action<ConfirmActionMenu> OnConfirm, OnCancel;
        }

        public RectTransform ConfirmButton;
        [NonSerialized] public ConfirmActionMenuParameters Parameters;

        public override void Open(MenuParameters parameters)
        {
            Parameters = (ConfirmActionMenuParameters)parameters;
            var loc = LocalizationManager.Instance;
            string L(string key) => loc == null ? key : loc.Loc(key, false);
            Console.WriteLine($"[Menu] {GetType().Name}: {L(Parameters.Title)} - {L(Parameters.Message)} [{L(Parameters.ConfirmMessage)}] [{L(Parameters.CancelMessage)}]");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void _OnConfirmButtonPressed()
        {
            Parameters?.OnConfirm?.Invoke(this);
            if (Parameters == null || Parameters.CloseOnConfirm) Close();
        }

        public void _OnCancelButtonPressed()
        {
            Parameters?.OnCancel?.Invoke(this);
            Close();
        }

        // Clicks, as the player makes them: a button that is off does nothing.
        public void PressConfirm()
        {
            var button = ConfirmButton != null ? ConfirmButton.GetComponent<Button>() : null;
            if (button == null || button.interactable) _OnConfirmButtonPressed();
        }

        public void PressCancel() => _OnCancelButtonPressed();
    }

    public class InputFieldHelper : MonoBehaviour
    {
        public string text;
    }

    public class InputFieldConfirmActionMenu : ConfirmActionMenu
    {
        public class InputFieldConfirmActionMenuParameters : ConfirmActionMenuParameters
        {
            public string defaultText, placeholderText;
            public bool checkForProfanities;
        }

        public InputFieldHelper InputFieldHelper;

        public override void Open(MenuParameters parameters)
        {
            base.Open(parameters);
            if (InputFieldHelper != null) InputFieldHelper.text = (parameters as InputFieldConfirmActionMenuParameters)?.defaultText;
        }

        // Its own confirm handler, as in the game, so a patch on it leaves the plain dialog alone.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _OnConfirmButtonPressed() => base._OnConfirmButtonPressed();
    }

    public class WorkstationMenu : Menu
    {
        public TMP_Dropdown outpostSelectionDropdown;
    }

    public class VillagerListController : MonoBehaviour
    {
        public TMP_Dropdown outpostSelectionDropdown;
    }
}

namespace SSSGame
{
    public enum NotificationType { Normal, NOTIFICATION, Notice, Warning, BAD_NOTIFICATION, Big_Notif, ERROR }

    public enum StackingType { Default, Queue }

    public class NotificationMenu : SandSailorStudio.UI.Menu
    {
        // Every toast shown, for the host and the tests to read back.
        public static readonly List<string> Shown = new();

        public static void Display(NotificationType type, ref string message, bool playSound = false) => Show(type, message);

        public static void DisplayStacking(NotificationType type, StackingType stacking, ref string message, ref int hash,
            ref float duration, Sprite icon, Color textColor, Color backgroundColor) => Show(type, message);

        private static void Show(NotificationType type, string message)
        {
            Shown.Add($"{type}: {message}");
            Console.WriteLine($"[Toast:{type}] {message}");
        }
    }
}
