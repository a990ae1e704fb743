/*
 * Tests the Recycle and Trash slots through the real inventory screen. Each test starts with an
 * empty bag and the screen open, finds the panel's parts by fixed child names, and places items by
 * adding them to the bag and dragging them into a slot. The Recycle button's tooltip previews the
 * refund, worked here for a bronze sword, which refunds 8 Bronze and 2 Wood at quality 1. Dispose
 * closes the screen, empties both slot inventories, runs the recipe undo actions queued in
 * _restore, despawns the chest and restores the player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Recycle and Trash: the slots and buttons beside the player panel, the Recycle preview in the
/// button's tooltip, refunds with rollback, the Trash, the return on close and safe drags out of
/// both while a chest is open. World area x 400-460, z 400.
/// </summary>
public class RecycleTrashTests : IDisposable
{
    private readonly Action _restorePlayer;
    /// <summary>
    /// Undo actions for changes to shared ObjectDB recipes, queued by the test that makes each
    /// change.
    /// </summary>
    private readonly List<Action> _restore = new List<Action>();
    /// <summary>
    /// Set only by the chest-drag theory.
    /// </summary>
    private Container _chest;

    public RecycleTrashTests()
    {
        TestHost.Start();
        _restorePlayer = TestWorld.RememberPlayer();
        // An empty bag lets the tests count refunded materials from zero.
        Bag.RemoveAll();
        Gui.OpenInventory();
    }

    public void Dispose()
    {
        Gui.CloseInventory();
        // Null-conditional, so a slot inventory that is null is skipped.
        RecyclingServices.RecycleInventory?.RemoveAll();
        TrashServices.TrashInventory?.RemoveAll();
        foreach (Action restore in _restore) restore();
        TestWorld.Despawn(_chest);
        _restorePlayer();
        Engine.Step(2);
    }

    private static Inventory Bag => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Looked up again on every access, so each read reaches the panel that currently exists.
    /// </summary>
    private static Transform Panel => InventoryGui.instance.m_player.Find("Hearthkeeper_RecycleTrash");
    private static InventoryGrid RecycleGrid => Panel.Find("Hearthkeeper_RecycleGrid").GetComponent<InventoryGrid>();
    private static InventoryGrid TrashGrid => Panel.Find("Hearthkeeper_TrashGrid").GetComponent<InventoryGrid>();
    private static Button RecycleButton => Panel.Find("Hearthkeeper_Recycle").GetComponent<Button>();
    private static Button TrashButton => Panel.Find("Hearthkeeper_Trash").GetComponent<Button>();

    /// <summary>The Recycle button's tooltip after a frame, as the player hovering it reads it.</summary>
    private static string RecycleTooltip()
    {
        // One frame lets the tooltip refresh before its text is read.
        Engine.Step();
        return RecycleButton.GetComponent<UITooltip>().m_text;
    }

    /// <summary>Puts the item in the bag, then drags it from there onto cell (x, y) of the grid.</summary>
    private static ItemDrop.ItemData Place(string prefab, int amount, InventoryGrid grid, int x = 0, int y = 0, int quality = 1)
    {
        ItemDrop.ItemData item = World.NewItem(prefab, amount);
        item.m_quality = quality;
        Assert.True(Bag.AddItem(item));
        Gui.Click(InventoryGui.instance.m_playerGrid, item.m_gridPos.x, item.m_gridPos.y);
        Gui.Click(grid, x, y);
        // Proves the drag landed in the requested cell of that grid.
        Assert.Same(item, grid.GetInventory().GetItemAt(x, y));
        return item;
    }

    private static int Count(Inventory inventory, string name) => inventory.CountItems(name);

    [Fact]
    public void RecycleButtonRefundsTheSwordsRecipeThatItsTooltipPreviews()
    {
        ItemDrop.ItemData sword = Place("SwordBronze", 1, RecycleGrid);

        // After recycling, the tooltip drops back to the empty-slot prompt and the sword is gone
        // from the bag.
        Assert.Equal("Ready to recycle.\n8 Bronze\n2 Wood", RecycleTooltip());
        RecycleButton.onClick.Invoke();

        Assert.Equal(8, Count(Bag, "$item_bronze"));
        Assert.Equal(2, Count(Bag, "$item_wood"));
        Assert.Equal(0, RecyclingServices.RecycleInventory.NrOfItems());
        Assert.False(Bag.ContainsItem(sword));
        Assert.Equal("Center: Recycled.", Gui.Messages[Gui.Messages.Count - 1]);
        Assert.Equal("Place an item in the Recycle slot.", RecycleTooltip());
    }

    [Theory]
    [InlineData("SwordBronze", 1, 2, "Ready to recycle.\n12 Bronze\n2 Wood")]
    [InlineData("ArrowWood", 45, 1, "Ready to recycle.\n18 Wood")]
    [InlineData("ArrowWood", 2, 1, "Recycle at least 3 to recover materials.")]
    public void PreviewSumsEveryQualityLevelAndDividesByTheRecipesOutput(string prefab, int amount, int quality, string expected)
    {
        Place(prefab, amount, RecycleGrid, quality: quality);

        Assert.Equal(expected, RecycleTooltip());
    }

    [Theory]
    [InlineData("two recipes", "Multiple recipes found. Cannot safely recycle.")]
    [InlineData("special recipe", "This item uses a special crafting method.")]
    [InlineData("ten materials", "Too many materials to preview.")]
    [InlineData("full bag", "Make room in your inventory before recycling.")]
    public void RefusedPreviewsLeaveTheItemAndTheBagAsTheyWere(string setup, string expected)
    {
        // Shared recipe; the cases that change it queue an undo so later tests see it unchanged.
        Recipe swords = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_SwordBronze");
        // The stone axe is the "two recipes" case; every other case recycles the bronze sword.
        ItemDrop.ItemData item = Place(setup == "two recipes" ? "AxeStone" : "SwordBronze", 1, RecycleGrid);
        if (setup == "special recipe")
        {
            swords.m_requireOnlyOneIngredient = true;
            _restore.Add(() => swords.m_requireOnlyOneIngredient = false);
        }
        else if (setup == "ten materials")
        {
            Piece.Requirement[] resources = swords.m_resources;
            swords.m_resources = ObjectDB.instance.m_items.GetRange(0, 10).ConvertAll(prefab =>
                new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = 1 }).ToArray();
            _restore.Add(() => swords.m_resources = resources);
        }
        else if (setup == "full bag")
        {
            // One 50-stone stack per cell, so the bag has no room for the refund.
            for (int i = 0; i < Bag.GetWidth() * Bag.GetHeight(); i++) Bag.AddItem(World.NewItem("Stone", 50));
        }
        // Recorded to prove that a refused recycle leaves the bag's item count unchanged.
        int bagItems = Bag.NrOfItems();

        // The tooltip's first line is the status; a full bag still lists what the refund would be.
        Assert.Equal(expected, RecycleTooltip().Split('\n')[0]);
        RecycleButton.onClick.Invoke();

        // The item stays in the Recycle slot, and no Bronze or Wood reached the bag.
        Assert.Same(item, RecyclingServices.RecycleInventory.GetItemAt(0, 0));
        Assert.Equal(bagItems, Bag.NrOfItems());
        Assert.Equal(0, Count(Bag, "$item_bronze") + Count(Bag, "$item_wood"));
        Assert.Equal("Center: " + expected, Gui.Messages[Gui.Messages.Count - 1]);
    }

    [Fact]
    public void AFullBagStillTakesTheRefundOntoStacksWithRoom()
    {
        Place("SwordBronze", 1, RecycleGrid);
        // 22 Bronze and 48 Wood reach 30 and 50 after the 8 and 2 refund, so the refund lands on
        // existing stacks while no free cell is left.
        Bag.AddItem(World.NewItem("Bronze", 22));
        Bag.AddItem(World.NewItem("Wood", 48));
        while (Bag.HaveEmptySlot()) Bag.AddItem(World.NewItem("Stone", 50));

        Assert.Equal("Ready to recycle.\n8 Bronze\n2 Wood", RecycleTooltip());
        RecycleButton.onClick.Invoke();

        Assert.Equal(30, Count(Bag, "$item_bronze"));
        Assert.Equal(50, Count(Bag, "$item_wood"));
        Assert.Equal(0, RecyclingServices.RecycleInventory.NrOfItems());
    }

    [Fact]
    public void ARefundThatFailsHalfwayIsRolledBackAndTheItemKept()
    {
        ItemDrop.ItemData sword = Place("SwordBronze", 1, RecycleGrid);
        Bag.AddItem(World.NewItem("Bronze", 5));
        // A test-only patch on the five-argument AddItem overload refuses Wood, so the recycle
        // fails after the Bronze went in. The finally block removes the patch so later tests get
        // the real method.
        Harmony harmony = new Harmony("hearthkeeper.tests.recycle-rollback");
        harmony.Patch(
            AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(RecycleTrashTests), nameof(RefuseWood)));
        try
        {
            RecycleButton.onClick.Invoke();
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
        }

        // Only the 5 Bronze placed before remain, so the 8 added before the failure were taken
        // back out and the sword stayed in its slot.
        Assert.Equal(5, Count(Bag, "$item_bronze"));
        Assert.Equal(1, Bag.NrOfItems());
        Assert.Same(sword, RecyclingServices.RecycleInventory.GetItemAt(0, 0));
        Assert.Equal("Center: Recycle failed safely. Item was not consumed.", Gui.Messages[Gui.Messages.Count - 1]);
    }

    /// <summary>Stands for a bag that refuses the Wood after the Bronze went in.</summary>
    private static bool RefuseWood(ItemDrop.ItemData item, ref bool __result)
    {
        // Returning true lets the real AddItem run. Returning false with __result false skips it
        // and reports failure.
        if (item == null || item.m_shared.m_name != "$item_wood") return true;
        __result = false;
        return false;
    }

    [Fact]
    public void TrashButtonDestroysWhatLiesInTheTrash()
    {
        Place("Stone", 30, TrashGrid, 1, 1);
        Place("SwordBronze", 1, TrashGrid, 0, 0);

        TrashButton.onClick.Invoke();
        // Icons are checked after a frame, once the grid has redrawn its emptied cells.
        Engine.Step();

        Assert.Equal(0, TrashServices.TrashInventory.NrOfItems());
        Assert.Equal(0, Bag.NrOfItems());
        Assert.All(TrashGrid.m_elements, element => Assert.False(element.m_icon.enabled));
    }

    [Fact]
    public void ClosingTheScreenReturnsWhatIsLeftInEitherSlotToTheBag()
    {
        Place("AxeStone", 1, RecycleGrid);
        Place("Stone", 30, TrashGrid, 1, 0);

        // Closing the screen returns the items left in both slots to the bag.
        Gui.CloseInventory();

        Assert.Equal(0, RecyclingServices.RecycleInventory.NrOfItems());
        Assert.Equal(0, TrashServices.TrashInventory.NrOfItems());
        Assert.Equal(1, Count(Bag, "$item_axe_stone"));
        Assert.Equal(30, Count(Bag, "$item_stone"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DraggingOutOfRecycleOrTrashOntoAnOpenChestNeitherLosesNorDuplicates(bool trash)
    {
        _chest = World.SpawnChest(new Vector3(400f, 0f, 400f));
        Inventory chest = _chest.GetInventory();
        // Wood in chest cell (2, 0) makes the later drop a swap rather than a plain move.
        chest.AddItem(World.NewItem("Wood", 10), new Vector2i(2, 0));
        Gui.OpenInventory(_chest);
        InventoryGrid grid = trash ? TrashGrid : RecycleGrid;
        ItemDrop.ItemData sword = Place("SwordBronze", 1, grid);

        // Picks the sword back up out of the slot.
        Gui.Click(grid, 0, 0);
        Engine.Step(2);
        // The chest cell holds Wood: the held sword and the Wood trade places.
        Gui.Click(InventoryGui.instance.m_containerGrid, 2, 0);
        Engine.Step();

        // After the swap, the sword is in the chest and the Wood is in the slot. Each side holds
        // one item, the bag is empty and nothing is left held, so nothing was lost or duplicated.
        Assert.Same(sword, chest.GetItemAt(2, 0));
        Assert.Equal(10, Count(grid.GetInventory(), "$item_wood"));
        Assert.Equal(1, grid.GetInventory().NrOfItems());
        Assert.Equal(1, chest.NrOfItems());
        Assert.Equal(0, Bag.NrOfItems());
        Assert.Null(InventoryGui.instance.m_dragItem);
    }
}
