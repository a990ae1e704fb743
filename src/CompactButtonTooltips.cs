/*
 * Gives a button a hover tooltip by borrowing a tooltip prefab from the inventory GUI, and later
 * sets its body text. Bind and Set both catch any exception, disable only the tooltip and log a
 * warning, so a tooltip failure never takes away the button's click handling. Bind must run before
 * Set, and Set does nothing on a button whose tooltip is missing, disabled or has no prefab.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hearthkeeper
{
    internal static class CompactButtonTooltips
    {
        internal static void Bind(InventoryGui gui, Button button)
        {
            try { BindCore(gui, button); }
            catch (Exception ex) { DisableFailedTooltip(button, ex); }
        }

        private static void BindCore(InventoryGui gui, Button button)
        {
            // Only the button's own graphic receives hover raycasts.
            foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            Graphic target = button.GetComponent<Graphic>();
            if (target == null) { Image transparent = button.gameObject.AddComponent<Image>(); transparent.color = Color.clear; target = transparent; }
            target.enabled = true; target.raycastTarget = true;

            UITooltip tooltip = button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>();
            // The tooltip stays disabled while its fields are reset and a prefab is sought. If
            // none is found, the throw below leaves it disabled and Bind's catch logs the failure.
            tooltip.enabled = false;
            foreach (UITooltip clone in button.GetComponentsInChildren<UITooltip>(true)) if (clone != tooltip) clone.enabled = false;
            tooltip.m_gamepadFocusObject = null; tooltip.m_topic = ""; tooltip.m_text = "";
            tooltip.m_tooltipPrefab = FindTooltip(gui);
            if (tooltip.m_tooltipPrefab == null) throw new InvalidOperationException("Native tooltip with a Text body unavailable.");
            tooltip.enabled = true;
        }

        private static GameObject FindTooltip(InventoryGui gui)
        {
            GameObject value = ValidTooltip(gui.m_craftButton != null ? gui.m_craftButton.GetComponent<UITooltip>() : null);
            if (value != null) return value;
            if (gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null)
            {
                value = ValidTooltip(gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true));
                if (value != null) return value;
            }
            foreach (UITooltip candidate in gui.GetComponentsInChildren<UITooltip>(true))
            {
                value = ValidTooltip(candidate);
                if (value != null) return value;
            }
            return null;
        }

        private static GameObject ValidTooltip(UITooltip source)
        {
            // A prefab qualifies only if one of its TMP text children is named "Text" and has a
            // font assigned.
            if (source == null || source.m_tooltipPrefab == null) return null;
            TMPro.TMP_Text[] texts = source.m_tooltipPrefab.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++) if (texts[i].name == "Text" && texts[i].font != null) return source.m_tooltipPrefab;
            return null;
        }

        internal static void Set(Component button, string text)
        {
            if (button == null) return;
            try
            {
                UITooltip tooltip = button.GetComponent<UITooltip>();
                if (tooltip == null || !tooltip.enabled || tooltip.m_tooltipPrefab == null) return;
                // The topic is left empty, so the given text shows as the body.
                tooltip.Set("", text, null, default);
            }
            catch (Exception ex) { DisableFailedTooltip(button, ex); }
        }

        private static void DisableFailedTooltip(Component button, Exception ex)
        {
            if (button == null) return;
            UITooltip tooltip = button.GetComponent<UITooltip>();
            if (tooltip != null) tooltip.enabled = false;
            HearthkeeperPlugin.Log.LogWarning($"Compact tooltip disabled for {button.name}; button interaction retained. {ex.GetType().Name}: {ex.Message}");
        }
    }
}
