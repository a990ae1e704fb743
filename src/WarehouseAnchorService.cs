/*
 * Tracks which loaded workbench governs each point, such as a chest position, by stamping each
 * workbench's ZDO with an establishment tick value and choosing the eldest established one within
 * range. Harmony hooks on piece load, unload and placement keep a shared list of loaded
 * workbenches current, and each change re-arms a quiet window and drops the per-frame sector
 * cache. Once registrations have stayed quiet for the window, the server assigns synthetic values
 * to workbenches that have none. On the server, the chosen loaded anchor is cross-checked against
 * every saved workbench ZDO in the surrounding zone sectors before it is returned.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

// The server decides which workbench governs a chest. Placing a workbench records a
// timestamp on its ZDO; replication preserves it, so every peer resolves the eldest
// workbench in a chest's vicinity. Workbenches from older saves that lack a timestamp
// receive a synthetic value on the server.
internal static class WarehouseAnchorService
{
    /// <summary>
    /// Matched ordinally and exactly against the object name with any trailing "(Clone)" removed,
    /// so renamed or variant prefabs are not workbenches here.
    /// </summary>
    private const string WorkbenchPrefab = "piece_workbench";
    /// <summary>
    /// Measured in unscaled time. Each registration within this window restarts it, so the quiet
    /// period is counted from the last registration.
    /// </summary>
    private const float LegacyRegistrationQuietSeconds = 2f;
    private const string KeyEstablished = "ZallaTra.Hearthkeeper.warehouse_established_v3";

    /// <summary>
    /// Kept free of duplicates by RegisterWorkbench. Every reader re-checks eligibility, which
    /// catches entries whose Unity object has since been destroyed.
    /// </summary>
    private static readonly List<Piece> LoadedWorkbenches = new();
    private static bool _legacyEstablishmentPending;
    private static float _lastWorldObjectRegistrationTime;
    /// <summary>
    /// Falls back to 100 world units while the config entry is not yet bound.
    /// </summary>
    private static float WarehouseRadius =>
        HearthkeeperPlugin.WarehouseAnchorRange?.Value ?? 100f;

    internal static void RegisterWorkbench(Piece piece)
    {
        if (!IsEligibleWorkbench(piece) || LoadedWorkbenches.Contains(piece)) return;
        LoadedWorkbenches.Add(piece);
        NoteWorldObjectRegistration();
    }

    internal static void UnregisterWorkbench(Piece piece)
    {
        if (piece == null) return;
        // Notes a change only when something was actually removed, so unloading unrelated pieces
        // does not restart the quiet window.
        if (LoadedWorkbenches.Remove(piece)) NoteWorldObjectRegistration();
    }

    // Legacy establishment waits until workbench registrations have stayed quiet for a
    // short while. Any change also drops the cached saved-workbench lookups.
    internal static void NoteWorldObjectRegistration()
    {
        _legacyEstablishmentPending = true;
        _lastWorldObjectRegistrationTime = Time.unscaledTime;
        SavedWorkbenchesBySector.Clear();
        // Resetting the frame marker forces a rebuild on the next lookup even within the same
        // frame, because -1 never equals a real frame count.
        _savedWorkbenchCacheFrame = -1;
    }

    /// <summary>
    /// For example, with the last registration at 10.0 s, this is false at 11.5 s and true from
    /// 12.0 s on.
    /// </summary>
    internal static bool IsWorldObjectRegistrationSettled() =>
        !_legacyEstablishmentPending ||
        Time.unscaledTime - _lastWorldObjectRegistrationTime >= LegacyRegistrationQuietSeconds;

    internal static void UpdateLegacyEstablishment()
    {
        // While this returns early, the pending flag stays set, so establishment still happens
        // once server authority and the enabled setting both hold.
        if (!_legacyEstablishmentPending || !WarehouseAuthority.HasServerAuthority ||
            HearthkeeperPlugin.Enabled == null || !HearthkeeperPlugin.Enabled.Value) return;
        if (Time.unscaledTime - _lastWorldObjectRegistrationTime < LegacyRegistrationQuietSeconds) return;
        // Cleared before the work runs, so only a later registration re-arms another pass.
        _legacyEstablishmentPending = false;
        EstablishLegacyWorkbenches();
        LogCurrentAssignments();
    }

    internal static bool IsEligibleWorkbench(Piece piece)
    {
        if (piece == null || piece.gameObject == null) return false;
        return string.Equals(PrefabName(piece.gameObject), WorkbenchPrefab, StringComparison.Ordinal);
    }

    internal static void OnWorkbenchPlaced(Piece piece)
    {
        if (!IsEligibleWorkbench(piece)) return;
        var view = GetView(piece);
        // Only the ZDO owner writes the stamp. A value that is already positive is never
        // overwritten.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        if (zdo == null) return;
        if (zdo.GetLong(KeyEstablished, 0L) > 0L) return;
        if (ZNet.instance == null) return;
        // DateTime ticks count 100 ns steps from year one, so real values dwarf the legacy ceiling
        // of one million.
        var established = ZNet.instance.GetTime().Ticks;
        if (established <= 0L) return;
        zdo.Set(KeyEstablished, established);
        Squirrel.LogWarehouseAnchorEstablished(piece, established, "new placement", CountEligibleChests(piece));
    }

    internal static bool TryGetEstablished(Piece piece, out long established)
    {
        established = 0L;
        if (!IsEligibleWorkbench(piece)) return false;
        var view = GetView(piece);
        if (view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        if (zdo == null) return false;
        established = zdo.GetLong(KeyEstablished, 0L);
        return established > 0L;
    }

    internal static bool TryGetAnchorId(Piece piece, out ZDOID anchorId)
    {
        anchorId = ZDOID.None;
        if (!IsEligibleWorkbench(piece)) return false;
        var view = GetView(piece);
        if (view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        if (zdo == null || zdo.m_uid == ZDOID.None) return false;
        anchorId = zdo.m_uid;
        return true;
    }

    internal static List<Piece> LoadedEstablishedAnchors()
    {
        var anchors = new List<Piece>();
        for (var i = 0; i < LoadedWorkbenches.Count; i++)
        {
            var candidate = LoadedWorkbenches[i];
            if (IsEligibleWorkbench(candidate) && TryGetEstablished(candidate, out _))
                anchors.Add(candidate);
        }
        // The filter above keeps only established workbenches, so in practice this orders by ticks
        // ascending, eldest first, with equal ticks ordered by ComparePosition.
        anchors.Sort((left, right) =>
        {
            var leftSet = TryGetEstablished(left, out var leftTicks);
            var rightSet = TryGetEstablished(right, out var rightTicks);
            if (!leftSet && !rightSet) return ComparePosition(left.transform.position, right.transform.position);
            if (!leftSet) return 1;
            if (!rightSet) return -1;
            var comparison = leftTicks.CompareTo(rightTicks);
            return comparison == 0
                ? ComparePosition(left.transform.position, right.transform.position)
                : comparison;
        });
        return anchors;
    }

    /// <summary>
    /// Holds only workbench ZDOs per zone sector. It lives at most one frame and is also dropped on
    /// any registration change.
    /// </summary>
    private static readonly Dictionary<Vector2s, List<ZDO>> SavedWorkbenchesBySector = new();
    private static int _savedWorkbenchCacheFrame = -1;

    private static bool TryReadSavedWorkbench(ZDO zdo, out Vector3 position, out long established)
    {
        position = Vector3.zero;
        established = 0L;
        if (zdo == null || !zdo.IsValid()) return false;
        // Identifies workbenches by comparing the ZDO's prefab hash with the stable hash of the
        // prefab name, which works without a loaded GameObject.
        if (zdo.GetPrefab() != WorkbenchPrefab.GetStableHashCode()) return false;
        position = zdo.GetPosition();
        established = zdo.GetLong(KeyEstablished, 0L);
        return true;
    }

    private static List<ZDO> GetSavedWorkbenchesInSector(Vector2s sector)
    {
        if (SavedWorkbenchesBySector.TryGetValue(sector, out var cached)) return cached;
        var objects = new List<ZDO>();
        // Gathers this single sector's objects from ZDOMan, then keeps only those that read as
        // workbenches.
        ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, false), objects, null);
        cached = new List<ZDO>();
        for (var i = 0; i < objects.Count; i++)
        {
            if (TryReadSavedWorkbench(objects[i], out _, out _)) cached.Add(objects[i]);
        }
        SavedWorkbenchesBySector.Add(sector, cached);
        return cached;
    }

    private static bool TryCollectSavedWorkbenchesNear(Vector3 point, List<ZDO> results)
    {
        if (results == null) return false;
        results.Clear();
        if (!WarehouseAuthority.HasServerAuthority || ZDOMan.instance == null || ZoneSystem.instance == null)
            return false;
        if (_savedWorkbenchCacheFrame != Time.frameCount)
        {
            SavedWorkbenchesBySector.Clear();
            _savedWorkbenchCacheFrame = Time.frameCount;
        }
        var radius = WarehouseRadius;
        // These two zones span the square around the point. The circular test below then discards
        // sector hits in the square's corners.
        var lowerZone = ZoneSystem.GetZone(new Vector3(point.x - radius, point.y, point.z - radius));
        var upperZone = ZoneSystem.GetZone(new Vector3(point.x + radius, point.y, point.z + radius));
        var maxDistanceSq = radius * radius;
        for (var zoneX = lowerZone.x; zoneX <= upperZone.x; zoneX++)
        {
            for (var zoneY = lowerZone.y; zoneY <= upperZone.y; zoneY++)
            {
                var sector = new Vector2s(zoneX, zoneY);
                var savedWorkbenches = GetSavedWorkbenchesInSector(sector);
                for (var i = 0; i < savedWorkbenches.Count; i++)
                {
                    if (!TryReadSavedWorkbench(savedWorkbenches[i], out var position, out _)) continue;
                    if ((position - point).sqrMagnitude > maxDistanceSq) continue;
                    results.Add(savedWorkbenches[i]);
                }
            }
        }
        // Returns true even when nothing was found. False means the lookup could not run at all.
        return true;
    }

    private static bool IsAuthoritativeLoadedAnchor(Piece candidate, Vector3 point, long candidateEstablished)
    {
        if (candidate == null) return false;
        if (!TryGetAnchorId(candidate, out var candidateId)) return false;

        // Rechecks the saved ZDO state of every workbench in range, loaded or not,
        // so an elder or not yet established workbench is never overlooked.
        var savedWorkbenches = new List<ZDO>();
        if (!TryCollectSavedWorkbenchesNear(point, savedWorkbenches)) return false;
        var sawCandidate = false;
        for (var i = 0; i < savedWorkbenches.Count; i++)
        {
            var savedWorkbench = savedWorkbenches[i];
            // Any workbench within range that has no stamp yet blocks the candidate, so no anchor
            // is confirmed until migration has stamped every nearby workbench.
            if (!TryReadSavedWorkbench(savedWorkbench, out var position, out var established)) return false;
            if (established <= 0L) return false;
            if (savedWorkbench.m_uid == candidateId)
            {
                sawCandidate = true;
                continue;
            }
            // For example, a candidate stamped 5000 loses to a saved neighbour stamped 4990.
            if (established < candidateEstablished) return false;
            if (established == candidateEstablished &&
                ComparePosition(position, candidate.transform.position) < 0)
                return false;
        }
        // False when the candidate's own ZDO was not found among the saved workbenches near the
        // point.
        return sawCandidate;
    }

    // The governing anchor is the established workbench with the eldest timestamp
    // among those within range and loaded. Ties break by world position, so all
    // peers agree about status output even across a clock collision.
    internal static Piece GetGoverningAnchor(Vector3 point)
    {
        Piece best = null;
        // Starting at long.MaxValue lets the first established candidate win through the strict
        // less-than test.
        var bestTicks = long.MaxValue;
        var radiusSq = WarehouseRadius * WarehouseRadius;

        for (var i = 0; i < LoadedWorkbenches.Count; i++)
        {
            var candidate = LoadedWorkbenches[i];
            if (!IsEligibleWorkbench(candidate)) continue;
            if ((candidate.transform.position - point).sqrMagnitude > radiusSq) continue;
            if (!TryGetEstablished(candidate, out var established)) continue;

            if (established < bestTicks)
            {
                best = candidate;
                bestTicks = established;
            }
            else if (established == bestTicks && (best == null ||
                     ComparePosition(candidate.transform.position, best.transform.position) < 0))
            {
                best = candidate;
            }
        }
        // Only the server cross-checks. When the check fails, the result is null rather than the
        // next loaded workbench, so chests stay ungoverned until all nearby saved workbenches
        // agree. Clients rely on the loaded list alone.
        if (best != null && WarehouseAuthority.HasServerAuthority &&
            !IsAuthoritativeLoadedAnchor(best, point, bestTicks)) return null;
        return best;
    }

    internal static bool IsGovernedBy(Piece workbench, Vector3 point)
    {
        if (workbench == null) return false;
        var radiusSq = WarehouseRadius * WarehouseRadius;
        // The distance test returns early for far workbenches without running the full anchor
        // resolution.
        if ((workbench.transform.position - point).sqrMagnitude > radiusSq) return false;
        return GetGoverningAnchor(point) == workbench;
    }

    internal static void LogCurrentAssignments()
    {
        // Checked first so that no anchor resolution runs when these diagnostics are off.
        if (!Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticServerAuthority)) return;
        var chests = ContainerRegistry.All();
        for (var i = 0; i < chests.Count; i++)
        {
            if (chests[i] == null || !ContainerRegistry.IsEligibleForServerAutomation(chests[i], true)) continue;
            var anchor = GetGoverningAnchor(chests[i].transform.position);
            Squirrel.LogWarehouseAnchorAssignment(chests[i], anchor);
        }
    }

    // On the server, every loaded and owned workbench without an established value
    // receives a synthetic legacy value derived from the chests around it.
    internal static void EstablishLegacyWorkbenches()
    {
        if (!WarehouseAuthority.HasServerAuthority || ZNet.instance == null) return;
        Squirrel.LogServerAuthorityState("legacy anchor establishment");
        for (var i = 0; i < LoadedWorkbenches.Count; i++)
        {
            var workbench = LoadedWorkbenches[i];
            if (!IsEligibleWorkbench(workbench)) continue;
            if (TryGetEstablished(workbench, out _)) continue;
            var view = GetView(workbench);
            if (view == null || !view.IsValid() || !view.IsOwner()) continue;
            var zdo = view.GetZDO();
            // Re-reads the raw ZDO value from the owner's view before writing, so an existing
            // stamp is never replaced.
            if (zdo == null || zdo.GetLong(KeyEstablished, 0L) > 0L) continue;

            var eligibleChests = CountEligibleChests(workbench);
            var established = LegacyEstablishedValue(eligibleChests);
            zdo.Set(KeyEstablished, established);
            Squirrel.LogWarehouseAnchorEstablished(workbench, established, "legacy migration", eligibleChests);
        }
    }

    // Legacy values lie far below any real timestamp, so legacy workbenches stay
    // elder than new placements. More chests in range give an elder value.
    private const long LegacySyntheticCeiling = 1000000L;

    private static long LegacyEstablishedValue(int eligibleChests)
    {
        // Clamping keeps the result between 1 and 1,000,000, so it always counts as established.
        // For example, three chests give 999,997, no chests give 1,000,000, and a count of 999,999
        // or more gives 1.
        var eligible = Math.Max(0, Math.Min(eligibleChests, 999999));
        return LegacySyntheticCeiling - eligible;
    }

    private static int CountEligibleChests(Piece workbench)
    {
        if (workbench == null) return 0;
        var radiusSq = WarehouseRadius * WarehouseRadius;
        var count = 0;
        var chests = ContainerRegistry.All();
        for (var i = 0; i < chests.Count; i++)
        {
            if (chests[i] == null || !ContainerRegistry.IsEligibleForServerAutomation(chests[i], true)) continue;
            // Chests are counted around the workbench's own position using the same radius that
            // governs them.
            if ((chests[i].transform.position - workbench.transform.position).sqrMagnitude > radiusSq) continue;
            count++;
        }
        return count;
    }

    private static ZNetView GetView(Piece piece)
    {
        if (piece == null) return null;
        var view = piece.GetComponent<ZNetView>();
        // Falls back to a ZNetView on a parent when the piece's own object has none.
        return view != null ? view : piece.GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Orders positions by x, then z, then y. The smaller position wins ties, so every peer breaks
    /// them the same way.
    /// </summary>
    private static int ComparePosition(Vector3 a, Vector3 b)
    {
        var comparison = a.x.CompareTo(b.x);
        if (comparison != 0) return comparison;
        comparison = a.z.CompareTo(b.z);
        return comparison != 0 ? comparison : a.y.CompareTo(b.y);
    }

    internal static string PrefabName(GameObject gameObject)
    {
        if (gameObject == null) return string.Empty;
        var name = gameObject.name ?? string.Empty;
        const string suffix = "(Clone)";
        // For example, "piece_workbench(Clone)" becomes "piece_workbench". Only one trailing
        // suffix is removed.
        return name.EndsWith(suffix, StringComparison.Ordinal)
            ? name.Substring(0, name.Length - suffix.Length)
            : name;
    }
}

// Workbenches join the anchor list when they load and leave it when they go; one the local player
// has just built is stamped as established now.
[HarmonyPatch]
internal static class WarehouseAnchorPatches
{
    /// <summary>
    /// Runs for every piece. RegisterWorkbench ignores anything that is not a workbench.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    [HarmonyPostfix]
    private static void Loaded(Piece __instance) => WarehouseAnchorService.RegisterWorkbench(__instance);

    /// <summary>
    /// As a prefix it runs before the original OnDestroy, while the piece is still a live object to
    /// match against the list.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    [HarmonyPrefix]
    private static void Unloaded(Piece __instance) => WarehouseAnchorService.UnregisterWorkbench(__instance);

    /// <summary>
    /// Harmony binds this parameter by the name of the patched method's argument. OnWorkbenchPlaced
    /// ignores any piece without a valid view owned locally.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    [HarmonyPostfix]
    private static void Placed(Piece piece) => WarehouseAnchorService.OnWorkbenchPlaced(piece);
}
