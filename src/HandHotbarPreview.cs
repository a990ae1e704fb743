/*
 * Draws two display-only hotbar cells to the right of the game's hotkey bar, showing the items at
 * columns 6 and 7 of the DedicatedSlots equipment row. Update hides the root when the feature is
 * off, the inventory screen is open, or the local player is missing or dead. It tears down and
 * rebuilds the cells whenever the HUD's hotkey bar instance changes. Create clones the bar's
 * element prefab twice and caches its child components in parallel static arrays (index 0 main
 * hand, index 1 off hand). Layout positions the cells, RefreshCell fills them, and Clear destroys
 * everything so the next Update starts fresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper
{
	// Visual-only preview of Hand1/Hand2 using the native hotbar element. DedicatedSlots
	// remains the only owner/mover/consumer of the real inventory.
	internal static class HandHotbarPreview
	{
		private const int SlotCount = 2;
		/// <summary>
		/// The bar's width is divided by this to get one cell's width, so the preview cells match
		/// the native ones.
		/// </summary>
		private const int VanillaHotbarSlotCount = 8;
		private const float LeadingGap = 8f;
		/// <summary>
		/// Equipment-row columns read for array index 0 and index 1 respectively.
		/// </summary>
		private const int MainHandX = 6;
		private const int OffHandX = 7;

		/// <summary>
		/// Parallel per-cell caches filled by Create and nulled by Clear; an entry stays null when
		/// the prefab lacks that child, and later code skips it.
		/// </summary>
		private static readonly GameObject[] Cells = new GameObject[SlotCount];
		private static readonly RectTransform[] CellRects = new RectTransform[SlotCount];
		private static readonly Image[] Icons = new Image[SlotCount];
		private static readonly TMP_Text[] Amounts = new TMP_Text[SlotCount];
		private static readonly TMP_Text[] Bindings = new TMP_Text[SlotCount];
		private static readonly GameObject[] Equipped = new GameObject[SlotCount];

		private static HotkeyBar _hotkeyBar;
		private static GameObject _root;
		private static RectTransform _rootRect;

		internal static void Update()
		{
			if (!HearthkeeperPlugin.Enabled.Value ||
				!HearthkeeperPlugin.DedicatedSlotsActive ||
				InventoryGui.IsVisible())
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

			Hud hud = Hud.instance;
			if (hud == null || hud.m_rootObject == null)
			{
				// With no HUD or hotkey bar, the cached objects are dropped entirely so they are
				// rebuilt against whichever bar appears next.
				Clear();
				return;
			}
			HotkeyBar hotkeyBar = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
			if (hotkeyBar == null || hotkeyBar.m_elementPrefab == null)
			{
				Clear();
				return;
			}

			// A different bar instance, or a root Unity has destroyed (which compares equal to
			// null), forces a full rebuild.
			if (_hotkeyBar != hotkeyBar || _root == null)
			{
				Clear();
				if (!Create(hotkeyBar))
				{
					return;
				}
			}

			// Layout runs on every call so the cells follow any change in the bar's size.
			Layout();
			SetVisible(true);

			// The inventory is created before it is read; if it is still null, the root stays
			// visible but both cells are hidden.
			DedicatedSlots.CreateInventory();
			Inventory inventory = DedicatedSlots.Inventory;
			if (inventory == null)
			{
				HideAllCells();
				return;
			}

			ItemDrop.ItemData mainHand = inventory.GetItemAt(MainHandX, DedicatedSlots.EquipmentRow);
			ItemDrop.ItemData offHand = inventory.GetItemAt(OffHandX, DedicatedSlots.EquipmentRow);
			RefreshCell(0, mainHand, player);
			RefreshCell(1, offHand, player);
		}

		internal static void Clear()
		{
			if (_root != null)
			{
				Object.Destroy(_root);
			}
			_hotkeyBar = null;
			_root = null;
			_rootRect = null;
			for (int i = 0; i < SlotCount; i++)
			{
				Cells[i] = null;
				CellRects[i] = null;
				Icons[i] = null;
				Amounts[i] = null;
				Bindings[i] = null;
				Equipped[i] = null;
			}
		}

		private static bool Create(HotkeyBar hotkeyBar)
		{
			_hotkeyBar = hotkeyBar;
			_root = new GameObject("Hearthkeeper_HandHotbarPreview", typeof(RectTransform));
			_rootRect = _root.transform as RectTransform;
			_rootRect.SetParent(hotkeyBar.transform, false);
			// Top-left anchor and pivot make anchoredPosition an offset from the hotkey bar's
			// top-left corner.
			_rootRect.anchorMin = new Vector2(0f, 1f);
			_rootRect.anchorMax = new Vector2(0f, 1f);
			_rootRect.pivot = new Vector2(0f, 1f);
			_rootRect.localScale = Vector3.one;

			for (int i = 0; i < SlotCount; i++)
			{
				GameObject cell = Object.Instantiate(hotkeyBar.m_elementPrefab, _rootRect, false);
				cell.name = i == 0 ? "Hearthkeeper_MainHandHotbar" : "Hearthkeeper_OffHandHotbar";
				Cells[i] = cell;
				RectTransform rect = cell.transform as RectTransform;
				CellRects[i] = rect;
				rect.anchorMin = new Vector2(0f, 1f);
				rect.anchorMax = new Vector2(0f, 1f);
				rect.pivot = new Vector2(0f, 1f);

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
				// Lookups go by exact child name; a missing child leaves the cache entry null.
				Transform equipped = cell.transform.Find("equiped");
				if (equipped != null)
				{
					Equipped[i] = equipped.gameObject;
				}

				DisableInteraction(cell);
				HideDecoration(cell.transform, "durability");
				HideDecoration(cell.transform, "queued");
				HideDecoration(cell.transform, "selected");
				ConfigureBinding(i);
				// Cells start inactive until RefreshCell finds an item for them.
				cell.SetActive(false);
			}

			Layout();
			return true;
		}

		private static void Layout()
		{
			if (_rootRect == null || _hotkeyBar == null)
			{
				return;
			}

			RectTransform hotbar = _hotkeyBar.transform as RectTransform;
			if (hotbar == null)
			{
				return;
			}

			float cellWidth = hotbar.rect.width / VanillaHotbarSlotCount;
			if (cellWidth <= 0f)
			{
				// Falls back to a fixed width while the bar has no measured width yet, so cells
				// don't collapse onto one spot.
				cellWidth = 69f;
			}
			// Example: with a bar width of 552, cellWidth is 69, the root sits at x = 560, it is
			// 138 wide, and the cells sit at x = 0 and x = 69.
			_rootRect.anchoredPosition = new Vector2(hotbar.rect.width + LeadingGap, 0f);
			_rootRect.sizeDelta = new Vector2(cellWidth * SlotCount, hotbar.rect.height);

			for (int i = 0; i < SlotCount; i++)
			{
				RectTransform rect = CellRects[i];
				if (rect == null)
				{
					continue;
				}
				rect.anchoredPosition = new Vector2(i * cellWidth, 0f);
			}
		}

		private static void RefreshCell(int index, ItemDrop.ItemData item, Player player)
		{
			if (index < 0 || index >= SlotCount || Cells[index] == null)
			{
				return;
			}

			if (item == null)
			{
				Cells[index].SetActive(false);
				return;
			}

			Cells[index].SetActive(true);
			if (Icons[index] != null)
			{
				Sprite sprite = item.GetIcon();
				Icons[index].sprite = sprite;
				Icons[index].gameObject.SetActive(sprite != null);
			}
			if (Amounts[index] != null)
			{
				// Null shared data counts as unstackable, so the count is hidden; a stack of 3
				// with a max of 50 shows "3 / 50".
				int max = item.m_shared != null ? item.m_shared.m_maxStackSize : 1;
				bool show = max > 1;
				Amounts[index].gameObject.SetActive(show);
				if (show)
				{
					Amounts[index].text = item.m_stack + " / " + max;
				}
			}
			if (Bindings[index] != null)
			{
				// The label is reassigned on every refresh, so hotkey label changes show up
				// without a rebuild.
				Bindings[index].text = DedicatedSlotHotkeys.GetDisplayLabelForNumber(index + 1);
			}
			if (Equipped[index] != null)
			{
				// The equipped marker follows the player's actual equipped state, not just slot
				// occupancy.
				Equipped[index].SetActive(player.IsItemEquiped(item));
			}
		}

		private static void ConfigureBinding(int index)
		{
			TMP_Text label = Bindings[index];
			if (label == null)
			{
				return;
			}
			label.text = DedicatedSlotHotkeys.GetDisplayLabelForNumber(index + 1);
			label.raycastTarget = false;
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
				// With no navigation, keyboard or controller focus cannot move onto the cloned
				// cells.
				selectable.navigation = new Navigation { mode = Navigation.Mode.None };
			}
			Graphic[] graphics = cell.GetComponentsInChildren<Graphic>(true);
			for (int i = 0; i < graphics.Length; i++)
			{
				if (graphics[i] != null)
				{
					// Turning off raycasting lets clicks pass through the cells to whatever lies
					// beneath.
					graphics[i].raycastTarget = false;
				}
			}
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
			for (int i = 0; i < SlotCount; i++)
			{
				if (Cells[i] != null)
				{
					Cells[i].SetActive(false);
				}
			}
		}

		private static void SetVisible(bool visible)
		{
			if (_root != null)
			{
				// Only the root is toggled, so each cell keeps its own active state between hides.
				_root.SetActive(visible);
			}
		}
	}
}
