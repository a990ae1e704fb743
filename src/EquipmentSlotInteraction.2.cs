/*
 * Connects a display grid for the equipment row to the game's own inventory GUI handlers, through
 * a hidden proxy grid that points at the dedicated inventory. The constructor builds the proxy,
 * replaces the display grid's click callbacks and clears its other callbacks. Clicks are checked
 * against the slot rules, then passed to the player grid's select handler with the proxy as the
 * grid, so the game's drag-and-drop logic works on the dedicated inventory. After a drop onto a
 * wearable or hand cell, the item is equipped; Dispose destroys the proxy object.
 */
using System;
using System.Reflection;

namespace Hearthkeeper;

internal sealed class EquipmentSlotInteraction : IDisposable
{
    private readonly InventoryGui _gui;
    private readonly InventoryGrid _displayGrid;
    private readonly InventoryGrid _proxyGrid;
    /// <summary>
    /// Reflected handles to non-public fields. The constructor throws if either is missing, so
    /// later reads can use them without checks.
    /// </summary>
    private readonly FieldInfo _gridInventoryField;
    private readonly FieldInfo _dragItemField;

    internal EquipmentSlotInteraction(InventoryGui gui, InventoryGrid displayGrid)
    {
        _gui = gui ?? throw new ArgumentNullException("gui");
        _displayGrid = displayGrid ?? throw new ArgumentNullException("displayGrid");
        if (_gui.m_playerGrid == null) throw new InvalidOperationException("Valheim player inventory grid is unavailable.");
        _gridInventoryField = typeof(InventoryGrid).GetField("m_inventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (_gridInventoryField == null) throw new InvalidOperationException("Valheim InventoryGrid inventory field is unavailable.");
        _dragItemField = typeof(InventoryGui).GetField("m_dragItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (_dragItemField == null) throw new InvalidOperationException("Valheim InventoryGui drag item field is unavailable.");

        // The proxy stays inactive and is never shown; it serves only as the grid argument whose
        // inventory field the handlers read.
        UnityEngine.GameObject obj = new UnityEngine.GameObject("Hearthkeeper_EquipmentInteractionProxy", typeof(UnityEngine.RectTransform));
        obj.SetActive(false);
        obj.transform.SetParent(_displayGrid.transform, false);
        _proxyGrid = obj.AddComponent<InventoryGrid>();
        _proxyGrid.m_uiGroup = _gui.m_playerGrid.m_uiGroup;
        // Set here and again before each forwarded click, so the proxy follows a dedicated
        // inventory replaced through SetInventory.
        _gridInventoryField.SetValue(_proxyGrid, DedicatedSlots.Inventory);

        _displayGrid.m_onSelected = OnSelected;
        // Releases do nothing; every drag into or out of these cells goes through OnSelected.
        _displayGrid.m_onReleased = delegate (InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { };

        // The plugin owns single-click equipping for the dedicated grid. Disable
        // Valheim's native wearable right-click toggle so it cannot unequip first
        // and then return because the player is already carrying the dragged item.
        _displayGrid.m_onRightClick = OnRightClick;

        // These callbacks are cleared on the display grid. A drop onto an occupied item is always
        // allowed here because OnSelected does its own occupancy check.
        _displayGrid.m_onEnter = null;
        _displayGrid.OnSetTouchSelection = null;
        _displayGrid.OnMoveToUpperInventoryGrid = null;
        _displayGrid.OnMoveToLowerInventoryGrid = null;
        _displayGrid.CanDropDragOntoItem = delegate (ItemDrop.ItemData item) { return true; };
    }

    private void OnRightClick(InventoryGrid grid, ItemDrop.ItemData displayedItem, Vector2i displayPosition)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || ContainerNameService.IsRenaming()) return;
        // Display coordinates map to the inventory cell; for example, display (2,1) becomes
        // equipment cell (6,0).
        Vector2i position = DedicatedSlotRules.Cell(false, displayPosition);
        if (!DedicatedSlots.IsEquipmentCell(position.x, position.y)) return;
        ItemDrop.ItemData item = DedicatedSlots.Inventory.GetItemAt(position.x, position.y);
        if (item == null) return;
        // Items in the row that cannot be equipped from a dedicated slot are ignored on
        // right-click.
        if (!WearableEquipBridge.CanEquipFromDedicatedSlot(item)) return;
        if (!WearableEquipBridge.TryToggleWithNativePresentation(player, item)) player.Message(MessageHud.MessageType.Center, "Valheim could not equip that item.");
    }

    private void OnSelected(InventoryGrid grid, ItemDrop.ItemData displayedItem, Vector2i displayPosition, InventoryGrid.Modifier modifier)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || ContainerNameService.IsRenaming()) return;
        Vector2i position = DedicatedSlotRules.Cell(false, displayPosition);
        if (!DedicatedSlots.IsEquipmentCell(position.x, position.y)) return;

