using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Ground storage: drops near a chest that already holds the same item go into it, and the
/// chest glows. Everything spawned here lies between x 100 and 160 at z 100.
/// </summary>
public class GroundStorageTests : IDisposable
{
    // Chests stand here; the largest Range (50 m) still keeps a drop beyond it inside the area.
    private const float ChestX = 104f;

    private readonly List<Component> _spawned = new List<Component>();
    private readonly Action _restoreConfig;

    public GroundStorageTests()
    {
        TestHost.Start();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.GroundStorage, HearthkeeperPlugin.GroundItemsPerCycle);
    }

    public void Dispose()
    {
        _restoreConfig();
        foreach (Component spawned in _spawned) TestWorld.Despawn(spawned);
    }

    [Fact]
    public void DropsGoIntoTheNearbyChestHoldingTheirItemAndThatChestGlows()
    {
        Container woodChest = Chest(ChestX, "Wood", 10);
        Container emptyChest = Chest(ChestX + 2f);
        ItemDrop wood = Drop("Wood", 20, ChestX + 1f);
        ItemDrop stone = Drop("Stone", 5, ChestX + 1f);

        // Step until the pass that stores the drop has run (at most one interval); the glow starts with it.
        for (int frame = 0; frame < 100 && wood != null; frame++) Engine.Step();

        Assert.Equal(30, woodChest.GetInventory().CountItems("$item_wood"));
        Assert.True(wood == null);
        Assert.True(stone != null);
        Assert.Equal(5, stone.m_itemData.m_stack);
        Assert.Equal(0, emptyChest.GetInventory().NrOfItems());

        // The receiving glow: the chest's pulse light rises while the pulse runs.
        Engine.Run(0.3f);
        Transform glow = woodChest.transform.Find("Hearthkeeper_FrontPulseLight");
        Assert.NotNull(glow);
        Assert.True(glow.GetComponent<Light>().intensity > 0f);
        Assert.Null(emptyChest.transform.Find("Hearthkeeper_FrontPulseLight"));
    }

    [Theory]
    [InlineData(true, true, 5)]
    [InlineData(false, false, 5)]
    [InlineData(false, true, 60)] // above Wood's stack size of 50
    public void DropsOutOfRangeNotOwnedOrOversizedStayOnTheGround(bool beyondRange, bool ownedHere, int amount)
    {
        Container chest = Chest(ChestX, "Wood", 10);
        ItemDrop accepted = Drop("Wood", 5, ChestX + 1f);
        float x = beyondRange ? ChestX + HearthkeeperPlugin.GroundPickupRange.Value + 1f : ChestX + 1f;
        ItemDrop refused = Drop("Wood", amount, x, ownedHere);

        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.6f);

        Assert.True(accepted == null);
        Assert.Equal(15, chest.GetInventory().CountItems("$item_wood"));
        Assert.True(refused != null);
        Assert.Equal(amount, refused.m_itemData.m_stack);
    }

    [Fact]
    public void WithGroundStorageOffNothingMoves()
    {
        HearthkeeperPlugin.GroundStorage.Value = false;
        Container chest = Chest(ChestX, "Wood", 10);
        ItemDrop wood = Drop("Wood", 20, ChestX + 1f);

        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.6f);

        Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));
        Assert.True(wood != null);
        Assert.Equal(20, wood.m_itemData.m_stack);
    }

    [Fact]
    public void EachPassStoresNoMoreDropsThanItsBudget()
    {
        HearthkeeperPlugin.GroundItemsPerCycle.Value = 1;
        Container chest = Chest(ChestX, "Wood", 10);
        ItemDrop first = Drop("Wood", 3, ChestX + 1f);
        ItemDrop second = Drop("Wood", 4, ChestX + 1f);
        Engine.Run(0.6f); // past the drops' pickup delay

        // Step to the first pass that stores something: it takes one drop only.
        int stored = 10;
        for (int frame = 0; frame < 100 && stored == 10; frame++)
        {
            Engine.Step();
            stored = chest.GetInventory().CountItems("$item_wood");
        }
        Assert.True(stored == 13 || stored == 14, "one drop stored, found " + stored);
        Assert.True((first == null) != (second == null));

        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.1f);
        Assert.Equal(17, chest.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void WhatDoesNotFitStaysOnTheGround()
    {
        Container chest = Chest(ChestX, "Wood", 45, 1, 1);
        ItemDrop wood = Drop("Wood", 20, ChestX + 1f);

        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.6f);

        Assert.Equal(50, chest.GetInventory().CountItems("$item_wood"));
        Assert.True(wood != null);
        Assert.Equal(15, wood.m_itemData.m_stack);
    }

    [Fact]
    public void AChestWhoseInventoryIsNotPublishedIsSkippedUntilItIs()
    {
        // Wood put in while another peer owned the chest never reached its ZDO.
        Container chest = Chest(ChestX);
        ZNetView view = chest.GetComponent<ZNetView>();
        view.GetZDO().SetOwner(World.OtherPeerID);
        chest.GetInventory().AddItem(World.NewItem("Wood", 10));
        view.ClaimOwnership();
        ItemDrop wood = Drop("Wood", 20, ChestX + 1f);

        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.6f);
        Assert.True(wood != null);
        Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));

        // The owner's next change publishes the inventory, and the drop goes in.
        chest.GetInventory().AddItem(World.NewItem("Wood", 1));
        Engine.Run(HearthkeeperPlugin.GroundInterval.Value + 0.1f);
        Assert.True(wood == null);
        Assert.Equal(31, chest.GetInventory().CountItems("$item_wood"));
    }

    private Container Chest(float x, string item = null, int amount = 0, int width = 5, int height = 2)
    {
        Container chest = World.SpawnChest(new Vector3(x, 0f, 100f), "piece_chest_wood", width, height);
        _spawned.Add(chest);
        if (item != null) chest.GetInventory().AddItem(World.NewItem(item, amount));
        return chest;
    }

    private ItemDrop Drop(string item, int amount, float x, bool ownedHere = true)
    {
        ItemDrop drop = World.SpawnDrop(item, amount, new Vector3(x, 0f, 100f), ownedHere);
        _spawned.Add(drop);
        return drop;
    }
}
