/*
 * Carries preparation between the host and remote chest owners over three RPCs. On the host,
 * TrySendOwnerPreparation registers one pending entry per transaction and participant and sends
 * the request. Update resends unanswered entries every 2 seconds and drops entries after 20
 * seconds or when the owner peer stops being ready. OnOwnerPrepareReply records a matching answer,
 * which TryGetPreparationAnswer reads and TryCancelOwnerPreparation withdraws. On a guest,
 * OnOwnerPrepareRequest prepares through ChestPaymentOwnerPreparation and replies, and
 * OnOwnerPrepareCancel releases that preparation.
 */
namespace Hearthkeeper;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Host-to-authenticated-owner two-phase preparation. Answers carry only the
/// exact request identity, terms digest and prepared flag; authority never leaves
/// the host. The existing 4 KiB request packet shape is reused unchanged.
/// </summary>
internal static class ChestPaymentPrepareProtocol
{
    internal const string PrepareRequestRpc = "HK.Payment.v1.PrepareRequest";
    internal const string PrepareReplyRpc = "HK.Payment.v1.PrepareReply";
    internal const string PrepareCancelRpc = "HK.Payment.v1.PrepareCancel";
    private const int ProtocolVersion = 1;
    /// <summary>
    /// Replies larger than this are not written, and incoming replies larger than this are ignored.
    /// </summary>
    private const int MaximumPacketBytes = 4096;
    /// <summary>
    /// Caps outstanding host requests; new keys beyond 64 are refused.
    /// </summary>
    private const int MaximumPending = 64;
    private const float LifetimeSeconds = 20f;
    /// <summary>
    /// Resend interval for unanswered requests. With sends at 0, 2, 4 … 18 seconds inside the
    /// 20-second lifetime, a request is sent at most ten times.
    /// </summary>
    private const float RetrySeconds = 2f;

    /// <summary>
    /// NextSendTime is first set by the send inside TrySendOwnerPreparation; Answered and Prepared
    /// are set only by a matching reply.
    /// </summary>
    private sealed class PendingPreparation
    {
        internal readonly ChestPaymentService.ChestPrepareRequest Request;
        internal readonly ZRpc OwnerConnection;
        internal readonly float ExpiresAt;
        internal float NextSendTime;
        internal bool Answered;
        internal bool Prepared;

        internal PendingPreparation(
            ChestPaymentService.ChestPrepareRequest request, ZRpc ownerConnection)
        {
            Request = request;
            OwnerConnection = ownerConnection;
            ExpiresAt = Time.realtimeSinceStartup + LifetimeSeconds;
        }
    }

    private static readonly Dictionary<string, PendingPreparation> Pending
        = new Dictionary<string, PendingPreparation>(StringComparer.Ordinal);
    private static ZNet _observedNetwork;
    private static long _observedWorldUid;
    private static Guid _observedEpoch = Guid.Empty;

    private static string MakeKey(Guid transactionId, int participantIndex)
        => transactionId.ToString("N") + ":" + participantIndex.ToString();

    internal static void Reset()
    {
        Pending.Clear();
        _observedNetwork = null;
        _observedWorldUid = 0L;
        _observedEpoch = Guid.Empty;
    }

    private static bool TryGetContext(out long worldUid, out Guid epoch)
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

    /// <summary>
    /// Only the server keeps pending entries; on a client, or when no context is available, the
    /// table is emptied. A change of network object, world uid or epoch also clears it.
    /// </summary>
    internal static void Update()
    {
        ZNet network = ZNet.instance;
        if (network == null || !network.IsServer()
            || !TryGetContext(out long worldUid, out Guid epoch))
        {
            Reset();
            return;
        }
        if (_observedNetwork != network || _observedWorldUid != worldUid || _observedEpoch != epoch)
        {
            Pending.Clear();
            _observedNetwork = network;
            _observedWorldUid = worldUid;
            _observedEpoch = epoch;
        }
        float now = Time.realtimeSinceStartup;
        List<string> expired = null;
        foreach (var pair in Pending)
        {
            PendingPreparation preparation = pair.Value;
            // An entry is dropped when it expires or its owner peer is no longer ready. Answered
            // entries otherwise stay until expiry so their answer can still be polled.
            if (now >= preparation.ExpiresAt
                || !ChestPaymentService.IsPaymentPeerReady(preparation.OwnerConnection))
            {
                (expired ??= new List<string>()).Add(pair.Key);
                continue;
            }
            // Only unanswered entries are resent, and an entry whose resend fails is dropped.
            if (!preparation.Answered && now >= preparation.NextSendTime
                && !SendPreparation(preparation, now))
                (expired ??= new List<string>()).Add(pair.Key);
        }
        if (expired != null)
            for (int i = 0; i < expired.Count; i++) Pending.Remove(expired[i]);
    }

