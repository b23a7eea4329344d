// Stand-in for BepInEx's plug-in base, attributes, paths and chainloader: loads a plug-in class onto a GameObject as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the loader while it adds the component, so that Awake already sees Info, Config and Logger.
        public static PluginInfo Loading;
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Info = Loading ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            // The log source is not registered with log listeners the way BepInEx's
            // Logger.CreateLogSource registers one; it prints straight to the console.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static GameObject manager;
        public static T Load<T>(string location) where T : BaseUnityPlugin => (T)Load(typeof(T), location);
        public static BaseUnityPlugin Load(Type type, string location)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(type + " has no [BepInPlugin]");
            var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = location };
            if (manager == null) { manager = new GameObject("BepInEx"); Object.DontDestroyOnLoad(manager); }
            BaseUnityPlugin.Loading = info;
            try { return (BaseUnityPlugin)manager.AddComponent(type); }
            finally { BaseUnityPlugin.Loading = null; }
        }
    }
}
