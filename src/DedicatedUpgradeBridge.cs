/*
 * Lets items in usable dedicated cells be upgraded at crafting stations as if they sat in the
 * player inventory, and puts the upgraded result back in the same cell. While the recipe list is
 * rebuilt, enumerating the player inventory also returns dedicated items. During crafting, a
 * per-thread context holds the item and its home cell. Membership checks and removal of that item
 * on the player inventory are redirected to the dedicated inventory, and a matching result added
 * at the home position is placed there. A finalizer restores the original when it was removed but
 * no result was inserted, then clears the context.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Hearthkeeper;

[HarmonyPatch]
internal static class DedicatedUpgradeBridge
{
    /// <summary>
    /// A counter rather than a flag, so nested recipe-list refreshes keep candidates enabled until
    /// the outermost one ends.
    /// </summary>
    [ThreadStatic] private static int _recipeListDepth;
    /// <summary>
    /// Set only by the crafting prefix and cleared in its finalizer; the redirect patches act only
    /// while it is non-null.
    /// </summary>
    [ThreadStatic] private static UpgradeContext _activeUpgrade;
    /// <summary>
    /// Looked up once. If a field is missing, the null-conditional reads below yield null and the
    /// crafting prefix sets up no context.
    /// </summary>
    private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    private static readonly FieldInfo CraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

    /// <summary>
    /// Per-craft record holding the redirect targets, plus flags the redirect patches set and the
    /// finalizer reads to decide on recovery.
    /// </summary>
    private sealed class UpgradeContext
    {
        internal Player Player;
        internal Inventory PlayerInventory;
        internal Inventory DedicatedInventory;
        internal ItemDrop.ItemData OriginalItem;
        internal Vector2i Home;
        internal string ResultPrefabName;
        internal bool SpecialUpgrader;
        internal bool SpecialUpgraderHasResource;
        internal bool OriginalRemoved;
        internal bool ResultAttempted;
        internal bool ResultInserted;
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    [HarmonyPrefix]
    private static void BeforeUpdateRecipeList() { _recipeListDepth++; }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    [HarmonyFinalizer]
    private static Exception AfterUpdateRecipeList(Exception __exception)
    {
        // A finalizer runs even when the method throws, so the depth cannot stay raised; the
        // original exception is passed on unchanged.
        if (_recipeListDepth > 0) _recipeListDepth--;
        return __exception;
    }

    // Valheim enumerates inventory grids with this method. During the upgradeable
    // recipe list refresh, append dedicated upgrade candidates after the official
    // equipment/inventory/background order is preserved.
    [HarmonyPatch(typeof(Inventory), "GetAllItems", new Type[] { typeof(string), typeof(List<ItemDrop.ItemData>) })]
    [HarmonyPostfix]
    private static void IncludeDedicatedUpgradeCandidates(Inventory __instance, string name, List<ItemDrop.ItemData> items)
    {
        // Only the player inventory, enumerated during a recipe-list refresh, is extended; other
        // GetAllItems calls see unchanged results.
        if (!HearthkeeperPlugin.DedicatedSlotsActive || _recipeListDepth <= 0 || items == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory playerInventory = player.GetInventory();
        if (!ReferenceEquals(__instance, playerInventory)) return;
        Inventory dedicated = DedicatedSlots.Inventory;
        if (dedicated == null) return;

        List<ItemDrop.ItemData> dedicatedItems = new List<ItemDrop.ItemData>();
        // This nested call also hits the postfix, on the dedicated inventory, where the reference
        // check above makes it return early.
        dedicated.GetAllItems(name, dedicatedItems);
        for (int i = 0; i < dedicatedItems.Count; i++)
        {
            ItemDrop.ItemData item = dedicatedItems[i];
            if (item == null) continue;
            Vector2i pos = item.m_gridPos;
            // Items outside usable cells, such as auxiliary cells past the configured count, are
            // left out, and Contains prevents adding an item twice.
            if (DedicatedSlots.IsUsableCell(pos.x, pos.y) && !items.Contains(item)) items.Add(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    [HarmonyPrefix]
    private static void BeforeDoCrafting(InventoryGui __instance, Player player, out bool __state)
    {
        __state = false;
        // Cleared first so a context from an earlier craft never carries into this one.
        _activeUpgrade = null;
        if (__instance == null || player == null || player != Player.m_localPlayer) return;

        ItemDrop.ItemData originalItem = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
        if (originalItem == null) return;
        Inventory dedicated = DedicatedSlots.Inventory;
        // Only an item that currently sits in the dedicated inventory gets a context; ordinary
        // upgrades run untouched.
        if (dedicated == null || !dedicated.ContainsItem(originalItem)) return;

        Vector2i home = originalItem.m_gridPos;
        if (!DedicatedSlots.IsUsableCell(home.x, home.y)) return;
        Recipe recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
        if (recipe == null || recipe.m_item == null) return;
        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null) return;

        CraftingStation station = player.GetCurrentCraftingStation();
        // Whether the station is an upgrader and whether the recipe uses an upgrader resource;
        // RecoverOriginalIfNeeded needs both to avoid restoring an item the game left in place.
        bool specialUpgrader = station != null && station.m_upgrader;
        bool specialHasResource = false;
        if (specialUpgrader && recipe.m_resources != null)
        {
            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement requirement = recipe.m_resources[i];
                if (requirement != null && requirement.m_upgraderResource && requirement.m_resItem != null)
                {
                    specialHasResource = true;
                    break;
                }
            }
        }

        // The result is later recognised by this prefab name together with the home position.
        _activeUpgrade = new UpgradeContext
        {
            Player = player,
            PlayerInventory = playerInventory,
            DedicatedInventory = dedicated,
            OriginalItem = originalItem,
            Home = home,
            ResultPrefabName = recipe.m_item.gameObject.name,
            SpecialUpgrader = specialUpgrader,
            SpecialUpgraderHasResource = specialHasResource
        };
        __state = true;
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    [HarmonyFinalizer]
    private static Exception AfterDoCrafting(bool __state, Exception __exception)
    {
        try
        {
            // Recovery runs only for calls that created a context; the finally block clears the
            // context even if recovery throws.
            if (__state) RecoverOriginalIfNeeded();
        }
        finally
        {
            _activeUpgrade = null;
        }
        return __exception;
    }

    [HarmonyPatch(typeof(Inventory), "ContainsItem", new Type[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPostfix]
    private static void AllowUpgradeMembership(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only turns a false into true, and only for the tracked item queried on the player
        // inventory while that item is still in the dedicated one.
        if (__result) return;
        UpgradeContext ctx = _activeUpgrade;
        if (ctx == null || item == null) return;
        if (!ReferenceEquals(__instance, ctx.PlayerInventory)) return;
        if (!ReferenceEquals(item, ctx.OriginalItem)) return;
        if (!ctx.DedicatedInventory.ContainsItem(item)) return;
        __result = true;
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPrefix]
    private static bool RedirectUpgradeRemoval(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        UpgradeContext ctx = _activeUpgrade;
        if (ctx == null || item == null) return true;
        if (!ReferenceEquals(__instance, ctx.PlayerInventory)) return true;
        if (!ReferenceEquals(item, ctx.OriginalItem)) return true;

        // Skips the player-inventory removal and removes the item from the dedicated inventory
        // instead. OriginalRemoved gates both the result redirect and recovery.
        bool removed = ctx.DedicatedInventory.RemoveItem(item);
        ctx.OriginalRemoved = removed;
        __result = removed;
        return false;
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] {
        typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
    })]
    [HarmonyPrefix]
    private static bool RedirectUpgradeResult(Inventory __instance, string name, int stack, int quality, int variant, long crafterID,
        string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv, ref ItemDrop.ItemData __result)
    {
        UpgradeContext ctx = _activeUpgrade;
        // A result is redirected only after the original was removed, and only when it is added to
        // the player inventory with the recipe's prefab name at the original's grid position.
        if (ctx == null || !ctx.OriginalRemoved) return true;
        if (!ReferenceEquals(__instance, ctx.PlayerInventory)) return true;
        if (!string.Equals(name, ctx.ResultPrefabName, StringComparison.Ordinal)) return true;
        if (position.x != ctx.Home.x || position.y != ctx.Home.y) return true;

        ctx.ResultAttempted = true;
        // ContainsItem then confirms the result really landed in the dedicated inventory.
        // Otherwise the caller gets null and ResultInserted stays false, so the finalizer puts the
        // original back.
        __result = ctx.DedicatedInventory.AddItem(name, stack, quality, variant, crafterID, crafterName, ctx.Home,
            cheated, pickedUp, false);
        ctx.ResultInserted = __result != null && ctx.DedicatedInventory.ContainsItem(__result);
        if (!ctx.ResultInserted)
        {
            __result = null;
            HearthkeeperPlugin.Log?.LogError("Dedicated upgrade replacement could not return to its Hearthkeeper home slot.");
        }
        return false;
    }

    private static void RecoverOriginalIfNeeded()
    {
        UpgradeContext ctx = _activeUpgrade;
        // Nothing to recover when the original never left or the replacement arrived.
        if (ctx == null || !ctx.OriginalRemoved || ctx.ResultInserted) return;

        // Valheim auto-upgraders withdraw the material before proving that the
        // player has enough stamina to apply it. If stamina is exhausted, Valheim
        // legitimately leaves the dedicated item intact and returns only that
        // material, so restoring the original would manufacture a duplicate.
        if (ctx.SpecialUpgrader && !ctx.ResultAttempted && ctx.SpecialUpgraderHasResource) return;

        // If the original is already in the dedicated inventory, adding it again would duplicate
        // it.
        if (ctx.DedicatedInventory.ContainsItem(ctx.OriginalItem)) return;
        // Re-adds the same item object at its home cell.
        if (ctx.DedicatedInventory.AddItem(ctx.OriginalItem, ctx.Home))
        {
            HearthkeeperPlugin.Log?.LogWarning("Dedicated upgrade did not produce a safe replacement; restored the original item to its Hearthkeeper home slot.");
            return;
        }
        HearthkeeperPlugin.Log?.LogError("CRITICAL: Dedicated upgrade failed and Hearthkeeper could not restore the original item to its home slot.");
    }
}
