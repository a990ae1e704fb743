using System;
using System.Collections.Generic;

namespace Hearthkeeper
{
    /// <summary>
    /// Moves and counts items between inventories under Hearthkeeper's rules: chest reserves,
    /// Lock and Restock marks, and the player's backpack cells.
    /// </summary>
    internal static class InventoryTransfers
    {
        /// <summary>
        /// Adds copies of amount units of item to destination, topping up matching stacks first and
        /// then filling empty cells row by row. The given item is not changed: the caller takes the
        /// units from wherever they came. Returns the units added.
        /// ownedChestOnly: destination must be a registered chest this client owns and may change
        /// now; otherwise nothing is added.
        /// stripMarks: the copies lose any Lock/Restock mark identity, since marks belong to player
        /// inventories only.
        /// backpackOnly: destination is the local player's bag, and only the cells
        /// RecycleBackpackCells allows are used (backpack rows, no protected equipment cell, a
        /// Restock home only for its own item), in the order RecyclingServices plans its refunds.
        /// </summary>
        internal static int AddCopy(Inventory destination, ItemDrop.ItemData item, int amount,
            bool ownedChestOnly, bool stripMarks, bool backpackOnly)
        {
            if (destination == null || item == null || item.m_shared == null || amount <= 0) return 0;
            if (ownedChestOnly)
            {
                Container chest = ContainerRegistry.OwnerOf(destination);
                if (chest == null || ContainerRegistry.UsabilityReason(chest, true) != ContainerRegistry.Usable) return 0;
            }

            int rows = destination.GetHeight();
            if (backpackOnly && !RecycleBackpackCells.TryGetRows(destination, out rows)) return 0;
            rows = Math.Min(rows, destination.GetHeight());

            ItemDrop.ItemData template = item.Clone();
            template.m_equipped = false;
            if (stripMarks) PlayerSlotProtection.RemoveMarkIdentity(template);

            // In a player inventory the mark ids are hidden for the add, so a marked stack still
            // takes matching units; the transfer puts them back afterwards.
            PlayerSlotProtection.Transfer transfer = PlayerSlotProtection.IsPlayerInventory(destination)
                ? PlayerSlotProtection.BeginTransfer(null, destination, template, -1, -1, true)
                : null;
            int remaining = amount;
            try
            {
                foreach (ItemDrop.ItemData existing in new List<ItemDrop.ItemData>(destination.GetAllItems()))
                {
                    if (remaining <= 0) break;
                    if (existing == null || existing.m_shared == null || !existing.IsSameType(template)) continue;
                    int x = existing.m_gridPos.x, y = existing.m_gridPos.y;
                    if (y >= rows || !CanUseCell(destination, template, x, y, rows, backpackOnly)) continue;
                    int take = Math.Min(remaining, Math.Max(1, existing.m_shared.m_maxStackSize) - existing.m_stack);
                    if (take > 0 && destination.AddItem(template, take, x, y, false)) remaining -= take;
                }

                int maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
                for (int y = 0; y < rows && remaining > 0; y++)
                {
                    for (int x = 0; x < destination.GetWidth() && remaining > 0; x++)
                    {
                        if (destination.GetItemAt(x, y) != null || !CanUseCell(destination, template, x, y, rows, backpackOnly)) continue;
                        int take = Math.Min(remaining, maxStack);
                        if (destination.AddItem(template, take, x, y, false)) remaining -= take;
                    }
                }
            }
            finally
            {
                if (transfer != null) PlayerSlotProtection.EndTransfer(transfer);
            }
            return amount - remaining;
        }

        /// <summary>
        /// True when the inventory already holds an item of the same kind (same item name).
        /// </summary>
        internal static bool HasType(Inventory inventory, ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && CountType(inventory, item.m_shared.m_name) > 0;
        }

        /// <summary>
        /// Moves up to amount units of item from one inventory to another under AddCopy's rules
        /// (ownedChestOnly, stripMarks, backpackOnly), then takes the units that landed out of the
        /// source. Returns the units moved; what does not fit stays in the source.
        /// includeSafeLock: also move an item the source protects (Locked, equipped, hotbar).
        /// restock: a Restock refill, so a chest source gives no more than its unreserved supply.
        /// </summary>
        internal static int Move(Inventory from, Inventory to, ItemDrop.ItemData item, int amount,
            bool includeSafeLock, bool ownedChestOnly, bool stripMarks, bool backpackOnly, bool restock)
        {
            if (!CanTake(from, to, item, amount, includeSafeLock)) return 0;
            amount = Math.Min(amount, item.m_stack);
            if (restock) amount = Math.Min(amount, SourceAllowance(from, item));
            if (amount <= 0) return 0;

            Squirrel.TransferAudit audit = Squirrel.BeginTransferAudit(from, to, item, amount, -1, -1);
            // The transfer lets a mark follow its item into another player inventory.
            PlayerSlotProtection.Transfer transfer = PlayerSlotProtection.BeginTransfer(from, to, item, -1, -1, false);
            int moved = 0;
            try
            {
                moved = AddCopy(to, item, amount, ownedChestOnly, stripMarks, backpackOnly);
                if (moved > 0)
                {
                    bool removed = moved >= item.m_stack ? from.RemoveItem(item) : from.RemoveItem(item, moved);
                    if (!removed)
                        HearthkeeperPlugin.Log?.LogError("Hearthkeeper moved " + moved + " " + item.m_shared.m_name + " but could not take them from the source inventory.");
                }
            }
            finally
            {
                PlayerSlotProtection.EndTransfer(transfer);
            }
            Squirrel.EndTransferAudit(audit, moved);
            return moved;
        }

