/*
 * Makes the auxiliary row of a display grid act on cells of the dedicated slot inventory. The
 * constructor takes over the display grid's callbacks. It also builds a hidden InventoryGrid and
 * sets its inventory field to that inventory by reflection. A left click maps the display position
 * to a dedicated cell. A move-modified click on an item tries a quick transfer to the player
 * inventory, and any other click goes to the player grid's own selection handler with the hidden
 * grid as sender. Right clicks use, select or equip the item by type, and Dispose destroys the
 * hidden grid's object.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

// Routes clicks on the auxiliary dedicated slots to the shared dedicated inventory.
// A hidden proxy grid is bound to that inventory so Valheim's own selection flow
// can be reused for the real cell.
internal sealed class AuxiliarySlotInteraction : System.IDisposable
{
    private readonly InventoryGui _gui;
    private readonly InventoryGrid _displayGrid;
    private readonly InventoryGrid _proxyGrid;
    private readonly FieldInfo _gridInventoryField;

    internal AuxiliarySlotInteraction(InventoryGui gui, InventoryGrid displayGrid)
    {
        _gui = gui ?? throw new ArgumentNullException(nameof(gui));
        _displayGrid = displayGrid ?? throw new ArgumentNullException(nameof(displayGrid));
        if (_gui.m_playerGrid == null) throw new InvalidOperationException("Valheim player inventory grid is unavailable.");

        // The field is looked up by name with public and non-public flags. Without it the proxy
        // could not be pointed at the dedicated inventory, so construction fails early.
        _gridInventoryField = typeof(InventoryGrid).GetField("m_inventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (_gridInventoryField == null) throw new InvalidOperationException("Valheim InventoryGrid inventory field is unavailable.");

        GameObject proxyObject = new("Hearthkeeper_AuxiliaryInteractionProxy", typeof(RectTransform));
        // Deactivating the object before AddComponent keeps Unity from running the new grid's
        // Awake and OnEnable. The proxy only carries an inventory and a UI group to the native
        // handler.
        proxyObject.SetActive(false);
        proxyObject.transform.SetParent(_displayGrid.transform, false);
        _proxyGrid = proxyObject.AddComponent<InventoryGrid>();
        _proxyGrid.m_uiGroup = _gui.m_playerGrid.m_uiGroup;
        _gridInventoryField.SetValue(_proxyGrid, DedicatedSlots.Inventory);

        // Only selection and right click get handlers. Enter, touch selection and moves between
        // grids are cleared, and any drag may be dropped onto any item.
        _displayGrid.m_onSelected = OnSelected;
        // Release already leaves the item inside the dedicated inventory.
        _displayGrid.m_onReleased = static (_, _, _) => { };
        _displayGrid.m_onRightClick = OnRightClick;
        _displayGrid.m_onEnter = null;
        _displayGrid.OnSetTouchSelection = null;
        _displayGrid.OnMoveToUpperInventoryGrid = null;
        _displayGrid.OnMoveToLowerInventoryGrid = null;
        _displayGrid.CanDropDragOntoItem = static _ => true;
    }

    private void OnRightClick(InventoryGrid grid, ItemDrop.ItemData displayedItem, Vector2i displayPosition)
    {
        Player player = Player.m_localPlayer;
        // Clicks are ignored with no local player, while dead or teleporting, or while a container
        // is being renamed.
        if (player == null || player.IsDead() || player.IsTeleporting() || ContainerNameService.IsRenaming()) return;
        // Display positions are translated to dedicated cells, and anything outside the auxiliary
        // cells is dropped.
        Vector2i cell = DedicatedSlotRules.Cell(auxiliaryRow: true, displayPosition);
        if (!DedicatedSlots.IsAuxiliaryCell(cell.x, cell.y)) return;

        Inventory inventory = DedicatedSlots.Inventory;
        ItemDrop.ItemData item = inventory.GetItemAt(cell.x, cell.y);
        if (item == null) return;
        // Checks run in order, so a consumable is used even if it would also pass the ammo or
        // wearable test.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            player.UseItem(inventory, item, fromInventoryGui: true);
        }
        else if (DedicatedAmmoBridge.IsSelectableDedicatedAmmo(item))
        {
            if (!DedicatedAmmoBridge.TryToggleSelectedAmmo(player, item))
                player.Message(MessageHud.MessageType.Center, "Valheim could not select that ammunition.");
        }
        else if (WearableEquipBridge.CanEquipFromDedicatedSlot(item))
        {
            if (!WearableEquipBridge.TryToggleWithNativePresentation(player, item))
                player.Message(MessageHud.MessageType.Center, "Valheim could not equip that item.");
        }
        // Other item types deliberately do nothing.
    }

    private void OnSelected(InventoryGrid grid, ItemDrop.ItemData displayedItem, Vector2i displayPosition, InventoryGrid.Modifier modifier)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || ContainerNameService.IsRenaming()) return;
        Vector2i cell = DedicatedSlotRules.Cell(auxiliaryRow: true, displayPosition);
        if (!DedicatedSlots.IsAuxiliaryCell(cell.x, cell.y)) return;

        Inventory inventory = DedicatedSlots.Inventory;
        ItemDrop.ItemData item = inventory.GetItemAt(cell.x, cell.y);
        if (modifier == InventoryGrid.Modifier.Move && item != null)
        {
            // Quest items are never quick-moved, and a move click on an empty cell falls through
            // to the native handler.
            if (item.m_shared.m_questItem) return;
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;
            // Quick transfer into the player inventory. A full player inventory
            // leaves the item untouched.
            if (!playerInventory.CanAddItem(item, item.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                return;
            }
            playerInventory.MoveItemToThis(inventory, item);
            return;
        }
        // Rebinding on each click points the proxy at the instance DedicatedSlots.Inventory
        // returns now, not the one seen at construction.
        _gridInventoryField.SetValue(_proxyGrid, inventory);
        // The native handler gets the stored item (null for an empty cell) and the dedicated cell,
        // not the display position.
        _gui.m_playerGrid.m_onSelected?.Invoke(_proxyGrid, item, cell, modifier);
    }

    public void Dispose()
    {
        // Only the proxy object is destroyed; the display grid keeps the callbacks set in the
        // constructor.
        if (_proxyGrid != null) UnityEngine.Object.Destroy(_proxyGrid.gameObject);
    }
}
