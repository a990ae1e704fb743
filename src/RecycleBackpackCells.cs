/*
 * Decides whether an item may go into a given cell of the local player's backpack rows, combining
 * the row count and equipment cells from the compatibility layer with restock reservations.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper {
    internal static class RecycleBackpackCells {
        /// <summary>
        /// Fails with rows set to 0 when there is no local player.
        /// </summary>
        internal static bool TryGetRows(Inventory inventory, out int rows) {
            rows = 0;
            Player player = Player.m_localPlayer;
            return player != null &&
                PathOfValheimCompatibility.TryGetBackpackRows(player, inventory, out rows);
        }

        /// <summary>
        /// Rejects other inventories, cells outside the row count or grid, and protected equipment
        /// positions; otherwise restock reservations decide.
        /// </summary>
        internal static bool CanPlace(Inventory inventory, ItemDrop.ItemData item,
                int x, int y, int rows) {
            Player player = Player.m_localPlayer;
            if (inventory == null || player == null ||
                    ReferenceEquals(player.GetInventory(), inventory) == false ||
                    x < 0 || x >= inventory.GetWidth() ||
                    y < 0 || y >= rows || y >= inventory.GetHeight())
                return false;
            if (PathOfValheimCompatibility.IsProtectedEquipmentPosition(
                    player, new Vector2i(x, y)))
                return false;
            return PlayerSlotProtection.CanPlace(inventory, item, x, y);
        }
    }
}
