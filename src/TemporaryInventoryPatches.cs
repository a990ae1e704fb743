/*
 * Wraps InventoryGui's UpdateContainer and CloseContainer so that, while they run, a drag whose
 * source is the Recycle, Trash or a dedicated-slot inventory is attributed to the local player's
 * inventory. The prefix swaps the non-public drag-inventory field and hands the displaced
 * inventory to the finalizer through Harmony's state. The finalizer restores it whether or not the
 * method threw, and passes the original exception on unchanged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

[HarmonyPatch]
internal static class TemporaryInventoryPatches
{
    /// <summary>
    /// Looked up once; when the field is not found it stays null and both helpers do nothing.
    /// </summary>
    private static readonly FieldInfo DragInventoryField = AccessTools.Field(
        typeof(InventoryGui),
        "m_dragInventory");

    /// <summary>
    /// Returns true only when it swapped; in every other case originalInventory is null, which
    /// makes the matching RestoreTemporaryDrag call a no-op.
    /// </summary>
    private static bool ProtectTemporaryDrag(InventoryGui gui, out Inventory originalInventory)
    {
        originalInventory = null;
        if (gui == null || DragInventoryField == null)
            return false;

        Inventory dragInventory = DragInventoryField.GetValue(gui) as Inventory;
        bool recycle = RecyclingServices.IsRecycleInventory(dragInventory);
        bool trash = TrashServices.IsTrashInventory(dragInventory);
        bool dedicated = DedicatedSlots.IsDedicatedInventory(dragInventory);
        if (!recycle && !trash && !dedicated)
            return false;

        Player player = Player.m_localPlayer;
        if (player == null)
            return false;

        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null)
            return false;

        // While the native container code runs, a drag from Recycle, Trash or a dedicated
        // slot is attributed to the player's inventory; the original is restored afterwards.
        originalInventory = dragInventory;
        DragInventoryField.SetValue(gui, playerInventory);
        return true;
    }

    private static void RestoreTemporaryDrag(InventoryGui gui, Inventory originalInventory)
    {
        if (gui == null || DragInventoryField == null || originalInventory == null)
            return;
        DragInventoryField.SetValue(gui, originalInventory);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyPrefix]
    private static void UpdateContainerPrefix(InventoryGui __instance, out Inventory __state)
    {
        ProtectTemporaryDrag(__instance, out __state);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyFinalizer]
    private static Exception UpdateContainerFinalizer(InventoryGui __instance, Inventory __state, Exception __exception)
    {
        // A finalizer runs even when UpdateContainer throws, so the swapped field never outlives
        // the call.
        RestoreTemporaryDrag(__instance, __state);
        return __exception;
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    [HarmonyPrefix]
    private static void CloseContainerPrefix(InventoryGui __instance, out Inventory __state)
    {
        ProtectTemporaryDrag(__instance, out __state);
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    [HarmonyFinalizer]
    private static Exception CloseContainerFinalizer(InventoryGui __instance, Inventory __state, Exception __exception)
    {
        RestoreTemporaryDrag(__instance, __state);
        return __exception;
    }
}
