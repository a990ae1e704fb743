/*
 * Drives the dedicated Equips+ slots through the same paths a player uses: the inventory screen's
 * Equipment and Extra panels, player save and load, the main menu's character preview and its
 * startup notice. The constructor remembers three config entries and the player, then turns
 * Equips+ on with six extra cells, and Dispose puts both back after closing the screen and
 * removing any main menu a test made. Items sit in the backing dedicated inventory at one cell and
 * appear in a 4 by 2 panel at another. The tests therefore check both the backing inventory and
 * the panel's own inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// The dedicated slots (Equips+), their Equipment and Extra panels, save and load, the
/// character-select preview and the startup notice. Equips+ is on for each test; the player's
/// inventories, custom data and the config entries are restored afterwards.
/// </summary>
public class DedicatedSlotTests : IDisposable
{
    /// <summary>
    /// Custom-data key under which an older save keeps the slots. The legacy test expects a payload
    /// stored here to be loaded and then copied unchanged under DedicatedSlotPersistence.SaveKey.
    /// </summary>
    private const string LegacySaveKey = "ZaldeDor.Hearthkeeper.DedicatedSlots.v1";

    /// <summary>
    /// Undo actions returned by TestWorld.Remember and RememberPlayer, run by Dispose so one test's
    /// changes never reach the next.
    /// </summary>
    private readonly Action _restoreConfig;
    private readonly Action _restorePlayer;

    public DedicatedSlotTests()
    {
        TestHost.Start();
        // Starts each test with the screen closed, so the test's own OpenInventory builds the
        // panels afresh.
        Gui.CloseInventory();
        // Captured before the values below are set, so Dispose restores what was there before the
        // test and not the test's own settings.
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.EquipsPlusEnabled, HearthkeeperPlugin.AuxiliarySlotCount,
            HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice);
        _restorePlayer = TestWorld.RememberPlayer();
        HearthkeeperPlugin.EquipsPlusEnabled.Value = true;
        // With six extra cells, row 1 has extra cells at x 0 to 5. The Fits theory therefore
        // accepts an arrow at (5, 1) and refuses one at (6, 1).
        HearthkeeperPlugin.AuxiliarySlotCount.Value = 6;
    }

    public void Dispose()
    {
        Gui.CloseInventory();
        // The preview and notice tests create a main menu. It is destroyed immediately so a later
        // test's StartMainMenu does not find this one as FejdStartup.instance.
        if (FejdStartup.instance != null) UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
        // One frame lets deferred destruction finish before the player and config are restored.
        Engine.Step();
        _restorePlayer();
        _restoreConfig();
    }

    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Cells here use the backing layout: Head is (0, 0), and the Extra panel's first cell is (0,
    /// 1).
    /// </summary>
    private static Inventory Dedicated => DedicatedSlots.Inventory;

    /// <summary>
    /// The shown panel grid of that name beside the player panel, or null. A panel torn down when
    /// the screen last closed is hidden at once but destroyed only at the end of the frame, so it
    /// may still stand before the shown one.
    /// </summary>
    private static InventoryGrid Panel(string name)
    {
        // Walks the children of the player panel and returns the first active grid with that name.
        // When the screen is closed none is active and null comes back, which the tests use to
        // prove the panels are gone.
        foreach (Transform panel in InventoryGui.instance.m_player)
            if (panel.name == name && panel.gameObject.activeSelf) return panel.GetComponent<InventoryGrid>();
        return null;
    }

    /// <summary>Saves the player, empties the dedicated cells and loads the save back.</summary>
    private static void SaveEmptyAndLoad()
    {
        ZPackage saved = new ZPackage();
        Me.Save(saved);
        // Emptying the cells before loading means any item found afterwards can only have come
        // from the save.
        Dedicated.RemoveAll();
        // A fresh package over the saved bytes, so reading starts at the beginning rather than
        // where the write left off.
        Me.Load(new ZPackage(saved.GetArray()));
    }

    /// <summary>Puts the item in the bag, picks it up there and clicks it onto a panel cell.</summary>
    private static void PlaceHeld(ItemDrop.ItemData item, InventoryGrid panel, int x, int y)
    {
        Assert.True(Me.GetInventory().AddItem(item));
        Gui.Click(InventoryGui.instance.m_playerGrid, item.m_gridPos.x, item.m_gridPos.y);
        // Fails here if the bag click did not pick the item up, rather than later at the panel
        // with a less clear assertion.
        Assert.Same(item, InventoryGui.instance.m_dragItem);
        Gui.Click(panel, x, y);
    }

    [Fact]
    public void AHeldHelmetClickedOntoHeadIsEquippedThereAndAMoveClickSendsItToTheBag()
    {
        Gui.OpenInventory();
        InventoryGrid equipment = Panel(DedicatedSlotPanels.EquipmentGridName);
        Assert.NotNull(equipment);
        Assert.NotNull(Panel(DedicatedSlotPanels.AuxiliaryGridName));

        ItemDrop.ItemData helmet = World.NewItem("HelmetBronze", 1);
        // Equipment cell (0, 0) is the Head cell, backed by dedicated cell (0, 0).
        PlaceHeld(helmet, equipment, 0, 0);

        Assert.Same(helmet, Dedicated.GetItemAt(0, 0));
        Assert.Null(InventoryGui.instance.m_dragItem);
        Assert.True(Me.IsItemEquiped(helmet));
        Assert.Equal("$item_helmet_bronze", equipment.GetInventory().GetItemAt(0, 0).m_shared.m_name);
        // The equipped marker on the grid element is checked only after a frame has run.
        Engine.Step();
        Assert.True(equipment.GetElement(0, 0).m_equiped.activeSelf);

        // A move click on the worn helmet sends it back to the bag and takes it off.
        Gui.Click(equipment, 0, 0, move: true);

        Assert.Null(Dedicated.GetItemAt(0, 0));
        Assert.Contains(helmet, Me.GetInventory().GetAllItems());
        Assert.False(Me.IsItemEquiped(helmet));
        Assert.Null(equipment.GetInventory().GetItemAt(0, 0));

        Gui.CloseInventory();
        Assert.Null(Panel(DedicatedSlotPanels.EquipmentGridName));
        Assert.Null(Panel(DedicatedSlotPanels.AuxiliaryGridName));
    }

    [Fact]
    public void ARightClickOnAMeadInTheExtraPanelUsesOne()
    {
        Gui.OpenInventory();
        InventoryGrid extra = Panel(DedicatedSlotPanels.AuxiliaryGridName);
        ItemDrop.ItemData mead = World.NewItem("MeadHealthMinor", 3);
        // Extra panel cell (0, 0) is backed by dedicated (0, 1), because the extra cells occupy
        // row 1 of the backing inventory.
        PlaceHeld(mead, extra, 0, 0);
        Assert.Same(mead, Dedicated.GetItemAt(0, 1));

        // A right click uses one mead, so 3 becomes 2 in both the backing cell and the panel.
        Gui.Click(extra, 0, 0, right: true);

        Assert.Equal(2, mead.m_stack);
        Assert.Equal(2, extra.GetInventory().GetItemAt(0, 0).m_stack);
    }

    [Theory]
    [InlineData("SwordBronze", false, "That item does not fit the Head slot.")]
    [InlineData("HelmetBronze", true, "Remove the current Head item first.")]
    public void AHeldItemTheHeadCellCannotTakeIsRefusedWithAMessage(string prefab, bool headTaken, string message)
    {
        Gui.OpenInventory();
        InventoryGrid equipment = Panel(DedicatedSlotPanels.EquipmentGridName);
        ItemDrop.ItemData worn = World.NewItem("HelmetBronze", 1);
        // In the second case the head cell is already filled, so the held helmet meets an occupied
        // cell instead of a wrong type.
        if (headTaken) PlaceHeld(worn, equipment, 0, 0);
        ItemDrop.ItemData held = World.NewItem(prefab, 1);

        PlaceHeld(held, equipment, 0, 0);

        // Centre messages are recorded with a "Center: " prefix; the last one must be the refusal
        // text.
        Assert.Equal("Center: " + message, Me.m_messages[Me.m_messages.Count - 1]);
        // After a refusal, the head keeps its worn helmet or stays empty, and the held item goes
        // back to the bag still unequipped.
        Assert.Same(headTaken ? worn : null, Dedicated.GetItemAt(0, 0));
        Assert.Contains(held, Me.GetInventory().GetAllItems());
        Assert.False(Me.IsItemEquiped(held));
    }

    [Theory]
    [InlineData("Torch", 6, 0, true)]
    [InlineData("Torch", 7, 0, true)]
    [InlineData("ShieldWood", 6, 0, false)]
    [InlineData("ArrowWood", 5, 1, true)]
    [InlineData("ArrowWood", 6, 1, false)]
    public void EachCellTakesOnlyItsItemTypesAndExtraCellsStopAtTheConfiguredCount(string prefab, int x, int y, bool fits)
    {
        // Calls the rule directly with backing coordinates and no UI. A torch fits at (6, 0) and
        // (7, 0) but a shield does not fit at (6, 0). An arrow fits at extra cell (5, 1), the
        // sixth, but not at (6, 1), which lies past the configured six.
        Assert.Equal(fits, DedicatedSlotRules.Fits(x, y, World.NewItem(prefab, 1)));
    }

    [Theory]
    [InlineData("SwordBronze", 6, 0, DedicatedSlotPanels.EquipmentGridName, 2, 1)]
    [InlineData("MeadHealthMinor", 5, 1, DedicatedSlotPanels.AuxiliaryGridName, 1, 1)]
    public void APanelShowsADedicatedCellAtItsDisplayCellAndClicksThereReachIt(
        string prefab, int x, int y, string panelName, int displayX, int displayY)
    {
        Gui.OpenInventory();
        InventoryGrid panel = Panel(panelName);
        ItemDrop.ItemData item = World.NewItem(prefab, 1);

        // Added straight to the backing inventory, bypassing the panel, so the panel must show the
        // cell without having placed it.
        Assert.True(Dedicated.AddItem(item, new Vector2i(x, y)));

        Inventory shown = panel.GetInventory();
        Assert.Equal(4, shown.GetWidth());
        Assert.Equal(2, shown.GetHeight());
        Assert.Single(shown.GetAllItems());
        // Both panels are 4 wide. Backing (6, 0) appears as Equipment (2, 1), since 6 is row 1,
        // column 2 of a 4-wide grid. Extra index 5 at (5, 1) appears as (1, 1), since 5 is 1 × 4 +
        // 1.
        Assert.Equal(item.m_shared.m_name, shown.GetItemAt(displayX, displayY).m_shared.m_name);

        // A move click on the display cell must empty the backing cell and send the item to the
        // bag.
        Gui.Click(panel, displayX, displayY, move: true);

        Assert.Null(Dedicated.GetItemAt(x, y));
        Assert.Contains(item, Me.GetInventory().GetAllItems());
    }

    [Fact]
    public void SavingAndLoadingThePlayerKeepsTheDedicatedItemsAndEquipsTheWornOnes()
    {
        Assert.True(Dedicated.AddItem(World.NewItem("HelmetBronze", 1), new Vector2i(0, 0)));
        Assert.True(Dedicated.AddItem(World.NewItem("MeadHealthMinor", 4), new Vector2i(1, 1)));

        SaveEmptyAndLoad();

        ItemDrop.ItemData helmet = Dedicated.GetItemAt(0, 0);
        Assert.Equal("$item_helmet_bronze", helmet.m_shared.m_name);
        // Loading must re-equip the item in the Head cell, not merely restore it to the cell.
        Assert.True(Me.IsItemEquiped(helmet));
        Assert.Equal(4, Dedicated.GetItemAt(1, 1).m_stack);
        // The save is written under the current key.
        Assert.True(Me.m_customData.ContainsKey(DedicatedSlotPersistence.SaveKey));
    }

    [Fact]
    public void APayloadUnderTheLegacyKeyIsLoadedAndCopiedToTheCurrentKey()
    {
        // Built at the dedicated inventory's own size, so cell (2, 1) exists in the snapshot.
        Inventory old = new Inventory("old", null, DedicatedSlots.Width, DedicatedSlots.Height);
        old.AddItem(World.NewItem("MeadHealthMinor", 3), new Vector2i(2, 1));
        string payload = Convert.ToBase64String(TestWorld.Snapshot(old));
        // A save written before the key changed: only the legacy key holds the slots.
        GameObject character = new GameObject("OldCharacter");
        // A throwaway Player whose only role is to produce a save carrying just the legacy key. It
        // is destroyed before the real player loads that save.
        Player oldSave = character.AddComponent<Player>();
        oldSave.m_customData[LegacySaveKey] = payload;
        ZPackage saved = new ZPackage();
        oldSave.Save(saved);
        UnityEngine.Object.DestroyImmediate(character);

        Me.Load(new ZPackage(saved.GetArray()));

        Assert.Equal(3, Dedicated.GetItemAt(2, 1).m_stack);
        Assert.Equal(payload, Me.m_customData[DedicatedSlotPersistence.SaveKey]);
    }

    [Fact]
    public void WithEquipsPlusOffThePanelsAreAbsentAndTheItemsStaySavedUnequipped()
    {
        // Turned off before anything is added or opened, so the screen never builds the panels.
        HearthkeeperPlugin.EquipsPlusEnabled.Value = false;
        Assert.True(Dedicated.AddItem(World.NewItem("HelmetBronze", 1), new Vector2i(0, 0)));
        Gui.OpenInventory();
        Assert.Null(Panel(DedicatedSlotPanels.EquipmentGridName));
        Assert.Null(Panel(DedicatedSlotPanels.AuxiliaryGridName));

        SaveEmptyAndLoad();

        ItemDrop.ItemData helmet = Dedicated.GetItemAt(0, 0);
        Assert.Equal("$item_helmet_bronze", helmet.m_shared.m_name);
        // With Equips+ off, the items still round-trip through the save but nothing is equipped on
        // load.
        Assert.False(Me.IsItemEquiped(helmet));
    }

    [Fact]
    public void TheCharacterPreviewWearsTheSavedHelmet()
    {
        Assert.True(Dedicated.AddItem(World.NewItem("HelmetBronze", 1), new Vector2i(0, 0)));
        PlayerProfile profile = new PlayerProfile("Tester", 424242L);
        // The profile gets the player's data, including the dedicated cells, and the preview is
        // built only from that profile.
        profile.SavePlayerData(Me);
        FejdStartup startup = Gui.StartMainMenu();

        startup.SetupCharacterPreview(profile);

        VisEquipment preview = startup.GetPreviewPlayer().GetComponent<VisEquipment>();
        // The preview's helmet is held as the stable hash of the prefab name.
        Assert.Equal("HelmetBronze".GetStableHashCode(), preview.m_helmetItem);
    }

    [Fact]
    public void TheNoticeShowsOncePerLaunchAndDoNotShowAgainTurnsItsEntryOffAndSavesTheFile()
    {
        HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value = true;
        BepInEx.Configuration.ConfigFile config = TestHost.Plugin.Config;
        // With automatic saving off, the file check below can only pass if the notice's button
        // saves the file itself. The finally block turns automatic saving back on.
        config.SaveOnConfigSet = false;
        try
        {
            Gui.StartMainMenu();
            // Waits for the notice but gives up after 200 frames, so a missing popup fails the
            // header assertion instead of hanging the test.
            for (int frame = 0; frame < 200 && Gui.Popup == null; frame++) Engine.Step();
            Engine.Step();
            Assert.Equal("Hearthkeeper Equips+ Safety Notice", Gui.Popup?.m_header);
            UnifiedPopup popup = Resources.FindObjectsOfTypeAll<UnifiedPopup>()[0];
            Assert.Equal("Continue", popup.m_yesText.text);
            Assert.Equal("Do not show this again", popup.m_noText.text);

            // The "no" button is the one labelled "Do not show this again".
            Gui.PressPopup(false);

            Assert.Null(Gui.Popup);
            Assert.False(HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value);
            Assert.Contains("Show Startup Notice = false", File.ReadAllText(config.ConfigFilePath));

            // A second main menu in the same launch shows no notice, even with the entry on again.
            HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value = true;
            // Removes the first menu so StartMainMenu builds a second one in the same launch.
            UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
            Gui.StartMainMenu();
            Engine.Step(200);
            Assert.Null(Gui.Popup);
        }
        finally
        {
            config.SaveOnConfigSet = true;
        }
    }
}
