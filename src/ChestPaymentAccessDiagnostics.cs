/*
 * Builds a server-side, read-only diagnostic report on which protected-area wards cover a chest
 * near the local player, and whether they would block that player. ChestPaymentWardIndex.Update
 * runs a little at a time across frames. It collects the registered PrivateArea prefab names and
 * makes one ChestPaymentWardScan per name. It advances one scan pass per call, then takes a
 * deduplicated snapshot of ward ids and rechecks the catalogue before marking the pass finished.
 * ChestPaymentWardDiagnostics.Update samples every few seconds: it picks the nearest loaded
 * container in range, checks each observed ward with ChestPaymentWardAccess's enabled, coverage
 * and permission tests, and logs the report only when it changes. All state is static and is
 * rebuilt through Reset whenever the network, world, manager, scene or config preconditions stop
 * holding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper;

/// <summary>
/// Each Try method returns false when it cannot read a dependable answer, and true when the out
/// value is meaningful; callers count false as an unknown record, never as a denial.
/// </summary>
internal static class ChestPaymentWardAccess
{
    /// <summary>
    /// A stored permitted count outside 0..256 is treated as unreadable instead of being iterated.
    /// </summary>
    private const int MaximumPermittedPlayers = 256;

    /// <summary>
    /// Returns true when the ZDO yields a decision, with permitted telling which. Returns false for
    /// a missing or invalid ZDO, a zero requester, or an out-of-range count. A creator match ends
    /// the search; otherwise the numbered permitted slots are scanned in order.
    /// </summary>
    internal static bool TryCheckKnownWardPermission(ZDO wardZdo, long requesterPlayerId, out bool permitted)
    {
        permitted = false;

        if (wardZdo == null || !wardZdo.IsValid() || requesterPlayerId == 0)
        {
            return false;
        }

        long creator = wardZdo.GetLong(ZDOVars.s_creator, 0L);
        int permittedCount = wardZdo.GetInt(ZDOVars.s_permitted, 0);
        if (permittedCount < 0 || permittedCount > MaximumPermittedPlayers)
        {
            return false;
        }

        // A creator of 0 means none recorded; the requester is already known to be nonzero, so
        // this guard only keeps the intent explicit.
        if (creator != 0 && creator == requesterPlayerId)
        {
            permitted = true;
            return true;
        }

        for (int index = 0; index < permittedCount; index++)
        {
            // Slot keys are the prefix plus the invariant-culture index, so index 3 reads
            // "pu_id3"; a slot of 0 is treated as empty.
            long permittedPlayer = wardZdo.GetLong("pu_id" + index.ToString(CultureInfo.InvariantCulture), 0L);
            if (permittedPlayer != 0 && permittedPlayer == requesterPlayerId)
            {
                permitted = true;
                return true;
            }
        }

        // The count was readable but nothing matched, so this is a known "not permitted" answer:
        // true with permitted still false.
        return true;
    }

    /// <summary>
    /// Coverage uses the prefab's default PrivateArea radius, not any per-instance value, and
    /// compares only horizontal X/Z distance, so height is ignored. Example: radius 10, ward at
    /// (0,5,0), chest at (6,0,8) gives 36+64=100, which is not below 100, so the chest is not
    /// covered.
    /// </summary>
    internal static bool TryCheckKnownWardCoverage(ZDO wardZdo, Vector3 chestPosition, out bool coversChest)
    {
        coversChest = false;

        if (wardZdo == null || !wardZdo.IsValid() || ZNetScene.instance == null)
        {
            return false;
        }

        GameObject wardPrefab = ZNetScene.instance.GetPrefab(wardZdo.GetPrefab());
        if (wardPrefab == null)
        {
            return false;
        }

        PrivateArea privateArea = wardPrefab.GetComponent<PrivateArea>();
        if (privateArea == null)
        {
            return false;
        }

        float radius = privateArea.m_radius;
        // A zero, negative, NaN or infinite radius gives unknown coverage rather than a made-up
        // inside or outside answer.
        if (radius <= 0f || float.IsNaN(radius) || float.IsInfinity(radius))
        {
            return false;
        }

        Vector3 wardPosition = wardZdo.GetPosition();
        float deltaX = wardPosition.x - chestPosition.x;
        float deltaZ = wardPosition.z - chestPosition.z;
        float horizontalDistanceSquared = (deltaX * deltaX) + (deltaZ * deltaZ);
        if (float.IsNaN(horizontalDistanceSquared) || float.IsInfinity(horizontalDistanceSquared))
        {
            return false;
        }

        // The comparison is strict, so a chest exactly on the radius counts as outside.
        coversChest = horizontalDistanceSquared < radius * radius;
        return true;
    }

    /// <summary>
    /// Passes through the found/not-found result of the out overload of GetBool; callers treat
    /// false as a missing enabled key, which is separate from a ward that reads as disabled.
    /// </summary>
    internal static bool TryReadKnownWardEnabled(ZDO wardZdo, out bool enabled)
    {
        enabled = false;
        if (wardZdo == null || !wardZdo.IsValid())
        {
            return false;
        }

        return wardZdo.GetBool(ZDOVars.s_enabled, out enabled);
    }
}

/// <summary>
/// Builds and logs the per-chest report. It only reads ZDOs and makes no changes, which is why
/// every status string ends with authorization NOT_ESTABLISHED and materialsRemoved=0.
/// </summary>
internal static class ChestPaymentWardDiagnostics
{
    /// <summary>
    /// Measured on Time.realtimeSinceStartup, so pausing or scaling game time does not stretch the
    /// interval.
    /// </summary>
    private const float SampleIntervalSeconds = 4.0f;
    /// <summary>
    /// Test-chest search radius around the player, using full 3D distance, unlike the
    /// horizontal-only ward coverage check.
    /// </summary>
    private const float TestChestRangeMeters = 8.0f;
    private const int MaximumWardDetails = 16;
    /// <summary>
    /// A larger snapshot produces the UNKNOWN_TOO_MANY_WARDS status instead of a per-ward walk.
    /// </summary>
    private const int MaximumRecordsPerAudit = 2048;

    /// <summary>
    /// Session identity seen last time; a different ZNet instance or world id resets the sampler.
    /// </summary>
    private static ZNet _observedNetwork;
    private static long _observedWorldUid;
    private static float _nextSampleAt;
    /// <summary>
    /// Last logged report; an identical new report is not logged again.
    /// </summary>
    private static string _previousReport;
    /// <summary>
    /// Makes the NoObservedBlocker notice fire at most once until the next Reset.
    /// </summary>
    private static bool _noobServedBlockerReported;

    /// <summary>
    /// Zeroing the timer makes the first Update after a reset sample immediately.
    /// </summary>
    internal static void Reset()
    {
        _observedNetwork = null;
        _observedWorldUid = 0;
        _nextSampleAt = 0f;
        _previousReport = null;
        _noobServedBlockerReported = false;
    }

    /// <summary>
    /// Runs only on a server that also has a local player, with the diagnostic flag and both config
    /// entries on. Any missing condition clears all state, so turning it back on starts fresh.
    /// </summary>
    internal static void Update()
    {
        ZNet network = ZNet.instance;
        Player player = Player.m_localPlayer;
        if (network == null || !network.IsServer() || player == null
            || !Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments)
            || HearthkeeperPlugin.Enabled == null || !HearthkeeperPlugin.Enabled.Value
            || HearthkeeperPlugin.CraftFromContainers == null || !HearthkeeperPlugin.CraftFromContainers.Value)
        {
            Reset();
            return;
        }

        long worldUid = network.GetWorldUID();
        if (worldUid == 0)
        {
            Reset();
            return;
        }

        // State from an earlier session is dropped before the new identity is stored, so reports
        // from different worlds are never compared.
        if (!ReferenceEquals(_observedNetwork, network) || _observedWorldUid != worldUid)
        {
            Reset();
            _observedNetwork = network;
            _observedWorldUid = worldUid;
        }

        float now = Time.realtimeSinceStartup;
        if (now < _nextSampleAt)
        {
            return;
        }

        // The timer moves forward before the report is built, so a throwing build still waits the
        // full interval before retrying.
        _nextSampleAt = now + SampleIntervalSeconds;
        string report;
        try
        {
            report = BuildReadOnlyReport(player);
        }
        catch (Exception exception)
        {
            // An exception becomes an UNKNOWN report and goes through the same change-only logging
            // as a normal report.
            report = "status=UNKNOWN; diagnosticException=" + exception.GetType().Name
                + "; authorization=NOT_ESTABLISHED; materialsRemoved=0";
        }

        if (!string.Equals(report, _previousReport, StringComparison.Ordinal))
        {
            _previousReport = report;
            Squirrel.LogWardAccessAudit(report);
            // Searched in the final report text, so the notice depends on the index's verdict
            // string appended at the end.
            if (!_noobServedBlockerReported && report.IndexOf(
                    "observedVerdict=NoObservedBlocker", StringComparison.Ordinal) >= 0)
            {
                _noobServedBlockerReported = true;
                Squirrel.LogNoobServedBlocker();
            }
        }
    }

    /// <summary>
    /// Finds the nearest registered container within range that has a valid view and a real ZDO id.
    /// The bound starts at range squared and shrinks with each accepted candidate. Because only
    /// greater distances are rejected, an equally distant later candidate replaces an earlier one.
    /// </summary>
    private static bool TryFindTestChest(Player player, out Container chest, out ZDO chestZdo)
    {
        chest = null;
        chestZdo = null;
        float bestDistanceSquared = TestChestRangeMeters * TestChestRangeMeters;

        List<Container> registered = ContainerRegistry.All();
        for (int index = 0; index < registered.Count; index++)
        {
            Container candidate = registered[index];
            if (candidate == null)
            {
                continue;
            }

            float candidateDistanceSquared =
                (candidate.transform.position - player.transform.position).sqrMagnitude;
            // NaN or infinite distances, for example from broken transforms, are skipped rather
            // than compared.
            if (float.IsNaN(candidateDistanceSquared) || float.IsInfinity(candidateDistanceSquared)
                || candidateDistanceSquared > bestDistanceSquared)
            {
                continue;
            }

            ZNetView view = ContainerRegistry.GetView(candidate);
            if (view == null || !view.IsValid())
            {
                continue;
            }

            ZDO candidateZdo = view.GetZDO();
            // A ZDO with the None id cannot be reported or looked up again, so such a container is
            // skipped.
            if (candidateZdo == null || !candidateZdo.IsValid() || candidateZdo.m_uid.Equals(ZDOID.None))
            {
                continue;
            }

            chest = candidate;
            chestZdo = candidateZdo;
            bestDistanceSquared = candidateDistanceSquared;
        }

        return chest != null;
    }

    private static string BuildReadOnlyReport(Player player)
    {
        long requesterPlayerId = player.GetPlayerID();
        if (requesterPlayerId == 0)
        {
            return "status=UNKNOWN; reason=no-current-player-id"
                + "; authorization=NOT_ESTABLISHED; materialsRemoved=0";
        }

        if (!TryFindTestChest(player, out Container testChest, out ZDO chestZdo))
        {
            return "status=NO_TEST_CHEST; loadedChestWithinMeters="
                + TestChestRangeMeters.ToString(CultureInfo.InvariantCulture)
                + "; authorization=NOT_ESTABLISHED; materialsRemoved=0";
        }

        // The ward snapshot is only available after the index has finished a full pass; until then
        // the report is UNKNOWN_SCAN.
        if (ZDOMan.instance == null
            || !ChestPaymentWardIndex.TryCopyObservedIdsForDiagnostics(out ZDOID[] wardIds))
        {
            return "status=UNKNOWN_SCAN; chest=" + chestZdo.m_uid.ToString()
                + "; requester=" + requesterPlayerId.ToString(CultureInfo.InvariantCulture)
                + "; authorization=NOT_ESTABLISHED; materialsRemoved=0";
        }

        if (wardIds.Length > MaximumRecordsPerAudit)
        {
            return "status=UNKNOWN_TOO_MANY_WARDS; chest=" + chestZdo.m_uid.ToString()
                + "; knownWardRecords=" + wardIds.Length.ToString(CultureInfo.InvariantCulture)
                + "; authorization=NOT_ESTABLISHED; materialsRemoved=0";
        }

        Vector3 chestPosition = testChest.transform.position;
        System.Text.StringBuilder report = new System.Text.StringBuilder(384);
        report.Append("status=OBSERVED")
            .Append("; requester=").Append(requesterPlayerId.ToString(CultureInfo.InvariantCulture))
            .Append("; chest=").Append(chestZdo.m_uid.ToString())
            .Append("; chestPrefab=").Append(ContainerRegistry.PrefabName(testChest))
            .Append("; knownWardRecords=").Append(wardIds.Length.ToString(CultureInfo.InvariantCulture));

        int coveringWards = 0;
        int enabledCoveringWards = 0;
        int observedDenials = 0;
        int unknownRecords = 0;
        int emittedDetails = 0;
        for (int index = 0; index < wardIds.Length; index++)
        {
            ZDOID wardId = wardIds[index];
            ZDO wardZdo = ZDOMan.instance.GetZDO(wardId);
            // A snapshot id whose ZDO has since gone away counts as unknown and still gets a
            // detail entry.
            if (wardZdo == null || !wardZdo.IsValid())
            {
                unknownRecords++;
                AppendWardDetail(report, ref emittedDetails, wardId,
                    "unknown", "unknown", "unknown");
                continue;
            }

            // All three checks run for every valid ward, so each detail shows all three states
            // even when one of them is unknown.
            bool hasEnabledKey = ChestPaymentWardAccess.TryReadKnownWardEnabled(
                wardZdo, out bool enabled);
            bool coverageKnown = ChestPaymentWardAccess.TryCheckKnownWardCoverage(
                wardZdo, chestPosition, out bool coversChest);
            bool permissionKnown = ChestPaymentWardAccess.TryCheckKnownWardPermission(
                wardZdo, requesterPlayerId, out bool permitted);

            // Wards known to lie outside the radius are left out entirely, with no count and no
            // detail; only covering or unknown-coverage wards appear.
            if (!coverageKnown || coversChest)
            {
                if (!coverageKnown)
                {
                    unknownRecords++;
                }
                else
                {
                    coveringWards++;
                    if (hasEnabledKey && enabled)
                    {
                        enabledCoveringWards++;
                    }

                    // A covering ward is unknown when its enabled key is missing, or when it is
                    // enabled but permission is undecidable. It is a denial only when enabled and
                    // known not to permit. Disabled covering wards count only toward the overlap
                    // total. Example: enabled=true, permission known, permitted=false gives
                    // observedDenials 1.
                    if (!hasEnabledKey || (enabled && !permissionKnown))
                    {
                        unknownRecords++;
                    }
                    else if (enabled && !permitted)
                    {
                        observedDenials++;
                    }
                }

                AppendWardDetail(report, ref emittedDetails, wardId,
                    !hasEnabledKey ? "unknown-key" : enabled ? "enabled" : "disabled",
                    !coverageKnown ? "unknown" : coversChest
                        ? "inside-prefab-radius" : "outside-prefab-radius",
                    !permissionKnown ? "unknown" : permitted ? "permitted" : "denied");
            }
        }

        // The verdict comes from the index's own pass over the wards, so it can be Unknown while
        // these counters show no unknowns, for instance when a catalogue entry is not guard_stone.
        ChestPaymentWardIndex.KnownWardReview observedVerdict =
            ChestPaymentWardIndex.ReviewObservedWards(chestPosition, requesterPlayerId);

        report.Append("; prefabRadiusOverlaps=").Append(coveringWards.ToString(CultureInfo.InvariantCulture))
            .Append("; enabledPrefabOverlaps=").Append(enabledCoveringWards.ToString(CultureInfo.InvariantCulture))
            .Append("; observedDenials=").Append(observedDenials.ToString(CultureInfo.InvariantCulture))
            .Append("; unknownRecords=").Append(unknownRecords.ToString(CultureInfo.InvariantCulture))
            .Append("; observedVerdict=").Append(observedVerdict)
            .Append("; wardCatalogue=INCOMPLETE")
            .Append("; geometry=prefab-default-only")
            .Append("; authorization=NOT_ESTABLISHED")
            .Append("; materialsRemoved=0");

        return report.ToString();
    }

    /// <summary>
    /// Appends up to 16 detail entries. The next call adds one omitted marker and pushes the
    /// counter past the cap, so the marker appears once and later calls add nothing.
    /// </summary>
    private static void AppendWardDetail(System.Text.StringBuilder report, ref int emittedDetails,
        ZDOID wardId, string enabledState, string coverageState, string permissionState)
    {
        if (emittedDetails >= MaximumWardDetails)
        {
            if (emittedDetails == MaximumWardDetails)
            {
                report.Append(" | further-ward-details=omitted");
                emittedDetails++;
            }
            return;
        }

        emittedDetails++;
        report.Append(" | ward=").Append(wardId.ToString())
            .Append(", enabled=").Append(enabledState)
            .Append(", prefabCoverage=").Append(coverageState)
            .Append(", requesterPermission=").Append(permissionState);
    }
}

internal static class ChestPaymentWardIndex
{
    /// <summary>
    /// Unknown covers every case where the observation cannot back either definite answer.
    /// </summary>
    internal enum KnownWardReview
    {
        Unknown,
        BlockedByObservedWard,
        NoObservedBlocker
    }

    /// <summary>
    /// Delay after a successful pass before the index is rebuilt from scratch.
    /// </summary>
    private const float RefreshIntervalSeconds = 30.0f;
    /// <summary>
    /// Delay after any failure before the next attempt.
    /// </summary>
    private const float RetryIntervalSeconds = 10.0f;

    /// <summary>
    /// One scan per registered prefab name, in the same order as _registeredWardNames; a snapshot
    /// requires the two counts to match.
    /// </summary>
    private static readonly List<ChestPaymentWardScan> Scans = new List<ChestPaymentWardScan>();
    private static ZNet _network;
    private static ZDOMan _manager;
    private static ZNetScene _scene;
    private static long _worldUid;
    /// <summary>
    /// True once the catalogue was collected and every scan was built without failing.
    /// </summary>
    private static bool _catalogueStarted;
    private static string[] _registeredWardNames;
    /// <summary>
    /// True after all scans completed and the snapshot and catalogue recheck passed; only then do
    /// diagnostics get a snapshot.
    /// </summary>
    private static bool _nativePassesFinished;
    /// <summary>
    /// Starts at -1 so the first finished pass always logs.
    /// </summary>
    private static int _lastReportedCount = -1;
    private static float _nextScanAt;
    private static string[] _lastReportedWardNames;
    private static string _lastReportedProblem;

    internal static void Reset()
    {
        Scans.Clear();
        _network = null;
        _manager = null;
        _scene = null;
        _worldUid = 0;
        _catalogueStarted = false;
        _registeredWardNames = null;
        _nativePassesFinished = false;
        _nextScanAt = 0f;
        _lastReportedCount = -1;
        _lastReportedWardNames = null;
        _lastReportedProblem = null;
    }

    /// <summary>
    /// Results are only trusted while ZNet, ZDOMan, ZNetScene and the world id match the ones
    /// captured when the index started.
    /// </summary>
    private static bool IsSameServerWorld()
    {
        ZNet network = ZNet.instance;
        return network != null
               && network.IsServer()
               && ReferenceEquals(network, _network)
               && ReferenceEquals(ZDOMan.instance, _manager)
               && ReferenceEquals(ZNetScene.instance, _scene)
               && network.GetWorldUID() == _worldUid
               && _worldUid != 0;
    }

    /// <summary>
    /// Identical back-to-back problem messages are logged once; a successful pass clears the memory
    /// so the same problem can be reported again later.
    /// </summary>
    private static void ReportProblemOnce(string message)
    {
        if (!string.Equals(_lastReportedProblem, message, StringComparison.Ordinal))
        {
            _lastReportedProblem = message;
            Squirrel.LogWardDiscovery("unknown: " + message);
        }
    }

    /// <summary>
    /// Drops the scans and catalogue but keeps the session identity, then delays the next attempt
    /// by the retry interval.
    /// </summary>
    private static void PostponeAndRetry(string reason, float now)
    {
        Scans.Clear();
        _catalogueStarted = false;
        _registeredWardNames = null;
        _nativePassesFinished = false;
        _nextScanAt = now + RetryIntervalSeconds;
        ReportProblemOnce(reason);
    }

    internal static void Update()
    {
        ZNet network = ZNet.instance;
        if (network == null || !network.IsServer()
            || ZDOMan.instance == null
            || ZNetScene.instance == null
            || HearthkeeperPlugin.Enabled == null
            || !HearthkeeperPlugin.Enabled.Value
            || HearthkeeperPlugin.CraftFromContainers == null
            || !HearthkeeperPlugin.CraftFromContainers.Value
            || !Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments))
        {
            Reset();
            return;
        }

        long worldUid = network.GetWorldUID();
        if (worldUid == 0)
        {
            Reset();
            return;
        }

        if (!ReferenceEquals(network, _network)
            || !ReferenceEquals(ZDOMan.instance, _manager)
            || !ReferenceEquals(ZNetScene.instance, _scene)
            || _worldUid != worldUid)
        {
            Reset();
            _network = network;
            _manager = ZDOMan.instance;
            _scene = ZNetScene.instance;
            _worldUid = worldUid;
        }

        float now = Time.realtimeSinceStartup;
        if (now < _nextScanAt)
        {
            return;
        }

        // Results stay readable until the next refresh is due; then they are dropped and a fresh
        // catalogue starts, so diagnostics see UNKNOWN_SCAN until that pass completes.
        if (_nativePassesFinished)
        {
            Scans.Clear();
            _catalogueStarted = false;
            _registeredWardNames = null;
            _nativePassesFinished = false;
        }

        // The catalogue and scans are built as a set; any failure abandons all of them rather than
        // keeping a partial list.
        if (!_catalogueStarted)
        {
            string[] prefabNames;
            try
            {
                if (!ChestPaymentRegisteredWardCatalogue.TryCollect(_scene, out prefabNames,
                        out string catalogueProblem))
                {
                    PostponeAndRetry("PrivateArea catalogue: " + catalogueProblem, now);
                    return;
                }
            }
            catch (Exception exception)
            {
                PostponeAndRetry("PrivateArea catalogue lookup failed: " + exception.GetType().Name, now);
                return;
            }

            for (int index = 0; index < prefabNames.Length; index++)
            {
                ChestPaymentWardScan scan;
                try
                {
                    scan = new ChestPaymentWardScan(prefabNames[index]);
                }
                catch (Exception exception)
                {
                    PostponeAndRetry("ward scan construction failed: " + exception.GetType().Name, now);
                    return;
                }

                if (scan.IsInvalid)
                {
                    PostponeAndRetry("registered PrivateArea scan unavailable", now);
                    return;
                }

                Scans.Add(scan);
            }

            _registeredWardNames = prefabNames;
            _catalogueStarted = true;
        }

        // At most one scan advances per Update: the loop returns after the first incomplete scan.
        // Control falls through to the snapshot only once every scan reports complete.
        for (int index = 0; index < Scans.Count; index++)
        {
            ChestPaymentWardScan scan = Scans[index];
            if (scan.IsInvalid)
            {
                PostponeAndRetry("a ward scan became invalid", now);
                return;
            }

            if (scan.NativePassComplete)
            {
                continue;
            }

            try
            {
                scan.AdvanceOnePass();
            }
            catch (Exception exception)
            {
                PostponeAndRetry("native ward iterator failed: " + exception.GetType().Name, now);
                return;
            }

            if (scan.IsInvalid)
            {
                PostponeAndRetry("a ward scan became invalid", now);
            }
            return;
        }

        ZDOID[] wardIds;
        bool copied;
        try
        {
            // duringCompletion skips the finished-flag check, because that flag is only set after
            // this snapshot and the recheck below succeed.
            copied = TryCopyObservedWardIds(out wardIds, true);
        }
        catch (Exception exception)
        {
            PostponeAndRetry("ward snapshot failed: " + exception.GetType().Name, now);
            return;
        }

        if (!copied)
        {
            PostponeAndRetry("ward records changed during scan", now);
            return;
        }
        // The catalogue is collected again and compared with the names used at the start; a
        // PrivateArea type added or removed mid-scan discards the whole pass.
        try
        {
            if (!ChestPaymentRegisteredWardCatalogue.TryCollect(_scene, out string[] finalNames,
                    out string recheckProblem))
            {
                PostponeAndRetry("PrivateArea catalogue changed: " + recheckProblem, now);
                return;
            }

            if (!ChestPaymentRegisteredWardCatalogue.SameNames(finalNames, _registeredWardNames))
            {
                PostponeAndRetry("registered PrivateArea types changed during scan", now);
                return;
            }
        }
        catch (Exception exception)
        {
            PostponeAndRetry("PrivateArea catalogue recheck failed: " + exception.GetType().Name, now);
            return;
        }

        // On success the refresh is scheduled and the problem memory cleared.
        _nativePassesFinished = true;
        _nextScanAt = now + RefreshIntervalSeconds;
        _lastReportedProblem = null;
        // Discovery is logged only when the distinct record count or the registered names differ
        // from the last logged pass.
        if (_lastReportedCount != wardIds.Length
            || !ChestPaymentRegisteredWardCatalogue.SameNames(_lastReportedWardNames, _registeredWardNames))
        {
            _lastReportedCount = wardIds.Length;
            _lastReportedWardNames = (string[])_registeredWardNames.Clone();
            Squirrel.LogWardDiscovery("native pass finished; registered root PrivateArea types="
                + _registeredWardNames.Length.ToString() + "; distinct observed ward records="
                + wardIds.Length.ToString()
                + "; all-protection/permission completeness=UNKNOWN; materialsRemoved=0");
        }
    }

    /// <summary>
    /// Merges ids from every scan into one list, keeping the first-seen order and dropping
    /// duplicates across prefabs. A single failing scan aborts the whole snapshot instead of
    /// returning a partial one.
    /// </summary>
    private static bool TryCopyObservedWardIds(out ZDOID[] observedIds, bool duringCompletion = false)
    {
        observedIds = null;
        if (!IsSameServerWorld()
            || (!duringCompletion && !_nativePassesFinished)
            || !_catalogueStarted || _registeredWardNames == null || Scans.Count != _registeredWardNames.Length)
        {
            return false;
        }

        HashSet<ZDOID> unique = new HashSet<ZDOID>();
        List<ZDOID> ordered = new List<ZDOID>();
        for (int index = 0; index < Scans.Count; index++)
        {
            if (!Scans[index].TryCopyObservedIds(out ZDOID[] current))
            {
                return false;
            }

            for (int currentIndex = 0; currentIndex < current.Length; currentIndex++)
            {
                if (unique.Add(current[currentIndex]))
                {
                    ordered.Add(current[currentIndex]);
                }
            }
        }

        observedIds = ordered.ToArray();
        return true;
    }

    /// <summary>
    /// Uses the default argument, so diagnostics only get ids after a finished, verified pass.
    /// </summary>
    internal static bool TryCopyObservedIdsForDiagnostics(out ZDOID[] observedIds)
    {
        return TryCopyObservedWardIds(out observedIds);
    }

    /// <summary>
    /// Any exception while reviewing becomes Unknown instead of reaching the caller.
    /// </summary>
    internal static KnownWardReview ReviewObservedWards(Vector3 chestPosition, long requesterPlayerId)
    {
        try
        {
            return ReviewObservedWardsCore(chestPosition, requesterPlayerId);
        }
        catch (Exception)
        {
            return KnownWardReview.Unknown;
        }
    }

    /// <summary>
    /// Decides only when every registered ward prefab is guard_stone; any other registered type
    /// makes the answer Unknown.
    /// </summary>
    private static KnownWardReview ReviewObservedWardsCore(Vector3 chestPosition, long requesterPlayerId)
    {
        if (requesterPlayerId == 0 || !TryCopyObservedWardIds(out ZDOID[] wardIds))
        {
            return KnownWardReview.Unknown;
        }

        for (int index = 0; index < _registeredWardNames.Length; index++)
        {
            if (!string.Equals(_registeredWardNames[index], "guard_stone",
                StringComparison.Ordinal))
            {
                return KnownWardReview.Unknown;
            }
        }

        // The first enabled covering ward that denies returns Blocked at once, even if earlier
        // records were incomplete. Otherwise any incomplete record turns the result into Unknown.
        bool incompleteObservation = false;
        for (int index = 0; index < wardIds.Length; index++)
        {
            ZDO wardZdo = _manager.GetZDO(wardIds[index]);
            if (wardZdo == null || !wardZdo.IsValid()
                || !ChestPaymentWardAccess.TryReadKnownWardEnabled(wardZdo, out bool enabled))
            {
                incompleteObservation = true;
                continue;
            }

            // Disabled wards are skipped before coverage or permission is read, so unreadable data
            // on them cannot make the result Unknown.
            if (!enabled)
            {
                continue;
            }

            if (!ChestPaymentWardAccess.TryCheckKnownWardCoverage(wardZdo, chestPosition, out bool covers))
            {
                incompleteObservation = true;
                continue;
            }

            if (!covers)
            {
                continue;
            }

            if (!ChestPaymentWardAccess.TryCheckKnownWardPermission(
                    wardZdo, requesterPlayerId, out bool permitted))
            {
                incompleteObservation = true;
                continue;
            }

            if (!permitted)
            {
                return KnownWardReview.BlockedByObservedWard;
            }
        }

        return incompleteObservation ? KnownWardReview.Unknown : KnownWardReview.NoObservedBlocker;
    }
}

/// <summary>
/// Gathers every ZDO of one ward prefab over several calls, tied to the session and prefab captured
/// when it was built. Nothing clears IsInvalid once set, so the index replaces the scan instead.
/// </summary>
internal sealed class ChestPaymentWardScan
{
    /// <summary>
    /// Exceeding this many gathered ZDOs invalidates the scan rather than letting the list grow
    /// without limit.
    /// </summary>
    private const int MaximumObservedRecords = 65536;

    private readonly string _prefabName;
    private readonly ZNet _network;
    private readonly ZDOMan _manager;
    private readonly ZNetScene _scene;
    private readonly GameObject _prefab;
    private readonly long _worldUid;
    /// <summary>
    /// Accumulates across passes together with _index, the cursor passed by reference to the
    /// iterative lookup.
    /// </summary>
    private readonly List<ZDO> _found = new List<ZDO>();

    private int _index;

    /// <summary>
    /// Failure does not throw; it sets IsInvalid when any session object is missing, the name is
    /// blank, the world id is 0, or the prefab has no PrivateArea.
    /// </summary>
    internal ChestPaymentWardScan(string prefabName)
    {
        _prefabName = prefabName;
        _network = ZNet.instance;
        _manager = ZDOMan.instance;
        _scene = ZNetScene.instance;
        _prefab = _scene != null && !string.IsNullOrWhiteSpace(_prefabName)
            ? _scene.GetPrefab(_prefabName)
            : null;
        _worldUid = _network != null ? _network.GetWorldUID() : 0L;
        IsInvalid = string.IsNullOrWhiteSpace(prefabName)
                    || _network == null
                    || !_network.IsServer()
                    || _manager == null
                    || _scene == null
                    || _prefab == null
                    || _prefab.GetComponent<PrivateArea>() == null
                    || _worldUid == 0;
    }

    internal bool NativePassComplete { get; private set; }

    internal bool IsInvalid { get; private set; }

    /// <summary>
    /// Also requires the prefab name to still resolve to the same GameObject, so a replaced prefab
    /// registration counts as a different world.
    /// </summary>
    private bool IsSameServerWorld()
    {
        ZNet current = ZNet.instance;
        return current != null
               && ReferenceEquals(current, _network)
               && current.IsServer()
               && current.GetWorldUID() == _worldUid
               && ReferenceEquals(ZDOMan.instance, _manager)
               && ReferenceEquals(ZNetScene.instance, _scene)
               && ReferenceEquals(_scene.GetPrefab(_prefabName), _prefab);
    }

    /// <summary>
    /// Drops gathered results along with the completion flag so nothing stale can be copied
    /// afterwards.
    /// </summary>
    private void Invalidate()
    {
        IsInvalid = true;
        NativePassComplete = false;
        _found.Clear();
    }

    internal void AdvanceOnePass()
    {
        if (IsInvalid || NativePassComplete)
        {
            return;
        }

        if (!IsSameServerWorld())
        {
            Invalidate();
            return;
        }

        // The returned flag becomes the completion state; _found and _index carry over so the next
        // call resumes where this one stopped.
        NativePassComplete = _manager.GetAllZDOsWithPrefabIterative(_prefabName, _found, ref _index);
        if (_found.Count > MaximumObservedRecords)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Looks up each gathered ZDO again by id and requires the same prefab object. A single
    /// removed, invalid or replaced record invalidates the whole scan, forcing a rescan instead of
    /// returning a partial list.
    /// </summary>
    internal bool TryCopyObservedIds(out ZDOID[] ids)
    {
        ids = null;
        if (IsInvalid || !NativePassComplete)
        {
            return false;
        }

        if (!IsSameServerWorld())
        {
            Invalidate();
            return false;
        }

        HashSet<ZDOID> unique = new HashSet<ZDOID>();
        List<ZDOID> ordered = new List<ZDOID>();
        for (int index = 0; index < _found.Count; index++)
        {
            ZDO seed = _found[index];
            if (seed == null || !seed.IsValid() || seed.m_uid.Equals(ZDOID.None))
            {
                Invalidate();
                return false;
            }

            ZDO current = _manager.GetZDO(seed.m_uid);
            GameObject currentPrefab = current != null && current.IsValid()
                ? _scene.GetPrefab(current.GetPrefab())
                : null;
            if (current == null || !current.IsValid() || !ReferenceEquals(currentPrefab, _prefab))
            {
                Invalidate();
                return false;
            }

            if (unique.Add(current.m_uid))
            {
                ordered.Add(current.m_uid);
            }
        }

        ids = ordered.ToArray();
        return true;
    }
}
