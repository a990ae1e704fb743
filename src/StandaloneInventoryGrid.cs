/*
 * Creates an extra inventory grid under a given parent by borrowing the slot prefab, UI group,
 * tooltip anchor and spacing from the GUI's player grid. Both the grid object and its child root
 * are anchored and pivoted at the top-left, so position is an offset from the parent's top-left
 * corner. The selection handler reaches the GUI's non-public drag field and SetupDragItem method
 * through reflection and otherwise hands control to the player grid's own handler. CreateReadOnly
 * builds the same grid and then replaces every handler with one that does nothing.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

// Builds an inventory grid from Valheim's player inventory slot template.
// Valheim's grid remains responsible for drag/drop and tooltips.
internal static class StandaloneInventoryGrid
{
    internal static InventoryGrid Create(InventoryGui gui, Transform parent, string name, Vector2 position, Vector2 size)
    {
        // Throws instead of returning null, so callers need a fully set-up InventoryGui.
        if (gui == null || gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null)
            throw new InvalidOperationException("Valheim player inventory slot template is unavailable.");

        GameObject gridObject = new GameObject(name, typeof(RectTransform));
        gridObject.transform.SetParent(parent, false);
        RectTransform rectTransform = (RectTransform)gridObject.transform;
        rectTransform.anchorMin = new Vector2(0f, 1f);
        rectTransform.anchorMax = new Vector2(0f, 1f);
        rectTransform.pivot = new Vector2(0f, 1f);
        rectTransform.anchoredPosition = position;
        rectTransform.sizeDelta = size;

        InventoryGrid grid = gridObject.AddComponent<InventoryGrid>();
        GameObject rootObject = new GameObject("Root", typeof(RectTransform));
        rootObject.transform.SetParent(gridObject.transform, false);
        RectTransform root = (RectTransform)rootObject.transform;
        root.anchorMin = new Vector2(0f, 1f);
        root.anchorMax = new Vector2(0f, 1f);
        root.pivot = new Vector2(0f, 1f);
        root.anchoredPosition = Vector2.zero;
        root.sizeDelta = size;

        // The new grid shares these objects with the player grid, so its slots and tooltips look
        // and behave like the player's.
        grid.m_elementPrefab = gui.m_playerGrid.m_elementPrefab;
        grid.m_gridRoot = root;
        grid.m_uiGroup = gui.m_playerGrid.m_uiGroup;
        grid.m_tooltipAnchor = gui.m_playerGrid.m_tooltipAnchor;
        grid.m_elementSpace = gui.m_playerGrid.m_elementSpace;
        grid.m_scrollbar = null;
        grid.m_ensureVisible = null;
        grid.m_showDropFocus = false;

        // Captured once here; a handler assigned to the player grid afterwards is not seen by this
        // grid.
        Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> nativeSelected = gui.m_playerGrid.m_onSelected;
        FieldInfo dragItemField = typeof(InventoryGui).GetField(
            "m_dragItem",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        MethodInfo setupDragItem = typeof(InventoryGui).GetMethod(
            "SetupDragItem",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) },
            null);
        // The reflection lookups are checked before the handler is built, so a missing member
        // fails at creation rather than on the first click.
        if (dragItemField == null || setupDragItem == null)
            throw new InvalidOperationException("Valheim inventory drag handlers are unavailable.");
        if (nativeSelected == null)
            throw new InvalidOperationException("Valheim player inventory selection handler is unavailable.");

        grid.m_onSelected = (InventoryGrid g, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier modifier) =>
        {
            // A drag counts as active whenever the GUI's drag item field holds an item; in that
            // case the click skips both branches below and goes to the native handler.
            bool dragActive = dragItemField.GetValue(gui) as ItemDrop.ItemData != null;
            if (!dragActive && item != null && modifier == InventoryGrid.Modifier.Select)
            {
                // Picking up an item starts a drag from this grid's own inventory.
                Inventory inventory = g.GetInventory();
                if (inventory == null)
                    return;
                // Starts a drag of the whole stack with this grid's own inventory as the source,
                // not the player's.
                setupDragItem.Invoke(gui, new object[] { item, inventory, item.m_stack });
                return;
            }

            // A Move click sends the item straight into the local player's inventory; quest items
            // are left where they are.
            if (modifier == InventoryGrid.Modifier.Move && item != null)
            {
                if (item.m_shared.m_questItem)
                    return;

                Player player = Player.m_localPlayer;
                if (player == null)
                    return;

                Inventory playerInventory = player.GetInventory();
                Inventory gridInventory = g.GetInventory();
                if (playerInventory == null || gridInventory == null)
                    return;
                playerInventory.MoveItemToThis(gridInventory, item);
                return;
            }

            // Every other click, including any click while a drag is active, goes to the player
            // grid's native handler.
            nativeSelected(g, item, pos, modifier);
        };
        grid.m_onReleased = delegate { };
        grid.m_onRightClick = delegate { };
        grid.m_onEnter = null;
        grid.OnSetTouchSelection = null;
        grid.OnMoveToUpperInventoryGrid = null;
        grid.OnMoveToLowerInventoryGrid = null;
        // Any drag may be dropped onto an occupied slot of this grid.
        grid.CanDropDragOntoItem = delegate(ItemDrop.ItemData item) { return true; };

        return grid;
    }

    /// <summary>
    /// Goes through Create so the layout and borrowed templates match, which also means it throws
    /// in the same cases; the handlers set there are then overwritten.
    /// </summary>
    internal static InventoryGrid CreateReadOnly(InventoryGui gui, Transform parent, string name, Vector2 position, Vector2 size)
    {
        InventoryGrid grid = Create(gui, parent, name, position, size);

        // Read-only grids ignore every interaction and accept no drops.
        grid.m_onSelected = delegate { };
        grid.m_onReleased = delegate { };
        grid.m_onRightClick = delegate { };
        grid.m_onEnter = null;
        grid.OnSetTouchSelection = null;
        grid.OnMoveToUpperInventoryGrid = null;
        grid.OnMoveToLowerInventoryGrid = null;
        grid.CanDropDragOntoItem = delegate { return false; };

        return grid;
    }
}
