/*
 * Lets the host ask remote chest owners, over two named RPCs, whether each can cover its share of
 * a payment, and gates new payments on a recovery inspection. ChestPaymentQuoteRound.TryBegin
 * checks a set of per-chest requests against an intent, plans chests the host owns directly, and
 * passes remote ones to ChestPaymentQuoteProtocol.TrySendOwnerQuote. That method serializes the
 * request, sends it and records it in a static pending table keyed by transaction and participant.
 * The owner's client answers in OnOwnerQuoteRequest, the host matches the reply in
 * OnOwnerQuoteReply, and TryGetStatus polls the recorded answers. Update must run repeatedly on
 * the host to resend unanswered quotes and drop stale ones, and ChestPaymentRecoveryGate caches,
 * per world and host session, whether the journal inspections allow new payments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Host-side quote table plus the wire format for quote requests and replies. The write and
    /// read methods must keep the same field order.
    /// </summary>
    internal static class ChestPaymentQuoteProtocol
    {
        internal const string QuoteRequestRpc = "HK.Payment.v1.QuoteRequest";
        internal const string QuoteReplyRpc = "HK.Payment.v1.QuoteReply";

        /// <summary>
        /// Written first in every packet. A reader rejects any packet whose leading int differs.
        /// </summary>
        const int ProtocolVersion = 1;
        /// <summary>
        /// Size cap applied both when building and when accepting packets. Oversized packets are
        /// refused rather than truncated.
        /// </summary>
        const int MaximumPacketBytes = 4096;
        const int MaximumCostLines = 32;
        const int MaximumParticipants = 8;
        /// <summary>
        /// Caps the static table, so TrySendOwnerQuote refuses new quotes once 64 are outstanding.
        /// </summary>
        const int MaximumPendingQuotes = 64;
        const float QuoteLifetimeSeconds = 20f;
        /// <summary>
        /// Gap between resends of an unanswered request. With a 20 second lifetime, a quote is sent
        /// roughly ten times at most before Update drops it.
        /// </summary>
        const float RetrySeconds = 2f;

        /// <summary>
        /// One outstanding quote for one participant, tied to the exact connection it was sent on.
        /// Replies from any other connection are ignored.
        /// </summary>
        sealed class PendingQuote
        {
            internal readonly ChestPaymentService.ChestPrepareRequest Request;
            internal readonly ZRpc OwnerConnection;
            internal readonly float ExpiresAt;
            /// <summary>
            /// Set by SendQuoteRequest after each successful send. It stays zero only for an entry
            /// that is never stored.
            /// </summary>
            internal float NextSendTime;
            /// <summary>
            /// Once true, later replies are ignored and Update stops resending. The first accepted
            /// reply therefore wins.
            /// </summary>
            internal bool Answered;
            internal bool Available;

            internal PendingQuote(ChestPaymentService.ChestPrepareRequest request, ZRpc connection)
            {
                Request = request;
                OwnerConnection = connection;
                ExpiresAt = Time.realtimeSinceStartup + QuoteLifetimeSeconds;
            }
        }

        /// <summary>
        /// Ordinal comparison suits keys that are hex digits, a colon and a decimal index.
        /// </summary>
        static readonly Dictionary<string, PendingQuote> PendingQuotes =
            new Dictionary<string, PendingQuote>(StringComparer.Ordinal);
        /// <summary>
        /// Remembers which ZNet instance the table belongs to, so a new network instance starts
        /// with an empty table.
        /// </summary>
        static ZNet _observedNetwork;

        /// <summary>
        /// Guid "N" format is 32 hex digits without hyphens, so transaction X with participant 3
        /// gives X's digits followed by ":3". Each participant of one transaction gets its own
        /// entry.
        /// </summary>
        static string MakeQuoteKey(Guid transactionId, int participantIndex)
        {
            return transactionId.ToString("N") + ":" + participantIndex;
        }

        internal static void Reset()
        {
            PendingQuotes.Clear();
            _observedNetwork = null;
        }

        /// <summary>
        /// A world UID of zero counts as no world. Any exception from the network object is also
        /// reported as false.
        /// </summary>
        static bool TryGetCurrentWorldUid(out long worldUid)
        {
            worldUid = 0;
            try
            {
                ZNet network = ZNet.instance;
                if (network == null || network.GetWorld() == null)
                    return false;
                worldUid = network.GetWorldUID();
                return worldUid != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called repeatedly on the host. On a client, or with no network, it empties the table, so
        /// quotes never survive a loss of host role.
        /// </summary>
        internal static void Update()
        {
            ZNet network = ZNet.instance;
            if (network == null || !network.IsServer())
            {
                Reset();
                return;
            }
            // A different ZNet instance means a new session. Old quotes are discarded before any
            // are checked.
            if (!ReferenceEquals(_observedNetwork, network))
            {
                Reset();
                _observedNetwork = network;
            }

            long currentWorld;
            if (!TryGetCurrentWorldUid(out currentWorld))
            {
                // Without a valid world or host epoch, no quote can still match, so the whole
                // table is dropped.
                PendingQuotes.Clear();
                return;
            }
            Guid currentEpoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            if (currentEpoch == Guid.Empty)
            {
                PendingQuotes.Clear();
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Keys are gathered and removed after the loop because a Dictionary cannot be modified
            // while it is being enumerated.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, PendingQuote> entry in PendingQuotes)
            {
                PendingQuote pending = entry.Value;
                // An entry is dropped once it expires, once world or host epoch no longer matches,
                // or once its owner connection stops being payment-ready. Answered entries are
                // kept until then, so TryGetOwnerQuoteAnswer can still read them.
                if (now >= pending.ExpiresAt ||
                    pending.Request.Identity.WorldUid != currentWorld ||
                    pending.Request.Identity.HostSessionEpoch != currentEpoch ||
                    !ChestPaymentService.IsPaymentPeerReady(pending.OwnerConnection))
                {
                    expired.Add(entry.Key);
                    continue;
                }
                // Unanswered entries are resent once NextSendTime passes. A failed resend drops
                // the entry instead of retrying it.
                if (!pending.Answered && now >= pending.NextSendTime &&
                    !SendQuoteRequest(pending, now))
                    expired.Add(entry.Key);
            }
            for (int i = 0; i < expired.Count; i++)
                PendingQuotes.Remove(expired[i]);
        }

        /// <summary>
        /// Host entry point for one remote participant. It returns true only when a request is sent
        /// now or the identical request object is already pending on the same connection.
        /// </summary>
        internal static bool TrySendOwnerQuote(ZRpc ownerConnection,
            ChestPaymentService.ChestPrepareRequest request)
        {
            ZNetPeer owner;
            long currentWorld;
            // The allocation must have 1 to 32 lines and a participant index of 0 to 7. The
            // connection must be ready and resolve to a peer, and a world must be loaded.
            if (request == null || request.Identity == null || request.Allocation == null ||
                request.Allocation.Count < 1 || request.Allocation.Count > MaximumCostLines ||
                request.ParticipantIndex < 0 || request.ParticipantIndex >= MaximumParticipants ||
                !ChestPaymentService.IsPaymentPeerReady(ownerConnection) ||
                !ChestPaymentService.TryResolveRequestingPeer(ownerConnection, out owner) ||
                !TryGetCurrentWorldUid(out currentWorld))
                return false;
            Guid currentEpoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            // The request must belong to the current host epoch and world. Its expected owner must
            // also be the peer behind this connection.
            if (currentEpoch == Guid.Empty ||
                request.Identity.HostSessionEpoch != currentEpoch ||
                request.Identity.WorldUid != currentWorld ||
                request.ExpectedOwnerUid != owner.m_uid)
                return false;
            string key = MakeQuoteKey(request.Identity.TransactionId,
                request.ParticipantIndex);
            PendingQuote existing;
            // A duplicate key is accepted only for the same request and connection instances. This
            // makes repeated calls idempotent without a second send, while a different request for
            // the same transaction and participant is refused.
            if (PendingQuotes.TryGetValue(key, out existing))
                return ReferenceEquals(existing.Request, request) &&
                       ReferenceEquals(existing.OwnerConnection, ownerConnection);
            if (PendingQuotes.Count >= MaximumPendingQuotes)
                return false;
            PendingQuote pending = new PendingQuote(request, ownerConnection);
            float now = Time.realtimeSinceStartup;
            // The send happens before insertion, so a failed first send leaves nothing in the
            // table.
            if (!SendQuoteRequest(pending, now))
                return false;
            PendingQuotes.Add(key, pending);
            return true;
        }

        static bool SendQuoteRequest(PendingQuote pending, float now)
        {
            ZPackage package;
            if (!TryWriteQuoteRequest(pending.Request, out package))
                return false;
            try
            {
                pending.OwnerConnection.Invoke(QuoteRequestRpc, package);
                pending.NextSendTime = now + RetrySeconds;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes a request as version, two "N" Guid strings, world, requester, chest, owner
        /// UID and revision, participant index, 32-byte action digest, line count, then name,
        /// amount, quality and world-level flag per line. TryReadQuoteRequest reads in exactly this
        /// order.
        /// </summary>
        internal static bool TryWriteQuoteRequest(ChestPaymentService.ChestPrepareRequest request,
            out ZPackage package)
        {
            package = null;
            if (request == null || request.Identity == null || request.Allocation == null)
                return false;
            byte[] actionDigest = request.CopyActionDigest();
            // The digest must be exactly 32 bytes. The reader checks the same length.
            if (actionDigest.Length != 32 ||
                request.Allocation.Count < 1 || request.Allocation.Count > MaximumCostLines)
                return false;
            ZPackage next = new ZPackage();
            next.Write(ProtocolVersion);
            next.Write(request.Identity.TransactionId.ToString("N"));
            next.Write(request.Identity.HostSessionEpoch.ToString("N"));
            next.Write(request.Identity.WorldUid);
            next.Write(request.Identity.RequesterSessionUid);
            next.Write(request.ChestId);
            next.Write(request.ExpectedOwnerUid);
            next.Write(request.ExpectedOwnerRevision);
            next.Write(request.ParticipantIndex);
            next.Write(actionDigest);
            next.Write(request.Allocation.Count);
            for (int i = 0; i < request.Allocation.Count; i++)
            {
                ChestPaymentService.CostLine line = request.Allocation.GetLine(i);
                // Each line needs a name of 1 to 96 characters, a positive amount and a quality of
                // -1 or more. The same limits are enforced on read.
                if (line == null || string.IsNullOrEmpty(line.ItemName) ||
                    line.ItemName.Length > 96 ||
                    line.Amount <= 0 || line.ItemQuality < -1)
                    return false;
                next.Write(line.ItemName);
                next.Write(line.Amount);
                next.Write(line.ItemQuality);
                next.Write(line.MatchWorldLevel);
            }
            // The size is checked after writing because item names make the packet length
            // variable.
            if (next.Size() > MaximumPacketBytes)
                return false;
            package = next;
            return true;
        }

        /// <summary>
        /// Client-side parse of a host request. Any malformed field, limit breach or read exception
        /// yields false with a null request.
        /// </summary>
        internal static bool TryReadQuoteRequest(ZPackage package,
            out ChestPaymentService.ChestPrepareRequest request)
        {
            request = null;
            // The lower bound of 8 bytes covers at least the version int before any read is
            // attempted.
            if (package == null || package.Size() > MaximumPacketBytes || package.Size() < 2 * sizeof(int))
                return false;
            try
            {
                if (package.ReadInt() != ProtocolVersion)
                    return false;
                Guid transactionId;
                Guid hostEpoch;
                if (!Guid.TryParseExact(package.ReadString(), "N", out transactionId) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out hostEpoch))
                    return false;
                long worldUid = package.ReadLong();
                long requesterUid = package.ReadLong();
                ZDOID chestId = package.ReadZDOID();
                long ownerUid = package.ReadLong();
                long ownerRevision = package.ReadLong();
                int participantIndex = package.ReadInt();
                // Byte arrays are written with an int length prefix. Here that prefix must be 32,
                // and then exactly 32 bytes are read as the action digest.
                if (package.ReadInt() != MaximumCostLines)
                    return false;
                byte[] actionDigest = package.ReadByteArray(MaximumCostLines);
                if (actionDigest.Length != MaximumCostLines)
                    return false;
                int lineCount = package.ReadInt();
                if (lineCount < 1 || lineCount > MaximumCostLines)
                    return false;
                List<ChestPaymentService.CostLine> lines = new List<ChestPaymentService.CostLine>();
                long amountSum = 0;
                for (int i = 0; i < lineCount; i++)
                {
                    string itemName = package.ReadString();
                    int amount = package.ReadInt();
                    int itemQuality = package.ReadInt();
                    bool matchWorldLevel = package.ReadBool();
                    if (string.IsNullOrEmpty(itemName) ||
                        itemName.Length > 96 ||
                        amount <= 0 || itemQuality < -1)
                        return false;
                    // The sum is kept as a long so overflow can be detected. Two lines of
                    // 2,000,000,000 give 4,000,000,000, which exceeds int.MaxValue, so the packet
                    // is rejected.
                    amountSum += amount;
                    if (amountSum > int.MaxValue)
                        return false;
                    lines.Add(new ChestPaymentService.CostLine(itemName, amount,
                        itemQuality, matchWorldLevel));
                }
                // Trailing bytes after the last line make the packet invalid, so the parse must
                // consume it exactly.
                if (package.GetPos() != package.Size())
                    return false;
                ChestPaymentService.PaymentCostSnapshot snapshot;
                // The cost lines are frozen into a snapshot, and the request is built from it by
                // the payment service, which applies its own checks.
                if (!ChestPaymentService.TryFreezeCostPlan(lines, out snapshot))
                    return false;
                return ChestPaymentService.TryCreateChestPrepareRequest(
                    new ChestPaymentService.PaymentIdentity(transactionId, hostEpoch,
                        worldUid, requesterUid),
                    chestId, ownerUid, ownerRevision, participantIndex,
                    snapshot, actionDigest, out request);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on a chest owner's client. It only answers packets from the current host connection
        /// whose world and host epoch match this client's own.
        /// </summary>
        internal static void OnOwnerQuoteRequest(ZRpc connection, ZPackage package)
        {
            if (connection == null || !connection.IsConnected() ||
                ZNet.instance == null || ZNet.instance.IsServer() ||
                !ChestPaymentService.IsCurrentHostConnection(connection))
                return;
            ChestPaymentService.ChestPrepareRequest request;
            if (!TryReadQuoteRequest(package, out request))
                return;
            long currentWorld;
            if (!TryGetCurrentWorldUid(out currentWorld) ||
                currentWorld != request.Identity.WorldUid)
                return;
            Guid currentEpoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            if (currentEpoch == Guid.Empty || currentEpoch != request.Identity.HostSessionEpoch)
                return;
            // Planning is done only to learn whether the owner can pay. The planned allocation is
            // discarded, and an exception while planning counts as unavailable.
            bool available = false;
            try
            {
                ChestPaymentService.ExactOwnerAllocation unusedAllocation;
                available = ChestPaymentService.TryPlanGuestOwnerAllocation(connection,
                    request, currentWorld, currentEpoch, out unusedAllocation);
            }
            catch
            {
                available = false;
            }
            // A reply is sent whether or not the owner can pay, so the host gets a definite answer
            // instead of waiting for expiry.
            ZPackage reply;
            if (!TryWriteQuoteReply(request, available, out reply))
                return;
            // Send failures are ignored. The host resends every two seconds while the quote stays
            // unanswered.
            try
            {
                connection.Invoke(QuoteReplyRpc, reply);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reply layout is version, transaction and epoch as "N" strings, world, chest, participant
        /// index, availability flag, then the length-prefixed digest. OnOwnerQuoteReply reads these
        /// in the same order.
        /// </summary>
        static bool TryWriteQuoteReply(ChestPaymentService.ChestPrepareRequest request,
            bool available, out ZPackage package)
        {
            package = null;
            ZPackage next = new ZPackage();
            next.Write(ProtocolVersion);
            next.Write(request.Identity.TransactionId.ToString("N"));
            next.Write(request.Identity.HostSessionEpoch.ToString("N"));
            next.Write(request.Identity.WorldUid);
            next.Write(request.ChestId);
            next.Write(request.ParticipantIndex);
            next.Write(available);
            next.Write(request.CopyActionDigest());
            if (next.Size() > MaximumPacketBytes)
                return false;
            package = next;
            return true;
        }

        /// <summary>
        /// Host-side handler for an owner's reply. Every mismatch or read error is silently
        /// ignored, leaving the quote pending until it is answered or dropped by Update.
        /// </summary>
        internal static void OnOwnerQuoteReply(ZRpc connection, ZPackage package)
        {
            if (!ChestPaymentService.IsPaymentPeerReady(connection) || package == null ||
                package.Size() > MaximumPacketBytes || package.Size() < 2 * sizeof(int))
                return;
            try
            {
                if (package.ReadInt() != ProtocolVersion)
                    return;
                Guid transactionId;
                Guid hostEpoch;
                if (!Guid.TryParseExact(package.ReadString(), "N", out transactionId) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out hostEpoch))
                    return;
                long worldUid = package.ReadLong();
                ZDOID chestId = package.ReadZDOID();
                int participantIndex = package.ReadInt();
                bool available = package.ReadBool();
                if (package.ReadInt() != MaximumCostLines)
                    return;
                byte[] actionDigest = package.ReadByteArray(MaximumCostLines);
                // The digest prefix must be 32 and the packet must be fully consumed, the same way
                // requests are parsed.
                if (actionDigest.Length != MaximumCostLines || package.GetPos() != package.Size())
                    return;
                string key = MakeQuoteKey(transactionId, participantIndex);
                PendingQuote pending;
                // Transaction and participant select the entry through the key. The reply must
                // also arrive on the connection the request went to and must not follow an earlier
                // accepted reply.
                if (!PendingQuotes.TryGetValue(key, out pending) || pending.Answered ||
                    !ReferenceEquals(pending.OwnerConnection, connection))
                    return;
                ChestPaymentService.ChestPrepareRequest request = pending.Request;
                // Epoch, world and chest must all match the stored request. A reply for the same
                // key from an earlier session therefore cannot answer the current one.
                if (request.Identity.HostSessionEpoch != hostEpoch ||
                    request.Identity.WorldUid != worldUid ||
                    !request.ChestId.Equals(chestId))
                    return;
                byte[] expected = request.CopyActionDigest();
                // All 32 digest bytes must match. This ties the answer to the exact action that
                // was quoted.
                for (int i = 0; i < MaximumCostLines; i++)
                    if (actionDigest[i] != expected[i])
                        return;
                pending.Answered = true;
                pending.Available = available;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false while there is no entry or no reply yet. When it returns true, available
        /// carries the owner's answer.
        /// </summary>
        internal static bool TryGetOwnerQuoteAnswer(Guid transactionId, int participantIndex,
            out bool available)
        {
            available = false;
            string key = MakeQuoteKey(transactionId, participantIndex);
            PendingQuote pending;
            if (!PendingQuotes.TryGetValue(key, out pending) || !pending.Answered)
                return false;
            available = pending.Available;
            return true;
        }
    }

    /// <summary>
    /// Builds and polls one round of quotes covering every chest that funds a single unfunded
    /// intent.
    /// </summary>
    internal static class ChestPaymentQuoteRound
    {
        const int MaximumChestParticipants = 8;

        /// <summary>
        /// Waiting means some remote answer is still missing. Unavailable means at least one owner
        /// declined, and AllChestQuotesAvailable means every remote owner accepted.
        /// </summary>
        internal enum QuoteStatus
        {
            Waiting,
            Unavailable,
            AllChestQuotesAvailable
        }

        /// <summary>
        /// Immutable snapshot of a started round. The arrays are cloned, so later changes to the
        /// caller's arrays do not affect polling.
        /// </summary>
        internal sealed class Round
        {
            internal readonly ChestPaymentCoordinator.UnfundedIntent Intent;
            internal readonly ChestPaymentService.ChestPrepareRequest[] Requests;
            /// <summary>
            /// Parallel to Requests. True marks chests the host owns, which were planned in
            /// TryBegin and need no remote answer.
            /// </summary>
            internal readonly bool[] LocalOwner;
            internal readonly float ExpiresAt;
            internal int Count { get { return Requests.Length; } }

            internal Round(ChestPaymentCoordinator.UnfundedIntent intent,
                ChestPaymentService.ChestPrepareRequest[] requests, bool[] localOwner)
            {
                Intent = intent;
                Requests = (ChestPaymentService.ChestPrepareRequest[])requests.Clone();
                LocalOwner = (bool[])localOwner.Clone();
                // A 20 second lifetime, after which TryGetStatus reports the round as no longer
                // valid.
                ExpiresAt = Time.realtimeSinceStartup + 20f;
            }
        }

        /// <summary>
        /// Unlike the protocol's world check, this one also requires the local instance to be the
        /// server.
        /// </summary>
        static bool TryGetCurrentHostWorld(out long worldUid)
        {
            worldUid = 0;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                    ZNet.instance.GetWorld() == null)
                    return false;
                worldUid = ZNet.instance.GetWorldUID();
                return worldUid != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both digests must be exactly 32 bytes and byte-for-byte equal. A null or wrong-length
        /// digest never matches.
        /// </summary>
        static bool IsSameActionDigest(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != 32 || second.Length != 32)
                return false;
            for (int i = 0; i < 32; i++)
                if (first[i] != second[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the first connected peer with this UID whose RPC is payment-ready, or null. A
        /// UID of zero, or not being the server, always gives null.
        /// </summary>
        internal static ZRpc FindReadyOwnerConnection(long ownerUid)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ownerUid == 0)
                return null;
            List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer != null && peer.m_uid == ownerUid && peer.m_rpc != null &&
                    peer.m_rpc.IsConnected() &&
                    ChestPaymentService.IsPaymentPeerReady(peer.m_rpc))
                    return peer.m_rpc;
            }
            return null;
        }

        /// <summary>
        /// Checks the proposed requests against the intent and, only if every check passes, sends
        /// remote quotes. Local chests are planned first, so a local planning failure sends no
        /// quotes at all.
        /// </summary>
        internal static bool TryBegin(ChestPaymentCoordinator.UnfundedIntent intent,
            ChestPaymentService.ChestPrepareRequest[] proposedRequests, out Round round)
        {
            round = null;
            long currentWorld;
            if (!ChestPaymentCoordinator.IsActiveUnfundedIntent(intent) ||
                proposedRequests == null || proposedRequests.Length < 1 ||
                proposedRequests.Length > MaximumChestParticipants ||
                !TryGetCurrentHostWorld(out currentWorld) ||
                intent.Identity.WorldUid != currentWorld)
                return false;
            int count = proposedRequests.Length;
            ChestPaymentService.ChestPrepareRequest[] requests
                = new ChestPaymentService.ChestPrepareRequest[count];
            bool[] localOwner = new bool[count];
            ZRpc[] remoteConnections = new ZRpc[count];
            long[] grandTotals = new long[intent.Costs.Count];
            byte[] actionDigest = intent.CopyActionDigest();
            Guid currentEpoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            if (currentEpoch == Guid.Empty)
                return false;
            for (int participant = 0; participant < count; participant++)
            {
                ChestPaymentService.ChestPrepareRequest request = proposedRequests[participant];
                // Every request must share the intent's transaction, requester and action digest,
                // and must carry the current world and host epoch.
                if (request == null || request.Identity == null || request.Allocation == null ||
                    request.Allocation.Count < 1 || request.ParticipantIndex < 0 ||
                    request.ParticipantIndex >= MaximumChestParticipants ||
                    request.Identity.TransactionId != intent.Identity.TransactionId ||
                    request.Identity.HostSessionEpoch != currentEpoch ||
                    request.Identity.WorldUid != currentWorld ||
                    request.Identity.RequesterSessionUid != intent.Identity.RequesterSessionUid ||
                    !IsSameActionDigest(request.CopyActionDigest(), actionDigest))
                    return false;
                // No two requests may share a participant index or a chest. This keeps each quote
                // key unique within the round.
                for (int previous = 0; previous < participant; previous++)
                {
                    ChestPaymentService.ChestPrepareRequest prior = requests[previous];
                    if (prior.ParticipantIndex == request.ParticipantIndex ||
                        prior.ChestId.Equals(request.ChestId))
                        return false;
                }
                for (int line = 0; line < request.Allocation.Count; line++)
                {
                    ChestPaymentService.CostLine allocated = request.Allocation.GetLine(line);
                    if (allocated == null || allocated.Amount <= 0)
                        return false;
                    int sourceIndex = -1;
                    // Each allocated line is matched to the first intent cost line with the same
                    // name, quality and world-level flag. An unmatched line rejects the round.
                    for (int source = 0; source < intent.Costs.Count; source++)
                    {
                        ChestPaymentService.CostLine expected = intent.Costs.GetLine(source);
                        if (expected.ItemName == allocated.ItemName &&
                            expected.ItemQuality == allocated.ItemQuality &&
                            expected.MatchWorldLevel == allocated.MatchWorldLevel)
                        {
                            sourceIndex = source;
                            break;
                        }
                    }
                    if (sourceIndex < 0)
                        return false;
                    grandTotals[sourceIndex] += allocated.Amount;
                    // Running totals may not exceed a cost line. If the intent needs 10 Wood and
                    // two chests allocate 6 and 5, the second chest pushes the total to 11 and the
                    // round is rejected here.
                    if (grandTotals[sourceIndex] >
                        intent.Costs.GetLine(sourceIndex).Amount)
                        return false;
                }
                // Chests owned by the host's own UID are planned locally. Any other owner needs a
                // ready connection now, or the round fails.
                if (request.ExpectedOwnerUid == ZNet.GetUID())
                {
                    localOwner[participant] = true;
                }
                else
                {
                    ZRpc owner = FindReadyOwnerConnection(request.ExpectedOwnerUid);
                    if (owner == null)
                        return false;
                    remoteConnections[participant] = owner;
                }
                requests[participant] = request;
            }
            // Totals must equal the costs exactly. An allocation of 6 and 3 against 10 Wood passes
            // the loop above but fails here.
            for (int line = 0; line < grandTotals.Length; line++)
                if (grandTotals[line] != intent.Costs.GetLine(line).Amount)
                    return false;
            for (int participant = 0; participant < count; participant++)
            {
                ChestPaymentService.ExactOwnerAllocation unusedLocalAllocation;
                if (localOwner[participant] &&
                    !ChestPaymentService.TryPlanLocalHostAllocation(requests[participant],
                        currentWorld, currentEpoch, out unusedLocalAllocation))
                    return false;
            }
            // Returns false at the first failed send. Quotes sent earlier in this loop remain in
            // the protocol table until answered or dropped by Update.
            for (int participant = 0; participant < count; participant++)
            {
                if (!localOwner[participant] &&
                    !ChestPaymentQuoteProtocol.TrySendOwnerQuote(
                        remoteConnections[participant], requests[participant]))
                    return false;
            }
            round = new Round(intent, requests, localOwner);
            return true;
        }

        /// <summary>
        /// Returns false when the round is gone: null, intent no longer active, past its expiry, or
        /// the world changed. Otherwise it returns true with a status.
        /// </summary>
        internal static bool TryGetStatus(Round round, out QuoteStatus status)
        {
            status = QuoteStatus.Waiting;
            long currentWorld;
            if (round == null || !ChestPaymentCoordinator.IsActiveUnfundedIntent(round.Intent) ||
                Time.realtimeSinceStartup >= round.ExpiresAt ||
                !TryGetCurrentHostWorld(out currentWorld) ||
                round.Intent.Identity.WorldUid != currentWorld)
                return false;
            bool anyPending = false;
            for (int i = 0; i < round.Count; i++)
            {
                ChestPaymentService.ChestPrepareRequest request = round.Requests[i];
                if (round.LocalOwner[i])
                    continue;
                bool available;
                if (!ChestPaymentQuoteProtocol.TryGetOwnerQuoteAnswer(
                    request.Identity.TransactionId, request.ParticipantIndex, out available))
                {
                    anyPending = true;
                    continue;
                }
                // A single decline ends the poll at once, even while other owners have not
                // answered.
                if (!available)
                {
                    status = QuoteStatus.Unavailable;
                    return true;
                }
            }
            status = anyPending ? QuoteStatus.Waiting : QuoteStatus.AllChestQuotesAvailable;
            return true;
        }
    }

    /// <summary>
    /// Caches, per ZNet instance, world UID and host epoch, whether inspection of earlier payments
    /// allows new ones. Inspection runs at most once per such tuple.
    /// </summary>
    internal static class ChestPaymentRecoveryGate
    {
        static ZNet _network;
        static long _worldUid;
        static Guid _epoch = Guid.Empty;
        static bool _inspected;
        static bool _admitted;

        internal static void Reset()
        {
            _network = null;
            _worldUid = 0;
            _epoch = Guid.Empty;
            _inspected = false;
            _admitted = false;
        }

        /// <summary>
        /// Unknown facts are broadly fail-closed: a later attempt for the
        /// exact {world, host-session} pair is denied.
        /// </summary>
        internal static void BlockCurrentSession()
        {
            // Records the current tuple as already inspected and denied. TryAdmitCurrentSession
            // then refuses without inspecting until the network, world or epoch changes.
            _network = ZNet.instance;
            _worldUid = _network != null ? _network.GetWorldUID() : 0;
            _epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
            _inspected = true;
            _admitted = false;
        }

        internal static bool TryAdmitCurrentSession(out string reason)
        {
            // This reason remains when no world is loaded or the world UID or host epoch is
            // unknown.
            reason = "SESSION_UNAVAILABLE";
            try
            {
                ZNet network = ZNet.instance;
                if (network == null || network.GetWorld() == null)
                    return false;
                long worldUid = network.GetWorldUID();
                Guid epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
                if (worldUid == 0 || epoch == Guid.Empty)
                    return false;
                // A change in any part of the tuple discards the cached result, so the next step
                // inspects again.
                if (!ReferenceEquals(_network, network) || _worldUid != worldUid ||
                    _epoch != epoch)
                {
                    _network = network;
                    _worldUid = worldUid;
                    _epoch = epoch;
                    _inspected = false;
                    _admitted = false;
                }
                if (!_inspected)
                {
                    ChestPaymentRecoveryInspection.Result journal;
                    bool journalOk = ChestPaymentRecoveryInspection.TryInspectWorld(worldUid, out journal);
                    ChestPaymentHostDecisionInspection.Result hostDecision;
                    bool hostOk = ChestPaymentHostDecisionInspection.TryInspectWorld(worldUid, out hostDecision);
                    // The host-decision result is logged before the admit decision is made, even
                    // when its inspection call returned false.
                    Squirrel.LogPaymentHostDecisionInspection(
                        worldUid, hostDecision.Terminal, hostDecision.Unresolved,
                        hostDecision.Damaged);
                    // Admission requires both inspections to succeed and both results to report
                    // clear.
                    _admitted = journalOk && journal.ClearForNewPayments && hostOk &&
                                hostDecision.Clear;
                    _inspected = true;
                }
                reason = _admitted ? "JOURNAL_CLEAR" : "PREVIOUS_PAYMENT_REQUIRES_RECOVERY";
                return _admitted;
            }
            catch
            {
                // An exception caches a denial for the stored tuple. Later calls with that tuple
                // return false without inspecting again.
                _inspected = true;
                _admitted = false;
                reason = "JOURNAL_INSPECTION_EXCEPTION";
                return false;
            }
        }
    }
}
