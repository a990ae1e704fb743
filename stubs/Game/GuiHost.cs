// Host side of the GUI stand-ins (never called from src/): StandIn.Gui builds the inventory screen,
// HUD, dialogs and start screen with the child objects the game's prefabs would have, and drives
// them the way a player would (open, close, click a cell, craft, repair, type, answer a popup).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class Gui
    {
        public const float ElementSpace = 70f;

        private static GameObject s_canvas;
        private static TMP_FontAsset s_font;

        /// <summary>
        /// Builds (once; again only for a part that was destroyed) the InventoryGui, the Hud with its
        /// HotkeyBar, TextInput, MessageHud and UnifiedPopup under one "GUI" canvas.
        /// </summary>
        public static void Boot()
        {
            if (s_font == null)
            {
                s_font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                s_font.name = "Norse";
            }
            if (s_canvas == null) s_canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            if (Hud.instance == null) BuildHud(s_canvas.transform);
            if (InventoryGui.instance == null) BuildInventoryGui(s_canvas.transform);
            if (TextInput.instance == null) BuildTextInput(s_canvas.transform);
            if (MessageHud.instance == null) Node("MessageHud", s_canvas.transform, 1920f, 1080f).gameObject.AddComponent<MessageHud>();
            if (!UnifiedPopup.IsAvailable()) BuildPopup(s_canvas.transform);
        }

        /// <summary>Opens the inventory screen (through InventoryGui.Show), with a chest's panel when given.</summary>
        public static void OpenInventory(Container container = null)
        {
            Boot();
            InventoryGui.instance.Show(container);
        }

        /// <summary>Closes the screen: InventoryGui.Hide, which closes the chest panel first.</summary>
        public static void CloseInventory()
        {
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        }

        /// <summary>
        /// Clicks cell (x, y) of a grid through the cell's UIInputHandler, so it reaches
        /// InventoryGrid.OnLeftClick / OnRightClick. move holds Ctrl during the click (the Move modifier).
        /// The grid must have shown its inventory (its cells exist after UpdateInventory).
        /// </summary>
        public static void Click(InventoryGrid grid, int x, int y, bool right = false, bool move = false)
        {
            InventoryElement element = grid.GetElement(x, y);
            if (element == null)
                throw new System.InvalidOperationException($"Grid {grid.name} has no cell at ({x}, {y}).");
            UIInputHandler handler = element.GetComponent<UIInputHandler>();
            bool pressed = move && Input.s_held.Add(KeyCode.LeftControl);
            try
            {
                if (right) handler.m_onRightClick?.Invoke(handler);
                else handler.m_onLeftClick?.Invoke(handler);
            }
            finally
            {
                if (pressed) Input.s_held.Remove(KeyCode.LeftControl);
            }
        }

        /// <summary>Selects cell (x, y) as the keyboard/gamepad does, which scrolls it into view.</summary>
        public static void Select(InventoryGrid grid, int x, int y) => grid.SetSelection(new Vector2i(x, y));

        /// <summary>
        /// Crafts a recipe, or upgrades upgradeItem with it, through the crafting list and the craft
        /// button. False when the list does not offer that entry.
        /// </summary>
        public static bool Craft(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
        {
            Boot();
            InventoryGui gui = InventoryGui.instance;
            gui.UpdateCraftingPanel();
            gui.m_selectedRecipe = gui.m_availableRecipes.Find(pair => pair.m_recipe == recipe && pair.m_item == upgradeItem);
            if (gui.m_selectedRecipe == null) return false;
            gui.m_craftButton.onClick.Invoke();
            return true;
        }

        /// <summary>Presses the repair button.</summary>
        public static void Repair()
        {
            Boot();
            InventoryGui.instance.m_repairButton.onClick.Invoke();
        }

        /// <summary>Types text into the open TextInput dialog and taps Return (or Escape); the next frame handles it.</summary>
        public static void EnterText(string text, bool confirm = true)
        {
            TextInput.instance.m_inputField.text = text;
            Engine.Tap(confirm ? KeyCode.Return : KeyCode.Escape);
        }

        /// <summary>Every message MessageHud showed, oldest first.</summary>
        public static List<string> Messages => MessageHud.instance != null ? MessageHud.instance.m_log : new List<string>();

        /// <summary>The popup UnifiedPopup shows now, or null.</summary>
        public static PopupBase Popup
        {
            get
            {
                UnifiedPopup popup = s_canvas != null ? s_canvas.GetComponentInChildren<UnifiedPopup>(true) : null;
                return popup != null ? popup.Current : null;
            }
        }

        /// <summary>Presses the shown popup's Yes (or No) button.</summary>
        public static void PressPopup(bool yes)
        {
            UnifiedPopup popup = s_canvas.GetComponentInChildren<UnifiedPopup>(true);
            (yes ? popup.m_yesButton : popup.m_noButton).onClick.Invoke();
        }

        /// <summary>
        /// Creates the start screen (FejdStartup with its main menu, menu list, buttons, CanvasGroup and
        /// menu Animator). Its Start runs on the next frame; the menu then fades in over a few frames.
        /// </summary>
        public static FejdStartup StartMainMenu()
        {
            Boot();
            if (FejdStartup.instance != null) return FejdStartup.instance;
            GameObject go = new GameObject("FejdStartup", typeof(RectTransform));
            go.SetActive(false);
            go.AddComponent<Animator>();
            FejdStartup startup = go.AddComponent<FejdStartup>();
            RectTransform main = Node("Menu", go.transform, 1920f, 1080f);
            main.gameObject.AddComponent<CanvasGroup>();
            startup.m_mainMenu = main.gameObject;
            RectTransform list = Node("MenuList", main, 300f, 400f, 100f, -300f);
            startup.m_menuList = list.gameObject;
            MakeButton("StartGame", list, "Start game", 0f, 0f, out _);
            MakeButton("Settings", list, "Settings", 0f, -50f, out _);
            MakeButton("Exit", list, "Exit", 0f, -100f, out _);
            go.SetActive(true);
            return startup;
        }

        // ----- builders -----

        private static void BuildInventoryGui(Transform canvas)
        {
            RectTransform guiRect = Node("InventoryGui", canvas, 1920f, 1080f);
            GameObject go = guiRect.gameObject;
            go.SetActive(false);
            InventoryGui gui = go.AddComponent<InventoryGui>();

            GameObject tooltip = TooltipPrefab();
            GameObject element = InventoryElementPrefab(tooltip);
            RectTransform root = Node("root", guiRect, 1920f, 1080f);
            gui.m_inventoryRoot = root.gameObject;

            gui.m_player = Node("Player", root, 8 * ElementSpace + 20f, 4 * ElementSpace + 80f, 40f, -40f);
            gui.m_playerGrid = Grid("PlayerGrid", gui.m_player, element, 10f, -60f, 8, 4);

            gui.m_container = Node("Container", root, 8 * ElementSpace + 40f, 4 * ElementSpace + 90f, 40f, -460f);
            gui.m_containerName = Label("container_name", gui.m_container, "", 400f, 30f, 10f, -10f);
            gui.m_containerGrid = ScrolledGrid("ContainerGrid", gui.m_container, element, 10f, -50f, 8, 4);
            gui.m_stackAllButton = MakeButton("StackAll", gui.m_container, "Place stacks", 10f, -60f - 4 * ElementSpace, out _);
            ((Image)gui.m_stackAllButton.targetGraphic).sprite = new Sprite { name = "button_bkg" };

            RectTransform crafting = Node("Crafting", root, 500f, 600f, 700f, -40f);
            gui.m_craftButton = MakeButton("CraftButton", crafting, "Craft", 20f, -540f, out _);
            gui.m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
            gui.m_repairButton = MakeButton("RepairButton", crafting, "", 440f, -20f, out _);
            Picture("icon", gui.m_repairButton.transform, 30f, 30f, 5f, -5f);

            go.SetActive(true);
        }

        /// <summary>A grid on its own object with a "Root" child holding the cells.</summary>
        private static InventoryGrid Grid(string name, Transform parent, GameObject element, float x, float y, int columns, int rows)
        {
            RectTransform rect = Node(name, parent, columns * ElementSpace, rows * ElementSpace, x, y);
            InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = element;
            grid.m_elementSpace = ElementSpace;
            grid.m_gridRoot = Node("Root", rect, columns * ElementSpace, rows * ElementSpace);
            grid.m_uiGroup = parent.gameObject;
            grid.m_tooltipAnchor = rect;
            return grid;
        }

        /// <summary>A grid whose object also carries the ScrollRect (content = the grid root), its
        /// ScrollRectEnsureVisible and a vertical Scrollbar child.</summary>
        private static InventoryGrid ScrolledGrid(string name, Transform parent, GameObject element, float x, float y, int columns, int rows)
        {
            InventoryGrid grid = Grid(name, parent, element, x, y, columns, rows);
            ScrollRect scroll = grid.gameObject.AddComponent<ScrollRect>();
            scroll.content = grid.m_gridRoot;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            RectTransform barRect = Node("Scrollbar", grid.transform, 10f, rows * ElementSpace, columns * ElementSpace - 10f, 0f);
            Image barImage = barRect.gameObject.AddComponent<Image>();
            Scrollbar bar = barRect.gameObject.AddComponent<Scrollbar>();
            bar.targetGraphic = barImage;
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = Node("Handle", barRect, 10f, 40f);
            scroll.verticalScrollbar = bar;
            grid.m_scrollbar = bar;
            grid.m_ensureVisible = grid.gameObject.AddComponent<ScrollRectEnsureVisible>();
            return grid;
        }

        /// <summary>The grid cell prefab: icon, amount, quality and state markers, click handler, tooltip.</summary>
        private static GameObject InventoryElementPrefab(GameObject tooltip)
        {
            RectTransform rect = Node("InventoryElement", null, 64f, 64f);
            rect.gameObject.AddComponent<Image>();
            rect.gameObject.AddComponent<UIInputHandler>();
            InventoryElement element = rect.gameObject.AddComponent<InventoryElement>();
            element.m_tooltip = rect.gameObject.AddComponent<UITooltip>();
            element.m_tooltip.m_tooltipPrefab = tooltip;
            element.m_icon = Picture("icon", rect, 64f, 64f);
            element.m_amount = Label("amount", rect, "", 64f, 20f, 0f, -44f);
            element.m_quality = Label("quality", rect, "", 20f, 20f, 44f, 0f);
            element.m_equiped = Marker("equiped", rect);
            Marker("queued", rect);
            element.m_durability = Marker("durability", rect);
            element.m_selected = Marker("selected", rect);
            return rect.gameObject;
        }

        /// <summary>The tooltip prefab: a "Topic" and a "Text" body.</summary>
        private static GameObject TooltipPrefab()
        {
            RectTransform rect = Node("InventoryTooltip", null, 300f, 200f);
            Label("Topic", rect, "", 300f, 30f);
            Label("Text", rect, "", 300f, 160f, 0f, -35f);
            return rect.gameObject;
        }

        private static void BuildHud(Transform canvas)
        {
            RectTransform hudRect = Node("Hud", canvas, 1920f, 1080f);
            hudRect.gameObject.SetActive(false);
            Hud hud = hudRect.gameObject.AddComponent<Hud>();
            RectTransform root = Node("hudroot", hudRect, 1920f, 1080f);
            hud.m_rootObject = root.gameObject;
            RectTransform barRect = Node("HotKeyBar", root, HotkeyBar.SlotCount * ElementSpace, ElementSpace, 20f, -20f);
            HotkeyBar bar = barRect.gameObject.AddComponent<HotkeyBar>();
            bar.m_elementSpace = ElementSpace;
            bar.m_elementPrefab = HotkeyElementPrefab();
            hud.m_gpRoot = Node("GuardianPower", root, 80f, 80f, 20f, -960f);
            hudRect.gameObject.SetActive(true);
        }

        /// <summary>The hotbar cell prefab with its named children.</summary>
        private static GameObject HotkeyElementPrefab()
        {
            RectTransform rect = Node("HotkeyElement", null, 64f, 64f);
            rect.gameObject.AddComponent<Image>();
            Picture("icon", rect, 64f, 64f);
            Label("amount", rect, "", 64f, 20f, 0f, -44f);
            Label("binding", rect, "", 20f, 20f, 0f, 0f);
            Marker("equiped", rect);
            Marker("durability", rect);
            Marker("queued", rect);
            Marker("selected", rect);
            return rect.gameObject;
        }

        private static void BuildTextInput(Transform canvas)
        {
            RectTransform rect = Node("TextInput", canvas, 1920f, 1080f);
            rect.gameObject.SetActive(false);
            TextInput input = rect.gameObject.AddComponent<TextInput>();
            RectTransform panel = Node("panel", rect, 400f, 160f, 760f, -460f);
            input.m_panel = panel.gameObject;
            input.m_topic = Label("topic", panel, "", 360f, 30f, 20f, -10f);
            RectTransform field = Node("InputField", panel, 360f, 40f, 20f, -60f);
            input.m_inputField = field.gameObject.AddComponent<TMP_InputField>();
            rect.gameObject.SetActive(true);
        }

        private static void BuildPopup(Transform canvas)
        {
            RectTransform rect = Node("UnifiedPopup", canvas, 1920f, 1080f);
            rect.gameObject.SetActive(false);
            UnifiedPopup popup = rect.gameObject.AddComponent<UnifiedPopup>();
            RectTransform root = Node("Popup", rect, 600f, 400f, 660f, -340f);
            popup.m_popupRoot = root.gameObject;
            popup.m_headerText = Label("Header", root, "", 560f, 40f, 20f, -10f);
            popup.m_bodyText = Label("Text", root, "", 560f, 260f, 20f, -60f);
            popup.m_yesButton = MakeButton("ButtonYes", root, "Yes", 20f, -340f, out popup.m_yesText);
            popup.m_noButton = MakeButton("ButtonNo", root, "No", 320f, -340f, out popup.m_noText);
            rect.gameObject.SetActive(true);
        }

        /// <summary>A RectTransform object anchored and pivoted top-left at (x, y) of its parent.</summary>
        private static RectTransform Node(string name, Transform parent, float width, float height, float x = 0f, float y = 0f)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
            return rect;
        }

        private static TMP_Text Label(string name, Transform parent, string text, float width, float height, float x = 0f, float y = 0f)
        {
            TextMeshProUGUI label = Node(name, parent, width, height, x, y).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = s_font;
            label.text = text;
            return label;
        }

        private static Image Picture(string name, Transform parent, float width, float height, float x = 0f, float y = 0f) =>
            Node(name, parent, width, height, x, y).gameObject.AddComponent<Image>();

        /// <summary>A full-cell image that starts hidden.</summary>
        private static GameObject Marker(string name, Transform parent)
        {
            GameObject go = Picture(name, parent, 64f, 64f).gameObject;
            go.SetActive(false);
            return go;
        }

        private static Button MakeButton(string name, Transform parent, string text, float x, float y, out TMP_Text label)
        {
            RectTransform rect = Node(name, parent, 160f, 40f, x, y);
            Image background = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            label = Label("Text", rect, text, 160f, 40f);
            return button;
        }
    }
}
