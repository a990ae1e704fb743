/*
 * Shortens stack labels in the inventory grid and the hotbar once a count or its maximum reaches
 * 1000, rewriting them as count and maximum in K or M form. Both Harmony postfixes run after the
 * game has drawn its own labels, so they only overwrite text the game has already set. Both skip
 * items whose maximum stack is 1 or less. Each patch passes one sample to
 * Squirrel.LogCompactStackDisplay and stops calling it once that call returns true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    internal static class CompactStackFormatter
    {
        /// <summary>
        /// Values under 1000, negatives included, stay as plain digits.
        /// </summary>
        internal static string Format(int amount) =>
            amount >= 1000000 ? FormatUnit(amount, 1000000, "M") :
            amount >= 1000 ? FormatUnit(amount, 1000, "K") : amount.ToString();

        private static string FormatUnit(int amount, int divisor, string suffix)
        {
            // One decimal is kept, truncated and not rounded. 12,345 gives 12 and 345 / 100 = 3,
            // so "12.3K"; 1,999,999 gives "1.9M"; 2,000 has decimal 0 and prints "2K".
            int whole = amount / divisor;
            int decimals = amount % divisor / (divisor / 10);
            return decimals <= 0 ? whole + suffix : whole + "." + decimals + suffix;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui", new[] { typeof(Player), typeof(ItemDrop.ItemData) })]
    internal static class CompactInventoryStackDisplay
    {
        private static bool _debugLogged;

        [HarmonyPostfix]
        private static void Postfix(InventoryGrid __instance, List<InventoryElement> ___m_elements)
        {
            if (!HearthkeeperPlugin.StackSizesEnabled.Value || __instance == null || ___m_elements == null) return;
            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;
            int width = inventory.GetWidth();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 1) continue;
                // Elements are in row-major order, so with width 8 the item at (3, 2) uses element
                // 19; positions outside the list are skipped.
                int slot = item.m_gridPos.y * width + item.m_gridPos.x;
                if (slot < 0 || slot >= ___m_elements.Count) continue;
                InventoryElement element = ___m_elements[slot];
                if (element == null || element.m_amount == null) continue;
                int count = item.m_stack, maximum = item.m_shared.m_maxStackSize;
                // When both numbers are below 1000, the game's own label is left unchanged.
                if (count < 1000 && maximum < 1000) continue;
                string text = CompactStackFormatter.Format(count) + "/" + CompactStackFormatter.Format(maximum);
                element.m_amount.text = text;
                if (!_debugLogged) _debugLogged = Squirrel.LogCompactStackDisplay("inventory", count, maximum, text);
            }
        }
    }

    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons", new[] { typeof(Player) })]
    internal static class CompactHotbarStackDisplay
    {
        private static readonly System.Reflection.FieldInfo ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static Type _elementType;
        private static System.Reflection.FieldInfo _amountField;
        private static bool _debugLogged;

        [HarmonyPostfix]
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            if (!HearthkeeperPlugin.StackSizesEnabled.Value || __instance == null || player == null ||
                ElementsField == null || !(ElementsField.GetValue(__instance) is System.Collections.IList elements)) return;
            List<ItemDrop.ItemData> bound = new List<ItemDrop.ItemData>();
            player.GetInventory().GetBoundItems(bound);
            foreach (ItemDrop.ItemData item in bound)
            {
                if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 1) continue;
                // Only the grid column picks the hotbar element; the row is ignored.
                int slot = item.m_gridPos.x;
                if (slot < 0 || slot >= elements.Count || elements[slot] == null) continue;
                // The element type and its m_amount field are found by reflection once, and looked
                // up again only when the element type changes.
                if (_elementType != elements[slot].GetType()) { _elementType = elements[slot].GetType(); _amountField = AccessTools.Field(_elementType, "m_amount"); }
                if (_amountField == null || !(_amountField.GetValue(elements[slot]) is TMPro.TMP_Text text) || text == null) continue;
                int count = item.m_stack, maximum = item.m_shared.m_maxStackSize;
                if (count < 1000 && maximum < 1000) continue;
                // Unlike the inventory grid, the hotbar puts spaces around the slash, as in "1.2K
                // / 5K".
                string value = CompactStackFormatter.Format(count) + " / " + CompactStackFormatter.Format(maximum);
                text.text = value;
                if (!_debugLogged) _debugLogged = Squirrel.LogCompactStackDisplay("hotbar", count, maximum, value);
            }
        }
    }
}
