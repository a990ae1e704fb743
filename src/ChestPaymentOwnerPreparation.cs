/*
 * Keeps, on the chest owner's side, a bounded table of prepared payments keyed by transaction id
 * and participant index. Each entry holds the request, the exact allocation planned for it and the
 * captured preimage slices. TryPrepareGuest and TryPrepareLocalHost either plan and capture a new
 * entry or return an existing one with identical terms; TryGetPrepared reads an entry back after
 * rechecking its allocation, and TryRelease drops it. The prepare, lookup and release paths each
 * call Update first. Update clears the whole table when the network object, world uid or host
 * epoch changes, and prunes entries that have expired or whose host link is no longer current.
 */
namespace Hearthkeeper;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Authenticated owner-side preparation. It derives and stores one exact
/// contribution preimage per host request. Preparation never mutates.
/// </summary>
internal static class ChestPaymentOwnerPreparation
{
    /// <summary>
    /// Immutable record of one preparation. Network and ExpiresAt are captured at construction so
    /// IsLive can reject the entry once ZNet.instance is replaced or 20 seconds of real time have
    /// passed.
    /// </summary>
    internal sealed class PreparedPayment
    {
        internal readonly ChestPaymentService.ChestPrepareRequest Request;
        internal readonly ChestPaymentService.ExactOwnerAllocation Allocation;
        internal readonly ChestPaymentOwnerPreimage.Slice[] Preimages;
        internal readonly ZRpc HostConnection;
        internal readonly bool LocalHost;
        internal readonly ZNet Network;
        internal readonly float ExpiresAt;

        internal PreparedPayment(
            ChestPaymentService.ChestPrepareRequest request,
            ChestPaymentService.ExactOwnerAllocation allocation,
            ChestPaymentOwnerPreimage.Slice[] preimages,
            ZRpc hostConnection, bool localHost)
        {
            Request = request;
            Allocation = allocation;
            Preimages = preimages;
            HostConnection = hostConnection;
            LocalHost = localHost;
            Network = ZNet.instance;
            // Uses realtimeSinceStartup, so the 20-second lifetime does not depend on time scale;
            // IsLive treats now >= ExpiresAt as dead.
            ExpiresAt = Time.realtimeSinceStartup + 20f;
        }
    }

    /// <summary>
    /// TryPrepare refuses new keys once 64 entries are stored, but a repeated request for a key
    /// that already exists is still answered.
    /// </summary>
    private const int MaximumPreparedPayments = 64;
    private static readonly Dictionary<string, PreparedPayment> PreparedPayments
        = new Dictionary<string, PreparedPayment>(StringComparer.Ordinal);
    /// <summary>
    /// The context the table was filled under; if any of these three values differs from the
    /// current context, Update discards every entry.
    /// </summary>
    private static ZNet _observedNetwork;
    private static long _observedWorldUid;
    private static Guid _observedEpoch = Guid.Empty;

    /// <summary>
    /// For participant 3, the key is the transaction id as 32 hex digits ("N" format) followed by
    /// ":3", so one transaction can hold one entry per participant index.
    /// </summary>
    private static string MakeKey(Guid transactionId, int participantIndex)
        => transactionId.ToString("N") + ":" + participantIndex.ToString();

    /// <summary>
    /// Returns false with zeroed outputs when there is no network or world, when either value comes
    /// back zero or empty, or when a lookup throws.
    /// </summary>
    private static bool TryGetCurrentContext(out long worldUid, out Guid epoch)
    {
        worldUid = 0L; epoch = Guid.Empty;
        try
        {
            if (ZNet.instance == null || ZNet.instance.GetWorld() == null) return false;
            worldUid = ZNet.instance.GetWorldUID();
            epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            return worldUid != 0L && epoch != Guid.Empty;
        }
        catch { return false; }
    }

    internal static void Reset()
    {
        PreparedPayments.Clear();
        _observedNetwork = null;
        _observedWorldUid = 0L;
        _observedEpoch = Guid.Empty;
    }

