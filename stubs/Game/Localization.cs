// Stand-in for the game's LocalizationManager: one table a language, the current language's
// table with English behind it, and a cache of resolved keys.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SandSailorStudio.Localization
{
    public enum Language { English, German, French, Spanish, Italian, Polish, Portuguese, Russian, Japanese, Korean }

    public class LocalizationManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.HashSet<string> _allKeys = new();

        // The game's text data, one table a language.
        public readonly Dictionary<Language, Dictionary<string, string>> Tables = new();

        public Language language;
        public Il2CppSystem.Collections.Generic.Dictionary<string, string> _localizedStrings = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, string> _localizedFallbackStrings = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, string> _cache = new();

        public static LocalizationManager Instance { get; private set; }

        public Language SystemLanguage => language;

        public Il2CppSystem.Collections.Generic.Dictionary<string, string> LocalizedStrings => _localizedStrings;

        public Il2CppSystem.Collections.Generic.Dictionary<string, string> FallbackLocalizedStrings => _localizedFallbackStrings;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            Instance = this;
            Load();
        }

        // Replaces the live tables with the new language's, as the game does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLanguage(Language newLanguage)
        {
            language = newLanguage;
            Load();
        }

        private void Load()
        {
            _localizedStrings = Copy(language);
            _localizedFallbackStrings = Copy(Language.English);
            _cache = new();
            foreach (var key in _localizedFallbackStrings.Keys.Concat(_localizedStrings.Keys)) _allKeys.Add(key);
        }

        private Il2CppSystem.Collections.Generic.Dictionary<string, string> Copy(Language which)
        {
            var table = new Il2CppSystem.Collections.Generic.Dictionary<string, string>();
            if (Tables.TryGetValue(which, out var source))
                foreach (var pair in source) table[pair.Key] = pair.Value;
            return table;
        }

        // The key's text; an unknown key comes back as itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Loc(string key, bool useFallback)
        {
            if (key == null) return null;
            if (_cache.TryGetValue(key, out var cached)) return cached;
            if (!_localizedStrings.TryGetValue(key, out var text))
                text = useFallback ? LocFallback(key) : key;
            _cache[key] = text;
            return text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Loc(string key, Il2CppReferenceArray<Il2CppSystem.Object> args)
        {
            var text = Loc(key, true);
            return args == null || args.Length == 0 ? text : string.Format(text, args.ToArray<object>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string LocFallback(string key)
            => _localizedFallbackStrings.TryGetValue(key, out var text) ? text : key;
    }
}
