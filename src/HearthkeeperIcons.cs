/*
 * Declares three enums: action icon identifiers, a smaller set of actions named like some of them,
 * and four reserve modes from Off to Custom.
 */
namespace Hearthkeeper
{
    internal enum ActionIcon
    {
        StoreMatching,
        StoreAll,
        Consolidate,
        Restock,
        Rules,
        SortInventory,
        SortChest,
        Recycle,
        Trash,
    }

    internal enum NativeAction
    {
        StoreMatching,
        StoreAll,
        Consolidate,
        SortInventory,
        SortChest,
    }

    internal enum ReserveMode
    {
        Off,
        OneItem,
        OneStack,
        Custom,
    }
}
