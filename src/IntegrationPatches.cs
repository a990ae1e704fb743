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
    internal static class DedicatedUpgradeBridge
    {
        /// <summary>
        /// A counter rather than a flag, so nested UpdateRecipeList calls keep dedicated items
        /// visible until the outermost call returns. ThreadStatic keeps a rebuild on one thread
        /// from widening GetAllItems on another.
        /// </summary>
        [ThreadStatic] private static int _recipeListDepth;
        /// <summary>
        /// Set only for the span of one local-player DoCrafting call. The ContainsItem, RemoveItem
        /// and AddItem patches redirect only while this is non-null.
        /// </summary>
        [ThreadStatic] private static UpgradeContext _activeUpgrade;

        private static readonly FieldInfo CraftUpgradeItemField =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo CraftRecipeField =
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        /// <summary>
        /// Progress of one dedicated upgrade. The finalizer reads these flags to decide whether the
        /// removed original must go back to its home slot.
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

        // Valheim filters its crafting list through Inventory.HaveItem, which
        // is limited to the native 4x8 backpack. Include dedicated equipment
        // only while rebuilding the player-inventory recipe list.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        [HarmonyPrefix]
        private static void BeforeUpdateRecipeList()
        {
            _recipeListDepth++;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        [HarmonyFinalizer]
        private static Exception AfterUpdateRecipeList(Exception __exception)
        {
            // Never drops below zero. A negative depth would make the next rebuild count to zero
            // and skip dedicated items.
            if (_recipeListDepth > 0) _recipeListDepth--;
            // Returning the exception unchanged rethrows it; this finalizer only keeps the depth
            // balanced.
            return __exception;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllItems),
            new[] { typeof(string), typeof(List<ItemDrop.ItemData>) })]
        [HarmonyPostfix]
        private static void IncludeDedicatedUpgradeCandidates(
            Inventory __instance, string name, List<ItemDrop.ItemData> items)
        {
            if (!HearthkeeperPlugin.DedicatedSlotsActive ||
                _recipeListDepth <= 0 || items == null) return;
            Player player = Player.m_localPlayer;
            // Only the local player's native inventory is widened; chests and other inventories
            // are left alone.
            if (player == null || !ReferenceEquals(__instance,
                    player.GetInventory())) return;

            Inventory dedicated = DedicatedSlots.Inventory;
            if (dedicated == null) return;
            var dedicatedItems = new List<ItemDrop.ItemData>();
            // This call re-enters the postfix, but its instance is not the player inventory, so
            // the inner call returns at once.
            dedicated.GetAllItems(name, dedicatedItems);
            for (int i = 0; i < dedicatedItems.Count; i++)
            {
                ItemDrop.ItemData item = dedicatedItems[i];
                if (item == null) continue;
                Vector2i pos = item.m_gridPos;
                // Contains keeps an instance that is already listed from being added twice.
                if (DedicatedSlots.IsUsableCell(pos.x, pos.y) &&
                    !items.Contains(item)) items.Add(item);
            }
        }

        // DoCrafting revalidates the player inventory immediately before use.
        // Valheim removes that item before crafting the upgraded result; do so
        // from the dedicated inventory for an eligible equipment home.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPrefix]
        private static void BeforeDoCrafting(InventoryGui __instance, Player player,
            out bool __state)
        {
            __state = false;
            // Cleared first so a context left from an earlier call cannot redirect this craft.
            _activeUpgrade = null;
            if (__instance == null || player == null ||
                !ReferenceEquals(player, Player.m_localPlayer)) return;
            // A null upgrade item means a fresh craft rather than an upgrade, so nothing is
            // redirected.
            var original = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
            if (original == null) return;
            Inventory dedicated = DedicatedSlots.Inventory;
            if (dedicated == null || !dedicated.ContainsItem(original)) return;
            Vector2i home = original.m_gridPos;
            // The result is later matched and placed by this home position, so it must be a usable
            // cell.
            if (!DedicatedSlots.IsUsableCell(home.x, home.y)) return;
            Recipe recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
            if (recipe == null || recipe.m_item == null) return;
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;

            CraftingStation station = player.GetCurrentCraftingStation();
            // At an upgrader station, a recipe with an upgrader resource consumes the input
            // without adding a result. That is recorded so recovery does not restore it.
            bool specialUpgrader = station != null && station.m_upgrader;
            bool hasSpecialResource = false;
            if (specialUpgrader && recipe.m_resources != null)
            {
                for (int i = 0; i < recipe.m_resources.Length; i++)
                {
                    Piece.Requirement req = recipe.m_resources[i];
                    if (req != null && req.m_upgraderResource && req.m_resItem != null)
                    { hasSpecialResource = true; break; }
                }
            }

            _activeUpgrade = new UpgradeContext
            {
                Player = player,
                PlayerInventory = playerInventory,
                DedicatedInventory = dedicated,
                OriginalItem = original,
                Home = home,
                ResultPrefabName = recipe.m_item.gameObject.name,
                SpecialUpgrader = specialUpgrader,
                SpecialUpgraderHasResource = hasSpecialResource
            };
            // Tells the finalizer that this call created the context and may need recovery.
            __state = true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyFinalizer]
        private static Exception AfterDoCrafting(bool __state, Exception __exception)
        {
            // Finalizers run even when DoCrafting throws, so a removed original can still be
            // restored. The finally stops all redirection once the craft ends.
            try { if (__state) RecoverOriginalIfNeeded(); }
            finally { _activeUpgrade = null; }
            return __exception;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem),
            new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        private static void AllowUpgradeMembership(
            Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result) return;
            UpgradeContext context = _activeUpgrade;
            if (context == null || item == null) return;
            // Claims membership only for the upgrade original, only in the player inventory, and
            // only while it really sits in the dedicated inventory. This lets DoCrafting's
            // revalidation pass.
            if (!ReferenceEquals(__instance, context.PlayerInventory)) return;
            if (!ReferenceEquals(item, context.OriginalItem)) return;
            if (!context.DedicatedInventory.ContainsItem(item)) return;
            __result = true;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
            new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static bool RedirectUpgradeRemoval(
            Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            UpgradeContext context = _activeUpgrade;
            if (context == null || item == null ||
                !ReferenceEquals(__instance, context.PlayerInventory) ||
                !ReferenceEquals(item, context.OriginalItem)) return true;
            // Removes from the dedicated inventory instead; returning false skips the native
            // removal. OriginalRemoved then gates both the result redirect and the recovery.
            bool removed = context.DedicatedInventory.RemoveItem(item);
            context.OriginalRemoved = removed;
            __result = removed;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]
        {
            typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool),
            typeof(bool), typeof(bool)
        })]
        [HarmonyPrefix]
        private static bool RedirectUpgradeResult(
            Inventory __instance, string name, int stack, int quality,
            int variant, long crafterID, string crafterName, Vector2i position,
            bool cheated, bool pickedUp, bool dropIfFullInv,
            ref ItemDrop.ItemData __result)
        {
            UpgradeContext context = _activeUpgrade;
            // Redirects only after the original was removed. The name must match exactly and the
            // position must be the home cell; every other AddItem runs natively.
            if (context == null || !context.OriginalRemoved ||
                !ReferenceEquals(__instance, context.PlayerInventory) ||
                !string.Equals(name, context.ResultPrefabName,
                    StringComparison.Ordinal) ||
                position.x != context.Home.x || position.y != context.Home.y)
                return true;

            context.ResultAttempted = true;
            // dropIfFullInv is forced false so a failed placement never drops the result on the
            // ground. The failure is left to recovery.
            __result = context.DedicatedInventory.AddItem(
                name, stack, quality, variant, crafterID, crafterName,
                context.Home, cheated, pickedUp, false);
            // The returned item must actually be held by the dedicated inventory, not merely be
            // non-null.
            context.ResultInserted = __result != null &&
                context.DedicatedInventory.ContainsItem(__result);
            if (!context.ResultInserted)
            {
                // A null result reports that nothing was added; the finalizer then restores the
                // original.
                __result = null;
                HearthkeeperPlugin.Log?.LogError(
                    "Dedicated upgrade replacement could not return to its Hearthkeeper home slot.");
            }
            return false;
        }

        private static void RecoverOriginalIfNeeded()
        {
            UpgradeContext context = _activeUpgrade;
            // Nothing to recover if the original was never removed or its replacement is already
            // in place.
            if (context == null || !context.OriginalRemoved || context.ResultInserted)
                return;
            // A special upgrader recipe that carries an upgrader resource
            // removes the equipment without adding a result. Do not resurrect
            // that intentionally-consumed input.
            if (context.SpecialUpgrader && !context.ResultAttempted &&
                context.SpecialUpgraderHasResource) return;
            // Avoids adding the original a second time if it is already back.
            if (context.DedicatedInventory.ContainsItem(context.OriginalItem)) return;
            if (context.DedicatedInventory.AddItem(context.OriginalItem, context.Home))
                HearthkeeperPlugin.Log?.LogWarning(
                    "Dedicated upgrade did not produce a safe replacement; restored the original item to its Hearthkeeper home slot.");
            else
                HearthkeeperPlugin.Log?.LogError(
                    "CRITICAL: Dedicated upgrade failed and Hearthkeeper could not restore the original item to its home slot.");
        }
    }

    [HarmonyPatch]
    internal static class EpicLootEquipmentBridge
    {
        private const string EpicLootGuid = "randyknapp.mods.epicloot";
        private const string ProviderId = "ZallaTra.Hearthkeeper.EquipsPlus";

        /// <summary>
        /// These are set only after registration succeeds, and Shutdown clears them.
        /// </summary>
        private static MethodInfo _unregister;
        private static MethodInfo _invalidate;
        private static bool _registered;
        private static Func<ItemDrop.ItemData, string, bool> _isPartOfEpicLootSet;

        internal static void Initialize(Harmony harmony)
        {
            // Repeated calls after a successful registration do nothing.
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

            // GetMethod matches parameter types exactly, so this delegate type must equal the
            // API's signature.
            Type providerType = typeof(Func<Player, List<ItemDrop.ItemData>>);
            MethodInfo register = api.GetMethod("RegisterEquipmentProvider",
                BindingFlags.Static | BindingFlags.Public, null,
                new[] { typeof(string), providerType }, null);
            MethodInfo unregister = api.GetMethod("UnregisterEquipmentProvider",
                BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            MethodInfo invalidate = api.GetMethod("InvalidatePlayerEffectCache",
                BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Player) }, null);
            // All three are required; without unregister and invalidate, a registered provider
            // could be neither removed nor refreshed.
            if (register == null || unregister == null || invalidate == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot integration skipped: the supported equipment-provider API is incomplete.");
                return;
            }

            try
            {
                Func<Player, List<ItemDrop.ItemData>> provider = GetExtraActiveEquipment;
                // Any return other than a boolean true is treated as declined.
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
                DedicatedSlotPersistence.PresentationReady += OnPresentationReady;
                // Refreshes at once so dedicated gear already equipped counts without waiting for
                // an equip change.
                InvalidateLocalPlayer();
                HearthkeeperPlugin.Log?.LogInfo(
                    "Equips+ registered its active equipment with Epic Loot's public provider API.");
                // The set-tooltip patch is installed only after the provider registered.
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
            // Unsubscribes unconditionally; removing a handler that was never added has no effect.
            DedicatedSlotPersistence.PresentationReady -= OnPresentationReady;
            if (!_registered) return;
            try
            {
                _unregister?.Invoke(null, new object[] { ProviderId });
                // Invalidates after unregistering so cached effects drop the dedicated gear.
                InvalidateLocalPlayer();
            }
            catch (Exception exception)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot provider cleanup failed: " + exception.Message);
            }
            finally
            {
                // Cleared even when unregister throws, so Initialize can register again.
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
            if (source == null || belongsToSet == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ set-tooltip integration skipped: Epic Loot's set-reader contract has changed.");
                return;
            }

            try
            {
                // A typed delegate avoids a reflection Invoke on every tooltip read.
                _isPartOfEpicLootSet = (Func<ItemDrop.ItemData, string, bool>)
                    Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string, bool>), belongsToSet);
                MethodInfo postfix = typeof(EpicLootEquipmentBridge).GetMethod(
                    nameof(AppendDedicatedSetPieces), BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(source, postfix: new HarmonyMethod(postfix));
                HearthkeeperPlugin.Log?.LogInfo(
                    "Equips+ Epic Loot set-tooltip reader includes active dedicated equipment.");
            }
            catch (Exception exception)
            {
                // Cleared if patching failed after the delegate was bound, so the postfix stays
                // inert.
                _isPartOfEpicLootSet = null;
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ Epic Loot set-tooltip integration skipped: " + exception.Message);
            }
        }

        private static void AppendDedicatedSetPieces(
            Player player, string setName, ref List<ItemDrop.ItemData> __result)
        {
            // Only appends to Epic Loot's own result; a null result or empty set name is left
            // untouched.
            if (__result == null || string.IsNullOrEmpty(setName) || _isPartOfEpicLootSet == null) return;
            foreach (ItemDrop.ItemData item in GetExtraActiveEquipment(player))
            {
                // Contains skips items Epic Loot already found through the native scan.
                if (_isPartOfEpicLootSet(item, setName) && !__result.Contains(item)) __result.Add(item);
            }
        }

        private static List<ItemDrop.ItemData> GetExtraActiveEquipment(Player player)
        {
            var result = new List<ItemDrop.ItemData>();
            // Returns an empty list for other players, inactive slots, or during restore and
            // before presentation is ready. Epic Loot never sees a half-loaded dedicated
            // inventory.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                !HearthkeeperPlugin.DedicatedSlotsActive ||
                DedicatedSlotPersistence.IsRestoring ||
                !DedicatedSlotPersistence.IsPresentationReady) return result;

            Inventory dedicated = DedicatedSlots.Inventory;
            Inventory native = player.GetInventory();
            foreach (ItemDrop.ItemData item in dedicated.GetEquippedItems())
            {
                // Also requires the player to report the item as equipped.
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
            // Does nothing unless registration succeeded.
            if (!_registered || _invalidate == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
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
            // Only successful equips of items held in the dedicated inventory change Epic Loot's
            // effects.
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
            // Evaluated before the unequip, while the item is still equipped and still in the
            // dedicated inventory. Afterwards, neither may hold.
            __state = ReferenceEquals(__instance, Player.m_localPlayer) && item != null &&
                DedicatedSlots.Inventory.ContainsItem(item) && __instance.IsItemEquiped(item);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem),
            new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterUnequip(bool __state)
        {
            if (__state) InvalidateLocalPlayer();
        }
    }
}
