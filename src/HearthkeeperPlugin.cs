using System;
using PathOfValheiman;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace Hearthkeeper
{
    internal static class GroundStorageService
    {
        static float NextRun;

        /// <summary>
        /// Null and already-registered drops are ignored, so each drop appears once.
        /// </summary>
        internal static void Register(ItemDrop item)
        {
            if (item != null && !GroundItems.Contains(item))
            {
                GroundItems.Add(item);
                Squirrel.LogGroundResidency(item, "Register", GroundItems.Count);
            }
        }

        internal static void Unregister(ItemDrop item)
        {
            if (GroundItems.Remove(item))
            {
                Squirrel.LogGroundResidency(item, "Unregister", GroundItems.Count);
            }
        }

        static readonly List<ItemDrop> GroundItems = new List<ItemDrop>();
        static int _nextGroundScanIndex = -1;
        static bool _suspendedForUncertainTransfer;

        internal static void Update()
        {
            // Once the suspend flag is set, every call returns here while it stays true. Enabled
            // and GroundStorage are null-checked because they may not be bound yet.
            if (HearthkeeperPlugin.Enabled == null || !HearthkeeperPlugin.Enabled.Value || HearthkeeperPlugin.GroundStorage == null || !HearthkeeperPlugin.GroundStorage.Value || !WarehouseAuthority.CanRunOwnedGroundStorage || _suspendedForUncertainTransfer) return;
            if (Time.time < NextRun) return;
            // Time.time-based throttle. An interval of 0 runs every frame.
            NextRun = Time.time + HearthkeeperPlugin.GroundInterval.Value;

            ProcessGroundItems();
        }

        static void ProcessGroundItems()
        {
            CleanupGround();
            int budget = HearthkeeperPlugin.GroundItemsPerCycle.Value;
            var diagnostics = Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)
                ? new Squirrel.GroundStorageCycleDiagnostics()
                : null;
            if (diagnostics != null)
            {
                diagnostics.Registered = GroundItems.Count;
                diagnostics.Budget = budget;
            }

            int initialCount = GroundItems.Count;
            int index = _nextGroundScanIndex;
            if (index < 0 || index >= initialCount)
            {
                index = initialCount - 1; // newest drops first
            }

            // Each entry is visited at most once per cycle, even while removals shrink the list.
            // Budget is spent only on drops that pass the ownership, load and stack-size checks,
            // so skipped drops never use it up.
            for (int visited = 0; visited < initialCount && GroundItems.Count > 0 && budget > 0; visited++)
            {
                // Wraps to the newest entry after passing index 0, or after removals moved the end
                // below index.
                if (index < 0 || index >= GroundItems.Count)
                {
                    index = GroundItems.Count - 1;
                }
                ItemDrop drop = GroundItems[index];
                if (!ValidGroundItem(drop))
                {
                    diagnostics?.InvalidGroundItem(drop);
                }
                else
                {
                    var drops = drop.GetComponent<ZNetView>();
                    if (drops == null || !drops.IsOwner())
                    {
                        diagnostics?.Skip("drop_not_owned_by_this_client");
                    }
                    else
                    {
                        // Ownership alone does not prove the drop object has
                        // loaded its ItemData. Shared data and stack data may
                        // legitimately be null on a just-created drop. Load the
                        // vanilla ItemDrop data first and re-check the identity.
                        drop.Load();
                        if (!ValidGroundItem(drop) || !drops.IsOwner())
                        {
                            diagnostics?.Skip("drop_changed_after_load");
                        }
                        else if (drop.m_itemData.m_shared == null || drop.m_itemData.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
                        {
                            diagnostics?.Skip("oversized_drop_stack");
                        }
                        else
                        {
                            budget--;
                            if (diagnostics != null) diagnostics.Examined++;
                            List<Container> nearby = ContainerRegistry.NearbyForOwnedGroundStorage(drop.transform.position, HearthkeeperPlugin.GroundPickupRange.Value);
                            if (diagnostics != null && nearby.Count == 0)
                            {
                                diagnostics.Skip("no_eligible_chests");
                            }
                            for (int chestIndex = 0; chestIndex < nearby.Count && drop != null && drop.m_itemData != null && drop.m_itemData.m_stack > 0; chestIndex++)
                            {
                                var chest = nearby[chestIndex];
                                diagnostics?.Consider(chest);
                                ContainerSettings settings = ContainerRegistry.GetSettings(chest);
                                if (!settings.CanCollectGround || (!settings.AcceptStorage && !settings.FuelChest))
                                {
                                    diagnostics?.SkipItem("storage_rules", drop.m_itemData, chest);
                                    continue;
                                }

                                Inventory inv = ContainerRegistry.SafeInventory(chest);
                                if (inv == null)
                                {
                                    diagnostics?.Skip("missing_inventory", chest);
                                    continue;
                                }
                                diagnostics?.SnapshotChest(chest, settings, inv);

                                if (!InventoryTransfers.HasType(inv, drop.m_itemData))
                                {
                                    diagnostics?.SkipItem("no_matching_stack", drop.m_itemData, chest);
                                    continue;
                                }

                                var dropsZ = drop.GetComponent<ZNetView>();
                                // These checks concern the drop itself, so they end the chest
                                // loop. Chest-specific failures use continue and try the next
                                // chest.
                                if (dropsZ == null || !dropsZ.IsValid())
                                {
                                    diagnostics?.Skip("invalid_ground_view");
                                    break;
                                }
                                if (!dropsZ.IsOwner())
                                {
                                    diagnostics?.Skip("drop_ownership_changed");
                                    break;
                                }
                                if (!drop.CanPickup(true))
                                {
                                    diagnostics?.SkipItem("pickup_delay", drop.m_itemData, chest);
                                    break;
                                }
                                // Checked again just before the add, since the chest may have
                                // changed while earlier chests were handled.
                                if (!ContainerRegistry.IsEligibleForOwnedGroundStorage(chest))
                                {
                                    diagnostics?.Skip("chest became unavailable", chest);
                                    continue;
                                }
                                // The chest's shared byte data must already equal a fresh save of
                                // its live inventory. Otherwise an unrelated, unpublished
                                // difference would make the check after the add meaningless.
                                if (!TryReadPublishedChest(chest, inv, out byte[] before))
                                {
                                    diagnostics?.Skip("chest_inventory_not_published", chest);
                                    continue;
                                }
                                int added = InventoryTransfers.AddCopy(inv, drop.m_itemData, drop.m_itemData.m_stack, true, true, false);
                                if (added <= 0)
                                {
                                    diagnostics?.SkipItem("add_rejected", drop.m_itemData, chest);
                                    continue;
                                }
                                // The published chest data must now match the live inventory and
                                // differ from the snapshot taken before the add. That shows the
                                // insert reached the chest's shared data and that this client
                                // still owns both objects. Any other result is treated as
                                // unconfirmed.
                                if (!ContainerRegistry.IsEligibleForOwnedGroundStorage(chest) || !dropsZ.IsOwner() || !TryReadPublishedChest(chest, inv, out byte[] after) || ByteArraysEqual(before, after))
                                {
                                    // The destination no longer unambiguously and currently
                                    // owns an accessible, externally published inventory.
                                    // Leave the source drop untouched and stop storing until a
                                    // human can inspect the evidence. No inserted item is rolled
                                    // back because that could destroy newer or unrelated state.
                                    _suspendedForUncertainTransfer = true;
                                    HearthkeeperPlugin.Log?.LogError("Ground Storage paused: destination save/ownership could not be confirmed after a transfer. Ground item was left unchanged; inspect this session before resuming Ground Storage.");
                                    return;
                                }
                                diagnostics?.Stored(chest, added);
                                ChestGlowService.Pulse(chest);

                                // A partial fit shrinks the drop and the loop offers the rest to
                                // the next chest. For example, with a stack of 50 and 30 accepted,
                                // 20 stays on the ground.
                                int remaining = drop.m_itemData.m_stack - added;
                                if (remaining <= 0)
                                {
                                    // Removing the entry before destroying the drop keeps the list
                                    // in step. The later index-- then lands on the entry just
                                    // before it, which has not moved.
                                    GroundItems.RemoveAt(index);
                                    dropsZ.Destroy();
                                    break;
                                }
                                drop.SetStack(remaining);
                            }
                        }
                    }
                }

                index--;
            }
            // Resume from this position next cycle, so a long list is spread over several cycles
            // rather than always restarting from the newest drop.
            _nextGroundScanIndex = GroundItems.Count == 0
                ? -1
                : index < 0 || index >= GroundItems.Count
                    ? GroundItems.Count - 1
                    : index;
            if (diagnostics != null)
            {
                // Only an estimate: registered drops that were neither examined nor invalid.
                // Ownership skips are counted here too.
                diagnostics.Unvisited = Mathf.Max(0, diagnostics.Registered - diagnostics.Examined - diagnostics.Invalid);
                diagnostics.Report();
            }
        }

        /// <summary>
        /// True only when this client owns a valid chest view and the item bytes stored in its ZDO
        /// equal what the live inventory serialises to right now. Any exception counts as
        /// unconfirmed. The stored bytes are returned for comparison.
        /// </summary>
        static bool TryReadPublishedChest(Container container, Inventory inventory, out byte[] published)
        {
            published = null;
            try
            {
                var zdo = ContainerRegistry.GetView(container);
                if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || inventory == null) return false;
                ZDO chestZdo = zdo.GetZDO();
                if (chestZdo == null || !chestZdo.IsValid()) return false;
                published = chestZdo.GetByteArray(ZDOVars.s_items, null);
                if (published == null) return false;
                var liveData = new ZPackage(); inventory.Save(liveData);
                return ByteArraysEqual(published, liveData.GetArray());
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Either array being null counts as unequal, so a missing snapshot can never pass as
        /// unchanged.
        /// </summary>
        static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            // Arrays of different lengths are unequal without comparing bytes.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        static bool ValidGroundItem(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_stack <= 0 || drop.IsPiece()) return false;
            var nview = drop.GetComponent<ZNetView>();
            return nview != null && nview.IsValid();
        }

        /// <summary>
        /// Unity reports destroyed drops as null. Walking backwards keeps RemoveAt from shifting
        /// entries not yet checked.
        /// </summary>
        static void CleanupGround()
        {
            for (int i = GroundItems.Count - 1; i >= 0; i--)
            {
                if (GroundItems[i] == null) GroundItems.RemoveAt(i);
            }
        }
    }
}
