/*
 * Builds small square icon buttons by cloning the inventory GUI's repair button, stripping its
 * text and layout behavior, and giving it an item or piece icon and a borrowed tooltip prefab.
 * Arrange stacks a root's Button children top-down in one fixed-width column, and
 * AnchorChestColumn pins that column to a panel's top-right corner, shrinking the buttons so five
 * fit. Create needs an InventoryGui whose repair button is set. Tooltip then writes text into the
 * UITooltip that Create left on the button.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hearthkeeper
{
    internal static class CompactActionButtons
    {
        internal const float Size = 40f;
        internal const float Gap = 4f;
        internal const float RightMargin = 8f;
        internal const float TopInset = 54f;
        internal const float GridGap = 6f;
        internal const int ChestButtonCount = 5;

        /// <summary>
        /// Total column height is the buttons plus the gaps between them: 5 buttons at 40 give 200
        /// + 4 × 4 = 216, and zero or one button adds no gap.
        /// </summary>
        internal static float Height(int count, float size = Size) => count * size + Math.Max(0, count - 1) * Gap;

        internal static Button Create(InventoryGui gui, Transform parent, string name, ActionIcon action, Action clicked)
        {
            if (gui.m_repairButton == null)
                throw new InvalidOperationException("Native repair-button template unavailable.");

            Button b = UnityEngine.Object.Instantiate(gui.m_repairButton, parent, false);
            b.name = "Hearthkeeper_" + name;
            // A fresh click event drops every listener copied from the repair button, so a click
            // on the clone runs only the given callback.
            b.onClick = new Button.ButtonClickedEvent();
            if (clicked != null) b.onClick.AddListener(() => clicked());
            // Without a callback the button stays visible but cannot be clicked.
            b.interactable = clicked != null;
            b.navigation = new Navigation { mode = Navigation.Mode.Vertical };

            // Fitters and layout groups are switched off so they no longer size the clone; the
            // rects are set by hand below and by Arrange.
            foreach (ContentSizeFitter sizeFitter in b.GetComponentsInChildren<ContentSizeFitter>(true))
                sizeFitter.enabled = false;
            foreach (LayoutGroup layout in b.GetComponentsInChildren<LayoutGroup>(true))
                layout.enabled = false;

            // Hide the native button's persisted label text.
            foreach (TMP_Text label in b.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = "";
                label.enabled = false;
                label.raycastTarget = false;
            }
            foreach (Text label in b.GetComponentsInChildren<Text>(true))
            {
                label.text = "";
                label.enabled = false;
                label.raycastTarget = false;
            }

            Image icon = null;
            // The icon is the first non-background image whose object name or sprite name,
            // lowercased, contains "icon" or "hammer"; if none matches, a new child image is
            // created.
            foreach (Image image in b.GetComponentsInChildren<Image>(true))
            {
                if (image == b.targetGraphic) continue;  // The border graphics also expose a sprite.
                string descriptor = (image.name + " " + (image.sprite != null ? image.sprite.name : "")).ToLowerInvariant();
                if (descriptor.Contains("icon") || descriptor.Contains("hammer"))
                {
                    icon = image;
                    break;
                }
            }
            // Clone controls may contain stretched offsets from the native layout. Fill the new root.
            foreach (RectTransform rt in b.GetComponentsInChildren<RectTransform>(true))
            {
                // The root's own rect is left for Arrange to place, and every descendant is
                // stretched over the whole button.
                if (rt == b.transform) continue;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            if (icon == null)
            {
                GameObject iconObject = new GameObject("ActionIcon", typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(b.transform, false);
                icon = iconObject.GetComponent<Image>();
            }

            // A resolved item or piece icon wins. Otherwise an icon that already has a sprite
            // keeps it, and only a spriteless icon borrows the repair button's first
            // non-background sprite.
            Sprite sprite = ResolveIcon(action);
            if (sprite != null) icon.sprite = sprite;
            else if (icon.sprite == null)
            {
                // Fall back to the first sprite of the native button other than its background.
                foreach (Image image in gui.m_repairButton.GetComponentsInChildren<Image>(true))
                    if (image != gui.m_repairButton.targetGraphic && image.sprite != null)
                    { icon.sprite = image.sprite; break; }
            }
            icon.name = "Hearthkeeper_ActionIcon";
            icon.type = Image.Type.Simple;
            icon.preserveAspect = true;
            icon.color = Color.white;
            icon.raycastTarget = false;
            icon.enabled = true;
            icon.gameObject.SetActive(true);
            // Drawn last so it sits above the border graphics; the 7-unit inset on each side
            // leaves a 26 × 26 icon on a 40-unit button.
            icon.transform.SetAsLastSibling();
            icon.rectTransform.anchorMin = Vector2.zero; icon.rectTransform.anchorMax = Vector2.one;
            icon.rectTransform.offsetMin = new Vector2(7f, 7f);
            icon.rectTransform.offsetMax = new Vector2(-7f, -7f);
            // Only the background graphic catches raycasts, so hover and clicks land on the button
            // and not on the icon or the hidden labels.
            foreach (Graphic graphic in b.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = graphic == b.targetGraphic;

            // Borrow native hover/focus handling.
            UITooltip tooltip = b.GetComponent<UITooltip>() ?? b.gameObject.AddComponent<UITooltip>();
            // A clone with no prefab takes the first tooltip prefab found under the inventory GUI;
            // if none exists, the tooltip stays disabled.
            if (tooltip.m_tooltipPrefab == null)
            {
                foreach (UITooltip existing in gui.GetComponentsInChildren<UITooltip>(true))
                {
                    if (existing.m_tooltipPrefab != null)
                    {
                        tooltip.m_tooltipPrefab = existing.m_tooltipPrefab;
                        break;
                    }
                }
            }
            tooltip.m_gamepadFocusObject = null;
            tooltip.enabled = tooltip.m_tooltipPrefab != null;
            foreach (UITooltip clone in b.GetComponentsInChildren<UITooltip>(true))
            {
                if (clone != tooltip) clone.enabled = false;
            }
            b.gameObject.SetActive(true);
            return b;
        }

        /// <summary>
        /// A null body becomes empty, and a button with no UITooltip is left unchanged.
        /// </summary>
        internal static void Tooltip(Component button, string title, string result = "")
        {
            UITooltip tooltip = button.GetComponent<UITooltip>();
            tooltip?.Set(title, result ?? "", null, default);
        }

        internal static void Arrange(RectTransform root, int count, float size = Size)
        {
            root.sizeDelta = new Vector2(size, Height(count, size));
            int index = 0;
            // Count entries rather than siblings so a temporary pooled clone cannot push the stack.
            foreach (Transform child in root)
            {
                Button b = child.GetComponent<Button>();
                if (b == null) continue;
                RectTransform rt = child as RectTransform;
                // Each button is pinned by its top-left corner and stepped down by size plus Gap,
                // so at size 40 the third button sits at y = -88; non-button children take no
                // index.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.localScale = Vector3.one;
                rt.anchoredPosition = new Vector2(0f, -index++ * (size + Gap));
                rt.sizeDelta = new Vector2(size, size);
                // Native repair/craft prototypes contain layout elements with their former large preferred size. Constrain
                // the existing root instead of replacing or adding another layout object.
                foreach (LayoutElement element in b.GetComponentsInChildren<LayoutElement>(true))
                { element.minWidth = element.preferredWidth = size; element.minHeight = element.preferredHeight = size; element.flexibleWidth = element.flexibleHeight = 0f; }
            }
        }

        internal static void AnchorChestColumn(RectTransform root, RectTransform panel)
        {
            // Anchor and pivot sit at the top-right corner, and the column is moved 8 left and 54
            // down inside the panel.
            root.anchorMin = root.anchorMax = root.pivot = Vector2.one;
            root.anchoredPosition = new Vector2(-RightMargin, -TopInset);
            float available = panel.rect.height - TopInset - RightMargin;
            // Five buttons share the panel height left below the inset. A 250-high panel leaves
            // 188, giving (188 - 16) / 5 = 34.4 per button; a 400-high panel would give 64.4,
            // capped at 40. Sizes never fall below 1, and a panel with no room left falls back to
            // 40.
            float size = available > 0 ? Mathf.Min(Size, Mathf.Max(1f, (available - Gap * (ChestButtonCount - 1)) / ChestButtonCount)) : Size;
            Arrange(root, ChestButtonCount, size);
        }

        // Resolve native item/piece icons at display time.
        private static Sprite ResolveIcon(ActionIcon action)
        {
            // Each action names either a piece, looked up in ZNetScene, or an item, looked up in
            // ObjectDB, whose first icon is used. It returns null for an unlisted action, a
            // missing prefab or icon, or when the scene or database is not loaded, which leaves
            // the choice to Create's fallback.
            string pieceName = null, itemName = null;
            switch (action)
            {
                case ActionIcon.StoreMatching: itemName = "Stone"; break;
                case ActionIcon.StoreAll: pieceName = "piece_chest_wood"; break;
                case ActionIcon.Consolidate: pieceName = "piece_chest_blackmetal"; break;
                case ActionIcon.Restock: itemName = "MeadHealthMinor"; break;
                case ActionIcon.Rules: itemName = "Hammer"; break;
                case ActionIcon.SortInventory: itemName = "Wood"; break;
                case ActionIcon.SortChest: pieceName = "piece_chest"; break;
            }
            if (pieceName != null && ZNetScene.instance != null)
            {
                Piece piece = ZNetScene.instance.GetPrefab(pieceName)?.GetComponent<Piece>();
                if (piece != null && piece.m_icon != null) return piece.m_icon;
            }
            if (itemName != null && ObjectDB.instance != null)
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(itemName)?.GetComponent<ItemDrop>();
                if (item?.m_itemData?.m_shared?.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                    return item.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }
    }
}
