/*
 * Uses Harmony patches to enforce PlayerSlotProtection reservations on inventory changes. AddItem
 * prefixes refuse placements into reserved cells, and a FindEmptySlot postfix moves a reserved
 * answer to the first unreserved empty cell. MoveItemToThis and InventoryGrid.DropItem open a
 * transfer in a prefix and pass it through Harmony's __state to a finalizer, which ends it even
 * when the original method throws. A load counter, raised by the Inventory.Load prefixes and
 * lowered by their finalizers, switches these checks off while saved inventories are read. It is
 * also exposed as IsLoading. A SetInventorySize postfix makes the player panel taller and moves
 * its grid down.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

[HarmonyPatch]
internal static class PlayerInventoryPatches
{
    /// <summary>
    /// A counter rather than a flag, so overlapping loads keep the checks off until the last one
    /// finishes.
    /// </summary>
    private static int _loading;
    /// <summary>
    /// Remembers which grid rect was measured, so its original position is captured once and the
    /// 50-unit shift is applied from that position, not stacked on earlier shifts.
    /// </summary>
    private static RectTransform _playerGridRect;
    private static Vector2 _playerGridBasePosition;
    internal static bool IsLoading => _loading > 0;

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData))]
    [HarmonyPostfix]
    private static void ItemRemoved()
    {
        // Removing an item may free a protected slot, so reservations are synchronized again; this
        // is skipped while a load is rebuilding the grid.
        if (_loading == 0)
        {
            PlayerSlotProtection.Synchronize();
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
    [HarmonyPrefix]
    private static void LoadStart()
    {
        _loading++;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
    [HarmonyFinalizer]
    private static Exception LoadEnd(Exception __exception)
    {
        // Finalizers run even when Load throws, so the counter cannot stay raised. The floor at
        // zero absorbs an unmatched decrement, and returning __exception rethrows the original
        // error unchanged.
        _loading = Math.Max(0, _loading - 1);
        return __exception;
    }

    [HarmonyPatch(
        typeof(Inventory), nameof(Inventory.Load),
        typeof(ZPackage), typeof(bool))]
    [HarmonyPrefix]
    private static void LoadAlternateStart()
    {
        // The overload that takes a bool is counted separately, so loads through either signature
        // suspend the checks.
        _loading++;
    }

    [HarmonyPatch(
        typeof(Inventory), nameof(Inventory.Load),
        typeof(ZPackage), typeof(bool))]
    [HarmonyFinalizer]
    private static Exception LoadAlternateEnd(Exception __exception)
    {
        _loading = Math.Max(0, _loading - 1);
        return __exception;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
        typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    [HarmonyAfter("randyknapp.mods.equipmentandquickslots")]
    [HarmonyPriority(Priority.Last)]
    private static bool PlaceAmount(
        Inventory __instance, ItemDrop.ItemData item, int x, int y,
        bool skipValidPositionCheck, ref bool __result)
    {
        // Returning true lets the original AddItem run. Otherwise the original is skipped and the
        // caller sees false, so the item stays where it was.
        if (_loading > 0 || PlayerSlotProtection.CanPlace(__instance, item, x, y))
        {
            return true;
        }

        __result = false;
        return false;
    }

    [HarmonyPatch(
        typeof(Inventory), nameof(Inventory.AddItem),
        typeof(ItemDrop.ItemData), typeof(Vector2i))]
    [HarmonyPrefix]
    [HarmonyAfter("randyknapp.mods.equipmentandquickslots")]
    [HarmonyPriority(Priority.Last)]
    private static bool PlaceAt(
        Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        if (_loading > 0 || PlayerSlotProtection.CanPlace(__instance, item, pos.x, pos.y))
        {
            return true;
        }

        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    [HarmonyPostfix]
    [HarmonyAfter("randyknapp.mods.equipmentandquickslots")]
    [HarmonyPriority(Priority.Last)]
    private static void FindUnreservedEmpty(Inventory __instance, bool topFirst,
        ref Vector2i __result)
    {
        // A negative x means the game found no empty slot. A non-reserved answer is also kept as
        // it is.
        if (_loading > 0 || __result.x < 0 ||
            !PlayerSlotProtection.IsReserved(__instance, __result.x, __result.y))
        {
            return;
        }

        // Rows are scanned in the order the caller asked for, left to right within each row; with
        // height 4 and topFirst false, the rows go 3, 2, 1, 0.
        for (int step = 0; step < __instance.GetHeight(); step++)
        {
            int y = topFirst ? step : __instance.GetHeight() - 1 - step;
            for (int x = 0; x < __instance.GetWidth(); x++)
            {
                if (__instance.GetItemAt(x, y) == null &&
                    !PlayerSlotProtection.IsReserved(__instance, x, y))
                {
                    __result = new Vector2i(x, y);
                    return;
                }
            }
        }
        // Vanilla callers check the returned x. Keep that sentinel
        // explicit when Hearthkeeper removes its only usable slot.
        __result = new Vector2i(-1, -1);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory),
        typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void MoveStart(
        Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
        int x, int y, out PlayerSlotProtection.Transfer __state)
    {
        // Priority.First runs this before other prefixes, so the transfer opens before any of them
        // change the inventories.
        __state = PlayerSlotProtection.BeginTransfer(
            fromInventory, __instance, item, x, y, true);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory),
        typeof(ItemDrop.ItemData))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void MoveWholeStart(
        Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
        out PlayerSlotProtection.Transfer __state)
    {
        // -1, -1 passes no target cell for the whole-item overload.
        __state = PlayerSlotProtection.BeginTransfer(
            fromInventory, __instance, item, -1, -1, true);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory),
        typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
    [HarmonyFinalizer]
    private static Exception MoveAmountEnd(
        PlayerSlotProtection.Transfer __state, Exception __exception)
    {
        // BeginTransfer may return null; only a transfer that was opened is ended.
        if (__state != null)
        {
            PlayerSlotProtection.EndTransfer(__state);
        }
        return __exception;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory),
        typeof(ItemDrop.ItemData))]
    [HarmonyFinalizer]
    private static Exception MoveEnd(
        PlayerSlotProtection.Transfer __state, Exception __exception)
    {
        if (__state != null)
        {
            PlayerSlotProtection.EndTransfer(__state);
        }
        return __exception;
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    [HarmonyPrefix]
    private static bool DropStart(
        InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
        int amount, Vector2i pos, ref bool __result,
        out PlayerSlotProtection.Transfer __state)
    {
        Inventory dropTarget = __instance.GetInventory();
        // Cleared before any early return, so the finalizer finds nothing to end when the drop is
        // rejected before a transfer opens.
        __state = null;
        // A whole stack dragged out of a dedicated equipment slot swaps with
        // the target occupant. Reject the drop when that occupant does not
        // fit the slot it would be swapped into.
        if (item != null && fromInventory == DedicatedSlots.Inventory &&
            amount == item.m_stack)
        {
            Vector2i from = item.m_gridPos;
            if (DedicatedSlots.IsEquipmentCell(from.x, from.y))
            {
                ItemDrop.ItemData occupant = dropTarget?.GetItemAt(pos.x, pos.y);
                // The drop counts as a swap when the occupant is a different item, a different
                // quality of an item that has qualities, or an unstackable item. For example, a
                // stack of 20 onto the same stackable item with max quality 1 merges instead.
                bool swap = occupant != null && occupant != item &&
                    (occupant.m_shared.m_name != item.m_shared.m_name ||
                     item.m_shared.m_maxQuality > 1 &&
                     occupant.m_quality != item.m_quality ||
                     occupant.m_shared.m_maxStackSize == 1);
                // The occupant would land in the equipment slot, so it must satisfy that slot's
                // rule.
                if (swap && !DedicatedSlotRules.Fits(from.x, from.y, occupant))
                {
                    __result = false;
                    Player.m_localPlayer?.Message(
                        MessageHud.MessageType.Center,
                        "That item cannot be swapped into the " +
                            DedicatedSlotRules.DisplayName(from.x, from.y) +
                            " slot.");
                    return false;
                }
            }
        }

        __state = PlayerSlotProtection.BeginTransfer(
            fromInventory, dropTarget, item, pos.x, pos.y, false);
        if (item != null && amount == item.m_stack &&
            PlayerSlotProtection.IsPlayerInventory(fromInventory) &&
            PlayerSlotProtection.IsPlayerInventory(dropTarget))
        {
            // A direct user move supersedes its old restore location; a swap
            // may return the displaced stack to that already-released spot.
            PlayerSlotProtection.ReleaseHome(item);
            PlayerSlotProtection.ReleaseHome(dropTarget.GetItemAt(pos.x, pos.y));
        }
        // Checked after the transfer opens. A refusal here still reaches DropEnd, which closes the
        // transfer.
        if (PlayerSlotProtection.CanPlace(dropTarget, item, pos.x, pos.y))
        {
            return true;
        }

        __result = false;
        Player.m_localPlayer?.Message(
            MessageHud.MessageType.Center, "This slot is reserved for Restock.");
        return false;
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    [HarmonyFinalizer]
    private static Exception DropEnd(
        PlayerSlotProtection.Transfer __state, Exception __exception)
    {
        if (__state != null)
        {
            PlayerSlotProtection.EndTransfer(__state);
        }
        return __exception;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetInventorySize))]
    [HarmonyPostfix]
    private static void ExpandPlayerPanel(InventoryGui __instance)
    {
        if (__instance == null || __instance.m_player == null ||
            __instance.m_playerGrid == null) return;

        // Adds 50 units of height to the player panel, making room for the grid shift below.
        __instance.m_player.sizeDelta = new Vector2(
            __instance.m_player.sizeDelta.x,
            __instance.m_player.sizeDelta.y + 50f);
        if (__instance.m_playerGrid.transform is not RectTransform rect) return;

        // A new grid rect replaces the cached one and its current position becomes the base.
        if (_playerGridRect != rect)
        {
            _playerGridRect = rect;
            _playerGridBasePosition = rect.anchoredPosition;
        }
        rect.anchoredPosition = new Vector2(
            _playerGridBasePosition.x, _playerGridBasePosition.y - 50f);
    }
}
