/*
 * Harmony patches that keep items out of protected player slots and keep slot protection in step
 * with inventory changes. While any inventory is loading, a nesting counter turns every check off.
 * Placement prefixes veto AddItem at coordinates PlayerSlotProtection rejects. The empty-slot
 * search is steered past reserved cells. Item moves and grid drops open a PlayerSlotProtection
 * transfer in a prefix and close it in a finalizer, so the transfer also ends when the original
 * method throws. A last patch makes the player panel 50 units taller and moves its grid down by
 * the same amount.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

/// <summary>
/// Keeps player slot contents on their coordinates. Normal empty pickup finds the
/// first available cell, so Inventory's native placement chokepoint is narrowly
/// redirected when automatic searching would land inside a Lock or Restock home.
/// The delegated whole-stack path is protected from both destination and source.
/// </summary>
[HarmonyPatch]
internal static class PlayerInventoryPatches
{
    /// <summary>
    /// Counts nested Load calls. Each prefix adds one and each finalizer subtracts one, clamped at
    /// zero so the count cannot go negative.
    /// </summary>
    private static int _loading;
    private static RectTransform _playerGridRect;
    private static Vector2 _playerGridBasePosition;
    internal static bool IsLoading => _loading > 0;

    /// <summary>
    /// Protection is resynchronised after each removal, except while a load is rebuilding the
    /// inventory.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPostfix]
    private static void ItemRemoved() { if (_loading == 0) PlayerSlotProtection.Synchronize(); }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
    [HarmonyPrefix] private static void LoadStart() { _loading++; }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
    [HarmonyFinalizer] private static Exception LoadEnd(Exception __exception) { _loading = Math.Max(0, _loading - 1); return __exception; }
    /// <summary>
    /// Both Load overloads are counted separately. If both are on the call stack at once, the
    /// counter reaches two and still falls back to zero.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
    [HarmonyPrefix] private static void LoadAlternateStart() { _loading++; }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
    [HarmonyFinalizer] private static Exception LoadAlternateEnd(Exception __exception) { _loading = Math.Max(0, _loading - 1); return __exception; }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    [HarmonyPrefix, HarmonyAfter("randyknapp.mods.equipmentandquickslots"), HarmonyPriority(Priority.Last)]
    private static bool PlaceAmount(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool skipValidPositionCheck, ref bool __result)
    {
        // Returning true lets the original AddItem run. Returning false skips it and reports
        // failure through __result.
        if (IsLoading || PlayerSlotProtection.CanPlace(__instance, item, x, y)) return true;
        __result = false; return false;
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    [HarmonyPrefix, HarmonyAfter("randyknapp.mods.equipmentandquickslots"), HarmonyPriority(Priority.Last)]
    private static bool PlaceAt(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        if (IsLoading || PlayerSlotProtection.CanPlace(__instance, item, pos.x, pos.y)) return true;
        __result = false; return false;
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    [HarmonyPostfix, HarmonyAfter("randyknapp.mods.equipmentandquickslots"), HarmonyPriority(Priority.Last)]
    private static void FindUnreservedEmpty(Inventory __instance, bool topFirst, ref Vector2i __result)
    {
        // The patch only acts when the native search found a cell and that cell is reserved.
        // Otherwise the native result stands.
        if (IsLoading || __result.x < 0 || !PlayerSlotProtection.IsReserved(__instance, __result.x, __result.y)) return;
        // Rows are rescanned in the same direction as the caller asked. With topFirst, rows run
        // from 0 upward. Otherwise they run from the last row down, so height 4 gives rows 3, 2,
        // 1, 0. Each row is scanned from left to right.
        for (int raw = 0; raw < __instance.GetHeight(); raw++)
        {
            int y = topFirst ? raw : __instance.GetHeight() - 1 - raw;
            for (int x = 0; x < __instance.GetWidth(); x++)
                if (__instance.GetItemAt(x, y) == null && !PlayerSlotProtection.IsReserved(__instance, x, y) && !ExternalSlotCompatibility.IsProtectedPlayerSlot(x, y)) { __result = new Vector2i(x, y); return; }
        }
        // (-1,-1) signals that no usable empty cell exists. The guard above reads the same value
        // as a failed search.
        __result = new Vector2i(-1, -1);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void MoveStart(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int x, int y, out PlayerSlotProtection.Transfer __state)
    { __state = PlayerSlotProtection.BeginTransfer(fromInventory, __instance, item, x, y); }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void MoveWholeStart(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, out PlayerSlotProtection.Transfer __state)
    { __state = PlayerSlotProtection.BeginTransfer(fromInventory, __instance, item, -1, -1); }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    [HarmonyFinalizer] private static Exception MoveAmountEnd(PlayerSlotProtection.Transfer __state, Exception __exception) { if (__state != null) PlayerSlotProtection.EndTransfer(__state); return __exception; }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    [HarmonyFinalizer] private static Exception MoveEnd(PlayerSlotProtection.Transfer __state, Exception __exception) { if (__state != null) PlayerSlotProtection.EndTransfer(__state); return __exception; }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    [HarmonyPrefix]
    private static bool DropStart(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
        Vector2i pos, ref bool __result, out PlayerSlotProtection.Transfer __state)
    {
        var target = __instance.GetInventory();
        __state = null;
        // The native dedicated-slot rule is evaluated against the original source.
        // Vanilla's occupied SrcIndex path can move B into A before vetoing B->A.
        if (item != null && fromInventory == DedicatedSlots.Inventory && amount == item.m_stack && item.m_gridPos is var sourceHome && DedicatedSlots.IsEquipmentCell(sourceHome.x, sourceHome.y))
        {
            var existing = target?.GetItemAt(pos.x, pos.y);
            // A swap is assumed when the target holds a different item, a different quality of a
            // multi-quality item, or any unstackable item. Same-name stackables of equal quality
            // are not treated as a swap.
            bool swap = existing != null && !ReferenceEquals(existing, item) && (existing.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality) || existing.m_shared.m_maxStackSize == 1);
            // The displaced item would end up in the source equipment cell, so it must satisfy
            // that cell's rule. If it doesn't, the drop is cancelled before anything moves.
            if (swap && !DedicatedSlotRules.Fits(sourceHome.x, sourceHome.y, existing))
            {
                __result = false;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That item cannot be swapped into the " + DedicatedSlotRules.DisplayName(sourceHome.x, sourceHome.y) + " slot.");
                return false;
            }
        }
        // The transfer is opened only after the early return above. On that path __state stays
        // null and DropEnd skips EndTransfer.
        __state = PlayerSlotProtection.BeginTransfer(fromInventory, target, item, pos.x, pos.y);
        // Protect Lock/Restock marks, not the holding empty slot. A whole-stack swap
        // may carry a slot home to its destination while the displaced holder follows.
        if (item != null && amount == item.m_stack
            && PlayerSlotProtection.IsPlayerInventory(fromInventory) && PlayerSlotProtection.IsPlayerInventory(target))
        {
            PlayerSlotProtection.ReleaseHome(item);
            PlayerSlotProtection.ReleaseHome(target.GetItemAt(pos.x, pos.y));
        }
        // This check runs after the homes are released. A whole-stack move inside the player
        // inventory is therefore judged without the marks just released.
        if (PlayerSlotProtection.CanPlace(target, item, pos.x, pos.y)) return true;
        __result = false;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This slot is reserved for Restock.");
        return false;
    }
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    [HarmonyFinalizer] private static Exception DropEnd(PlayerSlotProtection.Transfer __state, Exception __exception)
    { if (__state != null) PlayerSlotProtection.EndTransfer(__state); return __exception; }

    /// <summary>Gives the visible player inventory panel an extra 50 px of height.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetInventorySize))]
    [HarmonyPostfix]
    private static void ExpandPlayerPanel(InventoryGui __instance)
    {
        if (__instance == null || __instance.m_player == null || __instance.m_playerGrid == null) return;
        // Adds 50 to whatever height the panel has when this postfix runs.
        __instance.m_player.sizeDelta = new Vector2(__instance.m_player.sizeDelta.x, __instance.m_player.sizeDelta.y + 50f);
        if (__instance.m_playerGrid.transform is not RectTransform playerGridRect) return;
        // The base position is captured once per grid transform, so repeated calls shift from the
        // same origin instead of drifting 50 further each time. A new grid object captures a fresh
        // base.
        if (_playerGridRect != playerGridRect)
        {
            _playerGridRect = playerGridRect;
            _playerGridBasePosition = playerGridRect.anchoredPosition;
        }
        playerGridRect.anchoredPosition = new Vector2(_playerGridBasePosition.x, _playerGridBasePosition.y - 50f);
    }
}
