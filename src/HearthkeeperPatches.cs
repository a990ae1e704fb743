namespace Hearthkeeper
{
    /// <summary>
    /// State shared by the game patches.
    /// </summary>
    internal static class HearthkeeperPatches
    {
        /// <summary>
        /// True while a craft is taking its materials, so the transfers made meanwhile are
        /// labelled "Craft" in the transfer diagnostics.
        /// </summary>
        internal static bool CraftingRemoval;
    }
}
