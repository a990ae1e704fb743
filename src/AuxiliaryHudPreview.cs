/*
 * Shows a display-only grid of item cells on the game HUD, mirroring the auxiliary row of the
 * dedicated-slot inventory. Each Update call checks that the plugin is enabled, the local player
 * is alive and the HUD is present, and rebuilds the panel through Clear and Create when the Hud
 * instance changes. Static arrays indexed by slot hold each cell's objects and components. They
 * also hold what each cell last drew, so RefreshCell only rewrites sprites and text when the item,
 * icon or stack changes. Layout runs again, and the caches reset, whenever the active slot count
 * changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper
{
    /// <summary>
    /// Lightweight pass-through display for the auxiliary item column.
    ///
    /// Draws up to eight read-only cells built from the hot-bar element prefab. The
    /// cells take no pointer input and are kept out of UI navigation.
    /// </summary>
    internal static class AuxiliaryHudPreview
    {
        /// <summary>
        /// Every per-slot array has this length; cells past the active slot count are still built
        /// but kept hidden.
        /// </summary>
        private const int MaximumSlotCapacity = DedicatedSlots.MaximumAuxiliarySlotCount;

        /// <summary>
        /// Sizes are in the parent's local UI units; one cell plus spacing gives a pitch of 50.
        /// </summary>
        private const float CellSize = 46f;
        private const float CellSpacing = 4f;
        private const float GuardianGap = 8f;

        /// <summary>
        /// Parallel arrays: Create fills them and Clear nulls them, and index i is always auxiliary
        /// slot i.
        /// </summary>
        private static readonly GameObject[] Cells = new GameObject[MaximumSlotCapacity];
        private static readonly RectTransform[] CellRects = new RectTransform[MaximumSlotCapacity];
        private static readonly Image[] Icons = new Image[MaximumSlotCapacity];
        private static readonly TMP_Text[] Amounts = new TMP_Text[MaximumSlotCapacity];
        private static readonly TMP_Text[] Bindings = new TMP_Text[MaximumSlotCapacity];
        /// <summary>
        /// What each cell last showed; a stack of -1 marks nothing drawn, so any real stack
        /// compares unequal and forces a redraw.
        /// </summary>
        private static readonly ItemDrop.ItemData[] LastItems = new ItemDrop.ItemData[MaximumSlotCapacity];
        private static readonly Sprite[] LastIcons = new Sprite[MaximumSlotCapacity];
        private static readonly int[] LastStacks = new int[MaximumSlotCapacity];
        private static readonly int[] LastMaximumStacks = new int[MaximumSlotCapacity];

        /// <summary>
        /// The Hud the panel was built under; a different instance makes Update rebuild.
        /// </summary>
        private static Hud _hud;
        private static GameObject _root;
        private static RectTransform _rootRect;
        /// <summary>
        /// ActiveSlotCount is at least 1, so -1 guarantees the first Update after Clear runs
        /// Layout.
        /// </summary>
        private static int _lastSlotCount = -1;

        internal static void Update()
        {
            // Hiding rather than destroying keeps the panel for reuse once the feature or player
            // comes back.
            if (!HearthkeeperPlugin.Enabled.Value || !HearthkeeperPlugin.DedicatedSlotsActive)
            {
                SetVisible(false);
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                SetVisible(false);
                return;
            }

            // Without the HUD roots the panel's parent may be gone, so everything is torn down and
            // rebuilt later.
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || hud.m_gpRoot == null)
            {
                Clear();
                return;
            }

            // The null check on _root also catches a panel Unity destroyed along with its parent.
            if (_hud != hud || _root == null)
            {
                Clear();
                // A failed Create leaves _hud null, so the next Update tries again.
                if (!Create(hud))
                {
                    return;
                }
            }

            int slotCount = ActiveSlotCount();
            if (_lastSlotCount != slotCount)
            {
                _lastSlotCount = slotCount;
                Layout(slotCount);
                // New positions invalidate the caches, so every visible cell rewrites its icon and
                // text.
                ResetCachedItems();
            }

            SetVisible(true);
            // The inventory is re-read on every call; a null result hides all cells and resets
            // their caches.
            DedicatedSlots.CreateInventory();
            Inventory inventory = DedicatedSlots.Inventory;
            if (inventory == null)
            {
                HideAllCells();
                return;
            }

            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                if (i >= slotCount)
                {
                    SetCellVisible(i, false);
                    continue;
                }

                // Cell i shows the item in column i of the auxiliary row.
                ItemDrop.ItemData item = inventory.GetItemAt(i, DedicatedSlots.AuxiliaryRow);
                RefreshCell(i, item);
            }
        }

        internal static void Clear()
        {
            if (_root != null)
            {
                // Unity destroys the object at the end of the frame, so the references are dropped
                // right away instead of waiting.
                UnityEngine.Object.Destroy(_root);
            }

            _hud = null;
            _root = null;
            _rootRect = null;
            _lastSlotCount = -1;

            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                Cells[i] = null;
                CellRects[i] = null;
                Icons[i] = null;
                Amounts[i] = null;
                Bindings[i] = null;
                LastItems[i] = null;
                LastIcons[i] = null;
                LastStacks[i] = -1;
                LastMaximumStacks[i] = -1;
            }
        }

        private static bool Create(Hud hud)
        {
            Transform vanillaParent = hud.m_rootObject.transform;
            // The search includes inactive children, so the template is found even while the hot
            // bar is hidden.
            HotkeyBar template = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
            if (template == null || template.m_elementPrefab == null)
            {
                return false;
            }

            // _hud is set only once a usable template exists; Layout below depends on it.
            _hud = hud;

            // Reuse the hot-bar element prefab for the vanilla item-slot appearance.
            // Its interaction is disabled below so the cells stay display-only.
            _root = new GameObject("Hearthkeeper_AuxiliaryHudPreview", typeof(RectTransform));
            // Anchors at the parent's bottom-left with a top-left pivot, so Layout's
            // anchoredPosition places the panel's top-left corner measured from the parent's
            // bottom-left.
            _rootRect = _root.transform as RectTransform;
            _rootRect.SetParent(vanillaParent, false);
            _rootRect.anchorMin = Vector2.zero;
            _rootRect.anchorMax = Vector2.zero;
            _rootRect.pivot = new Vector2(0f, 1f);
            _rootRect.localScale = Vector3.one;
            int guardiansIndex = hud.m_gpRoot.GetSiblingIndex();
            // Places the panel right after the guardian display in draw order. After SetParent the
            // panel is the last child, so the Min keeps the index in range; with the guardian at 3
            // of 10 children, the panel goes to 4.
            _rootRect.SetSiblingIndex(Mathf.Min(guardiansIndex + 1, vanillaParent.childCount - 1));

            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                GameObject cell = UnityEngine.Object.Instantiate(template.m_elementPrefab, _rootRect, false);
                cell.name = "Hearthkeeper_AuxPreview_" + (i + 1);
                Cells[i] = cell;

                RectTransform rect = cell.transform as RectTransform;
                CellRects[i] = rect;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(CellSize, CellSize);

                // Find only looks at direct children by name; a missing child leaves its array
                // entry null, and later code skips it.
                Transform icon = cell.transform.Find("icon");
                if (icon != null)
                {
                    Icons[i] = icon.GetComponent<Image>();
                }

                Transform amount = cell.transform.Find("amount");
                if (amount != null)
                {
                    Amounts[i] = amount.GetComponent<TMP_Text>();
                }

                Transform binding = cell.transform.Find("binding");
                if (binding != null)
                {
                    Bindings[i] = binding.GetComponent<TMP_Text>();
                }

                DisableInteraction(cell);
                HideDecoration(cell.transform, "durability");
                HideDecoration(cell.transform, "equiped");
                HideDecoration(cell.transform, "queued");
                HideDecoration(cell.transform, "selected");
                ConfigureBinding(i);
                ApplyCellStyle(i);
                // Cells start inactive; RefreshCell switches a cell on only when its slot holds an
                // item.
                cell.SetActive(false);
            }

            // Layout reads _hud, so it must follow the assignment above.
            Layout(ActiveSlotCount());
            ResetCachedItems();
            return true;
        }

        private static void DisableInteraction(GameObject cell)
        {
            if (cell == null)
            {
                return;
            }

            Selectable[] selectables = cell.GetComponentsInChildren<Selectable>(true);
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                if (selectable == null)
                {
                    continue;
                }

                // No navigation keeps gamepad or keyboard focus off the cell; disabling the
                // Selectable stops its state transitions.
                selectable.navigation = new Navigation { mode = Navigation.Mode.None };
                selectable.enabled = false;
            }

            Graphic[] graphics = cell.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic != null)
                {
                    // With raycasts off, clicks pass through to whatever lies beneath the panel.
                    graphic.raycastTarget = false;
                }
            }
        }

        private static void ConfigureBinding(int index)
        {
            TMP_Text binding = Bindings[index];
            if (binding == null)
            {
                return;
            }

            // The label is pinned to the cell's top-left, inset 6 units, in a fixed 38 by 18 box.
            binding.text = HotkeyLabel(index);
            binding.fontSize = 12f;
            binding.enableAutoSizing = false;
            binding.alignment = TextAlignmentOptions.TopLeft;

            RectTransform rect = binding.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(6f, -6f);
            rect.sizeDelta = new Vector2(38f, 18f);
            binding.raycastTarget = false;
        }

        private static void ApplyCellStyle(int index)
        {
            GameObject cell = Cells[index];
            if (cell == null)
            {
                return;
            }

            Image icon = Icons[index];
            // Every image except the icon is tinted translucent grey; the icon stays white so its
            // sprite shows in its own colours.
            Image[] images = cell.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null)
                {
                    continue;
                }

                if (image == icon)
                {
                    image.color = Color.white;
                    continue;
                }

                image.color = new Color(0.22f, 0.22f, 0.22f, 0.42f);
            }

            if (Amounts[index] != null)
            {
                Amounts[index].fontSize = 10f;
                Amounts[index].enableAutoSizing = false;
                Amounts[index].color = new Color(1f, 1f, 1f, 0.92f);
            }

            if (Bindings[index] != null)
            {
                Bindings[index].color = new Color(0.72f, 0.87f, 1f, 0.95f);
            }
        }

        private static void Layout(int slotCount)
        {
            if (_rootRect == null || _hud == null || _hud.m_gpRoot == null)
            {
                return;
            }

            // More than six slots use four columns. For 8 slots: 2 rows, width 4*46+3*4=196,
            // height 2*46+4=96. For 5 slots: 3 columns, 2 rows, width 146, height 96.
            int columns = slotCount > 6 ? 4 : 3;
            int rows = Mathf.CeilToInt(slotCount / (float)columns);
            float pitch = CellSize + CellSpacing;
            float width = columns * CellSize + (columns - 1) * CellSpacing;
            float height = rows * CellSize + (rows - 1) * CellSpacing;
            _rootRect.sizeDelta = new Vector2(width, height);

            // Place the panel next to the guardian power display, aligned to its bottom edge.
            RectTransform gp = _hud.m_gpRoot;
            // The right edge is the pivot position plus the share of width right of the pivot;
            // with pivot x 0.5, width 100 and x 50, that gives 100.
            float guardianRight = gp.anchoredPosition.x + (1f - gp.pivot.x) * gp.rect.width;
            float guardianBottom = gp.anchoredPosition.y - gp.pivot.y * gp.rect.height;
            // Because the panel's pivot is its top, adding its height puts its bottom on the
            // guardian's bottom; it starts 8 units to the right.
            _rootRect.anchoredPosition = new Vector2(guardianRight + GuardianGap, guardianBottom + height);

            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                RectTransform rect = CellRects[i];
                if (rect == null)
                {
                    continue;
                }

                if (i >= slotCount)
                {
                    // Slots beyond the count are hidden here as well, so shrinking the count
                    // clears leftover cells.
                    Cells[i]?.SetActive(false);
                    continue;
                }

                int column = i % columns;
                int row = i / columns;
                // Cells fill row by row, going down with negative y; with 4 columns, slot 5 is
                // column 1, row 1, at (50, -50).
                rect.anchoredPosition = new Vector2(column * pitch, -row * pitch);
            }
        }

        private static void RefreshCell(int index, ItemDrop.ItemData item)
        {
            if (index < 0 || index >= MaximumSlotCapacity || Cells[index] == null)
            {
                return;
            }

            if (item == null)
            {
                // The activeSelf check skips redundant activation changes.
                if (Cells[index].activeSelf)
                {
                    Cells[index].SetActive(false);
                }

                LastItems[index] = null;
                LastIcons[index] = null;
                LastStacks[index] = -1;
                LastMaximumStacks[index] = -1;
                return;
            }

            if (!Cells[index].activeSelf)
            {
                Cells[index].SetActive(true);
            }

            Sprite icon = item.GetIcon();
            // The sprite is rewritten only for a different item object or a changed icon; a null
            // sprite hides the icon object.
            if (Icons[index] != null && (!ReferenceEquals(LastItems[index], item) || LastIcons[index] != icon))
            {
                Icons[index].sprite = icon;
                Icons[index].gameObject.SetActive(icon != null);
            }

            // Without shared data the item counts as unstackable, so no amount is shown.
            int maximumStack = item.m_shared != null ? item.m_shared.m_maxStackSize : 1;
            if (Amounts[index] != null)
            {
                bool visible = maximumStack > 1;
                Amounts[index].gameObject.SetActive(visible);
                // The text reads like "3 / 20" and is rebuilt only when the item, its stack or its
                // maximum changes.
                if (visible && (!ReferenceEquals(LastItems[index], item) || LastStacks[index] != item.m_stack || LastMaximumStacks[index] != maximumStack))
                {
                    Amounts[index].text = item.m_stack + " / " + maximumStack;
                }
            }

            if (Bindings[index] != null)
            {
                // The label is reassigned on every refresh, so a changed hotkey shows without a
                // rebuild.
                Bindings[index].text = HotkeyLabel(index);
            }

            LastItems[index] = item;
            LastIcons[index] = icon;
            LastStacks[index] = item.m_stack;
            LastMaximumStacks[index] = maximumStack;
        }

        private static void HideDecoration(Transform cell, string childName)
        {
            if (cell == null)
            {
                return;
            }

            Transform child = cell.Find(childName);
            if (child != null)
            {
                child.gameObject.SetActive(false);
            }
        }

        private static void HideAllCells()
        {
            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                SetCellVisible(i, false);
            }
            // Resetting the caches makes every cell redraw fully once the inventory is back.
            ResetCachedItems();
        }

        private static void SetCellVisible(int index, bool visible)
        {
            if (index < 0 || index >= MaximumSlotCapacity || Cells[index] == null)
            {
                return;
            }

            Cells[index].SetActive(visible);
        }

        private static void SetVisible(bool visible)
        {
            if (_root != null)
            {
                _root.SetActive(visible);
            }
        }

        private static void ResetCachedItems()
        {
            for (int i = 0; i < MaximumSlotCapacity; i++)
            {
                LastItems[i] = null;
                LastIcons[i] = null;
                LastStacks[i] = -1;
                LastMaximumStacks[i] = -1;
            }
        }

        private static int ActiveSlotCount()
        {
            // The count is clamped into 1..capacity, so 0 or a negative value still shows one
            // cell.
            return Mathf.Clamp(DedicatedSlots.AuxiliarySlotCount, 1, MaximumSlotCapacity);
        }

        private static string HotkeyLabel(int auxiliaryIndex)
        {
            if (auxiliaryIndex < 0 || auxiliaryIndex >= MaximumSlotCapacity)
            {
                return string.Empty;
            }

            // Slot i asks for the label of number i+3, so slot 0 shows the label for 3.
            return DedicatedSlotHotkeys.GetDisplayLabelForNumber(auxiliaryIndex + 3);
        }
    }
}
