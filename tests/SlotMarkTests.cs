/*
 * Tests the Lock and Restock marks on player inventory cells. Alt-clicks in the player grid toggle
 * the marks, and the grid draws each as a letter on its cell. A Restock cell stays reserved for
 * its own item even when empty, and marks survive a save and load and follow items that are moved
 * or merged. The public HearthkeeperInventoryAPI is checked the same way on an inventory
 * registered by hand. Dispose releases Alt, closes the screen and restores the bag and its marks.
 */
using System;
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hearthkeeper.Tests;

/// <summary>Lock and Restock marks on player inventories.</summary>
public class SlotMarkTests : IDisposable
{
    private readonly Player _player;
    private readonly Inventory _inventory;
    private readonly Action _restoreBag;

    public SlotMarkTests()
    {
        TestHost.Start();
        _player = Player.m_localPlayer;
        _inventory = _player.GetInventory();
        _restoreBag = TestWorld.RememberBagAndMarks();
    }

    public void Dispose()
    {
        // Released here too, in case an assertion failed between AltClick's key down and key up,
        // so that Alt is never left held for the next test.
        Engine.KeyUp(KeyCode.LeftAlt);
        Gui.CloseInventory();
        _restoreBag();
    }

    private static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;

    private ItemDrop.ItemData Put(string prefab, int amount, int x, int y)
    {
        ItemDrop.ItemData item = World.NewItem(prefab, amount);
        Assert.True(_inventory.AddItem(item, new Vector2i(x, y)));
        return item;
    }

    /// <summary>
    /// A left alt-click toggles Lock and a right alt-click toggles Restock, as the first test
    /// shows; Alt is held for that one click only.
    /// </summary>
    private static void AltClick(int x, int y, bool right = false)
    {
        Engine.KeyDown(KeyCode.LeftAlt);
        Gui.Click(Grid, x, y, right);
        Engine.KeyUp(KeyCode.LeftAlt);
    }

    /// <summary>The mark letter drawn on a player grid cell, or "" when none shows.</summary>
    private static string Mark(int x, int y)
    {
        // A cell shows no mark when the child object is missing or inactive; an active mark whose
        // text contains ">L<" reads as Lock, and any other as Restock.
        Transform mark = Grid.GetElement(x, y).transform.Find("Hearthkeeper_SlotMark");
        if (mark == null || !mark.gameObject.activeSelf) return "";
        return mark.GetComponent<TMP_Text>().text.Contains(">L<") ? "L" : "R";
    }

