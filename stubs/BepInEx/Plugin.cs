// Stand-in for BepInEx's plug-in surface: BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths and Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Names a plug-in: its GUID (also its config file name), display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    /// <summary>Another plug-in this one needs (hard) or talks to when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>What the chainloader knows about a loaded plug-in.</summary>
    public class PluginInfo
    {
        internal PluginInfo() { }

        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata == null ? "" : Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>BepInEx's folders; only the config folder is used.</summary>
    public static class Paths
    {
        /// <summary>Where plug-in config files live; the host sets it (StandIn.PluginHost.ConfigPath).</summary>
        public static string ConfigPath { get; set; } =
            System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// The base of every plug-in. The constructor reads the type's [BepInPlugin], makes a log source
    /// named after the plug-in and a config file at Paths.ConfigPath/GUID.cfg (created when missing).
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and has no [BepInPlugin] attribute.");

            // The chainloader registers the PluginInfo before it adds the component; a plug-in added
            // by hand gets a PluginInfo of its own that is not registered.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>BepInEx's loader; here only the table of loaded plug-ins (filled by StandIn.PluginHost.Load).</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
