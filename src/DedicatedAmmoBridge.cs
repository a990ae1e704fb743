/*
 * Lets the local player's attack code find, check and consume ammunition stored in the dedicated
 * slot inventory as if it sat in the main inventory. Prefixes on Attack.HaveAmmo, EquipAmmoItem
 * and UseAmmo open a thread-static scope for the local player, and matching finalizers close it
 * even when the original throws. While a scope is open, postfixes on the player's
 * Inventory.GetAmmoItem and ContainsItem fall back to the dedicated inventory. During UseAmmo
 * alone, removals of a dedicated item are rerouted there. TryToggleSelectedAmmo opens the same
 * scope around a direct equip.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

/// <summary>
/// Adapts a narrowly scoped player Attack/Inventory operation to the dedicated
/// ammo inventory. Attack.UseAmmo verifies and later consumes the exact item
/// selected through Inventory.GetAmmoItem, so the player's main inventory
/// remains untouched.
/// </summary>
[HarmonyPatch]
internal static class DedicatedAmmoBridge
{
    // Attack methods run synchronously on the owning Unity thread. Thread
    // static depth balances nested/recursive calls without global scopes.
    [ThreadStatic]
    private static int _ammoScopeDepth;

    /// <summary>
    /// Only UseAmmo raises this counter, so lookups during HaveAmmo or equipping can widen searches
    /// but can never reroute a removal.
    /// </summary>
    [ThreadStatic]
    private static int _useAmmoScopeDepth;

    /// <summary>
    /// Returns false without touching either counter when the plugin is disabled, dedicated slots
    /// are inactive, or the character is not the local player. Callers must call ExitAmmoScope only
    /// after a true result.
    /// </summary>
    private static bool EnterAmmoScope(Humanoid character, bool consuming)
    {
        if (HearthkeeperPlugin.Enabled == null ||
            !HearthkeeperPlugin.Enabled.Value ||
            !HearthkeeperPlugin.DedicatedSlotsActive)
            return false;

        Player player = Player.m_localPlayer;
        // The object cast makes this a plain reference comparison with the local player.
        if (player == null || character == null || (object)character != player)
            return false;

        _ammoScopeDepth++;
        if (consuming)
            _useAmmoScopeDepth++;
        return true;
    }

    private static void ExitAmmoScope(bool consuming)
    {
        // Both decrements stop at zero, so an unmatched exit cannot drive a counter negative and
        // disable later scopes.
        if (consuming && _useAmmoScopeDepth > 0)
            _useAmmoScopeDepth--;
        if (_ammoScopeDepth > 0)
            _ammoScopeDepth--;
    }

    /// <summary>
    /// The UseAmmo prefix receives only the Attack instance, so the attacker is read from this
    /// field. If the lookup fails, the character is null and no scope opens.
    /// </summary>
    private static readonly FieldInfo AttackCharacterField =
        AccessTools.Field(typeof(Attack), "m_character");

    /// <summary>
    /// Accepts an item only if it is the exact object stored at its own grid position in an
    /// auxiliary cell of the dedicated inventory, and only if it has an ammo type.
    /// </summary>
    private static bool IsDedicatedAmmo(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return false;

        Inventory ammo = DedicatedSlots.Inventory;
        if (ammo == null)
            return false;

        Vector2i position = item.m_gridPos;
        if (!DedicatedSlots.IsAuxiliaryCell(position.x, position.y))
            return false;
        // A main-inventory item whose coordinates happen to match an auxiliary cell fails here,
        // because a different object occupies that cell in the dedicated inventory.
        if (ammo.GetItemAt(position.x, position.y) != item)
            return false;

        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // Consumables with an ammo type count here, so they can be found and consumed, but
        // IsSelectableDedicatedAmmo excludes them from selection.
        return (type == ItemDrop.ItemData.ItemType.Ammo ||
                type == ItemDrop.ItemData.ItemType.Consumable ||
                type == ItemDrop.ItemData.ItemType.AmmoNonEquipable) &&
               !string.IsNullOrEmpty(item.m_shared.m_ammoType);
    }

    /// <summary>
    /// Returns true only for the ammo classes Valheim lets a player select.
    /// Mead, status potions and other ordinary consumables remain
    /// stored in the dedicated inventory but are not selectable here.
    /// </summary>
    internal static bool IsSelectableDedicatedAmmo(ItemDrop.ItemData item)
    {
        if (!IsDedicatedAmmo(item))
            return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Ammo ||
               type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
    }

    /// <summary>
    /// Toggles equipment of a selectable dedicated ammo item for the player.
    /// Every other dedicated item is refused.
    /// </summary>
    internal static bool TryToggleSelectedAmmo(Player player, ItemDrop.ItemData item)
    {
        if (player == null || !IsSelectableDedicatedAmmo(item))
            return false;

        // Unequipping needs no scope because the item is already equipped.
        if (player.IsItemEquiped(item))
        {
            player.UnequipItem(item, triggerEquipEffects: true);
            return true;
        }

        // While the scope is open, ContainsItem on the player inventory reports the dedicated item
        // as present, so the equip is not refused for membership.
        if (!EnterAmmoScope(player, consuming: false))
            return false;
        try
        {
            return player.EquipItem(item, triggerEquipEffects: true);
        }
        finally
        {
            ExitAmmoScope(consuming: false);
        }
    }

    private static Inventory PlayerInventory()
    {
        Player player = Player.m_localPlayer;
        // Unity's bool conversion also treats a destroyed player object as absent.
        return player ? player.GetInventory() : null;
    }

    [HarmonyPatch(typeof(Attack), "HaveAmmo")]
    [HarmonyPrefix]
    private static void BeforeHaveAmmo(Humanoid character, out bool __state)
    {
        // __state records whether the scope was entered, so the finalizer exits only a scope this
        // call opened.
        __state = EnterAmmoScope(character, consuming: false);
    }

    [HarmonyPatch(typeof(Attack), "HaveAmmo")]
    [HarmonyFinalizer]
    private static Exception AfterHaveAmmo(bool __state, Exception __exception)
    {
        // Returning __exception rethrows any exception from the original unchanged, after the
        // depth has been rebalanced.
        if (__state)
            ExitAmmoScope(consuming: false);
        return __exception;
    }

    [HarmonyPatch(typeof(Attack), "EquipAmmoItem")]
    [HarmonyPrefix]
    private static void BeforeEquipAmmoItem(Humanoid character, out bool __state)
    {
        __state = EnterAmmoScope(character, consuming: false);
    }

    [HarmonyPatch(typeof(Attack), "EquipAmmoItem")]
    [HarmonyFinalizer]
    private static Exception AfterEquipAmmoItem(bool __state, Exception __exception)
    {
        if (__state)
            ExitAmmoScope(consuming: false);
        return __exception;
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    [HarmonyPrefix]
    private static void BeforeUseAmmo(Attack __instance, out bool __state)
    {
        // Yields null when the field was not found, and EnterAmmoScope then refuses.
        Humanoid character = AttackCharacterField?.GetValue(__instance) as Humanoid;
        __state = EnterAmmoScope(character, consuming: true);
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    [HarmonyFinalizer]
    private static Exception AfterUseAmmo(bool __state, Exception __exception)
    {
        if (__state)
            ExitAmmoScope(consuming: true);
        return __exception;
    }

    [HarmonyPatch(typeof(Inventory), "GetAmmoItem")]
    [HarmonyPostfix]
    private static void IncludeDedicatedAmmo(
        Inventory __instance, string ammoName, string matchPrefabName,
        ref ItemDrop.ItemData __result)
    {
        // Runs only when the game's own search found nothing, so ammunition in the main inventory
        // keeps priority. For example, arrows in both inventories resolve to the main-inventory
        // stack.
        if (_ammoScopeDepth <= 0 || __result != null || string.IsNullOrEmpty(ammoName))
            return;

        Inventory playerInventory = PlayerInventory();
        // Searches of other inventories, such as containers, are left alone.
        if (playerInventory == null || __instance != playerInventory)
            return;

        Inventory ammo = DedicatedSlots.Inventory;
        if (ammo == null)
            return;

        // Query the dedicated inventory with the same name/prefab matching
        // rule Valheim applies to the player's inventory. IsDedicatedAmmo
        // revalidates the item's grid position and class.
        ItemDrop.ItemData candidate = ammo.GetAmmoItem(ammoName, matchPrefabName);
        if (!IsDedicatedAmmo(candidate))
            return;

        __result = candidate;
    }

    [HarmonyPatch(typeof(Inventory), "ContainsItem", new[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPostfix]
    private static void AllowDedicatedAmmoMembership(
        Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // A positive result from the original is kept, and only dedicated items are added.
        if (_ammoScopeDepth <= 0 || __result || !IsDedicatedAmmo(item))
            return;

        Inventory playerInventory = PlayerInventory();
        if (playerInventory == null || __instance != playerInventory)
            return;
        __result = true;
    }

    /// <summary>
    /// While UseAmmo runs for the local player, Valheim removes ammunition
    /// from the player's inventory through either Inventory.RemoveItem or
    /// Inventory.RemoveOneItem. These prefixes redirect the removal of a
    /// dedicated item to the dedicated inventory.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "RemoveItem",
        new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    [HarmonyPrefix]
    private static bool RedirectDedicatedAmmoRemoval(
        Inventory __instance, ItemDrop.ItemData item, int amount,
        ref bool __result)
    {
        // Returning true runs the original removal. Returning false skips it and hands back the
        // __result set here.
        if (_useAmmoScopeDepth <= 0 || !IsDedicatedAmmo(item))
            return true;

        Inventory playerInventory = PlayerInventory();
        if (playerInventory == null || __instance != playerInventory)
            return true;

        Inventory ammo = DedicatedSlots.Inventory;
        // IsDedicatedAmmo has just confirmed that the dedicated inventory exists and holds this
        // item.
        __result = ammo.RemoveItem(item, amount);
        if (!__result)
            HearthkeeperPlugin.Log?.LogError(
                "Dedicated ammo removal failed for " + item.m_shared.m_name + ".");
        // The original is skipped even when removal fails, so the main inventory is never changed
        // for a dedicated item.
        return false;
    }

    [HarmonyPatch(typeof(Inventory), "RemoveOneItem",
        new[] { typeof(ItemDrop.ItemData) })]
    [HarmonyPrefix]
    private static bool RedirectDedicatedConsumableAmmoRemoval(
        Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (_useAmmoScopeDepth <= 0 || !IsDedicatedAmmo(item))
            return true;

        Inventory playerInventory = PlayerInventory();
        if (playerInventory == null || __instance != playerInventory)
            return true;

        Inventory ammo = DedicatedSlots.Inventory;
        // Mirrors the RemoveItem redirect for the single-item removal path.
        __result = ammo.RemoveOneItem(item);
        if (!__result)
            HearthkeeperPlugin.Log?.LogError(
                "Dedicated consumable ammo removal failed for " +
                item.m_shared.m_name + ".");
        return false;
    }
}
