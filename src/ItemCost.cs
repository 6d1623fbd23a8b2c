using System;
using UnityEngine;
using SandSailorStudio;
using SandSailorStudio.Inventory;

namespace AskaTeleportation
{
    /// <summary>
    /// A parsed "&lt;item&gt;:&lt;count&gt;" portal cost, resolved to a game item lazily once the
    /// item database exists.
    /// </summary>
    internal sealed class ItemCost
    {
        // The config entry named in the unknown-item error; set by the caller.
        internal string ConfigKey { get; set; } = "cost";

        ItemCost(string itemName, int count)
        {
            ItemName = itemName;
            Count = count;
        }

        internal string ItemName { get; }
        internal int Count { get; }
        /// <summary>
        /// Only a parsed count of 0 is free; an Unresolvable cost has -1.
        /// </summary>
        internal bool IsFree => Count == 0;

        // A Count of -1 marks a cost that never resolves, so it is never free.
        internal static ItemCost Unresolvable(string raw) => new ItemCost(raw ?? string.Empty, -1);

        /// <summary>
        /// On failure cost is still set, to an Unresolvable one, so callers always get a non-null
        /// cost that is never free.
        /// </summary>
        internal static bool TryParse(string text, out ItemCost cost, out string error)
        {
            cost = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "empty cost string";
                cost = Unresolvable(text);
                return false;
            }

            // The last ':' splits, so an item name holding ':' still parses: "a:b:3" is item
            // "a:b", count 3.
            int idx = text.LastIndexOf(':');
            if (idx < 0)
            {
                error = "missing ':' in '" + text + "' (expected <name>:<count>)";
                cost = Unresolvable(text);
                return false;
            }

            string item = text.Substring(0, idx).Trim();
            string countText = text.Substring(idx + 1).Trim();
            if (item.Length == 0)
            {
                error = "empty item name in '" + text + "'";
                cost = Unresolvable(text);
                return false;
            }
            // A negative count is refused here because -1 is reserved for Unresolvable.
            if (!int.TryParse(countText, out int count) || count < 0)
            {
                error = "invalid count '" + countText + "' in '" + text + "' (expected a non-negative integer)";
                cost = Unresolvable(text);
                return false;
            }

            cost = new ItemCost(item, count);
            return true;
        }

        ItemInfo _info;
        bool _resolved;
        bool _errorLogged;

        // The item the config names, or null until EnsureResolved has one.
        internal ItemInfo Info
        {
            get { EnsureResolved(); return _info; }
        }
        internal bool IsResolved
        {
            get { EnsureResolved(); return _info != null; }
        }

        // Player-facing text for the activation hint and the toasts.
        internal string Describe()
        {
            if (IsFree) return "nothing";
            // An unresolved cost names the raw config text so the player can see what did not
            // match.
            return IsResolved ? $"{Count} {DisplayName()}" : ItemName + " (unknown item)";
        }

        string DisplayName()
        {
            try
            {
                string name = _info.Loc("name", null);
                if (!string.IsNullOrEmpty(name)) return name.Trim();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][cost] display name read failed: {ex.Message}");
            }
            return ItemName;
        }

        // Cached after the first attempt, bar a database that was not there yet. A miss stays
        // a miss and is logged once.
        void EnsureResolved()
        {
            // A free or unresolvable cost never touches the database; Info stays null for both.
            if (_resolved || IsFree || Count < 0) return;

            ItemInfoDatabase database = ResolveDatabase();
            // Without a database nothing is cached, so the next read tries again once the scene
            // has one.
            if (database == null) return;

            _info = ByAssetName(database);
            if (_info != null)
            {
                _resolved = true;
                return;
            }

            // A miss by asset name: scan the item list for the name the item shows in the
            // current language.
            Il2CppSystem.Collections.Generic.List<ItemInfo> items = null;
            try
            {
                ItemInfoList list = database.CompleteItemInfoList;
                items = list != null ? list.itemInfoList : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][cost] item list read failed: {ex.Message}");
                // A failed list read is not cached either and is retried on the next read.
                return;
            }
            if (items == null) return;

            int count;
            try { count = items.Count; } catch { return; }
            for (int k = 0; k < count; k++)
            {
                ItemInfo info;
                try { info = items[k]; }
                catch { continue; }
                if (info == null) continue;

                string locName;
                try { locName = info.Loc("name", null); }
                catch { continue; }
                if (string.IsNullOrEmpty(locName)) continue;

                // The shown-name match is exact and case sensitive after trimming; the first item
                // that matches wins.
                if (string.Equals(locName.Trim(), ItemName, StringComparison.Ordinal))
                {
                    _info = info;
                    break;
                }
            }

            // From here on the result is final, hit or miss, until the game restarts.
            _resolved = true;
            // _resolved is now set, so this error is logged at most once in practice.
            if (_info == null && !_errorLogged)
            {
                _errorLogged = true;
                Plugin.Log.LogError($"[Portals][cost] unknown item '{ItemName}' in {ConfigKey}");
            }
        }

        // Lookup by the item's asset name, which is the same in every language.
        ItemInfo ByAssetName(ItemInfoDatabase database)
        {
            try
            {
                return database.GetItemInfo(ItemName);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][cost] asset-name lookup failed: {ex.Message}");
                return null;
            }
        }

        // The item database of the scene's database manager, or null while there is none.
        static ItemInfoDatabase ResolveDatabase()
        {
            try
            {
                ItemDatabaseManager manager = UnityEngine.Object.FindObjectOfType<ItemDatabaseManager>();
                return manager != null ? manager.Database : null;
            }
            catch { return null; }
        }
    }
}
