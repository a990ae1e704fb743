/*
 * Creates a compact action button and restyles it to match the inventory screen's stack-all
 * button. Child graphics other than frame images are hidden. The root image gets a copy of the
 * stack-all background and its transition settings. A gold chest icon is laid over the result
 * before tooltips are bound. Create needs the stack-all button to already have an Image with a
 * sprite, or it throws.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

/// <summary>
/// Restyles compact action buttons with the native stack-all button background,
/// keeping only frame graphics and adding a gold chest icon on top.
/// </summary>
internal static class PlayerActionVisuals
{
    internal static Button Create(InventoryGui gui, Transform parent, string name, ActionIcon icon, Action clicked)
    {
        var button = CompactActionButtons.Create(gui, parent, name, icon, clicked);
        var background = gui.m_stackAllButton.targetGraphic as Image;
        // Every copy step below reads from this image, so without it the method fails instead of
        // building a button with no background.
        if (background == null || background.sprite == null) throw new InvalidOperationException("Native ash button background unavailable.");
        foreach (var graphic in button.GetComponentsInChildren<Graphic>(true))
        {
            // Raycasts are cleared on every child, so only the root image restored below takes
            // clicks.
            graphic.raycastTarget = false;
            // Only Image children that IsFrame accepts stay visible. Text and other non-Image
            // graphics are always hidden.
            graphic.enabled = graphic is Image existing && IsFrame(existing);
        }
        // The root image is reused if the compact button already has one. That image may have been
        // disabled by the loop above, which is why enabled is set back to true.
        var replacement = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
        replacement.sprite = background.sprite;
        replacement.overrideSprite = null;
        replacement.material = background.material;
        replacement.color = background.color;
        replacement.type = background.type;
        replacement.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
        replacement.preserveAspect = false; replacement.raycastTarget = true; replacement.enabled = true;
        button.targetGraphic = replacement;
        button.transition = gui.m_stackAllButton.transition;
        button.colors = gui.m_stackAllButton.colors;
        button.spriteState = gui.m_stackAllButton.spriteState;

        var icons = new GameObject("Hearthkeeper_GoldIcon", typeof(RectTransform), typeof(GoldChestIcon));
        icons.transform.SetParent(button.transform, false);
        var objectRect = (RectTransform)icons.transform;
        objectRect.anchorMin = Vector2.zero; objectRect.anchorMax = Vector2.one;
        // The icon fills the button minus a 5-unit inset on every side.
        objectRect.offsetMin = new Vector2(5f, 5f); objectRect.offsetMax = new Vector2(-5f, -5f);
        icons.GetComponent<GoldChestIcon>().Initialize(icon);
        CompactButtonTooltips.Bind(gui, button);
        return button;
    }

    private static bool IsFrame(Image image)
    {
        if (image.sprite == null) return false;
        // Object and sprite names are joined, so a match in either one counts. Exclusion words are
        // checked first and win: a sprite named "frame_icon" is rejected.
        string name = (image.name + " " + image.sprite.name).ToLowerInvariant();
        if (name.Contains("hammer") || name.Contains("repair") || name.Contains("icon") || name.Contains("glow")) return false;
        return name.Contains("frame") || name.Contains("border") || name.Contains("bkg") || name.Contains("background");
    }
}
