/*
 * Squirrel is a static diagnostics hub: most methods first ask DiagnosticsEnabled about one config
 * category, return at once when it is off, and otherwise write lines to the plugin logger. Many
 * features come in pairs: a Begin or Capture call records a "before" object or static snapshot,
 * and the matching End or Log call compares it with live state. The pairs cover take-all, transfer
 * audits, upgrade tracing, craft placement, chest payments, container ownership and death
 * handling. Static fields hold throttle windows, deduplication sets and the action IDs that tie a
 * craft button press or build placement to the payment lines logged after it. A developer section
 * dumps environment and hovered-object colours, and runs an arrow-key colour audition on a named
 * chest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using System.IO;

namespace Hearthkeeper
{
    internal static class Squirrel
    {
        /// <summary>
        /// Set to true only at the end of a full dump in TryDumpEnvironmentPalettes. An early
        /// return there, such as no EnvMan or no named environment definitions, leaves it false, so
        /// a later call tries again.
        /// </summary>
        private static bool _environmentPaletteDumped;
        /// <summary>
        /// Pre-incremented for each take-all snapshot and never reset, so the first snapshot is 1.
        /// The number ties together the PLACEMENT, ABSENT and SUMMARY lines of one take-all.
        /// </summary>
        private static int _takeAllSnapshotSequence;
        /// <summary>
        /// Used by ReadMember, InvokeNoArg and DumpColourFields so that reflection reaches private
        /// instance members as well as public ones.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Holds the last skip reason logged for the "timer" trigger, so identical consecutive
        /// timer skips print once. ClearTimerRestockSkip sets it to null so the next reason prints
        /// even if it repeats an earlier one.
        /// </summary>
        private static string _lastTimerRestockSkipReason;
        /// <summary>
        /// Game-time gate for GroundStorageCycleDiagnostics.Report. Because it is static, the
        /// one-report-per-10-seconds limit holds across every cycle instance, not per instance.
        /// </summary>
        private static float _nextGroundStorageSummaryAt;
        /// <summary>
        /// The last idle summary text, meaning a cycle with zero transfers. Report compares against
        /// it so an identical idle line is held back until _nextGroundStorageIdleRepeatAt.
        /// </summary>
        private static string _lastGroundStorageIdleReport;
        private static float _nextGroundStorageIdleRepeatAt;
        /// <summary>
        /// End of the current 30-second real-time window for LogGroundResidency. It starts at zero,
        /// so the first call always opens a window.
        /// </summary>
        private static float _groundResidencyWindowEnd;
        /// <summary>
        /// Lines written in the current ground window. The limit is one, so every further event in
        /// the window is only counted.
        /// </summary>
        private static int _groundResidencyLinesInWindow;
        /// <summary>
        /// Events held back in the current ground window. The count is reported as a summary line
        /// when the next window opens.
        /// </summary>
        private static int _groundResidencySuppressed;
        /// <summary>
        /// Latches after the first probe exception, so only one GROUND RESIDENCY PROBE ERROR is
        /// ever written per session.
        /// </summary>
        private static bool _groundResidencyErrorLogged;
        /// <summary>
        /// Null until the first scan report, so it cannot equal either value of refuelingEnabled
        /// before a report has been written.
        /// </summary>
        private static bool? _lastAutoRefuelScanEnabled;
        /// <summary>
        /// End of the one-second real-time window for LogChestResidency. This window is far shorter
        /// than the ground one and allows ten lines.
        /// </summary>
        private static float _chestResidencyWindowEnd;
        private static int _chestResidencyLinesInWindow;
        private static int _chestResidencySuppressed;
        private static bool _chestResidencyErrorLogged;
        /// <summary>
        /// Items whose grid row is at or above this value are treated as outside the
        /// vanilla-visible rows. The coordinate watch and the craft placement visibleVanilla flag
        /// both use it.
        /// </summary>
        private const int VanillaVisiblePlayerRows = 4;
        /// <summary>
        /// Latches after the first compatibility snapshot, so the banner is written only once per
        /// session.
        /// </summary>
        private static bool _compatibilitySnapshotLogged;
        /// <summary>
        /// The player object the coordinate watch last scanned. When a different Player appears,
        /// the signature, the presence flag and the timer all reset.
        /// </summary>
        private static Player _inventoryProbePlayer;
        private static float _nextInventoryProbeTime;
        /// <summary>
        /// Sorted description of the out-of-view items from the last scan. A scan logs only when
        /// the new signature differs from this one.
        /// </summary>
        private static string _lastHiddenInventorySignature;
        private static bool _hiddenInventoryWasPresent;
        /// <summary>
        /// Set by CaptureCraftPlacement and read then cleared by LogCraftPlacement. If the player's
        /// inventory object changes between the two calls, the comparison is dropped.
        /// </summary>
        private static Inventory _craftInventory;
        private static string _craftLabel;
        /// <summary>
        /// True while the colour audition runs. It gates the arrow-key handling and
        /// ColourAuditionColour.
        /// </summary>
        private static bool _colourAuditionActive;
        /// <summary>
        /// Index into ColourCandidates and ColourVotes. It stays within the array because every
        /// change wraps modulo the candidate count.
        /// </summary>
        private static int _colourAuditionIndex;
        /// <summary>
        /// The named chest the audition pulses. The Unity null check in TryRunColourAudition ends
        /// the audition if this chest is destroyed.
        /// </summary>
        private static Container _colourAuditionChest;
        /// <summary>
        /// Copies an item's state before a store-all moves it, so the decision line can still
        /// report the original cell and stack after the item has moved or merged.
        /// </summary>
        internal sealed class StoreAllItemProbe
        {
            internal string Name;
            internal string Prefab;
            internal int X;
            internal int Y;
            internal int Stack;
            internal int Quality;
            internal bool Equipped;
            internal bool Locked;
            internal bool RestockMarked;
            internal bool PathEquipmentCell;
            internal bool HotbarRow;
        }
        /// <summary>
        /// Returns null when transfer diagnostics are off or any input is missing.
        /// LogStoreAllItemDecision ignores null, so callers can pair the two calls without checking
        /// themselves.
        /// </summary>
        internal static StoreAllItemProbe CaptureStoreAllItem(Player player, Inventory source, ItemDrop.ItemData item)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) || player == null || source == null || item == null || item.m_shared == null) return null;
            int x = item.m_gridPos.x, y = item.m_gridPos.y;
            // A cell without protection yields null, and both Locked and RestockMarked then report
            // false.
            PlayerSlotProtection.Slot protection = PlayerSlotProtection.Get(source, x, y);
            return new StoreAllItemProbe
            {
                Name = item.m_shared.m_name,
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<none>",
                X = x,
                Y = y,
                Stack = item.m_stack,
                Quality = item.m_quality,
                Equipped = player.IsItemEquiped(item),
                Locked = protection != null && protection.Locked,
                RestockMarked = protection != null && protection.Restock,
                PathEquipmentCell = PathOfValheimCompatibility.IsProtectedEquipmentCell(player, item),
                HotbarRow = y == 0
            };
        }
        /// <summary>
        /// Pairs with CaptureStoreAllItem. A null probe means diagnostics were off at capture time,
        /// so nothing is logged.
        /// </summary>
        internal static void LogStoreAllItemDecision(StoreAllItemProbe probe, bool skipped, int moved)
        {
            if (probe == null) return;
            // Skipped takes precedence over moved. For example skipped=false and moved=0 gives
            // NO_MOVE, while skipped=true gives SKIPPED whatever moved is.
            string outcome = skipped ? "SKIPPED" : moved > 0 ? "MOVED" : "NO_MOVE";
            HearthkeeperPlugin.Log?.LogInfo("🐿 STORE ALL DECISION: item=" + probe.Name + "; prefab=" + probe.Prefab + "; quality=" + probe.Quality + "; originalCell=(" + probe.X + "," + probe.Y + "); originalStack=" + probe.Stack + "; equipped=" + probe.Equipped + "; lockedL=" + probe.Locked + "; markedRestock=" + probe.RestockMarked + "; pathEquipmentCell=" + probe.PathEquipmentCell + "; hotbarRow=" + probe.HotbarRow + "; outcome=" + outcome + "; moved=" + moved);
        }


        /// <summary>
        /// Keeps the live item reference together with copies of its cell and stack. Stacking can
        /// change the same object in place, so only the copies show what it was before.
        /// </summary>
        internal sealed class TakeAllItemBefore
        {
            internal ItemDrop.ItemData Item;
            internal string Name;
            internal int X;
            internal int Y;
            internal int Stack;
        }
        /// <summary>
        /// Before-state for one take-all into the local player's inventory: the unit totals of both
        /// inventories plus every player item.
        /// </summary>
        internal sealed class TakeAllSnapshot
        {
            internal Inventory PlayerInventory;
            internal Inventory ChestInventory;
            internal string ChestName;
            internal int Sequence;
            internal long PlayerUnitsBefore;
            internal long ChestUnitsBefore;
            /// <summary>
            /// Readonly list, created with the object, so EndTakeAllSnapshot can always iterate it
            /// even when the player inventory was empty.
            /// </summary>
            internal readonly List<TakeAllItemBefore> Items = new List<TakeAllItemBefore>();
        }
        /// <summary>
        /// Sums stack sizes as long so large inventories cannot overflow. Null items and stacks of
        /// zero or less add nothing.
        /// </summary>
        private static long CountTakeAllUnits(Inventory inventory)
        {
            long total = 0L;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != null && item.m_stack > 0) total += (long)item.m_stack;
            return total;
        }
        /// <summary>
        /// Returns null unless transfer diagnostics are on, the destination is the local player's
        /// inventory and the source belongs to a registered container. EndTakeAllSnapshot then does
        /// nothing. An exception is logged as a warning and also yields null.
        /// </summary>
        internal static TakeAllSnapshot BeginTakeAllSnapshot(Inventory destination, Inventory fromInventory)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)) return null;
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || destination == null || fromInventory == null || destination != player.GetInventory()) return null;
                Container chest = ContainerRegistry.OwnerOf(fromInventory);
                if (chest == null) return null;
                TakeAllSnapshot snapshot = new TakeAllSnapshot
                {
                    PlayerInventory = destination,
                    ChestInventory = fromInventory,
                    ChestName = chest.gameObject.name,
                    Sequence = ++_takeAllSnapshotSequence,
                    PlayerUnitsBefore = CountTakeAllUnits(destination),
                    ChestUnitsBefore = CountTakeAllUnits(fromInventory)
                };
                // Records every player item by reference. EndTakeAllSnapshot matches on object
                // identity, not on name, so two stacks of the same item stay distinct.
                foreach (ItemDrop.ItemData item in destination.GetAllItems())
                {
                    if (item == null) continue;
                    snapshot.Items.Add(new TakeAllItemBefore
                    {
                        Item = item,
                        Name = item.m_shared != null ? item.m_shared.m_name : "<unknown>",
                        X = item.m_gridPos.x,
                        Y = item.m_gridPos.y,
                        Stack = item.m_stack
                    });
                }
                return snapshot;
            }
            catch (Exception ex)
            {
                HearthkeeperPlugin.Log?.LogWarning("🐿 TAKE ALL snapshot unavailable: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Compares the player inventory with the snapshot in three passes. Each current item that
        /// is new, moved or resized is logged. Each recorded reference that has disappeared is
        /// logged. Then chest loss is set against player gain.
        /// </summary>
        internal static void EndTakeAllSnapshot(TakeAllSnapshot snapshot)
        {
            if (snapshot == null) return;
            try
            {
                Player player = Player.m_localPlayer;
                // If the local player's inventory object changed since Begin, the comparison is
                // abandoned without a line.
                if (player == null || snapshot.PlayerInventory != player.GetInventory()) return;
                List<ItemDrop.ItemData> current = snapshot.PlayerInventory.GetAllItems();
                int changed = 0;
                foreach (ItemDrop.ItemData item in current)
                {
                    if (item == null) continue;
                    TakeAllItemBefore before = null;
                    foreach (TakeAllItemBefore candidate in snapshot.Items) if (candidate.Item == item) { before = candidate; break; }
                    // An item with the same reference, cell and stack is unchanged and is not
                    // counted in changedCells.
                    if (before != null && before.X == item.m_gridPos.x && before.Y == item.m_gridPos.y && before.Stack == item.m_stack) continue;
                    changed++;
                    bool pathEquipmentCell = PathOfValheimCompatibility.IsProtectedEquipmentCell(player, item);
                    string priorCell = before == null ? "<none>" : "(" + before.X + "," + before.Y + ")";
                    int priorStack = before == null ? 0 : before.Stack;
                    HearthkeeperPlugin.Log?.LogInfo(
                        "🐿 TAKE ALL PLACEMENT: sequence=" + snapshot.Sequence + "; chest=" + snapshot.ChestName +
                        "; item=" + (item.m_shared != null ? item.m_shared.m_name : "<unknown>") +
                        "; priorCell=" + priorCell +
                        "; finalCell=(" + item.m_gridPos.x + "," + item.m_gridPos.y + ")" +
                        "; priorStack=" + priorStack + "; finalStack=" + item.m_stack +
                        "; pathEquipmentCell=" + pathEquipmentCell);
                }
                foreach (TakeAllItemBefore before in snapshot.Items)
                {
                    bool present = false;
                    // A recorded reference missing now usually means its stack was merged into
                    // another or replaced. The note in the line only says that it may have been.
                    foreach (ItemDrop.ItemData item in current) if (before.Item == item) { present = true; break; }
                    if (!present)
                        HearthkeeperPlugin.Log?.LogInfo("🐿 TAKE ALL PRIOR REFERENCE ABSENT: sequence=" + snapshot.Sequence + "; item=" + before.Name + "; priorCell=(" + before.X + "," + before.Y + "); priorStack=" + before.Stack + "; note=MayHaveBeenReplacedOrMoved");
                }
                // Units are compared as totals, not per item type. For example the chest goes from
                // 50 to 30 (loss 20) and the player gains 15, giving 5 outside these inventories.
                long playerGain = CountTakeAllUnits(snapshot.PlayerInventory) - snapshot.PlayerUnitsBefore;
                long chestLoss = snapshot.ChestUnitsBefore - CountTakeAllUnits(snapshot.ChestInventory);
                long unexplained = chestLoss - playerGain;
                string summary = "🐿 TAKE ALL SUMMARY: sequence=" + snapshot.Sequence + "; chest=" + snapshot.ChestName +
                    "; changedCells=" + changed + "; chestUnitsRemoved=" + chestLoss + "; playerUnitsGained=" + playerGain +
                    "; differenceOutsideTheseInventories=" + unexplained;
                // Only a positive difference raises a warning, meaning the chest lost more than
                // the player received. Zero or negative differences are logged as info.
                if (unexplained > 0L) HearthkeeperPlugin.Log?.LogWarning(summary);
                else HearthkeeperPlugin.Log?.LogInfo(summary);
            }
            catch (Exception ex) { HearthkeeperPlugin.Log?.LogWarning("🐿 TAKE ALL comparison unavailable: " + ex.Message); }
        }
        /// <summary>
        /// Keyed weakly by connection object: an entry disappears once the ZRpc is garbage
        /// collected, so one warning per connection needs no explicit cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, object> PaymentHandshakeWarnings = new System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, object>();
        /// <summary>
        /// A null category is always off. The hosted multiplayer test switch forces the payment and
        /// container categories on, even when DebugLogging is off. Every other category needs both
        /// the DebugLogging master switch and its own value.
        /// </summary>
        internal static bool DiagnosticsEnabled(BepInEx.Configuration.ConfigEntry<bool> category)
        {
            if (category == null) return false;
            if (HearthkeeperPlugin.HostedMultiplayerTestDiagnostics != null && HearthkeeperPlugin.HostedMultiplayerTestDiagnostics.Value &&
                (category == HearthkeeperPlugin.DiagnosticCraftBuildPayments || category == HearthkeeperPlugin.DiagnosticContainers))
                return true;
            return HearthkeeperPlugin.DebugLogging != null && HearthkeeperPlugin.DebugLogging.Value && category.Value;
        }
        /// <summary>
        /// Logs only the first rejection reason seen for each connection. Later rejections on the
        /// same connection are silent, even with a different reason.
        /// </summary>
        internal static void LogPaymentHandshakeRejectedOnce(ZRpc connection, string reason)
        {
            if (connection == null || !DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            object ignored;
            if (PaymentHandshakeWarnings.TryGetValue(connection, out ignored)) return;
            PaymentHandshakeWarnings.Add(connection, new object());
            HearthkeeperPlugin.Log?.LogWarning("🐿 PAYMENT HANDSHAKE REJECTED: " + reason);
        }
        /// <summary>
        /// The status and materialsRemoved fields are fixed text in the line, not measured values.
        /// </summary>
        internal static void LogUnfundedCraftRequestAccepted(Guid transactionId, long playerId, int costLineCount)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 MULTIPLAYER CRAFT REQUEST ACCEPTED: transaction=" + transactionId.ToString("N") + ", player=" + playerId + ", materialLines=" + costLineCount + ", status=UNFUNDED, materialsRemoved=0");
        }
        /// <summary>
        /// Writes one read-only round line. The fields authorized=false and materialsRemoved=0 are
        /// literal text, and candidate is printed as number/count.
        /// </summary>
        internal static void LogPaymentHostRound(Guid transactionId, string stage, string outcome, int candidateNumber, int candidateCount)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT HOST ROUND (READ-ONLY): transaction=" + transactionId.ToString("N") + "; stage=" + stage + "; outcome=" + outcome + "; candidate=" + candidateNumber + "/" + candidateCount + "; authorized=false; materialsRemoved=0");
        }
        internal static void LogPaymentCraftRoundResult(Guid requestNonce, Guid transactionId, string outcome)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT CRAFT ROUND: role=GUEST; nonce=" + requestNonce.ToString("N") + "; transaction=" + transactionId.ToString("N") + "; outcome=" + outcome + "; authorization=NOT_GRANTED; payment=NOT_STARTED");
        }
        internal static void LogCraftProbe(string message)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT CRAFT PROBE (READ-ONLY): " + message);
        }
        internal static void LogPaymentSafetyGuard(string action, string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT SAFETY (FAIL-CLOSED): action=" + action + "; reason=" + reason + "; nativeAction=BLOCKED; materialsRemovedByGuard=0");
        }
        /// <summary>
        /// Only the exact, case-sensitive outcome "VERIFIED" is info. Any other outcome text is
        /// logged as a warning.
        /// </summary>
        internal static void LogPaymentRecoveryCheckpoint(Guid transactionId, int participantIndex, int sequence, string phase, string outcome)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT RECOVERY CHECKPOINT: transaction=" + transactionId.ToString("N") + "; participant=" +
                participantIndex + "; sequence=" + sequence + "; phase=" + phase + "; outcome=" + outcome;
            if (outcome == "VERIFIED") HearthkeeperPlugin.Log?.LogInfo(line); else HearthkeeperPlugin.Log?.LogWarning(line);
        }
        /// <summary>
        /// The world UID is printed as 16 hex digits. journalClear is true only when unresolved,
        /// pending and damaged are all zero, and the level follows the same test.
        /// </summary>
        internal static void LogPaymentRecoveryInspection(long worldUid, int terminal, int unresolved, int pending, int damaged)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT RECOVERY INSPECTION: world=" + worldUid.ToString("X16") + "; terminal=" + terminal +
                "; unresolved=" + unresolved + "; interruptedWrites=" + pending + "; damagedRecords=" + damaged +
                "; journalClear=" + (unresolved == 0 && pending == 0 && damaged == 0);
            if (unresolved == 0 && pending == 0 && damaged == 0) HearthkeeperPlugin.Log?.LogInfo(line); else HearthkeeperPlugin.Log?.LogWarning(line);
        }
        /// <summary>
        /// Only the outcome "DEBIT_OBSERVED" is logged as info. Every other outcome goes out as a
        /// warning together with the planned and observed unit counts.
        /// </summary>
        internal static void LogPaymentOwnerDebit(Guid transactionId, int participantIndex, string chestId, string result,
            string reason, int expectedUnits, int observedUnits)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT OWNER DEBIT: transaction=" + transactionId.ToString("N") + "; participant=" + participantIndex +
                "; chest=" + chestId + "; outcome=" + result + "; reason=" + reason + "; plannedUnits=" + expectedUnits +
                "; observedUnits=" + observedUnits + "; nativeOutputAuthorized=false";
            if (result == "DEBIT_OBSERVED") HearthkeeperPlugin.Log?.LogInfo(line); else HearthkeeperPlugin.Log?.LogWarning(line);
        }
        /// <summary>
        /// Opposite rule to the checkpoint loggers: only REJECTED and RECOVERY_REQUIRED are
        /// warnings, and any other outcome text is info.
        /// </summary>
        internal static void LogPaymentFundingReceipt(Guid transactionId, int participantIndex, string outcome, string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT HOST RECEIPT: transaction=" + transactionId.ToString("N") + "; participant=" +
                participantIndex + "; outcome=" + outcome + "; reason=" + reason + "; hostCommit=false; nativeOutputAuthorized=false";
            if (outcome == "REJECTED" || outcome == "RECOVERY_REQUIRED") HearthkeeperPlugin.Log?.LogWarning(line);
            else HearthkeeperPlugin.Log?.LogInfo(line);
        }
        /// <summary>
        /// Unlike the recovery inspection, journalClear here depends only on unresolved and damaged
        /// counts.
        /// </summary>
        internal static void LogPaymentHostDecisionInspection(long worldUid, int terminal, int unresolved, int damaged)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT HOST JOURNAL INSPECTION: world=" + worldUid.ToString("X16") + "; terminal=" + terminal +
                "; unresolved=" + unresolved + "; damaged=" + damaged + "; journalClear=" + (unresolved == 0 && damaged == 0);
            if (unresolved == 0 && damaged == 0) HearthkeeperPlugin.Log?.LogInfo(line); else HearthkeeperPlugin.Log?.LogWarning(line);
        }
        internal static void LogPaymentHostDecisionCheckpoint(Guid transactionId, int sequence, string phase, string outcome)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string line = "🐿 PAYMENT HOST JOURNAL: transaction=" + transactionId.ToString("N") + "; sequence=" + sequence + "; phase=" + phase + "; outcome=" + outcome + "; permitIssuedByJournal=false";
            if (outcome == "VERIFIED") HearthkeeperPlugin.Log?.LogInfo(line); else HearthkeeperPlugin.Log?.LogWarning(line);
        }
        internal static void LogWardDiscovery(string message)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT WARD OBSERVER: " + message);
        }
        internal static void LogWardAccessAudit(string message)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT WARD ACCESS AUDIT: " + message);
        }
        /// <summary>
        /// Writes three fixed lines under the payment category. It takes no input and changes no
        /// state.
        /// </summary>
        internal static void LogNoobServedBlocker()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: NOOB SERVED BLOCKER!");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: ...wait. NO OBSERVED blocker.");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: Carry on. Nobody saw that. (Read-only diagnostic; no permission granted.)");
        }
        /// <summary>
        /// A refresh error is logged as a warning whether or not diagnostics are enabled. The
        /// success line appears only with the dedicated-slots category on.
        /// </summary>
        internal static void LogRecipeDiscoveryRefresh(Exception error)
        {
            if (error != null) { HearthkeeperPlugin.Log?.LogWarning("Equips+ recipe discovery refresh failed: " + error); return; }
            if (DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots))
                HearthkeeperPlugin.Log?.LogInfo("🐿 EQUIPS+ RECIPES: Requested native recipe discovery refresh after dedicated inventory restoration.");
        }
        /// <summary>
        /// With the inspector category off, a running audition is stopped, which writes its
        /// results. Otherwise the Ctrl+F11 check runs, and since it relies on GetKeyDown it must be
        /// called from a frame update to see a press.
        /// </summary>
        internal static void UpdateDeveloperTools()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector))
            {
                if (_colourAuditionActive) StopColourAudition();
                return;
            }
            TryDumpHoveredVisualPalette();
        }
        internal static void ClearTimerRestockSkip() { _lastTimerRestockSkipReason = null; }
        /// <summary>
        /// Deduplication applies only to trigger "timer". For example timer reasons A, A, B, A log
        /// A, B, A, while a non-timer trigger is logged every time.
        /// </summary>
        internal static void LogRestockSkip(string trigger, string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticRestock)) return;
            if (string.Equals(trigger, "timer", StringComparison.Ordinal))
            {
                if (string.Equals(reason, _lastTimerRestockSkipReason, StringComparison.Ordinal)) return;
                _lastTimerRestockSkipReason = reason;
            }
            HearthkeeperPlugin.Log?.LogInfo("Restock: trigger=" + trigger + ", skip=" + reason);
        }
        /// <summary>
        /// The slot argument is dereferenced, so it must not be null.
        /// </summary>
        internal static void LogRestockSlot(string trigger, PlayerSlotProtection.Slot slot, int current, int target, int chests, long supply, long attempted, int moved, string result)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticRestock)) return;
            // The label falls back from the shared name to the prefab to "unknown". Line breaks
            // are replaced with spaces so the entry stays on one log line.
            string label = (slot.SharedName ?? slot.Prefab ?? "unknown").Replace('\n', ' ').Replace('\r', ' ');
            HearthkeeperPlugin.Log?.LogInfo("Restock: trigger=" + trigger + ", item=" + label + ", " +
                string.Format("slot={0},{1}, current={2}, target={3}, ", slot.X, slot.Y, current, target) +
                string.Format("eligible chests={0}, available={1}, ", chests, supply) +
                string.Format("attempted={0}, moved={1}, result={2}", attempted, moved, result));
        }
        /// <summary>
        /// Formats a chest as prefab@position with one decimal. A null chest gives "missing", so
        /// callers can pass a destroyed or absent container.
        /// </summary>
        private static string DescribeChest(Container chest)
        {
            return chest != null ? ContainerRegistry.PrefabName(chest) + "@" + chest.transform.position.ToString("F1") : "missing";
        }
        internal static void LogConsolidationStart(float radius, string buildLabel)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            HearthkeeperPlugin.Log?.LogInfo("Consolidate pressed; priority=highest starting item count; " + "radius=" + radius + "m; build=" + buildLabel);
        }
        internal static void LogConsolidationFeedExcluded(Container chest)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            HearthkeeperPlugin.Log?.LogInfo("Automatic Consolidation: excluded=" + DescribeChest(chest) +
                ", reason=Feed enabled (source, destination, arrangement)");
        }
        /// <summary>
        /// Zero or negative amounts are not logged. The item and its m_shared are dereferenced, so
        /// both must be non-null when an amount is positive.
        /// </summary>
        internal static void LogConsolidationTransfer(Container from, Container to, ItemDrop.ItemData item, int amount)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation) || amount <= 0) return;
            HearthkeeperPlugin.Log?.LogInfo("Automatic Consolidation: source=" + DescribeChest(from) +
                ", destination=" + DescribeChest(to) + ", " + string.Format("item={0}, amount={1}", item.m_shared.m_name, amount));
        }
        internal static void LogConsolidationSummary(int registered, int eligible, int feedExcluded, int moved, int arranged, int inventoryDeferred = 0)
        { if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return; HearthkeeperPlugin.Log?.LogInfo("Automatic Consolidation: " + string.Format("registered={0}, ", registered) + string.Format("eligible={0}, feed-excluded={1}, ", eligible, feedExcluded) + string.Format("moved={0}, arranged={1}, ", moved, arranged) + string.Format("inventory-not-ready={0}", inventoryDeferred)); }
        /// <summary>
        /// Anchors currently waiting because no player is near. Membership makes the presence log
        /// edge-triggered instead of firing on every check.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ZDOID> _automaticSortWaiting = new System.Collections.Generic.HashSet<ZDOID>();
        /// <summary>
        /// Logs DEFERRED only when an anchor is newly added to the waiting set and RESUMED only
        /// when it is removed. For example absent, absent, present, present gives one line of each.
        /// </summary>
        internal static void LogAutomaticSortPlayerPresence(Piece anchor, ZDOID anchorId, bool playerPresent)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            string position = (anchor != null) ? anchor.transform.position.ToString("F1") : "<missing>";
            if (!playerPresent)
            {
                if (!_automaticSortWaiting.Add(anchorId)) return;
                HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO SORT DEFERRED: anchor=" + position +
                    ", reason=no_player_nearby, retryIn=1.0s");
                return;
            }
            if (!_automaticSortWaiting.Remove(anchorId)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO SORT RESUMED: anchor=" + position + ", reason=player_nearby");
        }
        /// <summary>
        /// After a reset, an anchor that is still without players logs DEFERRED again on its next
        /// check.
        /// </summary>
        internal static void ResetAutomaticSortPlayerPresence() { _automaticSortWaiting.Clear(); }
        internal static void LogAutomaticWarehouseCycle(Piece anchor, bool playerPresent, int eligibleChests,
            int moved, int arranged, float nextRunSeconds)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
            string position = (anchor != null) ? anchor.transform.position.ToString("F1") : "<missing>";
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO CONSOLIDATION: anchor=" + position +
                ", playerPresent=" + playerPresent +
                ", eligibleChests=" + eligibleChests +
                ", moved=" + moved +
                ", arranged=" + arranged +
                ", nextRunIn=" + Mathf.Max(0f, nextRunSeconds).ToString("F1") + "s");
        }
        /// <summary>
        /// Maps "position|item" to the real time before which another no-items line for that pair
        /// is held back.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> _autoRefuelMissNextLogTime = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// The -1 sentinels in these scan fields mean no scan has been seen yet. Elapsed times then
        /// print as "first".
        /// </summary>
        private static float _lastAutoRefuelScanRealtime = -1f;
        private static float _lastAutoRefuelScanGameTime = -1f;
        private static float _lastAutoRefuelScanReportAt = -1f;
        private static float _lastAutoRefuelScanInterval = -1f;
        /// <summary>
        /// Keys of device instance ID plus reason. Only Add is ever called, so each
        /// device-and-reason pair is logged once per session.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _autoRefuelDeviceSkipsLogged = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Allows one detailed line per 30-second real-time window and counts the rest. For example
        /// events at 0, 5 and 10 seconds give one line, then at 31 seconds a summary with
        /// suppressedEvents=2 followed by that event's line.
        /// </summary>
        internal static void LogGroundResidency(ItemDrop item, string action, int registeredCount)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            try
            {
                float realNow = Time.realtimeSinceStartup;
                // The window rolls only when an event arrives after it ends. The held-back count
                // is therefore reported late, on the first event of the next window.
                if (realNow >= _groundResidencyWindowEnd)
                {
                    if (_groundResidencySuppressed > 0)
                        HearthkeeperPlugin.Log?.LogInfo("🐿 GROUND RESIDENCY SUMMARY: windowSeconds=30, suppressedEvents=" + _groundResidencySuppressed);
                    _groundResidencyWindowEnd = realNow + 30f;
                    _groundResidencyLinesInWindow = 0;
                    _groundResidencySuppressed = 0;
                }
                if (_groundResidencyLinesInWindow >= 1)
                {
                    _groundResidencySuppressed++;
                    return;
                }
                _groundResidencyLinesInWindow++;
                // A missing item, a missing view or an invalid view makes the ZDO null, and the
                // owner fields then print as placeholders.
                ZNetView view = (item != null) ? item.GetComponent<ZNetView>() : null;
                bool viewValid = view != null && view.IsValid();
                ZDO zdo = viewValid ? view.GetZDO() : null;
                string itemName = (item != null && item.m_itemData != null && item.m_itemData.m_shared != null) ?
                    item.m_itemData.m_shared.m_name : "<unknown>";
                HearthkeeperPlugin.Log?.LogInfo("🐿 GROUND RESIDENCY: event=" + action + ", item=" + itemName +
                    ", zdo=" + ((zdo != null) ? zdo.m_uid.ToString() : "<unavailable>") +
                    ", ownerUid=" + ((zdo != null) ? zdo.GetOwner().ToString() : "<unknown>") +
                    ", localOwner=" + (viewValid ? view.IsOwner().ToString() : "unknown") +
                    ", isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()) +
                    ", localUid=" + ((ZNet.instance != null) ? ZNet.GetUID().ToString() : "<none>") +
                    ", registeredCount=" + registeredCount +
                    ", realSeconds=" + realNow.ToString("F2"));
            }
            catch (Exception ex)
            {
                // Only the exception type of the first failure is written. Later failures are
                // swallowed so a broken probe cannot flood the log.
                if (!_groundResidencyErrorLogged)
                {
                    _groundResidencyErrorLogged = true;
                    HearthkeeperPlugin.Log?.LogWarning("🐿 GROUND RESIDENCY PROBE ERROR: " + ex.GetType().Name);
                }
            }
        }
        /// <summary>
        /// Nothing is logged when the removed count is zero or negative. Ownership and in-use state
        /// are nullable and print "unknown" when the chest's view is missing or invalid.
        /// </summary>
        internal static void LogAutoRefuelChestTake(Container chest, Vector3 devicePosition, string item, int removed)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) || chest == null || removed <= 0) return;
            ZNetView view = ContainerRegistry.GetView(chest);
            bool viewValid = view != null && view.IsValid();
            bool? localOwner = viewValid ? (bool?)view.IsOwner() : null;
            ZDO chestZdo = viewValid ? view.GetZDO() : null;
            // The network in-use flag is the ZDO integer s_inUse, and it counts as set only when
            // it equals exactly 1.
            bool? networkInUse = chestZdo != null ? (bool?)(chestZdo.GetInt(ZDOVars.s_inUse, 0) == 1) : null;
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO-REFUEL CHEST TAKE: source=" + DescribeChest(chest) +
                ", devicePosition=" + devicePosition.ToString("F1") + ", item=" + item + ", removed=" + removed +
                ", chestLocalOwner=" + (localOwner.HasValue ? localOwner.Value.ToString() : "unknown") +
                ", chestNetworkInUse=" + (networkInUse.HasValue ? networkInUse.Value.ToString() : "unknown"));
        }
        /// <summary>
        /// Elapsed real and game times are updated on every call, even when the line is held back.
        /// The printed gap is therefore the gap since the previous scan, not since the previous
        /// report.
        /// </summary>
        internal static void LogAutoRefuelScan(float configuredInterval, bool refuelingEnabled)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            float realNow = Time.realtimeSinceStartup;
            float gameNow = Time.time;
            string elapsedReal = (_lastAutoRefuelScanRealtime < 0f) ? "first" : (realNow - _lastAutoRefuelScanRealtime).ToString("F1");
            string elapsedGame = (_lastAutoRefuelScanGameTime < 0f) ? "first" : (gameNow - _lastAutoRefuelScanGameTime).ToString("F1");
            _lastAutoRefuelScanRealtime = realNow;
            _lastAutoRefuelScanGameTime = gameNow;
            // A line is held back while all three hold: a report was made within the last 300 real
            // seconds, the enabled flag is unchanged, and the interval differs from the last
            // reported one by less than 0.01.
            if (_lastAutoRefuelScanReportAt >= 0f && realNow - _lastAutoRefuelScanReportAt < 300f &&
                _lastAutoRefuelScanEnabled == refuelingEnabled &&
                Math.Abs(_lastAutoRefuelScanInterval - configuredInterval) < 0.01f)
                return;
            _lastAutoRefuelScanReportAt = realNow;
            _lastAutoRefuelScanInterval = configuredInterval;
            _lastAutoRefuelScanEnabled = refuelingEnabled;
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO-REFUEL SCAN: configuredInterval=" + configuredInterval.ToString("F1") +
                ", elapsedRealSeconds=" + elapsedReal + ", elapsedGameSeconds=" + elapsedGame +
                ", refuelingEnabled=" + refuelingEnabled);
        }
        /// <summary>
        /// Throttled per device position and item at one line per 30 real seconds. Each line
        /// rescans the registry to explain why nothing could be taken.
        /// </summary>
        internal static void LogAutoRefuelNoItemsRemoved(Vector3 devicePosition, string item, int requested, int nearbyContainers)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) || requested <= 0) return;
            string key = devicePosition.ToString("F1") + "|" + item;
            float now = Time.realtimeSinceStartup;
            float nextAt;
            if (_autoRefuelMissNextLogTime.TryGetValue(key, out nextAt) && now < nextAt) return;
            // Clearing the whole dictionary past 512 keys bounds its size. It also resets every
            // throttle, so each pair may log again at once.
            if (_autoRefuelMissNextLogTime.Count > 512) _autoRefuelMissNextLogTime.Clear();
            _autoRefuelMissNextLogTime[key] = now + 30f;
            string breakdown = "";
            try
            {
                int snapshotInRange = 0;
                int snapshotUsable = 0;
                int fuelObserved = 0;
                int nonFuelObserved = 0;
                int matchingFuel = 0;
                long matchingUnitTotal = 0L;
                long availableUnitTotal = 0L;
                System.Collections.Generic.Dictionary<string, int> rejected = new System.Collections.Generic.Dictionary<string, int>();
                float range = HearthkeeperPlugin.AutoRefuelRange.Value;
                // Compares squared distances so no square root is needed. A container exactly at
                // the range limit still counts as in range.
                float rangeSqr = range * range;
                foreach (Container candidate in ContainerRegistry.All())
                {
                    if (candidate == null) continue;
                    if ((candidate.transform.position - devicePosition).sqrMagnitude > rangeSqr) continue;
                    snapshotInRange++;
                    // Only the exact reason "usable" passes. Every other reason, with null shown
                    // as "unknown", is tallied by its text in rejected.
                    string reason = ContainerRegistry.UsabilityReason(candidate, false);
                    if (!string.Equals(reason, "usable", StringComparison.Ordinal))
                    {
                        reason = reason ?? "unknown";
                        // For fuel chests rejected as in use, the reason is refined into open
                        // locally or in use elsewhere, and whether the requested item is present.
                        // Those cases are tallied under separate keys.
                        if (string.Equals(reason, "in use by another player or closed-only pass", StringComparison.Ordinal) &&
                            FuelChestLogic.IsFuelChest(candidate))
                        {
                            bool locallyOpen = candidate == HearthkeeperPlugin.OpenContainer && InventoryGui.IsVisible();
                            Inventory inventory = ContainerRegistry.SafeInventory(candidate);
                            int requestedObserved = inventory == null ? 0 : InventoryTransfers.CountType(inventory, item);
                            reason = (locallyOpen ? "Fuel Chest open locally" : "Fuel Chest in use") +
                                (requestedObserved > 0 ? " - requested item observed" : " - requested item not observed");
                        }
                        int rejectedCount;
                        rejected.TryGetValue(reason, out rejectedCount);
                        rejected[reason] = rejectedCount + 1;
                        continue;
                    }
                    snapshotUsable++;
                    // Usable chests without the fuel setting are only counted. Their contents are
                    // not inspected.
                    if (!FuelChestLogic.IsFuelChest(candidate))
                    {
                        nonFuelObserved++;
                        continue;
                    }
                    fuelObserved++;
                    // matchingItemUnits is the raw count of the item. availableAfterReserves is
                    // what AvailableInContainer reports for the same chest, so the gap between
                    // them shows stock held back.
                    int matching = InventoryTransfers.CountType(ContainerRegistry.SafeInventory(candidate), item);
                    if (matching <= 0) continue;
                    matchingFuel++;
                    matchingUnitTotal += matching;
                    availableUnitTotal += InventoryTransfers.AvailableInContainer(candidate, item, -1, false);
                }
                StringBuilder rejectedDetail = new StringBuilder();
                foreach (System.Collections.Generic.KeyValuePair<string, int> entry in rejected)
                    rejectedDetail.Append(", rejected[").Append(entry.Key).Append("]=").Append(entry.Value);
                breakdown = ", snapshotInRange=" + snapshotInRange + ", snapshotUsable=" + snapshotUsable +
                    ", usableFuelChestOn=" + fuelObserved + ", usableFuelChestOff=" + nonFuelObserved +
                    ", matchingItemChests=" + matchingFuel + ", matchingItemUnits=" + matchingUnitTotal +
                    ", availableAfterReserves=" + availableUnitTotal + rejectedDetail;
            }
            catch (Exception ex)
            {
                breakdown = ", snapshotError=" + ex.GetType().Name;
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO-REFUEL NO ITEMS REMOVED: devicePosition=" + devicePosition.ToString("F1") +
                ", item=" + item + ", requested=" + requested + ", originalEligibleContainers=" + nearbyContainers + breakdown);
        }
        /// <summary>
        /// The device is dereferenced for its instance ID and name, so null devices are ignored
        /// before the key is built.
        /// </summary>
        internal static void LogAutoRefuelDeviceSkip(UnityEngine.Component device, string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority) || device == null) return;
            string key = device.GetInstanceID() + "|" + reason;
            if (!_autoRefuelDeviceSkipsLogged.Add(key)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 AUTO-REFUEL DEVICE SKIP: device=" + device.gameObject.name +
                ", position=" + device.transform.position.ToString("F1") + ", reason=" + reason);
        }
        /// <summary>
        /// The "Feed OFF" skip is never logged, since it only reflects the chest setting. The
        /// animal is dereferenced, so it must not be null.
        /// </summary>
        internal static void LogFeed(MonsterAI animal, Container chest, string item, int amount, int remaining, string reason = null)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticFeeding)) return;
            if (string.Equals(reason, "Feed OFF", StringComparison.Ordinal)) return;
            HearthkeeperPlugin.Log?.LogInfo("Feed: animal=" + animal.gameObject.name + ", source=" + DescribeChest(chest) + ", " +
                string.Format("item={0}, amount={1}, remaining={2}", item, amount, remaining) +
                (reason == null ? "" : ", skip=" + reason));
        }
        internal static void LogCharacterPreviewApplied(int applied)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots)) return;
            HearthkeeperPlugin.Log?.LogInfo("Character preview applied " + applied + " Hearthkeeper equipment visual(s).");
        }
        /// <summary>
        /// The item and its m_shared are dereferenced without checks.
        /// </summary>
        internal static void LogCharacterPreviewAuxCandidate(int slot, ItemDrop.ItemData item, int hash, string route)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots)) return;
            HearthkeeperPlugin.Log?.LogInfo("Character preview Aux hand candidate: slot=" + slot +
                ", prefab=" + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>") +
                ", equipped=" + item.m_equipped + ", type=" + item.m_shared.m_itemType +
                ", hash=" + hash + ", route=" + route);
        }
        internal static void LogNativePanelBackground(string panelName, string spriteName, string materialName, string imageType)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return;
            HearthkeeperPlugin.Log?.LogInfo("Using Valheim Exit-confirmation background for " + panelName + ": sprite=" + spriteName +
                ", material=" + materialName + ", type=" + imageType + ".");
        }
        /// <summary>
        /// Records conserved quantities before a transfer: a total by IsSameType and a total by raw
        /// shared name, each across both inventories, plus whether the item and target cell carry a
        /// Hearthkeeper item ID. Returns null when diagnostics are off or an input is missing.
        /// </summary>
        internal static TransferAudit BeginTransferAudit(Inventory source, Inventory destination, ItemDrop.ItemData item, int requested, int x, int y)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)) return null;
            if (source == null || destination == null || item == null) return null;
            return new TransferAudit
            {
                Source = source,
                Destination = destination,
                Item = item,
                ItemName = (item.m_shared != null) ? item.m_shared.m_name : "<unknown>",
                Operation = DescribeOperationFromStack(),
                SourceName = DescribeInventory(source),
                DestinationName = DescribeInventory(destination),
                Requested = requested,
                X = x,
                Y = y,
                TotalBefore = CountSameType(source, item) + CountSameType(destination, item),
                RawBefore = CountRawItemName(source, item.m_shared?.m_name) + CountRawItemName(destination, item.m_shared?.m_name),
                SourceMarkBefore = HasHearthkeeperItemId(item),
                CellMarkBefore = x >= 0 && y >= 0 && HasHearthkeeperItemId(destination.GetItemAt(x, y))
            };
        }
        internal static void LogDedicatedHotkey(string message)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return;
            HearthkeeperPlugin.Log?.LogInfo(message);
        }
        /// <summary>
        /// Returns true only when it wrote a line, which lets the caller tell whether interface
        /// diagnostics were active.
        /// </summary>
        internal static bool LogCompactStackDisplay(string surface, int current, int maximum, string compact)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticInterface)) return false;
            HearthkeeperPlugin.Log?.LogInfo("Compact " + surface + " stack display active: " + current + "/" + maximum + " -> " + compact);
            return true;
        }
        /// <summary>
        /// Recounts both totals after the move. The detailed line appears only when something
        /// moved. A raw-count change always raises an alert, even with nothing moved. A semantic
        /// change with raw units conserved is reported as reclassification.
        /// </summary>
        internal static void EndTransferAudit(TransferAudit audit, int moved)
        {
            if (audit == null) return;
            int totalAfter = CountSameType(audit.Source, audit.Item) + CountSameType(audit.Destination, audit.Item);
            int rawAfter = CountRawItemName(audit.Source, audit.ItemName) + CountRawItemName(audit.Destination, audit.ItemName);
            bool rawConserved = rawAfter == audit.RawBefore;
            bool semanticConserved = totalAfter == audit.TotalBefore;
            if (moved > 0)
            {
                HearthkeeperPlugin.Log?.LogInfo("🐿 STORAGE TRANSFER: op=" + audit.Operation +
                    ", item=" + audit.ItemName +
                    ", requested=" + audit.Requested + ", moved=" + moved +
                    ", source=" + audit.SourceName + ", destination=" + audit.DestinationName +
                    ", targetCell=(" + audit.X + "," + audit.Y + ")" +
                    ", combinedBefore=" + audit.TotalBefore + ", combinedAfter=" + totalAfter + ", semanticConserved=" + semanticConserved +
                    ", rawBefore=" + audit.RawBefore + ", rawAfter=" + rawAfter + ", rawConserved=" + rawConserved +
                    ", sourceMarkBefore=" + audit.SourceMarkBefore +
                    ", cellMarkBefore=" + audit.CellMarkBefore +
                    ", sourceMarkAfter=" + HasHearthkeeperItemId(audit.Item) +
                    ", cellMarkAfter=" + (audit.X >= 0 && audit.Y >= 0 && HasHearthkeeperItemId(audit.Destination.GetItemAt(audit.X, audit.Y))));
            }
            if (!rawConserved)
            {
                HearthkeeperPlugin.Log?.LogWarning("🐿 RAW ITEM CONSERVATION ALERT: op=" + audit.Operation +
                    ", item=" + audit.ItemName + ", source=" + audit.SourceName + ", destination=" + audit.DestinationName +
                    ", rawBefore=" + audit.RawBefore + ", rawAfter=" + rawAfter + ".");
            }
            else if (!semanticConserved && moved > 0)
            {
                HearthkeeperPlugin.Log?.LogInfo("🐿 STACK IDENTITY RECLASSIFIED: op=" + audit.Operation +
                    ", item=" + audit.ItemName + ", rawUnitsConserved=true, semanticBefore=" + audit.TotalBefore +
                    ", semanticAfter=" + totalAfter + "; verify item metadata and persistence separately.");
            }
        }
        /// <summary>
        /// Keeps one m_onChanged handler on the player inventory and one on the dedicated
        /// inventory. It resubscribes whenever either reference changes. With tracing off or no
        /// player, everything is torn down.
        /// </summary>
        internal static void UpdateUpgradeDiagnostics(Player player)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing) || player == null)
            {
                ResetUpgradeDiagnostics();
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (!ReferenceEquals(_upgradePlayerInventory, playerInventory))
            {
                // The old handler is removed before the reference is replaced, so an inventory
                // never keeps a stale handler and no handler is attached twice.
                if (_upgradePlayerInventory != null) _upgradePlayerInventory.m_onChanged -= OnUpgradePlayerInventoryChanged;
                _upgradePlayerInventory = playerInventory;
                // The baseline is captured before subscribing, so the first change event has a
                // snapshot to compare against.
                _upgradePlayerBefore = CaptureUpgradeSnapshots(_upgradePlayerInventory);
                if (_upgradePlayerInventory != null)
                {
                    _upgradePlayerInventory.m_onChanged += OnUpgradePlayerInventoryChanged;
                    LogUpgradeBaseline("PLAYER", _upgradePlayerBefore);
                }
            }

            Inventory dedicatedInventory = DedicatedSlots.Inventory;
            if (!ReferenceEquals(_upgradeDedicatedInventory, dedicatedInventory))
            {
                if (_upgradeDedicatedInventory != null) _upgradeDedicatedInventory.m_onChanged -= OnUpgradeDedicatedInventoryChanged;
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
        /// Detaches both handlers and empties the baselines. The next UpdateUpgradeDiagnostics sees
        /// null references and captures fresh ones.
        /// </summary>
        internal static void ResetUpgradeDiagnostics()
        {
            if (_upgradePlayerInventory != null) _upgradePlayerInventory.m_onChanged -= OnUpgradePlayerInventoryChanged;
            if (_upgradeDedicatedInventory != null) _upgradeDedicatedInventory.m_onChanged -= OnUpgradeDedicatedInventoryChanged;
            _upgradePlayerInventory = null;
            _upgradeDedicatedInventory = null;
            _upgradePlayerBefore.Clear();
            _upgradeDedicatedBefore.Clear();
        }
        /// <summary>
        /// Compares with the previous snapshot, then adopts the new one as the baseline. Each log
        /// therefore covers only the change since the last event.
        /// </summary>
        private static void OnUpgradePlayerInventoryChanged()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_upgradePlayerInventory);
            CompareUpgradeSnapshots("PLAYER", _upgradePlayerBefore, after);
            _upgradePlayerBefore = after;
        }
        private static void OnUpgradeDedicatedInventoryChanged()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_upgradeDedicatedInventory);
            CompareUpgradeSnapshots("DEDICATED", _upgradeDedicatedBefore, after);
            _upgradeDedicatedBefore = after;
        }
        /// <summary>
        /// A null inventory gives an empty list. Each entry keeps the item reference and copies of
        /// its visible state. ReferenceId uses the runtime identity hash, which ignores any
        /// GetHashCode override.
        /// </summary>
        private static List<UpgradeItemSnapshot> CaptureUpgradeSnapshots(Inventory inventory)
        {
            List<UpgradeItemSnapshot> result = new List<UpgradeItemSnapshot>();
            if (inventory == null) return result;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null) continue;
                string hearthkeeperId = string.Empty;
                // TryGetValue sets the out value to null when the key is missing. The ?? below
                // turns that into an empty string.
                if (item.m_customData != null) item.m_customData.TryGetValue(UpgradeIdentityKey, out hearthkeeperId);
                result.Add(new UpgradeItemSnapshot
                {
                    Item = item,
                    ReferenceId = RuntimeHelpers.GetHashCode(item),
                    Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>",
                    SharedName = item.m_shared != null ? item.m_shared.m_name : "<null>",
                    HearthkeeperId = hearthkeeperId ?? string.Empty,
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
        /// Matches snapshots by object reference. A stack split into two objects shows up as SAME
        /// OBJECT CHANGED for the original plus ADDED/NEW OBJECT for the new part.
        /// </summary>
        private static void CompareUpgradeSnapshots(string inventoryName, List<UpgradeItemSnapshot> before, List<UpgradeItemSnapshot> after)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            HearthkeeperPlugin.Log?.LogInfo("[UpgradeDiag] " + inventoryName + " inventory changed.");
            foreach (UpgradeItemSnapshot old in before)
            {
                UpgradeItemSnapshot current = FindSameUpgradeReference(after, old.Item);
                if (current == null)
                {
                    HearthkeeperPlugin.Log?.LogInfo("[UpgradeDiag] REMOVED " + inventoryName + ": " + DescribeUpgradeSnapshot(old));
                    continue;
                }
                if (UpgradeSnapshotChanged(old, current))
                    HearthkeeperPlugin.Log?.LogInfo("[UpgradeDiag] SAME OBJECT CHANGED " + inventoryName + ": BEFORE " + DescribeUpgradeSnapshot(old) + " -> AFTER " + DescribeUpgradeSnapshot(current));
            }
            foreach (UpgradeItemSnapshot current in after)
                if (FindSameUpgradeReference(before, current.Item) == null)
                    HearthkeeperPlugin.Log?.LogInfo("[UpgradeDiag] ADDED/NEW OBJECT " + inventoryName + ": " + DescribeUpgradeSnapshot(current));
        }
        private static UpgradeItemSnapshot FindSameUpgradeReference(List<UpgradeItemSnapshot> items, ItemDrop.ItemData target)
        {
            for (int i = 0; i < items.Count; i++) if (ReferenceEquals(items[i].Item, target)) return items[i];
            return null;
        }
        /// <summary>
        /// Durability is compared with a 0.001 tolerance, so float noise is not reported. The
        /// string fields are compared by value.
        /// </summary>
        private static bool UpgradeSnapshotChanged(UpgradeItemSnapshot before, UpgradeItemSnapshot after)
        {
            return before.Quality != after.Quality ||
                   before.Stack != after.Stack ||
                   Math.Abs(before.Durability - after.Durability) > 0.001f ||
                   before.X != after.X ||
                   before.Y != after.Y ||
                   before.Equipped != after.Equipped ||
                   before.HearthkeeperId != after.HearthkeeperId;
        }
        private static string DescribeUpgradeSnapshot(UpgradeItemSnapshot item)
        {
            return "ref=" + item.ReferenceId + ", prefab=" + item.Prefab + ", name=" + item.SharedName + ", quality=" + item.Quality +
                   ", stack=" + item.Stack + ", durability=" + item.Durability.ToString("0.00") +
                   ", pos=(" + item.X + "," + item.Y + "), equipped=" + item.Equipped + ", hkId=" + (string.IsNullOrEmpty(item.HearthkeeperId) ? "<none>" : item.HearthkeeperId);
        }
        private static void LogUpgradeBaseline(string inventoryName, List<UpgradeItemSnapshot> items)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticUpgradeTracing)) return;
            HearthkeeperPlugin.Log?.LogInfo("[UpgradeDiag] Baseline " + inventoryName + ": " + items.Count + " item(s).");
        }
        internal static void LogServerAuthorityState(string reason)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 SERVER AUTHORITY: reason=" + reason +
                ", serverAuthority=" + WarehouseAuthority.HasServerAuthority +
                ", localPlayer=" + WarehouseAuthority.HasLocalPlayer +
                ", serverWithoutLocalPlayer=" + WarehouseAuthority.IsServerWithoutLocalPlayer);
        }
        internal static void LogWarehouseAnchorEstablished(Piece workbench, long established, string source, int eligibleChests)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            string position = (workbench != null) ? workbench.transform.position.ToString("F1") : "<missing>";
            HearthkeeperPlugin.Log?.LogInfo("🐿 WAREHOUSE ANCHOR: source=" + source +
                ", position=" + position + ", established=" + established + ", eligibleChests=" + eligibleChests);
        }
        internal static void LogWarehouseAnchorAssignment(Container container, Piece workbench)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            string chest = (container != null) ? ContainerRegistry.PrefabName(container) + "@" + container.transform.position.ToString("F1") : "<missing>";
            string anchor = (workbench != null) ? workbench.transform.position.ToString("F1") : "<none>";
            HearthkeeperPlugin.Log?.LogInfo("🐿 WAREHOUSE ASSIGNMENT: chest=" + chest + ", anchor=" + anchor);
        }
        /// <summary>
        /// Writes one line describing how a container looks to Hearthkeeper. The ownership and
        /// network fields print "unknown" when the view is missing or invalid.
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
            bool? locallyOwned = viewValid ? (bool?)view.IsOwner() : null;
            ZDO zdo = viewValid ? view.GetZDO() : null;
            bool? networkInUse = zdo != null ? (bool?)(zdo.GetInt(ZDOVars.s_inUse, 0) == 1) : null;
            bool allowed = HearthkeeperPlugin.IsAllowedPrefab(prefab);
            bool localInUse = false;
            // A throw from IsInUse leaves localInUse false instead of aborting the line.
            try { localInUse = container.IsInUse(); } catch { }

            HearthkeeperPlugin.Log.LogInfo(
                "🐿 CONTAINER COMPATIBILITY: object=" + objectName +
                ", prefab=" + prefab +
                ", allowed=" + allowed +
                ", inventory=" + (inventory != null) +
                ", view=" + (view != null) +
                ", viewValid=" + viewValid +
                ", locallyOwned=" + (locallyOwned.HasValue ? locallyOwned.Value.ToString() : "unknown") +
                ", localInUse=" + localInUse +
                ", networkInUse=" + (networkInUse.HasValue ? networkInUse.Value.ToString() : "unknown") +
                ", usable=" + (string.IsNullOrEmpty(usabilityReason) ? "<not supplied>" : usabilityReason));
        }
        /// <summary>
        /// Returns a fragment that already starts with ", ", so callers append it straight into
        /// their line. Each failure case has its own marker.
        /// </summary>
        private static string DescribeChestNetworkState(Container chest)
        {
            if (chest == null) return ", chestZdo=<none>";
            try
            {
                ZNetView view = ContainerRegistry.GetView(chest);
                if (view == null || !view.IsValid()) return ", chestZdo=<invalid>";
                ZDO zdo = view.GetZDO();
                if (zdo == null) return ", chestZdo=<null>";
                return ", chestZdo=" + zdo.m_uid + ", ownerUid=" + zdo.GetOwner() + ", ownerRevision=" + zdo.OwnerRevision + ", dataRevision=" + zdo.DataRevision;
            }
            catch (Exception ex) { return ", chestNetworkProbeError=" + ex.GetType().Name; }
        }
        /// <summary>
        /// Same windowing as ground residency, but with one-second windows of up to ten lines. For
        /// example 15 events within one second log 10, and the next window opens with
        /// suppressedEvents=5.
        /// </summary>
        internal static void LogChestResidency(Container chest, string action)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
            try
            {
                float realNow = Time.realtimeSinceStartup;
                if (realNow >= _chestResidencyWindowEnd)
                {
                    if (_chestResidencySuppressed > 0)
                        HearthkeeperPlugin.Log?.LogInfo("🐿 CHEST RESIDENCY SUMMARY: suppressedEvents=" + _chestResidencySuppressed);
                    _chestResidencyWindowEnd = realNow + 1f;
                    _chestResidencyLinesInWindow = 0;
                    _chestResidencySuppressed = 0;
                }
                if (_chestResidencyLinesInWindow >= 10)
                {
                    _chestResidencySuppressed++;
                    return;
                }
                _chestResidencyLinesInWindow++;
                ZNetView view = ContainerRegistry.GetView(chest);
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                HearthkeeperPlugin.Log?.LogInfo("🐿 CHEST RESIDENCY: event=" + action +
                    ", chest=" + (chest != null ? ContainerRegistry.PrefabName(chest) : "<none>") + DescribeChestNetworkState(chest) +
                    ", localInUse=" + (chest != null ? chest.IsInUse().ToString() : "unknown") +
                    ", networkInUse=" + (zdo != null ? (zdo.GetInt(ZDOVars.s_inUse, 0) == 1).ToString() : "unknown") +
                    ", isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()) +
                    ", localUid=" + ((ZNet.instance != null) ? ZNet.GetUID().ToString() : "<none>") +
                    ", realSeconds=" + realNow.ToString("F2"));
            }
            catch (Exception ex)
            {
                if (!_chestResidencyErrorLogged)
                {
                    _chestResidencyErrorLogged = true;
                    HearthkeeperPlugin.Log?.LogWarning("🐿 CHEST RESIDENCY PROBE ERROR: " + ex.GetType().Name);
                }
            }
        }
        /// <summary>
        /// Logs a change in the chest panel's state. The chest passed in takes precedence over the
        /// plugin's open container. Only "UpdateContainer" events are deduplicated, so every other
        /// source always writes a line.
        /// </summary>
        internal static void ObserveChestPanel(InventoryGui gui, string source = "UpdateContainer", Container nativeChest = null)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers) || HearthkeeperPlugin.Log == null) return;
            if (gui == null || gui.m_container == null) return;

            Container hearthkeeperChest = HearthkeeperPlugin.OpenContainer;
            Container chest = nativeChest ?? hearthkeeperChest;
            // A Hide with no chest and nothing tracked from before has nothing to report.
            if (source == "Hide" && chest == null && _lastChestPanelContainer == null) return;
            bool active = gui.m_container.gameObject.activeSelf;
            bool? localOwner = null;
            bool? localInUse = null;
            bool? networkInUse = null;

            try
            {
                if (chest != null)
                {
                    localInUse = chest.IsInUse();
                    ZNetView view = ContainerRegistry.GetView(chest);
                    if (view != null && view.IsValid())
                    {
                        localOwner = view.IsOwner();
                        ZDO zdo = view.GetZDO();
                        if (zdo != null) networkInUse = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_chestPanelProbeWarningLogged)
                {
                    _chestPanelProbeWarningLogged = true;
                    HearthkeeperPlugin.Log.LogWarning("🐿 CHEST PANEL PROBE ERROR: " + ex.GetType().Name);
                }
                // A failed probe returns before updating the remembered state. The next
                // UpdateContainer is therefore compared with the last successful snapshot.
                return;
            }

            // Nullable comparisons treat null as equal to null, so a chest whose view stays
            // invalid still counts as repeated.
            bool repeatedUpdate = source == "UpdateContainer" &&
                                  _chestPanelSnapshotSeen &&
                                  object.ReferenceEquals(chest, _lastChestPanelContainer) &&
                                  active == _lastChestPanelActive &&
                                  localOwner == _lastChestPanelOwner &&
                                  localInUse == _lastChestPanelLocalInUse &&
                                  networkInUse == _lastChestPanelNetworkInUse;
            if (repeatedUpdate) return;

            // From here on, any later UpdateContainer with identical state is suppressed until
            // something differs.
            _chestPanelSnapshotSeen = true;
            _lastChestPanelContainer = chest;
            _lastChestPanelActive = active;
            _lastChestPanelOwner = localOwner;
            _lastChestPanelLocalInUse = localInUse;
            _lastChestPanelNetworkInUse = networkInUse;
            HearthkeeperPlugin.Log.LogInfo("🐿 CHEST PANEL STATE: event=" + source +
                ", panelActive=" + active +
                ", chest=" + (chest != null ? ContainerRegistry.PrefabName(chest) : "<none>") +
                ", localOwner=" + (localOwner.HasValue ? localOwner.Value.ToString() : "unknown") +
                ", localInUse=" + (localInUse.HasValue ? localInUse.Value.ToString() : "unknown") +
                ", networkInUse=" + (networkInUse.HasValue ? networkInUse.Value.ToString() : "unknown") +
                DescribeChestNetworkState(chest) +
                ", localUid=" + ((ZNet.instance != null) ? ZNet.GetUID().ToString() : "<none>") +
                ", realSeconds=" + Time.realtimeSinceStartup.ToString("F2"));
        }
        private static bool _chestPanelSnapshotSeen;
        private static Container _lastChestPanelContainer;
        private static bool _lastChestPanelActive;
        private static bool? _lastChestPanelOwner;
        private static bool? _lastChestPanelLocalInUse;
        private static bool? _lastChestPanelNetworkInUse;
        private static bool _chestPanelProbeWarningLogged;


/// <summary>
/// Item keeps the live reference for identity matching. Every other field is a copy taken at
/// capture time, so later mutations of the same object show as changes.
/// </summary>
private sealed class UpgradeItemSnapshot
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
/// The custom-data key whose value is printed as hkId. HasHearthkeeperItemId also checks this key.
/// </summary>
private const string UpgradeIdentityKey = "ZallaTra.Hearthkeeper.item-id";
private static Inventory _upgradePlayerInventory;
private static Inventory _upgradeDedicatedInventory;
private static List<UpgradeItemSnapshot> _upgradePlayerBefore = new List<UpgradeItemSnapshot>();
private static List<UpgradeItemSnapshot> _upgradeDedicatedBefore = new List<UpgradeItemSnapshot>();
/// <summary>
/// Before-snapshot of the crafting player's inventory. LogCraftPlacement diffs against it to find
/// the craft output.
/// </summary>
private static List<UpgradeItemSnapshot> _craftBefore = new List<UpgradeItemSnapshot>();
        private static string ActivePaymentActionId { get { return _craftActionId ?? _activeBuildPaymentActionId ?? "<none>"; } }

        /// <summary>
        /// The one-time snapshot needs any of three categories. The coordinate watch needs the
        /// dedicated-slots category and runs at most every half second of game time.
        /// </summary>
        internal static void UpdateCompatibilityDiagnostics(Player player)
        {
            if (player == null) return;
            if (!(DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers) || DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots) || DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers))) return;
            if (!_compatibilitySnapshotLogged)
            {
                LogCompatibilitySnapshot(player);
                _compatibilitySnapshotLogged = true;
            }
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots)) return;
            // A new Player object resets the watch so its first scan is logged, even if the
            // previous player's signature happens to match.
            if (!ReferenceEquals(_inventoryProbePlayer, player))
            {
                _inventoryProbePlayer = player;
                _lastHiddenInventorySignature = null;
                _hiddenInventoryWasPresent = false;
                _nextInventoryProbeTime = 0f;
            }
            if (Time.time < _nextInventoryProbeTime) return;
            _nextInventoryProbeTime = Time.time + 0.5f;
            ScanPlayerInventoryCoordinates(player);
        }
        /// <summary>
        /// Writes the platform version, the load state of a fixed list of plugin GUIDs, inventory
        /// sizes, and the Harmony patch owners of several inventory, crafting and death methods.
        /// </summary>
        private static void LogCompatibilitySnapshot(Player player)
        {
            Inventory vanilla = player.GetInventory();
            Inventory dedicated = DedicatedSlots.Inventory;
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: MULTIPLAYER COMPATIBILITY SNAPSHOT");
            HearthkeeperPlugin.Log?.LogInfo("🐿 Valheim: " + Version.GetVersionString(false));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Path of Valheiman: " + DescribeLoadedPlugin("treextr.pathofvalheiman"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Adventure Backpacks: " + DescribeLoadedPlugin("vapok.mods.adventurebackpacks"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Keep Inventory On Death: " + DescribeLoadedPlugin("toxo.keepinventoryondeath"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Equipment and Quick Slots: " + DescribeLoadedPlugin("randyknapp.mods.equipmentandquickslots"));
            if (vanilla != null) HearthkeeperPlugin.Log?.LogInfo("🐿 Player inventory: "
                + vanilla.GetWidth() + "x" + vanilla.GetHeight() + ", stacks=" + vanilla.NrOfItems()
                + ", vanilla-visible-row baseline=" + VanillaVisiblePlayerRows);
            if (dedicated != null) HearthkeeperPlugin.Log?.LogInfo("🐿 Hearthkeeper dedicated inventory: " + dedicated.GetWidth() + "x" + dedicated.GetHeight() +
                ", stacks=" + dedicated.NrOfItems());
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.FindEmptySlot: " + DescribeHarmonyOwners(typeof(Inventory), "FindEmptySlot"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.AddItem: " + DescribeHarmonyOwners(typeof(Inventory), "AddItem"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Inventory.Changed: " + DescribeHarmonyOwners(typeof(Inventory), "Changed"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners InventoryGui.DoCrafting: " + DescribeHarmonyOwners(typeof(InventoryGui), "DoCrafting"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 Harmony owners Player.CreateTombStone: " + DescribeHarmonyOwners(typeof(Player), "CreateTombStone"));
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
        }
        /// <summary>
        /// Looks the GUID up in the BepInEx chain loader. A null version leaves a trailing space
        /// after the name, and any exception reports the plugin as not loaded.
        /// </summary>
        private static string DescribeLoadedPlugin(string guid)
        {
            try
            {
                BepInEx.PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Metadata != null)
                    return info.Metadata.Name + " " + (info.Metadata.Version != null ? info.Metadata.Version.ToString() : null);
            }
            catch { }
            return "<not loaded>";
        }
        private static string DescribeHarmonyOwners(Type targetType, string methodName)
        {
            try
            {
                HashSet<string> owners = new HashSet<string>(StringComparer.Ordinal);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = targetType.GetMethods(flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || !string.Equals(method.Name, methodName, StringComparison.Ordinal)) continue;
                    object patchInfo = HarmonyLib.Harmony.GetPatchInfo(method);
                    if (patchInfo == null) continue;
                    IEnumerable enumerable = ReadMember(patchInfo, "Owners") as IEnumerable;
                    if (enumerable == null) continue;
                    foreach (object owner in enumerable)
                    {
                        string value = owner != null ? owner.ToString() : string.Empty;
                        if (!string.IsNullOrEmpty(value)) owners.Add(value);
                    }
                }
                if (owners.Count == 0) return "<none>";
                List<string> sorted = new List<string>(owners);
                sorted.Sort(StringComparer.Ordinal);
                return string.Join(", ", sorted.ToArray());
            }
            catch (Exception ex) { return "<unavailable: " + ex.GetBaseException().Message + ">"; }
        }
        /// <summary>
        /// Describes items at or past the visible-row limit by identity hash, name, stack and cell.
        /// The entries are sorted so GetAllItems order has no effect. A line is logged only when
        /// the signature changes.
        /// </summary>
        private static void ScanPlayerInventoryCoordinates(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;
            List<string> hidden = new List<string>();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_gridPos.y < VanillaVisiblePlayerRows) continue;
                string name = item.m_shared != null ? item.m_shared.m_name : "<unknown>";
                hidden.Add(RuntimeHelpers.GetHashCode(item) + ":" + name + ":" + item.m_stack + "@" + item.m_gridPos.x + "," + item.m_gridPos.y);
            }
            hidden.Sort(StringComparer.Ordinal);
            // The signature includes the inventory size. With no hidden items it is just "WxH|",
            // so the empty-case messages repeat only when the size changes.
            string signature = inventory.GetWidth() + "x" + inventory.GetHeight() + "|" + string.Join("|", hidden.ToArray());
            if (string.Equals(signature, _lastHiddenInventorySignature, StringComparison.Ordinal)) return;
            _lastHiddenInventorySignature = signature;
            // On clearing, one message reports that earlier hidden items are gone. If none were
            // ever seen but the grid has extra rows, it says they are empty.
            if (hidden.Count == 0)
            {
                if (_hiddenInventoryWasPresent) HearthkeeperPlugin.Log?.LogInfo("🐿 PLAYER INVENTORY COORDINATE WATCH: previously observed y>=" +
                    VanillaVisiblePlayerRows + " item coordinates are now clear; inventory=" + inventory.GetWidth() + "x" + inventory.GetHeight() + ".");
                else if (inventory.GetHeight() > VanillaVisiblePlayerRows) HearthkeeperPlugin.Log?.LogInfo("🐿 PLAYER INVENTORY COORDINATE WATCH: inventory has " +
                    inventory.GetHeight() + " rows but no item currently occupies y>=" + VanillaVisiblePlayerRows + ".");
                _hiddenInventoryWasPresent = false;
                return;
            }
            _hiddenInventoryWasPresent = true;
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log?.LogInfo("🐿 SQUIRREL: PLAYER INVENTORY COORDINATE WATCH");
            HearthkeeperPlugin.Log?.LogInfo("🐿 Inventory: " + inventory.GetWidth() + "x" + inventory.GetHeight() + " | vanilla-visible-row baseline=" + VanillaVisiblePlayerRows);
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_gridPos.y >= VanillaVisiblePlayerRows) HearthkeeperPlugin.Log?.LogInfo("🐿 y>=" + VanillaVisiblePlayerRows + " item: " + DescribeItemForPlacement(item));
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 ==================================================");
        }
        /// <summary>
        /// Starts a craft trace. The payment counters are reset before anything else, so an earlier
        /// craft cannot leak into this summary. The pending button intent is adopted only for the
        /// same Recipe object within 0 to 30 seconds, and is consumed either way.
        /// </summary>
        internal static void CaptureCraftPlacement(Player player, Recipe recipe)
        {
            _craftPaymentLineCount = 0;
            _craftPaymentHadShortfall = false;
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) || player == null)
            {
                _pendingCraftIntentId = null; _pendingCraftIntentRecipe = null; _pendingCraftIntentAt = 0f;
                _craftInventory = null; _craftBefore.Clear(); _craftLabel = null; _craftActionId = null; return;
            }
            float age = Time.realtimeSinceStartup - _pendingCraftIntentAt;
            bool adopted = !string.IsNullOrEmpty(_pendingCraftIntentId) &&
                ReferenceEquals(_pendingCraftIntentRecipe, recipe) && age >= 0f && age <= 30f;
            // Example: a button press 2 seconds ago on this recipe reuses that intent's ID. A
            // press 40 seconds ago, or on another recipe, gets a fresh GUID.
            _craftActionId = adopted ? _pendingCraftIntentId : Guid.NewGuid().ToString("N");
            _pendingCraftIntentId = null; _pendingCraftIntentRecipe = null; _pendingCraftIntentAt = 0f;
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT TRACE BEGIN: actionId=" + _craftActionId + ", linkedButtonIntent=" + adopted);
            _craftInventory = player.GetInventory();
            _craftBefore = CaptureUpgradeSnapshots(_craftInventory);
            _craftLabel = DescribeSelectedCraft(recipe);
        }

        /// <summary>
        /// Logs the recipe, upgrade level and multiplier, then the nominal material cost. Example:
        /// a requirement of 5 at this level with multiCraftAmount 3 lists "x15". The product is
        /// computed as long so it cannot overflow.
        /// </summary>
        internal static void LogCraftExecutionContext(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem, int variant, bool multiCrafting, int multiCraftAmount)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) || player == null) return;
            try
            {
                CraftingStation station = player.GetCurrentCraftingStation();
                // An upgrade crafts the next quality, so quality 2 gives level 3. A new item uses
                // level 1.
                int level = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
                int effectiveMultiplier = multiCrafting ? multiCraftAmount : 1;
                string upgradeName = upgradeItem != null && upgradeItem.m_shared != null ? upgradeItem.m_shared.m_name : "<none>";
                HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT EXECUTION CONTEXT: actionId=" + (_craftActionId ?? "<none>") +
                    ", recipe=" + DescribeSelectedCraft(recipe) +
                    ", baseOutput=" + (recipe != null ? recipe.m_amount.ToString() : "<unknown>") +
                    ", isUpgrade=" + (upgradeItem != null) +
                    ", upgradeItem=" + upgradeName +
                    ", quality=" + level +
                    ", variant=" + variant +
                    ", multiCrafting=" + multiCrafting +
                    ", multiCraftAmount=" + multiCraftAmount +
                    ", effectiveMultiplier=" + effectiveMultiplier +
                    ", oneIngredient=" + (recipe != null && recipe.m_requireOnlyOneIngredient) +
                    ", station=" + (station != null ? station.m_name : "<none>"));

                if (recipe != null && recipe.m_resources != null)
                {
                    System.Text.StringBuilder cost = new System.Text.StringBuilder();
                    int listed = 0;
                    const int maximumLines = 16;
                    // At most 16 resource entries are examined. capped reports whether the recipe
                    // had more than that.
                    for (int i = 0; i < recipe.m_resources.Length && i < maximumLines; i++)
                    {
                        Piece.Requirement requirement = recipe.m_resources[i];
                        if (requirement == null || requirement.m_resItem == null || requirement.m_resItem.m_itemData == null ||
                            requirement.m_resItem.m_itemData.m_shared == null) continue;
                        // A requirement is listed only when its upgrader flag matches the
                        // station's. With no station, upgrader-only resources are left out.
                        if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
                        if (station == null && requirement.m_upgraderResource) continue;
                        int amount = requirement.GetAmount(level);
                        if (amount <= 0) continue;
                        if (listed > 0) cost.Append("; ");
                        cost.Append(requirement.m_resItem.m_itemData.m_shared.m_name).Append(" x").Append((long)amount * effectiveMultiplier);
                        listed++;
                    }
                    HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT NOMINAL COST: actionId=" + (_craftActionId ?? "<none>") +
                        ", mode=" + (recipe.m_requireOnlyOneIngredient ? "candidate-alternatives" : "all-requirements") +
                        ", materials=" + (cost.Length > 0 ? cost.ToString() : "<none>") +
                        ", observed=" + listed + ", capped=" + (recipe.m_resources.Length > maximumLines));
                }
            }
            catch (Exception ex) { HearthkeeperPlugin.Log?.LogWarning("🐿 CRAFT CONTEXT SNAPSHOT FAILED: " + ex.GetType().Name); }
        }
        /// <summary>
        /// Each press creates a new intent ID. Any earlier pending intent is ended as expired
        /// (older than 30 s) or superseded. The new intent is stored only when a recipe exists and
        /// the craft timer is not negative, but the line is written either way.
        /// </summary>
        internal static void ObserveCraftButtonResult(Recipe activeRecipe, float craftTimer)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string intentId = Guid.NewGuid().ToString("N");
            string previousIntent = _pendingCraftIntentId;
            if (!string.IsNullOrEmpty(previousIntent))
            {
                float previousAge = Time.realtimeSinceStartup - _pendingCraftIntentAt;
                EndPendingCraftIntent(previousAge < 0f || previousAge > 30f ? "ExpiredBeforeNextButton" : "SupersededByNextButton");
            }
            bool timerActive = activeRecipe != null && craftTimer >= 0f;
            _pendingCraftIntentId = null; _pendingCraftIntentRecipe = null; _pendingCraftIntentAt = 0f;
            if (timerActive)
            {
                _pendingCraftIntentId = intentId; _pendingCraftIntentRecipe = activeRecipe;
                _pendingCraftIntentAt = Time.realtimeSinceStartup;
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT BUTTON RESULT: intentId=" + intentId +
                ", recipe=" + DescribeSelectedCraft(activeRecipe) + ", timerActive=" + timerActive +
                ", craftTimer=" + craftTimer.ToString("F2") + ", previousIntent=" + (previousIntent ?? "<none>"));
        }
        /// <summary>
        /// The pending state is cleared before any check, so an intent is dropped even when
        /// diagnostics are off or the reason is never logged.
        /// </summary>
        internal static void EndPendingCraftIntent(string reason)
        {
            string intentId = _pendingCraftIntentId; Recipe intentRecipe = _pendingCraftIntentRecipe;
            float age = Time.realtimeSinceStartup - _pendingCraftIntentAt;
            _pendingCraftIntentId = null; _pendingCraftIntentRecipe = null; _pendingCraftIntentAt = 0f;
            if (string.IsNullOrEmpty(intentId)) return;
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT INTENT END: intentId=" + intentId +
                ", reason=" + (string.IsNullOrEmpty(reason) ? "Unknown" : reason) +
                ", recipe=" + DescribeSelectedCraft(intentRecipe) + ", ageSeconds=" + age.ToString("F2"));
        }
        /// <summary>
        /// Diffs the crafting inventory against _craftBefore by reference. Only positive stack
        /// deltas count: an existing stack going 3 to 5 counts +2, a new object counts its full
        /// stack, and consumed materials are ignored. All craft state is cleared on every path.
        /// </summary>
        internal static void LogCraftPlacement(Player player, Exception craftingException)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) ||
                player == null || _craftInventory == null || !ReferenceEquals(_craftInventory, player.GetInventory()))
            {
                _craftInventory = null;
                _craftActionId = null;
                _craftBefore.Clear();
                _craftLabel = null;
                _craftPaymentLineCount = 0;
                _craftPaymentHadShortfall = false;
                return;
            }
            List<UpgradeItemSnapshot> after = CaptureUpgradeSnapshots(_craftInventory);
            List<string> created = new List<string>();
            for (int i = 0; i < after.Count; i++)
            {
                UpgradeItemSnapshot current = after[i];
                UpgradeItemSnapshot old = FindSameUpgradeReference(_craftBefore, current.Item);
                int delta = old != null ? current.Stack - old.Stack : current.Stack;
                if (delta > 0) created.Add("+" + delta + " " + current.SharedName + " pos=(" + current.X + "," + current.Y + ") visibleVanilla=" + (current.Y < VanillaVisiblePlayerRows));
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT RESULT PLACEMENT: actionId=" + (_craftActionId ?? "<none>") + ", craft=" + (_craftLabel ?? "<unknown>") + ", inventory=" + _craftInventory.GetWidth() + "x" + _craftInventory.GetHeight() + ", positivePlayerDeltas=" + created.Count + (craftingException == null ? string.Empty : ", exception=" + craftingException.GetBaseException().Message));
            for (int i = 0; i < created.Count; i++) HearthkeeperPlugin.Log?.LogInfo("🐿   " + created[i]);
            // shortfallWithPositiveDelta is true when output appeared even though some payment
            // line was short.
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT PAYMENT OUTCOME SUMMARY: actionId=" + (_craftActionId ?? "<none>") +
                ", paymentLinesObserved=" + _craftPaymentLineCount +
                ", shortfallObserved=" + _craftPaymentHadShortfall +
                ", positivePlayerDeltas=" + created.Count +
                ", executionException=" + (craftingException != null) +
                ", shortfallWithPositiveDelta=" + (_craftPaymentHadShortfall && created.Count > 0));
            _craftInventory = null;
            _craftActionId = null;
            _craftBefore.Clear();
            _craftLabel = null;
            _craftPaymentLineCount = 0;
            _craftPaymentHadShortfall = false;
        }
        /// <summary>
        /// Only the local player's placements are traced. The pending build state is cleared on
        /// every call, even with diagnostics off. A new pending ID is stored only when the native
        /// placement succeeded with a piece.
        /// </summary>
        internal static void ObserveBuildTryPlaceResult(Player player, Piece piece, bool nativeResult)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer)) return;
            _pendingBuildActionId = null; _pendingBuildRequirements = null; _pendingBuildAt = 0f;
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            string actionId = Guid.NewGuid().ToString("N");
            if (nativeResult && piece != null)
            {
                _pendingBuildActionId = actionId;
                // The requirements array is kept by reference. Later payment calls must pass the
                // same array object to be linked to this placement.
                _pendingBuildRequirements = piece.m_resources;
                _pendingBuildAt = Time.realtimeSinceStartup;
            }
            HearthkeeperPlugin.Log?.LogInfo("🐿 BUILD TRYPLACE RESULT: actionId=" + actionId +
                ", piece=" + (piece != null ? piece.m_name ?? "<unnamed>" : "<none>") +
                ", nativeResult=" + nativeResult + ", stage=before-caller-payment");
        }
        /// <summary>
        /// Logs a build payment only within 2 real seconds of the linked placement and for the same
        /// requirements array. A negative removed count is treated as 0 before the shortfall is
        /// computed.
        /// </summary>
        internal static void ObserveBuildMaterialPayment(Player player, Piece.Requirement[] requirements,
            string itemName, int requested, int removed, int itemQuality)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) ||
                !ReferenceEquals(player, Player.m_localPlayer) || string.IsNullOrEmpty(_pendingBuildActionId))
                return;
            float age = Time.realtimeSinceStartup - _pendingBuildAt;
            if (age < 0f || age > 2f || !ReferenceEquals(requirements, _pendingBuildRequirements)) return;
            removed = Math.Max(0, removed);
            int shortfall = Math.Max(0, requested - removed);
            HearthkeeperPlugin.Log?.LogInfo("🐿 BUILD MATERIAL PAYMENT: actionId=" + _pendingBuildActionId +
                ", item=" + (itemName ?? "<unknown>") + ", quality=" + itemQuality +
                ", requested=" + requested + ", removed=" + removed +
                ", shortfall=" + shortfall + ", elapsed=" + age.ToString("F3"));
        }
        internal static void BeginBuildPaymentSourceTrace(Piece.Requirement[] requirements)
        {
            _activeBuildPaymentActionId = null;
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) ||
                string.IsNullOrEmpty(_pendingBuildActionId) || !ReferenceEquals(requirements, _pendingBuildRequirements))
                return;
            float age = Time.realtimeSinceStartup - _pendingBuildAt;
            if (age >= 0f && age <= 2f) _activeBuildPaymentActionId = _pendingBuildActionId;
        }
        /// <summary>
        /// The pending placement is consumed only if a source trace actually began for it.
        /// Otherwise it stays until the 2-second age check rejects it.
        /// </summary>
        internal static void EndBuildPaymentSourceTrace()
        {
            if (!string.IsNullOrEmpty(_activeBuildPaymentActionId))
            {
                _pendingBuildActionId = null; _pendingBuildRequirements = null; _pendingBuildAt = 0f;
            }
            _activeBuildPaymentActionId = null;
        }
        /// <summary>
        /// Two independent parts. Under the payment category, a line counter capped at 64 and a
        /// shortfall flag are fed while a craft is traced. Under the transfer category, a per-line
        /// payment record is written. Either part can run without the other.
        /// </summary>
        internal static void LogCraftMaterialPayment(Player player, string itemName, int requested, int removed, int quality, string route = "Unknown")
        {
            if (player != null && requested > 0 && !string.IsNullOrEmpty(_craftActionId) &&
                DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments))
            {
                if (_craftPaymentLineCount < 64) { _craftPaymentLineCount++; }
                // The shortfall is judged before removed is clamped, so a negative removed count
                // also counts as short.
                if (removed < requested) _craftPaymentHadShortfall = true;
            }
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) ||
                player == null || requested <= 0) return;
            removed = Math.Max(0, removed);
            int unpaid = Math.Max(0, requested - removed);
            HearthkeeperPlugin.Log?.LogInfo("🐿 CRAFT PAYMENT: actionId=" + ActivePaymentActionId +
                ", route=" + route + ", actorIsLocal=" + ReferenceEquals(player, Player.m_localPlayer) +
                ", item=" + (itemName ?? "<unknown>") +
                ", quality=" + quality + ", requested=" + requested +
                ", removed=" + removed + ", unpaid=" + unpaid +
                ", status=" + (unpaid == 0 ? "COMPLETE" : "SHORTFALL"));
        }
        internal static void LogCraftPaymentSource(Container chest, string itemName, int requested, int removed, int quality, bool matchWorldLevel)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) || requested <= 0) return;
            try
            {
                string sourceKind = chest == null ? "Player" : "Chest";
                string chestName = chest == null ? "<none>" : ContainerRegistry.PrefabName(chest);
                string zdo = chest == null ? "<none>" : DescribeZdoId(ContainerRegistry.GetView(chest));
                HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT SOURCE: actionId=" + ActivePaymentActionId +
                    ", source=" + sourceKind + ", chest=" + chestName + ", chestZdo=" + zdo +
                    ", item=" + (itemName ?? "<unknown>") + ", quality=" + quality +
                    ", matchWorldLevel=" + matchWorldLevel + ", requested=" + requested +
                    ", removed=" + Math.Max(0, removed) +
                    ", sourceUnfulfilled=" + Math.Max(0, requested - removed));
            }
            catch (Exception ex) { HearthkeeperPlugin.Log?.LogWarning("🐿 PAYMENT SOURCE TRACE FAILED: " + ex.GetType().Name); }
        }
        /// <summary>
        /// Values are stored as strings, with placeholders for an unavailable ZDO, so before/after
        /// pairs can be compared with ordinal string equality.
        /// </summary>
        internal sealed class ChestPaymentSnapshot
        {
            internal string ActionId;
            internal string ChestPrefab;
            internal string ChestZdo;
            internal string OwnerUid;
            internal string OwnerRevision;
            internal string DataRevision;
            internal bool ViewValid;
            internal bool LocalOwner;
            internal bool LocalInUse;
            internal string NetworkInUse;
            internal int EligibleCount;
            internal int TotalCount;
        }
        /// <summary>
        /// EligibleCount uses the quality and world-level match the payment uses. TotalCount counts
        /// the item by name alone. Returns null when diagnostics are off, an input is missing, or
        /// the probe throws.
        /// </summary>
        internal static ChestPaymentSnapshot CaptureChestPaymentSnapshot(Container chest, Inventory inventory,
            string itemName, int quality, bool matchWorldLevel)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) ||
                chest == null || inventory == null || string.IsNullOrEmpty(itemName)) return null;
            try
            {
                ZNetView view = ContainerRegistry.GetView(chest);
                bool viewValid = view != null && view.IsValid();
                ZDO zdo = viewValid ? view.GetZDO() : null;
                return new ChestPaymentSnapshot
                {
                    ActionId = ActivePaymentActionId,
                    ChestPrefab = ContainerRegistry.PrefabName(chest),
                    ChestZdo = zdo != null ? zdo.m_uid.ToString() : "<none>",
                    OwnerUid = zdo != null ? zdo.GetOwner().ToString() : "<unknown>",
                    OwnerRevision = zdo != null ? zdo.OwnerRevision.ToString() : "<unknown>",
                    DataRevision = zdo != null ? zdo.DataRevision.ToString() : "<unknown>",
                    ViewValid = viewValid,
                    LocalOwner = viewValid && view.IsOwner(),
                    LocalInUse = chest.IsInUse(),
                    NetworkInUse = zdo != null ? (zdo.GetInt(ZDOVars.s_inUse, 0) == 1).ToString() : "unknown",
                    EligibleCount = InventoryTransfers.CountType(inventory, itemName, quality, matchWorldLevel),
                    TotalCount = InventoryTransfers.CountType(inventory, itemName)
                };
            }
            catch (Exception ex)
            {
                HearthkeeperPlugin.Log?.LogWarning("🐿 CHEST PAYMENT SNAPSHOT FAILED: " + ex.GetType().Name);
                return null;
            }
        }
        /// <summary>
        /// measuredRemoved is the drop in eligible count. Example: 10 to 6 with reported 4 matches,
        /// while reported 5 flags debitMismatch. Any change in owner, chest, in-use state or view
        /// health also raises the anomaly warning.
        /// </summary>
        internal static void LogChestPaymentSnapshotResult(ChestPaymentSnapshot before, ChestPaymentSnapshot after,
            string itemName, int requested, int removed)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            // If either side is missing, only an incomplete-snapshot warning is written, since no
            // delta can be computed.
            if (before == null || after == null)
            {
                HearthkeeperPlugin.Log?.LogWarning("🐿 PAYMENT CHEST SNAPSHOT INCOMPLETE: actionId=" + ActivePaymentActionId +
                    ", item=" + (itemName ?? "<unknown>") + ", beforePresent=" + (before != null) +
                    ", afterPresent=" + (after != null));
                return;
            }
            int measuredRemoved = before.EligibleCount - after.EligibleCount;
            bool debitMismatch = measuredRemoved != removed;
            bool ownerChanged = !string.Equals(before.OwnerUid, after.OwnerUid, StringComparison.Ordinal) || before.LocalOwner != after.LocalOwner;
            bool chestChanged = !string.Equals(before.ChestZdo, after.ChestZdo, StringComparison.Ordinal);
            bool inUseChanged = before.LocalInUse != after.LocalInUse ||
                !string.Equals(before.NetworkInUse, after.NetworkInUse, StringComparison.Ordinal);
            bool unhealthyView = !before.ViewValid || !after.ViewValid;
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT CHEST DELTA: actionId=" + before.ActionId +
                ", chest=" + before.ChestPrefab + ", chestZdo=" + before.ChestZdo +
                ", item=" + (itemName ?? "<unknown>") + ", requested=" + requested +
                ", reportedRemoved=" + removed + ", measuredRemoved=" + measuredRemoved +
                ", eligibleBefore=" + before.EligibleCount + ", eligibleAfter=" + after.EligibleCount +
                ", totalBefore=" + before.TotalCount + ", totalAfter=" + after.TotalCount +
                ", ownerBefore=" + before.OwnerUid + ", ownerAfter=" + after.OwnerUid +
                ", ownerRevisionBefore=" + before.OwnerRevision + ", ownerRevisionAfter=" + after.OwnerRevision +
                ", dataRevisionBefore=" + before.DataRevision + ", dataRevisionAfter=" + after.DataRevision +
                ", localInUseBefore=" + before.LocalInUse + ", localInUseAfter=" + after.LocalInUse +
                ", networkInUseBefore=" + before.NetworkInUse + ", networkInUseAfter=" + after.NetworkInUse);
            if (debitMismatch || ownerChanged || chestChanged || inUseChanged || unhealthyView)
                HearthkeeperPlugin.Log?.LogWarning("🐿 PAYMENT CHEST ANOMALY: actionId=" + before.ActionId +
                    ", chestZdo=" + before.ChestZdo + ", debitMismatch=" + debitMismatch +
                    ", ownerChanged=" + ownerChanged + ", chestChanged=" + chestChanged +
                    ", inUseChanged=" + inUseChanged + ", invalidView=" + unhealthyView);
        }
        /// <summary>
        /// Shows what reserves held back. Example: 20 eligible in the chest with 15 available gives
        /// withheldEligible=5. The value is clamped so it cannot go negative.
        /// </summary>
        internal static void LogCraftChestSupplyDecision(ChestPaymentSnapshot before, ContainerSettings settings,
            string itemName, int available, int requested)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) || before == null || settings == null) return;
            int notAvailable = Math.Max(0, before.EligibleCount - available);
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT CHEST SUPPLY: actionId=" + before.ActionId +
                ", chestZdo=" + before.ChestZdo + ", item=" + (itemName ?? "<unknown>") +
                ", craftingSupply=" + settings.CraftingSupply + ", livestockFeed=" + settings.LivestockFeed +
                ", fuelChest=" + settings.FuelChest + ", reserveMode=" + settings.Reserve +
                ", customReserve=" + settings.CustomReserve + ", totalStored=" + before.TotalCount +
                ", eligibleStored=" + before.EligibleCount + ", availableAfterReserve=" + available +
                ", withheldEligible=" + notAvailable + ", requestedFromChest=" + requested);
        }
        /// <summary>
        /// notExamined is candidates found minus candidates examined, clamped at zero. status is
        /// COMPLETE once the removed count reaches the requested count.
        /// </summary>
        internal static void LogCraftChestSelectionSummary(string itemName, int requested, int removed,
            int candidatesFound, int candidatesExamined, int craftingSupplyOff,
            int noAvailableMaterials, int sourcesAttempted, Squirrel.ConsolidationDiagnostics registryDiagnostics = null)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)) return;
            int notExamined = Math.Max(0, candidatesFound - candidatesExamined);
            HearthkeeperPlugin.Log?.LogInfo("🐿 PAYMENT CHEST SELECTION: actionId=" + ActivePaymentActionId +
                ", item=" + (itemName ?? "<unknown>") + ", requestedFromChests=" + requested +
                ", removedFromChests=" + removed + ", nearbyCandidates=" + candidatesFound +
                ", registryFound=" + (registryDiagnostics != null ? registryDiagnostics.Found.ToString() : "<unknown>") +
                ", registryExcluded=" + (registryDiagnostics != null ? registryDiagnostics.DescribeSkipped() : "<not-captured>") +
                ", examined=" + candidatesExamined + ", craftingSupplyOff=" + craftingSupplyOff +
                ", noEligibleUnreservedStock=" + noAvailableMaterials + ", sourcesAttempted=" + sourcesAttempted +
                ", notExamined=" + notExamined + ", status=" + (removed >= requested ? "COMPLETE" : "SHORTFALL"));
        }

        private static string DescribeSelectedCraft(Recipe recipe)
        {
            return recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null ? recipe.m_item.m_itemData.m_shared.m_name : "<unknown>";
        }
        private static int _craftPaymentLineCount;
        private static bool _craftPaymentHadShortfall;
        private static string _pendingCraftIntentId;
        private static Recipe _pendingCraftIntentRecipe;
        private static float _pendingCraftIntentAt;
        private static string _pendingBuildActionId;
        private static Piece.Requirement[] _pendingBuildRequirements;
        private static float _pendingBuildAt;
        private static string _activeBuildPaymentActionId;
        private static string _craftActionId;
        /// <summary>
        /// Before-state of a container ownership request. EndContainerOwnershipProbe compares it
        /// with the state after the request.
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
            internal bool? NetworkInUseBefore;
            internal bool InventoryVisible;
            internal bool LocallyOpen;
        }
        /// <summary>
        /// When diagnostics are on it always returns a probe, even for a null container, whose
        /// prefab is "&lt;null&gt;". Network in-use failures leave the field null.
        /// </summary>
        internal static ContainerOwnershipProbe BeginContainerOwnershipProbe(Container container)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticContainers)) return null;
            ZNetView view = ContainerRegistry.GetView(container);
            bool viewValid = view != null && view.IsValid();
            bool localInUse = SafeContainerInUse(container);
            bool? networkInUse = null;
            try
            {
                ZDO zdo = viewValid ? view.GetZDO() : null;
                if (zdo != null) networkInUse = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            }
            catch (Exception) { }
            bool inventoryVisible = InventoryGui.IsVisible();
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
                InUseBefore = localInUse,
                NetworkInUseBefore = networkInUse,
                InventoryVisible = inventoryVisible,
                LocallyOpen = container != null && container == HearthkeeperPlugin.OpenContainer && inventoryVisible
            };
        }
        /// <summary>
        /// The routine case is suppressed: already owner before and after, a true result, decision
        /// "already-owner", and an unchanged owner. Any other combination is logged.
        /// </summary>
        internal static void EndContainerOwnershipProbe(ContainerOwnershipProbe probe, bool result, string decision)
        {
            if (probe == null) return;
            ZNetView view = ContainerRegistry.GetView(probe.Container);
            bool viewValid = view != null && view.IsValid();
            bool ownerAfter = viewValid && view.IsOwner();
            bool? networkInUseAfter = null;
            try
            {
                ZDO zdo = viewValid ? view.GetZDO() : null;
                if (zdo != null) networkInUseAfter = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            }
            catch (Exception) { }
            string ownerAfterText = DescribeZdoOwner(view);
            bool ownerChanged = !string.Equals(probe.OwnerBefore, ownerAfterText, StringComparison.Ordinal);
            if (probe.IsOwnerBefore && ownerAfter && result &&
                string.Equals(decision, "already-owner", StringComparison.Ordinal) && !ownerChanged) return;
            HearthkeeperPlugin.Log?.LogInfo("🐿 CONTAINER OWNERSHIP: op=" + probe.Operation +
                ", chest=" + probe.Prefab + ", zdo=" + probe.ZdoId + ", localPeer=" + probe.LocalPeer +
                ", ownerBefore=" + probe.OwnerBefore + ", isOwnerBefore=" + probe.IsOwnerBefore +
                ", inUse=" + probe.InUseBefore + ", networkInUseBefore=" + (probe.NetworkInUseBefore.HasValue ? probe.NetworkInUseBefore.Value.ToString() : "unknown") +
                ", guiVisible=" + probe.InventoryVisible + ", locallyOpen=" + probe.LocallyOpen +
                ", decision=" + decision + ", result=" + result +
                ", ownerAfter=" + ownerAfterText + ", isOwnerAfter=" + ownerAfter +
                ", networkInUseAfter=" + (networkInUseAfter.HasValue ? networkInUseAfter.Value.ToString() : "unknown") +
                ", ownerChanged=" + ownerChanged);
        }
        /// <summary>
        /// Totals the chest contents by shared name. The first stack of each name serves as the
        /// exemplar for its reserve amount. At most 20 types are listed, and omittedTypes counts
        /// the rest.
        /// </summary>
        internal static void LogReserveTakeAll(Container chest, Inventory source, ContainerSettings settings, string phase)
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers) ||
                HearthkeeperPlugin.Log == null || chest == null || source == null || settings == null) return;
            try
            {
                Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
                Dictionary<string, ItemDrop.ItemData> exemplars = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
                List<ItemDrop.ItemData> items = source.GetAllItems();
                int stackedInventoryEntries = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_shared == null) continue;
                    string name = item.m_shared.m_name;
                    if (string.IsNullOrEmpty(name)) continue;
                    int current;
                    totals.TryGetValue(name, out current);
                    totals[name] = current + Math.Max(0, item.m_stack);
                    if (!exemplars.ContainsKey(name)) exemplars[name] = item;
                    // stackCount counts only entries with a usable name, so it can be lower than
                    // the inventory's item count.
                    stackedInventoryEntries++;
                }
                StringBuilder contents = new StringBuilder();
                const int maximumTypes = 20;
                int listed = 0;
                foreach (KeyValuePair<string, int> total in totals)
                {
                    if (listed >= maximumTypes) break;
                    ItemDrop.ItemData exemplar = exemplars[total.Key];
                    int reserve = settings.AmountFor(exemplar);
                    if (listed > 0) contents.Append("; ");
                    contents.Append(total.Key).Append("=").Append(total.Value).Append("/reserve=").Append(reserve);
                    listed++;
                }
                ZNetView view = ContainerRegistry.GetView(chest);
                ZDO chestZdo = view != null && view.IsValid() ? view.GetZDO() : null;
                HearthkeeperPlugin.Log.LogInfo("🐿 RESERVE TAKE ALL: phase=" + phase +
                    ", chestZdo=" + (chestZdo != null ? chestZdo.m_uid.ToString() : "<unavailable>") +
                    ", manualLock=" + settings.ManualLock + ", reserveMode=" + settings.Reserve +
                    ", customReserve=" + settings.CustomReserve + ", stackCount=" + stackedInventoryEntries +
                    ", itemTypes=" + totals.Count + ", omittedTypes=" + Math.Max(0, totals.Count - listed) +
                    ", contents=[" + contents + "], realSeconds=" + Time.realtimeSinceStartup.ToString("F2"));
            }
            catch (Exception ex)
            {
                HearthkeeperPlugin.Log?.LogWarning("🐿 RESERVE TAKE ALL PROBE ERROR: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Inventory counts captured just before a death is processed, plus the patch owners of
        /// CreateTombStone at that moment.
        /// </summary>
        private sealed class DeathCompatibilitySnapshot
        {
            internal Player Player;
            internal int VanillaStacks;
            internal int VanillaQuantity;
            internal int DedicatedStacks;
            internal int DedicatedQuantity;
            internal bool KeepInventoryPluginLoaded;
            internal string CreateTombStoneOwners;
        }

        private static DeathCompatibilitySnapshot _deathBefore;
        internal static void CaptureDeathCompatibility(Player player)
        {
            // Captures only for the local player with the dedicated-slots category on. Otherwise
            // the snapshot is cleared so LogDeathCompatibility writes nothing.
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticDedicatedSlots) || player == null || !ReferenceEquals(player, Player.m_localPlayer)) { _deathBefore = null; return; }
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
        /// Consumes the snapshot first, so one capture produces at most one line. The line is
        /// written only for the same Player object that was captured.
        /// </summary>
        internal static void LogDeathCompatibility(Player player, bool originalRan)
        {
            DeathCompatibilitySnapshot before = _deathBefore;
            _deathBefore = null;
            if (before == null || player == null || !ReferenceEquals(before.Player, player)) return;
            Inventory vanilla = player.GetInventory();
            Inventory dedicated = DedicatedSlots.Inventory;
            int vanillaStacks = vanilla != null ? vanilla.NrOfItems() : 0;
            int vanillaQuantity = CountAllQuantity(vanilla);
            int dedicatedStacks = dedicated != null ? dedicated.NrOfItems() : 0;
            int dedicatedQuantity = CountAllQuantity(dedicated);
            HearthkeeperPlugin.Log?.LogInfo("🐿 DEATH COMPATIBILITY: CreateTombStoneOriginalRan=" + originalRan +
                ", KIODLoaded=" + before.KeepInventoryPluginLoaded + ", CreateTombStoneOwners=" + before.CreateTombStoneOwners +
                ", vanillaStacks=" + before.VanillaStacks + "->" + vanillaStacks +
                ", vanillaQuantity=" + before.VanillaQuantity + "->" + vanillaQuantity +
                ", dedicatedStacks=" + before.DedicatedStacks + "->" + dedicatedStacks +
                ", dedicatedQuantity=" + before.DedicatedQuantity + "->" + dedicatedQuantity +
                ", vanillaUnchangedAtPostfix=" + (before.VanillaStacks == vanillaStacks && before.VanillaQuantity == vanillaQuantity));
        }
        private static bool IsPluginLoaded(string guid)
        {
            try { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid); }
            catch { return false; }
        }
        /// <summary>
        /// Sums stack sizes, treating negative stacks as 0. A null inventory counts as 0.
        /// </summary>
        private static int CountAllQuantity(Inventory inventory)
        {
            if (inventory == null) return 0;
            int total = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++) if (items[i] != null) total += Math.Max(0, items[i].m_stack);
            return total;
        }
        /// <summary>
        /// Uses IsSameType, so the result depends on the game's idea of type, which may be stricter
        /// than the name alone. CountRawItemName gives the name-only figure.
        /// </summary>
        private static int CountSameType(Inventory inventory, ItemDrop.ItemData reference)
        {
            if (inventory == null || reference == null) return 0;
            int total = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.IsSameType(reference)) total += Math.Max(0, item.m_stack);
            }
            return total;
        }
        /// <summary>
        /// True when the item's custom data holds either of two item-ID keys.
        /// </summary>
        private static bool HasHearthkeeperItemId(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null &&
                   (item.m_customData.ContainsKey(UpgradeIdentityKey) || item.m_customData.ContainsKey("ZaldeDor.Hearthkeeper.item-id"));
        }
        /// <summary>
        /// Matches on shared name by string equality, whatever the quality or other data. This is
        /// the conserved raw-units figure in transfer audits.
        /// </summary>
        private static int CountRawItemName(Inventory inventory, string sharedName)
        {
            if (inventory == null || string.IsNullOrEmpty(sharedName)) return 0;
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == sharedName) total += Math.Max(0, item.m_stack);
            return total;
        }
        /// <summary>
        /// Tries, in order: the local player's inventory, the dedicated inventory, a registered
        /// container, then the inventory's m_name read through reflection.
        /// </summary>
        private static string DescribeInventory(Inventory inventory)
        {
            if (inventory == null) return "<null>";
            if (Player.m_localPlayer != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())) return "Player";
            if (ReferenceEquals(inventory, DedicatedSlots.Inventory)) return "HearthkeeperDedicated";
            Container owner = ContainerRegistry.OwnerOf(inventory);
            if (owner != null) return "Container:" + DescribeChest(owner);
            object name = ReadMember(inventory, "m_name");
            return name == null ? "Inventory:<unnamed>" : "Inventory:" + name;
        }
        private static string DescribeItemForPlacement(ItemDrop.ItemData item)
        {
            if (item == null) return "<null>";
            string name = item.m_shared != null ? item.m_shared.m_name : "<unknown>";
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>";
            return name + " x" + item.m_stack + " | prefab=" + prefab + " | pos=(" + item.m_gridPos.x + "," + item.m_gridPos.y + ")";
        }
        /// <summary>
        /// A throw from IsInUse is treated as not in use, so ownership probes never fail on it.
        /// </summary>
        private static bool SafeContainerInUse(Container container)
        {
            if (container == null) return false;
            try { return container.IsInUse(); } catch { return false; }
        }
        /// <summary>
        /// Reads the ZDO's m_uid first and falls back to a GetZDOID method. Any exception gives
        /// "&lt;unavailable&gt;".
        /// </summary>
        private static string DescribeZdoId(ZNetView view)
        {
            try
            {
                if (view == null || !view.IsValid()) return "<none>";
                object zdo = view.GetZDO();
                object id = ReadMember(zdo, "m_uid");
                if (id == null) id = InvokeNoArg(zdo, "GetZDOID");
                return id != null ? id.ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }
        /// <summary>
        /// The reverse order of DescribeZdoId: the GetOwner method first, then an m_owner member.
        /// </summary>
        private static string DescribeZdoOwner(ZNetView view)
        {
            try
            {
                if (view == null || !view.IsValid()) return "<none>";
                object zdo = view.GetZDO();
                object owner = InvokeNoArg(zdo, "GetOwner");
                if (owner == null) owner = ReadMember(zdo, "m_owner");
                return owner != null ? owner.ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }
        /// <summary>
        /// ZNet.GetUID is static, so it is called directly, as the localUid= of the other lines
        /// is; an instance lookup never found it. "&lt;unknown&gt;" means there is no ZNet.
        /// </summary>
        private static string DescribeLocalPeer()
        {
            try
            {
                return ZNet.instance != null ? ZNet.GetUID().ToString() : "<unknown>";
            }
            catch { return "<unavailable>"; }
        }
        /// <summary>
        /// Finds only public or non-public instance methods with no parameters. A missing method or
        /// any exception gives null.
        /// </summary>
        private static object InvokeNoArg(object instance, string methodName)
        {
            if (instance == null || string.IsNullOrEmpty(methodName)) return null;
            try
            {
                MethodInfo method = instance.GetType().GetMethod(methodName,
                    InstanceFlags, null, Type.EmptyTypes, null);
                return method != null ? method.Invoke(instance, null) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Labels a transfer from its callers. The crafting-removal flag wins outright. Otherwise
        /// frames are scanned from the innermost out and the first rule that matches decides, so a
        /// deeper caller beats a shallower one.
        /// </summary>
        private static string DescribeOperationFromStack()
        {
            if (HearthkeeperPatches.CraftingRemoval) return "Craft";
            try
            {
                // Skipping two frames leaves out this method and the method that called it, which
                // is the Begin call building the probe.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                string fallback = null;
                if (frames != null)
                {
                    for (int i = 0; i < frames.Length; i++)
                    {
                        MethodBase method = frames[i].GetMethod();
                        if (method == null) continue;
                        Type type = method.DeclaringType;
                        string typeName = type != null ? type.Name : string.Empty;
                        string methodName = method.Name ?? string.Empty;
                        if (methodName.IndexOf("ConsumeResources", StringComparison.OrdinalIgnoreCase) >= 0) return "Build";
                        if (string.Equals(typeName, "PlayerRestockService", StringComparison.Ordinal)) return "Restock";
                        if (string.Equals(typeName, "AutoRefuelService", StringComparison.Ordinal)) return "Refuel";
                        if (methodName.IndexOf("Feeding", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            methodName.IndexOf("Feed", StringComparison.OrdinalIgnoreCase) >= 0) return "Feed";
                        if (methodName.IndexOf("Consolidat", StringComparison.OrdinalIgnoreCase) >= 0) {
                            return "Consolidation";
                        }
                        if (methodName.IndexOf("Ground", StringComparison.OrdinalIgnoreCase) >= 0) return "GroundStorage";
                        // The fallback is the innermost type in the plugin's namespace other than
                        // Squirrel, InventoryTransfers and ContainerRegistry. It is used only when
                        // no named rule matched in any frame.
                        if (fallback == null && type != null && type.Namespace == typeof(Squirrel).Namespace &&
                            !string.Equals(typeName, "Squirrel", StringComparison.Ordinal) &&
                            !string.Equals(typeName, "InventoryTransfers", StringComparison.Ordinal) &&
                            !string.Equals(typeName, "ContainerRegistry", StringComparison.Ordinal))
                            fallback = typeName + "." + methodName;
                    }
                }
                return fallback ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Labelled colours with a note of where each came from. The array order defines the
        /// audition index, and the values are used exactly as written.
        /// </summary>
        private static readonly ColourCandidate[] ColourCandidates =
        {
            new ColourCandidate("Mistlands Fog Bright", "Mistlands screenshot sample", new Color(0.541f, 0.404f, 0.796f, 1f)),
            new ColourCandidate("Campfire", "fire_pit flames / colorOverLifetime[0.25]", new Color(1f, 0.66f, 0f, 1f)),
            new ColourCandidate("Beech Leaves", "Beech leaf particles / startColor.max", new Color(0.607f, 0.691f, 0.132f, 1f)),
            new ColourCandidate("Greydwarf Nest", "Greydwarf Nest point light", new Color(0.581f, 0f, 0.445f, 1f)),
            new ColourCandidate("Thistle", "Thistle emission", new Color(0f, 0.959f, 1f, 1f)),
            new ColourCandidate("Blob", "Blob point light", new Color(0.769f, 0.934f, 0.185f, 1f)),
            new ColourCandidate("Bog Witch Pale Green", "Bog Witch barrel material", new Color(0.791f, 1f, 0.791f, 1f)),
            new ColourCandidate("Draugr Elite Eyes", "Draugr Elite eye material", new Color(1f, 0f, 0.972f, 1f)),
            new ColourCandidate("Draugr Elite Smoke", "Draugr Elite eye smoke", new Color(0.529f, 0.105f, 0.518f, 1f)),
            new ColourCandidate("Stone Golem Magic", "Stone Golem HDR emission", new Color(4f, 2.435f, 0.088f, 1f)),
            new ColourCandidate("Ice Cave Rock", "Mountain cave ice material", new Color(0.647f, 0.900f, 1f, 1f)),
            new ColourCandidate("Mountain Shrine Flame", "Mountain brazier / colorOverLifetime[0.25]", new Color(1f, 0.613f, 0f, 0.981f)),
            new ColourCandidate("Dvergr Gold", "Dvergr Town Royal Jelly particles", new Color(0.965f, 0.773f, 0.373f, 1f)),
            new ColourCandidate("Seeker Egg", "Seeker Egg emission", new Color(1f, 0.248f, 0f, 1f)),
            new ColourCandidate("Royal Jelly Purple", "Royal Jelly outer emission", new Color(0.387f, 0f, 0.254f, 1f)),
            new ColourCandidate("Jotun Puffs Gold", "Jotun Puffs point light", new Color(1f, 0.869f, 0.324f, 1f)),
            new ColourCandidate("Charred Stone Red", "Charred Stone spawner / startColor.max", new Color(1f, 0f, 0f, 0.482f)),
            new ColourCandidate("Charred Warrior Red", "Charred Warrior eye glow", new Color(1f, 0f, 0f, 1f)),
            new ColourCandidate("Charred Cross Dark Red", "Charred Cross smoke", new Color(0.528f, 0.102f, 0.136f, 1f))
        };
        /// <summary>
        /// Parallel to ColourCandidates: 1 means yes, -1 no, 0 unvoted. It is declared after the
        /// candidates because static initializers run in textual order and it needs their length.
        /// </summary>
        private static readonly int[] ColourVotes = new int[ColourCandidates.Length];

        internal static bool ColourAuditionActive { get { return _colourAuditionActive; } }
        /// <summary>
        /// White whenever no audition is running, so callers always get a usable colour.
        /// </summary>
        internal static Color ColourAuditionColour
        {
            get { return _colourAuditionActive && ColourCandidates.Length > 0 ? ColourCandidates[_colourAuditionIndex].Colour : Color.white; }
        }

        /// <summary>
        /// Reads EnvMan's environment list and biome list through reflection. It maps environments
        /// by name, then, for each biome entry, lists its environments with their weights and
        /// colour fields.
        /// </summary>
        internal static void TryDumpEnvironmentPalettes()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector) || _environmentPaletteDumped) return;
            EnvMan envMan = EnvMan.instance;
            if (envMan == null) return;

            IEnumerable environments = ReadMember(envMan, "m_environments") as IEnumerable;
            IEnumerable biomes = ReadMember(envMan, "m_biomes") as IEnumerable;
            if (environments == null || biomes == null) return;

            // Names are matched case-insensitively. A later definition with the same name replaces
            // the earlier one.
            Dictionary<string, object> environmentsByName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int environmentCount = 0;
            foreach (object environment in environments)
            {
                if (environment == null) continue;
                string name = ReadMember(environment, "m_name") as string;
                if (string.IsNullOrEmpty(name)) continue;
                environmentsByName[name] = environment;
                environmentCount++;
            }
            if (environmentCount == 0) return;

            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: VALHEIM ENVIRONMENT PALETTE DUMP");
            HearthkeeperPlugin.Log.LogInfo("🐿 Loaded environment definitions: " + environmentCount);
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");

            int biomeCount = 0;
            int palettesMapped = 0;
            foreach (object biomeEntry in biomes)
            {
                if (biomeEntry == null) continue;
                object biomeObject = ReadMember(biomeEntry, "m_biome");
                string biomeName = biomeObject != null ? biomeObject.ToString() : "Unknown";
                IEnumerable biomeEnvironments = ReadMember(biomeEntry, "m_environments") as IEnumerable;
                if (biomeEnvironments == null) continue;
                biomeCount++;
                HearthkeeperPlugin.Log.LogInfo("🐿");
                HearthkeeperPlugin.Log.LogInfo("🐿 BIOME: " + biomeName);
                HearthkeeperPlugin.Log.LogInfo("🐿 --------------------------------------------------");
                int biomeEnvironmentCount = 0;
                foreach (object environmentEntry in biomeEnvironments)
                {
                    if (environmentEntry == null) continue;
                    string environmentName = ReadMember(environmentEntry, "m_environment") as string;
                    if (string.IsNullOrEmpty(environmentName)) continue;
                    object weight = ReadMember(environmentEntry, "m_weight");
                    string weightText = weight != null ? weight.ToString() : "?";
                    HearthkeeperPlugin.Log.LogInfo("🐿 Environment: " + environmentName + " | Weight: " + weightText);
                    object env;
                    if (environmentsByName.TryGetValue(environmentName, out env)) DumpColourFields(env);
                    else HearthkeeperPlugin.Log.LogWarning("🐿   Environment definition not found: " + environmentName);
                    biomeEnvironmentCount++;
                    // Counted even when the definition was not found, so the total is biome
                    // entries visited, not palettes actually dumped.
                    palettesMapped++;
                }
                HearthkeeperPlugin.Log.LogInfo("🐿 Biome environment entries: " + biomeEnvironmentCount);
            }
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL PALETTE DUMP COMPLETE");
            HearthkeeperPlugin.Log.LogInfo("🐿 Biomes: " + biomeCount + " | Mapped environment entries: " + palettesMapped);
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            _environmentPaletteDumped = true;
        }

        /// <summary>
        /// Fires on Ctrl+F11. It uses the player's hover object, or else a 50-unit raycast from the
        /// main camera against all layers, ignoring triggers. It then dumps renderers, particles
        /// and lights under the chosen root.
        /// </summary>
        internal static void TryDumpHoveredVisualPalette()
        {
            if (!DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector)) return;
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!ctrlHeld || !Input.GetKeyDown(KeyCode.F11)) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            GameObject target = player.GetHoverObject();
            if (target == null && Camera.main != null)
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out hit, 50f,
                    ~0, QueryTriggerInteraction.Ignore))
                    target = hit.collider != null ? hit.collider.gameObject : null;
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
        /// The audition stops whenever the inspector category is switched off. U toggles it only
        /// when Ctrl is not held and no text input has focus, and Ctrl+U does nothing.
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

            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!ctrlHeld && Input.GetKeyDown(KeyCode.U))
            {
                // While active, U ends the audition only when input is not blocked. It returns
                // either way, so the arrow keys are not handled in the same frame.
                if (_colourAuditionActive) { if (!ColourAuditionInputBlocked(player)) StopColourAudition(); return; }
                StartColourAudition(player);
                return;
            }
            if (!_colourAuditionActive) return;
            if (ColourAuditionInputBlocked(player)) return;
            // Unity's overloaded null check is true for a destroyed chest too, so removing the
            // chest ends the audition cleanly.
            if (_colourAuditionChest == null)
            {
                HearthkeeperPlugin.Log.LogWarning("🐿 COLOUR AUDITION: test chest disappeared.");
                StopColourAudition();
                return;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // Wraps forward. With 19 candidates, index 18 moves to 0.
                _colourAuditionIndex = (_colourAuditionIndex + 1) % ColourCandidates.Length;
                ApplyColourAudition();
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                // Adding the length first keeps the result non-negative. Index 0 moves back to 18
                // with 19 candidates.
                _colourAuditionIndex = (_colourAuditionIndex - 1 + ColourCandidates.Length) % ColourCandidates.Length;
                ApplyColourAudition();
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // A vote overwrites any earlier vote for the same candidate, so changing one's
                // mind needs no undo.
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
        /// Needs a container under the crosshair that already has a custom name. Otherwise it shows
        /// a hint and stays inactive. Votes and the index are reset before the first colour is
        /// applied.
        /// </summary>
        private static void StartColourAudition(Player player)
        {
            if (ColourCandidates.Length == 0) return;
            if (ColourAuditionInputBlocked(player)) return;
            Container chest = FindHoveredContainer(player);
            if (chest == null)
            {
                player.Message(MessageHud.MessageType.Center, "🐿 Look directly at a chest and press U.", 0, null);
                return;
            }
            string label = ContainerNameService.GetCustomName(chest);
            if (string.IsNullOrEmpty(label))
            {
                player.Message(MessageHud.MessageType.Center, "🐿 Name this test chest first, then press U.", 0, null);
                return;
            }
            _colourAuditionChest = chest;
            _colourAuditionIndex = 0;
            for (int i = 0; i < ColourVotes.Length; i++) ColourVotes[i] = 0;
            _colourAuditionActive = true;
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: COLOUR AUDITION STARTED");
            HearthkeeperPlugin.Log.LogInfo("🐿 Test chest: " + label);
            HearthkeeperPlugin.Log.LogInfo("🐿 Left/Right = cycle | Up = YES | Down = NO | U = finish");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            ApplyColourAudition();
        }

        /// <summary>
        /// Results are written before the state is cleared, because LogColourAuditionResults reads
        /// the votes that a new audition would reset.
        /// </summary>
        private static void StopColourAudition()
        {
            if (!_colourAuditionActive) return;
            LogColourAuditionResults();
            _colourAuditionActive = false;
            _colourAuditionChest = null;
            ChestLabelService.Clear();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "🐿 Colour audition finished — results written to LogOutput.", 0, null);
        }

        /// <summary>
        /// Clears every chest label, then pulses only the audition chest, and shows the current
        /// vote for the selected candidate.
        /// </summary>
        private static void ApplyColourAudition()
        {
            if (!_colourAuditionActive || _colourAuditionChest == null) return;
            ChestLabelService.Clear();
            ChestLabelService.Pulse(_colourAuditionChest);
            ShowColourAuditionStatus(VoteText(ColourVotes[_colourAuditionIndex]));
        }

        /// <summary>
        /// Shows the 1-based position, name, RGBA values and vote of the current candidate in the
        /// centre message.
        /// </summary>
        private static void ShowColourAuditionStatus(string vote)
        {
            if (!_colourAuditionActive) return;
            ColourCandidate candidate = ColourCandidates[_colourAuditionIndex];
            Color c = candidate.Colour;
            string text = "🐿 " + (_colourAuditionIndex + 1) + " / " + ColourCandidates.Length + " — " + candidate.Name +
                          "\nRGBA(" + c.r.ToString("0.000") + ", " + c.g.ToString("0.000") + ", " + c.b.ToString("0.000") +
                          ", " + c.a.ToString("0.000") + ")\nVote: " + vote + "   ←/→ Cycle   ↑ YES   ↓ NO";
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        private static string VoteText(int vote)
        {
            return vote > 0 ? "YES" : vote < 0 ? "NO" : "—";
        }

        private static void LogColourAuditionResults()
        {
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            HearthkeeperPlugin.Log.LogInfo("🐿 SQUIRREL: COLOUR AUDITION RESULTS");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
            LogColourAuditionVoteGroup(1, "YES");
            LogColourAuditionVoteGroup(-1, "NO");
            LogColourAuditionVoteGroup(0, "UNVOTED");
            HearthkeeperPlugin.Log.LogInfo("🐿 ==================================================");
        }

        private static void LogColourAuditionVoteGroup(int wantedVote, string heading)
        {
            HearthkeeperPlugin.Log.LogInfo("🐿 " + heading + ":");
            bool any = false;
            for (int i = 0; i < ColourCandidates.Length; i++)
            {
                if (ColourVotes[i] != wantedVote) continue;
                any = true;
                ColourCandidate candidate = ColourCandidates[i];
                Color c = candidate.Colour;
                HearthkeeperPlugin.Log.LogInfo("🐿   " + candidate.Name + " | RGBA(" +
                    c.r.ToString("0.000") + ", " + c.g.ToString("0.000") + ", " + c.b.ToString("0.000") + ", " +
                    c.a.ToString("0.000") + ") | Source: " + candidate.Source);
            }
            if (!any) HearthkeeperPlugin.Log.LogInfo("🐿   <none>");
        }

        /// <summary>
        /// Checks the hover object's parents for a Container, then falls back to a 10-unit camera
        /// raycast. A hit without a Container in its parents gives null.
        /// </summary>
        private static Container FindHoveredContainer(Player player)
        {
            if (player == null) return null;
            GameObject target = player.GetHoverObject();
            if (target != null)
            {
                Container direct = target.GetComponentInParent<Container>();
                if (direct != null) return direct;
            }
            Camera camera = Camera.main;
            RaycastHit hit;
            if (camera != null && Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, 10f,
                ~0, QueryTriggerInteraction.Ignore) && hit.collider != null)
                return hit.collider.GetComponentInParent<Container>();
            return null;
        }
        /// <summary>
        /// Blocks audition input during death, cutscenes, teleporting, and whenever an inventory,
        /// rename box, text input, console, menu or focused chat is open.
        /// </summary>
        private static bool ColourAuditionInputBlocked(Player player)
        {
            return player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting() ||
                   InventoryGui.IsVisible() || ContainerNameService.IsRenaming() || TextInput.IsVisible() ||
                   Console.IsVisible() || Menu.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// Prefers the networked object, then a building piece, then a character. As a last resort
        /// it uses the top of the transform hierarchy.
        /// </summary>
        private static Transform FindInspectionRoot(GameObject target)
        {
            if (target == null) return null;
            ZNetView view = target.GetComponentInParent<ZNetView>();
            if (view != null) return view.transform;
            Piece piece = target.GetComponentInParent<Piece>();
            if (piece != null) return piece.transform;
            Character character = target.GetComponentInParent<Character>();
            if (character != null) return character.transform;
            return target.transform.root;
        }

        /// <summary>
        /// Includes inactive children. Materials are read through sharedMaterials, which does not
        /// create per-renderer copies, and are deduplicated by instance ID, so a shared material is
        /// dumped once with the first renderer path.
        /// </summary>
        private static void DumpRendererVisuals(Transform root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 RENDERERS: " + renderers.Length);
            HashSet<int> dumpedMaterials = new HashSet<int>();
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

                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) continue;
                    int instanceId = material.GetInstanceID();
                    if (!dumpedMaterials.Add(instanceId)) continue;
                    DumpMaterialVisuals(material, rendererPath);
                }
            }
        }

        /// <summary>
        /// Logs only properties from two fixed name lists that the shader actually has. Each read
        /// is wrapped, so one failing property does not stop the rest.
        /// </summary>
        private static void DumpMaterialVisuals(Material material, string rendererPath)
        {
            string shader = material.shader != null ? material.shader.name : "<none>";
            HearthkeeperPlugin.Log.LogInfo("🐿     Material: " + material.name + " | Shader: " + shader + " | First seen on: " + rendererPath);
            string[] colourProperties = { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor", "_MainColor", "_AddColor", "_EdgeColor", "_RimColor" };
            for (int i = 0; i < colourProperties.Length; i++)
            {
                string propertyName = colourProperties[i];
                if (!material.HasProperty(propertyName)) continue;
                try { LogColour("🐿       " + propertyName, material.GetColor(propertyName)); } catch { }
            }
            string[] textureProperties = { "_MainTex", "_BaseMap", "_EmissionMap", "_BumpMap", "_MaskMap", "_MetallicGlossMap" };
            for (int i = 0; i < textureProperties.Length; i++)
            {
                string propertyName = textureProperties[i];
                if (!material.HasProperty(propertyName)) continue;
                try
                {
                    Texture texture = material.GetTexture(propertyName);
                    if (texture != null) HearthkeeperPlugin.Log.LogInfo("🐿       " + propertyName + " texture = " + texture.name);
                }
                catch { }
            }
        }

        /// <summary>
        /// Start colour is always dumped. Colour over lifetime and colour by speed are dumped only
        /// when their modules are enabled.
        /// </summary>
        private static void DumpParticleVisuals(Transform root)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 PARTICLE SYSTEMS: " + systems.Length);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null) continue;
                string path = GetHierarchyPath(system.transform);
                HearthkeeperPlugin.Log.LogInfo("🐿   ParticleSystem: " + path);
                ParticleSystem.MainModule main = system.main;
                DumpMinMaxGradient("🐿     startColor", main.startColor);
                ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
                if (overLifetime.enabled) DumpMinMaxGradient("🐿     colorOverLifetime", overLifetime.color);
                ParticleSystem.ColorBySpeedModule bySpeed = system.colorBySpeed;
                if (bySpeed.enabled) DumpMinMaxGradient("🐿     colorBySpeed", bySpeed.color);
            }
        }

        /// <summary>
        /// Dumps according to the gradient mode: one colour, min and max colours, a sampled
        /// gradient, or two sampled gradients. RandomColor samples its single gradient.
        /// </summary>
        private static void DumpMinMaxGradient(string label, ParticleSystem.MinMaxGradient value)
        {
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color: LogColour(label, value.color); break;
                case ParticleSystemGradientMode.TwoColors:
                    LogColour(label + ".min", value.colorMin);
                    LogColour(label + ".max", value.colorMax);
                    break;
                case ParticleSystemGradientMode.Gradient: DumpGradientSamples(label, value.gradient); break;
                case ParticleSystemGradientMode.TwoGradients:
                    DumpGradientSamples(label + ".min", value.gradientMin);
                    DumpGradientSamples(label + ".max", value.gradientMax);
                    break;
                case ParticleSystemGradientMode.RandomColor: DumpGradientSamples(label + ".random", value.gradient); break;
            }
        }

        /// <summary>
        /// Samples the gradient at five evenly spaced points from 0 to 1.
        /// </summary>
        private static void DumpGradientSamples(string label, Gradient gradient)
        {
            if (gradient == null) return;
            float[] positions = { 0f, 0.25f, 0.5f, 0.75f, 1f };
            for (int i = 0; i < positions.Length; i++)
            {
                float position = positions[i];
                LogColour(label + "[" + position.ToString("0.00") + "]", gradient.Evaluate(position));
            }
        }

        private static void DumpLightVisuals(Transform root)
        {
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            HearthkeeperPlugin.Log.LogInfo("🐿 LIGHTS: " + lights.Length);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null) continue;
                HearthkeeperPlugin.Log.LogInfo("🐿   Light: " + GetHierarchyPath(light.transform) + " | Type: " + light.type +
                    " | Intensity: " + light.intensity.ToString("0.000") + " | Range: " + light.range.ToString("0.000"));
                LogColour("🐿     color", light.color);
            }
        }

        /// <summary>
        /// Prints the colour as an HTML RGBA hex string plus its raw float components at three
        /// decimals.
        /// </summary>
        private static void LogColour(string label, Color colour)
        {
            string html = "#" + ColorUtility.ToHtmlStringRGBA(colour);
            HearthkeeperPlugin.Log.LogInfo(label + " = " + html + " | RGBA(" +
                colour.r.ToString("0.000") + ", " + colour.g.ToString("0.000") + ", " + colour.b.ToString("0.000") + ", " + colour.a.ToString("0.000") + ")");
        }

        /// <summary>
        /// Walks up to the root, prepending each parent name. A leaf under two parents gives
        /// "Root/Child/Leaf".
        /// </summary>
        private static string GetHierarchyPath(Transform transform)
        {
            if (transform == null) return "<null>";
            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Dumps Color-typed instance fields whose names contain "color" in any case, sorted by
        /// name. The hex omits alpha, but the float list includes it.
        /// </summary>
        private static void DumpColourFields(object environment)
        {
            if (environment == null) return;
            FieldInfo[] fields = environment.GetType().GetFields(InstanceFlags);
            List<FieldInfo> colours = new List<FieldInfo>();
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field.FieldType != typeof(Color)) continue;
                string name = field.Name ?? string.Empty;
                if (name.IndexOf("color", StringComparison.OrdinalIgnoreCase) < 0) continue;
                colours.Add(field);
            }
            colours.Sort(delegate(FieldInfo left, FieldInfo right) { return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase); });
            for (int i = 0; i < colours.Count; i++)
            {
                FieldInfo field = colours[i];
                Color value = (Color)field.GetValue(environment);
                string html = "#" + ColorUtility.ToHtmlStringRGB(value);
                HearthkeeperPlugin.Log.LogInfo("🐿   " + field.Name + " = " + html + " | RGBA(" +
                    value.r.ToString("0.000") + ", " + value.g.ToString("0.000") + ", " + value.b.ToString("0.000") + ", " + value.a.ToString("0.000") + ")");
            }
        }

        /// <summary>
        /// Tries an instance field first, then a readable property. It returns null when neither
        /// exists, so callers cannot tell a missing member from a null value.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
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
        /// Counters for one consolidation pass, filled by the caller and written by Complete. Skip
        /// reasons are tallied by exact text.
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
            private readonly Dictionary<string, int> _skipped = new Dictionary<string, int>();
            private readonly HashSet<string> _groups = new HashSet<string>();

            internal void Skip(string reason)
            {
                int count;
                _skipped.TryGetValue(reason, out count);
                _skipped[reason] = count + 1;
            }
            internal string DescribeSkipped()
            {
                if (_skipped.Count == 0) return "<none>";
                StringBuilder text = new StringBuilder();
                foreach (KeyValuePair<string, int> entry in _skipped)
                {
                    if (text.Length > 0) text.Append("; ");
                    text.Append(entry.Key).Append('=').Append(entry.Value);
                }
                return text.ToString();
            }
            /// <summary>
            /// Each match adds a pair, while groups count distinct name:quality:worldLevel keys.
            /// Two matches of the same item at quality 2 give pairs=2 and groups=1.
            /// </summary>
            internal void Match(ItemDrop.ItemData item)
            {
                MatchingPairs++;
                _groups.Add(item.m_shared.m_name + ":" + item.m_quality + ":" + item.m_worldLevel);
            }
            /// <summary>
            /// Writes nothing with the consolidation category off, although the counters are still
            /// collected.
            /// </summary>
            internal void Complete(int moved)
            {
                if (!Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticConsolidation)) return;
                StringBuilder line = new StringBuilder("Consolidate: ");
                line.Append("registered=").Append(Found).Append(", eligible=").Append(Eligible)
                    .Append(", matching groups=").Append(_groups.Count).Append(", matching pairs=").Append(MatchingPairs)
                    .Append(", observed capacity=").Append(Capacity).Append(", full targets=").Append(NoCapacity)
                    .Append(", reserved stacks=").Append(ReservedStacks).Append(", transfers attempted=").Append(Attempts)
                    .Append(", moved=").Append(moved);
                foreach (KeyValuePair<string, int> entry in _skipped)
                    line.Append(", skipped ").Append(entry.Key).Append('=').Append(entry.Value);
                HearthkeeperPlugin.Log?.LogInfo(line.ToString());
            }
        }

        /// <summary>
        /// Counters for one ground-storage cycle. Skip, candidate and receiver tallies are per
        /// instance, but the chest snapshot set and the report timers are static and shared.
        /// </summary>
        internal sealed class GroundStorageCycleDiagnostics
        {
            internal int Registered;
            internal int Budget;
            internal int Examined;
            internal int Invalid;
            internal int Unvisited;
            internal int Transfers;
            internal int Moved;
            private readonly Dictionary<string, int> _skipped = new Dictionary<string, int>();
            private readonly Dictionary<string, int> _candidates = new Dictionary<string, int>();
            private readonly Dictionary<string, int> _receivers = new Dictionary<string, int>();
            /// <summary>
            /// Static, so each chest label is snapshotted once per session. The label includes the
            /// chest's position, so a chest at a new spot is logged again.
            /// </summary>
            private static readonly HashSet<string> _loggedChestSnapshots = new HashSet<string>();

            private static void Increment(Dictionary<string, int> counts, string key)
            {
                int count;
                counts.TryGetValue(key, out count);
                counts[key] = count + 1;
            }
            /// <summary>
            /// Records both a generic skip and a specific reason. "no_longer_invalid" means none of
            /// the checks failed when the description was built.
            /// </summary>
            internal void InvalidGroundItem(ItemDrop drop)
            {
                Invalid++;
                Skip("invalid_ground_item");
                Skip("invalid_reason." + DescribeInvalidGroundItem(drop));
            }
            private static string DescribeInvalidGroundItem(ItemDrop drop)
            {
                if (drop == null) return "null_or_destroyed";
                if (drop.m_itemData == null) return "missing_item_data";
                if (drop.m_itemData.m_stack <= 0) return "empty_stack";
                if (drop.IsPiece()) return "building_piece";
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null) return "missing_znetview";
                if (!view.IsValid()) return "invalid_znetview";
                return "no_longer_invalid";
            }
            /// <summary>
            /// With a chest, the key becomes reason:prefab, so the same reason is tallied
            /// separately for each chest prefab.
            /// </summary>
            internal void Skip(string reason, Container chest = null)
            {
                string key = string.IsNullOrEmpty(reason) ? "unknown" : reason;
                if (chest != null) key = key + ":" + ContainerRegistry.PrefabName(chest);
                Increment(_skipped, key);
            }
            internal void SkipItem(string reason, ItemDrop.ItemData item, Container chest = null)
            {
                string itemName = item != null ? item.m_shared?.m_name : null;
                if (string.IsNullOrEmpty(itemName)) itemName = "unknown_item";
                string key = string.IsNullOrEmpty(reason) ? "unknown" : reason;
                key = key + ":" + itemName;
                if (chest != null) key = key + ":" + ContainerRegistry.PrefabName(chest);
                Increment(_skipped, key);
            }
            internal void Consider(Container chest)
            {
                if (chest == null) return;
                Increment(_candidates, ContainerRegistry.PrefabName(chest));
            }
            /// <summary>
            /// Non-positive amounts are ignored, so transfers counts only moves that actually
            /// stored something.
            /// </summary>
            internal void Stored(Container chest, int amount)
            {
                if (amount <= 0) return;
                Transfers++;
                Moved += amount;
                if (chest != null) Increment(_receivers, ContainerRegistry.PrefabName(chest));
            }
            /// <summary>
            /// settings is dereferenced without a null check, so callers must supply it along with
            /// the chest and inventory.
            /// </summary>
            internal void SnapshotChest(Container chest, ContainerSettings settings, Inventory inventory)
            {
                if (chest == null || inventory == null) return;
                if (!Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)) return;
                string chestLabel = Squirrel.DescribeChest(chest);
                if (!_loggedChestSnapshots.Add(chestLabel)) return;
                Dictionary<string, int> totals = new Dictionary<string, int>();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                    string name = item.m_shared.m_name ?? "unknown";
                    int current;
                    totals.TryGetValue(name, out current);
                    totals[name] = current + item.m_stack;
                }
                StringBuilder line = new StringBuilder("🐿 GROUND CHEST SNAPSHOT: ");
                line.Append("chest=").Append(chestLabel).Append(", acceptStorage=").Append(settings.AcceptStorage)
                    .Append(", collectGround=").Append(settings.CanCollectGround).Append(", fuelChest=").Append(settings.FuelChest)
                    .Append(", contents=");
                if (totals.Count == 0)
                {
                    line.Append("empty");
                }
                else
                {
                    bool first = true;
                    foreach (KeyValuePair<string, int> entry in totals)
                    {
                        if (!first) line.Append("; ");
                        line.Append(entry.Key).Append(" x").Append(entry.Value);
                        first = false;
                    }
                }
                HearthkeeperPlugin.Log?.LogInfo(line.ToString());
            }
            /// <summary>
            /// Throttled to once per 10 seconds of game time, and skipped when nothing is
            /// registered. Idle cycles with an unchanged line repeat only every 60 seconds. A cycle
            /// with transfers resets that memory, so the next idle line prints.
            /// </summary>
            internal void Report()
            {
                if (!Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)) return;
                if (Registered <= 0 || Time.time < _nextGroundStorageSummaryAt) return;
                _nextGroundStorageSummaryAt = Time.time + 10f;
                StringBuilder summary = new StringBuilder("🐿 GROUND STORAGE CYCLE: ");
                summary.Append("registered=").Append(Registered).Append(", budget=").Append(Budget)
                    .Append(", examined=").Append(Examined).Append(", invalid=").Append(Invalid)
                    .Append(", unvisited=").Append(Unvisited).Append(", transfers=").Append(Transfers)
                    .Append(", itemsMoved=").Append(Moved);
                foreach (KeyValuePair<string, int> entry in _skipped)
                    summary.Append(", skipped.").Append(entry.Key).Append('=').Append(entry.Value);
                foreach (KeyValuePair<string, int> entry in _candidates)
                    summary.Append(", considered.").Append(entry.Key).Append('=').Append(entry.Value);
                foreach (KeyValuePair<string, int> entry in _receivers)
                    summary.Append(", received.").Append(entry.Key).Append('=').Append(entry.Value);
                string line = summary.ToString();
                if (Transfers == 0)
                {
                    if (string.Equals(line, _lastGroundStorageIdleReport, StringComparison.Ordinal) && Time.time < _nextGroundStorageIdleRepeatAt) return;
                    _lastGroundStorageIdleReport = line;
                    _nextGroundStorageIdleRepeatAt = Time.time + 60f;
                }
                else
                {
                    _lastGroundStorageIdleReport = null;
                }
                HearthkeeperPlugin.Log?.LogInfo(line);
            }
        }

        /// <summary>
        /// Before-state of one transfer, returned by BeginTransferAudit and read by
        /// EndTransferAudit.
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
            internal int RawBefore;
            internal bool SourceMarkBefore;
            internal bool CellMarkBefore;
        }

        /// <summary>
        /// Immutable entry of the audition list: display name, where the colour came from, and the
        /// colour itself.
        /// </summary>
        private sealed class ColourCandidate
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
    }
}
