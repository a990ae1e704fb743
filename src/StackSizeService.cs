/*
 * Rewrites each item prefab's maximum stack size from the plugin's settings every time the object
 * database rebuilds its registers, via the starter postfix at the end of the file. Apply walks
 * every prefab in ObjectDB.m_items and records the first limit it sees for each shared data
 * object, so every later pass computes from that recorded value and not from one it raised
 * earlier. Each item then either gets its recorded limit back, is pinned to 1 as equipment, or
 * gets a computed limit. Consumables that are not ammunition, outside legacy mode, use their own
 * multiplier, cap and overrides, and other customizable items use the general ones.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

internal static class StackSizeService
{
    /// <summary>
    /// Keyed by the shared data object, so each one's native limit is captured on the first pass
    /// only; later calls to Apply read this value back instead of the size a previous pass wrote.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Originals = new();

    internal static void Apply()
    {
        ObjectDB objectDb = ObjectDB.instance;
        // Nothing is changed until the database and its item list exist.
        if (objectDb == null || objectDb.m_items == null)
            return;

        // Parsed again on each call, so edited override text takes effect the next time Apply
        // runs.
        Dictionary<string, int> overrides = ParseOverrides(HearthkeeperPlugin.StackOverrides.Value);
        Dictionary<string, int> consumableOverrides = ParseOverrides(HearthkeeperPlugin.ConsumableStackOverrides.Value);
        for (int i = 0; i < objectDb.m_items.Count; i++)
        {
            GameObject prefab = objectDb.m_items[i];
            ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                continue;

            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            // Stored as at least 1, so a prefab whose native size is 0 or negative is treated as
            // stacking to one.
            if (!Originals.TryGetValue(shared, out int original))
            {
                original = Math.Max(1, shared.m_maxStackSize);
                Originals[shared] = original;
            }

            // With the feature off, every item gets its recorded native limit back, which undoes
            // the sizes written by earlier passes.
            if (!HearthkeeperPlugin.StackSizesEnabled.Value)
            {
                shared.m_maxStackSize = original;
                continue;
            }

            // Non-customizable items are pinned to 1 when IsEquipmentType says so, otherwise kept
            // native; for example a Material with a set name fails CanCustomizeStack and is pinned
            // to 1 by the set-name check in IsEquipmentType.
            if (!CanCustomizeStack(shared, original))
            {
                shared.m_maxStackSize = IsEquipmentType(shared) ? 1 : original;
                continue;
            }

            // Consumables that pass the rules above follow their own entries. Ammunition is
            // excluded from the consumable rules so it follows the general stack settings. Legacy
            // mode sends every item through the general rules.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                !IsAmmunition(shared) && !HearthkeeperPlugin.LegacyStackMode.Value)
            {
                // When consumable stacking is switched off, consumables keep their native size
                // even while general stacking is on.
                shared.m_maxStackSize = HearthkeeperPlugin.ConsumableStackSizesEnabled.Value
                    ? CalculateMaximum(prefab, shared, original,
                        HearthkeeperPlugin.ConsumableStackMultiplier.Value,
                        HearthkeeperPlugin.ConsumableMaximumStackSize.Value,
                        consumableOverrides)
                    : original;
                continue;
            }

            shared.m_maxStackSize = CalculateMaximum(
                prefab,
                shared,
                original,
                HearthkeeperPlugin.StackMultiplier.Value,
                HearthkeeperPlugin.MaximumStackSize.Value,
                overrides);
        }
    }

    /// <summary>
    /// A named override wins over the multiplier, looked up first by prefab name and then by shared
    /// display name; otherwise the native size is scaled and rounded. The result is clamped to the
    /// cap, itself at least 1. Example: native 50, multiplier 2.5, cap 200 gives 125; an override
    /// of 500 gives 200; a multiplier of 0 gives 1.
    /// </summary>
    private static int CalculateMaximum(
        GameObject prefab,
        ItemDrop.ItemData.SharedData shared,
        int original,
        float multiplier,
        int maximum,
        Dictionary<string, int> overrides)
    {
        int limit;
        if (overrides.TryGetValue(prefab.name, out limit) || overrides.TryGetValue(shared.m_name, out limit))
            limit = Math.Max(1, limit);
        else
            limit = (int)Math.Round(original * multiplier);

        return Math.Min(Math.Max(1, maximum), Math.Max(1, limit));
    }

    /// <summary>
    /// An equip status effect or a set name rules an item out whatever its type; after that the
    /// item type decides.
    /// </summary>
    private static bool CanCustomizeStack(ItemDrop.ItemData.SharedData shared, int original)
    {
        if (shared == null)
            return false;
        if (shared.m_equipStatusEffect != null || !string.IsNullOrEmpty(shared.m_setName))
            return false;

        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material:
            case ItemDrop.ItemData.ItemType.Consumable:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Trophy:
            case ItemDrop.ItemData.ItemType.Fish:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                // These item types are inherently stackable.
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                // Only weapons that throw a projectile may stack.
                return IsThrownWeapon(shared);
            // A Misc item qualifies only when its native limit is above 1, so a native single Misc
            // item stays at 1 through the keep-native branch in Apply.
            case ItemDrop.ItemData.ItemType.Misc:
                // Miscellaneous items stack only where they already stacked natively.
                return original > 1 &&
                    shared.m_equipStatusEffect == null &&
                    string.IsNullOrEmpty(shared.m_setName);
            default:
                return false;
        }
    }

    /// <summary>
    /// A thrown weapon is a one-handed weapon whose secondary attack fires a projectile, which lets
    /// it stack while other one-handed weapons are pinned to 1.
    /// </summary>
    private static bool IsThrownWeapon(ItemDrop.ItemData.SharedData shared)
    {
        return shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_attackProjectile != null;
    }

    /// <summary>
    /// Besides the two ammo types, an item with any non-empty ammo type string counts, which keeps
    /// such consumables on the general rules in Apply.
    /// </summary>
    private static bool IsAmmunition(ItemDrop.ItemData.SharedData shared)
    {
        if (shared == null)
            return false;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            return true;
        return !string.IsNullOrEmpty(shared.m_ammoType);
    }

    /// <summary>
    /// Only consulted for items that can't be customized, to choose between a limit of 1 and the
    /// native limit.
    /// </summary>
    private static bool IsEquipmentType(ItemDrop.ItemData.SharedData shared)
    {
        if (shared == null)
            return false;
        if (shared.m_equipStatusEffect != null || !string.IsNullOrEmpty(shared.m_setName))
            return true;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && IsThrownWeapon(shared))
            return false;

        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Customization:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Entries are split on comma, semicolon or newline, then on the first '=' only; names and
    /// values are trimmed and values must parse as positive integers. Example: "Wood=200; Coins=x,
    /// Stone=0" keeps only Wood at 200. Keys compare case-insensitively and later entries overwrite
    /// earlier ones, so "wood=100,Wood=300" yields 300.
    /// </summary>
    private static Dictionary<string, int> ParseOverrides(string raw)
    {
        Dictionary<string, int> values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(raw))
            return values;

        string[] entries = raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Length; i++)
        {
            string[] pair = entries[i].Split(new[] { '=' }, 2);
            int value;
            if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out value) && value > 0)
                values[pair[0].Trim()] = value;
        }
        return values;
    }
}

/// <summary>
/// The object database is ready once its item registers are rebuilt; the stack sizes are applied
/// then, so every item prefab starts with the configured limit.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
internal static class StackSizeServiceStarter
{
    [HarmonyPostfix]
    private static void Postfix() => StackSizeService.Apply();
}
