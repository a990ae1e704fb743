using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper.Tests;

/// <summary>
/// Setup and cleanup that several test classes share in the one world: config entries, the local
/// player's inventories, equipment, marks and custom data put back as a test found them, and
/// spawned network objects removed with their ZDOs. Each Remember method returns the action that
/// restores what it remembered.
/// </summary>
internal static class TestWorld
{
    private static Player Me => Player.m_localPlayer;

    /// <summary>Remembers the entries' values; the action sets them back in the order given.</summary>
    internal static Action Remember(params ConfigEntryBase[] entries)
    {
        object[] values = Array.ConvertAll(entries, entry => entry.BoxedValue);
        return () =>
        {
            for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = values[i];
        };
    }

    /// <summary>
    /// Remembers the player's bag, dedicated cells and custom data as saved bytes; the action
    /// unequips everything, loads both inventories back and equips again what the bag had equipped.
    /// </summary>
    internal static Action RememberPlayer()
    {
        byte[] bag = Snapshot(Me.GetInventory());
        byte[] dedicated = Snapshot(DedicatedSlots.Inventory);
        Action customData = RememberCustomData();
        return () =>
        {
            Me.UnequipAllItems();
            Me.GetInventory().Load(new ZPackage(bag));
            DedicatedSlots.Inventory.Load(new ZPackage(dedicated));
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems())
            {
                if (!item.m_equipped) continue;
                item.m_equipped = false;
                Me.EquipItem(item, false);
            }
            customData();
        };
    }

    /// <summary>
    /// Remembers the items in the player's bag; the action removes the items added since, takes the
    /// player's Restock homes off (a Lock mark leaves with its item, a Restock home stays until
    /// toggled) and puts the custom data back.
    /// </summary>
    internal static Action RememberBagAndMarks()
    {
        Inventory inventory = Me.GetInventory();
        List<ItemDrop.ItemData> before = new List<ItemDrop.ItemData>(inventory.GetAllItems());
        Action customData = RememberCustomData();
        return () =>
        {
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                if (!before.Contains(item)) inventory.RemoveItem(item);
            foreach (PlayerSlotProtection.Slot slot in PlayerSlotProtection.RestockSlots())
                if (slot.InventoryKey == "player") HearthkeeperInventoryAPI.ToggleRestock(inventory, slot.X, slot.Y);
            customData();
        };
    }

    /// <summary>Unequips everything and empties the player's bag and dedicated cells.</summary>
    internal static void EmptyInventories()
    {
        Me.UnequipAllItems();
        Me.GetInventory().RemoveAll();
        DedicatedSlots.Inventory.RemoveAll();
    }

    /// <summary>The inventory's bytes as the game saves them.</summary>
    internal static byte[] Snapshot(Inventory inventory)
    {
        ZPackage package = new ZPackage();
        inventory.Save(package);
        return package.GetArray();
    }

    /// <summary>Destroys a spawned object at once, its ZDO too when it has one.</summary>
    internal static void Despawn(Component spawned)
    {
        if (spawned == null) return;
        ZNetView view = spawned.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        UnityEngine.Object.DestroyImmediate(spawned.gameObject);
    }

    private static Action RememberCustomData()
    {
        Player player = Me;
        Dictionary<string, string> before = new Dictionary<string, string>(player.m_customData);
        return () =>
        {
            player.m_customData.Clear();
            foreach (KeyValuePair<string, string> entry in before) player.m_customData[entry.Key] = entry.Value;
        };
    }
}
