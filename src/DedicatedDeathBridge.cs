using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Gives the dedicated row the same death consequence as the native gear
    /// inventory.
    /// </summary>
    [HarmonyPatch]
    internal static class DedicatedDeathBridge
    {
        /// <summary>
        /// Capture Squirrel's death snapshot early, while the inventory still
        /// has its native shape.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void BeforeCreateTombStone(Player __instance)
        {
            // First priority puts this ahead of other CreateTombStone prefixes, before anything
            // changes the inventory.
            Squirrel.CaptureDeathCompatibility(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyPostfix]
        private static void AfterCreateTombStone(Player __instance, bool __runOriginal)
        {
            // Logged before any early return, so it runs whether or not dedicated handling
            // applies.
            Squirrel.LogDeathCompatibility(__instance, __runOriginal);

            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)
                || !HearthkeeperPlugin.DedicatedSlotsActive)
                return;

            // When another prefix skipped native tombstone creation, the dedicated row is kept to
            // match.
            if (!__runOriginal)
            {
                HearthkeeperPlugin.Log?.LogInfo(
                    "Dedicated death handling: native tombstone creation was suppressed; dedicated inventory retained.");
                return;
            }

            var inventory = DedicatedSlots.Inventory;
            if (inventory == null || inventory.NrOfItems() == 0)
                return;
            if (ZoneSystem.instance == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Dedicated death handling skipped because ZoneSystem was unavailable.");
                return;
            }

            // Keep-inventory worlds leave every dedicated item on the character.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory))
            {
                HearthkeeperPlugin.Log?.LogInfo(
                    "Dedicated death handling: world rules keep inventory.");
                return;
            }

            bool keepEquipped = ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepEquipment);
            bool keepUnequipped = ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepUnequipped);
            bool keepHotbar = ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepHotbar);

            // The order mirrors the world keys: unequip, then keep or bury the unequipped items, so
            // hotbar-kept items lose only their equipped state.
            try
            {
                // Without KeepEquipment nothing stays equipped: with no key set the items go to the
                // grave, and KeepHotbar keeps items but not their equipped state.
                if (!keepEquipped)
                    UnequipDedicatedItems(__instance, inventory);

                // Either key means unequipped items are kept rather than sent to the grave. They
                // stay in their cells: the grave takes only unequipped items, so none needs one.
                // (Inventory.RemoveUnequipped would delete them.)
                if (keepUnequipped || keepHotbar)
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "Dedicated death handling: world rules keep unequipped items.");
                    return;
                }

                // Counted before spawning so an empty grave is never created.
                int graveItems = CountGraveItems(inventory);
                if (graveItems == 0)
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "Dedicated death handling: no dedicated items require a grave.");
                    return;
                }

                var prefab = __instance.m_tombstone;
                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (prefab == null || profile == null)
                {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Dedicated death handling could not create a grave; dedicated items were left on the character.");
                    return;
                }

                // Offset 0.75 to the character's right so it does not spawn inside the native
                // tombstone.
                var spawnPoint = __instance.GetCenterPoint() + __instance.transform.right * 0.75f;
                var tomb = Object.Instantiate(prefab, spawnPoint, __instance.transform.rotation);
                var container = tomb.GetComponent<Container>();
                var marker = tomb.GetComponent<TombStone>();
                if (container == null || marker == null || container.GetInventory() == null)
                {
                    // An incomplete prefab instance is destroyed so no empty grave stays in the
                    // world.
                    Object.Destroy(tomb);
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Dedicated death handling created an invalid tombstone; dedicated items were left on the character.");
                    return;
                }

                container.GetInventory().MoveInventoryToGrave(inventory);
                marker.Setup(profile.GetName(), profile.GetPlayerID());
                HearthkeeperPlugin.Log?.LogInfo(
                    "Dedicated death handling: moved " + graveItems + " item stack(s) into a Hearthkeeper tombstone.");
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and swallowed so the death flow continues; items not yet
                // moved stay on the character.
                HearthkeeperPlugin.Log?.LogError("Dedicated death handling failed: " + ex);
            }
        }

        private static void UnequipDedicatedItems(Player player, Inventory inventory)
        {
            // Iterates a copy, because UnequipItem can change the inventory's item list.
            var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null && item.m_equipped)
                    player.UnequipItem(item, false);
            }
        }

        private static int CountGraveItems(Inventory inventory)
        {
            int count = 0;
            foreach (var item in inventory.GetAllItems())
            {
                // Quest items are not counted as grave items.
                if (item == null || item.m_shared == null || item.m_shared.m_questItem)
                    continue;
                if (item.m_equipped)
                    continue; // Tombstone.MoveInventoryToGrave will not move this item.
                count++;
            }
            return count;
        }
    }
}
