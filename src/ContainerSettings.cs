using System;

namespace Hearthkeeper
{
    /// <summary>
    /// What one chest is used for. Each loaded chest gets its own instance, kept in memory by
    /// ContainerRegistry; nothing edits or saves it yet, so the defaults apply: the chest takes
    /// stored and ground items, supplies crafting and Restock, and keeps nothing in reserve.
    /// </summary>
    internal sealed class ContainerSettings
    {
        internal bool AcceptStorage = true;
        internal bool CraftingSupply = true;
        internal bool LivestockFeed = false;
        internal bool FuelChest = false;
        internal bool ManualLock = false;
        internal ReserveMode Reserve = ReserveMode.Off;
        internal int CustomReserve = 0;
        internal bool ColourOverride = false;
        internal string ColourKey = ColourPaletteOptions.DefaultKey;

        /// <summary>
        /// Whether ground items may be collected into this chest.
        /// </summary>
        internal bool CanCollectGround = true;

        /// <summary>
        /// Units of this item the chest keeps back from withdrawals: none, one item, one full
        /// stack, or CustomReserve. Never negative.
        /// </summary>
        internal int AmountFor(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0;
            switch (Reserve)
            {
                case ReserveMode.OneItem: return 1;
                case ReserveMode.OneStack: return Math.Max(1, item.m_shared.m_maxStackSize);
                case ReserveMode.Custom: return Math.Max(0, CustomReserve);
                default: return 0;
            }
        }
    }
}
