/*
 * Records diagnostics for the plugin. Every output path is gated by a master debug switch plus a
 * per-category config entry. Some helpers are stateless formatters that write one log line.
 * Upgrade tracing subscribes to inventory change events and diffs reference-keyed item snapshots.
 * Craft, death, ownership and transfer reports work in before/after pairs, where the Begin or
 * Capture call stores state and the matching End or Log call consumes it. The visual tools read
 * materials, particles, lights and environment colours through Unity and reflection. A colour
 * audition mode lets the player step through a fixed list of colours on a named chest, vote on
 * each, and log the votes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System.Text;
using Object = UnityEngine.Object;

namespace Hearthkeeper
{
    /// <summary>
    /// All state here is static and shared, so each feature keeps its own fields. The Begin/End and
    /// Capture/Log pairs assume one operation is in flight at a time per feature.
    /// </summary>
    internal static class Squirrel
    {
        /// <summary>
        /// Set only after a full environment palette dump completes. Early exits leave it false, so
        /// a later call can try again.
        /// </summary>
        static bool _environmentPaletteDumped;
        /// <summary>
        /// The last player-inventory snapshot. Each change event diffs against it and then replaces
        /// it, so every report covers only the change since the previous event.
        /// </summary>
        static List<UpgradeItemSnapshot> _upgradePlayerBefore = new List<UpgradeItemSnapshot>();
        /// <summary>
        /// The same rolling baseline as the player list, but for the dedicated slot inventory.
        /// </summary>
        static List<UpgradeItemSnapshot> _upgradeDedicatedBefore = new List<UpgradeItemSnapshot>();
        const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// The custom-data key whose value is copied into each snapshot as the item's identity
        /// string. A change in that value counts as a change to the item.
        /// </summary>
        const string UpgradeIdentityKey = "SampleAuthor.Hearthkeeper.item-id";
        /// <summary>
        /// The inventory currently holding the player change handler. It is kept so the handler can
        /// be removed from this exact instance when the inventory is swapped or tracing turns off.
        /// </summary>
        static Inventory _upgradePlayerInventory;
        /// <summary>
        /// The dedicated inventory currently holding the dedicated change handler, kept for the
        /// same unsubscribe reason.
        /// </summary>
        static Inventory _upgradeDedicatedInventory;
        /// <summary>
        /// Rows with y below this value (0 through 3) are treated as the visible baseline. Any item
        /// at y of 4 or more is reported by the coordinate watch.
        /// </summary>
        const int VanillaVisiblePlayerRows = 4;
        /// <summary>
        /// Makes the multiplayer compatibility snapshot log once. The shown code never clears it.
        /// </summary>
        static bool _compatibilitySnapshotLogged;
        /// <summary>
        /// The player the coordinate probe state belongs to. A different player resets the throttle
        /// and signature.
        /// </summary>
        static Player _inventoryProbePlayer;
        /// <summary>
        /// Time.time before which the coordinate probe is skipped. This limits scans to one every
        /// half second.
        /// </summary>
        static float _nextInventoryProbeTime;
        /// <summary>
        /// The signature from the last coordinate scan. A scan that produces the same string logs
        /// nothing.
        /// </summary>
        static string _lastHiddenInventorySignature;
        /// <summary>
        /// Whether the last logged scan found items at y of 4 or more. It lets the watch report the
        /// moment those rows empty.
        /// </summary>
        static bool _hiddenInventoryWasPresent;
        /// <summary>
        /// The player-inventory snapshot taken just before a craft. LogCraftPlacement consumes it.
        /// </summary>
        static List<UpgradeItemSnapshot> _craftBefore = new List<UpgradeItemSnapshot>();
        /// <summary>
        /// The inventory captured with the craft snapshot. The report is dropped if the player's
        /// inventory is no longer this instance.
        /// </summary>
        static Inventory _craftInventory;
        /// <summary>
        /// The recipe description read when the craft snapshot was taken, because the selection may
        /// differ by the time the report runs.
        /// </summary>
        static string _craftLabel;
        /// <summary>
        /// The death snapshot. LogDeathCompatibility reads it once and nulls it.
        /// </summary>
        static DeathCompatibilitySnapshot _deathBefore;

        /// <summary>
        /// Returns true only when the master DebugLogging entry exists and is on, and the given
        /// category entry exists and is on. A null category therefore disables logging.
        /// </summary>
        internal static bool DiagnosticsEnabled(ConfigEntry<bool> category)
        {
            return HearthkeeperPlugin.DebugLogging != null
                   && HearthkeeperPlugin.DebugLogging.Value
                   && category != null
                   && category.Value;
        }

        /// <summary>
        /// Called regularly to drive the visual inspector. Turning the inspector off also ends a
        /// running colour audition, so its results are logged and the chest label is cleared.
        /// </summary>
        internal static void UpdateDeveloperTools()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector))
            {
                if (_colourAuditionActive)
                {
                    StopColourAudition();
                }
                return;
            }

            TryDumpHoveredVisualPalette();
        }

        /// <summary>
        /// The trigger and reason strings are written as given. No newline cleanup is done here.
        /// </summary>
        internal static void LogRestockSkip(string trigger, string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticRestock)) return;
            HearthkeeperPlugin.Log?.LogInfo("Restock: trigger=" + trigger + ", skip=" + reason);
        }

        /// <summary>
        /// Writes one line per restock slot decision. The counts come from the caller, and this
        /// method only formats them.
        /// </summary>
        internal static void LogRestockSlot(
            string trigger,
            PlayerSlotProtection.Slot slot,
            int current,
            int target,
            int chests,
            long supply,
            long attempted,
            int moved,
            string result)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticRestock)) return;
            // Falls back from shared name to prefab to "unknown". Newlines and carriage returns
            // become spaces so each decision stays on one log line.
            string item = (slot.SharedName ?? slot.Prefab ?? "unknown").Replace('\n', ' ').Replace('\r', ' ');
            HearthkeeperPlugin.Log?.LogInfo(
                "Restock: trigger=" + trigger + ", item=" + item + ", " +
                string.Format("slot={0},{1}, current={2}, target={3}, ", slot.X, slot.Y, current, target) +
                string.Format("eligible chests={0}, available={1}, ", chests, supply) +
                string.Format("attempted={0}, moved={1}, result={2}", attempted, moved, result));
        }

        /// <summary>
        /// Produces prefab@position with one decimal, for example "piece_chest@(12.3, 30.0, -4.5)",
        /// or "missing" for a null container.
        /// </summary>
        static string DescribeChest(Container chest)
        {
            return chest == null ? "missing" : ContainerRegistry.PrefabName(chest) + "@" +
                                               chest.transform.position.ToString("F1");
        }

        internal static void LogConsolidationStart(float radius, string buildLabel)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "Consolidate pressed; priority=highest starting item count; radius=" + radius + "m; build=" +
                buildLabel);
        }

        /// <summary>
        /// Notes a chest left out of consolidation because feeding is enabled on it.
        /// </summary>
        internal static void LogConsolidationFeedExcluded(Container chest)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "Automatic Consolidation: excluded=" + DescribeChest(chest) +
                ", reason=Feed enabled (source, destination, arrangement)");
        }

        internal static void LogConsolidationTransfer(
            Container from,
            Container to,
            ItemDrop.ItemData item,
            int amount)
        {
            // Transfers of zero or fewer items are not logged, so only real movements appear.
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation) || amount <= 0) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "Automatic Consolidation: source=" + DescribeChest(from) +
                ", destination=" + DescribeChest(to) + ", " +
                string.Format("item={0}, amount={1}", item.m_shared.m_name, amount));
        }

        internal static void LogConsolidationSummary(
            int registered,
            int eligible,
            int feedExcluded,
            int moved,
            int arranged)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                string.Format("Automatic Consolidation: registered={0}, ", registered) +
                string.Format("eligible={0}, feed-excluded={1}, ", eligible, feedExcluded) +
                string.Format("moved={0}, arranged={1}", moved, arranged));
        }

        /// <summary>
        /// Skips carry a reason suffix. A null reason means the line records a completed feed.
        /// </summary>
        internal static void LogFeed(MonsterAI animal, Container chest, string item, int amount, int remaining, string reason = null)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticFeeding)) return;
            // The "Feed OFF" reason is dropped on purpose, so chests with feeding switched off do
            // not flood the log.
            if (string.Equals(reason, "Feed OFF", StringComparison.Ordinal)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "Feed: animal=" + animal.gameObject.name + ", source=" + DescribeChest(chest) + ", " +
                string.Format("item={0}, amount={1}, remaining={2}", item, amount, remaining) +
                (reason == null ? "" : ", skip=" + reason));
        }

        internal static void LogCharacterPreviewApplied(int applied)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots)) return;
            HearthkeeperPlugin.Log?.LogInfo("Character preview applied " + applied + " Hearthkeeper equipment visual(s).");
        }

        /// <summary>
        /// The hash and route are logged as supplied. A null drop prefab prints "&lt;null&gt;"
        /// instead of throwing.
        /// </summary>
        internal static void LogCharacterPreviewAuxCandidate(int slot, ItemDrop.ItemData item, int hash, string route)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots)) return;
            HearthkeeperPlugin.Log?.LogInfo("Character preview Aux hand candidate: slot=" + slot +
                ", prefab=" + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>") +
                ", equipped=" + item.m_equipped +
                ", type=" + item.m_shared.m_itemType +
                ", hash=" + hash +
                ", route=" + route);
        }

        internal static void LogNativePanelBackground(
            string panelName,
            string spriteName,
            string materialName,
            string imageType)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return;
            HearthkeeperPlugin.Log?.LogInfo("Using Valheim Exit-confirmation background for " + panelName +
                ": sprite=" + spriteName + ", material=" + materialName + ", type=" + imageType + ".");
        }

        internal static void LogDedicatedHotkey(string message)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return;
            HearthkeeperPlugin.Log?.LogInfo(message);
        }


        /// <summary>
        /// Returns whether a line was written. This lets the caller tell when diagnostics are
        /// active without checking the config again.
        /// </summary>
        internal static bool LogCompactStackDisplay(string surface, int current, int maximum, string compact)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return false;
            HearthkeeperPlugin.Log?.LogInfo("Compact " + surface + " stack display active: " +
                current + "/" + maximum + " -> " + compact);
            return true;
        }

        /// <summary>
        /// Keeps the change-event subscriptions in step with the current player and dedicated
        /// inventories. With tracing off or no player, all subscriptions and baselines are dropped.
        /// </summary>
        internal static void UpdateUpgradeDiagnostics(Player player)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing) || player == null)
            {
                ResetUpgradeDiagnostics();
                return;
            }

            Inventory playerInventory = player.GetInventory();
            // Only a new inventory instance triggers work. Calling again with the same instance
            // neither resubscribes nor resets the baseline.
            if (!ReferenceEquals(_upgradePlayerInventory, playerInventory))
            {
                if (_upgradePlayerInventory != null)
                {
                    // The handler is removed from the old instance before the reference is
                    // replaced. Without this, the old inventory would keep calling a handler that
                    // now diffs a different inventory.
                    _upgradePlayerInventory.m_onChanged -= OnUpgradePlayerInventoryChanged;
                }
                _upgradePlayerInventory = playerInventory;
                // The baseline is captured before subscribing. The first change event then has a
                // complete "before" to compare against.
                _upgradePlayerBefore = CaptureUpgradeSnapshots(_upgradePlayerInventory);
                if (_upgradePlayerInventory != null)
                {
                    _upgradePlayerInventory.m_onChanged += OnUpgradePlayerInventoryChanged;
                    LogUpgradeBaseline("PLAYER", _upgradePlayerBefore);
                }
            }

            // The dedicated inventory can change independently of the player, so it gets its own
            // swap check with the same order of steps.
            Inventory dedicatedInventory = DedicatedSlots.Inventory;
            if (!ReferenceEquals(_upgradeDedicatedInventory, dedicatedInventory))
            {
                if (_upgradeDedicatedInventory != null)
                {
                    _upgradeDedicatedInventory.m_onChanged -= OnUpgradeDedicatedInventoryChanged;
                }
                _upgradeDedicatedInventory = dedicatedInventory;
                _upgradeDedicatedBefore = CaptureUpgradeSnapshots(_upgradeDedicatedInventory);
                if (_upgradeDedicatedInventory != null)
                {
                    _upgradeDedicatedInventory.m_onChanged += OnUpgradeDedicatedInventoryChanged;
                    LogUpgradeBaseline("DEDICATED", _upgradeDedicatedBefore);
                }
            }
        }

        /// <summary>
        /// Unsubscribes both handlers and empties both baselines. A later UpdateUpgradeDiagnostics
        /// then sees null references and starts fresh.
        /// </summary>
        internal static void ResetUpgradeDiagnostics()
        {
            if (_upgradePlayerInventory != null)
            {
                _upgradePlayerInventory.m_onChanged -= OnUpgradePlayerInventoryChanged;
            }
            if (_upgradeDedicatedInventory != null)
            {
                _upgradeDedicatedInventory.m_onChanged -= OnUpgradeDedicatedInventoryChanged;
            }
            _upgradePlayerInventory = null;
            _upgradeDedicatedInventory = null;
            _upgradePlayerBefore.Clear();
            _upgradeDedicatedBefore.Clear();
        }

        /// <summary>
        /// Diffs the player inventory against the rolling baseline, then makes the new capture the
        /// baseline. If tracing was turned off after subscribing, the event is ignored and the
        /// baseline is left as it was.
        /// </summary>
        static void OnUpgradePlayerInventoryChanged()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_upgradePlayerInventory);
            CompareUpgradeSnapshots("PLAYER", _upgradePlayerBefore, after);
            _upgradePlayerBefore = after;
        }

        static void OnUpgradeDedicatedInventoryChanged()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_upgradeDedicatedInventory);
            CompareUpgradeSnapshots("DEDICATED", _upgradeDedicatedBefore, after);
            _upgradeDedicatedBefore = after;
        }

        /// <summary>
        /// Takes a value copy of each item's tracked fields while keeping the item reference. This
        /// allows later comparisons both by object identity and by field values. A null inventory
        /// gives an empty list.
        /// </summary>
        static List<UpgradeItemSnapshot> CaptureUpgradeSnapshots(Inventory inventory)
        {
            var result = new List<UpgradeItemSnapshot>();
            if (inventory == null)
            {
                return result;
            }

            List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
            for (int i = 0; i < allItems.Count; i++)
            {
                ItemDrop.ItemData item = allItems[i];
                if (item == null)
                {
                    continue;
                }

                // A failed lookup leaves id null, so it is normalised to an empty string below.
                // That way an item without an identity compares equal to another without one.
                string id = string.Empty;
                if (item.m_customData != null)
                {
                    item.m_customData.TryGetValue(UpgradeIdentityKey, out id);
                }
                // ReferenceId is the runtime identity hash, so the log can tell apart two items
                // with identical names and stacks.
                result.Add(new UpgradeItemSnapshot
                {
                    Item = item,
                    ReferenceId = RuntimeHelpers.GetHashCode(item),
                    Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>",
                    SharedName = item.m_shared != null ? item.m_shared.m_name : "<null>",
                    HearthkeeperId = id ?? string.Empty,
                    Quality = item.m_quality,
                    Stack = item.m_stack,
                    Durability = item.m_durability,
                    X = item.m_gridPos.x,
                    Y = item.m_gridPos.y,
                    Equipped = item.m_equipped
                });
            }
            return result;
        }

        /// <summary>
        /// Matches items by object reference, not by name or position. With stack 5 before and
        /// stack 3 after on the same object, SAME OBJECT CHANGED is logged. If the game replaced
        /// the object, the old one is logged as REMOVED and the new one as ADDED.
        /// </summary>
        static void CompareUpgradeSnapshots(
            string inventoryName,
            List<UpgradeItemSnapshot> before,
            List<UpgradeItemSnapshot> after)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "[UpgradeDiag] " + inventoryName + " inventory changed.");

            // The first pass walks the old snapshots to find removed or changed items.
            for (int i = 0; i < before.Count; i++)
            {
                UpgradeItemSnapshot oldItem = before[i];
                UpgradeItemSnapshot newItem = FindSameUpgradeReference(after, oldItem.Item);
                if (newItem == null)
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "[UpgradeDiag] REMOVED " + inventoryName + ": " +
                        DescribeUpgradeSnapshot(oldItem));
                    continue;
                }

                if (UpgradeSnapshotChanged(oldItem, newItem))
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "[UpgradeDiag] SAME OBJECT CHANGED " + inventoryName + ": BEFORE " +
                        DescribeUpgradeSnapshot(oldItem) + " -> AFTER " + DescribeUpgradeSnapshot(newItem));
                }
            }

            // The second pass walks the new snapshots to find objects absent from the old list.
            for (int i = 0; i < after.Count; i++)
            {
                UpgradeItemSnapshot newItem = after[i];
                if (FindSameUpgradeReference(before, newItem.Item) == null)
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "[UpgradeDiag] ADDED/NEW OBJECT " + inventoryName + ": " +
                        DescribeUpgradeSnapshot(newItem));
                }
            }
        }

        /// <summary>
        /// A linear scan comparing references. A full diff therefore costs about before count times
        /// after count comparisons.
        /// </summary>
        static UpgradeItemSnapshot FindSameUpgradeReference(List<UpgradeItemSnapshot> items, ItemDrop.ItemData target)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (ReferenceEquals(items[i].Item, target))
                {
                    return items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Durability uses a 0.001 tolerance to ignore float noise. For example, 99.9995 against
        /// 100 counts as unchanged, while 99.99 against 100 counts as changed. The identity strings
        /// are compared by value.
        /// </summary>
        static bool UpgradeSnapshotChanged(UpgradeItemSnapshot before, UpgradeItemSnapshot after)
        {
            return before.Quality != after.Quality ||
                   before.Stack != after.Stack ||
                   Math.Abs(before.Durability - after.Durability) > 0.001f ||
                   before.X != after.X ||
                   before.Y != after.Y ||
                   before.Equipped != after.Equipped ||
                   before.HearthkeeperId != after.HearthkeeperId;
        }

        static string DescribeUpgradeSnapshot(UpgradeItemSnapshot item)
        {
            return "ref=" + item.ReferenceId +
                   ", prefab=" + item.Prefab +
                   ", name=" + item.SharedName +
                   ", quality=" + item.Quality +
                   ", stack=" + item.Stack +
                   ", durability=" + item.Durability.ToString("0.00") +
                   ", pos=(" + item.X + "," + item.Y + ")" +
                   ", equipped=" + item.Equipped +
                   ", hkId=" + (String.IsNullOrEmpty(item.HearthkeeperId) ? "<none>" : item.HearthkeeperId);
        }

        static void LogUpgradeBaseline(string inventoryName, List<UpgradeItemSnapshot> items)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            HearthkeeperPlugin.Log?.LogInfo(
                "[UpgradeDiag] Baseline " + inventoryName + ": " + items.Count + " item(s).");
        }

        /// <summary>
        /// Writes a framed block about a container's state and the caller's usability verdict. It
        /// returns early when the category is off or no logger exists.
        /// </summary>
        internal static void LogContainerCompatibility(Container container, string usabilityReason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers) || HearthkeeperPlugin.Log == null) return;
            if (container == null)
            {
                HearthkeeperPlugin.Log.LogInfo("🐿 CONTAINER COMPATIBILITY: <null container>");
                return;
            }

            string prefab = ContainerRegistry.PrefabName(container);
            string objectName = container.gameObject != null ? container.gameObject.name : "<no GameObject>";
            Inventory inventory = ContainerRegistry.SafeInventory(container);
            ZNetView view = ContainerRegistry.GetView(container);
            bool viewValid = view != null && view.IsValid();
            bool prefabAllowed = HearthkeeperPlugin.IsAllowedPrefab(prefab);
            bool inUse = false;
            // An exception from IsInUse is swallowed, and inUse stays false, so a failing
            // container still produces its report.
            try { inUse = container.IsInUse(); } catch { }

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: CONTAINER COMPATIBILITY CHECK");
            HearthkeeperPlugin.Log.LogInfo("🐿 Object: " + objectName);
            HearthkeeperPlugin.Log.LogInfo("🐿 Prefab: " + prefab);
            HearthkeeperPlugin.Log.LogInfo("🐿 Hearthkeeper allowed prefab: " + prefabAllowed);
            HearthkeeperPlugin.Log.LogInfo("🐿 Inventory available: " + (inventory != null));
            HearthkeeperPlugin.Log.LogInfo("🐿 ZNetView available: " + (view != null));
            HearthkeeperPlugin.Log.LogInfo("🐿 ZNetView valid: " + viewValid);
            HearthkeeperPlugin.Log.LogInfo("🐿 Container reports in-use: " + inUse);
            HearthkeeperPlugin.Log.LogInfo("🐿 Hearthkeeper usability result: " + (String.IsNullOrEmpty(usabilityReason) ? "<not supplied>" : usabilityReason));
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
        }

        /// <summary>
        /// Runs every update. The one-time snapshot needs any of three categories, and the
        /// coordinate probe needs the dedicated-slots category.
        /// </summary>
        internal static void UpdateCompatibilityDiagnostics(Player player)
        {
            if (player == null) return;
            bool containers = DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers);
            bool slots = DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots);
            bool transfers = DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers);
            if (!containers && !slots && !transfers) return;

            if (!_compatibilitySnapshotLogged)
            {
                LogCompatibilitySnapshot(player);
                _compatibilitySnapshotLogged = true;
            }

            if (!slots) return;

            // A different player object resets the signature, flag and throttle, so the first scan
            // for that player logs at once.
            if (!ReferenceEquals(_inventoryProbePlayer, player))
            {
                _inventoryProbePlayer = player;
                _lastHiddenInventorySignature = null;
                _hiddenInventoryWasPresent = false;
                _nextInventoryProbeTime = 0f;
            }

            // Throttles scans to one every 0.5 seconds. With Time.time at 10.2 and the next probe
            // at 10.5, nothing runs until 10.5.
            if (Time.time < _nextInventoryProbeTime) return;
            _nextInventoryProbeTime = Time.time + 0.5f;
            ScanPlayerInventoryCoordinates(player);
        }

        /// <summary>
        /// Logs the game version, a fixed set of other plugin identifiers, inventory sizes, and
        /// which Harmony owners patch a few methods. This shows at a glance what else is modifying
        /// the same inventory paths.
        /// </summary>
        static void LogCompatibilitySnapshot(Player player)
        {
            Inventory playerInventory = player.GetInventory();
            Inventory dedicatedInventory = DedicatedSlots.Inventory;
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: MULTIPLAYER COMPATIBILITY SNAPSHOT");
            HearthkeeperPlugin.Log?.LogInfo("🐿 Valheim: " + Version.GetVersionString(false));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Path of Valheiman: " + DescribeLoadedPlugin("treextr.pathofvalheiman"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Adventure Backpacks: " + DescribeLoadedPlugin("vapok.mods.adventurebackpacks"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Keep Inventory On Death: " + DescribeLoadedPlugin("toxo.keepinventoryondeath"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Equipment and Quick Slots: " + DescribeLoadedPlugin("randyknapp.mods.equipmentandquickslots"));
            if (playerInventory != null)
            {
                HearthkeeperPlugin.Log?.LogInfo("🐿 Player inventory: " + playerInventory.GetWidth() + "x" + playerInventory.GetHeight() + ", stacks=" + playerInventory.NrOfItems() + ", vanilla-visible-row baseline=" + VanillaVisiblePlayerRows);
            }
            if (dedicatedInventory != null)
            {
                HearthkeeperPlugin.Log?.LogInfo("🐿 Hearthkeeper dedicated inventory: " + dedicatedInventory.GetWidth() + "x" + dedicatedInventory.GetHeight() + ", stacks=" + dedicatedInventory.NrOfItems());
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.FindEmptySlot: " + DescribeHarmonyOwners(typeof(Inventory), "FindEmptySlot"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.AddItem: " + DescribeHarmonyOwners(typeof(Inventory), "AddItem"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.Changed: " + DescribeHarmonyOwners(typeof(Inventory), "Changed"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners InventoryGui.DoCrafting: " + DescribeHarmonyOwners(typeof(InventoryGui), "DoCrafting"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Player.CreateTombStone: " + DescribeHarmonyOwners(typeof(Player), "CreateTombStone"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
        }

        /// <summary>
        /// Looks up a plugin by GUID in the BepInEx chainloader. It returns name and version, or
        /// "&lt;not loaded&gt;" if the lookup fails or throws.
        /// </summary>
        static string DescribeLoadedPlugin(string guid)
        {
            try
            {
                BepInEx.PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Metadata != null)
                {
                    return info.Metadata.Name + " " + (info.Metadata.Version != null ? info.Metadata.Version.ToString() : String.Empty);
                }
            }
            catch { }
            return "<not loaded>";
        }

        /// <summary>
        /// Collects patch owner IDs from every overload with the given name, static or instance, of
        /// any visibility. The result is de-duplicated, sorted ordinally and comma-joined. Owners
        /// is read through reflection, and any failure returns an "&lt;unavailable: ...&gt;" text
        /// instead of throwing.
        /// </summary>
        static string DescribeHarmonyOwners(Type targetType, string methodName)
        {
            try
            {
                var owners = new HashSet<string>(StringComparer.Ordinal);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (MethodInfo method in targetType.GetMethods(flags))
                {
                    if (method == null || !String.Equals(method.Name, methodName, StringComparison.Ordinal)) continue;
                    // Unpatched methods give null patch info and are skipped.
                    Patches patches = Harmony.GetPatchInfo(method);
                    if (patches == null) continue;
                    var patchOwners = ReadMember(patches, "Owners") as IEnumerable;
                    if (patchOwners == null) continue;
                    foreach (object item in patchOwners)
                    {
                        string value = item != null ? item.ToString() : String.Empty;
                        if (!String.IsNullOrEmpty(value)) owners.Add(value);
                    }
                }
                if (owners.Count == 0) return "<none>";
                var list = new List<string>(owners);
                list.Sort(StringComparer.Ordinal);
                return String.Join(", ", list.ToArray());
            }
            catch (Exception exception)
            {
                return "<unavailable: " + exception.GetBaseException().Message + ">";
            }
        }

        /// <summary>
        /// Builds a signature from the inventory size and every item at y of 4 or more. It logs
        /// only when the signature differs from the last one seen.
        /// </summary>
        static void ScanPlayerInventoryCoordinates(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;

            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            var hidden = new List<string>();
            List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
            for (int i = 0; i < allItems.Count; i++)
            {
                ItemDrop.ItemData item = allItems[i];
                // Items on the baseline rows are left out. Only coordinates of 4 or more
                // contribute.
                if (item == null || item.m_gridPos.y < VanillaVisiblePlayerRows) continue;
                string name = item.m_shared != null ? item.m_shared.m_name : "<unknown>";
                // Each entry is identity hash:name:stack@x,y. A stack change or a move of a
                // tracked item therefore changes the signature.
                hidden.Add(RuntimeHelpers.GetHashCode(item) + ":" + name + ":" + item.m_stack +
                           "@" + item.m_gridPos.x + "," + item.m_gridPos.y);
            }
            // Sorting makes the signature independent of the order GetAllItems returns items.
            // Reordering alone does not trigger a report.
            hidden.Sort(StringComparer.Ordinal);
            // The dimensions are part of the signature, so a resize such as 8x4 to 8x6 is reported
            // even when the hidden item list is unchanged.
            string signature = width + "x" + height + "|" + String.Join("|", hidden.ToArray());

            // Report only inventory existence or coordinate-set changes, never every inventory refresh.
            if (String.Equals(signature, _lastHiddenInventorySignature, StringComparison.Ordinal)) return;
            _lastHiddenInventorySignature = signature;

            // Handles an empty result. If items were previously present, their clearing is
            // announced. Otherwise an inventory taller than four rows gets a one-line note that
            // those rows are empty. The signature stored above keeps either message from
            // repeating.
            if (hidden.Count == 0)
            {
                if (_hiddenInventoryWasPresent)
                {
                    HearthkeeperPlugin.Log?.LogInfo("🐿 PLAYER INVENTORY COORDINATE WATCH: previously observed y>=" + VanillaVisiblePlayerRows + " item coordinates are now clear; inventory=" + width + "x" + height + ".");
                }
                else if (height > VanillaVisiblePlayerRows)
                {
                    HearthkeeperPlugin.Log?.LogInfo("🐿 PLAYER INVENTORY COORDINATE WATCH: inventory has " + height + " rows but no item currently occupies y>=" + VanillaVisiblePlayerRows + ".");
                }
                _hiddenInventoryWasPresent = false;
                return;
            }

            _hiddenInventoryWasPresent = true;
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: PLAYER INVENTORY COORDINATE WATCH");
            HearthkeeperPlugin.Log?.LogInfo("🐿 Inventory: " + width + "x" + height + " | vanilla-visible-row baseline=" + VanillaVisiblePlayerRows);
            // Walks the items again to give each hidden item a detailed line with its prefab.
            for (int i = 0; i < allItems.Count; i++)
            {
                ItemDrop.ItemData item = allItems[i];
                if (item != null && item.m_gridPos.y >= VanillaVisiblePlayerRows)
                {
                    HearthkeeperPlugin.Log?.LogInfo("🐿 y>=" + VanillaVisiblePlayerRows + " item: " + DescribeItemForPlacement(item));
                }
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
        }

        /// <summary>
        /// Must be called before a craft runs. It records the player inventory, its snapshots and
        /// the selected recipe for LogCraftPlacement. With the category off or no player, any
        /// pending state is cleared instead.
        /// </summary>
        internal static void CaptureCraftPlacement(Player player)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) || player == null)
            {
                _craftInventory = null;
                _craftBefore.Clear();
                _craftLabel = null;
                return;
            }
            _craftInventory = player.GetInventory();
            _craftBefore = CaptureUpgradeSnapshots(_craftInventory);
            _craftLabel = DescribeSelectedCraft();
        }

        /// <summary>
        /// Reports items whose stack grew since CaptureCraftPlacement. The report is dropped and
        /// the state cleared if there was no capture, the category is off, or the player's
        /// inventory is now a different instance.
        /// </summary>
        internal static void LogCraftPlacement(Player player, Exception craftingException)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) || player == null || _craftInventory == null || !ReferenceEquals(_craftInventory, player.GetInventory()))
            {
                _craftInventory = null;
                _craftBefore.Clear();
                _craftLabel = null;
                return;
            }

            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_craftInventory);
            var changes = new List<string>();
            for (int i = 0; i < after.Count; i++)
            {
                UpgradeItemSnapshot item = after[i];
                UpgradeItemSnapshot before = FindSameUpgradeReference(_craftBefore, item.Item);
                // A new object counts with its whole stack, and an existing object counts with its
                // growth. For example, stack 10 going to 12 gives +2, and a fresh object of stack
                // 1 gives +1. Negative deltas, such as consumed ingredients, are ignored below.
                int delta = before != null ? item.Stack - before.Stack : item.Stack;
                if (delta > 0)
                {
                    // visibleVanilla is true when the result landed on rows 0 through 3.
                    changes.Add("+" + delta + " " + item.SharedName + " pos=(" + item.X + "," + item.Y + ") visibleVanilla=" + (item.Y < VanillaVisiblePlayerRows));
                }
            }

            // A remaining ingredient change is deliberately unlogged. This one-shot
            // report captures only the crafted result and its final inventory slot.
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT RESULT PLACEMENT: craft=" + (_craftLabel ?? "<unknown>") + ", inventory=" + _craftInventory.GetWidth() + "x" + _craftInventory.GetHeight() + ", positivePlayerDeltas=" + changes.Count + (craftingException != null ? ", exception=" + craftingException.GetBaseException().Message : String.Empty));
            for (int i = 0; i < changes.Count; i++)
            {
                HearthkeeperPlugin.Log?.LogInfo("🐿   " + changes[i]);
            }
            // The pending state is cleared after logging, so each capture produces at most one
            // report.
            _craftInventory = null;
            _craftBefore.Clear();
            _craftLabel = null;
        }

        /// <summary>
        /// Reads the selected recipe through reflection to produce "name xamount". A failed read
        /// gives "&lt;unknown&gt;", and a missing amount shows "?".
        /// </summary>
        static string DescribeSelectedCraft()
        {
            try
            {
                object recipe = ReadMember(InventoryGui.instance, "m_selectedRecipe");
                object itemObject = ReadMember(recipe, "m_item");
                var prefab = itemObject as ItemDrop;
                if (prefab != null && prefab.m_itemData != null && prefab.m_itemData.m_shared != null)
                {
                    object amount = ReadMember(recipe, "m_amount");
                    return prefab.m_itemData.m_shared.m_name + " x" + (amount != null ? amount.ToString() : "?");
                }
            }
            catch { }
            return "<unknown>";
        }

        /// <summary>
        /// Returns null when the containers category is off. EndContainerOwnershipProbe treats null
        /// as nothing to report, so callers can pair the two calls without checking the config.
        /// </summary>
        internal static ContainerOwnershipProbe BeginContainerOwnershipProbe(Container container)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers)) return null;
            ZNetView view = ContainerRegistry.GetView(container);
            bool viewValid = view != null && view.IsValid();
            bool inUse = SafeContainerInUse(container);
            bool visible = InventoryGui.IsVisible();
            return new ContainerOwnershipProbe
            {
                Container = container,
                Operation = DescribeOperationFromStack(),
                Prefab = container != null ? ContainerRegistry.PrefabName(container) : "<null>",
                ZdoId = DescribeZdoId(view),
                LocalPeer = DescribeLocalPeer(),
                OwnerBefore = DescribeZdoOwner(view),
                ViewAvailable = view != null,
                ViewValid = viewValid,
                IsOwnerBefore = viewValid && view.IsOwner(),
                InUseBefore = inUse,
                InventoryVisible = visible,
                LocallyOpen = container != null && container == HearthkeeperPlugin.OpenContainer && visible
            };
        }

        /// <summary>
        /// Compares ownership after the operation with the state recorded in the probe, then logs
        /// the full before/after picture together with the caller's decision and result.
        /// </summary>
        internal static void EndContainerOwnershipProbe(ContainerOwnershipProbe probe, bool result, string decision)
        {
            if (probe == null) return;
            ZNetView view = ContainerRegistry.GetView(probe.Container);
            // The owner is re-read from the current view, because the operation may have claimed
            // or lost ownership.
            bool ownerAfter = view != null && view.IsValid() && view.IsOwner();
            string ownerAfterText = DescribeZdoOwner(view);
            bool ownerChanged = !String.Equals(probe.OwnerBefore, ownerAfterText, StringComparison.Ordinal);
            // Routine interaction with an already-owned chest is expected. Log the
            // decision only when it establishes a control path or changes ZDO owner.
            if (probe.IsOwnerBefore && ownerAfter && result &&
                String.Equals(decision, "already-owner", StringComparison.Ordinal) && !ownerChanged)
            {
                return;
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 CONTAINER OWNERSHIP: op=" + probe.Operation + ", chest=" + probe.Prefab + ", zdo=" + probe.ZdoId + ", localPeer=" + probe.LocalPeer + ", ownerBefore=" + probe.OwnerBefore + ", isOwnerBefore=" + probe.IsOwnerBefore + ", inUse=" + probe.InUseBefore + ", guiVisible=" + probe.InventoryVisible + ", locallyOpen=" + probe.LocallyOpen + ", decision=" + decision + ", result=" + result + ", ownerAfter=" + ownerAfterText + ", isOwnerAfter=" + ownerAfter + ", ownerChanged=" + ownerChanged);
        }


        /// <summary>
        /// Records the combined count of this item type across both inventories before a move, plus
        /// the operation and target cell. It returns null when disabled or when any input is null,
        /// and EndTransferAudit then does nothing.
        /// </summary>
        internal static TransferAudit BeginTransferAudit(
            Inventory source,
            Inventory destination,
            ItemDrop.ItemData item,
            int requested,
            int x,
            int y)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) ||
                source == null || destination == null || item == null)
            {
                return null;
            }
            return new TransferAudit
            {
                Source = source,
                Destination = destination,
                Item = item,
                ItemName = item.m_shared != null ? item.m_shared.m_name : "<unknown>",
                Operation = DescribeOperationFromStack(),
                SourceName = DescribeInventory(source),
                DestinationName = DescribeInventory(destination),
                Requested = requested,
                X = x,
                Y = y,
                TotalBefore = CountSameType(source, item) + CountSameType(destination, item)
            };
        }

        /// <summary>
        /// Recounts both inventories and compares with the stored total. For example, 12 in the
        /// chest and 8 on the player make a before total of 20. Moving 5 should still total 20, and
        /// a total of 19 raises the conservation warning.
        /// </summary>
        internal static void EndTransferAudit(TransferAudit audit, int moved)
        {
            if (audit == null) return;
            int total = CountSameType(audit.Source, audit.Item) +
                        CountSameType(audit.Destination, audit.Item);
            bool conserved = total == audit.TotalBefore;
            // Successful moves get an info line. A conservation break is warned below even when
            // moved is zero.
            if (moved > 0)
            {
                HearthkeeperPlugin.Log?.LogInfo(
                    "🐿 STORAGE TRANSFER: op=" + audit.Operation +
                    ", item=" + audit.ItemName + ", requested=" + audit.Requested + ", moved=" + moved +
                    ", source=" + audit.SourceName + ", destination=" + audit.DestinationName +
                    ", targetCell=(" + audit.X + "," + audit.Y + "), combinedBefore=" + audit.TotalBefore +
                    ", combinedAfter=" + total + ", conserved=" + conserved);
            }
            if (!conserved)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "🐿 ITEM CONSERVATION ALERT: op=" + audit.Operation + ", item=" + audit.ItemName +
                    ", source=" + audit.SourceName + ", destination=" + audit.DestinationName +
                    ", combinedBefore=" + audit.TotalBefore + ", combinedAfter=" + total + ".");
            }
        }

        /// <summary>
        /// Captures stack and quantity totals for both inventories before tombstone creation. It
        /// also records whether a keep-inventory plugin is loaded and who patches CreateTombStone.
        /// Any other player, or a disabled category, clears the snapshot.
        /// </summary>
        internal static void CaptureDeathCompatibility(Player player)
        {
            // Death compatibility is a self-test of discrete local player state only.
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots) || player == null || !ReferenceEquals(player, Player.m_localPlayer))
            {
                _deathBefore = null;
                return;
            }

            Inventory vanilla = player.GetInventory();
            Inventory dedicated = DedicatedSlots.Inventory;
            _deathBefore = new DeathCompatibilitySnapshot
            {
                Player = player,
                VanillaStacks = vanilla != null ? vanilla.NrOfItems() : 0,
                VanillaQuantity = CountAllQuantity(vanilla),
                DedicatedStacks = dedicated != null ? dedicated.NrOfItems() : 0,
                DedicatedQuantity = CountAllQuantity(dedicated),
                KeepInventoryPluginLoaded = IsPluginLoaded("toxo.keepinventoryondeath"),
                CreateTombStoneOwners = DescribeHarmonyOwners(typeof(Player), "CreateTombStone")
            };
        }

        /// <summary>
        /// Consumes the snapshot before any check, so a second call for the same death logs
        /// nothing. The log covers the recorded state against the current state, plus whether the
        /// game's own method ran.
        /// </summary>
        internal static void LogDeathCompatibility(Player player, bool originalRan)
        {
            DeathCompatibilitySnapshot before = _deathBefore;
            _deathBefore = null;
            // The snapshot must belong to this exact player object. Otherwise it is discarded
            // without a report.
            if (before == null || player == null || !ReferenceEquals(before.Player, player)) return;

            Inventory vanilla = player.GetInventory();
            Inventory dedicated = DedicatedSlots.Inventory;
            int vanillaStacks = vanilla != null ? vanilla.NrOfItems() : 0;
            int vanillaQuantity = CountAllQuantity(vanilla);
            int dedicatedStacks = dedicated != null ? dedicated.NrOfItems() : 0;
            int dedicatedQuantity = CountAllQuantity(dedicated);

            HearthkeeperPlugin.Log?.LogInfo("🐿 DEATH COMPATIBILITY: CreateTombStoneOriginalRan=" + originalRan +
                ", KIODLoaded=" + before.KeepInventoryPluginLoaded +
                ", CreateTombStoneOwners=" + before.CreateTombStoneOwners +
                ", vanillaStacks=" + before.VanillaStacks + "->" + vanillaStacks +
                ", vanillaQuantity=" + before.VanillaQuantity + "->" + vanillaQuantity +
                ", dedicatedStacks=" + before.DedicatedStacks + "->" + dedicatedStacks +
                ", dedicatedQuantity=" + before.DedicatedQuantity + "->" + dedicatedQuantity +
                ", vanillaUnchangedAtPostfix=" + (before.VanillaStacks == vanillaStacks && before.VanillaQuantity == vanillaQuantity));
        }

        /// <summary>
        /// A throwing lookup counts as not loaded.
        /// </summary>
        static bool IsPluginLoaded(string guid)
        {
            try { return Chainloader.PluginInfos.ContainsKey(guid); } catch { return false; }
        }

        /// <summary>
        /// Sums stack sizes over all items. Negative stacks count as zero and a null inventory
        /// gives zero.
        /// </summary>
        static int CountAllQuantity(Inventory inventory)
        {
            if (inventory == null) return 0;
            int total = 0;
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item != null) total += Math.Max(0, item.m_stack);
            }
            return total;
        }

        /// <summary>
        /// Counts only items that IsSameType reports as matching the reference, with the same
        /// clamping. This is the quantity the transfer audit expects to stay constant.
        /// </summary>
        static int CountSameType(Inventory inventory, ItemDrop.ItemData reference)
        {
            if (inventory == null || reference == null) return 0;
            int total = 0;
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item != null && item.IsSameType(reference)) total += Math.Max(0, item.m_stack);
            }
            return total;
        }

        /// <summary>
        /// Labels an inventory by checking, in order: the local player's inventory, the dedicated
        /// inventory, a registered container, and finally a reflected m_name.
        /// </summary>
        static string DescribeInventory(Inventory inventory)
        {
            if (inventory == null) return "<null>";
            if (Player.m_localPlayer != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())) return "Player";
            if (ReferenceEquals(inventory, DedicatedSlots.Inventory)) return "HearthkeeperDedicated";
            Container owner = ContainerRegistry.OwnerOf(inventory);
            if (owner != null) return "Container:" + DescribeChest(owner);
            object name = ReadMember(inventory, "m_name");
            return name == null ? "Inventory:<unnamed>" : "Inventory:" + name;
        }

        static string DescribeItemForPlacement(ItemDrop.ItemData item)
        {
            if (item == null) return "<null>";
            string name = item.m_shared != null ? item.m_shared.m_name : "<unknown>";
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>";
            return name + " x" + item.m_stack + " | prefab=" + prefab + " | pos=(" +
                   item.m_gridPos.x + "," + item.m_gridPos.y + ")";
        }

        static bool SafeContainerInUse(Container container)
        {
            if (container == null) return false;
            try { return container.IsInUse(); } catch { return false; }
        }

        static string DescribeZdoId(ZNetView view)
        {
            try
            {
                if (view == null || !view.IsValid()) return "<none>";
                object zdo = view.GetZDO();
                object id = ReadMember(zdo, "m_uid") ?? InvokeNoArg(zdo, "GetZDOID");
                return id != null ? id.ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }

        /// <summary>
        /// Prefers a GetOwner call over the m_owner field. Because the text is compared before and
        /// after an operation, both probes must use this same helper.
        /// </summary>
        static string DescribeZdoOwner(ZNetView view)
        {
            try
            {
                if (view == null || !view.IsValid()) return "<none>";
                object zdo = view.GetZDO();
                object owner = InvokeNoArg(zdo, "GetOwner") ?? ReadMember(zdo, "m_owner");
                return owner != null ? owner.ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }

        /// <summary>
        /// Tries GetUID and then GetSessionID on the network instance, whichever is available.
        /// </summary>
        static string DescribeLocalPeer()
        {
            try
            {
                object uid = InvokeNoArg(ZNet.instance, "GetUID") ?? InvokeNoArg(ZNet.instance, "GetSessionID");
                return uid != null ? uid.ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }

        /// <summary>
        /// Calls a parameterless instance method by name through reflection. A missing method or
        /// any exception gives null.
        /// </summary>
        static object InvokeNoArg(object instance, string methodName)
        {
            if (instance == null || string.IsNullOrEmpty(methodName)) return null;
            try
            {
                var method = instance.GetType().GetMethod(
                    methodName,
                    InstanceFlags,
                    null,
                    Type.EmptyTypes,
                    null);
                return method != null ? method.Invoke(instance, null) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Labels the operation behind a probe or audit. An active crafting removal wins outright.
        /// Otherwise the call stack is scanned from the nearest frame outward, and the first frame
        /// matching a known pattern decides the label.
        /// </summary>
        static string DescribeOperationFromStack()
        {
            if (HearthkeeperPatches.CraftingRemoval) return "Craft";
            try
            {
                // Skipping two frames leaves out this method and the Begin helper that called it,
                // so the scan starts at the code that asked for the probe.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                string fallback = null;
                if (frames != null)
                {
                    for (int i = 0; i < frames.Length; i++)
                    {
                        MethodBase method = frames[i].GetMethod();
                        if (method == null) continue;
                        Type declaring = method.DeclaringType;
                        string type = declaring != null ? declaring.Name : string.Empty;
                        string name = method.Name ?? string.Empty;
                        // These checks run per frame in a fixed order. A resource-consuming method
                        // anywhere on the stack reports Build before a nearer type-based match in
                        // an outer frame is reached.
                        if (name.IndexOf("ConsumeResources", StringComparison.OrdinalIgnoreCase) >= 0) return "Build";
                        if (string.Equals(type, "PlayerRestockService", StringComparison.Ordinal)) return "Restock";
                        if (string.Equals(type, "AutoRefuelService", StringComparison.Ordinal)) return "Refuel";
                        if (name.IndexOf("Feeding", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Feed", StringComparison.OrdinalIgnoreCase) >= 0) return "Feed";
                        if (name.IndexOf("Consolidat", StringComparison.OrdinalIgnoreCase) >= 0) return "Consolidation";
                        if (name.IndexOf("Ground", StringComparison.OrdinalIgnoreCase) >= 0) return "GroundStorage";
                        // The fallback remembers the first plugin-namespace frame outside the
                        // diagnostic and transfer plumbing. It is used only if no pattern matches
                        // in any frame.
                        if (fallback == null && declaring != null && declaring.Namespace == typeof(Squirrel).Namespace &&
                            !string.Equals(type, "Squirrel", StringComparison.Ordinal) &&
                            !string.Equals(type, "InventoryTransfers", StringComparison.Ordinal) &&
                            !string.Equals(type, "ContainerRegistry", StringComparison.Ordinal))
                        {
                            fallback = type + "." + name;
                        }
                    }
                }
                return fallback ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Dumps, once, every biome's weighted environment list with the colour fields of each
        /// referenced environment. All values are read from the environment manager through
        /// reflection.
        /// </summary>
        internal static void TryDumpEnvironmentPalettes()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector) || _environmentPaletteDumped) return;

            EnvMan envMan = EnvMan.instance;
            if (envMan == null) return;

            var environmentsObject = ReadMember(envMan, "m_environments") as IEnumerable;
            var biomesObject = ReadMember(envMan, "m_biomes") as IEnumerable;
            if (environmentsObject == null || biomesObject == null) return;

            // Environments are indexed case-insensitively by name. A later entry with the same
            // name overwrites the earlier one, although both are counted in loadedEnvironments.
            var environmentsByName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int loadedEnvironments = 0;
            foreach (object environment in environmentsObject)
            {
                if (environment == null) continue;
                string name = ReadMember(environment, "m_name") as string;
                if (string.IsNullOrEmpty(name)) continue;
                environmentsByName[name] = environment;
                loadedEnvironments++;
            }

            // With no named environments the manager is likely not populated yet. Returning
            // without setting the flag allows a retry on a later call.
            if (loadedEnvironments == 0) return;

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: VALHEIM ENVIRONMENT PALETTE DUMP");
            HearthkeeperPlugin.Log.LogInfo("🐿 Loaded environment definitions: " + loadedEnvironments);
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");

            int biomeCount = 0;
            int mappedEntryCount = 0;
            foreach (object biomeConfig in biomesObject)
            {
                if (biomeConfig == null) continue;
                object biomeObject = ReadMember(biomeConfig, "m_biome");
                string biomeName = biomeObject != null ? biomeObject.ToString() : "Unknown";
                var biomeEnvironments = ReadMember(biomeConfig, "m_environments") as IEnumerable;
                // Biome entries without an environment list are skipped and do not count toward
                // the biome total.
                if (biomeEnvironments == null) continue;

                biomeCount++;
                HearthkeeperPlugin.Log.LogInfo("🐿");
                HearthkeeperPlugin.Log.LogInfo("🐿 BIOME: " + biomeName);
                HearthkeeperPlugin.Log.LogInfo("🐿 --------------------------------------------------");

                int entryCount = 0;
                foreach (object entry in biomeEnvironments)
                {
                    if (entry == null) continue;
                    string environmentName = ReadMember(entry, "m_environment") as string;
                    if (string.IsNullOrEmpty(environmentName)) continue;

                    object weightObject = ReadMember(entry, "m_weight");
                    string weight = weightObject != null ? weightObject.ToString() : "?";
                    HearthkeeperPlugin.Log.LogInfo("🐿 Environment: " + environmentName + " | Weight: " + weight);

                    object environment;
                    // A biome entry whose name has no definition gets a warning but is still
                    // counted as mapped.
                    if (environmentsByName.TryGetValue(environmentName, out environment))
                    {
                        DumpColourFields(environment);
                    }
                    else
                    {
                        HearthkeeperPlugin.Log.LogWarning("🐿   Environment definition not found: " + environmentName);
                    }
                    entryCount++;
                    mappedEntryCount++;
                }
                HearthkeeperPlugin.Log.LogInfo("🐿 Biome environment entries: " + entryCount);
            }

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL PALETTE DUMP COMPLETE");
            HearthkeeperPlugin.Log.LogInfo("🐿 Biomes: " + biomeCount + " | Mapped environment entries: " + mappedEntryCount);
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            _environmentPaletteDumped = true;
        }

        /// <summary>
        /// On Ctrl+F11, finds what the player is looking at and logs its renderers, materials,
        /// particle colours and lights under one inspection root.
        /// </summary>
        internal static void TryDumpHoveredVisualPalette()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector)) return;
            bool chord = (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.F11);
            if (!chord) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            GameObject target = player.GetHoverObject();
            if (target == null)
            {
                Camera camera = Camera.main;
                RaycastHit hit;
                // When nothing is hovered, casts up to 50 m along the camera view against all
                // layers, ignoring trigger colliders.
                if (camera != null && Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, 50f, ~0, QueryTriggerInteraction.Ignore))
                {
                    target = hit.collider != null ? hit.collider.gameObject : null;
                }
            }

            if (target == null)
            {
                HearthkeeperPlugin.Log.LogInfo("🐿 VISUAL PALETTE: nothing under the crosshair.");
                return;
            }

            Transform root = FindInspectionRoot(target);
            if (root == null) return;

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: LIVE VISUAL PALETTE DUMP");
            HearthkeeperPlugin.Log.LogInfo("🐿 Target: " + GetHierarchyPath(target.transform));
            HearthkeeperPlugin.Log.LogInfo("🐿 Inspection root: " + GetHierarchyPath(root));
            HearthkeeperPlugin.Log.LogInfo("🐿 --------------------------------------------------");

            DumpRendererVisuals(root);
            DumpParticleVisuals(root);
            DumpLightVisuals(root);

            HearthkeeperPlugin.Log.LogInfo("🐿 LIVE VISUAL PALETTE DUMP COMPLETE");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
        }

        /// <summary>
        /// Picks the inspection root by precedence: nearest networked object, then building piece,
        /// then character, then the scene root. This keeps the dump to one object rather than a
        /// whole hierarchy.
        /// </summary>
        static Transform FindInspectionRoot(GameObject target)
        {
            if (target == null) return null;
            ZNetView z = target.GetComponentInParent<ZNetView>();
            if (z != null) return z.transform;
            Piece piece = target.GetComponentInParent<Piece>();
            if (piece != null) return piece.transform;
            Character character = target.GetComponentInParent<Character>();
            if (character != null) return character.transform;
            return target.transform.root;
        }

        static void DumpRendererVisuals(Transform root)
        {
            // The true argument includes inactive children, so disabled variants such as unlit
            // flames are dumped too.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 RENDERERS: " + renderers.Length);
            // Material instance IDs seen in this dump. Each shared material is printed once,
            // attributed to the first renderer that uses it.
            HashSet<int> seenMaterials = new HashSet<int>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                string rendererPath = GetHierarchyPath(renderer.transform);
                HearthkeeperPlugin.Log.LogInfo("🐿   Renderer: " + renderer.GetType().Name + " | " + rendererPath);

                SpriteRenderer sprite = renderer as SpriteRenderer;
                if (sprite != null) LogColour("🐿     SpriteRenderer.color", sprite.color);

                TrailRenderer trail = renderer as TrailRenderer;
                if (trail != null)
                {
                    LogColour("🐿     TrailRenderer.startColor", trail.startColor);
                    LogColour("🐿     TrailRenderer.endColor", trail.endColor);
                }

                LineRenderer line = renderer as LineRenderer;
                if (line != null)
                {
                    LogColour("🐿     LineRenderer.startColor", line.startColor);
                    LogColour("🐿     LineRenderer.endColor", line.endColor);
                }

                // sharedMaterials reads the assigned assets without creating per-renderer copies,
                // which reading .materials would do.
                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material == null) continue;
                    int id = material.GetInstanceID();
                    if (!seenMaterials.Add(id)) continue;
                    DumpMaterialVisuals(material, rendererPath);
                }
            }
        }

        /// <summary>
        /// Prints only the listed colour and texture properties that this material's shader
        /// declares. HasProperty guards each read, and the try/catch absorbs any property that is
        /// declared but not readable as the expected type.
        /// </summary>
        static void DumpMaterialVisuals(Material material, string rendererPath)
        {
            string shaderName = material.shader != null ? material.shader.name : "<none>";
            HearthkeeperPlugin.Log.LogInfo("🐿     Material: " + material.name + " | Shader: " + shaderName + " | First seen on: " + rendererPath);

            string[] colourProperties =
            {
                "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor",
                "_MainColor", "_AddColor", "_EdgeColor", "_RimColor"
            };
            for (int i = 0; i < colourProperties.Length; i++)
            {
                string property = colourProperties[i];
                if (!material.HasProperty(property)) continue;
                try
                {
                    Color colour = material.GetColor(property);
                    LogColour("🐿       " + property, colour);
                }
                catch { }
            }

            string[] textureProperties = { "_MainTex", "_BaseMap", "_EmissionMap", "_BumpMap", "_MaskMap", "_MetallicGlossMap" };
            for (int i = 0; i < textureProperties.Length; i++)
            {
                string property = textureProperties[i];
                if (!material.HasProperty(property)) continue;
                try
                {
                    Texture texture = material.GetTexture(property);
                    if (texture != null) HearthkeeperPlugin.Log.LogInfo("🐿       " + property + " texture = " + texture.name);
                }
                catch { }
            }
        }

        /// <summary>
        /// Logs start colour always, and the over-lifetime and by-speed colours only when those
        /// modules are enabled.
        /// </summary>
        static void DumpParticleVisuals(Transform root)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 PARTICLE SYSTEMS: " + systems.Length);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null) continue;
                string systemPath = GetHierarchyPath(system.transform);
                HearthkeeperPlugin.Log.LogInfo("🐿   ParticleSystem: " + systemPath);

                ParticleSystem.MainModule main = system.main;
                DumpMinMaxGradient("🐿     startColor", main.startColor);

                ParticleSystem.ColorOverLifetimeModule colourOverLifetime = system.colorOverLifetime;
                if (colourOverLifetime.enabled) DumpMinMaxGradient("🐿     colorOverLifetime", colourOverLifetime.color);

                ParticleSystem.ColorBySpeedModule colourBySpeed = system.colorBySpeed;
                if (colourBySpeed.enabled) DumpMinMaxGradient("🐿     colorBySpeed", colourBySpeed.color);
            }
        }

        /// <summary>
        /// Logs a particle colour according to its mode. Fixed colours print directly, two-value
        /// modes print min and max, and gradient modes are sampled.
        /// </summary>
        static void DumpMinMaxGradient(string label, ParticleSystem.MinMaxGradient value)
        {
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color:
                    LogColour(label, value.color);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    LogColour(label + ".min", value.colorMin);
                    LogColour(label + ".max", value.colorMax);
                    break;
                case ParticleSystemGradientMode.Gradient:
                    DumpGradientSamples(label, value.gradient);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    DumpGradientSamples(label + ".min", value.gradientMin);
                    DumpGradientSamples(label + ".max", value.gradientMax);
                    break;
                case ParticleSystemGradientMode.RandomColor:
                    // RandomColor mode stores its palette in the single gradient, so that gradient
                    // is what gets sampled.
                    DumpGradientSamples(label + ".random", value.gradient);
                    break;
            }
        }

        /// <summary>
        /// Samples the gradient at five evenly spaced points, 0.00, 0.25, 0.50, 0.75 and 1.00, each
        /// labelled with its position.
        /// </summary>
        static void DumpGradientSamples(string label, Gradient gradient)
        {
            if (gradient == null) return;
            const float one = 1f;
            const float threeQuarters = 0.75f;
            const float half = 0.5f;
            const float quarter = 0.25f;
            const float zero = 0f;
            float[] samples = { zero, quarter, half, threeQuarters, one };
            for (int i = 0; i < samples.Length; i++)
            {
                float t = samples[i];
                Color colour = gradient.Evaluate(t);
                LogColour(label + "[" + t.ToString("0.00") + "]", colour);
            }
        }

        static void DumpLightVisuals(Transform root)
        {
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 LIGHTS: " + lights.Length);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null) continue;
                HearthkeeperPlugin.Log.LogInfo("🐿   Light: " + GetHierarchyPath(light.transform) + " | Type: " + light.type + " | Intensity: " + light.intensity.ToString("0.000") + " | Range: " + light.range.ToString("0.000"));
                LogColour("🐿     color", light.color);
            }
        }

        /// <summary>
        /// The decimal RGBA part keeps the float values as they are, so HDR channels above 1 stay
        /// visible there next to the hex form.
        /// </summary>
        static void LogColour(string label, Color colour)
        {
            string hex = "#" + ColorUtility.ToHtmlStringRGBA(colour);
            HearthkeeperPlugin.Log.LogInfo(label + " = " + hex + " | RGBA(" +
                                           colour.r.ToString("0.000") + ", " +
                                           colour.g.ToString("0.000") + ", " +
                                           colour.b.ToString("0.000") + ", " +
                                           colour.a.ToString("0.000") + ")");
        }

        /// <summary>
        /// Walks up through the parents to build a slash-separated path, for example
        /// "Root/Child/Leaf".
        /// </summary>
        static string GetHierarchyPath(Transform transform)
        {
            if (transform == null) return "<null>";
            string path = transform.name;
            Transform current = transform.parent;
            while (current != null)
            {
                path = current.name + "/" + path;
                current = current.parent;
            }
            return path;
        }

        /// <summary>
        /// Selects instance fields whose type is Color and whose name contains "color" in any case.
        /// It sorts them by name so the dumps stay comparable across environments.
        /// </summary>
        static void DumpColourFields(object environment)
        {
            if (environment == null) return;

            FieldInfo[] fields = environment.GetType().GetFields(InstanceFlags);
            var colourFields = new List<FieldInfo>();

            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field.FieldType != typeof(Color)) continue;

                string name = field.Name ?? string.Empty;
                if (name.IndexOf("color", StringComparison.OrdinalIgnoreCase) < 0) continue;

                colourFields.Add(field);
            }

            colourFields.Sort(delegate(FieldInfo left, FieldInfo right)
            {
                return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });

            for (int i = 0; i < colourFields.Count; i++)
            {
                FieldInfo field = colourFields[i];
                Color value = (Color)field.GetValue(environment);
                string hex = "#" + ColorUtility.ToHtmlStringRGB(value);
                HearthkeeperPlugin.Log.LogInfo("🐿   " + field.Name + " = " + hex + " | RGBA(" +
                                               value.r.ToString("0.000") + ", " +
                                               value.g.ToString("0.000") + ", " +
                                               value.b.ToString("0.000") + ", " +
                                               value.a.ToString("0.000") + ")");
            }
        }

        /// <summary>
        /// Reads a field first and then a readable property, including non-public ones. A null
        /// result does not distinguish a missing member from a member that holds null.
        /// </summary>
        static object ReadMember(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName)) return null;

            Type type = instance.GetType();
            FieldInfo field = type.GetField(memberName, InstanceFlags);
            if (field != null) return field.GetValue(instance);

            PropertyInfo property = type.GetProperty(memberName, InstanceFlags);
            if (property != null && property.CanRead) return property.GetValue(instance, null);

            return null;
        }

        /// <summary>
        /// A point-in-time copy of one item. Item keeps the live reference used for identity
        /// matching, while the other fields freeze values for change detection.
        /// </summary>
        sealed class UpgradeItemSnapshot
        {
            internal ItemDrop.ItemData Item;
            internal int ReferenceId;
            internal string Prefab;
            internal string SharedName;
            internal string HearthkeeperId;
            internal int Quality;
            internal int Stack;
            internal float Durability;
            internal int X;
            internal int Y;
            internal bool Equipped;
        }

        /// <summary>
        /// Inventory totals taken before death handling, tied to the player they were captured for.
        /// </summary>
        sealed class DeathCompatibilitySnapshot
        {
            internal Player Player;
            internal int VanillaStacks;
            internal int VanillaQuantity;
            internal int DedicatedStacks;
            internal int DedicatedQuantity;
            internal bool KeepInventoryPluginLoaded;
            internal string CreateTombStoneOwners;
        }

        /// <summary>
        /// The state captured before a container operation. It is returned to the caller, who hands
        /// it back to EndContainerOwnershipProbe.
        /// </summary>
        internal sealed class ContainerOwnershipProbe
        {
            internal Container Container;
            internal string Operation;
            internal string Prefab;
            internal string ZdoId;
            internal string LocalPeer;
            internal string OwnerBefore;
            internal bool ViewAvailable;
            internal bool ViewValid;
            internal bool IsOwnerBefore;
            internal bool InUseBefore;
            internal bool InventoryVisible;
            internal bool LocallyOpen;
        }

        /// <summary>
        /// The transfer parameters and the combined before total. The live Source, Destination and
        /// Item references let the End call recount the same inventories.
        /// </summary>
        internal sealed class TransferAudit
        {
            internal Inventory Source;
            internal Inventory Destination;
            internal ItemDrop.ItemData Item;
            internal string ItemName;
            internal string Operation;
            internal string SourceName;
            internal string DestinationName;
            internal int Requested;
            internal int X;
            internal int Y;
            internal int TotalBefore;
        }

        /// <summary>
        /// A per-run accumulator that consolidation code fills in. Complete writes everything as
        /// one summary line.
        /// </summary>
        internal sealed class ConsolidationDiagnostics
        {
            internal int Found;
            internal int Eligible;
            internal int MatchingPairs;
            internal int ReservedStacks;
            internal int NoCapacity;
            internal int Attempts;
            internal long Capacity;
            readonly Dictionary<string, int> _skipped = new Dictionary<string, int>();
            readonly HashSet<string> _groups = new HashSet<string>();

            /// <summary>
            /// Tallies skips by reason. For example, three skips with the same reason produce
            /// "skipped reason=3".
            /// </summary>
            internal void Skip(string reason)
            {
                int count;
                _skipped.TryGetValue(reason, out count);
                _skipped[reason] = count + 1;
            }

            /// <summary>
            /// Counts every matching pair but counts each name:quality:worldLevel group once. Two
            /// matches of the same quality-1 item give pairs=2 and groups=1.
            /// </summary>
            internal void Match(ItemDrop.ItemData item)
            {
                MatchingPairs++;
                _groups.Add(item.m_shared.m_name + ":" + item.m_quality + ":" + item.m_worldLevel);
            }

            /// <summary>
            /// The moved count is supplied by the caller rather than tracked here.
            /// </summary>
            internal void Complete(int moved)
            {
                if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
                var text = new StringBuilder("Consolidate: ");
                text.Append("registered=").Append(Found)
                    .Append(", eligible=").Append(Eligible)
                    .Append(", matching groups=").Append(_groups.Count)
                    .Append(", matching pairs=").Append(MatchingPairs)
                    .Append(", observed capacity=").Append(Capacity)
                    .Append(", full targets=").Append(NoCapacity)
                    .Append(", reserved stacks=").Append(ReservedStacks)
                    .Append(", transfers attempted=").Append(Attempts)
                    .Append(", moved=").Append(moved);
                foreach (KeyValuePair<string, int> skip in _skipped)
                {
                    text.Append(", skipped ").Append(skip.Key).Append('=').Append(skip.Value);
                }
                HearthkeeperPlugin.Log?.LogInfo(text.ToString());
            }
        }

        #region Instrumented colour experiments

        /// <summary>
        /// An immutable record of a colour name, where it was sampled, and its value.
        /// </summary>
        sealed class ColourCandidate
        {
            internal readonly string Name;
            internal readonly string Source;
            internal readonly Color Colour;

            internal ColourCandidate(string name, string source, Color colour)
            {
                Name = name;
                Source = source;
                Colour = colour;
            }
        }

        /// <summary>
        /// The fixed list the audition cycles through. Votes are stored by index in ColourVotes, so
        /// reordering entries changes which vote belongs to which colour.
        /// </summary>
        static readonly ColourCandidate[] ColourCandidates =
        {
            new ColourCandidate(
                "Mistlands Fog Bright",
                "Mistlands screenshot sample",
                new Color(0.541f, 0.404f, 0.796f, 1f)),

            new ColourCandidate(
                "Campfire",
                "fire_pit flames / colorOverLifetime[0.25]",
                new Color(1f, 0.66f, 0f, 1f)),

            new ColourCandidate(
                "Beech Leaves",
                "Beech leaf particles / startColor.max",
                new Color(0.607f, 0.691f, 0.132f, 1f)),

            new ColourCandidate(
                "Greydwarf Nest",
                "Greydwarf Nest point light",
                new Color(0.581f, 0f, 0.445f, 1f)),

            new ColourCandidate(
                "Thistle",
                "Thistle emission",
                new Color(0f, 0.959f, 1f, 1f)),

            new ColourCandidate(
                "Blob",
                "Blob point light",
                new Color(0.769f, 0.934f, 0.185f, 1f)),

            new ColourCandidate(
                "Bog Witch Pale Green",
                "Bog Witch barrel material",
                new Color(0.791f, 1f, 0.791f, 1f)),

            new ColourCandidate(
                "Draugr Elite Eyes",
                "Draugr Elite eye material",
                new Color(1f, 0f, 0.972f, 1f)),

            new ColourCandidate(
                "Draugr Elite Smoke",
                "Draugr Elite eye smoke",
                new Color(0.529f, 0.105f, 0.518f, 1f)),

            new ColourCandidate(
                "Stone Golem Magic",
                "Stone Golem HDR emission",
                new Color(4f, 2.435f, 0.088f, 1f)),

            new ColourCandidate(
                "Ice Cave Rock",
                "Mountain cave ice material",
                new Color(0.647f, 0.9f, 1f, 1f)),

            new ColourCandidate(
                "Mountain Shrine Flame",
                "Mountain brazier / colorOverLifetime[0.25]",
                new Color(1f, 0.613f, 0f, 0.981f)),

            new ColourCandidate(
                "Dvergr Gold",
                "Dvergr Town Royal Jelly particles",
                new Color(0.965f, 0.773f, 0.373f, 1f)),

            new ColourCandidate(
                "Seeker Egg",
                "Seeker Egg emission",
                new Color(1f, 0.248f, 0f, 1f)),

            new ColourCandidate(
                "Royal Jelly Purple",
                "Royal Jelly outer emission",
                new Color(0.387f, 0f, 0.254f, 1f)),

            new ColourCandidate(
                "Jotun Puffs Gold",
                "Jotun Puffs point light",
                new Color(1f, 0.869f, 0.324f, 1f)),

            new ColourCandidate(
                "Charred Stone Red",
                "Charred Stone spawner / startColor.max",
                new Color(1f, 0f, 0f, 0.482f)),

            new ColourCandidate(
                "Charred Warrior Red",
                "Charred Warrior eye glow",
                new Color(1f, 0f, 0f, 1f)),

            new ColourCandidate(
                "Charred Cross Dark Red",
                "Charred Cross smoke",
                new Color(0.528f, 0.102f, 0.136f, 1f))
        };

        /// <summary>
        /// One vote per candidate at the same index: 1 for yes, -1 for no, 0 for unvoted.
        /// </summary>
        static readonly int[] ColourVotes = new int[ColourCandidates.Length];
        static bool _colourAuditionActive;
        static int _colourAuditionIndex;
        static Container _colourAuditionChest;

        internal static bool ColourAuditionActive
        {
            get { return _colourAuditionActive; }
        }

        /// <summary>
        /// Returns the current candidate's colour while an audition runs and white otherwise, so
        /// readers never index the list while the audition is off.
        /// </summary>
        internal static Color ColourAuditionColour
        {
            get
            {
                if (!_colourAuditionActive || ColourCandidates.Length == 0)
                {
                    return Color.white;
                }

                return ColourCandidates[_colourAuditionIndex].Colour;
            }
        }

        /// <summary>
        /// Handles audition input each frame. U without Ctrl toggles the audition. While it runs,
        /// the arrow keys move through the list or record votes, and the result is shown on the
        /// chest.
        /// </summary>
        internal static void TryRunColourAudition()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector))
            {
                if (_colourAuditionActive) StopColourAudition();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            bool startChord =
                !(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                Input.GetKeyDown(KeyCode.U);

            // A toggle press ends the frame's handling, so an arrow key pressed in the same frame
            // is ignored. Stopping waits until the input is not blocked, for example by an open
            // inventory.
            if (startChord)
            {
                if (_colourAuditionActive)
                {
                    if (!ColourAuditionInputBlocked(player)) StopColourAudition();
                }
                else
                {
                    StartColourAudition(player);
                }

                return;
            }

            if (!_colourAuditionActive) return;

            if (ColourAuditionInputBlocked(player)) return;

            // Unity's overloaded equality treats a destroyed chest as null, so a chest removed
            // mid-audition ends the session with its votes logged.
            if (_colourAuditionChest == null)
            {
                HearthkeeperPlugin.Log.LogWarning(
                    "🐿 COLOUR AUDITION: test chest disappeared.");
                StopColourAudition();
                return;
            }

            // Moving right wraps from the last index back to 0. With 19 candidates, index 18 goes
            // to 0. Moving left from 0 goes to 18.
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                _colourAuditionIndex++;
                if (_colourAuditionIndex >= ColourCandidates.Length)
                {
                    _colourAuditionIndex = 0;
                }

                ApplyColourAudition();
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _colourAuditionIndex--;
                if (_colourAuditionIndex < 0)
                {
                    _colourAuditionIndex = ColourCandidates.Length - 1;
                }

                ApplyColourAudition();
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Voting replaces any earlier vote for this colour. The YES/NO text is shown again
                // after the reapply, which would otherwise display the stored vote.
                ColourVotes[_colourAuditionIndex] = 1;
                ApplyColourAudition();
                ShowColourAuditionStatus("YES");
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                ColourVotes[_colourAuditionIndex] = -1;
                ApplyColourAudition();
                ShowColourAuditionStatus("NO");
            }
        }

        /// <summary>
        /// An audition needs a container the player is looking at, and that container must already
        /// carry a custom name. Otherwise the player gets a centre-screen hint and nothing starts.
        /// </summary>
        static void StartColourAudition(Player player)
        {
            if (ColourCandidates.Length == 0) return;

            if (ColourAuditionInputBlocked(player)) return;

            Container chest = FindHoveredContainer(player);
            if (chest == null)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "🐿 Look directly at a chest and press F11.",
                    0,
                    null,
                    false);
                return;
            }

            string name = ContainerNameService.GetCustomName(chest);
            if (string.IsNullOrEmpty(name))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "🐿 Name this test chest first, then press F11.",
                    0,
                    null,
                    false);
                return;
            }

            _colourAuditionChest = chest;
            _colourAuditionIndex = 0;

            // Votes from a previous audition are wiped, so each session reports only its own
            // choices.
            for (int i = 0; i < ColourVotes.Length; i++)
            {
                ColourVotes[i] = 0;
            }

            _colourAuditionActive = true;

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: COLOUR AUDITION STARTED");
            HearthkeeperPlugin.Log.LogInfo("🐿 Test chest: " + name);
            HearthkeeperPlugin.Log.LogInfo(
                "🐿 Left/Right = cycle | Up = YES | Down = NO | U = finish");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");

            ApplyColourAudition();
        }

        /// <summary>
        /// Logs the vote results before clearing state, then clears the chest labels. A second call
        /// is a no-op because the active flag is already false.
        /// </summary>
        static void StopColourAudition()
        {
            if (!_colourAuditionActive) return;

            LogColourAuditionResults();

            _colourAuditionActive = false;
            _colourAuditionChest = null;
            ChestLabelService.Clear();

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    "🐿 Colour audition finished — results written to LogOutput.",
                    0,
                    null,
                    false);
            }
        }

        /// <summary>
        /// Clears the existing labels before pulsing the test chest, then shows the candidate
        /// together with its stored vote.
        /// </summary>
        static void ApplyColourAudition()
        {
            if (!_colourAuditionActive || _colourAuditionChest == null) return;

            ChestLabelService.Clear();
            ChestLabelService.Pulse(_colourAuditionChest);
            ShowColourAuditionStatus(VoteText(ColourVotes[_colourAuditionIndex]));
        }

        /// <summary>
        /// Builds a centre message such as "3 / 19 — name", followed by the RGBA values and the
        /// current vote, using 1-based numbering.
        /// </summary>
        static void ShowColourAuditionStatus(string vote)
        {
            if (!_colourAuditionActive) return;

            ColourCandidate candidate = ColourCandidates[_colourAuditionIndex];
            Color colour = candidate.Colour;

            string message =
                "🐿 " + (_colourAuditionIndex + 1) + " / " + ColourCandidates.Length +
                " — " + candidate.Name + "\n" +
                "RGBA(" +
                colour.r.ToString("0.000") + ", " +
                colour.g.ToString("0.000") + ", " +
                colour.b.ToString("0.000") + ", " +
                colour.a.ToString("0.000") + ")\n" +
                "Vote: " + vote + "   ←/→ Cycle   ↑ YES   ↓ NO";

            Player.m_localPlayer?.Message(
                MessageHud.MessageType.Center,
                message,
                0,
                null,
                false);
        }

        static string VoteText(int vote)
        {
            if (vote > 0) return "YES";
            if (vote < 0) return "NO";
            return "—";
        }

        /// <summary>
        /// Lists candidates in three groups, YES, NO and unvoted, each in list order.
        /// </summary>
        static void LogColourAuditionResults()
        {
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: COLOUR AUDITION RESULTS");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");

            LogColourAuditionVoteGroup(1, "YES");
            LogColourAuditionVoteGroup(-1, "NO");
            LogColourAuditionVoteGroup(0, "UNVOTED");

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
        }

        static void LogColourAuditionVoteGroup(int wantedVote, string heading)
        {
            HearthkeeperPlugin.Log.LogInfo("🐿 " + heading + ":");

            bool wroteAny = false;
            for (int i = 0; i < ColourCandidates.Length; i++)
            {
                if (ColourVotes[i] != wantedVote) continue;

                wroteAny = true;
                ColourCandidate candidate = ColourCandidates[i];
                Color colour = candidate.Colour;

                HearthkeeperPlugin.Log.LogInfo(
                    "🐿   " + candidate.Name +
                    " | RGBA(" +
                    colour.r.ToString("0.000") + ", " +
                    colour.g.ToString("0.000") + ", " +
                    colour.b.ToString("0.000") + ", " +
                    colour.a.ToString("0.000") + ")" +
                    " | Source: " + candidate.Source);
            }

            if (!wroteAny)
            {
                HearthkeeperPlugin.Log.LogInfo("🐿   <none>");
            }
        }

        /// <summary>
        /// Prefers the hovered object's container. Otherwise it casts 10 m from the camera and
        /// takes the container above the hit collider, if any.
        /// </summary>
        static Container FindHoveredContainer(Player player)
        {
            if (player == null) return null;

            GameObject hover = player.GetHoverObject();
            if (hover != null)
            {
                Container inParent = hover.GetComponentInParent<Container>();
                if (inParent != null) return inParent;
            }

            Camera camera = Camera.main;
            if (camera != null)
            {
                RaycastHit hit;
                if (Physics.Raycast(
                    camera.transform.position,
                    camera.transform.forward,
                    out hit,
                    10f,
                    ~0,
                    QueryTriggerInteraction.Ignore) && hit.collider != null)
                {
                    return hit.collider.GetComponentInParent<Container>();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when audition keys should be ignored: no player, dead, cutscene,
        /// teleporting, or any inventory, rename, text input, console, menu or chat focus active.
        /// This keeps arrow and letter presses meant for those from driving the audition.
        /// </summary>
        static bool ColourAuditionInputBlocked(Player player)
        {
            return player == null ||
                   player.IsDead() ||
                   player.InCutscene() ||
                   player.IsTeleporting() ||
                   InventoryGui.IsVisible() ||
                   ContainerNameService.IsRenaming() ||
                   TextInput.IsVisible() ||
                   Console.IsVisible() ||
                   Menu.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus());
        }

        #endregion
    }
}
