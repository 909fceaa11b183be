/*
 * Stand-in for the BepInEx plugin loader's plugin side: the plugin and dependency attributes, the
 * plugin base class with its logger and its settings file, the game's paths, the console logger
 * and the table of loaded plugins. The host (stubs/GameHost) does the loading itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the game folder; set by the loader.
        /// </summary>
        public static string ConfigPath { get; set; }

        /// <summary>
        /// BepInEx/plugins under the game folder; set by the loader.
        /// </summary>
        public static string PluginPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource m_logger;

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false);
        }

        public BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        protected ManualLogSource Logger => m_logger ??= new ManualLogSource(Metadata.Name);

        /// <summary>
        /// The settings file &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg, opened (and read, if it exists) when
        /// the plugin is constructed, before its Awake runs.
        /// </summary>
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loaded plugins by GUID, filled by the loader.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
