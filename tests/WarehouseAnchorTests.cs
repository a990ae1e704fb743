using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hearthkeeper.Tests;

/// <summary>
/// Warehouse anchors, on the stand-in server: a workbench is stamped with the moment it
/// was placed (older ones by the legacy rule), and the eldest workbench within the anchor range
/// governs a chest. Workbenches and chests stand at x 600-900, z 600.
/// </summary>
public class WarehouseAnchorTests : IDisposable
{
    private const string EstablishedKey = "ZallaTra.Hearthkeeper.warehouse_established_v3";

    private readonly List<(GameObject Object, ZDO Zdo)> _spawned = new List<(GameObject, ZDO)>();
    private readonly Action _restoreConfig;

    public WarehouseAnchorTests()
    {
        TestHost.Start();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.DebugLogging, HearthkeeperPlugin.DiagnosticServerAuthority,
            HearthkeeperPlugin.WarehouseAnchorRange);
    }

    public void Dispose()
    {
        _restoreConfig();
        // The saved ZDOs go too, so no saved workbench outlives the test.
        foreach ((GameObject go, ZDO zdo) in _spawned)
        {
            if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
            if (go != null) Object.Destroy(go);
        }
        Engine.Step();
    }

    private Piece Workbench(float x, bool placedNow = true)
    {
        Piece piece = World.SpawnWorkbench(new Vector3(x, 0f, 600f), placedNow);
        _spawned.Add((piece.gameObject, piece.GetComponent<ZNetView>().GetZDO()));
        return piece;
    }

    private Container Chest(float x)
    {
        Container chest = World.SpawnChest(new Vector3(x, 0f, 600f));
        _spawned.Add((chest.gameObject, chest.GetComponent<ZNetView>().GetZDO()));
        return chest;
    }

    private static long Established(Piece workbench) =>
        workbench.GetComponent<ZNetView>().GetZDO().GetLong(EstablishedKey, 0L);

    private static Piece Governing(Container chest) =>
        WarehouseAnchorService.GetGoverningAnchor(chest.transform.position);

    [Fact]
    public void PlacedWorkbenchIsStampedOlderOnesByTheLegacyRuleAndTheEldestGovernsTheChest()
    {
        HearthkeeperPlugin.DebugLogging.Value = true;
        HearthkeeperPlugin.DiagnosticServerAuthority.Value = true;
        int logStart = PluginHost.Log.Count;
        Piece older = Workbench(700f, placedNow: false);
        Piece placed = Workbench(720f);
        Container chest = Chest(710f);
        Container far = Chest(850f);

        Assert.Equal(ZNet.instance.GetTime().Ticks, Established(placed));
        Assert.Equal(0L, Established(older));
        // A workbench in range without a stamp withholds the answer.
        Assert.Null(Governing(chest));

        Engine.Run(1.9f);
        Assert.Equal(0L, Established(older));
        Engine.Run(0.2f);

        // One chest lies within range of the older workbench: 1000000 - 1, elder than any placement.
        Assert.Equal(999999L, Established(older));
        Assert.Same(older, Governing(chest));
        Assert.Null(Governing(far));
        List<string> log = PluginHost.Log.GetRange(logStart, PluginHost.Log.Count - logStart);
        Assert.Contains(log, line => line.EndsWith(
            "WAREHOUSE ASSIGNMENT: chest=piece_chest_wood@(710.0, 0.0, 600.0), anchor=(700.0, 0.0, 600.0)"));
        Assert.Contains(log, line => line.EndsWith(
            "WAREHOUSE ASSIGNMENT: chest=piece_chest_wood@(850.0, 0.0, 600.0), anchor=<none>"));
    }

    [Theory]
    [InlineData(false, 640f)] // the first placed is the eldest, whatever its position
    [InlineData(true, 620f)] // placed at the same moment, the lower x wins
    public void TheEldestWorkbenchGovernsAndATieGoesToTheLowerPosition(bool sameMoment, float winnerX)
    {
        Piece east = Workbench(640f);
        if (!sameMoment) Engine.Step();
        Piece west = Workbench(620f);
        Container chest = Chest(630f);

        Assert.Equal(sameMoment, Established(east) == Established(west));
        Assert.Equal(winnerX, Governing(chest).transform.position.x);
    }

    [Theory]
    [InlineData(100f, 700f, true)] // exactly at the range still counts
    [InlineData(50f, 660f, false)] // the configured range applies
    public void AChestBeyondTheAnchorRangeHasNoAnchor(float range, float chestX, bool governed)
    {
        HearthkeeperPlugin.WarehouseAnchorRange.Value = range;
        Piece workbench = Workbench(600f);
        Container chest = Chest(chestX);

        Assert.Equal(governed ? workbench : null, Governing(chest));
    }

    [Fact]
    public void AnUnloadedElderWorkbenchStillOutranksALoadedOne()
    {
        Piece elder = Workbench(800f);
        Engine.Step();
        Workbench(820f);
        Container chest = Chest(810f);

        // The elder's object goes (its zone unloads); its saved ZDO stays on the server.
        Object.Destroy(elder.gameObject);
        Engine.Step();

        Assert.Null(Governing(chest));
    }
}