    /// <summary>
    /// Host side. Registers one request and delivers it until the authenticated
    /// stacked owner answers. Re-registering the same request retains the answer.
    /// </summary>
    internal static bool TrySendOwnerPreparation(
        ZRpc ownerConnection, ChestPaymentService.ChestPrepareRequest request)
    {
        // The owner connection must resolve to the peer whose uid the request expects, and the
        // request must name the current world and epoch.
        Update();
        if (request == null || request.Identity == null
            || !ChestPaymentService.IsPaymentPeerReady(ownerConnection)
            || !ChestPaymentService.TryResolveRequestingPeer(ownerConnection, out ZNetPeer owner)
            || !TryGetContext(out long worldUid, out Guid epoch))
            return false;
        if (request.ExpectedOwnerUid != owner.m_uid
            || request.Identity.WorldUid != worldUid
            || request.Identity.HostSessionEpoch != epoch)
            return false;

        string key = MakeKey(request.Identity.TransactionId, request.ParticipantIndex);
        // Re-registering returns true only for the very same request and connection objects,
        // keeping the existing entry and its answer. A different object under the same key is
        // refused.
        if (Pending.TryGetValue(key, out PendingPreparation existing))
            return ReferenceEquals(existing.Request, request)
                && ReferenceEquals(existing.OwnerConnection, ownerConnection);
        if (Pending.Count >= MaximumPending) return false;

        PendingPreparation preparation
            = new PendingPreparation(request, ownerConnection);
        float now = Time.realtimeSinceStartup;
        // The entry is added only after the first send succeeds, so a failed send leaves nothing
        // pending.
        if (!SendPreparation(preparation, now)) return false;
        Pending.Add(key, preparation);
        return true;
    }

