/*
 * Stand-in for BepInEx's loader (the chainloader): sets the game's BepInEx paths, registers the
 * Jotunn stand-in, finds the [BepInPlugin] classes of the plugin assembly, keeps the newest version
 * of each GUID, checks hard dependencies and starts each survivor on a game object of its own, so
 * that its private Awake runs as in the game. Unload destroys them, which runs their OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GameHost
{
    public static class PluginLoader
    {
        public const string PluginAssemblyName = "XpandedPortal";

        public static List<BaseUnityPlugin> Load(string gameFolder)
        {
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameFolder, "BepInEx", "config")).FullName;
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(gameFolder, "BepInEx", "plugins")).FullName;

            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo { Metadata = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.20.0") };

            var newest = Assembly.Load(PluginAssemblyName).GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID)
                .Select(g => g.OrderByDescending(t => t.GetCustomAttribute<BepInPlugin>().Version).First());

            var started = new List<BaseUnityPlugin>();
            foreach (Type type in newest)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Console.WriteLine($"[Error:BepInEx] {metadata.Name} {metadata.Version} not loaded, missing {string.Join(", ", missing)}");
                    continue;
                }

                var plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
                Console.WriteLine($"[Info:BepInEx] Started {metadata.Name} {metadata.Version} ({type.FullName})");
                started.Add(plugin);
            }
            return started;
        }

        public static void Unload(IEnumerable<BaseUnityPlugin> plugins)
        {
            foreach (BaseUnityPlugin plugin in plugins)
            {
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
        }
    }
}
