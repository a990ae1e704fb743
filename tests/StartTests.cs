using System.IO;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

public class StartTests
{
    public StartTests() => TestHost.Start();

    [Fact]
    public void LoadsThroughTheChainloaderWritesItsConfigAndPatchesTheGame()
    {
        Assert.Same(TestHost.Plugin, Chainloader.PluginInfos["ZaldeDor365.Hearthkeeper"].Instance);
        string config = File.ReadAllText(Path.Combine(TestHost.ConfigDir, "ZaldeDor365.Hearthkeeper.cfg"));
        Assert.Contains("[01 General]", config);
        Assert.Contains("[02 Ground Storage]", config);

        // Container.Awake is the game's; the plug-in's postfix registers the chest.
        Container chest = World.SpawnChest(new Vector3(40f, 0f, 40f));
        Assert.Contains(chest, ContainerRegistry.All());
        Object.DestroyImmediate(chest.gameObject);
        Assert.DoesNotContain(chest, ContainerRegistry.All());
    }

    [Fact]
    public void MergesTheLegacyConfigAtStartCurrentValuesWinning()
    {
        Assert.Equal(6f, HearthkeeperPlugin.GroundPickupRange.Value);
        Assert.Equal(12f, HearthkeeperPlugin.RestockRange.Value);
        Assert.False(File.Exists(Path.Combine(TestHost.ConfigDir, "ZaldeDor.Hearthkeeper.cfg")));
        Assert.True(File.Exists(Path.Combine(TestHost.ConfigDir, "ZaldeDor.Hearthkeeper.cfg.migrated.bak")));
    }
}
