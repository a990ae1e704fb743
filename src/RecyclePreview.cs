/*
 * Simple data holders: a material with an amount, and a preview holding whether something can be
 * recycled, a status text, a minimum stack and a material list.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper {
    internal sealed class RecycleMaterial {
        internal ItemDrop Item { get; }
        internal int Amount { get; }
        internal RecycleMaterial(ItemDrop item, int amount) {
            Item = item;
            Amount = amount;
        }
    }

    internal sealed class RecyclePreview {
        internal bool CanRecycle { get; set; }
        internal string Status { get; set; }
        internal int MinimumStack { get; set; }
        internal List<RecycleMaterial> Materials { get; } =
            new List<RecycleMaterial>();
    }
}