    /// <summary>
    /// Reuses the quote request encoding as the payload. After a successful invoke it schedules the
    /// next resend 2 seconds later; a failed write or a throw returns false.
    /// </summary>
    private static bool SendPreparation(
        PendingPreparation preparation, float now)
    {
        if (!ChestPaymentQuoteProtocol.TryWriteQuoteRequest(
                preparation.Request, out ZPackage package))
            return false;
        try
        {
            preparation.OwnerConnection.Invoke(PrepareRequestRpc, new object[] { package });
            preparation.NextSendTime = now + RetrySeconds;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Guest side. Only the current host connection may request preparation; the
    /// payload proves its own terms and the resulting answer is bound to that
    /// same host connection, world and host epoch.
    /// </summary>
    internal static void OnOwnerPrepareRequest(ZRpc connection, ZPackage package)
    {
        // Ignored unless this process is a client and the sender is its current host connection.
        if (connection == null || !connection.IsConnected()
            || ZNet.instance == null || ZNet.instance.IsServer()
            || !ChestPaymentService.IsCurrentHostConnection(connection)) return;
        if (!ChestPaymentQuoteProtocol.TryReadQuoteRequest(
                package, out ChestPaymentService.ChestPrepareRequest request)) return;
        // A request that names another world or epoch is dropped with no reply, so the host only
        // sees silence.
        if (!TryGetContext(out long worldUid, out Guid epoch)
            || request.Identity.WorldUid != worldUid
            || request.Identity.HostSessionEpoch != epoch) return;
        // Any failure or exception during preparation is reported as prepared=false, which the
        // host round treats as a rejection. Resends of the same request reach the repeat path in
        // TryPrepareGuest.
        bool prepared = false;
        try
        {
            prepared = ChestPaymentOwnerPreparation.TryPrepareGuest(
                connection, request, out _);
        }
        catch { prepared = false; }
        if (!TryWriteReply(request, prepared, out ZPackage reply)) return;
        try { connection.Invoke(PrepareReplyRpc, new object[] { reply }); }
        catch { }
    }

    /// <summary>
    /// Writes the version, the transaction id and epoch as "N" strings, the world uid, chest id,
    /// participant index, the flag and finally the digest; OnOwnerPrepareReply reads the fields in
    /// the same order.
    /// </summary>
    private static bool TryWriteReply(
        ChestPaymentService.ChestPrepareRequest request, bool prepared, out ZPackage package)
    {
        package = null;
        if (request == null || request.Identity == null) return false;
        ZPackage current = new ZPackage();
        current.Write(ProtocolVersion);
        current.Write(request.Identity.TransactionId.ToString("N"));
        current.Write(request.Identity.HostSessionEpoch.ToString("N"));
        current.Write(request.Identity.WorldUid);
        current.Write(request.ChestId);
        current.Write(request.ParticipantIndex);
        current.Write(prepared);
        current.Write(request.CopyActionDigest());
        if (current.Size() > MaximumPacketBytes) return false;
        package = current;
        return true;
    }

    /// <summary>
    /// Host-only. The reply must come from the exact connection and match every
    /// identity field plus the terms digest bound to its outstanding request.
    /// </summary>
    internal static void OnOwnerPrepareReply(ZRpc connection, ZPackage package)
    {
        // Packets shorter than 8 bytes are rejected before any parsing.
        if (!ChestPaymentService.IsPaymentPeerReady(connection)
            || package == null || package.Size() > MaximumPacketBytes
            || package.Size() < 8) return;
        try
        {
            if (package.ReadInt() != ProtocolVersion) return;
            if (!Guid.TryParseExact(package.ReadString(), "N", out Guid transactionId)
                || !Guid.TryParseExact(package.ReadString(), "N", out Guid hostEpoch)) return;
            long worldUid = package.ReadLong();
            ZDOID chestId = package.ReadZDOID();
            int participantIndex = package.ReadInt();
            bool prepared = package.ReadBool();
            // The digest length prefix must be 32, and no bytes may remain after the digest.
            if (package.ReadInt() != 32) return;
            byte[] digest = package.ReadByteArray(32);
            if (digest.Length != 32
                || package.GetPos() != package.Size()) return;

            string key = MakeKey(transactionId, participantIndex);
            // The first accepted reply wins: a key that is unknown, already answered or tied to a
            // different connection object is ignored.
            if (!Pending.TryGetValue(key, out PendingPreparation preparation)
                || preparation.Answered
                || !ReferenceEquals(preparation.OwnerConnection, connection)) return;
            var request = preparation.Request;
            // The transaction id and participant index are already matched through the key; the
            // epoch, world, chest and digest are checked here against the stored request.
            if (request.Identity.HostSessionEpoch != hostEpoch
                || request.Identity.WorldUid != worldUid
                || !request.ChestId.Equals(chestId)) return;
            byte[] expectedDigest = request.CopyActionDigest();
            for (int i = 0; i < 32; i++)
                if (expectedDigest[i] != digest[i]) return;
            // Only a fully matching reply gets here, and a false flag is recorded as well so the
            // round can reject. A reply that throws while being read is dropped.
            preparation.Answered = true;
            preparation.Prepared = prepared;
        }
        catch { }
    }

    /// <summary>
    /// Non-blocking compensation poll. True with prepared=false is the proven
    /// owner rejection. False always means silence/timeout, not rejection.
    /// </summary>
    internal static bool TryGetPreparationAnswer(
        Guid transactionId, int participantIndex, out bool prepared)
    {
        // Update runs first, so an entry past its 20 seconds is already gone and reads as no
        // answer.
        prepared = false;
        Update();
        string key = MakeKey(transactionId, participantIndex);
        if (!Pending.TryGetValue(key, out PendingPreparation preparation)
            || !preparation.Answered) return false;
        prepared = preparation.Prepared;
        return true;
    }

    /// <summary>
    /// Only the exact registered request and connection objects can cancel. The entry is removed
    /// before the cancel is written or sent, so the host stops tracking the slot even if sending
    /// fails.
    /// </summary>
    internal static bool TryCancelOwnerPreparation(
        ZRpc ownerConnection, ChestPaymentService.ChestPrepareRequest request)
    {
        if (request == null || request.Identity == null) return false;
        Update();
        string key = MakeKey(request.Identity.TransactionId, request.ParticipantIndex);
        if (!Pending.TryGetValue(key, out PendingPreparation preparation)
            || !ReferenceEquals(preparation.OwnerConnection, ownerConnection)
            || !ReferenceEquals(preparation.Request, request)) return false;
        Pending.Remove(key);
        if (!ChestPaymentQuoteProtocol.TryWriteQuoteRequest(request, out ZPackage package))
            return false;
        try { ownerConnection.Invoke(PrepareCancelRpc, new object[] { package }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Uses the same acceptance check as the request handler. The release succeeds only for a guest
    /// preparation made through the same connection object with identical terms.
    /// </summary>
    internal static void OnOwnerPrepareCancel(ZRpc connection, ZPackage package)
    {
        if (connection == null || !connection.IsConnected()
            || ZNet.instance == null || ZNet.instance.IsServer()
            || !ChestPaymentService.IsCurrentHostConnection(connection)) return;
        if (!ChestPaymentQuoteProtocol.TryReadQuoteRequest(
                package, out ChestPaymentService.ChestPrepareRequest request)) return;
        ChestPaymentOwnerPreparation.TryRelease(request, connection, false);
    }
}
