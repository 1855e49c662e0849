/*
 * Identifier, display name and version that the BepInEx plugin attribute reads.
 */
namespace EventTweaks;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "ValviVio.EventTweaks";
    public const string PLUGIN_NAME = "EventTweaks";
    public const string PLUGIN_VERSION = "0.2.0";
}
