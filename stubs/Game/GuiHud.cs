// Stand-in for the game's HUD: Hud (root objects), HotkeyBar (the eight quick-slot cells built from
// its element prefab) and MessageHud (on-screen messages, recorded for the host). No rendering.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_gpRoot;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The quick-slot bar: one cell per column of the player's first inventory row.</summary>
public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public TMP_Text m_binding;
        public GameObject m_equiped;
        public GameObject m_queued;
        public GameObject m_selected;
        public GameObject m_durability;
    }

    public const int SlotCount = 8;

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateIcons(player);
    }

    private void UpdateIcons(Player player)
    {
        if (player == null || player.IsDead())
        {
            foreach (ElementData element in m_elements) Object.Destroy(element.m_go);
            m_elements.Clear();
            return;
        }
        if (m_elements.Count != SlotCount) BuildElements();

        m_items.Clear();
        player.GetInventory().GetBoundItems(m_items);
        foreach (ElementData element in m_elements) element.m_used = false;
        foreach (ItemDrop.ItemData item in m_items)
        {
            int slot = item.m_gridPos.x;
            if (slot < 0 || slot >= m_elements.Count) continue;
            ElementData element = m_elements[slot];
            element.m_used = true;
            element.m_icon.gameObject.SetActive(true);
            element.m_icon.sprite = item.GetIcon();
            int max = item.m_shared.m_maxStackSize;
            element.m_amount.gameObject.SetActive(max > 1);
            element.m_amount.text = max > 1 ? item.m_stack + " / " + max : "";
            element.m_equiped.SetActive(player.IsItemEquiped(item));
            element.m_durability.SetActive(item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
        }
        foreach (ElementData element in m_elements)
        {
            if (element.m_used) continue;
            element.m_icon.gameObject.SetActive(false);
            element.m_amount.gameObject.SetActive(false);
            element.m_equiped.SetActive(false);
            element.m_durability.SetActive(false);
        }
    }

    private void BuildElements()
    {
        foreach (ElementData old in m_elements) Object.Destroy(old.m_go);
        m_elements.Clear();
        for (int i = 0; i < SlotCount; i++)
        {
            GameObject go = Object.Instantiate(m_elementPrefab, transform, false);
            go.name = "ElementData" + i;
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(i * m_elementSpace, 0f);
            ElementData element = new ElementData
            {
                m_go = go,
                m_icon = go.transform.Find("icon").GetComponent<Image>(),
                m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
                m_binding = go.transform.Find("binding").GetComponent<TMP_Text>(),
                m_equiped = go.transform.Find("equiped").gameObject,
                m_queued = go.transform.Find("queued").gameObject,
                m_selected = go.transform.Find("selected").gameObject,
                m_durability = go.transform.Find("durability").gameObject
            };
            element.m_binding.text = (i + 1).ToString();
            element.m_queued.SetActive(false);
            element.m_selected.SetActive(false);
            m_elements.Add(element);
        }
    }
}

/// <summary>On-screen messages; each one shown is kept in m_log as "Type: text" (with " x amount").</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public readonly List<string> m_log = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// This stub draws nothing and ignores icon: it only appends a line to m_log. The game's
    /// MessageHud puts the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_log.Add(type + ": " + text + (amount > 1 ? " x" + amount : ""));
    }
}
