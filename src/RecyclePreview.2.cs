using System.Collections.Generic;

namespace Hearthkeeper;

/// <summary>One material and amount returned by recycling an item.</summary>
internal sealed class RecycleMaterial
{
    internal ItemDrop Item { get; }
    internal int Amount { get; }

    /// <summary>
    /// Plain holder; no checks on the item or the amount.
    /// </summary>
    internal RecycleMaterial(ItemDrop item, int amount)
    {
        Item = item;
        Amount = amount;
    }
}

/// <summary>The outcome of a recycling check and the materials it would return.</summary>
internal sealed class RecyclePreview
{
    /// <summary>
    /// When false, Status can carry the reason shown to the player.
    /// </summary>
    internal bool CanRecycle { get; set; }
    internal string? Status { get; set; }
    internal int MinimumStack { get; set; }
    internal List<RecycleMaterial> Materials { get; } = new();
}
