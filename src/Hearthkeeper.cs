/*
 * Sets each item's maximum stack size from config, remembering the first value seen for each item
 * so repeated calls scale from that base rather than from the last result. A prefix/finalizer pair
 * around the 14-parameter `Inventory.AddItem` overload briefly raises a prefab's limit when a
 * saved stack is larger than the current limit, then puts the limit back even if the call throws.
 * Another prefix/finalizer pair swaps `InventoryGui`'s drag inventory for the player's inventory
 * during `UpdateContainer` and `CloseContainer` when the drag came from a recycle, trash or
 * dedicated inventory. The rest builds standalone slot grids from the player grid's template,
 * keeps one trash inventory, and reports whether this instance is the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal static class StackSizeService
{
    /// <summary>
    /// Keyed by the `SharedData` reference and filled before any change is written, so `Apply` can
    /// run again after config edits and still compute from the game's own value. Entries are never
    /// removed here.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Originals = new();

    internal static void Apply()
    {
        var db = ObjectDB.instance;
        // Returns without changes until the object database and its item list exist, so `Apply`
        // must be called again once they do.
        if (db == null || db.m_items == null) return;
        // Both override tables are parsed once per `Apply` and shared by every item in the loop.
        var itemOverrides = ParseOverrides(HearthkeeperPlugin.StackOverrides.Value);
        var consumableOverrides = ParseOverrides(HearthkeeperPlugin.ConsumableStackOverrides.Value);
        for (int i = 0; i < db.m_items.Count; i++)
        {
            var prefab = db.m_items[i];
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var shared = drop?.m_itemData?.m_shared;
            if (drop == null || shared == null) continue;
            if (!Originals.TryGetValue(shared, out int original))
            {
                // The base is recorded only on the first visit, and a zero or negative game value
                // is stored as 1.
                original = Math.Max(1, shared.m_maxStackSize);
                Originals[shared] = original;
            }
            // Non-ammunition consumables take the consumable settings. In legacy mode they fall
            // through to the general settings with every other item.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                !IsAmmunition(shared) && !HearthkeeperPlugin.LegacyStackMode.Value)
            {
                // When the matching feature is off, the recorded original is written back, which
                // undoes an earlier `Apply`.
                shared.m_maxStackSize = HearthkeeperPlugin.ConsumableStackSizesEnabled.Value
                    ? CalculateMaximum(prefab, shared, original,
                        HearthkeeperPlugin.ConsumableStackMultiplier.Value,
                        HearthkeeperPlugin.ConsumableMaximumStackSize.Value,
                        consumableOverrides)
                    : original;
            }
            else
            {
                shared.m_maxStackSize = HearthkeeperPlugin.StackSizesEnabled.Value
                    ? CalculateMaximum(prefab, shared, original,
                        HearthkeeperPlugin.StackMultiplier.Value,
                        HearthkeeperPlugin.MaximumStackSize.Value,
                        itemOverrides)
                    : original;
            }
        }
    }

    private static int CalculateMaximum(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        int original, float multiplier, int maximum, Dictionary<string, int> overrides)
    {
        // The prefab name is tried first, then the shared `m_name`. The table ignores case, so an
        // entry "wood=250" matches a prefab named "Wood".
        if (!overrides.TryGetValue(prefab.name, out int stack)
            && !overrides.TryGetValue(shared.m_name, out stack))
        {
            // With no override, the base is scaled and rounded. For example, 50 × 2.5 gives 125.
            // `Math.Round` rounds halves to even, so 5 × 0.5 = 2.5 gives 2.
            stack = (int)Math.Round(original * multiplier);
        }
        else
        {
            stack = Math.Max(1, stack);
        }
        // The result is clamped to between 1 and the configured maximum, which is itself at least
        // 1. A computed 125 with maximum 100 gives 100, and multiplier 0 gives 1.
        return Math.Min(Math.Max(1, maximum), Math.Max(1, stack));
    }

    private static bool IsAmmunition(ItemDrop.ItemData.SharedData shared)
    {
        if (shared == null) return false;
        // Either ammo item type, or any item with a non-empty `m_ammoType`, counts as ammunition,
        // so such items stay under the general settings even when typed as consumables.
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            return true;
        return !string.IsNullOrEmpty(shared.m_ammoType);
    }

    private static Dictionary<string, int> ParseOverrides(string raw)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(raw)) return result;
        // Entries are split on commas, semicolons or newlines, and each must be "name=value".
        // "Wood=250; Stone = 100" yields Wood→250 and Stone→100. Entries with no '=', with a
        // non-integer value, or with a value of 0 or less are dropped. A later duplicate name
        // replaces an earlier one.
        foreach (string entry in raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(new[] { '=' }, 2);
            if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int value) && value > 0)
                result[parts[0].Trim()] = value;
        }
        return result;
    }
}


[HarmonyPatch]
internal static class StackSizeLoadSafety
{
    /// <summary>
    /// Harmony calls this to choose the patch target: the bool-returning `AddItem` declared on
    /// `Inventory` whose 14 parameter types match exactly. It returns null when no overload
    /// matches.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
        {
            if (method.Name != "AddItem" || method.ReturnType != typeof(bool)) continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 14 &&
                parameters[0].ParameterType == typeof(int) &&
                parameters[1].ParameterType == typeof(int) &&
                parameters[2].ParameterType == typeof(float) &&
                parameters[3].ParameterType == typeof(Vector2i) &&
                parameters[4].ParameterType == typeof(bool) &&
                parameters[5].ParameterType == typeof(int) &&
                parameters[6].ParameterType == typeof(int) &&
                parameters[7].ParameterType == typeof(long) &&
                parameters[8].ParameterType == typeof(string) &&
                parameters[9].ParameterType == typeof(Dictionary<string, string>) &&
                parameters[10].ParameterType == typeof(int) &&
                parameters[11].ParameterType == typeof(bool) &&
                parameters[12].ParameterType == typeof(bool) &&
                parameters[13].ParameterType == typeof(bool))
            {
                return method;
            }
        }
        return null;
    }

    [HarmonyPrefix]
    private static void BeforeSavedStackLoad(object[] __args, ref LoadState __state)
    {
        // A null state tells the finalizer that nothing was changed.
        __state = null;
        // Argument 0 is used as a prefab id, 1 as the stack count and 3 as the grid position. Only
        // stacks above 1 go on.
        if (__args == null || __args.Length < 4 ||
            !(__args[0] is int id) || !(__args[1] is int stack) || !(__args[3] is Vector2i position) ||
            stack <= 1) return;
        var database = ObjectDB.instance;
        if (database == null) return;
        GameObject prefab = database.GetItemPrefab(id);
        if (prefab == null) return;
        var dropComponent = prefab.GetComponent<ItemDrop>();
        var shared = dropComponent?.m_itemData?.m_shared;
        if (dropComponent == null || shared == null) return;
        int configuredMaximum = Math.Max(1, shared.m_maxStackSize);
        // Only stacks larger than the current limit need the temporary raise. For example, a saved
        // stack of 300 against a limit of 100 records 100 and sets the prefab limit to 300 for
        // this one call.
        if (stack <= configuredMaximum) return;
        __state = new LoadState
        {
            PrefabShared = shared,
            ConfiguredMaximum = configuredMaximum,
            Position = position,
            PrefabName = prefab.name,
            SharedName = shared.m_name,
        };
        shared.m_maxStackSize = stack;
    }

    [HarmonyFinalizer]
    private static Exception AfterSavedStackLoad(Inventory __instance, LoadState __state, Exception __exception)
    {
        if (__state == null) return __exception;
        if (__state.PrefabShared != null)
            __state.PrefabShared.m_maxStackSize = __state.ConfiguredMaximum;
        if (__instance != null)
        {
            // The item now in the saved slot may carry its own shared data. If it is the same
            // item, its limit is reset to the recorded value as well.
            ItemDrop.ItemData item = __instance.GetItemAt(__state.Position.x, __state.Position.y);
            if (IsSameItem(item, __state))
                item.m_shared.m_maxStackSize = __state.ConfiguredMaximum;
        }
        return __exception;
    }

    /// <summary>
    /// Items match first by drop prefab name, then by shared `m_name`.
    /// </summary>
    private static bool IsSameItem(ItemDrop.ItemData item, LoadState state)
    {
        if (item == null || item.m_shared == null || state == null) return false;
        if (item.m_dropPrefab != null && item.m_dropPrefab.name == state.PrefabName) return true;
        return item.m_shared.m_name == state.SharedName;
    }

    /// <summary>
    /// Carried from prefix to finalizer through Harmony's per-call `__state`.
    /// </summary>
    private sealed class LoadState
    {
        internal ItemDrop.ItemData.SharedData PrefabShared;
        internal int ConfiguredMaximum;
        internal Vector2i Position;
        internal string PrefabName;
        internal string SharedName;
    }
}

[HarmonyPatch]
internal static class TemporaryInventoryPatches
{
    /// <summary>
    /// The private field is found by name once. If it is absent, both the swap and the restore do
    /// nothing.
    /// </summary>
    private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

    /// <summary>
    /// Swaps in the player's inventory only when the current drag inventory is a recycle, trash or
    /// dedicated one and a local player inventory exists. The replaced inventory is returned for
    /// `RestoreTemporaryDrag`. On false it is null, so the restore is skipped.
    /// </summary>
    private static bool ProtectTemporaryDrag(InventoryGui gui, out Inventory originalInventory)
    {
        originalInventory = null;
        if (gui == null || DragInventoryField == null) return false;
        var originalDragInventory = DragInventoryField.GetValue(gui) as Inventory;
        bool isRecycle = RecyclingServices.IsRecycleInventory(originalDragInventory);
        bool isTrash = TrashServices.IsTrashInventory(originalDragInventory);
        bool isDedicated = DedicatedSlots.IsDedicatedInventory(originalDragInventory);
        if (!isRecycle && !isTrash && !isDedicated) return false;
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null) return false;
        originalInventory = originalDragInventory;
        DragInventoryField.SetValue(gui, playerInventory);
        return true;
    }

    private static void RestoreTemporaryDrag(InventoryGui gui, Inventory originalInventory)
    {
        if (gui == null || DragInventoryField == null || originalInventory == null) return;
        DragInventoryField.SetValue(gui, originalInventory);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyPrefix]
    private static void UpdateContainerPrefix(InventoryGui __instance, out Inventory __state)
    {
        ProtectTemporaryDrag(__instance, out __state);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyFinalizer]
    private static Exception UpdateContainerFinalizer(InventoryGui __instance, Inventory __state, Exception __exception)
    {
        RestoreTemporaryDrag(__instance, __state);
        return __exception;
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    [HarmonyPrefix]
    private static void CloseContainerPrefix(InventoryGui __instance, out Inventory __state)
    {
        ProtectTemporaryDrag(__instance, out __state);
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    [HarmonyFinalizer]
    private static Exception CloseContainerFinalizer(InventoryGui __instance, Inventory __state, Exception __exception)
    {
        RestoreTemporaryDrag(__instance, __state);
        return __exception;
    }
}

internal static class StandaloneInventoryGrid
{
    /// <summary>
    /// Builds a grid anchored and pivoted at its parent's top-left, with a "Root" child that holds
    /// the slots. The slot prefab, UI group, tooltip anchor and spacing are borrowed from the
    /// player grid, and there is no scrollbar. It throws if the player grid or its slot template is
    /// missing.
    /// </summary>
    internal static InventoryGrid Create(InventoryGui gui, Transform parent, string name,
        Vector2 position, Vector2 size)
    {
        if (gui == null || gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null)
            throw new InvalidOperationException("Valheim player inventory slot template is unavailable.");

        var gridObject = new GameObject(name, typeof(RectTransform));
        gridObject.transform.SetParent(parent, false);
        var gridRect = (RectTransform)gridObject.transform;
        gridRect.anchorMin = new Vector2(0.0f, 1.0f);
        gridRect.anchorMax = new Vector2(0.0f, 1.0f);
        gridRect.pivot = new Vector2(0.0f, 1.0f);
        gridRect.anchoredPosition = position;
        gridRect.sizeDelta = size;

        var grid = gridObject.AddComponent<InventoryGrid>();
        var rootObject = new GameObject("Root", typeof(RectTransform));
        rootObject.transform.SetParent(gridObject.transform, false);
        var root = (RectTransform)rootObject.transform;
        root.anchorMin = new Vector2(0.0f, 1.0f);
        root.anchorMax = new Vector2(0.0f, 1.0f);
        root.pivot = new Vector2(0.0f, 1.0f);
        root.anchoredPosition = Vector2.zero;
        root.sizeDelta = size;

        grid.m_elementPrefab = gui.m_playerGrid.m_elementPrefab;
        grid.m_gridRoot = root;
        grid.m_uiGroup = gui.m_playerGrid.m_uiGroup;
        grid.m_tooltipAnchor = gui.m_playerGrid.m_tooltipAnchor;
        grid.m_elementSpace = gui.m_playerGrid.m_elementSpace;
        grid.m_scrollbar = null;
        grid.m_ensureVisible = null;
        grid.m_showDropFocus = false;
        Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> nativeSelected =
            gui.m_playerGrid.m_onSelected;
        // The private drag field and the `SetupDragItem` overload are looked up by reflection for
        // each grid. Missing members make creation throw rather than leave a grid that fails on
        // click.
        FieldInfo dragItemField = typeof(InventoryGui).GetField(
            "m_dragItem",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo setupDragItem = typeof(InventoryGui).GetMethod(
            "SetupDragItem",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) },
            null);
        if (dragItemField == null || setupDragItem == null)
            throw new InvalidOperationException("Valheim inventory drag handlers are unavailable.");
        if (nativeSelected == null)
            throw new InvalidOperationException("Valheim player inventory selection handler is unavailable.");
        // With nothing being dragged, a plain select on an item starts dragging its whole stack
        // from this grid's inventory. A move click sends the item to the player's inventory,
        // ignoring quest items. Everything else, including dropping an existing drag, goes to the
        // player grid's own handler with this grid as its first argument.
        grid.m_onSelected = (g, item, pos, modifier) =>
        {
            bool droppingExistingDrag = dragItemField.GetValue(gui) is ItemDrop.ItemData;
            if (!droppingExistingDrag && item != null && modifier == InventoryGrid.Modifier.Select)
            {
                Inventory inventory = g.GetInventory();
                if (inventory == null) return;
                setupDragItem.Invoke(gui, new object[] { item, inventory, item.m_stack });
            }
            else if (modifier == InventoryGrid.Modifier.Move && item != null)
            {
                if (item.m_shared.m_questItem) return;
                Player player = Player.m_localPlayer;
                if (player == null) return;
                Inventory playerInventory = player.GetInventory();
                Inventory inventory = g.GetInventory();
                if (playerInventory == null || inventory == null) return;
                playerInventory.MoveItemToThis(inventory, item);
            }
            else
                nativeSelected(g, item, pos, modifier);
        };
        // Release and right-click do nothing, and the touch and between-grid navigation hooks are
        // cleared. Any drag may be dropped onto any slot.
        grid.m_onReleased = (g, item, pos) => { };
        grid.m_onRightClick = (g, item, pos) => { };
        grid.m_onEnter = null;
        grid.OnSetTouchSelection = null;
        grid.OnMoveToUpperInventoryGrid = null;
        grid.OnMoveToLowerInventoryGrid = null;
        grid.CanDropDragOntoItem = item => true;
        return grid;
    }

    /// <summary>
    /// Uses the same layout as `Create` but replaces every input handler with a no-op and refuses
    /// all drops, so items can be seen but not moved.
    /// </summary>
    internal static InventoryGrid CreateReadOnly(InventoryGui gui, Transform parent, string name,
        Vector2 position, Vector2 size)
    {
        InventoryGrid grid = Create(gui, parent, name, position, size);
        grid.m_onSelected = (g, item, pos, modifier) => { };
        grid.m_onReleased = (g, item, pos) => { };
        grid.m_onRightClick = (g, item, pos) => { };
        grid.m_onEnter = null;
        grid.OnSetTouchSelection = null;
        grid.OnMoveToUpperInventoryGrid = null;
        grid.OnMoveToLowerInventoryGrid = null;
        grid.CanDropDragOntoItem = item => false;
        return grid;
    }
}

internal static class TrashServices
{
    /// <summary>
    /// Single shared trash inventory, replaced by `SetInventory` and dropped by `Clear`.
    /// </summary>
    private static Inventory _trashInventory;

    internal static void CreateInventory()
    {
        // Creating twice keeps the existing 2 by 2 inventory and its contents.
        if (_trashInventory != null) return;
        _trashInventory = new Inventory("Hearthkeeper Trash", null, 2, 2);
    }

    internal static Inventory TrashInventory => _trashInventory;

    internal static bool HasItems => _trashInventory != null && _trashInventory.NrOfItems() > 0;

    internal static bool ReturnAllToPlayer()
    {
        // An empty or absent trash counts as success. A missing player or player inventory gives
        // false.
        if (_trashInventory == null || _trashInventory.NrOfItems() == 0) return true;
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null) return false;
        // Moves from a copied list so that removals do not disturb the loop. False is returned if
        // anything is left over, such as when the player's inventory is full.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_trashInventory.GetAllItems()))
            if (item != null) playerInventory.MoveItemToThis(_trashInventory, item);
        return _trashInventory.NrOfItems() == 0;
    }

    internal static bool DestroyAll()
    {
        // Fails only when no trash inventory exists. An already-empty trash succeeds without
        // calling `RemoveAll`.
        if (_trashInventory == null) return false;
        if (_trashInventory.NrOfItems() == 0) return true;
        _trashInventory.RemoveAll();
        return _trashInventory.NrOfItems() == 0;
    }

    internal static void SetInventory(Inventory inventory) => _trashInventory = inventory;

    internal static bool IsTrashInventory(Inventory inventory)
    {
        // Compares references, so another inventory with the same name does not match.
        return inventory != null && inventory == _trashInventory;
    }

    internal static void Clear() => _trashInventory = null;
}

internal static class WarehouseAuthority
{
    /// <summary>
    /// True only when a network instance exists and reports itself as the server.
    /// </summary>
    internal static bool CanRunAutomatic => ZNet.instance != null && ZNet.instance.IsServer();
}
