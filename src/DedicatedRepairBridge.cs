/*
 * Native durability repair in the inventory GUI finds its candidates through
 * Inventory.GetWornItems. These patches append dedicated-inventory items to that list only while
 * RepairOneItem or HaveRepairableItems is running on the current thread. Prefixes raise a
 * thread-static depth and finalizers lower it on any outcome, so every other caller of
 * GetWornItems sees the native list. The postfix collects worn items from the dedicated inventory
 * and keeps those in usable cells that are not already listed. After OnRepairPressed, the
 * dedicated inventory is repainted through its Changed method, reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Makes native durability repair candidate discovery see Hearthkeeper's
    /// dedicated backing storage without making that storage behave like a
    /// normal vanilla equipment slot.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedRepairBridge
    {
        // Only the native repair-query paths may observe synthetic worn stacks.
        // Scope it on this thread so display/equip/forge callers keep the
        // filtered view and no shared marker can leak across operations.
        [ThreadStatic]
        private static int _repairQueryDepth;
        /// <summary>
        /// Set while the postfix calls GetWornItems on the dedicated inventory, so that nested call
        /// re-enters this patch and returns at once instead of appending again.
        /// </summary>
        [ThreadStatic]
        private static bool _addingDedicatedItems;

        private static readonly MethodInfo InventoryChangedMethod = AccessTools.Method(
            typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
        [HarmonyPrefix]
        private static void BeforeRepairOneItem()
        {
            // A depth count, so repair queries that nest on one thread stay in scope until the
            // outermost one exits.
            _repairQueryDepth++;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
        [HarmonyFinalizer]
        private static System.Exception AfterRepairOneItem(System.Exception __exception)
        {
            // Runs on return or exception; the guard keeps a stray decrement from making the depth
            // negative.
            if (_repairQueryDepth > 0)
                _repairQueryDepth--;
            return __exception;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRepairPressed))]
        [HarmonyPostfix]
        private static void AfterRepairPressed()
        {
            // Repairing changes durability on a dedicated item directly, so the dedicated
            // inventory is repainted after every press.
            NotifyDedicatedInventoryChanged();
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HaveRepairableItems))]
        [HarmonyPrefix]
        private static void BeforeHaveRepairableItems()
        {
            _repairQueryDepth++;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HaveRepairableItems))]
        [HarmonyFinalizer]
        private static System.Exception AfterHaveRepairableItems(System.Exception __exception)
        {
            if (_repairQueryDepth > 0)
                _repairQueryDepth--;
            return __exception;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetWornItems))]
        [HarmonyPostfix]
        private static void IncludeDedicatedRepairCandidates(Inventory __instance, List<ItemDrop.ItemData> worn)
        {
            // The extra candidates appear only inside a repair query and outside the nested
            // collection call; a null list is left alone.
            if (!HearthkeeperPlugin.DedicatedSlotsActive || _repairQueryDepth <= 0 ||
                _addingDedicatedItems || worn == null)
                return;

            var player = Player.m_localPlayer;
            if (player == null)
                return;
            var playerInventory = player.GetInventory();
            if (!ReferenceEquals(__instance, playerInventory))
                return;
            var dedicated = DedicatedSlots.Inventory;
            // If the dedicated storage were the player inventory itself, its items would already
            // be in worn.
            if (dedicated == null || ReferenceEquals(dedicated, playerInventory))
                return;

            var extra = new List<ItemDrop.ItemData>();
            try
            {
                _addingDedicatedItems = true;
                dedicated.GetWornItems(extra);
            }
            finally
            {
                // Cleared in finally so an exception from GetWornItems cannot leave later calls
                // permanently skipped.
                _addingDedicatedItems = false;
            }

            for (int i = 0; i < extra.Count; i++)
            {
                var item = extra[i];
                if (item == null)
                    continue;
                var pos = item.m_gridPos;
                // Only items in usable dedicated cells are offered, and the Contains check stops
                // the same ItemData being added twice.
                if (DedicatedSlots.IsUsableCell(pos.x, pos.y) && !worn.Contains(item))
                    worn.Add(item);
            }
        }

        private static void NotifyDedicatedInventoryChanged()
        {
            var inventory = DedicatedSlots.Inventory;
            if (inventory == null || InventoryChangedMethod == null)
                return;

            try
            {
                // The native dialog's repair handler changes a synthetic
                // candidate through normal item methods. Repaint the derived
                // display/weight state using the same narrow operation.
                InventoryChangedMethod.Invoke(inventory, new object[] { false, false });
            }
            catch (System.Exception ex)
            {
                HearthkeeperPlugin.Log?.LogError(
                    "Could not refresh Hearthkeeper after dedicated-item repair: " + ex);
            }
        }
    }
}
