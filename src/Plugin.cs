/*
 * BepInEx entry point: on load it adopts the plugin logger, merges the mod's JSON through the
 * Trainworks Reloaded builder, binds both features' settings, then applies every Harmony patch.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Extensions;
using EventTweaks.patches;

namespace EventTweaks;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("TrainworksReloaded.Plugin")]
public class Plugin : BaseUnityPlugin
{
    internal static new ManualLogSource Logger = new(MyPluginInfo.PLUGIN_GUID);

    public void Awake()
    {
        Logger = base.Logger;
        Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");

        Railhead.GetBuilder()
            .Configure(MyPluginInfo.PLUGIN_GUID, c => c.AddMergedJsonFile(["json/plugin.json"]));

        // Bound before PatchAll because the ticket prefixes read these entries' values.
        HephsBlueprints.Init(Config);
        ArchusWing.Init(Config);

        new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();
    }
}
