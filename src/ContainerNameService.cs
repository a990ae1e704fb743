/*
 * Stores a custom name for each chest in the chest's ZDO, shows it in hover text and in the
 * open-chest title, and drives a text-input dialog to edit it. RequestRename opens the dialog and
 * sets a static flag. The name is then written by HandleDialogUpdate or by the game's own submit
 * through NameReceiver. IsRenaming reports the dialog as active until it closes and for one frame
 * after. Names are sanitized on both read and write, so what is shown or stored has no tags or
 * control characters and at most 40 characters.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;

namespace Hearthkeeper
{
    internal static class ContainerNameService
    {
        private static readonly FieldInfo ContainerNameField = typeof(InventoryGui).GetField("m_containerName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        private static bool _renameRequested;
        private static Container _renameContainer;
        private static int _blockThroughFrame = -1;
        private const string NameKey = "ZallaTra.Hearthkeeper.name";
        private const int CharacterLimit = 40;

        /// <summary>
        /// Returns empty when the chest has no valid network view or no saved name; empty means
        /// "use the default name" everywhere below.
        /// </summary>
        internal static string GetCustomName(Container container)
        {
            ZNetView view = ContainerRegistry.GetView(container);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null ? Sanitize(zdo.GetString(NameKey, string.Empty)) : string.Empty;
        }

        internal static string DisplayName(Container container)
        {
            string custom = GetCustomName(container);
            if (!string.IsNullOrEmpty(custom)) return custom;
            // The order is custom name, then "Chest" for a null container, then the localized
            // prefab name.
            if (container == null) return "Chest";
            return Localization.instance != null ? Localization.instance.Localize(container.m_name) : container.m_name;
        }

        internal static void RequestRename(Container container)
        {
            if (container == null || TextInput.instance == null) return;
            _renameContainer = container;
            _renameRequested = true;
            // The receiver holds this chest, so its SetText still targets it after
            // _renameContainer is cleared.
            TextInput.instance.RequestText(new NameReceiver(container), "Chest name (blank restores default)", CharacterLimit);
        }

        internal static bool HasActiveDialog => _renameRequested && TextInput.instance != null &&
            TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeInHierarchy;

        // Escape cancels the rename dialog; Return or keypad Enter confirms it.
        internal static bool HandleDialogUpdate()
        {
            // Returns true whenever the dialog is open, whether or not a key was handled this
            // frame.
            if (!HasActiveDialog) return false;
            if (Input.GetKeyDown(KeyCode.Escape)) CompleteDialog(false);
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) CompleteDialog(true);
            return true;
        }

        internal static void CompleteDialog(bool confirm)
        {
            if (!HasActiveDialog) return;
            TextInput input = TextInput.instance;
            // An Escape pressed in the same frame overrides a confirm. The two queued TextInput
            // fields are cleared by reflection before hiding, and skipped if they do not exist.
            if (confirm && !Input.GetKeyDown(KeyCode.Escape)) SetCustomName(_renameContainer, input.m_inputField.text);
            AccessTools.Field(typeof(TextInput), "m_queuedSign")?.SetValue(input, null);
            AccessTools.Field(typeof(TextInput), "m_bShouldHideNextFrame")?.SetValue(input, false);
            input.Hide();
        }

        internal static bool IsRenaming()
        {
            Player player = Player.m_localPlayer;
            // Death, a teleport or a cutscene abandons a pending rename and clears any frame
            // block.
            if (player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene())
            {
                _renameRequested = false; _blockThroughFrame = -1; return false;
            }
            if (_renameRequested)
            {
                TextInput input = TextInput.instance;
                // While the flag is set, a closed panel ends the rename here, so renaming also
                // stops when the dialog was closed some other way.
                if (input != null && input.m_panel != null && input.m_panel.activeInHierarchy) return true;
                FinishRename();
            }
            return Time.frameCount <= _blockThroughFrame;
        }

        internal static void FinishRename()
        {
            if (!_renameRequested) return;
            _renameRequested = false; _renameContainer = null;
            // Keeps IsRenaming true through the next frame: a rename that closes at frame 100
            // reports renaming through frame 101.
            _blockThroughFrame = Time.frameCount + 1;
        }

        internal static bool SetCustomName(Container container, string value)
        {
            ZNetView view = ContainerRegistry.GetView(container);
            if (view == null || !view.IsValid()) return false;
            // Writing needs ownership of the ZDO; if the claim has not taken effect, nothing is
            // written and false is returned.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner() || view.GetZDO() == null) return false;
            // A blank value is stored as empty text, which readers treat as no custom name, so the
            // default returns.
            view.GetZDO().Set(NameKey, Sanitize(value));
            ApplyOpenContainerTitle(container);
            return true;
        }

        internal static void ApplyOpenContainerTitle(Container container)
        {
            if (container == null || InventoryGui.instance == null || ContainerNameField == null) return;
            object label = ContainerNameField.GetValue(InventoryGui.instance);
            // The title label is read and written by reflection, through any writable "text"
            // property.
            PropertyInfo text = label == null ? null : label.GetType().GetProperty("text");
            if (text != null && text.CanWrite) text.SetValue(label, DisplayName(container), null);
        }

        internal static void ApplyHoverName(Container container, ref string result)
        {
            string custom = GetCustomName(container);
            if (!string.IsNullOrEmpty(custom)) result = custom;
        }

        internal static void ApplyHoverText(Container container, ref string result)
        {
            string custom = GetCustomName(container);
            if (string.IsNullOrEmpty(custom) || string.IsNullOrEmpty(result)) return;
            // If the hover text begins with the localized default name, only that prefix is
            // swapped: "Chest\n[E] Open" with the custom name "Ore" becomes "Ore\n[E] Open".
            // Otherwise the first line is replaced, or the whole text when it has only one line.
            string original = container == null ? string.Empty : Localization.instance == null ? container.m_name : Localization.instance.Localize(container.m_name);
            if (!string.IsNullOrEmpty(original) && result.StartsWith(original, StringComparison.Ordinal)) result = custom + result.Substring(original.Length);
            else { int lineBreak = result.IndexOf('\n'); result = lineBreak >= 0 ? custom + result.Substring(lineBreak) : custom; }
        }

        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder builder = new StringBuilder(Math.Min(value.Length, CharacterLimit));
            bool tag = false;
            // Text from '<' to the next '>' is dropped, so "<b>Ore</b>" becomes "Ore" and an
            // unclosed '<' drops everything after it. The 40-character cap applies before
            // trimming, so the result can be shorter.
            for (int index = 0; index < value.Length && builder.Length < CharacterLimit; index++)
            {
                char c = value[index];
                if (c == '<') tag = true;
                else if (c == '>') tag = false;
                else if (!tag && !char.IsControl(c)) builder.Append(c);
            }
            return builder.ToString().Trim();
        }

        private sealed class NameReceiver : TextReceiver
        {
            private readonly Container _container;
            internal NameReceiver(Container container) { _container = container; }
            public string GetText() { return ContainerNameService.GetCustomName(_container); }
            public void SetText(string text) { ContainerNameService.SetCustomName(_container, text); }
        }
    }

    /// <summary>
    /// Shows a chest's custom name where the game shows its name, and opens the rename dialog on
    /// Left Alt + Use.
    /// </summary>
    [HarmonyPatch]
    internal static class ContainerNamePatches
    {
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
        [HarmonyPostfix]
        private static void HoverName(Container __instance, ref string __result)
        {
            ContainerNameService.ApplyHoverName(__instance, ref __result);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        private static void HoverText(Container __instance, ref string __result)
        {
            ContainerNameService.ApplyHoverText(__instance, ref __result);
        }

        // The game writes the open chest's name into the panel title each frame; the custom name
        // replaces it.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPostfix]
        private static void OpenTitle(Container ___m_currentContainer)
        {
            if (___m_currentContainer != null) ContainerNameService.ApplyOpenContainerTitle(___m_currentContainer);
        }

        // Left Alt held while the local player uses one of Hearthkeeper's chests opens the rename
        // dialog instead of the chest. Chests the player may not open keep the game's refusal.
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPrefix]
        private static bool Rename(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            Player player = Player.m_localPlayer;
            // If any check fails, this returns true and the game's own Interact runs; otherwise
            // the original is skipped and the use is reported as handled.
            if (!HearthkeeperPlugin.Enabled.Value || !Input.GetKey(KeyCode.LeftAlt) || hold || player == null || character != player
                || !HearthkeeperPlugin.IsAllowedPrefab(ContainerRegistry.PrefabName(__instance))
                || !__instance.CheckAccess(player.GetPlayerID())) return true;
            ContainerNameService.RequestRename(__instance);
            __result = true;
            return false;
        }
    }
}
