/*
 * Stores the dedicated-slot inventory in the local player's custom data as a Base64-encoded
 * package, through Harmony patches on the player's save and load. Loading reads the current key
 * first and falls back to the legacy key. It checks the bytes in a scratch inventory, fills the
 * shared dedicated inventory, then copies a legacy payload under the current key. If a load fails,
 * the raw payload stays in static fields with a preserve flag, and the next save writes that
 * payload back instead of the live inventory. After a committed load the player is marked
 * presentation-ready, wearables and hands are restored when slots are active, and
 * PresentationReady subscribers are notified.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

[HarmonyPatch]
internal static class DedicatedSlotPersistence
{
    /// <summary>
    /// The normal save path writes here, and a payload loaded from the legacy key is copied here
    /// after a successful load.
    /// </summary>
    internal const string SaveKey = "ZallaTra.Hearthkeeper.DedicatedSlots.v1";
    /// <summary>
    /// Read only when the current key is missing or holds an empty string; its entry is never
    /// removed by this code.
    /// </summary>
    private const string LegacySaveKey = "ZaldeDor.Hearthkeeper.DedicatedSlots.v1";
    /// <summary>
    /// Failure state made of the raw Base64 payload, the key it came from and whether the next save
    /// must write it back. AfterPlayerLoad resets all three at its start and again after a
    /// committed load.
    /// </summary>
    private static string _loadedPayloadKey;
    private static bool _preserveLoadedPayload;
    private static string _loadedPayload;
    /// <summary>
    /// Cleared by the load prefix and set at the end of a committed load, so IsPresentationReady
    /// reads false while a load runs. The reference check also makes it read false for any other
    /// local player object.
    /// </summary>
    private static Player _presentationReadyPlayer;

    /// <summary>
    /// True only inside the load's try block while the shared inventory is being cleared or filled;
    /// the finally block resets it even when the load throws.
    /// </summary>
    internal static bool IsRestoring { get; private set; }
    internal static bool IsPresentationReady { get { return Player.m_localPlayer != null && ReferenceEquals(_presentationReadyPlayer, Player.m_localPlayer); } }

    /// <summary>
    /// Raised at the end of each committed load for the local player; an exception from a handler
    /// is caught and logged.
    /// </summary>
    internal static event Action PresentationReady;

    [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
    [HarmonyPrefix]
    private static void BeforePlayerSave(Player __instance, Dictionary<string, string> ___m_customData)
    {
        // Saves of any Player other than the local player pass through without touching custom
        // data.
        if (__instance == null || __instance != Player.m_localPlayer || ___m_customData == null) return;

        // A failed or aborted load must not become a successful empty save.
        // Preserve the payload captured before the failure instead of persisting
        // a partial or empty dedicated inventory snapshot.
        if (_preserveLoadedPayload && !string.IsNullOrEmpty(_loadedPayload))
        {
            // Writes back under the key the payload came from, so a failed legacy load keeps its
            // data under the legacy key; SaveKey is used when no key was recorded.
            string key = string.IsNullOrEmpty(_loadedPayloadKey) ? SaveKey : _loadedPayloadKey;
            ___m_customData[key] = _loadedPayload;
            HearthkeeperPlugin.Log?.LogWarning("Dedicated-slot load did not complete; preserving the previous saved payload instead of saving the current dedicated inventory.");
            return;
        }

        try
        {
            // Ensures the shared inventory exists, so a save that comes before any load still
            // writes a payload (an empty one).
            DedicatedSlots.CreateInventory();
            Inventory inventory = DedicatedSlots.Inventory;
            ZPackage package = new ZPackage();
            inventory.Save(package);
            // Custom data holds strings, so the package bytes are Base64-encoded; on any exception
            // above, the existing value under SaveKey is left in place.
            string encoded = Convert.ToBase64String(package.GetArray());
            ___m_customData[SaveKey] = encoded;
            HearthkeeperPlugin.Log?.LogInfo("Saved Hearthkeeper dedicated slots: " + inventory.NrOfItems() + " item stack(s).");
        }
        catch (Exception ex)
        {
            HearthkeeperPlugin.Log?.LogError("Failed to save Hearthkeeper dedicated slots. The existing saved payload was left unchanged: " + ex);
        }
    }

    [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
    [HarmonyPrefix]
    private static void BeforePlayerLoad(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        // Cleared before the game reads the package, so code that checks IsPresentationReady
        // during the load sees false.
        _presentationReadyPlayer = null;
    }

    [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
    [HarmonyPostfix]
    private static void AfterPlayerLoad(Player __instance, Dictionary<string, string> ___m_customData)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        // Drops any failure state from an earlier load before this one is read.
        _preserveLoadedPayload = false;
        _loadedPayload = null;
        _loadedPayloadKey = null;

        // The same inventory object is refilled rather than replaced, so references to it held
        // elsewhere, such as the interaction proxy grid, keep pointing at the live slots.
        DedicatedSlots.CreateInventory();
        Inventory inventory = DedicatedSlots.Inventory;
        IsRestoring = true;
        bool payloadCommitted = false;

        try
        {
            string encoded = null;
            if (___m_customData != null)
            {
                string value;
                // The current key wins; an empty string under it counts as missing, and the legacy
                // key is tried next.
                if (___m_customData.TryGetValue(SaveKey, out value) && !string.IsNullOrEmpty(value))
                {
                    encoded = value;
                    _loadedPayloadKey = SaveKey;
                }
                else if (___m_customData.TryGetValue(LegacySaveKey, out value) && !string.IsNullOrEmpty(value))
                {
                    // Keep restoring payloads stored under the legacy save key.
                    encoded = value;
                    _loadedPayloadKey = LegacySaveKey;
                }
            }

            if (string.IsNullOrEmpty(encoded))
            {
                // With no payload, whatever the shared inventory held before is cleared and the
                // load counts as committed.
                inventory.RemoveAll();
                HearthkeeperPlugin.Log?.LogInfo("No saved Hearthkeeper dedicated slots were found.");
                payloadCommitted = true;
            }
            else
            {
                // Recorded before decoding, so an invalid Base64 string or a corrupt package still
                // leaves a payload for the save prefix to preserve.
                _loadedPayload = encoded;
                byte[] bytes = Convert.FromBase64String(encoded);

                // Validate in a scratch inventory before mutating the saved slots.
                Inventory scratch = new Inventory("Hearthkeeper Dedicated Load Validation", null, inventory.GetWidth(), inventory.GetHeight());
                // A corrupt package throws here, before the real inventory is touched, and the
                // catch then sets the preserve flag.
                scratch.Load(new ZPackage(bytes));
                inventory.Load(new ZPackage(bytes));
                payloadCommitted = true;
                HearthkeeperPlugin.Log?.LogInfo("Loaded Hearthkeeper dedicated slots: " + inventory.NrOfItems() + " item stack(s).");
            }
        }
        catch (Exception ex)
        {
            // Keep the saved payload if present; empty in-memory state must never
            // overwrite it during the load-failure path.
            if (!string.IsNullOrEmpty(_loadedPayload)) _preserveLoadedPayload = true;
            HearthkeeperPlugin.Log?.LogError("Failed to load Hearthkeeper dedicated slots. The previous saved payload will be preserved and will not be replaced by the current inventory: " + ex);
        }
        finally
        {
            IsRestoring = false;
        }

        // A failed load stops here with its failure state still set: no migration, no equipment
        // restoration and no ready signal.
        if (!payloadCommitted) return;

        // Normalize a legacy identity to the current save key.
        // The payload itself has already been restored at this point.
        if (___m_customData != null && string.Equals(_loadedPayloadKey, LegacySaveKey, StringComparison.Ordinal) && !string.IsNullOrEmpty(_loadedPayload))
        {
            // This only copies the payload, so the legacy entry stays in custom data next to the
            // new one.
            ___m_customData[SaveKey] = _loadedPayload;
            HearthkeeperPlugin.Log?.LogInfo("Migrated legacy Hearthkeeper dedicated-slot payload to the current save key.");
        }
        // Clears the failure state so the next save writes the live inventory.
        _preserveLoadedPayload = false;
        _loadedPayload = null;
        _loadedPayloadKey = null;

        // When the slots are disabled, the items stay in the dedicated inventory but nothing is
        // equipped from them.
        if (HearthkeeperPlugin.DedicatedSlotsActive)
        {
            // Each restore has its own try, so a wearable failure does not skip the hand restore
            // or the ready signal.
            try { WearableEquipBridge.RestoreWearables(__instance); }
            catch (Exception ex) { HearthkeeperPlugin.Log?.LogError("Dedicated-slot items loaded, but wearable restoration failed: " + ex); }

            try { WearableEquipBridge.RestoreHands(__instance); }
            catch (Exception ex) { HearthkeeperPlugin.Log?.LogError("Dedicated-slot items loaded, but hand-item restoration failed: " + ex); }
        }
        else HearthkeeperPlugin.Log?.LogInfo("Hearthkeeper Equipment and Auxiliary slots are disabled; dedicated items were loaded and preserved without restoring equipment.");

        // Set before the event is raised, so handlers already see IsPresentationReady as true.
        _presentationReadyPlayer = __instance;
        HearthkeeperPlugin.Log?.LogInfo("Hearthkeeper dedicated-slot presentation is ready for the current player.");

        try { PresentationReady?.Invoke(); }
        catch (Exception ex) { HearthkeeperPlugin.Log?.LogError("Dedicated-slot presentation refresh failed after player load: " + ex); }
    }
}
