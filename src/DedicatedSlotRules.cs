/*
 * Maps display positions to dedicated inventory cells, decides which item types each cell accepts
 * and supplies the label shown for it. Equipment cells on row 0 are fixed by column, with 0–5 as
 * worn slots and 6–7 as main and off hand, while any usable auxiliary cell takes any item.
 */
namespace Hearthkeeper;

internal static class DedicatedSlotRules
{
    internal static Vector2i Cell(bool auxiliaryRow, Vector2i display)
    {
        // Both mappings fold a two-row display into a single inventory row; for example, display
        // (1,1) becomes x = 1 + 1*4 = 5.
        return auxiliaryRow ? DedicatedSlots.AuxiliaryCell(display.x, display.y) : DedicatedSlots.EquipmentCell(display.x, display.y);
    }

    internal static bool Fits(int x, int y, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        // Auxiliary cells accept every item that has shared data. Cells past the configured
        // auxiliary count fail IsAuxiliaryCell and then fail the equipment-row test, so they are
        // rejected.
        if (DedicatedSlots.IsAuxiliaryCell(x, y)) return true;
        if (!DedicatedSlots.IsEquipmentCell(x, y)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // The column chooses the allowed types. Torches fit both hand columns, and a left-hand
        // two-handed weapon fits only column 7.
        switch (x)
        {
            case 0: return type == ItemDrop.ItemData.ItemType.Helmet;
            case 1: return type == ItemDrop.ItemData.ItemType.Shoulder;
            case 2: return type == ItemDrop.ItemData.ItemType.Chest;
            case 3: return type == ItemDrop.ItemData.ItemType.Legs;
            case 4: return type == ItemDrop.ItemData.ItemType.Utility;
            case 5: return type == ItemDrop.ItemData.ItemType.Trinket;
            case 6: return type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Torch;
            case 7: return type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Torch;
            default: return false;
        }
    }

    internal static string DisplayName(int x, int y)
    {
        // Auxiliary labels are one-based, so x = 0 shows as "Aux 1".
        if (DedicatedSlots.IsAuxiliaryCell(x, y)) return "Aux " + (x + 1);
        // Any cell on neither row, or past column 7, gets an empty label, and the interaction
        // messages insert it as it is.
        if (y != DedicatedSlots.EquipmentRow) return string.Empty;
        switch (x)
        {
            case 0: return "Head";
            case 1: return "Shoulders";
            case 2: return "Chest";
            case 3: return "Legs";
            case 4: return "Utility";
            case 5: return "Trinket";
            case 6: return "Main Hand";
            case 7: return "Off Hand";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Callers use these two checks to decide whether to equip an item after it is dropped: columns
    /// 0–5 are wearable and columns 6 and 7 are hands.
    /// </summary>
    internal static bool IsWearableCell(int x, int y) { return y == DedicatedSlots.EquipmentRow && x >= 0 && x <= 5; }
    internal static bool IsHandCell(int x, int y) { return y == DedicatedSlots.EquipmentRow && (x == 6 || x == 7); }
}
