// Stand-in for the game's interaction system: interactables, interaction areas, storage
// interactions with their sessions and prompt configs, and the picking of what the player aims at.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;

namespace SSSGame
{
    public enum InteractionOrder { Default = 0, Primary = 1, Secondary = 2, Tertiary = 3, Open = 8 }

    public class IInteractionArea : MonoBehaviour { }

    public class StructureInteractionArea : IInteractionArea
    {
        public Il2CppSystem.Collections.Generic.List<Interaction> interactions = new();
        [NonSerialized] public bool AreaDirty;

        public void SetAreaDirty() => AreaDirty = true;
    }

    // Holds the interactions that run through one networked object.
    public class INetworkInteractable : MonoBehaviour
    {
        [NonSerialized] public Il2CppSystem.Collections.Generic.List<Interaction> registered = new();

        // Only an interaction already moved onto this interactable is accepted.
        public bool TryRegisterInteraction(Interaction interaction)
        {
            if (interaction == null || interaction.interactable != this) return false;
            if (!registered.Contains(interaction)) registered.Add(interaction);
            return true;
        }

        public void MoveInteractionToThis(Interaction interaction) => interaction.interactable = this;

        public void UnregisterInteraction(Interaction interaction) => registered.Remove(interaction);
    }

    public class Interaction : MonoBehaviour
    {
        public INetworkInteractable interactable;
        [NonSerialized] public IInteractionArea _interactionArea;
        [NonSerialized] public Pickable _cachedPickable;

        public Pickable GetPickable() => _cachedPickable != null ? _cachedPickable : GetComponentInParent<Pickable>();

        public void InitializeInteractable()
        {
            if (interactable != null) interactable.TryRegisterInteraction(this);
        }

        // The player uses this interaction; the game opens what it stands for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Use(Character user)
        {
            Console.WriteLine($"[Game] {user?.name ?? "someone"} uses {GetType().Name} on '{gameObject.name}'");
            return true;
        }
    }

    public class ActivationInteraction : Interaction { }

    public class StorageInteraction : Interaction
    {
        public enum StorageInteractionType { IsInventoryMenu, IsEyeOfOdin }

        public StorageInteractionType storageType;
        public PlayerStorageInteractionConfig config;
        public ItemContainerComponent storageContainer;
        [NonSerialized] public ItemContainer Container;
        public GameObject host;
        public InteractionOrder order, openStructureOrder, openMilitiaOrder, villagerOrder, villagerAbortOrder;
        [NonSerialized] public new IInteractionArea _interactionArea;
    }

    public class InteractionConfig : ScriptableObject
    {
        // The localization key of one of this config's texts.
        public string GetKey(string suffix) => name + "." + suffix;
    }

    public class PlayerStorageInteractionConfig : InteractionConfig
    {
        public string storageMenuMessage;
        public string storageTitleMessage;
        public bool Localized;

        public Il2CppSystem.Collections.Generic.Dictionary<string, string> GetLocalizationStrings()
            => new() { [GetKey("menu")] = storageMenuMessage, [GetKey("title")] = storageTitleMessage };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InteractionSession CreateSession(Interaction interaction)
            => new PlayerStorageInteractionSession { Interaction = interaction, Config = this };
    }

    public class InteractionSession : Il2CppSystem.Object
    {
        public Interaction Interaction { get; set; }
        public InteractionConfig Config { get; set; }
    }

    public class PlayerStorageInteractionSession : InteractionSession
    {
        // What the storage widget last showed: the items in the interaction's container.
        public int WidgetItemCount { get; private set; } = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshWidgetData()
        {
            var container = (Interaction as StorageInteraction)?.Container;
            WidgetItemCount = container == null ? 0 : container.Count;
        }
    }
}

namespace SSSGame.Network
{
    public class NetworkObjectInteractable : SSSGame.INetworkInteractable { }

    public class NetworkActivationState : MonoBehaviour { }
}

namespace SSSGame.Render
{
    using SSSGame;

    public class AnimatorEventPlaySounds : MonoBehaviour { }

    public class PickingManager : MonoBehaviour
    {
        public Pickable SelectedPickable { get; set; }

        // What the use key acts on: the first live interaction of the aimed area.
        public Interaction SelectedInteraction()
        {
            var area = SelectedPickable != null ? SelectedPickable.GetComponent<StructureInteractionArea>() : null;
            if (area == null) return null;
            foreach (var interaction in area.interactions)
                if (interaction != null && interaction.gameObject.activeInHierarchy) return interaction;
            return null;
        }

        // The prompt shown while aiming: the menu text of a fresh session's config.
        public string PromptText()
        {
            if (SelectedInteraction() is not StorageInteraction storage || storage.config == null) return null;
            var session = storage.config.CreateSession(storage);
            return LocalizationManager.Instance.Loc(session.Config.GetKey("menu"), true);
        }
    }
}