        Inventory dedicated = DedicatedSlots.Inventory;
        ItemDrop.ItemData slotItem = dedicated.GetItemAt(position.x, position.y);
        // Read through reflection on each click; a non-null value means the player is carrying an
        // item.
        ItemDrop.ItemData dragItem = _dragItemField.GetValue(_gui) as ItemDrop.ItemData;

        // Treat a shift-click as the supported way to move a dedicated item back
        // into ordinary inventory.
        if (modifier == InventoryGrid.Modifier.Move && slotItem != null && dragItem == null)
        {
            // Quest items are not moved out by shift-click.
            if (slotItem.m_shared.m_questItem) return;
            Inventory mainInventory = player.GetInventory();
            if (mainInventory == null) return;
            // Checked first, so the move is attempted only when the whole stack fits.
            if (!mainInventory.CanAddItem(slotItem, slotItem.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                return;
            }
            mainInventory.MoveItemToThis(dedicated, slotItem);
            return;
        }

        if (dragItem != null)
        {
            // Refused drops stop here, before the game's handler can move the item.
            if (!DedicatedSlotRules.Fits(position.x, position.y, dragItem))
            {
                string label = DedicatedSlotRules.DisplayName(position.x, position.y);
                player.Message(MessageHud.MessageType.Center, "That item does not fit the " + label + " slot.");
                return;
            }
            // No swapping: the cell must be empty or already hold the carried item.
            if (slotItem != null && slotItem != dragItem)
            {
                string label = DedicatedSlotRules.DisplayName(position.x, position.y);
                player.Message(MessageHud.MessageType.Center, "Remove the current " + label + " item first.");
                return;
            }
        }

        // The proxy points at the current dedicated inventory and receives the mapped cell, so the
        // player grid's handler moves items into or out of the dedicated slot.
        _gridInventoryField.SetValue(_proxyGrid, dedicated);
        Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> selected = _gui.m_playerGrid.m_onSelected;
        // Without a player-grid handler the click does nothing.
        if (selected == null) return;
        selected(_proxyGrid, slotItem, position, modifier);

        // After a drop onto a wearable or hand cell, equip the released item.
        if (dragItem != null && (DedicatedSlotRules.IsWearableCell(position.x, position.y) || DedicatedSlotRules.IsHandCell(position.x, position.y)))
        {
            // Re-read after the handler ran to get whatever now sits in the cell; the item is
            // toggled only when it is not already equipped.
            ItemDrop.ItemData releasedItem = dedicated.GetItemAt(position.x, position.y);
            if (releasedItem != null && !player.IsItemEquiped(releasedItem) && !WearableEquipBridge.TryToggleWithNativePresentation(player, releasedItem)) player.Message(MessageHud.MessageType.Center, "Valheim could not equip that item.");
        }
    }

    public void Dispose()
    {
        // Only the proxy is destroyed; the display grid keeps the callbacks set in the
        // constructor.
        if (_proxyGrid != null) UnityEngine.Object.Destroy(_proxyGrid.gameObject);
    }
}
