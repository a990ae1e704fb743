using System;

namespace Hearthkeeper;

/// <summary>Public, dependency-free bridge for the Lock and Restock marks of player inventories.</summary>
public static class HearthkeeperInventoryAPI
{
    /// <summary>Registers an additional player inventory under a stable key, with an optional empty-slot Restock predicate.</summary>
    public static void RegisterPlayerInventory(string stableKey, Inventory inventory, Func<int, int, ItemDrop.ItemData, bool>? canRestockEmptySlot = null) =>
        PlayerSlotProtection.Register(inventory, "adapter:" + stableKey, canRestockEmptySlot);

    /// <summary>Returns whether Hearthkeeper has a portable Lock or Restock mark at the slot.</summary>
    public static bool IsProtected(Inventory inventory, int x, int y) => PlayerSlotProtection.IsMarked(inventory, x, y);

    /// <summary>Returns whether an exact or unmarked item may enter the slot.</summary>
    public static bool CanPlaceItem(Inventory inventory, ItemDrop.ItemData item, int x, int y) => PlayerSlotProtection.CanPlace(inventory, item, x, y);

    /// <summary>Toggles the Lock mark at the slot.</summary>
    public static bool ToggleLock(Inventory inventory, int x, int y) => PlayerSlotProtection.Toggle(inventory, x, y, restock: false);

    /// <summary>Toggles the Restock mark at the slot.</summary>
    public static bool ToggleRestock(Inventory inventory, int x, int y) => PlayerSlotProtection.Toggle(inventory, x, y, restock: true);
}
