using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using StandIn;
using Valheiman.Api;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Other plug-ins. Epic Loot's equipment provider and set pieces, and Path of Valheiman's
/// equipment cells and backpack rows. A test loads a stand-in plug-in only when it wants it present
/// and unloads it afterwards. BepInEx loads Epic Loot before Hearthkeeper (a soft dependency), and
/// the plug-in's Awake calls EpicLootEquipmentBridge.Initialize with its Harmony: with Epic Loot
/// loaded here after the plug-in, a test makes that same call again and shuts the bridge down
/// afterwards, as the plug-in's OnDestroy does. Equips+ is on for each test; the player's
/// inventories, custom data and the config entry are restored afterwards. No world area.
/// </summary>
public class OtherPluginTests : IDisposable
{
    private const string ProviderId = "ZallaTra.Hearthkeeper.EquipsPlus";

    private readonly Action _restoreConfig;
    private readonly Action _restorePlayer;
    private readonly List<BaseUnityPlugin> _loaded = new List<BaseUnityPlugin>();

    public OtherPluginTests()
    {
        TestHost.Start();
        Gui.CloseInventory();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.EquipsPlusEnabled);
        _restorePlayer = TestWorld.RememberPlayer();
        HearthkeeperPlugin.EquipsPlusEnabled.Value = true;
        TestWorld.EmptyInventories();
    }

    public void Dispose()
    {
        Gui.CloseInventory();
        RecyclingServices.RecycleInventory?.RemoveAll();
        if (_loaded.Exists(p => p is EpicLootPlugin))
        {
            // What the plug-in's OnDestroy does: unpatch (here only the bridge's set-piece reader), then shut down.
            PluginHarmony.Unpatch(AccessTools.Method(typeof(PlayerExtensions), nameof(PlayerExtensions.GetEquippedSetPieces)),
                HarmonyPatchType.Postfix, PluginHarmony.Id);
            EpicLootEquipmentBridge.Shutdown();
        }
        foreach (BaseUnityPlugin plugin in _loaded)
        {
            Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
            UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        }
        _restorePlayer();
        _restoreConfig();
    }

    private static Player Me => Player.m_localPlayer;
    private static Inventory Bag => Me.GetInventory();
    private static Inventory Dedicated => DedicatedSlots.Inventory;
    private static Vector2i HeadCell => DedicatedSlotRules.Cell(false, new Vector2i(0, 0));

    /// <summary>The Harmony instance the plug-in's Awake patched with and handed to the bridge.</summary>
    private static Harmony PluginHarmony =>
        (Harmony)AccessTools.Field(typeof(HearthkeeperPlugin), "_harmony").GetValue(TestHost.Plugin);

    private BaseUnityPlugin Load(Type pluginType)
    {
        BaseUnityPlugin plugin = PluginHost.Load(pluginType);
        _loaded.Add(plugin);
        return plugin;
    }

    /// <summary>Epic Loot loaded, then the bridge started as the plug-in's Awake starts it.</summary>
    private void LoadEpicLoot()
    {
        Load(typeof(EpicLootPlugin));
        EpicLootEquipmentBridge.Initialize(PluginHarmony);
    }

    /// <summary>
    /// A bronze helmet on the dedicated Head cell, then the character saved and loaded as when it
    /// enters the world: the helmet is equipped from its cell and the slots are ready.
    /// </summary>
    private static ItemDrop.ItemData EnterWorldWearingDedicatedHelmet()
    {
        Assert.True(Dedicated.AddItem(World.NewItem("HelmetBronze", 1), HeadCell));
        ZPackage saved = new ZPackage();
        Me.Save(saved);
        Me.Load(new ZPackage(saved.GetArray()));
        ItemDrop.ItemData helmet = Dedicated.GetItemAt(HeadCell.x, HeadCell.y);
        Assert.True(Me.IsItemEquiped(helmet));
        return helmet;
    }

    [Fact]
    public void AHelmetEquippedFromTheHeadCellIsProvidedToEpicLootAndCountedOnceForItsSet()
    {
        LoadEpicLoot();
        ItemDrop.ItemData chest = World.NewItem("ArmorBronzeChest", 1);
        Assert.True(Bag.AddItem(chest));
        Assert.True(Me.EquipItem(chest));

        ItemDrop.ItemData helmet = EnterWorldWearingDedicatedHelmet();

        List<ItemDrop.ItemData> pieces = Me.GetEquippedSetPieces("bronze");
        Assert.Equal(2, pieces.Count);
        Assert.Contains(helmet, pieces);
        Assert.Contains(Bag.GetItemAt(chest.m_gridPos.x, chest.m_gridPos.y), pieces);
        Assert.Contains("[Info:Hearthkeeper] Equips+ registered its active equipment with Epic Loot's public provider API.",
            PluginHost.Log);
    }

    [Theory]
    [InlineData("unequip")]
    [InlineData("shutdown")]
    public void TheDedicatedHelmetLeavesEpicLootsSetWhenUnequippedOrWhenTheBridgeShutsDown(string how)
    {
        LoadEpicLoot();
        ItemDrop.ItemData helmet = EnterWorldWearingDedicatedHelmet();
        Assert.Single(Me.GetEquippedSetPieces("bronze"));

        if (how == "unequip") Me.UnequipItem(helmet);
        else EpicLootEquipmentBridge.Shutdown();

        Assert.Empty(Me.GetEquippedSetPieces("bronze"));
    }

    [Fact]
    public void WithoutEpicLootNothingRegistersAndTheDedicatedHelmetStillEquips()
    {
        int logLines = PluginHost.Log.Count;

        EpicLootEquipmentBridge.Initialize(PluginHarmony);
        EnterWorldWearingDedicatedHelmet();
        EpicLootEquipmentBridge.Shutdown();

        Assert.Empty(Me.GetEquippedSetPieces("bronze"));
        Assert.DoesNotContain(PluginHost.Log.GetRange(logLines, PluginHost.Log.Count - logLines),
            line => line.Contains("Epic Loot") || line.StartsWith("[Warning") || line.StartsWith("[Error"));
    }

    [Fact]
    public void AProviderRegistrationEpicLootDeclinesIsLoggedAndAddsNothing()
    {
        Load(typeof(EpicLootPlugin));
        Assert.True(API.RegisterEquipmentProvider(ProviderId, player => new List<ItemDrop.ItemData>()));

        EpicLootEquipmentBridge.Initialize(PluginHarmony);
        EnterWorldWearingDedicatedHelmet();

        Assert.Empty(Me.GetEquippedSetPieces("bronze"));
        Assert.Contains("[Warning:Hearthkeeper] Equips+ Epic Loot equipment-provider registration was declined.",
            PluginHost.Log);
    }

    /// <summary>Path of Valheiman absent, present with its equipment cells (the bottom row), or present without them.</summary>
    private void SetPath(string path)
    {
        if (path == "absent") return;
        Load(typeof(PathOfValheimanPlugin));
        if (path == "no cells") Equipment.On = false;
    }

    [Fact]
    public void WithPathLoadedTheRecycleRefundLandsInTheBackpackRowsOnly()
    {
        SetPath("cells");
        // A stack with room in Path's equipment row is not topped up.
        ItemDrop.ItemData bronze = World.NewItem("Bronze", 10);
        Assert.True(Bag.AddItem(bronze, new Vector2i(0, 3)));
        Gui.OpenInventory();
        Assert.True(RecyclingServices.RecycleInventory.AddItem(World.NewItem("SwordBronze", 1)));

        Assert.True(RecyclingServices.RecycleCurrent(out string status), status);

        Assert.Equal(10, bronze.m_stack);
        Assert.Equal("$item_bronze", Bag.GetItemAt(0, 0).m_shared.m_name);
        Assert.Equal(8, Bag.GetItemAt(0, 0).m_stack);
        Assert.Equal("$item_wood", Bag.GetItemAt(1, 0).m_shared.m_name);
        Assert.Equal(3, Bag.NrOfItems());
    }

    [Theory]
    [InlineData("absent", "Ready to recycle.")]
    [InlineData("cells", "Make room in your inventory before recycling.")]
    [InlineData("no cells", "Make room in your inventory before recycling.")]
    public void TheRecycleFitCheckCountsOnlyTheBackpackRowsPathVouchesFor(string path, string expected)
    {
        SetPath(path);
        // Rows 0-2 full but for one cell; row 3 (Path's equipment row) empty. The sword's refund needs two cells.
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < Bag.GetWidth() - (y == 2 ? 1 : 0); x++)
                Assert.True(Bag.AddItem(World.NewItem("Stone", 50), new Vector2i(x, y)));
        Gui.OpenInventory();
        Assert.True(RecyclingServices.RecycleInventory.AddItem(World.NewItem("SwordBronze", 1)));

        Assert.Equal(expected, RecyclingServices.BuildPreview().Status);
    }

    [Theory]
    [InlineData("absent", 0, 3, false, true, 4)]
    [InlineData("cells", 0, 3, true, true, 3)]
    [InlineData("cells", 7, 2, false, true, 3)]
    [InlineData("no cells", 0, 0, true, false, 0)]
    public void PositionChecksFailClosedAndRowChecksRefuseWhenPathCannotAnswer(
        string path, int x, int y, bool isProtected, bool rowsKnown, int rows)
    {
        SetPath(path);

        Assert.Equal(isProtected, PathOfValheimCompatibility.IsProtectedEquipmentPosition(Me, new Vector2i(x, y)));
        Assert.Equal(rowsKnown, PathOfValheimCompatibility.TryGetBackpackRows(Me, Bag, out int found));
        Assert.Equal(rows, found);
    }
}
