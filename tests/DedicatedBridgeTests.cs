/*
 * Tests that items in the dedicated inventory are honored by the game's own methods. Each test
 * puts catalogue items straight into dedicated cells with Put. It then calls ordinary player, GUI
 * or world methods: equip, attack, pickup, save and load, repair, craft, and tombstone creation.
 * It asserts where each item ends up and in what state. The constructor takes every snapshot
 * before enabling Equips+ and emptying the inventories, so Dispose's restore returns to the state
 * before the test. The set of tombstones that existed beforehand lets NewTombs count only graves
 * created by the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hearthkeeper.Tests;

/// <summary>
/// The dedicated slots at work, through the patched game methods: equip, ammo, pickup
/// top-up, carry weight, repair, upgrade and death. Equips+ is on for each test and the bag starts
/// empty; the player's inventories, equipment, custom data, position, station, the world keys and
/// the config are restored afterwards, and spawned objects are destroyed.
/// </summary>
public class DedicatedBridgeTests : IDisposable
{
    /// <summary>
    /// A fixed spot for the workbench; AtWorkbench stands the player 1 unit to its side.
    /// </summary>
    private static readonly Vector3 BenchPosition = new Vector3(1100f, 0f, 1100f);

    private readonly Action _restoreConfig;
    private readonly Action _restorePlayer;
    private readonly Vector3 _position;
    private readonly CraftingStation _station;
    /// <summary>
    /// Holds every GlobalKeys value. Dispose sets or removes each key to match this snapshot,
    /// undoing SetGlobalKey in the death-key theory.
    /// </summary>
    private readonly Dictionary<GlobalKeys, bool> _keys = new Dictionary<GlobalKeys, bool>();
    /// <summary>
    /// Tombstones present before the test; NewTombs leaves these out.
    /// </summary>
    private readonly HashSet<TombStone> _tombsBefore;
    /// <summary>
    /// Assigned only by AtWorkbench.
    /// </summary>
    private Piece _bench;

    public DedicatedBridgeTests()
    {
        TestHost.Start();
        Gui.CloseInventory();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.EquipsPlusEnabled);
        _restorePlayer = TestWorld.RememberPlayer();
        _position = Me.transform.position;
        _station = Me.m_currentStation;
        foreach (GlobalKeys key in Enum.GetValues(typeof(GlobalKeys)))
            _keys[key] = ZoneSystem.instance.GetGlobalKey(key);
        _tombsBefore = new HashSet<TombStone>(Object.FindObjectsOfType<TombStone>());

        // Set after the snapshots, so _restoreConfig brings back the value from before this
        // override.
        HearthkeeperPlugin.EquipsPlusEnabled.Value = true;
        TestWorld.EmptyInventories();
    }

    public void Dispose()
    {
        // New graves are despawned before the player and keys are restored, so later tests'
        // NewTombs snapshots never include them.
        foreach (TombStone tomb in NewTombs()) TestWorld.Despawn(tomb);
        TestWorld.Despawn(_bench);
        Me.transform.position = _position;
        Me.m_currentStation = _station;
        foreach (KeyValuePair<GlobalKeys, bool> key in _keys)
        {
            if (key.Value) ZoneSystem.instance.SetGlobalKey(key.Key);
            else ZoneSystem.instance.RemoveGlobalKey(key.Key);
        }
        _restorePlayer();
        _restoreConfig();
        Engine.Step();
    }

    private static Player Me => Player.m_localPlayer;

    private static Inventory Bag => Me.GetInventory();

    private static Inventory Dedicated => DedicatedSlots.Inventory;

    /// <summary>A fresh catalogue item put straight into a dedicated cell.</summary>
    private static ItemDrop.ItemData Put(string prefabName, int amount, int x, int y)
    {
        ItemDrop.ItemData item = World.NewItem(prefabName, amount);
        // Asserting the add means a test never goes on with the item missing from its cell.
        Assert.True(Dedicated.AddItem(item, new Vector2i(x, y)));
        return item;
    }

    /// <summary>Moves the player to a workbench and stands them at its crafting station.</summary>
    private void AtWorkbench()
    {
        _bench = World.SpawnWorkbench(BenchPosition, placedNow: false);
        Me.transform.position = BenchPosition + new Vector3(1f, 0f, 0f);
        // The station is assigned directly instead of interacting with the bench.
        Me.m_currentStation = _bench.GetComponent<CraftingStation>();
    }

    private List<TombStone> NewTombs() =>
        Object.FindObjectsOfType<TombStone>().Where(tomb => !_tombsBefore.Contains(tomb)).ToList();

    private static Inventory Grave(TombStone tomb) => tomb.GetComponent<Container>().GetInventory();

    [Fact]
    public void Equip_HelmetInHeadCellIsEquippedAndStaysEquippedAfterSaveAndLoad()
    {
        ItemDrop.ItemData helmet = Put("HelmetBronze", 1, 0, 0);

        Assert.True(Me.EquipItem(helmet, true));
        Assert.Same(helmet, Me.m_helmetItem);

        // Round-trips the player through a byte array. Afterwards the cell holds an item read back
        // from the package, so the checks use the loaded item, not the original helmet reference.
        ZPackage saved = new ZPackage();
        Me.Save(saved);
        Me.Load(new ZPackage(saved.GetArray()));

        ItemDrop.ItemData loaded = Dedicated.GetItemAt(0, 0);
        Assert.Equal("$item_helmet_bronze", loaded.m_shared.m_name);
        Assert.Same(loaded, Me.m_helmetItem);
        Assert.True(loaded.m_equipped);
        // An empty bag shows that loading put the helmet back in its dedicated cell and not in the
        // main inventory.
        Assert.Equal(0, Bag.NrOfItems());
    }

    [Fact]
    public void Ammo_BowFiresArrowsFromAnExtraCellAndThatStackGoesDownByOne()
    {
        // The bow goes in cell (7,0) and the arrows in the first extra cell (0,1). Neither is in
        // the bag.
        ItemDrop.ItemData bow = Put("Bow", 1, 7, 0);
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 0, 1);
        Assert.True(Me.EquipItem(bow, true));

        Assert.True(Me.StartAttack());

        // One shot takes the stack from 20 to 19, and the same object stays in the cell.
        Assert.Equal(19, arrows.m_stack);
        Assert.Same(arrows, Dedicated.GetItemAt(0, 1));
        Assert.Equal(0, Bag.NrOfItems());
    }

    [Fact]
    public void Ammo_ArrowsInTheBagAreSpentBeforeTheExtraCell()
    {
        ItemDrop.ItemData extra = Put("ArrowWood", 20, 0, 1);
        ItemDrop.ItemData bow = World.NewItem("Bow", 1);
        ItemDrop.ItemData bagged = World.NewItem("ArrowWood", 5);
        Assert.True(Bag.AddItem(bow));
        Assert.True(Bag.AddItem(bagged));
        Assert.True(Me.EquipItem(bow, true));

        // Bag arrows go 5 to 4 while the extra stack stays at 20, so the bag is drawn from first.
        Assert.True(Me.StartAttack());

        Assert.Equal(4, bagged.m_stack);
        Assert.Equal(20, extra.m_stack);
    }

    [Fact]
    public void Ammo_WithEquipsPlusOffTheExtraArrowsAreNotUsed()
    {
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 0, 1);
        ItemDrop.ItemData bow = World.NewItem("Bow", 1);
        Assert.True(Bag.AddItem(bow));
        Assert.True(Me.EquipItem(bow, true));
        // Turned off after the bow is equipped, so the attack finds no ammo: StartAttack returns
        // false and GetAmmoItem is null.
        HearthkeeperPlugin.EquipsPlusEnabled.Value = false;

        Assert.False(Me.StartAttack());

        Assert.Equal(20, arrows.m_stack);
        Assert.Null(Me.GetAmmoItem());
    }

    [Fact]
    public void Pickup_TopsUpTheExtraStackBeforeTheBag()
    {
        ItemDrop.ItemData arrows = Put("ArrowWood", 90, 0, 1);
        ItemDrop drop = World.SpawnDrop("ArrowWood", 15, Vector3.zero);

        // Worked numbers: 90 in the extra stack plus 15 picked up fills the extra stack to 100,
        // and the remaining 5 go to the bag.
        Assert.True(Me.Pickup(drop.gameObject, true, false));
        Engine.Step();

        Assert.Equal(100, arrows.m_stack);
        Assert.Equal(5, Bag.CountItems("$item_arrowwood"));
        // Uses Unity's overloaded equality, under which a destroyed drop compares equal to null.
        Assert.True(drop == null);
    }

    [Fact]
    public void CarryWeight_CountsTheDedicatedItems()
    {
        Assert.True(Bag.AddItem(World.NewItem("Wood", 10)));
        float bagOnly = Bag.GetTotalWeight();

        Put("HelmetBronze", 1, 0, 0);
        Put("ArrowWood", 50, 0, 1);

        // The helmet adds 3 and the 50 arrows add 5 on top of the wood, so the bag's total weight
        // includes dedicated items. Compared to 3 decimal places.
        Assert.Equal(bagOnly + 3f + 5f, Bag.GetTotalWeight(), 3);
    }

    [Fact]
    public void Repair_AtAWorkbenchRepairsAWornHelmetInItsDedicatedCell()
    {
        ItemDrop.ItemData helmet = Put("HelmetBronze", 1, 0, 0);
        helmet.m_durability = 50f;
        AtWorkbench();
        // The repair check must see the worn helmet in its dedicated cell.
        Assert.True(InventoryGui.instance.HaveRepairableItems());

        Gui.Repair();

        Assert.Equal(helmet.GetMaxDurability(), helmet.m_durability);
        Assert.Same(helmet, Dedicated.GetItemAt(0, 0));
        // The button turns non-interactable once nothing is left to repair.
        Assert.False(InventoryGui.instance.m_repairButton.interactable);
    }

    [Fact]
    public void Repair_OutsideTheRepairDialogWornItemsLeaveTheDedicatedSlotsOut()
    {
        Put("HelmetBronze", 1, 0, 0).m_durability = 50f;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();

        // Calling GetWornItems on the bag outside the repair dialog must not pick up dedicated
        // items.
        Bag.GetWornItems(worn);

        Assert.Empty(worn);
    }

    [Fact]
    public void Upgrade_AtTheStationLeavesTheUpgradedSwordInItsDedicatedCell()
    {
        ItemDrop.ItemData sword = Put("SwordBronze", 1, 6, 0);
        Assert.True(Bag.AddItem(World.NewItem("Bronze", 4)));
        Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_SwordBronze");
        AtWorkbench();

        // Crafts the recipe with the existing sword as the item to upgrade; the 4 Bronze in the
        // bag pay for it.
        Assert.True(Gui.Craft(recipe, sword));

        ItemDrop.ItemData upgraded = Dedicated.GetItemAt(6, 0);
        Assert.NotNull(upgraded);
        // The upgrade yields a new item at quality 2 in the same cell (6,0). The old one is gone,
        // and the empty bag shows the bronze was used.
        Assert.NotSame(sword, upgraded);
        Assert.Equal(2, upgraded.m_quality);
        Assert.False(Dedicated.ContainsItem(sword));
        Assert.Equal(1, Dedicated.NrOfItems());
        Assert.Equal(0, Bag.NrOfItems());
    }

    [Fact]
    public void Death_DedicatedItemsGoIntoASecondTombstoneBesideTheFirst()
    {
        Assert.True(Bag.AddItem(World.NewItem("Wood", 5)));
        ItemDrop.ItemData helmet = Put("HelmetBronze", 1, 0, 0);
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 0, 1);
        Assert.True(Me.EquipItem(helmet, true));

        Me.CreateTombStone();

        List<TombStone> tombs = NewTombs();
        Assert.Equal(2, tombs.Count);
        // The game's own grave is the one holding the 5 wood; the other holds the dedicated items.
        TombStone native = tombs.Single(tomb => Grave(tomb).CountItems("$item_wood") == 5);
        TombStone dedicated = tombs.Single(tomb => tomb != native);
        Assert.Same(helmet, Grave(dedicated).GetItemAt(0, 0));
        Assert.Same(arrows, Grave(dedicated).GetItemAt(0, 1));
        Assert.False(helmet.m_equipped);
        Assert.Equal(0, Dedicated.NrOfItems());
        Assert.Null(Me.m_helmetItem);
        Vector3 offset = dedicated.transform.position - native.transform.position;
        // The second grave sits 0.75 units from the first, checked to 3 decimal places.
        Assert.Equal(0.75f, offset.magnitude, 3);
        Assert.Equal(Game.instance.GetPlayerProfile().GetName(), dedicated.GetOwnerName());
    }

    [Fact]
    public void Death_ArrowsSelectedFromAnExtraCellBeforeASaveAndLoadGoIntoTheTombstone()
    {
        Assert.True(Me.EquipItem(Put("Bow", 1, 7, 0), true));
        Put("ArrowWood", 20, 0, 1);
        // The attack picks the arrows in the extra cell as ammo. After a save and load,
        // GetAmmoItem must still point at that cell's item.
        Assert.True(Me.StartAttack());
        ZPackage saved = new ZPackage();
        Me.Save(saved);
        Me.Load(new ZPackage(saved.GetArray()));
        ItemDrop.ItemData arrows = Dedicated.GetItemAt(0, 1);
        Assert.Same(arrows, Me.GetAmmoItem());

        Me.CreateTombStone();

        // Single asserts exactly one new grave, and the selected arrows must be in it at the same
        // cell.
        Assert.Same(arrows, Grave(NewTombs().Single()).GetItemAt(0, 1));
        Assert.Equal(0, Dedicated.NrOfItems());
    }

    /// <summary>
    /// Rows: KeepUnequipped and KeepHotbar keep both items in their cells, with the helmet
    /// unequipped and no grave made. KeepEquipment keeps the helmet equipped but buries the arrows
    /// in a grave. KeepInventory keeps the helmet equipped and the arrows unburied.
    /// </summary>
    [Theory]
    [InlineData(GlobalKeys.KeepUnequipped, false, false)]
    [InlineData(GlobalKeys.KeepHotbar, false, false)]
    [InlineData(GlobalKeys.KeepEquipment, true, true)]
    [InlineData(GlobalKeys.KeepInventory, true, false)]
    public void Death_WorldKeysKeepDedicatedItemsOnThePlayer(GlobalKeys key, bool helmetStaysEquipped, bool arrowsBuried)
    {
        ItemDrop.ItemData helmet = Put("HelmetBronze", 1, 0, 0);
        ItemDrop.ItemData arrows = Put("ArrowWood", 20, 0, 1);
        Assert.True(Me.EquipItem(helmet, true));
        ZoneSystem.instance.SetGlobalKey(key);

        Me.CreateTombStone();

        // In every row the helmet remains in its dedicated cell; only its equipped state varies.
        Assert.Same(helmet, Dedicated.GetItemAt(0, 0));
        Assert.Equal(helmetStaysEquipped, Me.IsItemEquiped(helmet));
        Assert.Equal(helmetStaysEquipped, helmet.m_equipped);
        List<TombStone> tombs = NewTombs();
        if (arrowsBuried)
        {
            Assert.Same(arrows, Grave(tombs.Single()).GetItemAt(0, 1));
            Assert.Null(Dedicated.GetItemAt(0, 1));
        }
        else
        {
            Assert.Empty(tombs);
            Assert.Same(arrows, Dedicated.GetItemAt(0, 1));
            Assert.Equal(20, arrows.m_stack);
        }
    }
}
