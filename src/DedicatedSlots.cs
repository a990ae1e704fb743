/*
 * Owns the single shared 8×2 inventory behind the dedicated slots and defines which of its cells
 * are usable. Row 0 holds eight equipment cells. Row 1 holds auxiliary cells whose count comes
 * from the plugin setting, clamped to 1–8, so cells beyond that count exist in the inventory but
 * are not usable.
 */
namespace Hearthkeeper;

internal static class DedicatedSlots
{
    internal const int Width = 8;
    internal const int Height = 2;
    internal const int EquipmentRow = 0;
    internal const int AuxiliaryRow = 1;
    internal const int EquipmentSlotCount = 8;
    internal const int MaximumAuxiliarySlotCount = 8;
    internal const int DefaultAuxiliarySlotCount = 6;
    private static Inventory _inventory;

    internal static int AuxiliarySlotCount
    {
        get
        {
            // Falls back to 6 while the setting is unbound, then clamps the value: 0 gives 1 and
            // 12 gives 8.
            int value = HearthkeeperPlugin.AuxiliarySlotCount != null ? HearthkeeperPlugin.AuxiliarySlotCount.Value : DefaultAuxiliarySlotCount;
            if (value < 1) return 1;
            if (value > MaximumAuxiliarySlotCount) return MaximumAuxiliarySlotCount;
            return value;
        }
    }

    internal static Inventory Inventory
    {
        get
        {
            // Created lazily, so every reader gets the same instance until Clear or SetInventory
            // replaces it.
            CreateInventory();
            return _inventory;
        }
    }

    internal static void CreateInventory()
    {
        if (_inventory != null) return;
        _inventory = new Inventory("Hearthkeeper Expanded Slots", null, Width, Height);
    }

    /// <summary>
    /// Compares identity, not contents: only the exact object held here counts.
    /// </summary>
    internal static bool IsDedicatedInventory(Inventory inventory) { return inventory != null && ReferenceEquals(inventory, _inventory); }
    internal static bool IsEquipmentCell(int x, int y) { return y == EquipmentRow && x >= 0 && x < EquipmentSlotCount; }
    internal static bool IsAuxiliaryCell(int x, int y) { return y == AuxiliaryRow && x >= 0 && x < AuxiliarySlotCount; }
    internal static bool IsUsableCell(int x, int y) { return IsEquipmentCell(x, y) || IsAuxiliaryCell(x, y); }
    /// <summary>
    /// Adds four per display row; for example, display (3,1) maps to cell x = 7, the off-hand
    /// column.
    /// </summary>
    internal static Vector2i EquipmentCell(int displayX, int displayY) { return new Vector2i(displayX + displayY * 4, EquipmentRow); }
    internal static Vector2i AuxiliaryCell(int displayX, int displayY) { return new Vector2i(displayX + displayY * 4, AuxiliaryRow); }
    internal static void SetInventory(Inventory inventory) { _inventory = inventory; }
    /// <summary>
    /// After Clear, the next Inventory access builds a new empty inventory.
    /// </summary>
    internal static void Clear() { _inventory = null; }
}
