// Stand-in for BepInEx 5, the plug-in loader that runs inside the game: the attributes, base class, logger and
// settings that EventTweaks uses. It loads nothing itself; the host creates the plug-in and calls Awake.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    /// <summary>
    /// What BepInEx hands each plug-in it creates: a logger named after the plug-in and its settings.
    /// </summary>
    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; } = new();

        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>()!.Name);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes a source's lines to the console, as BepInEx's console does.
    /// </summary>
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings, held in memory: each entry keeps its default, as no config file is read.
    /// </summary>
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) => new(defaultValue);
    }

    public class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase;

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
    }
}
