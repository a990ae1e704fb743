/*
 * Reads per-slot BepInEx keyboard shortcuts from the plugin config and acts on the dedicated Main
 * Hand, Off Hand and Aux cells when one is pressed. Numbers 1 and 2 map to columns 6 and 7 of the
 * equipment row, and numbers 3 onward to Aux columns 0 onward. Update handles at most one pressed
 * number per call: it consumes Aux consumables, toggles selectable Aux ammo, or toggles equippable
 * items with native presentation. ValidateHotkeyConflicts marks later duplicate bindings as
 * disabled and builds a summary. Those marks feed both Update and a prefix on Player.UseHotbarItem
 * that skips native hotbar slots 1–8 while an active dedicated binding on the same digit key is
 * held.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Direct hotkeys for the dedicated Main/Off-hand/Aux storage. They are
    /// intentionally separate from native Equip bindings because that native
    /// controller is generic one-key equipment, not a row controller.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedSlotHotkeys
    {
        /// <summary>
        /// Indexed by hotkey number, with index 0 unused. Eleven entries cover numbers 1 to 10,
        /// that is Main, Off and up to eight Aux slots.
        /// </summary>
        private static readonly bool[] _hotkeyConflicts = new bool[11];
        private static string _hotkeyConflictSummary = string.Empty;

        /// <summary>
        /// Main and Off plus one number per Aux slot; for example, four Aux slots make numbers 1 to
        /// 6 active.
        /// </summary>
        private static int ActiveHotkeyNumberCount =>
            2 + DedicatedSlots.AuxiliarySlotCount;

        /// <summary>
        /// Empty after a validation that found no duplicate bindings.
        /// </summary>
        internal static bool HasHotkeyConflicts =>
            !string.IsNullOrEmpty(_hotkeyConflictSummary);

        internal static string HotkeyConflictSummary => _hotkeyConflictSummary;

        internal static void Update(Player player)
        {
            if (player == null || !HearthkeeperPlugin.DedicatedSlotsActive)
                return;

            // Each branch below returns, so only the lowest pressed number acts in a given call,
            // even an empty slot; pressing Aux 1 and Aux 2 together acts only on Aux 1.
            for (int number = 1; number <= ActiveHotkeyNumberCount; number++)
            {
                if (!HotkeyDownForNumber(number))
                    continue;

                var cell = CellForNumber(number);
                var inventory = DedicatedSlots.Inventory;
                var item = inventory.GetItemAt(cell.x, cell.y);
                var name = NameForNumber(number);
                if (item == null)
                {
                    Squirrel.LogDedicatedHotkey(
                        "Dedicated slot hotkey: " + name + " is empty.");
                    return;
                }

                // Aux consumables are used through UseItem. Success is then inferred by comparing
                // the slot before and after, not taken from a returned value.
                if (cell.y == DedicatedSlots.AuxiliaryRow &&
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    int oldStack = item.m_stack;
                    player.UseItem(inventory, item, true);
                    // Example: a stack of 3 dropping to 2 counts as success, and so does using the
                    // last unit, which removes the item from the inventory.
                    bool success = !inventory.ContainsItem(item) || item.m_stack < oldStack;
                    Squirrel.LogDedicatedHotkey(
                        "Dedicated slot hotkey consume: " + name + " -> " + item.m_shared.m_name +
                        ", success=" + success);
                    return;
                }

                if (cell.y == DedicatedSlots.AuxiliaryRow && DedicatedAmmoBridge.IsSelectableDedicatedAmmo(item))
                {
                    // Captured before the toggle so the log names the direction that was
                    // attempted.
                    bool wasSelected = player.IsItemEquiped(item);
                    bool success = DedicatedAmmoBridge.TryToggleSelectedAmmo(player, item);
                    Squirrel.LogDedicatedHotkey(
                        "Dedicated slot hotkey ammo " + (wasSelected ? "unequip: " : "select: ") + name +
                        " -> " + item.m_shared.m_name + ", success=" + success);
                    return;
                }

                // Items the equip bridge rejects are only logged and otherwise left untouched.
                if (!WearableEquipBridge.CanEquipFromDedicatedSlot(item))
                {
                    Squirrel.LogDedicatedHotkey(
                        "Dedicated slot hotkey: " + name + " contains a non-hand item; no action yet.");
                    return;
                }

                bool wasEquipped = player.IsItemEquiped(item);
                // Main, Off and remaining Aux items toggle through the equip bridge; the equipped
                // state read just before only shapes the log line.
                bool handled = WearableEquipBridge.TryToggleWithNativePresentation(player, item);
                Squirrel.LogDedicatedHotkey(
                    "Dedicated slot hotkey " + (wasEquipped ? "unequip: " : "equip: ") + name +
                    " -> " + item.m_shared.m_name + ", success=" + handled);
                return;
            }
        }

        private static bool TryGetHotkeyForNumber(int number, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            if (number == 1)
            {
                if (HearthkeeperPlugin.MainHandKeyChoice == null ||
                    HearthkeeperPlugin.MainHandModifierChoice == null)
                    return false;
                shortcut = HotkeyConfigOptions.BuildShortcut(
                    HearthkeeperPlugin.MainHandKeyChoice.Value,
                    HearthkeeperPlugin.MainHandModifierChoice.Value);
                return true;
            }

            if (number == 2)
            {
                if (HearthkeeperPlugin.OffHandKeyChoice == null ||
                    HearthkeeperPlugin.OffHandModifierChoice == null)
                    return false;
                shortcut = HotkeyConfigOptions.BuildShortcut(
                    HearthkeeperPlugin.OffHandKeyChoice.Value,
                    HearthkeeperPlugin.OffHandModifierChoice.Value);
                return true;
            }

            // Number 3 becomes Aux index 0. An index past the config arrays, or a null entry,
            // yields no shortcut.
            int auxIndex = number - 3;
            if (auxIndex < 0 || auxIndex >= HearthkeeperPlugin.AuxiliaryKeyChoices.Length)
                return false;
            if (HearthkeeperPlugin.AuxiliaryKeyChoices[auxIndex] == null ||
                HearthkeeperPlugin.AuxiliaryModifierChoices[auxIndex] == null)
                return false;
            shortcut = HotkeyConfigOptions.BuildShortcut(
                HearthkeeperPlugin.AuxiliaryKeyChoices[auxIndex].Value,
                HearthkeeperPlugin.AuxiliaryModifierChoices[auxIndex].Value);
            return true;
        }

        private static bool HotkeyDownForNumber(int number)
        {
            // Numbers outside the conflict table never fire, and a number marked as a duplicate is
            // treated as never pressed.
            if (number < 1 || number >= _hotkeyConflicts.Length)
                return false;
            if (_hotkeyConflicts[number])
                return false;
            return TryGetHotkeyForNumber(number, out var shortcut) && shortcut.IsDown();
        }

        internal static string GetDisplayLabelForNumber(int number)
        {
            // An unresolved or unbound shortcut gives an empty label. Example: LeftShift with
            // Alpha3 gives "LS+3", and Keypad4 alone gives "KP4".
            if (!TryGetHotkeyForNumber(number, out var shortcut) || shortcut.MainKey == KeyCode.None)
                return string.Empty;

            string prefix = string.Empty;
            foreach (var modifier in shortcut.Modifiers)
            {
                var modifierLabel = CompactKeyLabel(modifier);
                if (string.IsNullOrEmpty(modifierLabel))
                    continue;
                if (!string.IsNullOrEmpty(prefix))
                    prefix += "+";
                prefix += modifierLabel;
            }

            var mainLabel = CompactKeyLabel(shortcut.MainKey);
            return string.IsNullOrEmpty(prefix) ? mainLabel : prefix + "+" + mainLabel;
        }

        private static string CompactKeyLabel(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: return "LS";
                case KeyCode.RightShift: return "RS";
                case KeyCode.LeftControl: return "LC";
                case KeyCode.RightControl: return "RC";
                case KeyCode.LeftAlt: return "LA";
                case KeyCode.RightAlt: return "RA";
                case KeyCode.Keypad0: return "KP0";
                case KeyCode.Keypad1: return "KP1";
                case KeyCode.Keypad2: return "KP2";
                case KeyCode.Keypad3: return "KP3";
                case KeyCode.Keypad4: return "KP4";
                case KeyCode.Keypad5: return "KP5";
                case KeyCode.Keypad6: return "KP6";
                case KeyCode.Keypad7: return "KP7";
                case KeyCode.Keypad8: return "KP8";
                case KeyCode.Keypad9: return "KP9";
                case KeyCode.KeypadPlus: return "KP+";
                case KeyCode.KeypadMinus: return "KP-";
                case KeyCode.KeypadMultiply: return "KP*";
                case KeyCode.KeypadDivide: return "KP/";
                case KeyCode.KeypadPeriod: return "KP.";
                case KeyCode.KeypadEnter: return "KP Enter";
                default:
                    var raw = key.ToString();
                    // Strips the Alpha prefix so digit keys show as a bare digit, for example
                    // Alpha5 becomes "5"; other names such as F1 pass through unchanged.
                    return raw.StartsWith("Alpha") ? raw.Substring("Alpha".Length) : raw;
            }
        }

        internal static void ValidateHotkeyConflicts()
        {
            // Marks and summary are rebuilt from scratch, so a conflict that has since been
            // resolved stops disabling its key.
            _hotkeyConflictSummary = string.Empty;
            for (int i = 1; i < _hotkeyConflicts.Length; i++)
                _hotkeyConflicts[i] = false;

            for (int first = 1; first <= ActiveHotkeyNumberCount; first++)
            {
                // A binding with no main key is skipped, so unbound slots never conflict with each
                // other. A number already marked as a duplicate is not used as the first binding.
                // Example: with 1, 3 and 4 bound alike, the pass for 1 marks 3 and 4, and 3 is
                // then skipped.
                if (!TryGetHotkeyForNumber(first, out var firstShortcut) ||
                    firstShortcut.MainKey == KeyCode.None || _hotkeyConflicts[first])
                    continue;

                for (int second = first + 1; second <= ActiveHotkeyNumberCount; second++)
                {
                    if (!TryGetHotkeyForNumber(second, out var secondShortcut) ||
                        !firstShortcut.Equals(secondShortcut))
                        continue;

                    // Only the higher number is disabled; the lower-numbered slot keeps the
                    // binding and stays active.
                    _hotkeyConflicts[second] = true;
                    var message = NameForNumber(first) + " and " + NameForNumber(second) +
                        " are both bound to " + firstShortcut + ". " +
                        NameForNumber(second) + " is disabled until the conflict is resolved.";
                    if (!string.IsNullOrEmpty(_hotkeyConflictSummary))
                        _hotkeyConflictSummary += "\n";
                    _hotkeyConflictSummary += message;
                    HearthkeeperPlugin.Log?.LogWarning("Hearthkeeper hotkey conflict: " + message);
                }
            }
        }

        private static bool ShouldSuppressVanillaHotbar(int hotbarIndex)
        {
            // Only native hotbar indices 1 to 8 map to digit keys; any other index is never
            // suppressed.
            var key = NumberKey(hotbarIndex);
            if (key == KeyCode.None)
                return false;

            // Suppress native hotbar handling while an active dedicated
            // binding on the same key is held. A binding disabled as a duplicate is not active.
            for (int number = 1; number <= ActiveHotkeyNumberCount; number++)
            {
                // Matches on the main key while the whole shortcut is down. For example, a
                // dedicated Shift+1 binding suppresses native hotbar 1 only while Shift is held,
                // and plain 1 still reaches the hotbar.
                if (!_hotkeyConflicts[number] &&
                    TryGetHotkeyForNumber(number, out var shortcut) &&
                    shortcut.MainKey == key && shortcut.IsDown())
                {
                    return true;
                }
            }

            return false;
        }

        private static Vector2i CellForNumber(int number)
        {
            // Fixed cells: Main Hand is column 6 and Off Hand column 7 of the equipment row;
            // number 5 maps to Aux column 2.
            if (number == 1)
                return new Vector2i(6, DedicatedSlots.EquipmentRow);
            if (number == 2)
                return new Vector2i(7, DedicatedSlots.EquipmentRow);
            return new Vector2i(number - 3, DedicatedSlots.AuxiliaryRow);
        }

        private static string NameForNumber(int number)
        {
            if (number == 1)
                return "Main Hand";
            if (number == 2)
                return "Off Hand";
            // Aux names count from 1, so number 3 is "Aux 1".
            return "Aux " + (number - 2);
        }

        private static KeyCode NumberKey(int number)
        {
            switch (number)
            {
                case 1: return KeyCode.Alpha1;
                case 2: return KeyCode.Alpha2;
                case 3: return KeyCode.Alpha3;
                case 4: return KeyCode.Alpha4;
                case 5: return KeyCode.Alpha5;
                case 6: return KeyCode.Alpha6;
                case 7: return KeyCode.Alpha7;
                case 8: return KeyCode.Alpha8;
                default: return KeyCode.None;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
        [HarmonyPrefix]
        private static bool SuppressVanillaHotbar(Player __instance, int index)
        {
            // Returning true lets native UseHotbarItem run. Only the local player, an enabled
            // plugin with active dedicated slots, and a digit hotbar index can lead to false,
            // which skips it.
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer))
                return true;
            if (!HearthkeeperPlugin.Enabled.Value)
                return true;
            if (!HearthkeeperPlugin.DedicatedSlotsActive)
                return true;
            if (index < 1 || index > 8)
                return true;
            return !ShouldSuppressVanillaHotbar(index);
        }
    }
}
