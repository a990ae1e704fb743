/*
 * Reads a container's FuelChest flag from ContainerRegistry and forces the companion settings that
 * a fuel chest needs.
 */
using UnityEngine;

namespace Hearthkeeper
{
    internal static class FuelChestLogic
    {
        internal static bool IsFuelChest(Container container)
        {
            return container != null && ContainerRegistry.GetSettings(container).FuelChest;
        }

        internal static void EnforceFuelChestRules(ContainerSettings settings)
        {
            if (settings == null || !settings.FuelChest)
                return;

            // Any stored values for these three flags are overwritten whenever FuelChest is set.
            settings.CraftingSupply = false;
            settings.LivestockFeed = false;
            settings.CanCollectGround = true;
        }
    }
}
