/*
 * Tests that the stack-size settings rewrite the maximum stack sizes in the game's item catalogue
 * as soon as an entry changes, and restore the base sizes when turned off. Limit reads the size
 * straight from the ObjectDB prefab, and Enable turns on the general settings. The constructor
 * records every stack setting so that Dispose can set them back. The tests cover multipliers and
 * caps, override parsing, consumable settings and legacy mode, equipment, oversized saved stacks,
 * and the shortened counts drawn in the grid and the hotbar.
 */
using System;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

public class StackSizeTests : IDisposable
{
    private readonly Action _restoreConfig;
    /// <summary>
    /// Records whether the inventory screen was already open, so that Dispose closes it only when a
    /// test opened it.
    /// </summary>
    private readonly bool _inventoryOpen;

    public StackSizeTests()
    {
        TestHost.Start();
        // Setting the entries back re-applies the stack sizes, so the catalogue ends as it began.
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.StackOverrides, HearthkeeperPlugin.MaximumStackSize,
            HearthkeeperPlugin.StackMultiplier, HearthkeeperPlugin.ConsumableStackOverrides,
            HearthkeeperPlugin.ConsumableMaximumStackSize, HearthkeeperPlugin.ConsumableStackMultiplier,
            HearthkeeperPlugin.ConsumableStackSizesEnabled, HearthkeeperPlugin.LegacyStackMode,
            HearthkeeperPlugin.StackSizesEnabled);
        _inventoryOpen = InventoryGui.IsVisible();
    }

    public void Dispose()
    {
        _restoreConfig();
        if (InventoryGui.IsVisible() && !_inventoryOpen) Gui.CloseInventory();
    }

    private static int Limit(string prefabName) =>
        ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;

    /// <summary>
    /// StackSizesEnabled is set last, after the multiplier, overrides and cap that it applies.
    /// </summary>
    private static void Enable(float multiplier = 2f, string overrides = "", int maximum = 9999)
    {
        HearthkeeperPlugin.StackMultiplier.Value = multiplier;
        HearthkeeperPlugin.StackOverrides.Value = overrides;
        HearthkeeperPlugin.MaximumStackSize.Value = maximum;
        HearthkeeperPlugin.StackSizesEnabled.Value = true;
    }

    [Fact]
    public void StackSizesFollowTheEntriesAtOnceAndComeBackWhenTurnedOff()
    {
        Enable();
        // A multiplier of 2 doubles Wood from its base 50 to 100, while a sword stays at 1.
        Assert.Equal(100, Limit("Wood"));
        Assert.Equal(1, Limit("SwordBronze"));
        Inventory bag = new Inventory("bag", null, 4, 1);
        // All 100 wood go into a single inventory item, so the raised limit also holds for
        // AddItem.
        Assert.True(bag.AddItem(World.NewItem("Wood", 100)));
        Assert.Equal(1, bag.NrOfItems());

        HearthkeeperPlugin.StackOverrides.Value = "Wood=500";
        Assert.Equal(500, Limit("Wood"));
        HearthkeeperPlugin.MaximumStackSize.Value = 300;
        // The override of 500 is cut down to the 300 cap, while Stone at 50 × 2 = 100 stays under
        // it.
        Assert.Equal(300, Limit("Wood"));
        Assert.Equal(100, Limit("Stone"));

        // Turning the feature off returns every item to its base size at once.
        HearthkeeperPlugin.StackSizesEnabled.Value = false;
        Assert.Equal(50, Limit("Wood"));
        Assert.Equal(50, Limit("Stone"));
        Assert.Equal(1, Limit("SwordBronze"));
    }

    [Fact]
    public void AppliesWhenTheObjectDatabaseBecomesReady()
    {
        Enable();
        // An item registered later (as the game's own database fills) gets its size once the
        // registers are rebuilt.
        GameObject prefab = new GameObject("HearthkeeperTestResin");
        prefab.SetActive(false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData
        {
            m_dropPrefab = prefab,
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_test_resin",
                m_itemType = ItemDrop.ItemData.ItemType.Material,
                m_maxStackSize = 20
            }
        };
        ObjectDB.instance.m_items.Add(prefab);
        try
        {
            // Rebuilding the registers applies the current settings to the new item, which doubles
            // its 20 to 40.
            ObjectDB.instance.UpdateRegisters();
            Assert.Equal(40, drop.m_itemData.m_shared.m_maxStackSize);
        }
        finally
        {
            // Removes the item and rebuilds the registers again, so the catalogue no longer lists
            // it for later tests.
            ObjectDB.instance.m_items.Remove(prefab);
            ObjectDB.instance.UpdateRegisters();
            UnityEngine.Object.DestroyImmediate(prefab);
        }
    }

    /// <summary>
    /// Each row gives the expected Wood and Stone limits; Stone falls back to 50 × 2 = 100 unless
    /// an entry sets it. Row one skips the non-numeric Stone value. Row two matches names
    /// regardless of case and surrounding spaces, with line breaks and commas as separators. Row
    /// three keys by the shared item name. Row four lets the later duplicate win and skips an entry
    /// with no value.
    /// </summary>
    [Theory]
    [InlineData("Wood=500; Stone=abc; Coal=0", 500, 100)]
    [InlineData(" wood = 120 \r\nStone=70,", 120, 70)]
    [InlineData("$item_wood=80", 80, 100)]
    [InlineData("Wood=90,Wood=70;Stone", 70, 100)]
    public void OverridesAreReadByPrefabOrItemNameSkippingBadEntries(string overrides, int wood, int stone)
    {
        Enable(overrides: overrides);
        Assert.Equal(wood, Limit("Wood"));
        Assert.Equal(stone, Limit("Stone"));
    }

    [Fact]
    public void ConsumablesFollowTheConsumableEntriesUnlessLegacyMode()
    {
        Enable();
        HearthkeeperPlugin.ConsumableStackSizesEnabled.Value = false;
        // With consumable sizes off, mead and cooked meat keep their base 10 and 20, while arrows
        // still double to 200 under the general multiplier.
        Assert.Equal(10, Limit("MeadHealthMinor"));
        Assert.Equal(20, Limit("CookedMeat"));
        Assert.Equal(200, Limit("ArrowWood"));

        HearthkeeperPlugin.ConsumableStackMultiplier.Value = 3f;
        HearthkeeperPlugin.ConsumableMaximumStackSize.Value = 25;
        HearthkeeperPlugin.ConsumableStackOverrides.Value = "CookedMeat=15";
        HearthkeeperPlugin.ConsumableStackSizesEnabled.Value = true;
        // Consumables now follow their own entries: mead's 10 × 3 = 30 is capped at 25 and cooked
        // meat takes its override of 15, while Wood keeps the general 100.
        Assert.Equal(25, Limit("MeadHealthMinor"));
        Assert.Equal(15, Limit("CookedMeat"));
        Assert.Equal(100, Limit("Wood"));

        HearthkeeperPlugin.LegacyStackMode.Value = true;
        // Legacy mode applies the general multiplier to consumables instead, giving 10 × 2 = 20
        // and 20 × 2 = 40, so the consumable cap and override no longer apply.
        Assert.Equal(20, Limit("MeadHealthMinor"));
        Assert.Equal(40, Limit("CookedMeat"));
    }

    [Fact]
    public void EquipmentStaysAtOneWhateverTheOverrides()
    {
        // Overrides by prefab name and by shared name are both ignored for a sword and a helmet.
        Enable(overrides: "SwordBronze=10; $item_helmet_bronze=5");
        Assert.Equal(1, Limit("SwordBronze"));
        Assert.Equal(1, Limit("HelmetBronze"));
    }

    [Fact]
    public void ASavedStackAboveTheLimitLoadsWholeAndTheLimitStays()
    {
        Enable();
        Inventory saved = new Inventory("saved", null, 4, 1);
        Assert.True(saved.AddItem(World.NewItem("Wood", 300), new Vector2i(2, 0)));
        ZPackage package = new ZPackage();
        saved.Save(package);

        Inventory loaded = new Inventory("loaded", null, 4, 1);
        loaded.Load(new ZPackage(package.GetArray()));

        // The saved stack of 300 is three times the limit of 100, yet it loads as one stack of
        // 300, and the catalogue limit stays unchanged.
        ItemDrop.ItemData wood = loaded.GetItemAt(2, 0);
        Assert.NotNull(wood);
        Assert.Equal(300, wood.m_stack);
        Assert.Equal(100, wood.m_shared.m_maxStackSize);
        Assert.Equal(100, Limit("Wood"));
    }

    /// <summary>
    /// 1999 gives 1.9K, not 2K, so the decimal is truncated rather than rounded.
    /// </summary>
    [Theory]
    [InlineData(999, "999")]
    [InlineData(1000, "1K")]
    [InlineData(1999, "1.9K")]
    [InlineData(2500000, "2.5M")]
    public void TheFormatterShortensFromAThousandTruncatingToOneDecimal(int amount, string text)
    {
        Assert.Equal(text, CompactStackFormatter.Format(amount));
    }

    [Fact]
    public void LargeStacksShowShortCountsInTheGridAndTheHotbar()
    {
        Enable(overrides: "Wood=2000");
        Player player = Player.m_localPlayer;
        Inventory inventory = player.GetInventory();
        // Searching from the top returns a cell in row 0, which the hotbar also shows; the test
        // relies on this to find the hotbar entry by x.
        Vector2i cell = inventory.FindEmptySlot(true);
        Assert.Equal(0, cell.y);
        ItemDrop.ItemData wood = World.NewItem("Wood", 1500);
        Assert.True(inventory.AddItem(wood, cell));
        try
        {
            Gui.OpenInventory();
            Engine.Step();

            InventoryElement element = InventoryGui.instance.m_playerGrid.GetElement(cell.x, cell.y);
            // The grid joins count and limit with a bare "/", while the hotbar puts spaces around
            // it.
            Assert.Equal("1.5K/2K", element.m_amount.text);
            HotkeyBar bar = Hud.instance.GetComponentInChildren<HotkeyBar>();
            Assert.Equal("1.5K / 2K", bar.transform.Find("ElementData" + cell.x).Find("amount").GetComponent<TMP_Text>().text);
        }
        finally
        {
            // The wood is removed in finally, so the player's inventory is left as it was found.
            inventory.RemoveItem(wood);
        }
    }
}
