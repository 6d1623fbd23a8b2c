// Stand-in game world, shared by the start (example/) and the tests: it builds the scene the
// plugin runs in (ground, managers, item database, menus, Eye of Odin, runestone, camera),
// spawns players and arches as the game's network would, and steps frames. Not game code.
using System.Linq;
using Cinemachine;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.Controllers;
using SSSGame.Network;
using SSSGame.Render;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.VFX;

namespace HostStandIn
{
    public sealed class World
    {
        public const string JotunBloodAsset = "Item_Magic_EyeOfOdin";
        public const float FrameSeconds = 1f / 30f;

        private int _nextUniqueId = 1001;

        public StorageManager Storage { get; private set; }
        public LocalizationManager Localization { get; private set; }
        public ItemInfoDatabase Items { get; private set; }
        public MenuManager Menus { get; private set; }
        public PickingManager Picking { get; private set; }
        public StructureTemplate ArchTemplate { get; private set; }
        public Transform CameraPivot { get; private set; }
        public Structure EyeOfOdin { get; private set; }

        public ItemInfo Item(string assetName) => Items.GetItemInfo(assetName);

        // Everything the previous world left is destroyed, as loading a new game session would,
        // bar what was kept across loads.
        public static void Reset()
        {
            foreach (var obj in Object.Alive.ToArray())
                if (!obj.Destroyed && !obj.IsKeptAcrossLoads()) Object.DestroyImmediate(obj);
            Object.FlushDestroyed();
            NotificationMenu.Shown.Clear();
        }

        public static World Build(string sessionId)
        {
            var w = new World();
            var ground = new GameObject("Ground", typeof(BoxCollider), typeof(Terrain));
            var groundBox = ground.GetComponent<BoxCollider>();
            groundBox.size = new Vector3(2000f, 10f, 2000f);
            groundBox.center = new Vector3(0f, -5f, 0f);

            var managers = new GameObject("Managers", typeof(StorageManager), typeof(LocalizationManager),
                typeof(ItemDatabaseManager), typeof(MenuManager), typeof(PickingManager));
            w.Storage = managers.GetComponent<StorageManager>();
            w.Storage.ActiveSessionID = sessionId;
            w.Menus = managers.GetComponent<MenuManager>();
            w.Picking = managers.GetComponent<PickingManager>();
            w.BuildItemsAndTexts(managers);
            w.BuildMenus();
            w.BuildEyeOfOdin(new Vector3(-30f, 0f, -30f));
            w.BuildRunestone(new Vector3(-30f, 0f, 30f));

            w.CameraPivot = new GameObject("CameraPivot").transform;
            new GameObject("TPFCamera", typeof(CinemachineVirtualCamera)).GetComponent<CinemachineVirtualCamera>().Follow = w.CameraPivot;
            return w;
        }

        private void BuildItemsAndTexts(GameObject managers)
        {
            Items = new ItemInfoDatabase { name = "ItemDatabase" };
            managers.GetComponent<ItemDatabaseManager>().Database = Items;
            foreach (var asset in new[] { JotunBloodAsset, "Item_Resource_Wood", "Item_Resource_Stone" })
                Items.CompleteItemInfoList.itemInfoList.Add(new ItemInfo { name = asset });
            ArchTemplate = new StructureTemplate { name = "Item_Decoration_IvyArch" };

            Localization = managers.GetComponent<LocalizationManager>();
            Localization.Tables[Language.English] = new()
            {
                [JotunBloodAsset + ".name"] = "Jotun Blood",
                ["Item_Resource_Wood.name"] = "Wood",
                ["Item_Resource_Stone.name"] = "Stone",
                ["StorageConfig.menu"] = "Open storage",
                ["StorageConfig.title"] = "Storage",
                ["common.confirm"] = "Confirm",
                ["common.cancel"] = "Cancel",
            };
            Localization.Tables[Language.German] = new()
            {
                [JotunBloodAsset + ".name"] = "Jotunblut",
                ["StorageConfig.menu"] = "Lager öffnen",
                ["common.confirm"] = "Bestätigen",
                ["common.cancel"] = "Abbrechen",
            };
            Localization.SetLanguage(Language.English);
        }

        private static GameObject Ui(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        private void BuildMenus()
        {
            var confirm = Ui("ConfirmActionMenu", null, typeof(ConfirmActionMenu));
            confirm.IsPrefab = true;
            var panel = Ui("Panel", confirm.transform).transform;
            confirm.GetComponent<ConfirmActionMenu>().ConfirmButton = (RectTransform)Ui("ConfirmButton", panel, typeof(Button)).transform;
            Ui("CancelButton", panel, typeof(Button));
            Menus.prefabs.Add(confirm.GetComponent<ConfirmActionMenu>());

            var input = Ui("InputFieldConfirmActionMenu", null, typeof(InputFieldConfirmActionMenu));
            input.IsPrefab = true;
            var inputMenu = input.GetComponent<InputFieldConfirmActionMenu>();
            panel = Ui("Panel", input.transform).transform;
            var div = Ui("InputFieldDiv", panel, typeof(InputFieldHelper));
            var rect = (RectTransform)div.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, 70f);
            rect.sizeDelta = new Vector2(200f, 32f);
            inputMenu.InputFieldHelper = div.GetComponent<InputFieldHelper>();
            inputMenu.ConfirmButton = (RectTransform)Ui("ConfirmButton", panel, typeof(Button)).transform;
            Ui("CancelButton", panel, typeof(Button));
            Menus.prefabs.Add(inputMenu);

            // A closed workstation menu with its outpost pulldown, as the game keeps it.
            var workstation = Ui("WorkstationMenu", null, typeof(WorkstationMenu));
            var dropdown = Ui("OutpostSelectionDropdown", workstation.transform, typeof(TMP_Dropdown), typeof(ContentSizeFitter));
            Ui("Description", dropdown.transform);
            var pulldown = dropdown.GetComponent<TMP_Dropdown>();
            pulldown.options.Add(new TMP_Dropdown.OptionData("Main settlement"));
            pulldown.options.Add(new TMP_Dropdown.OptionData("Outpost"));
            workstation.GetComponent<WorkstationMenu>().outpostSelectionDropdown = pulldown;
            workstation.SetActive(false);
        }