    internal static void Update()
    {
        // Without a usable context no preparation can stay valid, so every entry and the observed
        // context are forgotten.
        if (!TryGetCurrentContext(out long worldUid, out Guid epoch))
        {
            Reset();
            return;
        }
        // Comparing the network object by reference catches a new ZNet instance even when the
        // world uid and epoch repeat.
        if (!ReferenceEquals(_observedNetwork, ZNet.instance)
            || _observedWorldUid != worldUid || _observedEpoch != epoch)
        {
            PreparedPayments.Clear();
            _observedNetwork = ZNet.instance;
            _observedWorldUid = worldUid;
            _observedEpoch = epoch;
        }
        // Keys are collected first and removed after the loop, because a Dictionary cannot be
        // modified while it is being enumerated.
        List<string> expired = null;
        // Only the cheap checks run during pruning; the allocation recheck is left to the lookup
        // paths.
        foreach (var pair in PreparedPayments)
            if (!IsLive(pair.Value, recheckAllocation: false))
                (expired ??= new List<string>()).Add(pair.Key);
        if (expired != null)
            for (int i = 0; i < expired.Count; i++) PreparedPayments.Remove(expired[i]);
    }

    /// <summary>
    /// A payment is live while its network object is current, its 20 seconds have not run out, and
    /// its request still names the current world and epoch. Its host side must also still hold:
    /// server authority for a local host, or, for a guest, the recorded connection must still be
    /// the current host connection. With recheckAllocation set, the service must also confirm the
    /// planned allocation and the preimage slices must still match; any exception counts as dead.
    /// </summary>
    private static bool IsLive(PreparedPayment payment, bool recheckAllocation)
    {
        if (payment == null || !ReferenceEquals(payment.Network, ZNet.instance)
            || Time.realtimeSinceStartup >= payment.ExpiresAt) return false;
        if (!TryGetCurrentContext(out long worldUid, out Guid epoch)) return false;
        if (payment.Request.Identity.WorldUid != worldUid
            || payment.Request.Identity.HostSessionEpoch != epoch) return false;
        if (payment.LocalHost)
        {
            if (!WarehouseAuthority.HasServerAuthority) return false;
        }
        else if (!ChestPaymentService.IsCurrentHostConnection(payment.HostConnection))
        {
            return false;
        }
        if (!recheckAllocation) return true;
        try
        {
            return ChestPaymentService.TryRecheckExactOwnerAllocation(
                       payment.Request, worldUid, epoch, payment.Allocation)
                   && ChestPaymentOwnerPreimage.StillMatches(
                       payment.Allocation, payment.Preimages);
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares two requests field by field: identity, chest, expected owner uid and revision,
    /// participant index, a 32-byte action digest compared byte by byte, and each allocation line's
    /// item name, amount, quality and world-level flag. Any null part, or a digest that is not
    /// exactly 32 bytes long, makes the terms differ.
    /// </summary>
    private static bool SameTerms(
        ChestPaymentService.ChestPrepareRequest first,
        ChestPaymentService.ChestPrepareRequest second)
    {
        if (first == null || second == null || first.Identity == null
            || second.Identity == null || first.Allocation == null
            || second.Allocation == null) return false;
        if (first.Identity.TransactionId != second.Identity.TransactionId
            || first.Identity.HostSessionEpoch != second.Identity.HostSessionEpoch
            || first.Identity.WorldUid != second.Identity.WorldUid
            || first.Identity.RequesterSessionUid != second.Identity.RequesterSessionUid
            || !first.ChestId.Equals(second.ChestId)
            || first.ExpectedOwnerUid != second.ExpectedOwnerUid
            || first.ExpectedOwnerRevision != second.ExpectedOwnerRevision
            || first.ParticipantIndex != second.ParticipantIndex
            || first.Allocation.Count != second.Allocation.Count) return false;
        byte[] firstDigest = first.CopyActionDigest();
        byte[] secondDigest = second.CopyActionDigest();
        if (firstDigest.Length != 32 || secondDigest.Length != 32) return false;
        for (int i = 0; i < 32; i++) if (firstDigest[i] != secondDigest[i]) return false;
        // Lines are compared by position, so the same items in a different order count as
        // different terms.
        for (int i = 0; i < first.Allocation.Count; i++)
        {
            var left = first.Allocation.GetLine(i);
            var right = second.Allocation.GetLine(i);
            if (left.ItemName != right.ItemName || left.Amount != right.Amount
                || left.ItemQuality != right.ItemQuality
                || left.MatchWorldLevel != right.MatchWorldLevel) return false;
        }
        return true;
    }

    internal static bool TryPrepareGuest(
        ZRpc hostConnection, ChestPaymentService.ChestPrepareRequest request,
        out PreparedPayment prepared)
        => TryPrepare(hostConnection, request, false, out prepared);

    internal static bool TryPrepareLocalHost(
        ChestPaymentService.ChestPrepareRequest request, out PreparedPayment prepared)
        => TryPrepare(null, request, true, out prepared);

    private static bool TryPrepare(
        ZRpc hostConnection, ChestPaymentService.ChestPrepareRequest request,
        bool localHost, out PreparedPayment prepared)
    {
        prepared = null;
        // Pruning runs first so that an expired entry under the same key is neither returned as
        // existing nor counted toward the cap.
        Update();
        if (request == null || request.Identity == null
            || !TryGetCurrentContext(out long worldUid, out Guid epoch)) return false;
        if (request.Identity.WorldUid != worldUid
            || request.Identity.HostSessionEpoch != epoch) return false;
        if (localHost)
        {
            if (!WarehouseAuthority.HasServerAuthority) return false;
        }
        else if (!ChestPaymentService.IsCurrentHostConnection(hostConnection))
        {
            return false;
        }

        string key = MakeKey(
            request.Identity.TransactionId, request.ParticipantIndex);
        // A repeated request succeeds only if the terms, the host kind and the connection object
        // all match and the stored payment passes the full recheck. Otherwise the request is
        // refused, and the stored entry is not replaced.
        if (PreparedPayments.TryGetValue(key, out PreparedPayment existing))
        {
            if (!SameTerms(existing.Request, request)
                || existing.LocalHost != localHost
                || !ReferenceEquals(existing.HostConnection, hostConnection)
                || !IsLive(existing, true)) return false;
            prepared = existing;
            return true;
        }
        if (PreparedPayments.Count >= MaximumPreparedPayments) return false;
        // Only one preparation per chest may exist across all transactions, so two transactions
        // cannot both reserve from the same chest.
        foreach (PreparedPayment other in PreparedPayments.Values)
            if (other.Request.ChestId.Equals(request.ChestId)) return false;

        ChestPaymentService.ExactOwnerAllocation allocation;
        try
        {
            // Local hosts and guests plan through different service calls; a throw counts as a
            // failed plan.
            bool planned = localHost
                ? ChestPaymentService.TryPlanLocalHostAllocation(
                    request, worldUid, epoch, out allocation)
                : ChestPaymentService.TryPlanGuestOwnerAllocation(
                    hostConnection, request, worldUid, epoch,
                    out allocation);
            if (!planned || allocation == null) return false;
        }
        catch { return false; }
        ChestPaymentOwnerPreimage.Slice[] preimages;
        // Preimages are captured after planning so that IsLive can later check the allocation
        // against them.
        if (!ChestPaymentOwnerPreimage.TryCapture(allocation, out preimages))
            return false;
        prepared = new PreparedPayment(
            request, allocation, preimages, hostConnection, localHost);
        PreparedPayments.Add(key, prepared);
        return true;
    }

    /// <summary>
    /// Looks an entry up by key, then requires the same host kind, the same connection object, the
    /// same terms and a full liveness check including the allocation recheck. On any failure it
    /// returns false and prepared stays null.
    /// </summary>
    internal static bool TryGetPrepared(
        ChestPaymentService.ChestPrepareRequest request,
        ZRpc hostConnection, bool localHost,
        out PreparedPayment prepared)
    {
        prepared = null;
        Update();
        if (request == null || request.Identity == null) return false;
        string key = MakeKey(
            request.Identity.TransactionId, request.ParticipantIndex);
        if (!PreparedPayments.TryGetValue(key, out PreparedPayment existing)
            || existing.LocalHost != localHost
            || !ReferenceEquals(existing.HostConnection, hostConnection)
            || !SameTerms(existing.Request, request)
            || !IsLive(existing, true)) return false;
        prepared = existing;
        return true;
    }

    /// <summary>
    /// Runs Update first, so an expired entry is already gone. Otherwise release requires matching
    /// terms but no allocation recheck, and it returns true only when an entry was actually
    /// removed.
    /// </summary>
    internal static bool TryRelease(
        ChestPaymentService.ChestPrepareRequest request,
        ZRpc hostConnection, bool localHost)
    {
        if (request == null || request.Identity == null) return false;
        Update();
        string key = MakeKey(
            request.Identity.TransactionId, request.ParticipantIndex);
        if (!PreparedPayments.TryGetValue(key, out PreparedPayment existing)
            || existing.LocalHost != localHost
            || !ReferenceEquals(existing.HostConnection, hostConnection)
            || !SameTerms(existing.Request, request)) return false;
        // A local release needs server authority, and a guest release is accepted only from the
        // current host connection.
        if (localHost)
        {
            if (!WarehouseAuthority.HasServerAuthority) return false;
        }
        else if (!ChestPaymentService.IsCurrentHostConnection(hostConnection))
            return false;
        return PreparedPayments.Remove(key);
    }
}
