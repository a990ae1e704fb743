using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    // Routes Valheim's resilient equipment buttons to Equips+, which owns an
    // independent serialized logical inventory beside the native 4x8 grid.
    internal sealed class EquipmentSlotInteraction : IDisposable
    {
        private readonly InventoryGui _gui;
        private readonly InventoryGrid _displayGrid;
        /// <summary>
        /// A hidden grid bound to the dedicated inventory. It is passed to Valheim's player-grid
        /// handler so native placement logic acts on the dedicated inventory.
        /// </summary>
        private readonly InventoryGrid _proxyGrid;
        private readonly FieldInfo _gridInventoryField;
        private readonly FieldInfo _dragItemField;

        internal EquipmentSlotInteraction(InventoryGui gui, InventoryGrid displayGrid)
        {
            _gui = gui ?? throw new ArgumentNullException(nameof(gui));
            _displayGrid = displayGrid ??
                throw new ArgumentNullException(nameof(displayGrid));
            if (_gui.m_playerGrid == null)
                throw new InvalidOperationException(
                    "Valheim player inventory grid is unavailable.");
            // Each reflected field is checked here, so a missing one throws instead of leaving the
            // interaction half-wired.
            _gridInventoryField = typeof(InventoryGrid).GetField(
                "m_inventory", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (_gridInventoryField == null)
                throw new InvalidOperationException(
                    "Valheim InventoryGrid inventory field is unavailable.");
            _dragItemField = typeof(InventoryGui).GetField(
                "m_dragItem", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (_dragItemField == null)
                throw new InvalidOperationException(
                    "Valheim InventoryGui drag item field is unavailable.");

            var proxyObject = new GameObject(
                "Hearthkeeper_EquipmentInteractionProxy", typeof(RectTransform));
            // Deactivated before the component is added, so the proxy's Unity lifecycle methods do
            // not run. It only serves as a handler argument.
            proxyObject.SetActive(false);
            proxyObject.transform.SetParent(_displayGrid.transform, false);
            _proxyGrid = proxyObject.AddComponent<InventoryGrid>();
            // Shares the player grid's UI group so the proxy belongs to the same input group.
            _proxyGrid.m_uiGroup = _gui.m_playerGrid.m_uiGroup;
            _gridInventoryField.SetValue(_proxyGrid, DedicatedSlots.Inventory);

            _displayGrid.m_onSelected = OnSelected;
            // An empty delegate rather than null, so releasing on a slot does nothing.
            _displayGrid.m_onReleased = delegate { };
            _displayGrid.m_onRightClick = OnRightClick;
            // Hearthkeeper's read-only display grid must not advertise unequip.
            // Right-clicking sends the selected cell through Valheim's slot
            // validator; the validator passes the live dedicated item back into
            // native OnEquip/OnUnequip handling and the resulting toggle updates
            // this same authoritative slot.
            _displayGrid.m_onEnter = null;
            _displayGrid.OnSetTouchSelection = null;
            _displayGrid.OnMoveToUpperInventoryGrid = null;
            _displayGrid.OnMoveToLowerInventoryGrid = null;
            // Accepts every drop here; OnSelected checks whether the item fits the target cell.
            _displayGrid.CanDropDragOntoItem = item => true;
        }

        private void OnRightClick(
            InventoryGrid grid, ItemDrop.ItemData displayedItem,
            Vector2i displayPosition)
        {
            Player player = Player.m_localPlayer;
            // Slot input is ignored while the player is dead or teleporting, or while a container
            // is being renamed.
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                ContainerNameService.IsRenaming()) return;

            // Display positions are mapped to dedicated-inventory cells before any lookup.
            Vector2i target = DedicatedSlotRules.Cell(false, displayPosition);
            if (!DedicatedSlots.IsEquipmentCell(target.x, target.y)) return;
            ItemDrop.ItemData item = DedicatedSlots.Inventory.GetItemAt(target.x, target.y);
            if (item == null) return;
            // Shields, belts, and all wearable armour follow Valheim's own
            // rules for hand availability, sets, truncation, and two-handed
            // weapons. Non-wearable modded gear still uses its legal native path.
            if (!WearableEquipBridge.CanEquipFromDedicatedSlot(item)) return;

            // Valheim's equip method re-reads this same dedicated slot. It
            // picks the preferred hand and refuses unavailable others; when a
            // shield is the equipped (right, primary) item, both shield and
            // two-handed weapons are legal simultaneously. Do not vacate any
            // other horizontal slot merely because its prefab key matches a
            // secondary-only setting.
            if (!WearableEquipBridge.TryToggleWithNativePresentation(player, item))
                player.Message(MessageHud.MessageType.Center,
                    "Valheim could not equip that item.");
        }

        private void OnSelected(
            InventoryGrid grid, ItemDrop.ItemData displayedItem,
            Vector2i displayPosition, InventoryGrid.Modifier modifier)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                ContainerNameService.IsRenaming()) return;

            Vector2i target = DedicatedSlotRules.Cell(false, displayPosition);
            if (!DedicatedSlots.IsEquipmentCell(target.x, target.y)) return;
            Inventory inventory = DedicatedSlots.Inventory;
            ItemDrop.ItemData targetItem = inventory.GetItemAt(target.x, target.y);
            var dragged = _dragItemField.GetValue(_gui) as ItemDrop.ItemData;
            // Ctrl on an occupied cell with nothing dragged moves the item straight to the native
            // inventory.
            if (modifier == InventoryGrid.Modifier.Move && targetItem != null && dragged == null)
            {
                // Ctrl mirrors Valheim's "move selected item to the other
                // inventory" gesture. For read-only armour and jewellery,
                // unequipping already transfers it to native inventory; do not
                // execute Valheim's fragment logic or show a bogus stack prompt.
                if (targetItem.m_shared.m_questItem) return;
                Inventory playerInventory = player.GetInventory();
                if (playerInventory == null) return;
                // The whole stack must fit, so the move never splits it.
                if (!playerInventory.CanAddItem(targetItem, targetItem.m_stack))
                {
                    player.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                    return;
                }
                playerInventory.MoveItemToThis(inventory, targetItem);
                return;
            }

            if (dragged != null)
            {
                // Validate the drop before asking Equips+ to mutate its home
                // inventory. Valheim's stock toolbelt, backpack, and chest
                // state machines still decide placement and stack handling.
                if (!DedicatedSlotRules.Fits(target.x, target.y, dragged))
                {
                    string label = DedicatedSlotRules.DisplayName(target.x, target.y);
                    player.Message(MessageHud.MessageType.Center,
                        "That item does not fit the " + label + " slot.");
                    return;
                }
                // Dropping an item back onto its own cell is allowed through to Valheim's handler.
                if (targetItem != null && targetItem != dragged)
                {
                    // Jewellery can fill several independent homes. Force-
                    // unequipping here would bypass Equips+'s guarded home
                    // replacement path and could return an item to a locked
                    // inventory grid. Require deliberate removal instead.
                    string label = DedicatedSlotRules.DisplayName(target.x, target.y);
                    player.Message(MessageHud.MessageType.Center,
                        "Remove the current " + label + " item first.");
                    return;
                }
            }

            // Rebinds on every call so the proxy always points at the inventory read above.
            _gridInventoryField.SetValue(_proxyGrid, inventory);
            var handler = _gui.m_playerGrid.m_onSelected;
            if (handler == null) return;
            // Passes the mapped cell rather than the display position, so Valheim addresses
            // dedicated-inventory coordinates.
            handler(_proxyGrid, targetItem, target, modifier);

            // After a dragged piece lands in a wearable or hand cell, run
            // Valheim's native equip machinery against the live dedicated
            // slot if the placed item is not already equipped.
            if (dragged != null &&
                (DedicatedSlotRules.IsWearableCell(target.x, target.y) ||
                 DedicatedSlotRules.IsHandCell(target.x, target.y)))
            {
                // Re-read because the handler may have placed or swapped the item in this cell.
                ItemDrop.ItemData equipped = inventory.GetItemAt(target.x, target.y);
                if (equipped != null && !player.IsItemEquiped(equipped) &&
                    !WearableEquipBridge.TryToggleWithNativePresentation(player, equipped))
                    player.Message(MessageHud.MessageType.Center,
                        "Valheim could not equip that item.");
            }
        }

        public void Dispose()
        {
            // The proxy object is parented under the display grid and destroyed explicitly here.
            if (_proxyGrid != null) UnityEngine.Object.Destroy(_proxyGrid.gameObject);
        }
    }

    /// <summary>
    /// Starts the Equipment and Extra panels. While Equips+ is active the inventory screen shows
    /// two 4-wide display grids beside the player panel: Equipment shows dedicated row 0 and Extra
    /// shows row 1, each cell mapped through DedicatedSlotRules.Cell. The grids show copies of the
    /// dedicated items, refreshed whenever the dedicated inventory changes; their clicks go through
    /// EquipmentSlotInteraction and AuxiliarySlotInteraction to the dedicated inventory itself.
    /// Both are disposed when the screen closes or Equips+ is switched off.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedSlotPanels
    {
        internal const string EquipmentGridName = "Hearthkeeper_EquipmentLayoutGrid";
        internal const string AuxiliaryGridName = "Hearthkeeper_AuxiliaryLayoutGrid";
        private const int DisplayWidth = 4;
        private const float PanelGap = 10f;

        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        private sealed class Panel
        {
            internal bool AuxiliaryRow;
            internal InventoryGrid Grid;
            internal Inventory Display;
            internal IDisposable Interaction;
        }

        private static Panel _equipment;
        private static Panel _auxiliary;
        private static Inventory _dedicated;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void AfterShow(InventoryGui __instance)
        {
            if (HearthkeeperPlugin.DedicatedSlotsActive && InventoryGui.IsVisible()) Build(__instance);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        private static void AfterHide()
        {
            Teardown();
        }

        /// <summary>
        /// Follows Equips+ being switched while the screen is open, and keeps the equipped marks
        /// current, since equipping changes no inventory.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void AfterUpdate(InventoryGui __instance)
        {
            bool wanted = HearthkeeperPlugin.DedicatedSlotsActive && InventoryGui.IsVisible();
            if (wanted && _equipment == null) Build(__instance);
            else if (!wanted && _equipment != null) Teardown();
            else if (_equipment != null && Player.m_localPlayer != null)
            {
                ShowEquipped(_equipment, Player.m_localPlayer);
                ShowEquipped(_auxiliary, Player.m_localPlayer);
            }
        }

        private static void Build(InventoryGui gui)
        {
            Teardown();
            float space = gui.m_playerGrid.m_elementSpace;
            // Both panels stand to the right of the player panel, Extra below Equipment.
            float x = gui.m_player.sizeDelta.x + PanelGap;
            _equipment = CreatePanel(gui, EquipmentGridName, false, new Vector2(x, 0f));
            _auxiliary = CreatePanel(gui, AuxiliaryGridName, true,
                new Vector2(x, -(DisplayRows(false) * space + PanelGap)));
            _dedicated = DedicatedSlots.Inventory;
            _dedicated.m_onChanged += Refresh;
            Refresh();
        }

        private static Panel CreatePanel(InventoryGui gui, string name, bool auxiliaryRow, Vector2 position)
        {
            float space = gui.m_playerGrid.m_elementSpace;
            var panel = new Panel { AuxiliaryRow = auxiliaryRow };
            panel.Grid = StandaloneInventoryGrid.Create(gui, gui.m_player, name, position,
                new Vector2(DisplayWidth * space, DisplayRows(auxiliaryRow) * space));
            // The interaction replaces the grid's click handlers with the dedicated ones.
            panel.Interaction = auxiliaryRow
                ? new AuxiliarySlotInteraction(gui, panel.Grid)
                : new EquipmentSlotInteraction(gui, panel.Grid);
            return panel;
        }

        /// <summary>Eight equipment cells take two rows; the Extra rows follow AuxiliarySlotCount.</summary>
        private static int DisplayRows(bool auxiliaryRow)
        {
            int cells = auxiliaryRow ? DedicatedSlots.AuxiliarySlotCount : DedicatedSlots.EquipmentSlotCount;
            return (cells + DisplayWidth - 1) / DisplayWidth;
        }

        private static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (_equipment == null || _dedicated == null || player == null) return;
            Fill(_equipment, player);
            Fill(_auxiliary, player);
        }

        /// <summary>
        /// Copies are shown because placing the dedicated item itself would move its cell. The
        /// interactions read the dedicated cell, never the copy.
        /// </summary>
        private static void Fill(Panel panel, Player player)
        {
            int rows = DisplayRows(panel.AuxiliaryRow);
            if (panel.Display == null || panel.Display.GetHeight() != rows)
                panel.Display = new Inventory(panel.Grid.name, null, DisplayWidth, rows);
            panel.Display.RemoveAll();
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < DisplayWidth; x++)
                {
                    var display = new Vector2i(x, y);
                    Vector2i cell = DedicatedSlotRules.Cell(panel.AuxiliaryRow, display);
                    if (!DedicatedSlots.IsUsableCell(cell.x, cell.y)) continue;
                    ItemDrop.ItemData item = _dedicated.GetItemAt(cell.x, cell.y);
                    if (item != null) panel.Display.AddItem(item.Clone(), display);
                }
            }
            panel.Grid.UpdateInventory(panel.Display, player, null);
            ShowEquipped(panel, player);
        }

        /// <summary>The copies are never equipped, so each mark follows the dedicated item.</summary>
        private static void ShowEquipped(Panel panel, Player player)
        {
            if (ElementsField?.GetValue(panel.Grid) is not List<InventoryElement> elements) return;
            foreach (InventoryElement element in elements)
            {
                if (element == null || element.m_equiped == null) continue;
                Vector2i cell = DedicatedSlotRules.Cell(panel.AuxiliaryRow, element.m_pos);
                ItemDrop.ItemData item = DedicatedSlots.IsUsableCell(cell.x, cell.y)
                    ? _dedicated.GetItemAt(cell.x, cell.y) : null;
                element.m_equiped.SetActive(item != null && player.IsItemEquiped(item));
            }
        }

        private static void Teardown()
        {
            if (_dedicated != null) _dedicated.m_onChanged -= Refresh;
            _dedicated = null;
            Dispose(_equipment);
            Dispose(_auxiliary);
            _equipment = null;
            _auxiliary = null;
        }

        private static void Dispose(Panel panel)
        {
            if (panel == null) return;
            panel.Interaction.Dispose();
            // Hidden at once; Unity destroys it at the end of the frame.
            panel.Grid.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(panel.Grid.gameObject);
        }
    }
}
