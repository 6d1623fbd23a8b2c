/*
 * Get resolves a key in three steps. It loads the table lazily, as a map from key to language name
 * to text. It then reads the language on every call, and formats the result only when arguments
 * are given. The table is read at most once: after a failure, every lookup returns the key itself.
 * Language names come from the game's Language enum. English maps to "english" and any other
 * language uses the enum member's name, so language keys in the JSON must match those names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using SandSailorStudio.Localization;

namespace AskaTeleportation;

// Every toast, prompt and dialog string the mod shows, read from the Strings.json table
// embedded in the mod's DLL and chosen by the game's own language. Placeholders are
// {0}, {1}, ..., in any order in the translated text. A missing language falls back to
// the English text; a missing key, or a table that cannot be read, to the key itself.
internal static class Strings
{
    /// <summary>
    /// Each constant must match a top-level key in Strings.json. A mismatch shows the key itself on
    /// screen.
    /// </summary>
    internal const string PromptOpen = "prompt.open";
    internal const string PromptChangeDestination = "prompt.change_destination";
    internal const string DialogSelectDestination = "dialog.select_destination";
    internal const string DialogOpenFor = "dialog.open_for";
    internal const string ToastCostInvalid = "toast.cost_invalid";
    internal const string ToastNotReady = "toast.not_ready";
    internal const string ToastGone = "toast.gone";
    internal const string ToastAlreadyOpen = "toast.already_open";
    internal const string ToastNeedCost = "toast.need_cost";
    internal const string ToastOpened = "toast.opened";
    internal const string ToastNeedTwo = "toast.need_two";
    internal const string ToastRenameFailed = "toast.rename_failed";
    internal const string ToastNoDestination = "toast.no_destination";
    internal const string ToastSettling = "toast.settling";
    internal const string ToastTraveled = "toast.traveled";
    internal const string ToastNowLeadsTo = "toast.now_leads_to";
    internal const string ToastWindowFailed = "toast.window_failed";

    /// <summary>
    /// Must equal the embedded resource's manifest name exactly, or loading fails and all text
    /// falls back to keys.
    /// </summary>
    private const string ResourceName = "Bifrost.Strings.json";
    private const string FallbackLanguage = "english";
    private const string Prefix = "[Portals][strings]";

    private static Dictionary<string, Dictionary<string, string>>? _table;
    /// <summary>
    /// Set on the first failed load so later lookups do not retry reading the resource.
    /// </summary>
    private static bool _loadFailed;
    private static bool _languageLogged;

    internal static string Get(string key)
    {
        return Lookup(key);
    }

    /// <summary>
    /// With no arguments the pattern is returned as-is, so literal braces survive. A placeholder
    /// with no matching argument, such as {2} with two arguments, logs a warning and returns the
    /// unformatted pattern.
    /// </summary>
    internal static string Get(string key, params object[] args)
    {
        string pattern = Lookup(key);
        if (args == null || args.Length == 0) return pattern;

        try
        {
            return string.Format(pattern, args);
        }
        catch (FormatException ex)
        {
            Plugin.Log.LogWarning($"{Prefix} '{key}' has a bad placeholder: {ex.Message}");
            return pattern;
        }
    }

    private static string Lookup(string key)
    {
        var table = Table();
        if (table == null || !table.TryGetValue(key, out var languages)) return key;

        var language = CurrentLanguage();
        // An empty translation is treated as missing and falls through to the English text.
        if (language != null
            && languages.TryGetValue(language, out var variant)
            && !string.IsNullOrEmpty(variant))
        {
            return variant;
        }

        // The English text is returned even if empty. Only a missing English entry gives back the
        // key.
        return languages.TryGetValue(FallbackLanguage, out var fallback) ? fallback : key;
    }

    // The game's own LocalizationManager is the single source of truth for the language.
    private static string? CurrentLanguage()
    {
        try
        {
            var manager = LocalizationManager.Instance;
            // Before the manager exists, a null language sends every lookup to the English text.
            if (manager == null) return null;

            var current = manager.SystemLanguage;
            // The language is logged only once, on the first successful read.
            if (!_languageLogged)
            {
                _languageLogged = true;
                Plugin.Log.LogInfo($"{Prefix} language: SystemLanguage={current}, field language={manager.language}");
            }

            return current == Language.English ? FallbackLanguage : current.ToString();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Prefix} reading the current language failed: {ex.Message}");
            return null;
        }
    }

    private static Dictionary<string, Dictionary<string, string>>? Table()
    {
        // Returns the cached table. After a failed load it returns null, which makes Lookup return
        // keys.
        if (_table != null || _loadFailed) return _table;

        try
        {
            Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream == null) throw new InvalidOperationException($"the embedded resource '{ResourceName}' is missing");

            using (stream)
            using (var reader = new StreamReader(stream))
            {
                _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
            }
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            Plugin.Log.LogError($"{Prefix} the string table could not be read, every string falls back to its key: {ex}");
        }

        return _table;
    }
}
