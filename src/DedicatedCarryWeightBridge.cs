/*
 * A Harmony postfix on Inventory.GetTotalWeight adds the weight of every non-null item in the
 * dedicated inventory to the total, but only when the queried inventory is the local player's own,
 * so containers and other inventories keep their native weight.
 */
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Counts the character's dedicated row as carried weight.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedCarryWeightBridge
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
        [HarmonyPostfix]
        private static void IncludeDedicatedWeight(Inventory __instance, ref float __result)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return;

            var playerInv = player.GetInventory();
            // Compared by reference, so only the exact inventory object owned by the local player
            // gets the extra weight.
            if (!ReferenceEquals(__instance, playerInv))
                return;

            float dedicated = 0f;
            foreach (var item in DedicatedSlots.Inventory.GetAllItems())
            {
                if (item == null)
                    continue;
                dedicated += item.GetWeight();
            }

            __result += dedicated;
        }
    }
}
