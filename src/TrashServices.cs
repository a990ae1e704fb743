using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

/// <summary>
/// Holds a single 2×2 trash inventory that exists only in memory.
/// </summary>
internal static class TrashServices
{
    private static Inventory _trashInventory;

    internal static void CreateInventory()
    {
        // Calling this again keeps the existing store and its items.
        if (_trashInventory != null) return;
        _trashInventory = new Inventory("Hearthkeeper Trash", null, 2, 2);
    }

    internal static Inventory TrashInventory => _trashInventory;
    internal static bool HasItems => _trashInventory != null && _trashInventory.NrOfItems() > 0;

    internal static bool ReturnAllToPlayer()
    {
        // A missing or empty store counts as success. A missing player or player inventory counts
        // as failure.
        if (_trashInventory == null || _trashInventory.NrOfItems() == 0) return true;
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null) return false;
        // Works over a copy because each move removes the item from the trash list. It returns
        // false if the player's inventory couldn't take everything.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_trashInventory.GetAllItems()))
            if (item != null) playerInventory.MoveItemToThis(_trashInventory, item);
        return _trashInventory.NrOfItems() == 0;
    }

    internal static bool DestroyAll()
    {
        // With no store this returns false. An empty store counts as success.
        if (_trashInventory == null) return false;
        if (_trashInventory.NrOfItems() == 0) return true;
        _trashInventory.RemoveAll();
        return _trashInventory.NrOfItems() == 0;
    }

    internal static void SetInventory(Inventory inventory) => _trashInventory = inventory;
    internal static bool IsTrashInventory(Inventory inventory) => inventory != null && inventory == _trashInventory;
    internal static void Clear() => _trashInventory = null;
}

/// <summary>
/// Starts Recycle and Trash on the inventory screen: a 1×1 Recycle slot with its Recycle button
/// (the tooltip previews the refund) and a 2×2 Trash bin with its Trash button, in a column just
/// right of the player panel (and of the Equipment and Extra panels while they stand there). When
/// the screen closes, whatever is left in either goes back to the player.
/// </summary>
[HarmonyPatch]
internal static class RecycleTrashPanel
{
    internal const string Name = "Hearthkeeper_RecycleTrash";

    private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static GameObject _panel;
    private static InventoryGrid _recycleGrid;
    private static InventoryGrid _trashGrid;
    private static Button _recycleButton;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyPostfix]
    private static void Shown(InventoryGui __instance)
    {
        Build(__instance);
        Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    [HarmonyPostfix]
    private static void Updated(InventoryGui __instance)
    {
        if (InventoryGui.IsVisible()) Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPrefix]
    private static void Hiding(out bool __state)
    {
        __state = InventoryGui.IsVisible();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    private static void Hidden(bool __state)
    {
        // Only a screen that was open returns the items; the native Hide has ended any drag, so
        // each item lies in its slot.
        if (__state) ReturnAllToPlayer();
    }

    /// <summary>
    /// Whatever is left in the Recycle slot and the Trash goes back to the player: when the screen
    /// closes, and when the plug-in unloads.
    /// </summary>
    internal static void ReturnAllToPlayer()
    {
        if (!RecyclingServices.ReturnAllToPlayer())
            HearthkeeperPlugin.Log?.LogWarning("An item in the Recycle slot could not be returned to the player.");
        if (!TrashServices.ReturnAllToPlayer())
            HearthkeeperPlugin.Log?.LogWarning("Some items in the Trash could not be returned to the player.");
    }

    /// <summary>
    /// Built once per inventory screen.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
        if (gui == null || gui.m_player == null || gui.m_player.Find(Name) != null) return;
        RecyclingServices.CreateInventory();
        TrashServices.CreateInventory();
        GameObject panel = new GameObject(Name, typeof(RectTransform));
        float space = gui.m_playerGrid.m_elementSpace;
        float size = CompactActionButtons.Size, gap = CompactActionButtons.Gap;
        panel.transform.SetParent(gui.m_player, false);
        RectTransform rect = (RectTransform)panel.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(2 * space + gap + size, 3 * space + CompactActionButtons.GridGap);

        InventoryGrid recycle = StandaloneInventoryGrid.Create(gui, rect, "Hearthkeeper_RecycleGrid",
            Vector2.zero, new Vector2(space, space));
        Button recycleButton = PlayerActionVisuals.Create(gui, rect, "Recycle", ActionIcon.Recycle, Recycle);
        Place(recycleButton, new Vector2(space + gap, 0f));

        float trashTop = -(space + CompactActionButtons.GridGap);
        InventoryGrid trash = StandaloneInventoryGrid.Create(gui, rect, "Hearthkeeper_TrashGrid",
            new Vector2(0f, trashTop), new Vector2(2 * space, 2 * space));
        Button trashButton = PlayerActionVisuals.Create(gui, rect, "Trash", ActionIcon.Trash, () => TrashServices.DestroyAll());
        Place(trashButton, new Vector2(2 * space + gap, trashTop));
        CompactActionButtons.Tooltip(trashButton, "Trash", "Destroys everything in the Trash.");

        _panel = panel;
        _recycleGrid = recycle;
        _trashGrid = trash;
        _recycleButton = recycleButton;
    }

    private static void Place(Button button, Vector2 position)
    {
        RectTransform rect = (RectTransform)button.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(CompactActionButtons.Size, CompactActionButtons.Size);
        rect.anchoredPosition = position;
    }

    /// <summary>
    /// Shows both inventories and the Recycle preview, while the panel belongs to this screen.
    /// </summary>
    private static void Refresh(InventoryGui gui)
    {
        if (_panel == null || gui == null || _panel.transform.parent != gui.m_player) return;
        Position(gui, (RectTransform)_panel.transform);
        ItemDrop.ItemData dragItem = DragItemField?.GetValue(gui) as ItemDrop.ItemData;
        _recycleGrid.UpdateInventory(RecyclingServices.RecycleInventory, null, dragItem);
        _trashGrid.UpdateInventory(TrashServices.TrashInventory, null, dragItem);
        CompactActionButtons.Tooltip(_recycleButton, "Recycle", Describe(RecyclingServices.BuildPreview()));
    }

    /// <summary>
    /// Outside the player panel, so nothing in it is covered: just right of it, or right of the
    /// Equipment and Extra panels (top-left anchored like this one) while they are shown there.
    /// </summary>
    private static void Position(InventoryGui gui, RectTransform panel)
    {
        float x = gui.m_player.sizeDelta.x;
        foreach (string name in new[] { DedicatedSlotPanels.EquipmentGridName, DedicatedSlotPanels.AuxiliaryGridName })
        {
            RectTransform beside = gui.m_player.Find(name) as RectTransform;
            if (beside != null && beside.gameObject.activeSelf)
                x = Mathf.Max(x, beside.anchoredPosition.x + beside.sizeDelta.x);
        }
        panel.anchoredPosition = new Vector2(x + CompactActionButtons.GridGap, 0f);
    }

    /// <summary>
    /// The preview's status, then one line per material, e.g. "Ready to recycle.\n8 Bronze\n2 Wood".
    /// </summary>
    private static string Describe(RecyclePreview preview)
    {
        StringBuilder text = new StringBuilder(preview.Status);
        foreach (RecycleMaterial material in preview.Materials)
        {
            string name = material.Item.m_itemData.m_shared.m_name;
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            text.Append('\n').Append(material.Amount).Append(' ').Append(name);
        }
        return text.ToString();
    }

    private static void Recycle()
    {
        RecyclingServices.RecycleCurrent(out string status);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, status);
    }
}
