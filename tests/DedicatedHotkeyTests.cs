/*
 * Tests the dedicated hotkeys by pressing keys with Left Alt held. It reads the effects from
 * equipment, stack sizes, the plugin log, the conflict summary and the HUD previews found by
 * object path under the HUD root. The bindings these tests rely on are Alt+9 for Main Hand (cell
 * 6,0), Alt+0 for Off Hand (cell 7,0), and Alt+1 onward for the Aux cells along row 1. The
 * constructor records every hotkey entry, the other config entries, the player and the torch's max
 * stack before setting Equips+ on and the slot count to six. Dispose restores them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// The dedicated hotkeys (Main Hand, Off Hand, Aux 1..8), their conflicts and labels, and the
/// hand hotbar mirror and Extra HUD previews. Equips+ is on for each test; the player's and the
/// dedicated inventories start empty. Config entries, both inventories and the equipment are
/// restored afterwards.
/// </summary>
public class DedicatedHotkeyTests : IDisposable
{
    private readonly Action _restoreHotkeys;
    private readonly Action _restoreConfig;
    private readonly Action _restorePlayer;
    /// <summary>
    /// The torch's max stack is read from a fresh item. Dispose writes it back the same way,
    /// undoing the change to 20 made by the hand-mirror test.
    /// </summary>
    private readonly int _torchStack;

    public DedicatedHotkeyTests()
    {
        TestHost.Start();
        Gui.CloseInventory();
        _restoreHotkeys = TestWorld.Remember(HotkeyEntries().ToArray());
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.AuxiliarySlotCount, HearthkeeperPlugin.EquipsPlusEnabled,
            HearthkeeperPlugin.DebugLogging, HearthkeeperPlugin.DiagnosticInterface);
        _restorePlayer = TestWorld.RememberPlayer();
        _torchStack = World.NewItem("Torch", 1).m_shared.m_maxStackSize;

        TestWorld.EmptyInventories();
        HearthkeeperPlugin.EquipsPlusEnabled.Value = true;
        // Six slots means Aux 7 and Aux 8 lie beyond the count, which several tests depend on.
        HearthkeeperPlugin.AuxiliarySlotCount.Value = 6;
    }

    public void Dispose()
    {
        Gui.CloseInventory();
        Engine.KeyUp(KeyCode.LeftAlt);
        World.NewItem("Torch", 1).m_shared.m_maxStackSize = _torchStack;
        _restoreHotkeys();
        _restoreConfig();
        _restorePlayer();
        Engine.Step();
    }

    private static Player Me => Player.m_localPlayer;

    private static Inventory Dedicated => DedicatedSlots.Inventory;

    /// <summary>
    /// Lists every key and modifier entry for the main hand, the off hand and all aux slots, so
    /// Remember can restore each binding a test changes.
    /// </summary>
    private static IEnumerable<ConfigEntryBase> HotkeyEntries()
    {
        yield return HearthkeeperPlugin.MainHandKeyChoice;
        yield return HearthkeeperPlugin.MainHandModifierChoice;
        yield return HearthkeeperPlugin.OffHandKeyChoice;
        yield return HearthkeeperPlugin.OffHandModifierChoice;
        foreach (ConfigEntryBase entry in HearthkeeperPlugin.AuxiliaryKeyChoices) yield return entry;
        foreach (ConfigEntryBase entry in HearthkeeperPlugin.AuxiliaryModifierChoices) yield return entry;
    }

    /// <summary>A fresh catalogue item put straight into the dedicated inventory at (x, y).</summary>
    private static ItemDrop.ItemData Put(string prefab, int amount, int x, int y)
    {
        ItemDrop.ItemData item = World.NewItem(prefab, amount);
        Assert.True(Dedicated.AddItem(item, new Vector2i(x, y)));
        return item;
    }

    /// <summary>Presses the key with Left Alt held (or alone) for one frame.</summary>
    private static void Press(KeyCode key, bool alt = true)
    {
        if (alt) Engine.KeyDown(KeyCode.LeftAlt);
        Engine.Tap(key);
        Engine.Step();
        if (alt) Engine.KeyUp(KeyCode.LeftAlt);
        // A second step runs a frame with the key and Alt released before the caller asserts or
        // presses again.
        Engine.Step();
    }

    /// <summary>
    /// These are Transform.Find paths under the HUD root; a missing object yields null.
    /// </summary>
    private static Transform HandPreview =>
        Hud.instance.m_rootObject.transform.Find("HotKeyBar/Hearthkeeper_HandHotbarPreview");

    private static Transform AuxPreview =>
        Hud.instance.m_rootObject.transform.Find("Hearthkeeper_AuxiliaryHudPreview");

    private static string Text(Transform cell, string child) => cell.Find(child).GetComponent<TMP_Text>().text;

    private static bool Shown(Transform cell, string child) => cell.Find(child).gameObject.activeSelf;

    [Fact]
    public void HotkeysToggleTheMainHandUseAnExtraMeadSelectExtraArrowsAndEquipAnExtraBow()
    {
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 6, 0);
        ItemDrop.ItemData mead = Put("MeadHealthMinor", 3, 0, 1);
        ItemDrop.ItemData arrows = Put("ArrowWood", 50, 1, 1);
        ItemDrop.ItemData bow = Put("Bow", 1, 2, 1);

        // Alt+9 toggles the main hand: the first press equips the sword, the second unequips it.
        Press(KeyCode.Alpha9);
        Assert.Same(sword, Me.m_rightItem);
        Press(KeyCode.Alpha9);
        Assert.False(Me.IsItemEquiped(sword));

        // Alt+1 on the mead uses one, taking it from 3 to 2, and the stack stays in its cell.
        Press(KeyCode.Alpha1);
        Assert.Equal(2, mead.m_stack);
        Assert.Same(mead, Dedicated.GetItemAt(0, 1));

        // Alt+2 on arrows toggles ammo selection on and then off.
        Press(KeyCode.Alpha2);
        Assert.Same(arrows, Me.GetAmmoItem());
        Press(KeyCode.Alpha2);
        Assert.Null(Me.GetAmmoItem());

        // Alt+3 on the bow equips it as the left item while it stays in cell (2,1).
        Press(KeyCode.Alpha3);
        Assert.Same(bow, Me.m_leftItem);
        Assert.Same(bow, Dedicated.GetItemAt(2, 1));
    }

    [Fact]
    public void NonHandItemsEmptySlotsAndExtraKeysBeyondTheSlotCountDoNothing()
    {
        // Logging is turned on so the hotkey messages reach PluginHost.Log; the mark limits the
        // checks to lines written after it.
        HearthkeeperPlugin.DebugLogging.Value = true;
        HearthkeeperPlugin.DiagnosticInterface.Value = true;
        ItemDrop.ItemData helmet = Put("HelmetBronze", 1, 0, 1);
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 6, 1);
        int mark = PluginHost.Log.Count;

        Press(KeyCode.Alpha1);
        Press(KeyCode.Alpha2);
        // Alt+7 is Aux 7, beyond the slot count of six, so no line mentions it at all.
        Press(KeyCode.Alpha7);

        List<string> log = PluginHost.Log.Skip(mark).ToList();
        Assert.Contains(log, line => line.EndsWith("Dedicated slot hotkey: Aux 1 contains a non-hand item; no action yet."));
        Assert.Contains(log, line => line.EndsWith("Dedicated slot hotkey: Aux 2 is empty."));
        Assert.DoesNotContain(log, line => line.Contains("Aux 7"));
        Assert.False(Me.IsItemEquiped(helmet));
        Assert.False(Me.IsItemEquiped(sword));
        Assert.Same(helmet, Dedicated.GetItemAt(0, 1));
    }

    [Fact]
    public void AHeldExtraKeyBlocksTheGamesHotbarKeyOnlyWhileEquipsPlusIsOn()
    {
        ItemDrop.ItemData extra = Put("MeadHealthMinor", 5, 0, 1);
        ItemDrop.ItemData hotbar = World.NewItem("MeadHealthMinor", 5);
        Assert.True(Me.GetInventory().AddItem(hotbar, new Vector2i(0, 0)));

        // Worked numbers: Alt+1 uses the extra mead (5 to 4) and leaves the hotbar alone. A plain
        // 1 uses the hotbar mead (5 to 4). With Equips+ off, Alt+1 falls through to the hotbar (4
        // to 3).
        Press(KeyCode.Alpha1);
        Assert.Equal(4, extra.m_stack);
        Assert.Equal(5, hotbar.m_stack);

        Press(KeyCode.Alpha1, alt: false);
        Assert.Equal(4, extra.m_stack);
        Assert.Equal(4, hotbar.m_stack);

        HearthkeeperPlugin.EquipsPlusEnabled.Value = false;
        Press(KeyCode.Alpha1);
        Assert.Equal(4, extra.m_stack);
        Assert.Equal(3, hotbar.m_stack);
    }

    [Fact]
    public void TheLaterOfTwoEqualBindingsIsDisabledAndLoggedUntilTheConflictIsResolved()
    {
        ItemDrop.ItemData mead = Put("MeadHealthMinor", 5, 0, 1);
        ItemDrop.ItemData arrows = Put("ArrowWood", 50, 1, 1);
        ItemDrop.ItemData hotbar = World.NewItem("MeadHealthMinor", 5);
        Assert.True(Me.GetInventory().AddItem(hotbar, new Vector2i(0, 0)));
        int mark = PluginHost.Log.Count;

        // Aux 2 now shares Aux 1's key. Since both use LeftAlt, the later slot, Aux 2, is the one
        // reported and disabled.
        HearthkeeperPlugin.AuxiliaryKeyChoices[1].Value = "1";

        const string message = "Aux 1 and Aux 2 are both bound to LeftAlt + Alpha1. Aux 2 is disabled until the conflict is resolved.";
        Assert.Contains(PluginHost.Log.Skip(mark), line => line.StartsWith("[Warning") && line.EndsWith("Hearthkeeper hotkey conflict: " + message));
        Assert.Equal(message, DedicatedSlotHotkeys.HotkeyConflictSummary);
        // Only Aux 1 acts: the mead drops from 5 to 4, no ammo is selected, and the hotbar stack
        // is untouched.
        Press(KeyCode.Alpha1);
        Assert.Equal(4, mead.m_stack);
        Assert.Null(Me.GetAmmoItem());
        Assert.Equal(5, hotbar.m_stack);

        // Aux 1 moves away: Aux 2 works on its own, and blocks the hotbar key while it is held.
        HearthkeeperPlugin.AuxiliaryKeyChoices[0].Value = "F6";
        Assert.False(DedicatedSlotHotkeys.HasHotkeyConflicts);
        Press(KeyCode.Alpha1);
        Assert.Equal(4, mead.m_stack);
        Assert.Same(arrows, Me.GetAmmoItem());
        Assert.Equal(5, hotbar.m_stack);
    }

    [Fact]
    public void ABindingBeyondTheSlotCountConflictsOnlyOnceTheCountReachesIt()
    {
        // Aux 7 takes the Main Hand key 9. No conflict is reported while only six slots are
        // active; raising the count to 7 makes it one.
        HearthkeeperPlugin.AuxiliaryKeyChoices[6].Value = "9";
        Assert.False(DedicatedSlotHotkeys.HasHotkeyConflicts);

        HearthkeeperPlugin.AuxiliarySlotCount.Value = 7;

        Assert.Equal("Main Hand and Aux 7 are both bound to LeftAlt + Alpha9. Aux 7 is disabled until the conflict is resolved.",
            DedicatedSlotHotkeys.HotkeyConflictSummary);
    }

    /// <summary>
    /// Rows: "Numpad 1" with no modifier gives "KP1". F5 with Right Ctrl gives "RC+F5". A key of
    /// None gives an empty label, even with a modifier set.
    /// </summary>
    [Theory]
    [InlineData("Numpad 1", "None", "KP1")]
    [InlineData("F5", "Right Ctrl", "RC+F5")]
    [InlineData("None", "Left Shift", "")]
    public void TheHandMirrorShowsTheMainHandKeyAsACompactLabel(string key, string modifier, string label)
    {
        Put("SwordBronze", 1, 6, 0);
        HearthkeeperPlugin.MainHandKeyChoice.Value = key;
        HearthkeeperPlugin.MainHandModifierChoice.Value = modifier;
        Engine.Step();

        Assert.Equal(label, Text(HandPreview.Find("Hearthkeeper_MainHandHotbar"), "binding"));
    }

    [Fact]
    public void TheHandMirrorShowsBothHandItemsBesideTheHotbarAndHidesWithTheInventoryScreen()
    {
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 6, 0);
        ItemDrop.ItemData torches = World.NewItem("Torch", 3);
        // Raised to 20 so the off-hand amount reads "3 / 20".
        torches.m_shared.m_maxStackSize = 20;
        Assert.True(Dedicated.AddItem(torches, new Vector2i(7, 0)));
        Press(KeyCode.Alpha9);

        Transform main = HandPreview.Find("Hearthkeeper_MainHandHotbar");
        Transform off = HandPreview.Find("Hearthkeeper_OffHandHotbar");
        Assert.True(HandPreview.gameObject.activeSelf);
        Assert.True(main.gameObject.activeSelf);
        Assert.Equal("SwordBronze", main.Find("icon").GetComponent<UnityEngine.UI.Image>().sprite.name);
        // The single sword shows no amount, while the torches show count over max.
        Assert.False(Shown(main, "amount"));
        Assert.Equal("LA+9", Text(main, "binding"));
        Assert.True(Shown(main, "equiped"));
        Assert.Equal("3 / 20", Text(off, "amount"));
        Assert.Equal("LA+0", Text(off, "binding"));
        Assert.False(Shown(off, "equiped"));

        // The mirror hides while the inventory screen is open. After the torches are removed, only
        // the off-hand cell hides and the sword stays equipped.
        Gui.OpenInventory();
        Engine.Step();
        Assert.False(HandPreview.gameObject.activeSelf);
        Gui.CloseInventory();
        Dedicated.RemoveItem(torches);
        Engine.Step();
        Assert.True(HandPreview.gameObject.activeSelf);
        Assert.False(off.gameObject.activeSelf);
        Assert.True(Me.IsItemEquiped(sword));
    }

    [Fact]
    public void TheExtraHudShowsEachExtraCellUpToTheSlotCountWithItsCurrentKey()
    {
        ItemDrop.ItemData mead = Put("MeadHealthMinor", 3, 0, 1);
        Put("ArrowWood", 50, 2, 1);
        Put("SwordBronze", 1, 7, 1);
        Engine.Step();

        Transform hud = AuxPreview;
        Assert.True(hud.gameObject.activeSelf);
        Transform first = hud.Find("Hearthkeeper_AuxPreview_1");
        Assert.True(first.gameObject.activeSelf);
        // Reads count over max stack: 3 meads out of 10.
        Assert.Equal("3 / 10", Text(first, "amount"));
        Assert.Equal("LA+1", Text(first, "binding"));
        // Aux 2 has no item, so its preview is hidden.
        Assert.False(hud.Find("Hearthkeeper_AuxPreview_2").gameObject.activeSelf);
        Assert.Equal("50 / 100", Text(hud.Find("Hearthkeeper_AuxPreview_3"), "amount"));
        Assert.False(hud.Find("Hearthkeeper_AuxPreview_8").gameObject.activeSelf);
        // Six slots lay out three to a row.
        Assert.Equal(new Vector2(0f, -50f), ((RectTransform)hud.Find("Hearthkeeper_AuxPreview_4")).anchoredPosition);

        Press(KeyCode.Alpha1);
        HearthkeeperPlugin.AuxiliarySlotCount.Value = 8;
        Engine.Step();

        Assert.Equal(2, mead.m_stack);
        Assert.Equal("2 / 10", Text(first, "amount"));
        Transform eighth = hud.Find("Hearthkeeper_AuxPreview_8");
        Assert.True(eighth.gameObject.activeSelf);
        // The eighth cell holds one sword, so no amount is shown.
        Assert.False(Shown(eighth, "amount"));
        // Eight slots lay out four to a row.
        Assert.Equal(new Vector2(150f, 0f), ((RectTransform)hud.Find("Hearthkeeper_AuxPreview_4")).anchoredPosition);

        // A changed key and modifier show at the next refresh.
        HearthkeeperPlugin.AuxiliaryKeyChoices[0].Value = "F6";
        HearthkeeperPlugin.AuxiliaryModifierChoices[0].Value = "Right Ctrl";
        Engine.Step();
        Assert.Equal("RC+F6", Text(first, "binding"));

        // With Equips+ off, the whole Extra HUD hides.
        HearthkeeperPlugin.EquipsPlusEnabled.Value = false;
        Engine.Step();
        Assert.False(hud.gameObject.activeSelf);
    }
}
