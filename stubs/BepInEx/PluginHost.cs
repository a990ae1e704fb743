// Stand-in for BepInEx's chainloader on the host side: loads a plug-in type the way BepInEx does and keeps the log.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace StandIn
{
    /// <summary>The host's side of the BepInEx stand-in: config folder, plug-in loading, collected log lines.</summary>
    public static class PluginHost
    {
        private static readonly object LogLock = new object();
        private static readonly ManualLogSource ChainloaderLog = new ManualLogSource("BepInEx");

        /// <summary>The folder plug-in config files live in (BepInEx.Paths.ConfigPath).</summary>
        public static string ConfigPath
        {
            get => Paths.ConfigPath;
            set => Paths.ConfigPath = value;
        }

        /// <summary>Every line any ManualLogSource wrote, as "[Level:Source] text".</summary>
        public static List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Loads a plug-in as BepInEx's chainloader does: reads its [BepInPlugin], checks its hard
        /// [BepInDependency] GUIDs, registers a PluginInfo under the GUID, then makes a GameObject named
        /// after the plug-in and adds the plug-in to it (its constructor makes Config and Logger, Awake
        /// runs inside AddComponent). A plug-in whose GUID is already loaded and alive is returned as is.
        /// Returns null, with an error line, when a hard dependency is missing.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            if (pluginType == null)
                throw new ArgumentNullException(nameof(pluginType));
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType.FullName + " is not a BaseUnityPlugin.", nameof(pluginType));
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute.", nameof(pluginType));

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
                return loaded.Instance;

            foreach (BepInDependency dependency in pluginType.GetCustomAttributes<BepInDependency>())
            {
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (hard && !Chainloader.PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    ChainloaderLog.LogError("Could not load [" + metadata.Name + "] because it needs the missing plug-in " + dependency.DependencyGUID + ".");
                    return null;
                }
            }

            PluginInfo info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            ChainloaderLog.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            try
            {
                UnityEngine.GameObject host = new UnityEngine.GameObject(metadata.Name);
                BaseUnityPlugin plugin = (BaseUnityPlugin)host.AddComponent(pluginType);
                info.Instance = plugin;
                return plugin;
            }
            catch (Exception ex)
            {
                Chainloader.PluginInfos.Remove(metadata.GUID);
                ChainloaderLog.LogError("Error loading [" + metadata.Name + "]: " + ex);
                throw;
            }
        }

        internal static void Write(string line)
        {
            lock (LogLock)
            {
                Log.Add(line);
                System.Console.WriteLine(line);
            }
        }
    }
}
