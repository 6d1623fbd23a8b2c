/*
 * Replaces the storage config on sessions created for arches with a clone that carries its own
 * menu label. The clone is "destination" when PortalRegistry.Current has a record for the arch and
 * "open" otherwise. Creating a clone needs the original to report Localized. Each clone's keys are
 * then written into the LocalizationManager tables and into _entries. Postfixes on Awake and
 * SetLanguage write every stored clone's keys again. Postfixes on the Loc overloads and
 * LocFallback answer from _entries when the game's own lookup came back empty or unchanged.
 * Register must run first, because nothing here takes effect until the patches are applied.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Localization;
using SSSGame;
using UnityEngine;

namespace AskaTeleportation
{
    // Gives the arch's storage prompt its own label. The stock storage config is
    // cloned once per mode (open storage, change destination), the clone's
    // localization keys are written into the live tables, and the session created
    // for an arch is pointed at the matching clone.
    //
    // The pair is keyed by the original config's native pointer.
    internal static class ArchPromptConfig
    {
        /// <summary>
        /// These names are assigned to clone.name. CloneFor also builds its log-once keys from
        /// them, so each mode logs its label-set or clone-failure message separately.
        /// </summary>
        private const string OpenCloneName = "PortalOpenInteractionConfig";
        private const string DestinationCloneName = "PortalDestinationInteractionConfig";

        // The key suffix of the menu title; it carries the clone's own label.
        private const string MenuToken = "menu";

        /// <summary>
        /// Every message written by this class starts with this tag.
        /// </summary>
        private const string Prefix = "[Portals][attune]";

        /// <summary>
        /// Each pair is created empty and filled one mode at a time by CloneFor. An entry is
        /// dropped only when StillTheSameAsset finds that the pointer now belongs to a different
        /// asset.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<nint, ClonePair> _clones =
            new System.Collections.Generic.Dictionary<nint, ClonePair>();
        /// <summary>
        /// Holds every key that Write has published, with its last written text. Substitute reads
        /// it, and it is kept independently of the game's tables.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _entries =
            new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// LogOnce and WarnOnce share this set. ReapplyAll uses the key "reapply-Awake" for both
        /// its info and its warning, so whichever fires first silences the other for good.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _logged =
            new System.Collections.Generic.HashSet<string>();

        private sealed class Entry
        {
            public PlayerStorageInteractionConfig Original;
            public PlayerStorageInteractionConfig Clone;
            public string CloneName;
            public string LabelKey;

            /// <summary>
            /// The label is not cached. Each read calls Strings.Get(LabelKey) again, so Apply
            /// stores whatever that returns at the moment of the call.
            /// </summary>
            public string Label { get { return Strings.Get(LabelKey); } }
        }

        // The open clone and the destination clone of one original config.
        private sealed class ClonePair
        {
            public Entry Open;
            public Entry Destination;
        }

        /// <summary>
        /// Each patch class is applied on its own, so a failure in one (for example a Loc overload
        /// that cannot be found) still leaves the others installed.
        /// </summary>
        internal static void Register()
        {
            Patch(typeof(CreateSessionPostfixPatch), "PlayerStorageInteractionConfig.CreateSession");
            Patch(typeof(LanguagePatch), "LocalizationManager.Awake/SetLanguage");
            Patch(typeof(LocPatch), "LocalizationManager.Loc(string, bool)");
            Patch(typeof(LocOverloadPatch), "LocalizationManager.Loc(string, array)/LocFallback");
        }

        /// <summary>
        /// A failed patch is only logged as a warning, and the exception is not rethrown.
        /// </summary>
        private static void Patch(System.Type patchClass, string what)
        {
            try
            {
                Harmony.CreateAndPatchAll(patchClass, null);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(Prefix + " " + what + " not patched: " + ex.Message);
            }
        }

        private static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, which is what limits each message
            // to one log line.
            if (_logged.Add(key))
            {
                Plugin.Log.LogInfo(Prefix + " " + message);
            }
        }

        private static void WarnOnce(string key, string message)
        {
            if (_logged.Add(key))
            {
                Plugin.Log.LogWarning(Prefix + " " + message);
            }
        }

        // Supplies the clone's text when the game could not resolve the key itself.
        private static void Substitute(string key, ref string result)
        {
            // Returns at once when nothing has been registered yet, because every Loc call passes
            // through here.
            if (key == null || _entries.Count == 0) { return; }
            // A result counts as unresolved only when it is null, empty or equal to the key
            // itself. For example, a Loc("X.menu") call that returns "X.menu" is replaced with the
            // stored text, while a real translation is left alone.
            if (!string.IsNullOrEmpty(result) && result != key) { return; }
            string value;
            if (_entries.TryGetValue(key, out value))
            {
                result = value;
            }
        }

        /// <summary>
        /// A null entry counts as a match, since that mode has simply not been cloned yet. The
        /// check fails when the cached original now compares as null, when its pointer differs, or
        /// when reading it throws.
        /// </summary>
        private static bool StillTheSameAsset(Entry entry, PlayerStorageInteractionConfig original)
        {
            if (entry == null) { return true; }
            try
            {
                return entry.Original != null && entry.Original.Pointer == original.Pointer;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(Prefix + " re-checking a cached prompt config threw: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For example, a first call with attuned=false creates the pair and the Open entry,
        /// registers its keys and returns the new clone. A later call with the same original and
        /// mode returns the cached clone straight away.
        /// </summary>
        private static PlayerStorageInteractionConfig CloneFor(PlayerStorageInteractionConfig original, bool attuned)
        {
            nint pointer = original.Pointer;
            ClonePair pair;
            if (_clones.TryGetValue(pointer, out pair))
            {
                // The native pointer can be reused by a different object after the original is
                // destroyed. In that case both modes are discarded and rebuilt together.
                if (!StillTheSameAsset(pair.Open, original) || !StillTheSameAsset(pair.Destination, original))
                {
                    Plugin.Log.LogWarning(Prefix + " the cached prompt-config clones no longer belong to this asset - rebuilding");
                    _clones.Remove(pointer);
                    pair = null;
                }
            }
            if (pair == null)
            {
                pair = new ClonePair();
                _clones[pointer] = pair;
            }

            Entry entry = attuned ? pair.Destination : pair.Open;
            if (entry != null && entry.Clone != null)
            {
                return entry.Clone;
            }

            // No entry is stored in this case, so the next session for this config tries again.
            // Returning null leaves the session on the original config.
            if (!original.Localized)
            {
                LogOnce("label-pending", "prompt label left (loc key) - the config is not localized yet");
                return null;
            }

            string cloneName = attuned ? DestinationCloneName : OpenCloneName;
            string labelKey = attuned ? Strings.PromptChangeDestination : Strings.PromptOpen;
            string label = Strings.Get(labelKey);

            // Instantiate copies the original's serialized fields, so the clone begins with the
            // original's prompt settings.
            PlayerStorageInteractionConfig clone = UnityEngine.Object.Instantiate(original);
            if (clone == null)
            {
                WarnOnce("label-clone-" + cloneName, "prompt label not applied: the storage config could not be cloned for " + label);
                return null;
            }
            // HideAndDontSave keeps the clone out of the hierarchy and out of saving, and stops
            // Unity from unloading it as an unused asset.
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.name = cloneName;

            // The entry goes into the pair before Apply runs, so later calls reuse this clone even
            // if registering its keys partly fails.
            entry = new Entry { Original = original, Clone = clone, CloneName = cloneName, LabelKey = labelKey };
            if (attuned) { pair.Destination = entry; }
            else { pair.Open = entry; }

            LocalizationManager lm = LocalizationManager.Instance;
            int registered = Apply(entry, lm);
            // The menu key is read back from the live table only for the log line. It shows
            // whether the write actually reached that table.
            string menuKey = clone.GetKey(MenuToken);
            string live = lm != null ? Lookup(lm, menuKey) : null;
            LogOnce(
                "label-set-" + cloneName,
                "prompt label set: '" + label + "', " + registered + " keys registered; '"
                    + menuKey + "' -> '" + (live ?? "(missing)") + "' in the live table");
            return clone;
        }

        /// <summary>
        /// The count adds up the keys from both modes of every pair. For example, two pairs with
        /// only an Open clone each, registering three keys apiece, give 6. Nothing is logged when
        /// the count is 0.
        /// </summary>
        private static void ReapplyAll(LocalizationManager lm, string source)
        {
            try
            {
                if (lm == null || _clones.Count == 0) { return; }
                int count = 0;
                foreach (ClonePair pair in _clones.Values)
                {
                    count += Reapply(pair.Open, lm);
                    count += Reapply(pair.Destination, lm);
                }
                if (count > 0)
                {
                    LogOnce("reapply-" + source, "prompt labels re-applied after " + source + ": " + count + " keys");
                }
            }
            catch (System.Exception ex)
            {
                WarnOnce("reapply-" + source, "prompt label re-apply after " + source + " failed: " + ex.Message);
            }
        }

        private static int Reapply(Entry entry, LocalizationManager lm)
        {
            // Entries that were never completed are skipped and add 0 to the count.
            if (entry == null || entry.Clone == null || entry.Original == null) { return 0; }
            return Apply(entry, lm);
        }

        /// <summary>
        /// The table writes and the cache clear need a manager, but storageMenuMessage is set in
        /// every case. The cache is cleared after the writes so that text cached before them is
        /// dropped.
        /// </summary>
        private static int Apply(Entry entry, LocalizationManager lm)
        {
            int count = 0;
            if (lm != null)
            {
                count = RegisterKeys(entry, lm);
                ClearCache(lm);
            }
            entry.Clone.storageMenuMessage = entry.Label;
            return count;
        }

        // Publishes the clone's keys under the text the original's keys resolve to;
        // the menu key gets the clone's own label.
        private static int RegisterKeys(Entry entry, LocalizationManager lm)
        {
            // The original's prefix is GetKey(""). If that were "P." and the original listed
            // "P.title", the suffix would be "title", and the clone's GetKey("title") would
            // receive the text that "P.title" currently has. A key equal to the prefix, and the
            // menu key, are skipped.
            int count = 0;
            try
            {
                string originalPrefix = entry.Original.GetKey(string.Empty);
                Il2CppSystem.Collections.Generic.Dictionary<string, string> strings = entry.Original.GetLocalizationStrings();
                if (strings != null && !string.IsNullOrEmpty(originalPrefix))
                {
                    foreach (var pair in strings)
                    {
                        string key = pair.Key;
                        if (key == null || !key.StartsWith(originalPrefix, System.StringComparison.Ordinal)) { continue; }
                        string suffix = key.Substring(originalPrefix.Length);
                        if (suffix.Length == 0 || suffix == MenuToken) { continue; }
                        // Text already in the live table is preferred, so a translation loaded by
                        // the game wins over the value listed by the config.
                        string text = Lookup(lm, key) ?? pair.Value;
                        if (!string.IsNullOrEmpty(text) && Write(lm, entry.Clone.GetKey(suffix), text))
                        {
                            count++;
                        }
                    }
                }
                else
                {
                    WarnOnce("register-strings", "prompt keys: the original config listed no localization strings; only the menu key is registered");
                }
            }
            catch (System.Exception ex)
            {
                WarnOnce("register-keys", "prompt keys not all registered: " + ex.Message);
            }
            // This write sits outside the try, so the menu key is still registered when the
            // enumeration above fails or lists nothing.
            if (Write(lm, entry.Clone.GetKey(MenuToken), entry.Label))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Returns null when there is no table, when the key is absent or when the read throws,
        /// which lets callers fall back to other text.
        /// </summary>
        private static string Lookup(LocalizationManager lm, string key)
        {
            try
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, string> table = lm.LocalizedStrings;
                if (table != null && table.ContainsKey(key))
                {
                    return table[key];
                }
            }
            catch (System.Exception ex)
            {
                WarnOnce("lookup", "live-table read failed, using the field text: " + ex.Message);
            }
            return null;
        }

        private static bool Write(LocalizationManager lm, string key, string value)
        {
            // An empty key or a null value writes nothing, and neither does it reach _entries.
            if (string.IsNullOrEmpty(key) || value == null) { return false; }
            // The four writes are independent, and the method returns true if any one of them
            // succeeded.
            bool written = false;
            written |= Put(lm._localizedStrings, key, value, "_localizedStrings");
            written |= Put(lm.LocalizedStrings, key, value, "LocalizedStrings");
            written |= Put(lm._localizedFallbackStrings, key, value, "_localizedFallbackStrings");
            written |= Put(lm.FallbackLocalizedStrings, key, value, "FallbackLocalizedStrings");
            try
            {
                LocalizationManager._allKeys?.Add(key);
            }
            catch (System.Exception ex)
            {
                WarnOnce("all-keys", "key set not updated: " + ex.Message);
            }
            // This is recorded even when every table write failed, so Substitute can still serve
            // the text.
            _entries[key] = value;
            return written;
        }

        private static bool Put(Il2CppSystem.Collections.Generic.Dictionary<string, string> table, string key, string value, string which)
        {
            // A missing table is skipped without a warning. Only a write that throws is logged.
            if (table == null) { return false; }
            try
            {
                table[key] = value;
                return true;
            }
            catch (System.Exception ex)
            {
                WarnOnce("put-" + which, "write into " + which + " failed: " + ex.Message);
                return false;
            }
        }

        private static void ClearCache(LocalizationManager lm)
        {
            try
            {
                lm._cache?.Clear();
            }
            catch (System.Exception ex)
            {
                WarnOnce("cache-clear", "localization cache not cleared: " + ex.Message);
            }
        }

        /// <summary>
        /// Only sessions created for an arch are changed. If CloneFor returns null, the session
        /// keeps the config it was created with. Any exception is caught, so the game's session
        /// creation continues normally.
        /// </summary>
        [HarmonyPatch(typeof(PlayerStorageInteractionConfig), "CreateSession")]
        internal static class CreateSessionPostfixPatch
        {
            [HarmonyPostfix]
            public static void Postfix(PlayerStorageInteractionConfig __instance, Interaction interaction, InteractionSession __result)
            {
                try
                {
                    if (__instance == null || __result == null) { return; }
                    Structure arch;
                    if (!ArchInteraction.TryGetArch(interaction, out arch) || arch == null) { return; }
                    PortalRegistry registry = PortalRegistry.Current;
                    PortalRecord record;
                    bool attuned = registry != null && registry.TryFindByArch(arch, out record);
                    PlayerStorageInteractionConfig clone = CloneFor(__instance, attuned);
                    if (clone != null)
                    {
                        __result.Config = clone;
                    }
                }
                catch (System.Exception ex)
                {
                    WarnOnce("create-session", "prompt label not applied: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Running after Awake and SetLanguage writes every stored clone's keys again into whatever
        /// tables the manager holds at that point.
        /// </summary>
        [HarmonyPatch(typeof(LocalizationManager))]
        internal static class LanguagePatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("Awake")]
            public static void AwakePostfix(LocalizationManager __instance)
            {
                ReapplyAll(__instance, "Awake");
            }

            [HarmonyPostfix]
            [HarmonyPatch("SetLanguage")]
            public static void SetLanguagePostfix(LocalizationManager __instance)
            {
                ReapplyAll(__instance, "SetLanguage");
            }
        }

        /// <summary>
        /// Matches only the (string, bool) overload; the other overloads are patched by
        /// LocOverloadPatch.
        /// </summary>
        [HarmonyPatch(typeof(LocalizationManager), "Loc", new System.Type[] { typeof(string), typeof(bool) })]
        internal static class LocPatch
        {
            [HarmonyPostfix]
            public static void Postfix(string key, ref string __result)
            {
                Substitute(key, ref __result);
            }
        }

        [HarmonyPatch(typeof(LocalizationManager))]
        internal static class LocOverloadPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("Loc", new System.Type[] { typeof(string), typeof(Il2CppReferenceArray<Il2CppSystem.Object>) })]
            public static void LocPostfix(string key, ref string __result)
            {
                Substitute(key, ref __result);
            }

            [HarmonyPostfix]
            [HarmonyPatch("LocFallback")]
            public static void LocFallbackPostfix(string key, ref string __result)
            {
                Substitute(key, ref __result);
            }
        }
    }
}