        private void BuildEyeOfOdin(Vector3 at)
        {
            var eye = new GameObject("EyeOfOdin", typeof(InventoryComponent));
            eye.transform.position = at;
            var area = new GameObject("InteractionAreaComplete", typeof(StructureInteractionArea), typeof(NetworkObjectInteractable), typeof(Pickable));
            area.transform.SetParent(eye.transform, false);
            var container = new GameObject("Container", typeof(ItemContainerComponent)).GetComponent<ItemContainerComponent>();
            container.transform.SetParent(area.transform, false);
            container.inventoryComponent = eye.GetComponent<InventoryComponent>();
            container.Initialize();

            var activation = new GameObject("StorageInteraction", typeof(ActivationInteraction), typeof(NetworkActivationState), typeof(AnimatorEventPlaySounds));
            activation.transform.SetParent(area.transform, false);
            var config = new PlayerStorageInteractionConfig
            {
                name = "StorageConfig", storageMenuMessage = "Open storage", storageTitleMessage = "Storage", Localized = true,
            };
            var interactions = area.GetComponent<StructureInteractionArea>().interactions;
            foreach (var type in new[] { StorageInteraction.StorageInteractionType.IsEyeOfOdin, StorageInteraction.StorageInteractionType.IsInventoryMenu })
            {
                var storage = activation.AddComponent<StorageInteraction>();
                storage.storageType = type;
                storage.config = config;
                storage.storageContainer = container;
                storage.Container = container.container;
                storage.host = eye;
                storage.interactable = area.GetComponent<NetworkObjectInteractable>();
                storage.InitializeInteractable();
                interactions.Add(storage);
            }
            EyeOfOdin = Spawn(eye, new StructureTemplate { name = "Structure_EyeOfOdin" });
        }

        private void BuildRunestone(Vector3 at)
        {
            var stone = new GameObject("Runestone");
            stone.transform.position = at;
            var fx = new GameObject("FX");
            fx.transform.SetParent(stone.transform, false);
            var vfx = new GameObject("VFXRunestone", typeof(VisualEffect), typeof(Light));
            vfx.transform.SetParent(fx.transform, false);
            vfx.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            vfx.GetComponent<VisualEffect>().DeclareVector4("Color", new Vector4(1f, 1f, 1f, 1f));
            Spawn(stone, new StructureTemplate { name = "Structure_Runestone" });
        }

        private Structure Spawn(GameObject go, StructureTemplate template, bool built = true)
        {
            var structure = go.AddComponent<Structure>();
            structure.Template = template;
            structure._uniqueId = _nextUniqueId++;
            structure._confirmDismantleMenu = Menus.GetPrefab<ConfirmActionMenu>();
            if (!built) structure.buildSite = go.AddComponent<BuildSite>();
            structure.Spawned();
            return structure;
        }

        // An Ivy Arch facing `yaw` degrees around the vertical; unbuilt ones are still a build site.
        public Structure SpawnArch(Vector3 at, float yaw = 0f, bool built = true)
        {
            var go = new GameObject("IvyArch");
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            new GameObject("ActivityInteractionArea", typeof(StructureInteractionArea), typeof(NetworkObjectInteractable), typeof(Pickable))
                .transform.SetParent(go.transform, false);
            return Spawn(go, ArchTemplate, built);
        }

        // A player character; only the local one has authority mask 1.
        public PlayerCharacter SpawnPlayer(Vector3 at, bool local = true, int jotunBlood = 0)
        {
            var go = new GameObject(local ? "LocalPlayer" : "RemotePlayer", typeof(PlayerDrive), typeof(PlayerSurvival),
                typeof(CapsuleCollider), typeof(InventoryComponent));
            go.transform.position = at;
            var player = go.AddComponent<PlayerCharacter>();
            player._pd = go.GetComponent<PlayerDrive>();
            player.AuthorityMask = local ? 1 : 0;
            var inventory = player.Inventory.GetItemCollection();
            inventory.AddContainer(new ItemContainer());
            inventory.AddItems(Item(JotunBloodAsset), jotunBlood);
            player.Spawned();
            return player;
        }

        // The player looks at an arch: the picking system selects its interaction area.
        public void Aim(Structure arch) => Picking.SelectedPickable = arch.GetComponentInChildren<Pickable>(true);

        public string Prompt() => Picking.PromptText();

        public bool Use(Character user) => Picking.SelectedInteraction()?.Use(user) ?? false;

        // The newest open menu of exactly this type, or null.
        public T OpenMenu<T>() where T : Menu
            => Object.FindObjectsOfType<T>().LastOrDefault(m => m.GetType() == typeof(T) && m.IsActive);

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Lifecycle.Frame(FrameSeconds);
        }

        public static void Run(float seconds) => Step((int)System.Math.Ceiling(seconds / FrameSeconds));
    }
}
