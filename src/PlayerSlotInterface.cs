/*
 * Draws Lock (L) and Restock (R) text marks on player inventory grid cells and toggles them on
 * Left Alt clicks. UpdateGrid registers the grid's inventory with PlayerSlotProtection. It then
 * creates, reuses, hides or updates a text child on each cell, cloned from an existing label. The
 * auxiliary layout grid is mapped onto one row of the dedicated-slot inventory and accepts only
 * Restock marks. The equipment layout grid is ignored. The patch class sends grid refreshes and
 * left or right clicks here and cancels the native click when a mark was toggled.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

/// <summary>Draws Lock and Restock marks on player inventory grids and toggles them on Alt-click.</summary>
internal static class PlayerSlotInterface
{
    internal static void UpdateGrid(InventoryGrid grid, Inventory inventory, Player player)
    {
        if (grid == null || inventory == null || Player.m_localPlayer == null || DedicatedSlotPersistence.IsRestoring) return;
        if (IsEquipmentLayoutGrid(grid)) return;
        bool auxiliaryGrid = IsAuxiliaryLayoutGrid(grid);
        if (auxiliaryGrid)
        {
            // Remembered so RefreshAuxiliaryMarks can redraw this grid later, outside a refresh
            // event.
            _auxiliaryGrid = grid;
            // The grid's own inventory is swapped for the dedicated-slot inventory, because
            // auxiliary marks are keyed there.
            inventory = RegisterAuxiliaryInventory();
            if (inventory == null) return;
        }
        else
        {
            // Container inventories and the container grid are skipped, so marks stay on
            // player-side grids.
            if (ContainerRegistry.OwnerOf(inventory) != null || InventoryGui.instance != null && grid == InventoryGui.instance.ContainerGrid) return;
            if (player == Player.m_localPlayer || InventoryGui.instance != null && grid.transform.IsChildOf(InventoryGui.instance.m_player))
                PlayerSlotProtection.Register(inventory, "grid:" + Path(grid.transform));
        }
        if (!PlayerSlotProtection.IsPlayerInventory(inventory)) return;
        // The element list is private, so it is read through reflection. If the field is missing
        // or has another type, nothing is drawn.
        if (Elements.GetValue(grid) is not List<InventoryElement> elements) return;
        foreach (var element in elements)
        {
            int x = element.Position.x, y = element.Position.y;
            if (auxiliaryGrid)
            {
                // Display cells are flattened into one row index. Position (1,2) becomes x = 1 +
                // 2*4 = 9. Cells at or past the auxiliary slot count are skipped.
                var cell = AuxiliaryCell(element.Position);
                x = cell.x; y = cell.y;
                if (x < 0 || x >= DedicatedSlots.AuxiliarySlotCount) continue;
            }
            var slot = PlayerSlotProtection.Get(inventory, x, y);
            var mark = element.transform.Find("Hearthkeeper_SlotMark");
            // Auxiliary cells show only Restock. Other grids show Lock or Restock, and the label
            // below gives Restock precedence.
            bool wanted = HearthkeeperPlugin.Enabled.Value && slot != null && (auxiliaryGrid ? slot.Restock : slot.Locked || slot.Restock);
            if (mark == null && !wanted) continue;
            TMP_Text text;
            if (mark == null)
            {
                // The mark copies the cell's amount label, or failing that the container name
                // label, for its font and style. Without a usable font the cell is left unmarked.
                var likeAmount = element.m_amount != null && element.m_amount.font != null
                    ? element.m_amount : InventoryGui.instance != null ? InventoryGui.instance.m_containerName : null;
                if (likeAmount == null || likeAmount.font == null) continue;
                text = Object.Instantiate(likeAmount, element.transform, false);
                var markObject = text.gameObject;
                markObject.name = "Hearthkeeper_SlotMark";
                text.enabled = true; text.enableAutoSizing = false;
                text.alignment = TextAlignmentOptions.TopLeft;
                var rect = text.rectTransform; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(3f, -2f); rect.sizeDelta = new Vector2(36f, 21f);
                text.fontSize = 16f; text.fontStyle = FontStyles.Bold; text.raycastTarget = false;
                text.richText = true;
                mark = markObject.transform;
            }
            else
            {
                text = mark.GetComponent<TMP_Text>();
                // A mark object without text is destroyed, so the next refresh that needs a mark
                // creates a new one.
                if (text == null) { Object.Destroy(mark.gameObject); continue; }
            }
            mark.gameObject.SetActive(wanted);
            if (!wanted) continue;
            var m = text.rectTransform;
            // Layout is reapplied on every refresh because a cell can switch between Lock and
            // Restock. R is centred at the top, and L sits 3 units in from the top-left.
            m.anchorMin = m.anchorMax = m.pivot = slot.Restock ? new Vector2(.5f, 1f) : new Vector2(0f, 1f);
            m.anchoredPosition = new Vector2(slot.Restock ? 0f : 3f, -2f);
            m.sizeDelta = new Vector2(20f, 21f);
            text.alignment = slot.Restock ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
            text.text = slot.Restock ? "<color=#6DE5FF>R</color>" : "<color=#FFD368>L</color>";
        }
    }

    internal static bool Click(InventoryGrid grid, UIInputHandler handler, bool restock)
    {
        if (grid == null || handler == null) return false;
        if (IsEquipmentLayoutGrid(grid)) return false;
        // Only Left Alt is checked. Returning false lets the native click go ahead.
        if (!HearthkeeperPlugin.Enabled.Value || !Input.GetKey(KeyCode.LeftAlt) || ContainerNameService.IsRenaming()) return false;
        var element = handler.GetComponentInParent<InventoryElement>();
        if (element == null) return false;
        Inventory inventory;
        if (IsAuxiliaryLayoutGrid(grid))
        {
            // The auxiliary grid takes only Restock toggles, so a left Alt-click there falls
            // through to the native click.
            if (!restock) return false;
            var registered = RegisterAuxiliaryInventory();
            if (registered == null) return false;
            var cell = AuxiliaryCell(element.Position);
            if (cell.x < 0 || cell.x >= DedicatedSlots.AuxiliarySlotCount) return false;
            bool changedAuxiliary = PlayerSlotProtection.Toggle(registered, cell.x, cell.y, restock);
            // The auxiliary grid is redrawn at once. Main-grid toggles below wait for the next
            // UpdateGrid call to show the mark.
            if (changedAuxiliary) UpdateGrid(grid, grid.GetInventory(), Player.m_localPlayer);
            return changedAuxiliary;
        }
        inventory = grid.GetInventory();
        if (!PlayerSlotProtection.IsPlayerInventory(inventory)) return false;
        return PlayerSlotProtection.Toggle(inventory, element.Position.x, element.Position.y, restock);
    }

    internal static void RefreshAuxiliaryMarks()
    {
        if (_auxiliaryGrid == null || Player.m_localPlayer == null) return;
        var inventory = _auxiliaryGrid.GetInventory();
        if (inventory == null) return;
        UpdateGrid(_auxiliaryGrid, inventory, Player.m_localPlayer);
    }

    private static InventoryGrid _auxiliaryGrid;
    private static bool IsEquipmentLayoutGrid(InventoryGrid grid)
    {
        return grid != null && grid.gameObject != null && grid.gameObject.name == "Hearthkeeper_EquipmentLayoutGrid";
    }
    private static bool IsAuxiliaryLayoutGrid(InventoryGrid grid)
    {
        return grid != null && grid.gameObject != null && grid.gameObject.name == "Hearthkeeper_AuxiliaryLayoutGrid";
    }
    private static bool CanRestockAuxiliaryEmpty(int x, int y, ItemDrop.ItemData item)
    {
        // Any item may fill an empty auxiliary cell that lies on the auxiliary row within the slot
        // count. The item itself is not inspected.
        return y == DedicatedSlots.AuxiliaryRow && x >= 0 && x < DedicatedSlots.AuxiliarySlotCount;
    }
    private static Inventory RegisterAuxiliaryInventory()
    {
        if (!HearthkeeperPlugin.DedicatedSlotsActive) return null;
        DedicatedSlots.CreateInventory();
        var inventory = DedicatedSlots.Inventory;
        if (inventory == null) return null;
        // This check is passed in as the adapter that Restock consults before filling an empty
        // cell.
        PlayerSlotProtection.Register(inventory, "adapter:hearthkeeper-auxiliary", CanRestockAuxiliaryEmpty);
        return inventory;
    }
    /// <summary>
    /// Flattening assumes four display columns per row.
    /// </summary>
    private static Vector2i AuxiliaryCell(Vector2i display) { return new Vector2i(display.x + display.y * 4, DedicatedSlots.AuxiliaryRow); }

    private static string Path(Transform t)
    {
        string name = t.name;
        // Adds up to five ancestor names, giving at most six segments. '(Clone)' is stripped so
        // recreated objects yield the same key.
        for (int i = 0; i < 5 && t.parent != null; i++) { t = t.parent; name = t.name + "/" + name; }
        return name.Replace("(Clone)", "");
    }
    private static readonly System.Reflection.FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
}

/// <summary>
/// Starts PlayerSlotInterface: each grid refresh redraws the marks, and Left Alt with a left click
/// (Lock) or a right click (Restock) on a cell toggles its mark instead of the native click.
/// </summary>
[HarmonyPatch]
internal static class PlayerSlotInterfacePatches
{
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    [HarmonyPostfix]
    private static void Refreshed(InventoryGrid __instance, Inventory inventory, Player player)
    {
        PlayerSlotInterface.UpdateGrid(__instance, inventory, player);
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftClick))]
    [HarmonyPrefix]
    private static bool LeftClick(InventoryGrid __instance, UIInputHandler clickHandler)
    {
        // A handled toggle makes this prefix return false, which skips the native click.
        return !PlayerSlotInterface.Click(__instance, clickHandler, false);
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnRightClick))]
    [HarmonyPrefix]
    private static bool RightClick(InventoryGrid __instance, UIInputHandler element)
    {
        return !PlayerSlotInterface.Click(__instance, element, true);
    }
}
