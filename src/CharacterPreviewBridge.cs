/*
 * Harmony postfix on the startup screen's character preview that reads the dedicated slot
 * inventory saved in the preview player's custom data. That data is a Base64 string loaded through
 * a ZPackage into a temporary inventory. It then draws the armour and hand items on the preview's
 * VisEquipment. Wearables come straight from fixed equipment-row columns. Hand items are chosen
 * from equipped items in the player inventory, two equipment columns and the auxiliary row, then a
 * torch is fitted into a free hand. The number of visuals set is logged, and any failure while
 * decoding or applying is logged as a warning instead of thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

// Copies the dedicated equipment stored in the character's custom data onto the
// startup character preview.
[HarmonyPatch]
internal static class CharacterPreviewBridge
{
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupCharacterPreview))]
    [HarmonyPostfix]
    private static void AfterSetupCharacterPreview(FejdStartup __instance, PlayerProfile profile)
    {
        // The patch does nothing when the plugin is disabled, its setting is missing, or dedicated
        // slots are inactive.
        if (__instance == null || profile == null) return;
        if (HearthkeeperPlugin.Enabled == null || !HearthkeeperPlugin.Enabled.Value || !HearthkeeperPlugin.DedicatedSlotsActive) return;
        Player preview = __instance.GetPreviewPlayer();
        if (preview == null || preview.m_customData == null) return;
        // Profiles without a saved entry, or with an empty one, leave the preview unchanged.
        if (!preview.m_customData.TryGetValue(DedicatedSlotPersistence.SaveKey, out string encoded) || string.IsNullOrEmpty(encoded)) return;

        try
        {
            byte[] payload = Convert.FromBase64String(encoded);
            // The temporary inventory uses the dedicated slot dimensions so the payload's cell
            // coordinates match the columns read below.
            Inventory inventory = new("Hearthkeeper Character Preview", null, DedicatedSlots.Width, DedicatedSlots.Height);
            inventory.Load(new ZPackage(payload));
            VisEquipment visEquipment = preview.GetComponent<VisEquipment>();
            if (visEquipment == null)
            {
                HearthkeeperPlugin.Log?.LogWarning("Character preview could not find VisEquipment.");
                return;
            }
            // The logged total is wearables drawn plus hands filled; for example helmet, chest and
            // a right-hand weapon give 3.
            Squirrel.LogCharacterPreviewApplied(ApplyWearableVisuals(inventory, visEquipment) + ApplyHandVisuals(inventory, preview.GetInventory(), visEquipment));
        }
        catch (Exception ex)
        {
            // A malformed Base64 string or a payload that fails to load ends up here. Visuals
            // applied before the failure stay on the preview.
            HearthkeeperPlugin.Log?.LogWarning("Character preview could not read Hearthkeeper dedicated equipment: " + ex);
        }
    }

    /// <summary>
    /// Columns 0 to 5 of the equipment row map to helmet, shoulders, chest, legs, utility and
    /// trinket. The result counts how many of these were set.
    /// </summary>
    private static int ApplyWearableVisuals(Inventory inventory, VisEquipment visEquipment)
    {
        int count = 0;
        ItemDrop.ItemData head = inventory.GetItemAt(0, DedicatedSlots.EquipmentRow);
        if (head != null) { visEquipment.SetHelmetItem(GetItemHash(head)); count++; }

        ItemDrop.ItemData shoulders = inventory.GetItemAt(1, DedicatedSlots.EquipmentRow);
        if (shoulders != null)
        {
            visEquipment.SetShoulderItem(GetItemHash(shoulders), shoulders.m_variant, shoulders.m_quality);
            count++;
        }

        ItemDrop.ItemData chest = inventory.GetItemAt(2, DedicatedSlots.EquipmentRow);
        if (chest != null) { visEquipment.SetChestItem(GetItemHash(chest)); count++; }

        ItemDrop.ItemData legs = inventory.GetItemAt(3, DedicatedSlots.EquipmentRow);
        if (legs != null) { visEquipment.SetLegItem(GetItemHash(legs)); count++; }

        ItemDrop.ItemData utility = inventory.GetItemAt(4, DedicatedSlots.EquipmentRow);
        if (utility != null) { visEquipment.SetUtilityItem(GetItemHash(utility)); count++; }

        ItemDrop.ItemData trinket = inventory.GetItemAt(5, DedicatedSlots.EquipmentRow);
        // The trinket is set by prefab name rather than hash, so a trinket without a drop prefab
        // is skipped.
        if (trinket != null && trinket.m_dropPrefab != null)
        {
            visEquipment.SetTrinketItem(trinket.m_dropPrefab.name);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Equipped items are scanned in a fixed order: player inventory, then equipment columns 6 and
    /// 7, then each auxiliary slot. A later candidate overrides an earlier one in the same role.
    /// </summary>
    private static int ApplyHandVisuals(Inventory dedicatedInventory, Inventory playerInventory, VisEquipment visEquipment)
    {
        if (dedicatedInventory == null || visEquipment == null) return 0;
        ItemDrop.ItemData rightItem = null;
        ItemDrop.ItemData leftItem = null;
        ItemDrop.ItemData torchItem = null;
        if (playerInventory != null)
        {
            foreach (ItemDrop.ItemData item in playerInventory.GetAllItems())
            {
                if (item == null || !item.m_equipped || item.m_shared == null) continue;
                AssignHandCandidate(item, ref rightItem, ref leftItem, ref torchItem);
            }
        }
        for (int column = 6; column < 8; column++)
        {
            ItemDrop.ItemData item = dedicatedInventory.GetItemAt(column, DedicatedSlots.EquipmentRow);
            if (item == null || !item.m_equipped || item.m_shared == null) continue;
            AssignHandCandidate(item, ref rightItem, ref leftItem, ref torchItem);
        }
        for (int slot = 0; slot < DedicatedSlots.AuxiliarySlotCount; slot++)
        {
            ItemDrop.ItemData item = dedicatedInventory.GetItemAt(slot, DedicatedSlots.AuxiliaryRow);
            if (item == null || !item.m_equipped || item.m_shared == null) continue;
            AssignHandCandidate(item, ref rightItem, ref leftItem, ref torchItem);
            // Records which hand the item holds after assignment, for logging only; slot numbers
            // are logged one-based.
            string role = rightItem == item ? "right" : leftItem == item ? "left" : torchItem == item ? "torch" : "ignored";
            Squirrel.LogCharacterPreviewAuxCandidate(slot + 1, item, GetItemHash(item), role);
        }
        // A torch goes left only beside a one-handed weapon with the left hand free; otherwise it
        // replaces the right item. Sword plus torch shows sword right, torch left. Sword, shield
        // and torch shows torch right, shield left.
        if (torchItem != null)
        {
            if (rightItem != null && rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && leftItem == null)
                leftItem = torchItem;
            else
                rightItem = torchItem;
        }
        visEquipment.SetRightItem(GetItemHash(rightItem), rightItem != null ? rightItem.m_quality : 0);
        visEquipment.SetLeftItem(GetItemHash(leftItem), leftItem != null ? leftItem.m_variant : 0, leftItem != null ? leftItem.m_quality : 0);
        // Returns 0 to 2, the number of hands holding an item.
        return (rightItem != null ? 1 : 0) + (leftItem != null ? 1 : 0);
    }

    /// <summary>
    /// Tools count as right-hand items. Bows and both two-handed kinds clear the other hand and any
    /// pending torch, so one found after a sword and shield removes both.
    /// </summary>
    private static void AssignHandCandidate(ItemDrop.ItemData item, ref ItemDrop.ItemData rightItem, ref ItemDrop.ItemData leftItem, ref ItemDrop.ItemData torchItem)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                leftItem = item;
                rightItem = null;
                torchItem = null;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                rightItem = item;
                leftItem = null;
                torchItem = null;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                leftItem = item;
                rightItem = null;
                torchItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                torchItem = item;
                break;
        }
    }

    /// <summary>
    /// Empty items and items without a drop prefab hash to 0; others use the stable hash of the
    /// prefab name.
    /// </summary>
    private static int GetItemHash(ItemDrop.ItemData item) =>
        item == null || item.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
}
