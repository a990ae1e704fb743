using System;
using System.IO;
using BepInEx;
using StandIn;

namespace Hearthkeeper.Tests;

/// <summary>
/// Loads the plug-in once per test process, the way the example does: the stand-in chainloader
/// loads the plug-in, then the stand-in world boots. A current and a legacy config file are laid
/// beside each other first, so the start also merges them.
/// </summary>
internal static class TestHost
{
    internal static string ConfigDir { get; private set; }
    internal static BaseUnityPlugin Plugin { get; private set; }

    internal static void Start()
    {
        if (Plugin != null) return;
        ConfigDir = Path.Combine(Path.GetTempPath(), "hearthkeeper-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "ZaldeDor365.Hearthkeeper.cfg"),
            "[02 Ground Storage]\nRange = 6\n");
        File.WriteAllText(Path.Combine(ConfigDir, "ZaldeDor.Hearthkeeper.cfg"),
            "[02 Ground Storage]\nRange = 7\n\n[03 Lock and Restock]\nRange = 12\n");
        PluginHost.ConfigPath = ConfigDir;
        Plugin = PluginHost.Load(typeof(HearthkeeperPlugin));
        World.Boot();
        Engine.Step();
    }
}
