// Stand-in for the game's item database and inventories: containers filed into collections,
// counted, taken from and added to.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SandSailorStudio.Inventory
{
    public class ItemInfo : ScriptableObject { }

    public class ItemInfoList : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ItemInfo> itemInfoList = new();
    }

    public class ItemInfoDatabase : ScriptableObject
    {
        public ItemInfoList CompleteItemInfoList { get; } = new();

        public ItemInfo GetItemInfo(string name) => CompleteItemInfoList.itemInfoList.FirstOrDefault(i => i != null && i.name == name);
    }

    public class ItemDatabaseManager : MonoBehaviour
    {
        public ItemInfoDatabase Database;
    }

    public class ItemContainer : Il2CppSystem.Object
    {
        internal readonly Dictionary<ItemInfo, int> Items = new();

        // The collection this container is filed in.
        public ItemCollection Inventory { get; internal set; }

        public int Count => Items.Values.Sum();
    }

    public class ItemCollection : Il2CppSystem.Object
    {
        private readonly List<ItemContainer> _containers = new();

        public GameObject Owner { get; private set; }
        public string Name { get; private set; }

        public void Setup(GameObject owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        public void AddContainer(ItemContainer container)
        {
            container.Inventory?.RemoveContainer(container);
            _containers.Add(container);
            container.Inventory = this;
        }

        public void RemoveContainer(ItemContainer container)
        {
            if (_containers.Remove(container)) container.Inventory = null;
        }

        public bool Contains(ItemContainer container) => _containers.Contains(container);

        public int GetItemQuantity(ItemInfo item)
            => item == null ? 0 : _containers.Sum(c => c.Items.TryGetValue(item, out var n) ? n : 0);

        // Returns how many were added: all of them, into the first container, if there is one.
        public int AddItems(ItemInfo item, int count)
        {
            if (item == null || count <= 0 || _containers.Count == 0) return 0;
            var items = _containers[0].Items;
            items[item] = (items.TryGetValue(item, out var n) ? n : 0) + count;
            return count;
        }

        // Returns how many were removed, which is fewer than asked when the collection runs short.
        public int RemoveItems(ItemInfo item, int count)
        {
            int removed = 0;
            foreach (var c in _containers)
            {
                if (item == null || removed >= count || !c.Items.TryGetValue(item, out var n)) continue;
                int take = Math.Min(n, count - removed);
                if (n == take) c.Items.Remove(item); else c.Items[item] = n - take;
                removed += take;
            }
            return removed;
        }
    }

    public class InventoryComponent : MonoBehaviour
    {
        [NonSerialized] private ItemCollection _collection;

        public ItemCollection GetItemCollection()
        {
            if (_collection != null) return _collection;
            _collection = new ItemCollection();
            _collection.Setup(gameObject, gameObject.name);
            return _collection;
        }
    }

    // A storage's container; on Initialize it files a new container into its inventory's collection.
    public class ItemContainerComponent : MonoBehaviour
    {
        public InventoryComponent inventoryComponent;
        [NonSerialized] public ItemContainer container;
        [NonSerialized] public bool _initialized;

        public void Initialize()
        {
            container = new ItemContainer();
            if (inventoryComponent != null) inventoryComponent.GetItemCollection().AddContainer(container);
            _initialized = true;
        }
    }
}

namespace SandSailorStudio
{
    using SandSailorStudio.Inventory;
    using SandSailorStudio.Localization;

    public static class LocalizationExtensions
    {
        // An item's text in the current language, such as its shown "name".
        public static string Loc(this ItemInfo item, string key, Il2CppReferenceArray<Il2CppSystem.Object> args)
        {
            var manager = LocalizationManager.Instance;
            return manager == null ? item.name : manager.Loc(item.name + "." + key, args);
        }
    }
}

namespace SandSailorStudio.Storage
{
    public class StorageManager : MonoBehaviour
    {
        // The open save slot, or empty on the title screen.
        public string ActiveSessionID { get; set; }
    }
}
