/*
 * Wraps reflected members of two caller-supplied slot types to decide whether an incoming item may
 * restock a grid cell. The constructor finds a static slot lookup on the first type and fit and
 * belonging checks plus a grid-position property on the second. A null type or any missing member
 * leaves Available false, so CanRestock returns false.
 */
using System.Reflection;

namespace Hearthkeeper;

internal sealed class EquipmentSlotRules
{
    private readonly MethodInfo _getSlot;
    private readonly MethodInfo _fits;
    private readonly MethodInfo _belongs;
    internal readonly PropertyInfo Position;
    internal MethodInfo FitsMethod { get { return _fits; } }

    internal EquipmentSlotRules(System.Type slotsType, System.Type slotType)
    {
        _getSlot = slotsType == null ? null : slotsType.GetMethod("GetSlotInGrid", new System.Type[] { typeof(Vector2i) });
        _fits = slotType == null ? null : slotType.GetMethod("ItemFits", new System.Type[] { typeof(ItemDrop.ItemData) });
        _belongs = slotType == null ? null : slotType.GetMethod("ItemBelongs", new System.Type[] { typeof(ItemDrop.ItemData) });
        Position = slotType == null ? null : slotType.GetProperty("GridPosition");
    }

    internal bool Available
    {
        get { return _getSlot != null && _fits != null && _belongs != null && Position != null; }
    }

    internal bool CanRestock(int x, int y, ItemDrop.ItemData incoming, ItemDrop.ItemData existing)
    {
        if (!Available || incoming == null) return false;
        object slot = _getSlot.Invoke(null, new object[] { new Vector2i(x, y) });
        // The slot must exist and accept the incoming item; a non-bool result counts as a refusal.
        if (slot == null || !(_fits.Invoke(slot, new object[] { incoming }) is bool fits) || !fits) return false;
        // Belonging is judged on the existing item when there is one, otherwise on the incoming
        // item.
        return _belongs.Invoke(slot, new object[] { existing ?? incoming }) is bool belongs && belongs;
    }
}
