// Stand-in for BepInEx 5 (the mod loader): plug-in base class and attributes, logging, paths,
// and the loaded-plug-in list. Stand-in only: Chainloader.Register, used by the host as the loader would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        protected ManualLogSource Logger =>
            _logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version string is dropped here, while BepInEx parses it into a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, while BepInEx keeps them for the loader's dependency
        /// checks.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo { }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output, whereas BepInEx's ManualLogSource raises a log event
        /// for its listeners to write.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: records a plug-in under its BepInPlugin GUID, as the loader does when it loads one.
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            var meta = plugin.GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(plugin.GetType().Name + " has no BepInPlugin attribute");
            return PluginInfos[meta.GUID] = new PluginInfo();
        }
    }
}
