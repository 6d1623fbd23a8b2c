/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace AskaTeleportation
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "Bifrost";
        public const string PLUGIN_NAME = "Bifrost";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
