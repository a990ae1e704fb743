// Stand-in for the game's InventoryGui: the inventory screen with the player grid, the open chest's
// panel and grid, dragging, crafting/upgrading and repair. Plain objects, no rendering.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    /// <summary>A crafting list entry: the recipe, and the item it would upgrade (null for a new item).</summary>
    public class RecipeDataPair
    {
        public Recipe m_recipe;
        public ItemDrop.ItemData m_item;
    }

    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public Button m_stackAllButton;
    public Button m_repairButton;
    public Button m_craftButton;

    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    private const float PlayerPanelExtraHeight = 80f;

    private bool m_visible;
    private readonly List<ItemDrop.ItemData> m_tempItemList = new List<ItemDrop.ItemData>();
    private readonly List<ItemDrop.ItemData> m_tempWornItems = new List<ItemDrop.ItemData>();

    /// <summary>The grid that shows the open chest.</summary>
    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_repairButton.onClick.AddListener(OnRepairPressed);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_inventoryRoot.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the screen, with a chest panel when a container is given.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        m_visible = true;
        m_inventoryRoot.SetActive(true);
        SetInventorySize();
        UpdateCraftingPanel();
        Refresh(player);
    }

    public void Hide()
    {
        if (!m_visible) return;
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_visible = false;
        m_inventoryRoot.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        Refresh(player);
    }

    private void Refresh(Player player)
    {
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_repairButton.interactable = HaveRepairableItems();
    }

    /// <summary>Sizes the player panel to the player's inventory rows.</summary>
    public void SetInventorySize()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory inventory = player.GetInventory();
        float space = m_playerGrid.m_elementSpace;
        m_player.sizeDelta = new Vector2(inventory.GetWidth() * space + 20f, inventory.GetHeight() * space + PlayerPanelExtraHeight);
        ((RectTransform)m_playerGrid.transform).sizeDelta = new Vector2(inventory.GetWidth() * space, inventory.GetHeight() * space);
    }

    /// <summary>
    /// Shows the open chest, or hides its panel. A drag may only come from the player's inventory
    /// or the open chest; any other drag is dropped here.
    /// </summary>
    private void UpdateContainer(Player player)
    {
        Inventory chestInventory = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (m_dragInventory != null && m_dragInventory != player.GetInventory() && m_dragInventory != chestInventory)
            SetupDragItem(null, null, 1);
        if (chestInventory == null)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerName.text = Localization.instance != null ? Localization.instance.Localize(m_currentContainer.m_name) : m_currentContainer.m_name;
        m_containerGrid.UpdateInventory(chestInventory, null, m_dragItem);
    }

    /// <summary>Closes the chest panel; a drag from an inventory other than the player's ends.</summary>
    private void CloseContainer()
    {
        Player player = Player.m_localPlayer;
        if (m_dragInventory != null && (player == null || m_dragInventory != player.GetInventory()))
            SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item != null ? inventory : null;
        m_dragAmount = item != null ? amount : 1;
    }

    /// <summary>
    /// The grids' click handler: with a drag it drops onto the cell; Move sends the item to the other
    /// open inventory; Split picks up half a stack; Select picks up the whole stack.
    /// </summary>
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        Inventory inventory = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (item.m_shared.m_questItem || m_currentContainer == null) return;
                Inventory chest = m_currentContainer.GetInventory();
                Inventory target = inventory == chest ? player.GetInventory() : chest;
                if (target != null && target != inventory) target.MoveItemToThis(inventory, item);
                return;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) SetupDragItem(item, inventory, item.m_stack / 2);
                return;
            default:
                SetupDragItem(item, inventory, item.m_stack);
                return;
        }
    }

    /// <summary>Right click on an item uses (equips or consumes) it.</summary>
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    // ----- crafting and upgrading -----

    /// <summary>Rebuilds the recipe list from the catalogue.</summary>
    public void UpdateCraftingPanel()
    {
        List<Recipe> recipes = new List<Recipe>();
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_item != null && recipe.m_enabled) recipes.Add(recipe);
        UpdateRecipeList(recipes);
    }

    /// <summary>
    /// Lists each recipe once for a new item and once for every item of its kind in the player's
    /// inventory that can still be upgraded.
    /// </summary>
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || recipes == null) return;
        Inventory inventory = player.GetInventory();
        foreach (Recipe recipe in recipes)
        {
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared.m_maxQuality > 1)
            {
                m_tempItemList.Clear();
                inventory.GetAllItems(shared.m_name, m_tempItemList);
                foreach (ItemDrop.ItemData item in m_tempItemList)
                {
                    if (item.m_quality >= shared.m_maxQuality) continue;
                    m_availableRecipes.Add(new RecipeDataPair { m_recipe = recipe, m_item = item });
                }
            }
            m_availableRecipes.Add(new RecipeDataPair { m_recipe = recipe });
        }
    }

    private static bool HaveRequirements(Inventory inventory, Recipe recipe, int quality)
    {
        if (recipe.m_resources == null) return true;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0 && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < amount) return false;
        }
        return true;
    }

    /// <summary>The craft button: crafts the selected list entry.</summary>
    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe == null) return;
        m_craftRecipe = m_selectedRecipe.m_recipe;
        m_craftUpgradeItem = m_selectedRecipe.m_item;
        DoCrafting(player);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel();
        m_selectedRecipe = null;
    }

    /// <summary>
    /// Crafts m_craftRecipe. An upgrade removes m_craftUpgradeItem from the player's inventory and
    /// adds the result at quality + 1 in the same cell; a new item goes to the first free cell.
    /// </summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = 1;
        int variant = 0;
        Vector2i position = new Vector2i(-1, -1);
        if (upgrade != null)
        {
            if (!inventory.ContainsItem(upgrade)) return;
            quality = upgrade.m_quality + 1;
            if (quality > upgrade.m_shared.m_maxQuality) return;
            variant = upgrade.m_variant;
            position = upgrade.m_gridPos;
        }
        if (!HaveRequirements(inventory, m_craftRecipe, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (upgrade != null && !inventory.RemoveItem(upgrade)) return;
        ConsumeResources(inventory, m_craftRecipe, quality);
        string name = m_craftRecipe.m_item.gameObject.name;
        long crafterID = upgrade != null ? upgrade.m_crafterID : player.GetPlayerID();
        string crafterName = upgrade != null ? upgrade.m_crafterName : player.GetPlayerName();
        ItemDrop.ItemData result = inventory.AddItem(name, m_craftRecipe.m_amount, quality, variant, crafterID, crafterName,
            position, false, false, true);
        if (result != null) player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + result.m_shared.m_name, result.m_stack);
    }

    private static void ConsumeResources(Inventory inventory, Recipe recipe, int quality)
    {
        if (recipe.m_resources == null) return;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    // ----- repair -----

    /// <summary>Repairs the first worn item in the player's inventory, at a crafting station.</summary>
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return;
        m_tempWornItems.Clear();
        player.GetInventory().GetWornItems(m_tempWornItems);
        foreach (ItemDrop.ItemData item in m_tempWornItems)
        {
            if (!CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
        player.Message(MessageHud.MessageType.Center, "No more item to repair");
    }

    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return false;
        m_tempWornItems.Clear();
        player.GetInventory().GetWornItems(m_tempWornItems);
        foreach (ItemDrop.ItemData item in m_tempWornItems)
            if (CanRepair(item)) return true;
        return false;
    }

    private static bool CanRepair(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();

    public void OnRepairPressed()
    {
        RepairOneItem();
        m_repairButton.interactable = HaveRepairableItems();
    }
}