        /// <summary>
        /// Moves up to amount units of item into cell (x, y) of another inventory: onto an empty
        /// cell or a stack of the same item (mark ids aside), never past its stack size. Returns
        /// the units moved.
        /// includeSafeLock: also move an item the source protects (Locked, equipped, hotbar).
        /// restock: a Restock refill, so a chest source gives no more than its unreserved supply.
        /// </summary>
        internal static int MoveToCell(Inventory from, Inventory to, ItemDrop.ItemData item, int amount,
            int x, int y, bool includeSafeLock, bool restock = false)
        {
            if (!CanTake(from, to, item, amount, includeSafeLock)) return 0;
            if (x < 0 || y < 0 || x >= to.GetWidth() || y >= to.GetHeight()) return 0;
            amount = Math.Min(amount, item.m_stack);
            ItemDrop.ItemData occupant = to.GetItemAt(x, y);
            if (occupant != null)
            {
                if (!PlayerSlotProtection.SameStackWithoutMarkIdentity(occupant, item)) return 0;
                amount = Math.Min(amount, Math.Max(1, occupant.m_shared.m_maxStackSize) - occupant.m_stack);
            }
            if (restock) amount = Math.Min(amount, SourceAllowance(from, item));
            if (amount <= 0) return 0;

            Squirrel.TransferAudit audit = Squirrel.BeginTransferAudit(from, to, item, amount, x, y);
            int before = item.m_stack;
            // The game's move keeps the mark rules (PlayerInventoryPatches) and places through
            // the guarded AddItem.
            to.MoveItemToThis(from, item, amount, x, y);
            int moved = from.ContainsItem(item) ? before - item.m_stack : before;
            Squirrel.EndTransferAudit(audit, moved);
            return moved;
        }

        /// <summary>
        /// Units of the named item in the chest that may be taken: the matching units less the
        /// chest's reserve for that item. quality -1 matches any quality; matchWorldLevel counts
        /// only items of the current world level.
        /// </summary>
        internal static int AvailableInContainer(Container container, string sharedName, int quality, bool matchWorldLevel = false)
        {
            Inventory inventory = ContainerRegistry.SafeInventory(container);
            if (inventory == null || string.IsNullOrEmpty(sharedName)) return 0;
            int matching = 0;
            ItemDrop.ItemData exemplar = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!Matches(item, sharedName, quality, matchWorldLevel)) continue;
                matching += Math.Max(0, item.m_stack);
                if (exemplar == null) exemplar = item;
            }
            if (exemplar == null) return 0;
            return Math.Max(0, matching - ContainerRegistry.GetSettings(container).AmountFor(exemplar));
        }

        /// <summary>
        /// Units of the named item in the inventory; by default of any quality and world level.
        /// </summary>
        internal static int CountType(Inventory inventory, string sharedName, int quality = -1, bool matchWorldLevel = false)
        {
            if (inventory == null || string.IsNullOrEmpty(sharedName)) return 0;
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (Matches(item, sharedName, quality, matchWorldLevel)) total += Math.Max(0, item.m_stack);
            return total;
        }

        private static bool Matches(ItemDrop.ItemData item, string sharedName, int quality, bool matchWorldLevel)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == sharedName &&
                (quality < 0 || item.m_quality == quality) &&
                (!matchWorldLevel || item.m_worldLevel == Game.m_worldLevel);
        }

        private static bool CanTake(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, bool includeSafeLock)
        {
            if (from == null || to == null || ReferenceEquals(from, to) || item == null || item.m_shared == null ||
                amount <= 0 || item.m_stack <= 0 || !from.ContainsItem(item)) return false;
            return includeSafeLock || !PlayerSlotProtection.ProtectFromStorage(from, item);
        }

        private static bool CanUseCell(Inventory inventory, ItemDrop.ItemData item, int x, int y, int rows, bool backpackOnly)
        {
            return backpackOnly
                ? RecycleBackpackCells.CanPlace(inventory, item, x, y, rows)
                : PlayerSlotProtection.CanPlace(inventory, item, x, y);
        }

        /// <summary>
        /// A registered chest gives only its unreserved units; any other source is not limited.
        /// </summary>
        private static int SourceAllowance(Inventory from, ItemDrop.ItemData item)
        {
            Container chest = ContainerRegistry.OwnerOf(from);
            return chest == null ? int.MaxValue : AvailableInContainer(chest, item.m_shared.m_name, item.m_quality);
        }
    }
}
