/*
 * Tests restocking of player inventory cells marked for Restock, which refill from chests near the
 * player through the inventory screen's button, a direct PlayerRestockService.Run call, or the
 * automatic timer. The constructor records the bag, its marks and the restock settings, moves the
 * player to a fixed spot and turns the timer off. Dispose despawns every chest the Chest helper
 * spawned, then puts the bag, the settings and the player's position back. Assertions read cell
 * stacks, and chest totals by shared item name.
 */
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>Restock-marked cells refill from nearby chests, by button and on a timer.</summary>
public class RestockTests : IDisposable
{
    private static readonly Vector3 Area = new Vector3(300f, 0f, 300f);

    private readonly Player _player;
    private readonly Inventory _inventory;
    private readonly Action _restoreBag;
    private readonly Action _restoreConfig;
    private readonly Vector3 _positionBefore;
    /// <summary>
    /// Every chest spawned through Chest is kept here so Dispose can despawn it even when an
    /// assertion fails partway.
    /// </summary>
    private readonly List<Container> _chests = new List<Container>();

    public RestockTests()
    {
        TestHost.Start();
        _player = Player.m_localPlayer;
        _inventory = _player.GetInventory();
        _restoreBag = TestWorld.RememberBagAndMarks();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.RestockAutomatic, HearthkeeperPlugin.RestockInterval,
            HearthkeeperPlugin.RestockBelowPercent, HearthkeeperPlugin.RestockFoodDrinkTarget);
        _positionBefore = _player.transform.position;
        _player.transform.position = Area;
        // The timer stays off unless a test turns it on, so in the other tests only the button or
        // a direct run moves items.
        HearthkeeperPlugin.RestockAutomatic.Value = false;
        // Set to 50 so that the timer test's cells, at 50 and 51 of a 100 limit, fall on either
        // side of the threshold.
        HearthkeeperPlugin.RestockBelowPercent.Value = 50f;
        Engine.Step();
    }

    public void Dispose()
    {
        Gui.CloseInventory();
        foreach (Container chest in _chests) TestWorld.Despawn(chest);
        _restoreBag();
        _restoreConfig();
        _player.transform.position = _positionBefore;
    }

    /// <summary>A chest this many metres east of the player holding amount units, in full stacks.</summary>
    private Container Chest(float metres, string prefab, int amount)
    {
        Container chest = World.SpawnChest(Area + new Vector3(metres, 0f, 0f));
        _chests.Add(chest);
        // Splits the amount into stacks no larger than the item's limit: with a limit of 100, 200
        // goes in as two stacks of 100, and an amount of zero leaves the chest empty.
        while (amount > 0)
        {
            ItemDrop.ItemData item = World.NewItem(prefab, amount);
            item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            amount -= item.m_stack;
            Assert.True(chest.GetInventory().AddItem(item));
        }
        return chest;
    }

    private void Marked(string prefab, int amount, int x, int y)
    {
        Assert.True(_inventory.AddItem(World.NewItem(prefab, amount), new Vector2i(x, y)));
        Assert.True(HearthkeeperInventoryAPI.ToggleRestock(_inventory, x, y));
    }

    private int Stack(int x, int y) => _inventory.GetItemAt(x, y)?.m_stack ?? 0;

    private static int Count(Container chest, string sharedName) => InventoryTransfers.CountType(chest.GetInventory(), sharedName);

    [Fact]
    public void TheRestockButtonFillsAMarkedCellFromAChestInRange()
    {
        Marked("ArrowWood", 10, 3, 1);
        Container chest = Chest(5f, "ArrowWood", 200);
        Gui.OpenInventory();

        Button button = InventoryGui.instance.m_player.Find("Hearthkeeper_Restock").GetComponent<Button>();
        Assert.Equal("Restock", button.GetComponent<UITooltip>().m_topic);
        button.OnPointerClick(new PointerEventData(null));

        // Topping 10 arrows up to 100 takes 90 from the chest's 200, which leaves 110.
        Assert.Equal(100, Stack(3, 1));
        Assert.Equal(110, Count(chest, "$item_arrowwood"));
    }

    [Fact]
    public void AChestBeyondRestockRangeIsNotTouched()
    {
        Marked("ArrowWood", 10, 3, 1);
        Container far = Chest(HearthkeeperPlugin.RestockRange.Value + 5f, "ArrowWood", 200);

        // Run returns the number of units moved, so 0 shows that the chest just past RestockRange
        // was skipped.
        Assert.Equal(0, PlayerRestockService.Run(true));
        Assert.Equal(10, Stack(3, 1));
        Assert.Equal(200, Count(far, "$item_arrowwood"));
    }

    [Fact]
    public void TheTimerRefillsCellsAtOrBelowThePercentAfterAtLeastTenSeconds()
    {
        HearthkeeperPlugin.RestockInterval.Value = 1f;
        Marked("ArrowWood", 50, 3, 1);
        Marked("ArrowWood", 51, 4, 1);
        HearthkeeperPlugin.RestockAutomatic.Value = true;
        // The timer's first run happens here, before any chest exists, so the next run has to wait
        // out the interval.
        Engine.Step(); // the first timed run finds no chest in range
        Chest(5f, "ArrowWood", 200);

        // The interval is set to 1 s, yet the cell still holds 50 after 5 s; it refills only once
        // 10.1 s have passed.
        Engine.Run(5f);
        Assert.Equal(50, Stack(3, 1));
        Engine.Run(5.1f);
        Assert.Equal(100, Stack(3, 1));
        // 51 of 100 is above the 50 percent threshold, so this cell is left alone, while the cell
        // at exactly 50 was refilled.
        Assert.Equal(51, Stack(4, 1));
    }

    [Fact]
    public void ATimedRunWaitsWhileTheInventoryScreenIsOpenAndRunsWhenItCloses()
    {
        HearthkeeperPlugin.RestockInterval.Value = 10f;
        Marked("ArrowWood", 10, 3, 1);
        HearthkeeperPlugin.RestockAutomatic.Value = true;
        Engine.Step();
        Chest(5f, "ArrowWood", 200);

        Gui.OpenInventory();
        // Twelve seconds is past the 10 s interval, but no run happens while the screen is open;
        // one step after it closes, the cell fills.
        Engine.Run(12f);
        Assert.Equal(10, Stack(3, 1));
        Gui.CloseInventory();
        Engine.Step();
        Assert.Equal(100, Stack(3, 1));
    }

    [Theory]
    [InlineData("CookedMeat", "$item_cookedmeat")]
    [InlineData("MeadHealthMinor", "$item_mead_hp_minor")]
    public void AFoodOrDrinkCellStopsAtTheFoodAndDrinkTarget(string prefab, string sharedName)
    {
        HearthkeeperPlugin.RestockFoodDrinkTarget.Value = 5;
        Marked(prefab, 2, 3, 1);
        Container chest = Chest(5f, prefab, 10);

        // With a target of 5, a cell holding 2 takes only 3 of the chest's 10, which leaves 7,
        // instead of filling to the item's stack limit.
        Assert.Equal(3, PlayerRestockService.Run(true));
        Assert.Equal(5, Stack(3, 1));
        Assert.Equal(7, Count(chest, sharedName));
    }
}
