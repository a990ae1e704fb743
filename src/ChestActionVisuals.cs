/*
 * Builds a compact chest action button and restyles it after the inventory screen's native
 * stack-all button. The native background, transition and colours replace the button's own look.
 * Among its child graphics only frame art stays visible, and a gold icon is laid over it. The
 * native background sprite is required; without it creation throws.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal static class ChestActionVisuals
{
    internal static Button Create(InventoryGui gui, Transform parent, string name,
        ActionIcon icon, System.Action clicked)
    {
        Button button = CompactActionButtons.Create(gui, parent, name, icon, clicked);
        Image ash = gui.m_stackAllButton.targetGraphic as Image;
        if (ash == null || ash.sprite == null)
            throw new System.InvalidOperationException("Native ash button background unavailable.");

        // Child graphics never raycast; only frame art stays visible.
        foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true))
        {
            // GetComponentsInChildren includes the button's own Image, so the root may be disabled
            // here; it is re-enabled below.
            graphic.raycastTarget = false;
            graphic.enabled = graphic is Image visual && IsFrame(visual);
        }
        Image target = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
        target.sprite = ash.sprite;
        target.overrideSprite = null;
        target.material = ash.material;
        target.color = ash.color;
        target.type = ash.type;
        target.pixelsPerUnitMultiplier = ash.pixelsPerUnitMultiplier;
        target.preserveAspect = false;
        target.raycastTarget = true;
        target.enabled = true;
        // The root Image becomes the only raycast target and the graphic the copied transition
        // tints.
        button.targetGraphic = target;
        button.transition = gui.m_stackAllButton.transition;
        button.colors = gui.m_stackAllButton.colors;
        button.spriteState = gui.m_stackAllButton.spriteState;

        GameObject iconObject = new("Hearthkeeper_GoldIcon", typeof(RectTransform), typeof(GoldChestIcon));
        iconObject.transform.SetParent(button.transform, false);
        RectTransform rect = (RectTransform)iconObject.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        // The icon stretches over the button, inset 7 units on each side.
        rect.offsetMin = new Vector2(7f, 7f); rect.offsetMax = new Vector2(-7f, -7f);
        iconObject.GetComponent<GoldChestIcon>().Initialize(icon);
        CompactButtonTooltips.Bind(gui, button);
        return button;
    }

    private static bool IsFrame(Image image)
    {
        if (image.sprite == null) return false;
        string names = (image.name + " " + image.sprite.name).ToLowerInvariant();
        // Exclusion words win: an image named IconFrame is hidden even though it contains frame,
        // while one named Border is kept.
        if (names.Contains("hammer") || names.Contains("repair") || names.Contains("icon")
            || names.Contains("glow")) return false;
        return names.Contains("frame") || names.Contains("border")
            || names.Contains("bkg") || names.Contains("background");
    }
}
