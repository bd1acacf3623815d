// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in attributes, paths,
// the plug-in base class and loading a plug-in as the chainloader does. Plain; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>The loader's folders; a host sets them before loading plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject s_manager;

        /// <summary>
        /// Stand-in entry for a host: loads plug-in <typeparamref name="T"/> as the chainloader does. Its PluginInfo
        /// (Location = <paramref name="pluginDll"/>) is registered first, then it is added to the manager object, so
        /// Awake runs with Info, Logger and Config ready.
        /// </summary>
        public static T Load<T>(string pluginDll) where T : BaseUnityPlugin
        {
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(pluginDll) };
            if (s_manager == null)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            return s_manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
    }
}
