// Stand-in for the game's inventory grid widgets (InventoryGrid, its element cells, click handlers,
// tooltips and the scroll helper): plain objects built from the element prefab, no rendering.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One cell of an InventoryGrid, a component on each clone of the element prefab.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GameObject m_equiped;
    public GameObject m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;

    /// <summary>The cell's grid position (column, row).</summary>
    public Vector2i Position => m_pos;
}

/// <summary>Turns pointer clicks on a UI object into callbacks.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;
}

/// <summary>Hover tooltip data; no popup is drawn.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public GameObject m_gamepadFocusObject;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
    }
}

/// <summary>Scrolls a ScrollRect so a chosen child shows in its view.</summary>
public class ScrollRectEnsureVisible : MonoBehaviour
{
    private readonly Vector3[] m_corners = new Vector3[4];

    /// <summary>Moves the scroll content so the item's centre sits at the centre of the view.</summary>
    public void CenterOnItem(RectTransform item)
    {
        ScrollRect scroll = GetComponent<ScrollRect>();
        if (scroll == null || scroll.content == null || item == null) return;
        RectTransform view = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
        item.GetWorldCorners(m_corners);
        Vector3 low = view.InverseTransformPoint(m_corners[0]);
        Vector3 high = view.InverseTransformPoint(m_corners[2]);
        Vector2 itemCentre = new Vector2((low.x + high.x) / 2f, (low.y + high.y) / 2f);
        Vector2 offset = view.rect.center - itemCentre;
        scroll.content.anchoredPosition += new Vector2(scroll.horizontal ? offset.x : 0f, scroll.vertical ? offset.y : 0f);
    }
}

/// <summary>
/// Shows one inventory as a grid of cells cloned from m_elementPrefab under m_gridRoot, row by row
/// (cell index = y * width + x). Clicks on a cell reach m_onSelected / m_onRightClick.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public GameObject m_uiGroup;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public Scrollbar m_scrollbar;
    public ScrollRectEnsureVisible m_ensureVisible;
    public bool m_showDropFocus = true;

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryGrid> m_onEnter;
    public Action<InventoryGrid, Vector2i> OnSetTouchSelection;
    public Action<InventoryGrid, Vector2i> OnMoveToUpperInventoryGrid;
    public Action<InventoryGrid, Vector2i> OnMoveToLowerInventoryGrid;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;

    public Inventory m_inventory;
    public int m_width;
    public int m_height;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Vector2i m_selected = new Vector2i(0, 0);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the given inventory and refreshes every cell.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height) BuildElements(width, height);

        foreach (InventoryElement element in m_elements) element.m_used = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y);
            if (element == null) continue;
            element.m_used = true;
            ShowItem(element, item, player, dragItem);
        }
        foreach (InventoryElement element in m_elements)
            if (!element.m_used) ShowEmpty(element);
    }

    private void BuildElements(int width, int height)
    {
        foreach (InventoryElement old in m_elements)
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        if (m_elementPrefab == null || m_gridRoot == null) return;
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, m_gridRoot, false);
                go.name = m_elementPrefab.name;
                go.SetActive(true);
                RectTransform rect = (RectTransform)go.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                UIInputHandler handler = go.GetComponent<UIInputHandler>() ?? go.AddComponent<UIInputHandler>();
                handler.m_onLeftClick = OnLeftClick;
                handler.m_onRightClick = OnRightClick;
                m_elements.Add(element);
            }
        }
    }

    private void ShowItem(InventoryElement element, ItemDrop.ItemData item, Player player, ItemDrop.ItemData dragItem)
    {
        if (element.m_icon != null)
        {
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
        }
        if (element.m_amount != null)
        {
            int max = item.m_shared.m_maxStackSize;
            element.m_amount.enabled = max > 1;
            element.m_amount.text = max > 1 ? item.m_stack + "/" + max : "";
        }
        if (element.m_quality != null)
        {
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            element.m_quality.text = item.m_quality.ToString();
        }
        if (element.m_equiped != null) element.m_equiped.SetActive(player != null && player.IsItemEquiped(item));
        if (element.m_durability != null)
            element.m_durability.SetActive(item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
        if (element.m_tooltip != null) element.m_tooltip.Set(item.m_shared.m_name, item.m_shared.m_name + " " + item.m_stack, m_tooltipAnchor);
    }

    private static void ShowEmpty(InventoryElement element)
    {
        if (element.m_icon != null) element.m_icon.enabled = false;
        if (element.m_amount != null) { element.m_amount.enabled = false; element.m_amount.text = ""; }
        if (element.m_quality != null) element.m_quality.enabled = false;
        if (element.m_equiped != null) element.m_equiped.SetActive(false);
        if (element.m_durability != null) element.m_durability.SetActive(false);
        if (element.m_tooltip != null) element.m_tooltip.Set("", "");
    }

    /// <summary>The cell at a grid position, or null outside the grid.</summary>
    public InventoryElement GetElement(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return null;
        int index = y * m_width + x;
        return index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>The grid position of a cell object (or one of its children); (-1, -1) when none.</summary>
    public Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = go != null ? go.GetComponentInParent<InventoryElement>() : null;
        return element != null && m_elements.Contains(element) ? element.Position : new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);

    /// <summary>Left click on a cell: Ctrl held means Move, Shift held means Split.</summary>
    public void OnLeftClick(UIInputHandler clickHandler)
    {
        if (clickHandler == null) return;
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0) return;
        Modifier modifier = Modifier.Select;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifier = Modifier.Move;
        else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) modifier = Modifier.Split;
        m_selected = pos;
        m_onSelected?.Invoke(this, GetItem(pos), pos, modifier);
    }

    /// <summary>Right click on an occupied cell (the native handler uses the item).</summary>
    public void OnRightClick(UIInputHandler element)
    {
        if (element == null) return;
        Vector2i pos = GetButtonPos(element.gameObject);
        ItemDrop.ItemData item = pos.x < 0 ? null : GetItem(pos);
        if (item != null) m_onRightClick?.Invoke(this, item, pos);
    }

    /// <summary>Keyboard/gamepad selection: marks the cell and scrolls it into view.</summary>
    public void SetSelection(Vector2i pos)
    {
        InventoryElement element = GetElement(pos.x, pos.y);
        if (element == null) return;
        m_selected = pos;
        foreach (InventoryElement other in m_elements)
            if (other.m_selected != null) other.m_selected.SetActive(other == element);
        if (m_ensureVisible != null) m_ensureVisible.CenterOnItem((RectTransform)element.transform);
    }

    /// <summary>
    /// Drops a dragged amount onto a cell of this grid's inventory. A different item in the cell
    /// swaps places with a whole dragged stack; the same kind stacks onto it.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        ItemDrop.ItemData occupant = m_inventory.GetItemAt(pos.x, pos.y);
        if (occupant == item) return true;
        if (occupant != null && CanDropDragOntoItem != null && !CanDropDragOntoItem(item)) return false;
        bool swap = occupant != null &&
            (occupant.m_shared.m_name != item.m_shared.m_name || occupant.m_quality != item.m_quality ||
             occupant.m_shared.m_maxStackSize == 1);
        if (!swap) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        if (amount != item.m_stack) return false;

        Vector2i home = item.m_gridPos;
        m_inventory.RemoveItem(occupant);
        if (!m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y))
        {
            m_inventory.AddItem(occupant, pos);
            return false;
        }
        if (!fromInventory.AddItem(occupant, home) && !fromInventory.AddItem(occupant))
            m_inventory.AddItem(occupant);
        return true;
    }
}
