/*
 * Exposes the local player's equipped items from the dedicated inventory to Epic Loot, which is
 * reached only through reflection and Harmony. Initialize finds the loaded plugin, resolves its
 * API methods and registers GetExtraActiveEquipment as an equipment provider. After a successful
 * registration it hooks presentation readiness and patches the set-piece reader so tooltips count
 * dedicated pieces. Equip and unequip patches on Humanoid invalidate the player's effect cache
 * whenever a dedicated item changes state. Shutdown unregisters the provider and clears the shared
 * static state so that Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    // ── EquipsPlus — Epic Loot compatibility ────────────────────────────────
    // Hearthkeeper stores equipment in its own serialized inventory, outside
    // Humanoid.m_inventory. Epic Loot's public provider API lets EquipsPlus
    // expose that active equipment to EL's set/effect resolvers without making
    // Epic Loot depend on EquipsPlus internals.

    [HarmonyPatch]
    internal static class EpicLootEquipmentBridge
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; if no plugin is loaded under it, Initialize
        /// returns without logging anything.
        /// </summary>
        private const string EpicLootGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// The same id goes to both register and unregister, so the two calls must use this one
        /// constant.
        /// </summary>
        private const string ProviderId = "ZallaTra.Hearthkeeper.EquipsPlus";

        /// <summary>
        /// Set only after a registration succeeds, so Shutdown and InvalidateLocalPlayer do nothing
        /// before that.
        /// </summary>
        private static MethodInfo _unregister;
        private static MethodInfo _invalidate;
        /// <summary>
        /// Guards against registering twice, and gates both cleanup and cache invalidation.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Stays null until the tooltip patch is installed; AppendDedicatedSetPieces returns early
        /// while it is null.
        /// </summary>
        private static Func<ItemDrop.ItemData, string, bool> _isPartOfEpicLootSet;

        internal static void Initialize(Harmony harmony)
        {
            // A declined or failed attempt leaves this false, so a later call tries again.
            if (_registered) return;
            if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out PluginInfo epicLootInfo) ||
                epicLootInfo?.Instance == null) return;

            // EpicLoot.API is Epic Loot's maintained contract. Equips+ supplies
            // equipment; Epic Loot decides whether set/loadout effects apply.
            Type api = epicLootInfo.Instance.GetType().Assembly.GetType("EpicLoot.API", false);
            if (api == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot integration skipped: public API type was not found.");
                return;
            }

            // GetMethod matches parameter types exactly, so the provider parameter must be exactly
            // this delegate type or register resolves to null.
            Type providerType = typeof(Func<Player, List<ItemDrop.ItemData>>);
            MethodInfo register = api.GetMethod("RegisterEquipmentProvider",
                BindingFlags.Static | BindingFlags.Public, null,
                new[] { typeof(string), providerType }, null);
            MethodInfo unregister = api.GetMethod("UnregisterEquipmentProvider",
                BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            MethodInfo invalidate = api.GetMethod("InvalidatePlayerEffectCache",
                BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Player) }, null);
            // All three methods are required; if any one is missing, nothing is registered.
            if (register == null || unregister == null || invalidate == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot integration skipped: the supported equipment-provider API is incomplete.");
                return;
            }

            try
            {
                Func<Player, List<ItemDrop.ItemData>> provider = GetExtraActiveEquipment;
                // Only a boxed true counts as accepted; a void, null or non-bool return is treated
                // as declined.
                bool registered = register.Invoke(null, new object[] { ProviderId, provider }) is bool ok && ok;
                _registered = registered;
                if (!registered)
                {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Equips+ Epic Loot equipment-provider registration was declined.");
                    return;
                }
                _unregister = unregister;
                _invalidate = invalidate;
                // Only subscribed after a successful registration, so the event never invalidates
                // a provider that does not exist.
                DedicatedSlotPersistence.PresentationReady += OnPresentationReady;
                // Clears any effects already cached before the provider existed, so the next
                // resolve includes dedicated items.
                InvalidateLocalPlayer();
                HearthkeeperPlugin.Log?.LogInfo(
                    "Equips+ registered its active equipment with Epic Loot's public provider API.");
                // Has its own try/catch, so a failure here leaves the provider registered.
                InstallSetTooltipReader(harmony, api.Assembly);
            }
            catch (Exception exception)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot provider could not be registered: " + exception.Message);
            }
        }

        internal static void Shutdown()
        {
            // Runs before the _registered check; removing a handler that was never added does no
            // harm.
            DedicatedSlotPersistence.PresentationReady -= OnPresentationReady;
            if (!_registered) return;
            try
            {
                _unregister?.Invoke(null, new object[] { ProviderId });
                // After unregistering, invalidation makes Epic Loot drop the effects it took from
                // dedicated items.
                InvalidateLocalPlayer();
            }
            catch (Exception exception)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot provider cleanup failed: " + exception.Message);
            }
            finally
            {
                // The finally block resets state even when unregister throws, so Initialize can
                // register afresh.
                _registered = false;
                _unregister = null;
                _invalidate = null;
                _isPartOfEpicLootSet = null;
            }
        }

        // Equips+ may be loaded before Epic Loot. Resolve EL's reader only after
        // its API is known to exist, then append dedicated equipment to its
        // result when the native inventory cannot supply it.
        private static void InstallSetTooltipReader(Harmony harmony, Assembly epicLootAssembly)
        {
            if (harmony == null || epicLootAssembly == null) return;
            Type playerExtensions = epicLootAssembly.GetType("EpicLoot.PlayerExtensions", false);
            Type itemExtensions = epicLootAssembly.GetType("EpicLoot.ItemDataExtensions", false);
            MethodInfo source = playerExtensions?.GetMethod("GetEquippedSetPieces",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(Player), typeof(string) }, null);
            MethodInfo belongsToSet = itemExtensions?.GetMethod("IsPartOfSet",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(ItemDrop.ItemData), typeof(string) }, null);
            // Both the reader and the set test must match these exact signatures, or no patch is
            // applied.
            if (source == null || belongsToSet == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ set-tooltip integration skipped: Epic Loot's set-reader contract has changed.");
                return;
            }

            try
            {
                // Binding the static method to a typed delegate lets each postfix call skip
                // reflection Invoke.
                _isPartOfEpicLootSet = (Func<ItemDrop.ItemData, string, bool>)
                    Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string, bool>), belongsToSet);
                MethodInfo postfix = typeof(EpicLootEquipmentBridge).GetMethod(
                    nameof(AppendDedicatedSetPieces), BindingFlags.NonPublic | BindingFlags.Static);
                // The postfix runs after every call to the reader and edits its returned list in
                // place.
                harmony.Patch(source, postfix: new HarmonyMethod(postfix));
                HearthkeeperPlugin.Log?.LogInfo(
                    "Equips+ Epic Loot set-tooltip reader includes active dedicated equipment.");
            }
            catch (Exception exception)
            {
                // Reset so a half-finished install never leaves the postfix active.
                _isPartOfEpicLootSet = null;
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot set-tooltip integration skipped: " + exception.Message);
            }
        }

        private static void AppendDedicatedSetPieces(
            Player player, string setName, ref List<ItemDrop.ItemData> __result)
        {
            // Returns Epic Loot's list unchanged if it is null, the set name is empty, or the set
            // test is unavailable.
            if (__result == null || string.IsNullOrEmpty(setName) || _isPartOfEpicLootSet == null) return;
            foreach (ItemDrop.ItemData item in GetExtraActiveEquipment(player))
            {
                // Skips items already in the list, so a piece the native scan found is never
                // counted twice.
                if (_isPartOfEpicLootSet(item, setName) && !__result.Contains(item)) __result.Add(item);
            }
        }

        /// <summary>
        /// Serves both the registered provider and the tooltip postfix; the result is always a new
        /// list, never null.
        /// </summary>
        private static List<ItemDrop.ItemData> GetExtraActiveEquipment(Player player)
        {
            var result = new List<ItemDrop.ItemData>();
            // Remote players, disabled slots, a restore in progress or presentation not yet ready
            // all give an empty list, so Epic Loot then sees only native gear.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                !HearthkeeperPlugin.DedicatedSlotsActive ||
                DedicatedSlotPersistence.IsRestoring ||
                !DedicatedSlotPersistence.IsPresentationReady) return result;

            Inventory dedicated = DedicatedSlots.Inventory;
            Inventory native = player.GetInventory();
            foreach (ItemDrop.ItemData item in dedicated.GetEquippedItems())
            {
                // An item counts only when the dedicated inventory lists it as equipped and the
                // player also reports it equipped.
                if (item == null || !player.IsItemEquiped(item)) continue;
                // A hand tool is temporarily restored to the native equipped
                // inventory while Valheim uses it. Let Epic Loot's normal
                // Humanoid inventory scan read that transient item instead of
                // counting the same instance once from the native inventory and
                // once from the dedicated home.
                if (native == null || !native.ContainsItem(item)) result.Add(item);
            }
            return result;
        }

        private static void OnPresentationReady()
        {
            InvalidateLocalPlayer();
        }

        internal static void InvalidateLocalPlayer()
        {
            // Does nothing unless registration succeeded and the invalidate method was resolved.
            if (!_registered || _invalidate == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Failures are logged and never rethrown, so the equip and unequip postfixes cannot
            // fail through this call.
            try { _invalidate.Invoke(null, new object[] { player }); }
            catch (Exception exception)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot effect-cache refresh failed: " + exception.Message);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
            new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterEquip(
            Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Failed equips, other humanoids and items outside the dedicated inventory leave the
            // cache as it is.
            if (!__result || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                item == null || !DedicatedSlots.Inventory.ContainsItem(item)) return;
            // Refreshing the player's cached effects is sufficient for the
            // next live resolve.
            InvalidateLocalPlayer();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem),
            new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforeUnequip(
            Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Equipped state is read before the unequip runs, because afterwards the item would no
            // longer report as equipped.
            __state = ReferenceEquals(__instance, Player.m_localPlayer) && item != null &&
                DedicatedSlots.Inventory.ContainsItem(item) && __instance.IsItemEquiped(item);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem),
            new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterUnequip(bool __state)
        {
            // Invalidates only when the prefix saw an equipped dedicated item belonging to the
            // local player.
            if (__state) InvalidateLocalPlayer();
        }
    }
}
