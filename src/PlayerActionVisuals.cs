/*
 * Builds compact action buttons that copy the look of the game's Stack All button. It takes a
 * button from CompactActionButtons.Create, hides every child graphic except frame-like images and
 * disables raycasts on all of them. It then copies the Stack All background sprite and the
 * button's transition, colors and sprite state. Last, it stretches a gold icon over the button and
 * binds the shared tooltip.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal static class PlayerActionVisuals
{
    // Styles a compact action button after the native Stack All button and
    // draws a gold icon on top.
    internal static Button Create(
        InventoryGui gui, Transform parent, string name,
        ActionIcon icon, Action clicked)
    {
        Button instance = CompactActionButtons.Create(
            gui, parent, name, icon, clicked);
        // Stack All supplies the sprite, material, tint and slicing that the background copies
        // below.
        Image template = gui.m_stackAllButton.targetGraphic as Image;
        if (template == null || template.sprite == null)
        {
            // Throws when there is no sprite to copy, rather than building a button without the
            // native background.
            throw new InvalidOperationException(
                "Native ash button background unavailable.");
        }

        // Child graphics never catch raycasts; only frame images stay visible.
        foreach (Graphic graphic in
                instance.GetComponentsInChildren<Graphic>(true))
        {
            // With child raycasts off, the background set below is the only graphic that receives
            // clicks.
            graphic.raycastTarget = false;
            Image nativeLayer = graphic as Image;
            graphic.enabled = nativeLayer != null && IsFrame(nativeLayer);
        }
        Image background = instance.GetComponent<Image>() ??
            instance.gameObject.AddComponent<Image>();
        background.sprite = template.sprite;
        // Clearing overrideSprite makes the copied sprite the one that is drawn.
        background.overrideSprite = null;
        background.material = template.material;
        background.color = template.color;
        background.type = template.type;
        background.pixelsPerUnitMultiplier =
            template.pixelsPerUnitMultiplier;
        background.preserveAspect = false;
        background.raycastTarget = true; // reserve the whole native footprint
        background.enabled = true;
        // Making the background the target graphic lets the copied transition and colors tint it
        // on hover and press, as they do on Stack All.
        instance.targetGraphic = background;
        instance.transition = gui.m_stackAllButton.transition;
        instance.colors = gui.m_stackAllButton.colors;
        instance.spriteState = gui.m_stackAllButton.spriteState;
        GameObject goldObject = new(
            "Hearthkeeper_GoldIcon", typeof(RectTransform),
            typeof(GoldChestIcon));
        goldObject.transform.SetParent(instance.transform, false);
        RectTransform iconRect = (RectTransform)goldObject.transform;
        iconRect.anchorMin = Vector2.zero;
        iconRect.anchorMax = Vector2.one;
        // A 5-unit inset on each side; a button 40 units wide leaves an icon area 30 units wide.
        iconRect.offsetMin = new Vector2(5f, 5f);
        iconRect.offsetMax = new Vector2(-5f, -5f);
        // The icon is added after the background so it is drawn above it.
        goldObject.GetComponent<GoldChestIcon>().Initialize(icon);
        CompactButtonTooltips.Bind(gui, instance);
        return instance;
    }

    /// <summary>
    /// Tests the image name and sprite name together. The exclusion words are checked first, so
    /// "ButtonFrame" with sprite "icon_frame" contains "icon" and is hidden even though it also
    /// contains "frame".
    /// </summary>
    private static bool IsFrame(Image image)
    {
        if (image.sprite == null)
        {
            return false;
        }

        string name = (image.name + " " + image.sprite.name).ToLowerInvariant();
        if (name.Contains("hammer") || name.Contains("repair") ||
            name.Contains("icon") || name.Contains("glow"))
        {
            return false;
        }
        return name.Contains("frame") || name.Contains("border") ||
               name.Contains("bkg") || name.Contains("background");
    }
}
