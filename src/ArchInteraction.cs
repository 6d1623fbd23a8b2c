/*
 * Grafts a deposit point onto a built arch by cloning an existing Eye of Odin storage activation
 * and its Container under a new, initially inactive holder below the arch's interaction area.
 * TryInject runs the whole sequence: checks, source search, cloning, stripping of unwanted
 * components, repointing the kept InventoryMenu storage, binding and registration, and moving the
 * container into a private item collection. The interactions it places are recorded by native
 * pointer in a static set, which TryGetArch uses to map an interaction or session back to its
 * arch. Warnings are logged once per key. Arches whose container could not be re-filed are
 * remembered so that WidgetRefreshUnsafe reports them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Network;
using SSSGame.Render;
using SandSailorStudio.Inventory;
using UnityEngine;

namespace AskaTeleportation
{
    // A deposit site derived from the Eye of Odin, rebuilt over an Arch.
    //
    //   1. Clone the Eye of Odin activation and its Container into <area>/PortalDeposit, inactive.
    //      A live scene instance is preferred; an inactive prefab is the fallback.
    //   2. Keep the InventoryMenu StorageInteraction and destroy every other StorageInteraction copy.
    //   3. Repoint the kept one at the clone's ItemContainerComponent and arch.gameObject.
    //   4. Bind the area, activate, register with the arch's interactable and area.
    //   5. Take the container out of the Eye's ItemCollection and file it into a private collection
    //      owned by this holder.
    internal static class ArchInteraction
    {
        /// <summary>
        /// Exact name of the holder object. FindHolder, TryGetArch and the one-holder-per-arch
        /// check all match on it, and the private item collection is set up with it as well.
        /// </summary>
        internal const string HolderName = "PortalDeposit";
        /// <summary>
        /// The first place FindArea looks. If that child is missing or lacks the component,
        /// FindArea falls back to a full child search.
        /// </summary>
        private const string AreaChildName = "ActivityInteractionArea";
        /// <summary>
        /// A candidate Eye of Odin storage is accepted only if its full transform path, as built by
        /// PathOf, contains this substring under an ordinal comparison.
        /// </summary>
        private const string EyeOfOdinPathFragment = "InteractionAreaComplete/StorageInteraction";

        internal static readonly List<Structure> Pending = new List<Structure>();
        /// <summary>
        /// Keys already warned about. The set is static, so each key warns at most once per process
        /// even when later messages differ: a second "inject" failure with a new exception text is
        /// silent.
        /// </summary>
        private static readonly HashSet<string> _loggedFailures = new HashSet<string>();

        // Arches whose container could not be re-filed into a private collection. The widget refresh
        // is skipped for these arches.
        private static readonly HashSet<int> _refileFailed = new HashSet<int>();

        // Keyed by the arch's instance id. A failure to read counts as unsafe.
        internal static bool WidgetRefreshUnsafe(Structure arch)
        {
            // Matches by GetInstanceID, the same id UnfileFromEyeCollection records. A null arch
            // gives false; a throwing read gives true.
            try { return arch != null && _refileFailed.Contains(arch.GetInstanceID()); }
            catch (Exception) { return true; }
        }

        private static void LogInfo(string message) => Plugin.Log.LogInfo($"[Portals][attune] {message}");

        /// <summary>
        /// HashSet.Add returns false for a key it already holds, which is what suppresses repeats.
        /// </summary>
        private static void LogOnce(string key, string message)
        {
            if (_loggedFailures.Add(key))
                Plugin.Log.LogWarning($"[Portals][attune] {message}");
        }

        // ------------------------------------------------------------ find / state

        // Pointer registry of the interactions TryInject placed, not a name lookup.
        private static readonly HashSet<nint> _injected = new HashSet<nint>();

        /// <summary>
        /// Name-based rather than pointer-based: any child of the area named HolderName counts,
        /// whether or not it is active and whether or not TryInject recorded its interactions.
        /// </summary>
        internal static bool IsInjected(Structure arch) => FindHolder(arch) != null;

        // The InventoryMenu StorageInteraction TryInject placed on this Arch, or null.
        internal static Interaction InjectedInteractionFor(Structure arch)
        {
            // Searches the holder and its descendants, inactive ones included, and takes the first
            // storage whose type reads as InventoryMenu. TryCast returns the base Interaction view
            // of that same native object.
            try
            {
                Transform holder = FindHolder(arch);
                if (holder == null) return null;
                StorageInteraction menu = FindStorage(holder, StorageInteraction.StorageInteractionType.IsInventoryMenu);
                return menu != null ? menu.TryCast<Interaction>() : null;
            }
            catch (Exception ex) { LogOnce("injected-interaction-for", $"InjectedInteractionFor failed: {ex.Message}"); return null; }
        }

        // Arch owning an injected interaction: walk up to the PortalDeposit holder, then to its
        // Structure, which is accepted only if ArchTargeting reports it as an arch.
        internal static bool TryGetArch(InteractionSession session, out Structure arch)
        {
            // Delegates to the Interaction overload with the session's interaction. Any exception
            // leaves arch null and returns false.
            arch = null;
            try
            {
                if (session == null) return false;
                return TryGetArch(session.Interaction, out arch);
            }
            catch (Exception ex) { LogOnce("try-get-arch", $"TryGetArch failed: {ex.Message}"); arch = null; return false; }
        }

        internal static bool TryGetArch(Interaction interaction, out Structure arch)
        {
            arch = null;
            try
            {
                if (interaction == null) return false;
                // Only interactions recorded by NoteInjected pass. A stock interaction sitting
                // under an object named HolderName is still rejected here.
                if (!_injected.Contains(interaction.Pointer)) return false;
                Transform holder = interaction.transform;
                while (holder != null && holder.name != HolderName) holder = holder.parent;
                if (holder == null) return false;
                // GetComponentInParent checks the holder itself first and then its ancestors, so
                // the nearest Structure above the holder wins. It must still pass IsArch.
                Structure a = holder.GetComponentInParent<Structure>();
                if (a == null || !ArchTargeting.IsArch(a)) return false;
                arch = a;
                return true;
            }
            catch (Exception ex) { LogOnce("try-get-arch-interaction", $"TryGetArch(Interaction) failed: {ex.Message}"); arch = null; return false; }
        }

        /// <summary>
        /// Returns true with a null reason on success. Otherwise the reason is a short code:
        /// no-arch, not-an-arch, arch-state-unreadable, dismantled, not-built, no-interaction-area,
        /// already-injected, no-network-interactable, source-missing, container-missing,
        /// clone-incomplete or exception.
        /// </summary>
        internal static bool TryInject(Structure arch, out string reason)
        {
            // Declared outside the try so the catch can pass it to Cleanup. It stays null until
            // the checks pass, and Cleanup ignores null.
            GameObject holder = null;
            try
            {
                if (arch == null) { reason = "no-arch"; return false; }
                if (!ArchTargeting.IsArch(arch)) { reason = "not-an-arch"; return false; }

                // Refuse anything dismantled, inactive or still under construction.
                bool dismantled, isActive;
                // These reads have their own try, so an unreadable state gets its own reason
                // instead of the generic exception path.
                try { dismantled = arch.Dismantled; isActive = arch.IsActive; }
                catch (Exception ex) { LogOnce("arch-state", $"arch state unreadable: {ex.Message}"); reason = "arch-state-unreadable"; return false; }
                if (dismantled) { reason = "dismantled"; return false; }
                if (!isActive) { reason = "not-built"; return false; }
                // An inactive arch and an arch under construction both report not-built, so
                // callers cannot tell the two apart by reason.
                if (ArchTargeting.IsUnderConstruction(arch))
                {
                    reason = "not-built";
                    return false;
                }

                StructureInteractionArea area = FindArea(arch);
                if (area == null) { reason = "no-interaction-area"; return false; }

                // One holder per arch.
                if (area.transform.Find(HolderName) != null) { reason = "already-injected"; return false; }

                INetworkInteractable archNi = ResolveArchNi(area);
                // Every check up to here returns before any object is created, so these early
                // exits leave nothing to clean up.
                if (archNi == null) { reason = "no-network-interactable"; return false; }

                // May be null. EnsurePickable then leaves the interaction's cached pickable alone.
                Pickable areaPickable = ResolveAreaPickable(area);

                // FindEyeOfOdinSource prefers a live scene instance and falls back to an inactive prefab.
                if (!FindEyeOfOdinSource(out GameObject srcActivation, out GameObject srcContainer) ||
                    srcActivation == null || srcContainer == null) { reason = "source-missing"; return false; }

                // The holder is built inactive under the interaction area.
                holder = new GameObject(HolderName);
                // Made inactive before anything is cloned under it, so in Unity the clones' Awake
                // and OnEnable wait until the holder is activated after repointing and area
                // binding.
                holder.SetActive(false);
                // worldPositionStays false keeps the holder's local transform at its defaults
                // relative to the area.
                holder.transform.SetParent(area.transform, false);

                // With worldPositionStays false, each clone keeps its source's local position,
                // rotation and scale relative to the holder.
                GameObject cloneActivation = UnityEngine.Object.Instantiate(srcActivation, holder.transform, false);
                cloneActivation.name = "ActivationInteraction";
                GameObject cloneContainer = UnityEngine.Object.Instantiate(srcContainer, holder.transform, false);
                cloneContainer.name = "Container";

                // Looks only on the clone's root object, not its children.
                ItemContainerComponent containerComponent = cloneContainer.GetComponent<ItemContainerComponent>();
                if (containerComponent == null)
                {
                    LogOnce("clone-container", "cloned Container has no ItemContainerComponent");
                    Cleanup(holder);
                    reason = "container-missing";
                    return false;
                }
                // Runs before the storage is repointed, so the component's inner container is
                // expected to be in place when RePointStorage reads it.
                InitializeContainer(containerComponent);

                // These three sweeps touch only components on the activation clone's root, because
                // DestroyAll uses GetComponents.
                DestroyAll<NetworkActivationState>(cloneActivation);
                DestroyAll<AnimatorEventPlaySounds>(cloneActivation);
                DestroyAll<ActivationInteraction>(cloneActivation);

                // Keep the InventoryMenu one. Destroy the rest.
                StorageInteraction menuStorage = KeepMenuStorageOnly(cloneActivation);
                if (menuStorage == null)
                {
                    LogOnce("clone-incomplete", "clone yielded no InventoryMenu StorageInteraction");
                    Cleanup(holder);
                    reason = "clone-incomplete";
                    return false;
                }

                // Host becomes the arch's root object rather than anything inside the holder.
                RePointStorage(menuStorage, containerComponent, arch.gameObject);

                // A list so the binding, initialization, registration and recording steps below
                // can treat the injected interactions uniformly. It holds exactly one entry here.
                var injected = new List<Interaction> { menuStorage };

                // Bind the area before activating the holder.
                BindAreas(area, injected);
                // The first activation comes only after BindAreas, so the storage already carries
                // the area when its enable callbacks run.
                holder.SetActive(true);

                for (int i = 0; i < injected.Count; i++)
                {
                    // A failure here is only logged. The loop and the rest of the injection go on.
                    try { injected[i].InitializeInteractable(); }
                    catch (Exception ex) { LogOnce("init-interactable", $"InitializeInteractable failed: {ex.Message}"); }
                }
                for (int i = 0; i < injected.Count; i++)
                {
                    Interaction it = injected[i];
                    // For each interaction the order is: move it onto the arch's interactable,
                    // then register it, then fill in the pickable.
                    MoveToArchInteractable(archNi, it);
                    RegisterWithInteractable(archNi, it);
                    EnsurePickable(it, areaPickable);
                }

                // Toggle the holder off and on once more, then register with the area and resync the container.
                holder.SetActive(false);
                holder.SetActive(true);
                // Area registration, the container resync and the unfiling all happen after this
                // second activation.
                RegisterWithArea(area, injected);
                ResyncContainer(menuStorage, containerComponent);
                UnfileFromEyeCollection(containerComponent, holder, arch);

                // Pointers are recorded only on success, as the last step. Any holder abandoned
                // earlier never enters the registry, so TryGetArch rejects its interactions.
                NoteInjected(injected);
                LogInfo($"injected arch at {PositionText(arch)}");
                reason = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above ends here. The holder, if it was
                // created, is torn down and the reason is "exception".
                LogOnce("inject", $"injection failed: {ex.Message}");
                Cleanup(holder);
                reason = "exception";
                return false;
            }
        }

        /// <summary>
        /// The first storage that reads as InventoryMenu is kept; every other one, including later
        /// InventoryMenu copies, is destroyed at once. For components [EyeOfOdin, InventoryMenu,
        /// InventoryMenu], the first and third are destroyed and the second is returned. Because
        /// ReadStorageType falls back to InventoryMenu, a storage whose type cannot be read can
        /// also be the one kept.
        /// </summary>
        private static StorageInteraction KeepMenuStorageOnly(GameObject cloneActivation)
        {
            StorageInteraction keep = null;
            Il2CppArrayBase<StorageInteraction> storages = cloneActivation.GetComponents<StorageInteraction>();
            int count = storages != null ? storages.Length : 0;
            for (int i = 0; i < count; i++)
            {
                StorageInteraction si = storages[i];
                if (si == null) continue;
                if (ReadStorageType(si) == StorageInteraction.StorageInteractionType.IsInventoryMenu && keep == null)
                {
                    keep = si;
                    continue;
                }
                // DestroyImmediate removes the component now rather than at the end of the frame.
                try { UnityEngine.Object.DestroyImmediate(si); }
                catch (Exception ex) { LogOnce("destroy-storage", $"destroying a cloned StorageInteraction failed: {ex.Message}"); }
            }
            return keep;
        }

        /// <summary>
        /// Each write has its own try, so one failing member does not stop the rest. Container
        /// receives the component's inner ItemContainer, and the order fields are set to the raw
        /// enum values cast as shown.
        /// </summary>
        private static void RePointStorage(StorageInteraction storage, ItemContainerComponent container, GameObject archRoot)
        {
            if (storage == null) return;

            try { storage.storageContainer = container; } catch (Exception ex) { LogOnce("storage-container", $"storageContainer failed: {ex.Message}"); }
            try { storage.Container = container.container; } catch (Exception ex) { LogOnce("container", $"Container failed: {ex.Message}"); }
            try { storage.host = archRoot; } catch (Exception ex) { LogOnce("host", $"host failed: {ex.Message}"); }

            try { storage.order = (InteractionOrder)0; } catch (Exception ex) { LogOnce("order", $"order failed: {ex.Message}"); }
            try { storage.openStructureOrder = (InteractionOrder)8; }
            catch (Exception ex) { LogOnce("open-structure-order", $"openStructureOrder failed: {ex.Message}"); }
            try { storage.openMilitiaOrder = (InteractionOrder)8; }
            catch (Exception ex) { LogOnce("open-militia-order", $"openMilitiaOrder failed: {ex.Message}"); }
            try { storage.villagerOrder = (InteractionOrder)8; }
            catch (Exception ex) { LogOnce("villager-order", $"villagerOrder failed: {ex.Message}"); }
            try { storage.villagerAbortOrder = (InteractionOrder)8; }
            catch (Exception ex) { LogOnce("villager-abort-order", $"villagerAbortOrder failed: {ex.Message}"); }
        }

        // Initialized -> stop. Uninitialized -> Initialize() now.
        private static void InitializeContainer(ItemContainerComponent component)
        {
            // If the read throws, initialized stays false and Initialize is attempted anyway.
            bool initialized = false;
            try { initialized = component._initialized; }
            catch (Exception ex) { LogOnce("initialized-read", $"_initialized read failed: {ex.Message}"); }
            if (initialized) return;

            try { component.Initialize(); }
            catch (Exception ex) { LogOnce("container-init", $"ItemContainerComponent.Initialize failed: {ex.Message}"); }
        }

        // Take our container OUT of the Eye of Odin's ItemCollection, then file it into one of our
        // OWN, owned by this holder and never shared, so no other arch reads what is deposited here.
        private static void UnfileFromEyeCollection(ItemContainerComponent containerComponent, GameObject holder, Structure arch)
        {
            // Every early return before the re-file, including a null container, a missing
            // inventory or collection, and a RemoveContainer failure, leaves the arch unmarked.
            // Only a failed re-file after a successful removal marks it.
            if (containerComponent == null) return;
            ItemContainer container = null;
            try { container = containerComponent.container; }
            catch (Exception ex) { LogOnce("unfile-container-read", $"container read failed: {ex.Message}"); }
            InventoryComponent inventoryComponent = null;
            try { inventoryComponent = containerComponent.inventoryComponent; }
            catch (Exception ex) { LogOnce("unfile-inventory-read", $"inventoryComponent read failed: {ex.Message}"); }
            if (container == null || inventoryComponent == null)
            {
                LogOnce("unfile-missing", "cannot unfile container: container or inventoryComponent is null");
                return;
            }
            // Used only in the log lines. It stays "?" if unset and becomes "EX: ..." if the path
            // cannot be built.
            string fromPath = "?";
            try { fromPath = PathOf(inventoryComponent.transform); } catch (Exception ex) { fromPath = "EX: " + ex.Message; }
            ItemCollection eyeCollection = null;
            try { eyeCollection = inventoryComponent.GetItemCollection(); }
            catch (Exception ex) { LogOnce("unfile-collection-read", $"GetItemCollection failed: {ex.Message}"); }
            if (eyeCollection == null) { LogOnce("unfile-collection-null", "Eye of Odin inventory has no ItemCollection"); return; }
            // If removal throws, the method returns with the container still in the Eye
            // collection, and no private collection is made.
            try { eyeCollection.RemoveContainer(container); }
            catch (Exception ex) { LogOnce("unfile-remove", $"RemoveContainer failed: {ex.Message}"); return; }

            // Re-file into a collection nothing else shares.
            bool refiled = false;
            try
            {
                // The holder is preferred as owner. The arch's root is used only when no holder is
                // passed; TryInject always passes one.
                GameObject owner = holder != null ? holder : arch.gameObject;
                ItemCollection own = new ItemCollection();
                own.Setup(owner, HolderName);
                own.AddContainer(container);
                // Success is judged by the container reporting a non-null Inventory after
                // AddContainer, not just by the absence of an exception.
                refiled = container.Inventory != null;
            }
            catch (Exception ex) { LogOnce("refile", $"re-filing the container into a private collection failed: {ex.Message}"); }

            // If the re-file failed, remember the arch so the widget refresh is skipped for it.
            if (!refiled)
            {
                // Nothing in this class removes entries, so a marked arch stays marked for the
                // life of the process.
                try { _refileFailed.Add(arch.GetInstanceID()); }
                catch (Exception ex) { LogOnce("refile-mark", $"marking the arch failed: {ex.Message}"); }
                LogInfo($"container unfiled from {fromPath} collection but NOT re-filed - the widget refresh is skipped for this arch");
                return;
            }

            LogInfo($"container unfiled from {fromPath} collection and re-filed into a private one");
        }

        /// <summary>
        /// Casts the area once and gives up with a warning if the cast fails. For each interaction
        /// it writes _interactionArea through both the Interaction view and the StorageInteraction
        /// view, so the member reached through each type is set.
        /// </summary>
        private static void BindAreas(StructureInteractionArea area, List<Interaction> injected)
        {
            IInteractionArea ia = null;
            try { ia = area.TryCast<IInteractionArea>(); }
            catch (Exception ex) { LogOnce("area-cast", $"area TryCast<IInteractionArea> failed: {ex.Message}"); }
            if (ia == null) { LogOnce("area-cast-null", "StructureInteractionArea does not cast to IInteractionArea"); return; }

            for (int i = 0; i < injected.Count; i++)
            {
                Interaction it = injected[i];
                if (it == null) continue;
                try { it._interactionArea = ia; }
                catch (Exception ex) { LogOnce("bind-area", $"binding Interaction._interactionArea failed: {ex.Message}"); }

                StorageInteraction asStorage = null;
                try { asStorage = it.TryCast<StorageInteraction>(); }
                catch (Exception ex) { LogOnce("bind-cast", $"TryCast<StorageInteraction> failed: {ex.Message}"); }
                if (asStorage == null) continue;
                try { asStorage._interactionArea = ia; }
                catch (Exception ex) { LogOnce("bind-shadow", $"binding StorageInteraction._interactionArea failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Does nothing when the interaction already belongs to archNi. Otherwise it unregisters
        /// the interaction from its current interactable and calls MoveInteractionToThis. The field
        /// is written directly only if that call throws.
        /// </summary>
        private static void MoveToArchInteractable(INetworkInteractable archNi, Interaction it)
        {
            if (it == null) return;
            INetworkInteractable sourceInteractable = null;
            try { sourceInteractable = it.interactable; }
            catch (Exception ex) { LogOnce("interactable-read", $"interaction.interactable read failed: {ex.Message}"); }
            // The pointers are compared because two interop wrappers for the same native object
            // can be different managed instances.
            if (sourceInteractable != null && SamePtr(sourceInteractable, archNi)) return;

            if (sourceInteractable != null)
            {
                try { sourceInteractable.UnregisterInteraction(it); }
                catch (Exception ex) { LogOnce("old-unregister", $"unregistering from the source interactable failed: {ex.Message}"); }
            }

            bool moved = false;
            try { archNi.MoveInteractionToThis(it); moved = true; }
            catch (Exception ex) { LogOnce("move-interaction", $"MoveInteractionToThis failed: {ex.Message}"); }
            if (moved) return;

            try { it.interactable = archNi; }
            catch (Exception ex) { LogOnce("interactable-write", $"interaction.interactable write failed: {ex.Message}"); }
        }

        // TryRegisterInteraction; if it does not succeed, MoveInteractionToThis and try once more.
        private static void RegisterWithInteractable(INetworkInteractable archNi, Interaction it)
        {
            if (it == null) return;
            bool registered = false;
            try { registered = archNi.TryRegisterInteraction(it); }
            catch (Exception ex) { LogOnce("register-interactable", $"TryRegisterInteraction failed: {ex.Message}"); }
            if (registered) return;

            try { archNi.MoveInteractionToThis(it); }
            catch (Exception ex) { LogOnce("register-move", $"MoveInteractionToThis retry failed: {ex.Message}"); }
            try { archNi.TryRegisterInteraction(it); }
            catch (Exception ex) { LogOnce("register-retry", $"TryRegisterInteraction retry failed: {ex.Message}"); }
        }

        /// <summary>
        /// Fills the cache only when the interaction reports no pickable of its own and the area
        /// has one. An existing pickable is never replaced.
        /// </summary>
        private static void EnsurePickable(Interaction it, Pickable areaPickable)
        {
            if (it == null || areaPickable == null) return;
            Pickable existing = null;
            try { existing = it.GetPickable(); }
            catch (Exception ex) { LogOnce("pickable-read", $"GetPickable failed: {ex.Message}"); }
            if (existing != null) return;
            try { it._cachedPickable = areaPickable; }
            catch (Exception ex) { LogOnce("pickable-write", $"_cachedPickable write failed: {ex.Message}"); }
        }

        /// <summary>
        /// Creates and assigns an empty list if the area has none. Interactions are appended
        /// without checking for an existing entry, and SetAreaDirty runs even if some adds failed.
        /// </summary>
        private static void RegisterWithArea(StructureInteractionArea area, List<Interaction> injected)
        {
            Il2CppSystem.Collections.Generic.List<Interaction> list = null;
            try { list = area.interactions; }
            catch (Exception ex) { LogOnce("area-list-read", $"area.interactions read failed: {ex.Message}"); }
            if (list == null)
            {
                try { list = new Il2CppSystem.Collections.Generic.List<Interaction>(); area.interactions = list; }
                catch (Exception ex) { LogOnce("area-list-create", $"area.interactions create failed: {ex.Message}"); return; }
            }
            for (int i = 0; i < injected.Count; i++)
            {
                Interaction it = injected[i];
                if (it == null) continue;
                try { list.Add(it); }
                catch (Exception ex) { LogOnce("area-list-add", $"area.interactions add failed: {ex.Message}"); }
            }
            try { area.SetAreaDirty(); }
            catch (Exception ex) { LogOnce("set-area-dirty", $"SetAreaDirty failed: {ex.Message}"); }
        }

        /// <summary>
        /// Re-reads the inner container after reactivation and writes both storage members again.
        /// It does nothing if that container or the storage is null.
        /// </summary>
        private static void ResyncContainer(StorageInteraction menuStorage, ItemContainerComponent component)
        {
            ItemContainer container = null;
            try { container = component.container; }
            catch (Exception ex) { LogOnce("resync-read", $"container re-read failed: {ex.Message}"); }
            if (container == null || menuStorage == null) return;
            try { menuStorage.storageContainer = component; }
            catch (Exception ex) { LogOnce("resync-component", $"storageContainer resync failed: {ex.Message}"); }
            try { menuStorage.Container = container; }
            catch (Exception ex) { LogOnce("resync-container", $"Container resync failed: {ex.Message}"); }
        }

        // Prefer a live Eye of Odin activation when the game has spawned one. Otherwise fall back to
        // an inactive prefab.
        private static bool FindEyeOfOdinSource(out GameObject sourceActivation, out GameObject sourceContainer)
        {
            sourceActivation = null;
            sourceContainer = null;
            try
            {
                Il2CppArrayBase<StorageInteraction> all = Resources.FindObjectsOfTypeAll<StorageInteraction>();
                int total = all != null ? all.Length : 0;
                for (int i = 0; i < total; i++)
                {
                    StorageInteraction si = all[i];
                    if (si == null) continue;
                    if (ReadStorageType(si) != StorageInteraction.StorageInteractionType.IsEyeOfOdin) continue;
                    string p;
                    // A candidate whose path cannot be built is skipped rather than failing the
                    // whole search.
                    try { p = PathOf(si.transform); } catch { continue; }
                    if (p.IndexOf(EyeOfOdinPathFragment, StringComparison.Ordinal) < 0) continue;
                    GameObject go = si.gameObject;
                    Transform holder = si.transform.parent;
                    Transform c = holder != null ? holder.Find("Container") : null;
                    if (c == null) continue;
                    bool live;
                    // Prefab assets have no valid scene, so this separates them from spawned
                    // instances. A failed read is treated as not live.
                    try { live = go.scene.IsValid(); } catch { live = false; }
                    if (live || sourceActivation == null)
                    {
                        sourceActivation = go;
                        sourceContainer = c.gameObject;
                    }
                    // A live one is preferred immediately; an inactive prefab is the fallback only.
                    if (live) break;
                }
                return true;
            }
            catch (Exception ex) { LogOnce("source-search", $"Eye of Odin source search failed: {ex.Message}"); return false; }
        }

        /// <summary>
        /// On a failed read the type falls back to IsInventoryMenu. FindStorage and
        /// KeepMenuStorageOnly then treat such a storage as the menu one, and FindEyeOfOdinSource
        /// skips it.
        /// </summary>
        private static StorageInteraction.StorageInteractionType ReadStorageType(StorageInteraction si)
        {
            try { return si.storageType; }
            catch { return StorageInteraction.StorageInteractionType.IsInventoryMenu; }
        }

        /// <summary>
        /// Checks the named direct child first, then falls back to GetComponentInChildren with
        /// inactive objects included, which also checks the arch's own object.
        /// </summary>
        private static StructureInteractionArea FindArea(Structure arch)
        {
            try
            {
                Transform area = arch.transform.Find(AreaChildName);
                if (area != null)
                {
                    StructureInteractionArea areaComponent = area.GetComponent<StructureInteractionArea>();
                    if (areaComponent != null) return areaComponent;
                }
            }
            catch (Exception ex) { LogOnce("area-find", $"interaction-area lookup failed: {ex.Message}"); }
            try { return arch.GetComponentInChildren<StructureInteractionArea>(true); }
            catch (Exception ex) { LogOnce("area-search", $"interaction-area search failed: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Only a direct child of the area with exactly HolderName is found.
        /// </summary>
        private static Transform FindHolder(Structure arch)
        {
            try
            {
                if (arch == null) return null;
                StructureInteractionArea area = FindArea(arch);
                return area != null ? area.transform.Find(HolderName) : null;
            }
            catch (Exception ex) { LogOnce("holder-find", $"holder lookup failed: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, which includes the holder
        /// itself and inactive descendants. It returns null when none match.
        /// </summary>
        private static StorageInteraction FindStorage(Transform holder, StorageInteraction.StorageInteractionType want)
        {
            Il2CppArrayBase<StorageInteraction> storages = holder.GetComponentsInChildren<StorageInteraction>(true);
            int count = storages != null ? storages.Length : 0;
            for (int i = 0; i < count; i++)
            {
                StorageInteraction si = storages[i];
                if (si != null && ReadStorageType(si) == want) return si;
            }
            return null;
        }

        /// <summary>
        /// Looks only on the area's own object, then casts to the interface. A null result makes
        /// TryInject abort with no-network-interactable.
        /// </summary>
        private static INetworkInteractable ResolveArchNi(StructureInteractionArea area)
        {
            NetworkObjectInteractable ni = null;
            try { ni = area.gameObject.GetComponent<NetworkObjectInteractable>(); }
            catch (Exception ex) { LogOnce("ni-get", $"NetworkObjectInteractable lookup failed: {ex.Message}"); }
            if (ni == null) return null;
            try { return ni.TryCast<INetworkInteractable>(); }
            catch (Exception ex) { LogOnce("ni-cast", $"NetworkObjectInteractable cast failed: {ex.Message}"); return null; }
        }

        private static Pickable ResolveAreaPickable(StructureInteractionArea area)
        {
            try { return area.gameObject.GetComponent<Pickable>(); }
            catch (Exception ex) { LogOnce("pickable-get", $"area Pickable lookup failed: {ex.Message}"); return null; }
        }

        // Destroy every T on the object itself.
        private static void DestroyAll<T>(GameObject go) where T : UnityEngine.Component
        {
            try
            {
                Il2CppArrayBase<T> comps = go.GetComponents<T>();
                int count = comps != null ? comps.Length : 0;
                for (int i = 0; i < count; i++)
                {
                    T comp = comps[i];
                    if (comp == null) continue;
                    try { UnityEngine.Object.DestroyImmediate(comp); }
                    catch (Exception ex) { LogOnce("destroy-" + typeof(T).Name, $"destroying {typeof(T).Name} failed: {ex.Message}"); }
                }
            }
            catch (Exception ex) { LogOnce("destroy-all-" + typeof(T).Name, $"sweeping {typeof(T).Name} failed: {ex.Message}"); }
        }

        /// <summary>
        /// Stores native pointers rather than wrappers, so TryGetArch can match any wrapper
        /// instance for the same object.
        /// </summary>
        private static void NoteInjected(List<Interaction> injected)
        {
            for (int i = 0; i < injected.Count; i++)
            {
                try
                {
                    Interaction it = injected[i];
                    if (it != null) _injected.Add(it.Pointer);
                }
                catch (Exception ex) { LogOnce("note-injected", $"recording an injected interaction pointer failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Removes the holder's interaction pointers from the registry first, then deactivates,
        /// renames and destroys it. Destroy is deferred to the end of the frame, so the rename
        /// stops transform.Find(HolderName) from matching the dying object in the meantime.
        /// </summary>
        private static void Cleanup(GameObject holder)
        {
            if (holder == null) return;
            // Forget the pointers before the holder is destroyed.
            try
            {
                Il2CppArrayBase<Interaction> own = holder.GetComponentsInChildren<Interaction>(true);
                int c = own != null ? own.Length : 0;
                for (int i = 0; i < c; i++)
                {
                    Interaction it = own[i];
                    if (it != null) _injected.Remove(it.Pointer);
                }
            }
            catch (Exception ex) { LogOnce("cleanup-injected", $"forgetting a half-built holder's interaction pointers failed: {ex.Message}"); }
            try
            {
                holder.SetActive(false);
                holder.name = HolderName + "(failed)";
                UnityEngine.Object.Destroy(holder);
            }
            catch (Exception ex) { LogOnce("cleanup", $"tearing down a half-built holder failed: {ex.Message}"); }
        }

        // ----------------------------------------------------------------- utils

        internal static string PositionText(Structure arch)
        {
            // F1 uses the current culture and one decimal place, so (12.345, 0, -3.21) becomes
            // "(12.3, 0.0, -3.2)". Any failure yields "(unknown)".
            try { Vector3 p = arch.transform.position; return $"({p.x:F1}, {p.y:F1}, {p.z:F1})"; }
            catch { return "(unknown)"; }
        }

        /// <summary>
        /// Builds the path from the leaf upward by prepending each name: a child B under root A
        /// gives "/A/B". A null transform gives an empty string.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string s = string.Empty;
            while (t != null) { s = "/" + t.name + s; t = t.parent; }
            return s;
        }

        // cross-instance compare (NEVER ReferenceEquals across interop instances).
        private static bool SamePtr(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase a, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase b)
        {
            // Returns false if either side is null or if reading a pointer throws.
            try { return a != null && b != null && a.Pointer == b.Pointer; }
            catch { return false; }
        }
    }
}