    [Fact]
    public void AltClicksToggleLockAndRestockMarksThatTheGridDraws()
    {
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 2, 1);
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 3, 1);
        Gui.OpenInventory();
        Engine.Step();

        AltClick(2, 1);
        AltClick(3, 1, right: true);
        Engine.Step();

        Assert.Equal("L", Mark(2, 1));
        Assert.Equal("R", Mark(3, 1));
        // The native clicks were skipped: nothing picked up, nothing used.
        Assert.Null(InventoryGui.instance.m_dragItem);
        Assert.False(arrows.m_equipped);

        AltClick(2, 1);
        Engine.Step();
        Assert.Equal("", Mark(2, 1));
        Assert.Same(sword, _inventory.GetItemAt(2, 1));

        int messages = Gui.Messages.Count;
        // Alt-clicking an empty cell marks nothing and posts a centre message instead.
        AltClick(6, 2);
        Assert.Equal("Center: Select an item to protect or Restock.", Gui.Messages[messages]);

        // The player panel is 50 px taller than the stand-in game makes it (rows * 70 + 80).
        Assert.Equal(_inventory.GetHeight() * Gui.ElementSpace + 80f + 50f, InventoryGui.instance.m_player.sizeDelta.y);
    }

    [Fact]
    public void ARestockCellTakesOnlyItsOwnItemEvenWhenEmpty()
    {
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 0, 3);
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 5, 0);
        Gui.OpenInventory();
        Engine.Step();
        AltClick(0, 3, right: true);
        // The arrows are removed after the cell is marked, so the checks below run on an empty
        // Restock cell.
        _inventory.RemoveItem(arrows);

        // Both AddItem overloads, the one with a position and the one with amount and coordinates,
        // refuse another item type for the reserved cell.
        Assert.False(_inventory.AddItem(World.NewItem("Wood", 5), new Vector2i(0, 3)));
        Assert.False(_inventory.AddItem(World.NewItem("Wood", 5), 5, 0, 3));
        // Bottom-first search would pick (0, 3); the reserved home is skipped.
        Vector2i empty = _inventory.FindEmptySlot(false);
        // x must be non-negative, so some other empty cell was returned.
        Assert.True(empty.x >= 0);
        Assert.NotEqual(new Vector2i(0, 3), empty);

        int messages = Gui.Messages.Count;
        // Picks up the sword, then tries to drop it on the reserved cell; the drop is refused with
        // a message and the sword stays at (5, 0).
        Gui.Click(Grid, 5, 0);
        Gui.Click(Grid, 0, 3);
        Assert.Same(sword, _inventory.GetItemAt(5, 0));
        Assert.Null(_inventory.GetItemAt(0, 3));
        Assert.Equal("Center: This slot is reserved for Restock.", Gui.Messages[messages]);

        // Clicks the sword's cell again, then shows that arrows, the cell's own item, are still
        // accepted there and the R mark is drawn again.
        Gui.Click(Grid, 5, 0);
        Assert.True(_inventory.AddItem(World.NewItem("ArrowWood", 7), new Vector2i(0, 3)));
        Engine.Step();
        Assert.Equal("R", Mark(0, 3));
    }

    [Fact]
    public void MarksComeBackWhenThePlayerIsSavedAndLoaded()
    {
        Put("SwordBronze", 1, 2, 1);
        Put("ArrowWood", 20, 3, 1);
        HearthkeeperInventoryAPI.ToggleLock(_inventory, 2, 1);
        HearthkeeperInventoryAPI.ToggleRestock(_inventory, 3, 1);

        // The player is written to a package and read back into a new Player, so the marks are
        // checked on the loaded inventory rather than the live one.
        ZPackage saved = new ZPackage();
        _player.Save(saved);
        GameObject loadedObject = new GameObject("Player");
        Player loaded = loadedObject.AddComponent<Player>();
        loaded.Load(new ZPackage(saved.GetArray()));
        // The loaded player serves as the local player for the checks; the original is put back in
        // finally before the temporary object is destroyed.
        Player.m_localPlayer = loaded;
        try
        {
            Inventory inventory = loaded.GetInventory();
            Assert.True(PlayerSlotProtection.Get(inventory, 2, 1).Locked);
            Assert.True(PlayerSlotProtection.Get(inventory, 3, 1).Restock);
            // An unmarked cell has no protection entry at all, so Get returns null.
            Assert.Null(PlayerSlotProtection.Get(inventory, 4, 1));
        }
        finally
        {
            Player.m_localPlayer = _player;
            Object.DestroyImmediate(loadedObject);
        }
    }

    [Fact]
    public void MarksFollowTheirItemsWhenMovedOrMerged()
    {
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 2, 1);
        Put("ArrowWood", 30, 0, 2);
        Put("ArrowWood", 20, 1, 2);
        Gui.OpenInventory();
        Engine.Step();
        AltClick(2, 1);
        AltClick(0, 2, right: true);

        // Moves the sword from (2, 1) to (5, 2), then drops the 30 arrows from (0, 2) onto the 20
        // at (1, 2).
        Gui.Click(Grid, 2, 1);
        Gui.Click(Grid, 5, 2);
        Gui.Click(Grid, 0, 2);
        Gui.Click(Grid, 1, 2);
        Engine.Step();

        Assert.Same(sword, _inventory.GetItemAt(5, 2));
        Assert.Equal("L", Mark(5, 2));
        Assert.Equal("", Mark(2, 1));
        Assert.Null(_inventory.GetItemAt(0, 2));
        // The stacks merge into 30 + 20 = 50 in the target cell, and the Restock mark moves there
        // with them while the emptied cell loses it.
        Assert.Equal(50, _inventory.GetItemAt(1, 2).m_stack);
        Assert.Equal("R", Mark(1, 2));
        Assert.Equal("", Mark(0, 2));
    }

    [Fact]
    public void ThePublicApiAnswersFromTheMarksOfARegisteredInventory()
    {
        Inventory bag = new Inventory("Bag", null, 4, 2);
        // Toggling fails and returns false on an inventory that has not been registered through
        // RegisterPlayerInventory.
        Assert.False(HearthkeeperInventoryAPI.ToggleLock(bag, 0, 0));
        HearthkeeperInventoryAPI.RegisterPlayerInventory("tests-bag", bag);
        bag.AddItem(World.NewItem("SwordBronze", 1), new Vector2i(0, 0));
        bag.AddItem(World.NewItem("ArrowWood", 10), new Vector2i(1, 0));

        Assert.False(HearthkeeperInventoryAPI.IsProtected(bag, 0, 0));
        Assert.True(HearthkeeperInventoryAPI.ToggleLock(bag, 0, 0));
        Assert.True(HearthkeeperInventoryAPI.ToggleRestock(bag, 1, 0));

        Assert.True(HearthkeeperInventoryAPI.IsProtected(bag, 0, 0));
        Assert.True(HearthkeeperInventoryAPI.IsProtected(bag, 1, 0));
        // In the Restock cell holding arrows, CanPlaceItem accepts only more arrows, and AddItem
        // with coordinates refuses wood there as well.
        Assert.False(HearthkeeperInventoryAPI.CanPlaceItem(bag, World.NewItem("Wood", 1), 1, 0));
        Assert.True(HearthkeeperInventoryAPI.CanPlaceItem(bag, World.NewItem("ArrowWood", 1), 1, 0));
        Assert.False(bag.AddItem(World.NewItem("Wood", 1), 1, 1, 0));

        // Toggling a second time clears each mark, so neither cell counts as protected afterwards.
        Assert.True(HearthkeeperInventoryAPI.ToggleLock(bag, 0, 0));
        Assert.True(HearthkeeperInventoryAPI.ToggleRestock(bag, 1, 0));
        Assert.False(HearthkeeperInventoryAPI.IsProtected(bag, 0, 0));
        Assert.False(HearthkeeperInventoryAPI.IsProtected(bag, 1, 0));
    }
}
