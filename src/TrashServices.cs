using System.Collections.Generic;

namespace Hearthkeeper;

/// <summary>
/// Holds a single 2×2 trash inventory that exists only in memory.
/// </summary>
internal static class TrashServices
{
    private static Inventory _trashInventory;

    internal static void CreateInventory()
    {
        // Calling this again keeps the existing store and its items.
        if (_trashInventory != null) return;
        _trashInventory = new Inventory("Hearthkeeper Trash", null, 2, 2);
    }

    internal static Inventory TrashInventory => _trashInventory;
    internal static bool HasItems => _trashInventory != null && _trashInventory.NrOfItems() > 0;

    internal static bool ReturnAllToPlayer()
    {
        // A missing or empty store counts as success. A missing player or player inventory counts
        // as failure.
        if (_trashInventory == null || _trashInventory.NrOfItems() == 0) return true;
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null) return false;
        // Works over a copy because each move removes the item from the trash list. It returns
        // false if the player's inventory couldn't take everything.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_trashInventory.GetAllItems()))
            if (item != null) playerInventory.MoveItemToThis(_trashInventory, item);
        return _trashInventory.NrOfItems() == 0;
    }

    internal static bool DestroyAll()
    {
        // With no store this returns false. An empty store counts as success.
        if (_trashInventory == null) return false;
        if (_trashInventory.NrOfItems() == 0) return true;
        _trashInventory.RemoveAll();
        return _trashInventory.NrOfItems() == 0;
    }

    internal static void SetInventory(Inventory inventory) => _trashInventory = inventory;
    internal static bool IsTrashInventory(Inventory inventory) => inventory != null && inventory == _trashInventory;
    internal static void Clear() => _trashInventory = null;
}
