/*
 * Entry point for BepInEx under IL2CPP. Load assigns the shared logger, then binds and parses the
 * config entries. It registers the injected types, applies the Harmony patches and registers the
 * arch hooks. Other classes read their settings from the static fields set here. Because most
 * later steps log through Plugin.Log, Log is assigned first.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AskaTeleportation
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        public const string PluginGuid = "ixretro.bifrost";
        public const string PluginName = "Bifrost";
        public const string PluginVersion = "1.0.0";

        internal static new ManualLogSource Log;

        internal static ConfigEntry<string> ConfigPortalCost;
        internal static ConfigEntry<bool> ConfigRuneRainbow;
        internal static ConfigEntry<string> ConfigRuneColor;

        internal static ItemCost PortalCost;

        internal const float DefaultSafeDropHeight = 1f;
        internal const float DefaultProximityRadius = 1f;
        internal const float DefaultRuneScale = 6f;
        internal const bool DefaultRuneRainbow = true;
        internal const string DefaultRuneColorHex = "#33FF66";

        /// <summary>
        /// These are readonly and fixed at their defaults. Unlike the bound entries below, they are
        /// not read from config.
        /// </summary>
        internal static readonly float SafeDropHeight = DefaultSafeDropHeight;
        internal static readonly float ProximityRadius = DefaultProximityRadius;
        internal static readonly float RuneScale = DefaultRuneScale;
        /// <summary>
        /// 0.2, 1, 0.4 is #33FF66 (0x33/255 = 0.2, 0x66/255 = 0.4). ParseRuneColor returns this
        /// value when RuneColor does not parse.
        /// </summary>
        internal static Color RuneColor = new Color(0.2f, 1f, 0.4f, 1f);
        internal static readonly bool DebugLogging = false;

        /// <summary>
        /// This reads the config entry on every access. RuneColor, by contrast, is parsed once in
        /// Load.
        /// </summary>
        internal static bool RuneRainbow => ConfigRuneRainbow.Value;

        public override void Load()
        {
            Log = base.Log;
            // This runs before any Bind call below.
            ConfigRename.Run(Config, Log);

            ConfigPortalCost = Config.Bind("Portals", "PortalCost", "Item_Magic_EyeOfOdin:5",
                "Item cost to open a portal on an Ivy Arch, as <item>:<count>. The item is either its asset name, which is the same in every language (Item_Magic_EyeOfOdin is Jotun Blood), or the name the item shows in the language you play in (Jotun Blood). A count of 0 makes opening free; a name that does not resolve refuses opening, so a misspelt config never yields a free portal.");
            // TryParse sets cost on every path, using Unresolvable on failure. PortalCost is
            // therefore never null, and the ConfigKey assignment below cannot hit null. For the
            // default "Item_Magic_EyeOfOdin:5", the text splits at the last ':' into the item
            // Item_Magic_EyeOfOdin and a count of 5.
            bool parsed = ItemCost.TryParse(ConfigPortalCost.Value, out ItemCost cost, out string error);
            PortalCost = cost;
            if (!parsed)
                Log.LogError($"[Portals][cost] bad PortalCost '{ConfigPortalCost.Value}': {error}");
            PortalCost.ConfigKey = "PortalCost";

            ConfigRuneRainbow = Config.Bind("Portals", "RuneRainbow", DefaultRuneRainbow,
                "Cycle the rune effect on an open portal through rainbow colours. Turn it off to use RuneColor instead.");
            ConfigRuneColor = Config.Bind("Portals", "RuneColor", DefaultRuneColorHex,
                "Colour of the rune effect on an open portal, as a hex value such as #33FF66. Named colours such as \"cyan\" also work. Ignored while RuneRainbow is on.");
            RuneColor = ParseRuneColor(ConfigRuneColor.Value);

            // IL2CPP types must be registered with the runtime before instances of them can be
            // created or added as components.
            ClassInjector.RegisterTypeInIl2Cpp<TeleportEngine>();
            ClassInjector.RegisterTypeInIl2Cpp<PortalTool>();

            Harmony.CreateAndPatchAll(typeof(CharacterSpawnPatch));
            Harmony.CreateAndPatchAll(typeof(PlayerDamagePatch));
            try
            {
                // Only this patch is guarded. If it fails, a warning is logged and the rest of
                // Load still runs.
                Harmony.CreateAndPatchAll(typeof(ArchSpawnPatch));
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[Portals][attune] Structure.AfterSpawned not patched: {ex.Message}");
            }

            ArchUsePatch.Register();
            ArchWidgetPatch.Register();
            ArchPromptConfig.Register();
            DestinationDialog.Register();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        // A hex value or a Unity colour name; anything else keeps the default colour.
        private static Color ParseRuneColor(string value)
        {
            // The value is trimmed before parsing. TryParseHtmlString accepts forms such as
            // #RRGGBB as well as Unity's named colours like "cyan".
            if (!string.IsNullOrWhiteSpace(value) && ColorUtility.TryParseHtmlString(value.Trim(), out Color color))
                return color;
            Log.LogWarning($"[Portals][visual] RuneColor '{value}' is not a hex value or a known colour name - using {DefaultRuneColorHex}.");
            return RuneColor;
        }
    }
}
