/*
 * Harmony patches keep consumable and ammo pickups by the local player from skipping matching
 * stacks in the dedicated Aux row. A prefix on Humanoid.Pickup raises a thread-static depth
 * counter, but only for the local player and only while the plugin and dedicated slots are
 * enabled. A finalizer lowers the counter again whether pickup returns or throws. While the depth
 * is positive, a prefix on Inventory.AddItem(ItemData) for the player's own inventory tops up the
 * first same-type Aux stack. It then either reports the item as fully added and skips native
 * AddItem, or shrinks the incoming stack so native logic places the rest. Finally the dedicated
 * inventory is repainted through Inventory's Changed(bool, bool), reached by reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// A pickup onto the native off-hand must not force drag-and-swap into a
    /// stack that belongs in the dedicated Aux lane.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedAuxPickupBridge
    {
        /// <summary>
        /// Native pickup reaches both TryAddItem and AddItem(item). Keep the
        /// exceptional refill contained to that pickup operation only.
        /// </summary>
        [ThreadStatic]
        private static int _pickupScopeDepth;

        /// <summary>
        /// Resolved once by reflection. If the method is not found this stays null, and
        /// NotifyDedicatedInventoryChanged then returns without repainting.
        /// </summary>
        private static readonly MethodInfo InventoryChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        // ── Open a very narrow pickup scope; close it in all outcomes ──

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup),
            new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforePickup(Humanoid __instance, out bool __state)
        {
            // __state carries into the finalizer whether this call raised the depth, so early
            // returns here never cause a matching decrement.
            __state = false;
            if (HearthkeeperPlugin.Enabled == null ||
                !HearthkeeperPlugin.Enabled.Value ||
                !HearthkeeperPlugin.DedicatedSlotsActive)
                return;

            var player = Player.m_localPlayer;
            if (player == null || !ReferenceEquals(__instance, player))
                return;

            // A counter rather than a flag, so a nested Pickup on the same thread keeps the scope
            // open until the outermost call finishes.
            _pickupScopeDepth++;
            __state = true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup),
            new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        [HarmonyFinalizer]
        private static Exception AfterPickup(bool __state, Exception __exception)
        {
            // Harmony finalizers run after both normal return and exceptions, so the scope closes
            // even when pickup throws; the > 0 check keeps the counter from going negative.
            if (__state && _pickupScopeDepth > 0)
                _pickupScopeDepth--;

            // Returning the captured exception rethrows it unchanged, so pickup failures still
            // reach the caller.
            return __exception;
        }

        // ── Refill existing Aux home stacks before the native off-hand path ──

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static bool RefillExistingAuxHomeStack(
            Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Outside a pickup scope, or for a null, typeless or empty stack, returning true lets
            // native AddItem run untouched.
            if (_pickupScopeDepth <= 0 || item == null || item.m_shared == null || item.m_stack <= 0)
                return true;

            var player = Player.m_localPlayer;
            if (player == null)
                return true;

            var playerInv = player.GetInventory();
            if (playerInv == null || !ReferenceEquals(__instance, playerInv))
                return true;

            if (!IsAuxRefillType(item))
                return true;

            DedicatedSlots.CreateInventory();
            var home = DedicatedSlots.Inventory;
            if (home == null)
                return true;

            // Only an existing Aux stack is topped up; an item with no matching Aux stack never
            // gets a new Aux cell here.
            var existing = FindExistingAuxHomeStack(home, item);
            if (existing == null)
                return true;

            // Example: max stack 50, Aux stack holds 45, incoming 10 gives room 5 and moved 5,
            // leaving 5 for native logic; with incoming 3, moved is 3 and the item is fully
            // consumed.
            int room = existing.m_shared.m_maxStackSize - existing.m_stack;
            if (room <= 0)
                return true;

            int incoming = item.m_stack;
            int moved = Math.Min(room, incoming);
            if (moved <= 0)
                return true;

            existing.m_stack += moved;
            // The cheated mark follows the moved units onto the Aux stack unless the profile
            // bypasses cheat checks.
            if (item.m_cheated && !PlayerProfile.s_bypassCheatChecks)
                existing.m_cheated = true;

            NotifyDedicatedInventoryChanged(item);

            if (moved >= incoming)
            {
                __result = true;
                return false; // fully consumed
            }

            // The caller's item is shrunk in place, so native AddItem only places the leftover
            // units and they are not counted twice.
            item.m_stack = incoming - moved; // remainder continues to native logic
            return true;
        }

        /// <summary>
        /// Only consumables and both ammo types take the refill path; every other type goes
        /// straight to native AddItem.
        /// </summary>
        private static bool IsAuxRefillType(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scans Aux columns 0 to AuxiliarySlotCount-1 and returns the first same-type stack even
        /// when it is full. In that case the caller falls back to native logic and does not try a
        /// later Aux stack.
        /// </summary>
        private static ItemDrop.ItemData FindExistingAuxHomeStack(
            Inventory inventory, ItemDrop.ItemData incoming)
        {
            for (int x = 0; x < DedicatedSlots.AuxiliarySlotCount; x++)
            {
                var item = inventory.GetItemAt(x, DedicatedSlots.AuxiliaryRow);
                if (item != null && item.IsSameType(incoming))
                    return item;
            }
            return null;
        }

        private static void NotifyDedicatedInventoryChanged(ItemDrop.ItemData incoming)
        {
            var inv = DedicatedSlots.Inventory;
            if (inv == null || InventoryChangedMethod == null)
                return;

            // The second Changed argument is true only for a cheated item while the achievements
            // system does not yet record cheating.
            bool cheatedItemAdded = incoming != null && incoming.m_cheated && !Achievements.IsCheatedAtAll();
            try
            {
                // Repaint only; do not run full removal/render/stat refreshes
                // from inside native Humanoid.Pickup.
                InventoryChangedMethod.Invoke(inv, new object[] { true, cheatedItemAdded });
            }
            catch (Exception ex)
            {
                // A failed repaint is only logged; the stack transfer above has already happened
                // and pickup continues.
                HearthkeeperPlugin.Log?.LogError(
                    "Could not refresh Hearthkeeper after Aux pickup refill: " + ex);
            }
        }
    }
}
