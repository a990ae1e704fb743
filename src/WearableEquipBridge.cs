/*
 * Lets the local player equip items that sit in the separate dedicated inventory rather than the
 * player's own inventory. Three thread-static fields name an allowed player inventory and one or
 * two allowed items. While they are set, a postfix on Inventory.ContainsItem answers true for
 * those items on that inventory. TryEquip, a prefix on Humanoid.EquipItem and a prefix on
 * Humanoid.ShowHandItems set the allowance, and matching finally blocks or finalizers restore or
 * clear it once the call ends. Restore methods re-equip wearables and flagged hand, auxiliary and
 * ammo items, and a RemoveItem prefix unequips a dedicated item before it leaves that inventory.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    [HarmonyPatch]
    internal static class WearableEquipBridge
    {
        /// <summary>
        /// The allowance is kept per thread, and null means none is active. The postfix acts only
        /// when both the inventory and the first item are non-null.
        /// </summary>
        [ThreadStatic]
        private static Inventory _allowedPlayerInventory;
        [ThreadStatic]
        private static ItemDrop.ItemData _allowedItem;
        [ThreadStatic]
        private static ItemDrop.ItemData _allowedSecondItem;

        /// <summary>
        /// AccessTools returns null when a member is not found, so the reads in BeforeShowHandItems
        /// use ?. and a missing field yields no hidden item.
        /// </summary>
        private static readonly FieldInfo HiddenLeftItemField = AccessTools.Field(
            typeof(Humanoid), "m_hiddenLeftItem");
        private static readonly FieldInfo HiddenRightItemField = AccessTools.Field(
            typeof(Humanoid), "m_hiddenRightItem");
        /// <summary>
        /// A missing method is checked before each invoke, where it logs a warning and returns
        /// false.
        /// </summary>
        private static readonly MethodInfo ToggleEquippedMethod = AccessTools.Method(
            typeof(Player), "ToggleEquipped", new Type[] { typeof(ItemDrop.ItemData) });

        /// <summary>
        /// Returns true for a dedicated item on a wearable or hand cell, or for one in the
        /// auxiliary row within its bounds that would fit hand cell (6,0) or (7,0). For example, a
        /// sword at (2, AuxiliaryRow) that fits (6,0) passes, but the same sword at x =
        /// AuxiliarySlotCount fails the bounds check.
        /// </summary>
        internal static bool CanEquipFromDedicatedSlot(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return false;
            }

            Vector2i position = item.m_gridPos;
            if (DedicatedSlotRules.IsWearableCell(position.x, position.y)
                || DedicatedSlotRules.IsHandCell(position.x, position.y))
            {
                return true;
            }
            if (position.y != DedicatedSlots.AuxiliaryRow || position.x < 0 || position.x >= DedicatedSlots.AuxiliarySlotCount)
            {
                return false;
            }

            return DedicatedSlotRules.Fits(6, 0, item) || DedicatedSlotRules.Fits(7, 0, item);
        }

        internal static bool TryToggleWithNativePresentation(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return false;
            }

            if (!CanEquipFromDedicatedSlot(item))
            {
                return false;
            }
            if (ToggleEquippedMethod == null)
            {
                HearthkeeperPlugin.Log?.LogWarning("Valheim Player.ToggleEquipped could not be found.");
                return false;
            }

            try
            {
                object result = ToggleEquippedMethod.Invoke(player, new object[] { item });
                // Only a boxed true counts as success, so a null or non-bool result returns false.
                return result is bool && (bool)result;
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps the game's exception, so the inner message is logged when there
                // is one.
                Exception cause = exception.InnerException ?? exception;
                HearthkeeperPlugin.Log?.LogWarning(
                    "Native dedicated equipment toggle failed: " + cause.Message);
                return false;
            }
            catch (Exception exception)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Native dedicated equipment toggle failed: " + exception.Message);
                return false;
            }
        }

        // Briefly allow Humanoid's own membership check for the item being activated.
        internal static bool TryEquip(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return false;
            }

            if (!CanEquipFromDedicatedSlot(item))
            {
                return false;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return false;
            }

            // The allowance must be in place before EquipItem runs its membership check. The
            // finally block clears all three fields, even when EquipItem throws, so the allowance
            // never outlives this call.
            _allowedPlayerInventory = playerInventory;
            _allowedItem = item;
            try
            {
                return player.EquipItem(item, true);
            }
            finally
            {
                _allowedPlayerInventory = null;
                _allowedItem = null;
                _allowedSecondItem = null;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
                      new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforeDedicatedEquipMembership(
            Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
            out MembershipAllowanceState __state)
        {
            // The current allowance is saved first so the finalizer can put it back. A nested
            // EquipItem call therefore neither loses nor leaks an allowance set by TryEquip or
            // ShowHandItems.
            __state = new MembershipAllowanceState
            {
                PlayerInventory = _allowedPlayerInventory,
                Item = _allowedItem,
                SecondItem = _allowedSecondItem,
            };

            // Calls without equip effects leave any existing allowance untouched.
            if (!triggerEquipEffects)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || item == null)
            {
                return;
            }

            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return;
            }

            if (!CanEquipFromDedicatedSlot(item))
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            _allowedPlayerInventory = playerInventory;
            _allowedItem = item;
            // Clearing the second item limits the allowance to the item being equipped.
            _allowedSecondItem = null;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
                      new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyFinalizer]
        private static Exception AfterDedicatedEquipMembership(
            MembershipAllowanceState __state, Exception __exception)
        {
            // The saved values are restored rather than cleared, so an outer TryEquip keeps its
            // allowance until its own finally block runs. The original exception is passed through
            // unchanged.
            _allowedPlayerInventory = __state.PlayerInventory;
            _allowedItem = __state.Item;
            _allowedSecondItem = __state.SecondItem;
            return __exception;
        }

        internal static void RestoreWearables(Player player)
        {
            if (player == null)
            {
                return;
            }

            Inventory dedicatedInventory = DedicatedSlots.Inventory;
            // Only cells in row 0 that IsWearableCell accepts are acted on. Each item not already
            // equipped is equipped through TryEquip, and any failure is logged.
            for (int x = 0; x < 6; x++)
            {
                ItemDrop.ItemData item = dedicatedInventory.GetItemAt(x, 0);
                if (item != null && DedicatedSlotRules.IsWearableCell(x, 0)
                    && !player.IsItemEquiped(item) && !TryEquip(player, item))
                {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Could not restore equipped item in " + DedicatedSlotRules.DisplayName(x, 0)
                        + ": " + item.m_shared.m_name);
                }
            }
        }

        internal static void RestoreHands(Player player)
        {
            if (player == null)
            {
                return;
            }

            Inventory dedicatedInventory = DedicatedSlots.Inventory;
            // Hand cells 6 and 7 are re-equipped only when the item still carries its equipped
            // flag. IsItemEquiped is checked after a failed TryEquip, so an item that ends up
            // equipped anyway is not logged.
            for (int x = 6; x < 8; x++)
            {
                ItemDrop.ItemData item = dedicatedInventory.GetItemAt(x, 0);
                if (item != null && DedicatedSlotRules.IsHandCell(x, 0) && item.m_equipped
                    && !TryEquip(player, item) && !player.IsItemEquiped(item))
                {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Could not restore active hand item in " + DedicatedSlotRules.DisplayName(x, 0)
                        + ": " + item.m_shared.m_name);
                }
            }

            // Row 1 holds the auxiliary slots. An ammo item that qualifies is toggled first, and
            // then the same item still goes through the general equip check below.
            for (int x = 0; x < DedicatedSlots.AuxiliarySlotCount; x++)
            {
                ItemDrop.ItemData item = dedicatedInventory.GetItemAt(x, 1);
                // Flagged ammo is selected again, as the game does with flagged ammo in the bag.
                if (item != null && item.m_equipped && !player.IsItemEquiped(item)
                    && DedicatedAmmoBridge.IsSelectableDedicatedAmmo(item))
                {
                    DedicatedAmmoBridge.TryToggleSelectedAmmo(player, item);
                }

                if (item != null && item.m_equipped && CanEquipFromDedicatedSlot(item)
                    && !TryEquip(player, item) && !player.IsItemEquiped(item))
                {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Could not restore active hand item in " + DedicatedSlotRules.DisplayName(x, 1)
                        + ": " + item.m_shared.m_name);
                }
            }
        }

        /// <summary>
        /// Unlike CanEquipFromDedicatedSlot, wearable cells do not count here and there is no
        /// auxiliary-row bounds check. Any dedicated item on a hand cell, or one that fits a hand
        /// cell, qualifies.
        /// </summary>
        private static bool IsDedicatedHandItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return false;
            }

            Vector2i position = item.m_gridPos;
            if (DedicatedSlotRules.IsHandCell(position.x, position.y))
            {
                return true;
            }

            return DedicatedSlotRules.Fits(6, 0, item) || DedicatedSlotRules.Fits(7, 0, item);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
        [HarmonyPrefix]
        private static void BeforeShowHandItems(Humanoid __instance, out bool __state)
        {
            // __state becomes true only when this prefix sets the allowance, so the finalizer
            // clears the fields only in that case.
            __state = false;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData hiddenLeft =
                HiddenLeftItemField?.GetValue(__instance) as ItemDrop.ItemData;
            ItemDrop.ItemData hiddenRight =
                HiddenRightItemField?.GetValue(__instance) as ItemDrop.ItemData;
            // Hidden items that are not dedicated hand items are dropped, so a regular bag item
            // gets no allowance.
            if (!IsDedicatedHandItem(hiddenLeft))
            {
                hiddenLeft = null;
            }
            if (!IsDedicatedHandItem(hiddenRight))
            {
                hiddenRight = null;
            }
            if (hiddenLeft == null && hiddenRight == null)
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            _allowedPlayerInventory = playerInventory;
            // With only a right item, that item becomes the first allowed item. With both, left is
            // the first and right is the second, so both pass the membership check.
            _allowedItem = hiddenLeft ?? hiddenRight;
            _allowedSecondItem = hiddenLeft != null && hiddenRight != null ? hiddenRight : null;
            __state = true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
        [HarmonyFinalizer]
        private static Exception AfterShowHandItems(bool __state, Exception __exception)
        {
            if (__state)
            {
                // Clearing instead of restoring is what the prefix pairs with. When the prefix set
                // nothing, the fields are left as they were.
                _allowedPlayerInventory = null;
                _allowedItem = null;
                _allowedSecondItem = null;
            }
            return __exception;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem),
                      new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        private static void AllowDedicatedWearableMembership(
            Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The postfix only turns false into true and never makes a real member look absent.
            if (__result)
            {
                return;
            }
            if (_allowedPlayerInventory == null || _allowedItem == null)
            {
                return;
            }
            // This reference check also makes the nested ContainsItem calls below on the dedicated
            // inventory return early, because their instance is not the allowed player inventory.
            if (!ReferenceEquals(__instance, _allowedPlayerInventory))
            {
                return;
            }
            if (!ReferenceEquals(item, _allowedItem) && !ReferenceEquals(item, _allowedSecondItem))
            {
                return;
            }

            // The item is checked again at the time of the call, so an item moved out of the
            // dedicated inventory or off an equippable cell loses the allowance.
            if (!DedicatedSlots.Inventory.ContainsItem(item))
            {
                return;
            }

            if (!CanEquipFromDedicatedSlot(item))
            {
                return;
            }
            __result = true;
        }

        // The game uses RemoveItem for recipe consumption, stack splitting, recycling, and
        // other inventory operations. Make sure a dedicated item is removed from Humanoid's
        // equipped/model state first.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
                      new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static void UnequipBeforeDedicatedRemoval(
            Inventory __instance, ItemDrop.ItemData item)
        {
            // Only removals from the dedicated inventory are handled, and only for the local
            // player, who is the one equipping from it.
            if (item == null || !DedicatedSlots.IsDedicatedInventory(__instance))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (player.IsItemEquiped(item))
            {
                // Unequipping before the removal runs takes the item out of the equipped state
                // while it is still in the dedicated inventory.
                player.UnequipItem(item, true);
            }
        }

        /// <summary>
        /// A snapshot of the three allowance fields, taken in the EquipItem prefix and written back
        /// by its finalizer.
        /// </summary>
        private struct MembershipAllowanceState
        {
            internal Inventory PlayerInventory;
            internal ItemDrop.ItemData Item;
            internal ItemDrop.ItemData SecondItem;
        }
    }
}
