/*
 * Tests start-up through the BepInEx chainloader. The plug-in instance is registered, its config
 * file has the expected sections, every Harmony patch class it declares has been applied, and
 * spawned chests join ContainerRegistry and leave it again. A second test checks that settings
 * from the legacy config were merged and that the old file now survives only as a backup.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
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

        // Every patch class the plug-in declares was applied by its PatchAll.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == "ZaldeDor365.Hearthkeeper").Select(patch => patch.PatchMethod.DeclaringType);
        // Except leaves any type marked HarmonyPatch that does not appear among the declaring
        // types of patches owned by the plug-in's id, so the result must be empty.
        var patchClasses = typeof(HearthkeeperPlugin).Assembly.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch), false));
        Assert.Empty(patchClasses.Except(applied));

        // Container.Awake is the game's; the plug-in's postfix registers the chest.
        Container chest = World.SpawnChest(new Vector3(40f, 0f, 40f));
        Assert.Contains(chest, ContainerRegistry.All());
        // Destroying the chest's object removes it from the registry.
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
