/*
 * Carries a chest-paid crafting request from a guest to the host and the round's results back over
 * ZRpc calls, with each payload hand-built as a ZPackage. On a guest, TrySubmit builds the request
 * packet and stores it in the single _outgoing slot, and Update resends it until the host replies.
 * The host checks the request in OnHostCraftRequest, recomputes the recipe and cost digests,
 * registers an unfunded intent and answers with a transaction id and an action digest. After a
 * Funded round result, the guest runs the native craft and resends a receipt of its outcome until
 * the host acknowledges it; only then is _outgoing cleared. A diagnostic probe, tracked in the
 * separate _probe slot, sends the same request packet to test host validation without starting a
 * round. On the host itself, TrySubmit skips the network and begins a local intent directly.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// All state is static, so one process holds at most one outgoing request and one probe at a
    /// time.
    /// </summary>
    internal static class ChestPaymentCraftRequestProtocol
    {
        /// <summary>
        /// Request, cancel, probe and effect-receipt names are sent from guest to host. Reply,
        /// round result, effect ack, probe reply and probe ack are sent from host to guest.
        /// </summary>
        internal const string CraftRequestRpc = "HK.Payment.v1.CraftRequest";
        internal const string CraftReplyRpc = "HK.Payment.v1.CraftReply";
        internal const string CraftRoundResultRpc = "HK.Payment.v1.CraftRoundResult";
        internal const string CraftEffectReceiptRpc = "HK.Payment.v1.CraftEffectReceipt";
        internal const string CraftEffectAckRpc = "HK.Payment.v1.CraftEffectAck";
        internal const string CraftCancelRpc = "HK.Payment.v1.CraftCancel";
        internal const string CraftProbeRpc = "HK.Payment.v1.CraftProbe";
        internal const string CraftProbeReplyRpc = "HK.Payment.v1.CraftProbeReply";
        internal const string CraftProbeAckRpc = "HK.Payment.v1.CraftProbeAck";

        /// <summary>
        /// Outcomes travel as ints. TrySendHostRoundResult and OnGuestCraftRoundResult both refuse
        /// anything outside 1 to 4, so 0 is never a valid code.
        /// </summary>
        internal enum HostRoundOutcome
        {
            Unavailable = 1,
            PreparedButUnfunded = 2,
            ExpiredOrDisconnected = 3,
            Funded = 4
        }
        /// <summary>
        /// Written first in every packet and compared first by every reader. On a mismatch the
        /// packet is dropped silently, with no reply.
        /// </summary>
        private const int ProtocolVersion = 6;
        /// <summary>
        /// Size cap checked on arrival and before most sends. An oversized packet is dropped rather
        /// than truncated.
        /// </summary>
        private const int MaximumPacketBytes = 4096;
        /// <summary>
        /// Upper bound on chest ids per request, enforced by both TryWriteRequest and
        /// TryReadRequest.
        /// </summary>
        private const int MaximumCandidateChests = 64;
        /// <summary>
        /// A request or probe lives at most this long from creation, or less if the intent's own
        /// deadline comes first.
        /// </summary>
        private const float RequestLifetimeSeconds = 20f;
        /// <summary>
        /// Gap between resends of an unanswered request, and between resends of an unacknowledged
        /// native result.
        /// </summary>
        private const float RetrySeconds = 2f;
        /// <summary>
        /// How long the guest keeps resending its native-craft receipt after a Funded result before
        /// giving up.
        /// </summary>
        private const float NativeResultLifetimeSeconds = 30f;

        /// <summary>
        /// Guest slot for the in-flight request. While it is set, TrySubmit and
        /// TrySendDiagnosticProbe refuse new work. It is cleared by a rejecting reply, a non-Funded
        /// result, the effect ack, CancelPending or a timeout in Update.
        /// </summary>
        private static PendingRequest _outgoing;
        /// <summary>
        /// Guest slot for the in-flight probe. It is cleared by the probe reply or by Update on
        /// timeout or disconnect.
        /// </summary>
        private static PendingProbe _probe;

        /// <summary>
        /// Drops both slots without sending a cancel or ending the local craft. Update calls
        /// TerminateRemotePayment itself after calling this.
        /// </summary>
        internal static void Reset()
        {
            _outgoing = null;
            _probe = null;
        }

        /// <summary>
        /// Succeeds only when a world is loaded and both the world uid and the payment host epoch
        /// are non-zero. Any exception while reading them counts as no context. Both peers compare
        /// these two values, which ties a request to one world and one host session.
        /// </summary>
        private static bool TryGetContext(out long worldUid, out Guid hostEpoch)
        {
            worldUid = 0L;
            hostEpoch = Guid.Empty;
            try
            {
                if (ZNet.instance == null || ZNet.instance.GetWorld() == null)
                {
                    return false;
                }

                worldUid = ZNet.instance.GetWorldUID();
                hostEpoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
                // A zero uid or an empty epoch counts as having no session, even though no
                // exception occurred.
                return worldUid != 0L && hostEpoch != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sent by the host as soon as a probe packet parses, before any validation. This lets the
        /// guest tell "host received it" apart from the later verdict. It echoes nonce, epoch and
        /// world uid so the guest can match it to its probe.
        /// </summary>
        private static void SendDiagnosticProbeAck(ZRpc connection, CraftRequest request)
        {
            if (connection == null || request == null)
            {
                return;
            }

            ZPackage ack = new ZPackage();
            ack.Write(ProtocolVersion);
            ack.Write(request.Nonce.ToString("N"));
            ack.Write(request.HostEpoch.ToString("N"));
            ack.Write(request.WorldUid);
            try
            {
                connection.Invoke(CraftProbeAckRpc, new object[] { ack });
                // Logged only when Invoke did not throw.
                Squirrel.LogCraftProbe(
                    "host=ACK_SENT; nonce=" + request.Nonce.ToString("N") + "; payment=NOT_STARTED");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries the probe verdict. A null reason is sent as "unspecified". The guest drops
        /// replies whose reason is empty or longer than 96 characters, so reasons must stay within
        /// that length.
        /// </summary>
        private static void SendDiagnosticProbeDecision(
            ZRpc connection,
            CraftRequest request,
            bool accepted,
            string reason)
        {
            if (connection == null || request == null)
            {
                return;
            }

            ZPackage reply = new ZPackage();
            reply.Write(ProtocolVersion);
            reply.Write(request.Nonce.ToString("N"));
            reply.Write(request.HostEpoch.ToString("N"));
            reply.Write(request.WorldUid);
            reply.Write(accepted);
            reply.Write(reason ?? "unspecified");
            if (reply.Size() > MaximumPacketBytes)
            {
                return;
            }

            try { connection.Invoke(CraftProbeReplyRpc, new object[] { reply }); }
            catch { }
        }

        /// <summary>
        /// Guest handler for the probe ack. It is taken only from the connection the probe went out
        /// on, which must still be the current host connection.
        /// </summary>
        internal static void OnGuestDiagnosticProbeAck(ZRpc connection, ZPackage package)
        {
            if (_probe == null || _probe.Connection != connection ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                package == null || package.Size() < 8 ||
                package.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                Guid nonce;
                Guid epoch;
                if (package.ReadInt() != ProtocolVersion ||
                    !Guid.TryParseExact(package.ReadString(), "N", out nonce) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out epoch))
                {
                    return;
                }

                long worldUid = package.ReadLong();
                // The packet must be read exactly to its end and must echo this probe's nonce,
                // epoch and world uid. A second ack for the same probe is ignored.
                if (package.GetPos() != package.Size() ||
                    nonce != _probe.Nonce || epoch != _probe.HostEpoch || worldUid != _probe.WorldUid ||
                    _probe.ReceivedAck)
                {
                    return;
                }

                // Only records receipt. The probe stays pending until the verdict arrives or
                // Update times it out, and Update picks NO_ACK_TIMEOUT or RESPONSE_TIMEOUT from
                // this flag.
                _probe.ReceivedAck = true;
                Squirrel.LogCraftProbe(
                    "guest=ACK_RECEIVED; nonce=" + nonce.ToString("N") +
                    "; lastConfirmed=HOST_RECEIVED; authorization=NOT_GRANTED");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the guest's request packet. It refuses intents the host cannot verify: upgrades
        /// (non-null UpgradeItem), recipes needing only one ingredient, and intents whose guest
        /// binding no longer revalidates. Field order must match TryReadRequest exactly, because
        /// the reader walks the packet by position.
        /// </summary>
        private static bool TryWriteRequest(
            ChestPaymentCraftEntry.CraftIntent intent,
            out ZPackage package)
        {
            package = null;
            string bindingReason;
            if (intent == null ||
                intent.Recipe == null ||
                intent.Recipe.m_item == null ||
                intent.StandardCosts == null ||
                intent.UpgradeItem != null ||
                intent.Recipe.m_requireOnlyOneIngredient ||
                intent.GuestEligibility == null ||
                !ChestPaymentCraftEntry.TryRevalidateGuestBinding(intent.RequestNonce, out bindingReason))
            {
                return false;
            }

            // Both digests must be exactly 32 bytes, because the host reads each one as a length
            // prefix equal to 32 followed by 32 bytes.
            byte[] definitionDigest = intent.GuestEligibility.CopyDefinitionDigest();
            byte[] costDigest = intent.GuestEligibility.CopyCostDigest();
            if (definitionDigest == null || definitionDigest.Length != 32 ||
                costDigest == null || costDigest.Length != 32)
            {
                return false;
            }

            string recipeName = intent.Recipe.name ?? string.Empty;
            string output = intent.Recipe.m_item.gameObject.name ?? string.Empty;
            // The multi-craft amount is sent, or 1 when not multi-crafting. For example,
            // multi-crafting 5 sends 5, and the host passes that to its cost planner, so cost
            // covers the whole batch.
            int multiplier = intent.MultiCrafting ? intent.MultiCraftAmount : 1;
            List<ZDOID> candidateChests;
            // The chest list must hold 1 to 64 entries. With no chests nothing could pay, so no
            // packet is built.
            if (!ChestPaymentService.TryCollectCraftSupplyChests(
                    intent.Player,
                    out candidateChests) ||
                candidateChests.Count < 1 ||
                candidateChests.Count > MaximumCandidateChests)
            {
                return false;
            }

            // These are the same ranges TryReadRequest enforces, so a packet the host would reject
            // is never sent.
            if (recipeName.Length == 0 || recipeName.Length > 128 ||
                output.Length == 0 || output.Length > 128 ||
                multiplier < 1 || multiplier > 1000 ||
                intent.Variant < 0 || intent.Variant > 255)
            {
                return false;
            }

            ZPackage built = new ZPackage();
            built.Write(ProtocolVersion);
            built.Write(intent.RequestNonce.ToString("N"));
            built.Write(intent.HostEpoch.ToString("N"));
            built.Write(intent.WorldUid);
            built.Write(intent.PlayerId);
            built.Write(recipeName);
            built.Write(output);
            built.Write(intent.Variant);
            built.Write(multiplier);
            built.Write(definitionDigest);
            built.Write(costDigest);
            // The count comes before the ids so the reader knows how many ZDOIDs follow.
            built.Write(candidateChests.Count);
            for (int index = 0; index < candidateChests.Count; index++)
            {
                built.Write(candidateChests[index]);
            }

            // The size is checked after writing, because the final size depends on the string
            // lengths and the chest count.
            if (built.Size() > MaximumPacketBytes)
            {
                return false;
            }

            package = built;
            return true;
        }

        /// <summary>
        /// Parses a request strictly. Any of these makes it return false with request left null:
        /// wrong version, malformed guid, digest length other than 32, chest count outside 1 to 64,
        /// an empty or repeated chest id, trailing bytes, or an out-of-range field. A read past the
        /// end throws and is caught as failure.
        /// </summary>
        private static bool TryReadRequest(ZPackage package, out CraftRequest request)
        {
            request = null;
            if (package == null || package.Size() < 8 || package.Size() > MaximumPacketBytes)
            {
                return false;
            }

            try
            {
                // The version is checked before anything else is read, so packets from another
                // protocol version are never parsed further.
                if (package.ReadInt() != ProtocolVersion)
                {
                    return false;
                }

                string nonceText = package.ReadString();
                string epochText = package.ReadString();
                Guid nonce;
                Guid epoch;
                if (!Guid.TryParseExact(nonceText, "N", out nonce) ||
                    !Guid.TryParseExact(epochText, "N", out epoch))
                {
                    return false;
                }

                long worldUid = package.ReadLong();
                long playerId = package.ReadLong();
                string recipeName = package.ReadString();
                string output = package.ReadString();
                int variant = package.ReadInt();
                int multiplier = package.ReadInt();
                // Write(byte[]) puts a length before the bytes. That length must be 32 for both
                // digests before any bytes are taken.
                if (package.ReadInt() != 32)
                {
                    return false;
                }
                byte[] definitionDigest = package.ReadByteArray(32);
                if (package.ReadInt() != 32)
                {
                    return false;
                }
                byte[] costDigest = package.ReadByteArray(32);
                int candidateCount = package.ReadInt();
                if (definitionDigest == null || definitionDigest.Length != 32 ||
                    costDigest == null || costDigest.Length != 32 ||
                    candidateCount < 1 || candidateCount > MaximumCandidateChests)
                {
                    return false;
                }

                ZDOID[] candidateChestIds = new ZDOID[candidateCount];
                // Duplicate or default chest ids fail the whole request. With ids A, B, A, the
                // third Add returns false.
                HashSet<ZDOID> unique = new HashSet<ZDOID>();
                for (int index = 0; index < candidateCount; index++)
                {
                    ZDOID candidateId = package.ReadZDOID();
                    if (candidateId.Equals(default(ZDOID)) || !unique.Add(candidateId))
                    {
                        return false;
                    }

                    candidateChestIds[index] = candidateId;
                }

                // Requiring GetPos to equal Size rejects any bytes after the last chest id, so
                // extra fields or padding fail the request.
                if (package.GetPos() != package.Size() ||
                    nonce == Guid.Empty || epoch == Guid.Empty ||
                    worldUid == 0L || playerId == 0L ||
                    string.IsNullOrEmpty(recipeName) || recipeName.Length > 128 ||
                    string.IsNullOrEmpty(output) || output.Length > 128 ||
                    variant < 0 || variant > 255 ||
                    multiplier < 1 || multiplier > 1000)
                {
                    return false;
                }

                request = new CraftRequest
                {
                    Nonce = nonce,
                    HostEpoch = epoch,
                    WorldUid = worldUid,
                    PlayerId = playerId,
                    RecipeName = recipeName,
                    OutputPrefab = output,
                    Variant = variant,
                    Multiplier = multiplier,
                    DefinitionDigest = definitionDigest,
                    CostDigest = costDigest,
                    CandidateChestIds = candidateChestIds
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the recipe and its cost on the host from names alone, then checks both against
        /// the guest's digests. The charge therefore comes from host data, and the guest's digests
        /// only have to agree with it. costs is non-null only when this returns true.
        /// </summary>
        private static bool TryResolveHostRecipe(
            CraftRequest request,
            out Recipe recipe,
            out ChestPaymentService.PaymentCostSnapshot costs)
        {
            recipe = null;
            costs = null;
            if (request == null || ObjectDB.instance == null)
            {
                return false;
            }

            // Exactly one enabled recipe must match both the recipe name and the output prefab. A
            // second match returns false at once instead of picking one.
            foreach (Recipe candidate in ObjectDB.instance.m_recipes)
            {
                if (candidate == null ||
                    candidate.m_item == null ||
                    !candidate.m_enabled ||
                    candidate.name != request.RecipeName ||
                    candidate.m_item.gameObject.name != request.OutputPrefab)
                {
                    continue;
                }

                if (recipe != null)
                {
                    return false;
                }
                recipe = candidate;
            }

            byte[] definitionDigest;
            // Upgrade-only recipes and recipes needing only one ingredient are refused here as
            // well. The recomputed definition digest must equal the guest's byte for byte.
            if (recipe == null ||
                recipe.m_requireOnlyOneIngredient ||
                recipe.m_noCraftOnlyUpgrade ||
                !ChestPaymentCraftDefinition.TryCompute(recipe, out definitionDigest) ||
                !ChestPaymentCraftDefinition.SameDigest(definitionDigest, request.DefinitionDigest))
            {
                return false;
            }

            List<ChestPaymentService.CostLine> plan;
            // The cost is planned for request.Multiplier crafts against the recipe's own crafting
            // station.
            if (!ChestPaymentService.TryPlanStandardCost(
                    recipe.m_resources,
                    1,
                    -1,
                    request.Multiplier,
                    recipe.m_craftingStation,
                    out plan))
            {
                return false;
            }

            // A plan with no lines, or with more than 32 lines, is refused.
            if (plan.Count < 1 || plan.Count > 32)
            {
                return false;
            }

            byte[] costDigest;
            // The frozen snapshot is digested and compared with the guest's cost digest. On any
            // failure costs is reset to null, so the caller never holds an unverified snapshot.
            if (!ChestPaymentService.TryFreezeCostPlan(plan, out costs) ||
                !ChestPaymentCraftCostBinding.TryCompute(costs, out costDigest) ||
                !ChestPaymentCraftDefinition.SameDigest(costDigest, request.CostDigest))
            {
                costs = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes SHA-256 over a canonical packet. The packet holds every request field, the
        /// peer's uid and character id from the host's own peer record, and each frozen cost line.
        /// Since the peer values come from the host, identical request bytes from a different peer
        /// give a different digest.
        /// </summary>
        private static byte[] ComputeActionDigest(
            CraftRequest request,
            ZNetPeer peer,
            ChestPaymentService.PaymentCostSnapshot costs)
        {
            ZPackage canonical = new ZPackage();
            canonical.Write(ProtocolVersion);
            canonical.Write(request.Nonce.ToString("N"));
            canonical.Write(request.HostEpoch.ToString("N"));
            canonical.Write(request.WorldUid);
            canonical.Write(peer.m_uid);
            canonical.Write(request.PlayerId);
            canonical.Write(peer.m_characterID);
            canonical.Write(request.RecipeName);
            canonical.Write(request.OutputPrefab);
            canonical.Write(request.Variant);
            canonical.Write(request.Multiplier);
            canonical.Write(request.DefinitionDigest);
            canonical.Write(request.CostDigest);
            canonical.Write(request.CandidateChestIds.Length);
            for (int index = 0; index < request.CandidateChestIds.Length; index++)
            {
                canonical.Write(request.CandidateChestIds[index]);
            }
            // Cost lines come from the host-frozen snapshot, not the guest packet, and are written
            // in snapshot order, so reordering lines changes the digest.
            canonical.Write(costs.Count);
            for (int index = 0; index < costs.Count; index++)
            {
                ChestPaymentService.CostLine line = costs.GetLine(index);
                canonical.Write(line.ItemName);
                canonical.Write(line.Amount);
                canonical.Write(line.ItemQuality);
                canonical.Write(line.MatchWorldLevel);
            }

            // The 32-byte result goes to the guest in the reply, and the guest echoes it back in
            // its effect receipt.
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(canonical.GetArray());
            }
        }

        /// <summary>
        /// Host entry for a guest request. No reply is sent when the peer is not payment-ready,
        /// cannot be resolved to a character, sends an unparsable packet, or disagrees with the
        /// host on world, epoch or player id. Once past those checks, the guest always gets a
        /// reply, accepted or not.
        /// </summary>
        internal static void OnHostCraftRequest(ZRpc connection, ZPackage package)
        {
            if (ZNet.instance == null ||
                !ZNet.instance.IsServer() ||
                !ChestPaymentService.IsPaymentPeerReady(connection))
            {
                return;
            }

            ZNetPeer peer;
            long actualPlayerId;
            CraftRequest request;
            long worldUid;
            Guid epoch;
            if (!ChestPaymentService.TryResolveRequestingPeer(connection, out peer) ||
                !ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out actualPlayerId) ||
                !TryReadRequest(package, out request) ||
                !TryGetContext(out worldUid, out epoch))
            {
                return;
            }

            // PlayerId must equal the character the host resolves for this connection, so a guest
            // cannot request on behalf of another player.
            if (request.WorldUid != worldUid || request.HostEpoch != epoch ||
                request.PlayerId != actualPlayerId)
            {
                return;
            }

            // Rejection defaults: accepted false, an empty transaction id and a fresh 32-byte
            // digest buffer, so the reply has the same layout either way.
            bool accepted = false;
            Guid registeredTransactionId = Guid.Empty;
            byte[] actionDigest = new byte[32];
            try
            {
                Recipe recipe;
                ChestPaymentService.PaymentCostSnapshot costs;
                if (TryResolveHostRecipe(request, out recipe, out costs))
                {
                    actionDigest = ComputeActionDigest(request, peer, costs);
                    ChestPaymentCoordinator.UnfundedIntent intent;
                    // Registers an unfunded intent for this connection and nonce, then starts a
                    // host round for it. If the round cannot start, the intent is cancelled right
                    // away so it does not stay registered.
                    if (ChestPaymentCoordinator.TryBeginRemoteIntent(
                            connection, request.Nonce, worldUid,
                            request.CandidateChestIds, costs, actionDigest, out intent))
                    {
                        if (ChestPaymentHostRound.TryBegin(intent, false))
                        {
                            accepted = true;
                            registeredTransactionId = intent.Identity.TransactionId;
                            Squirrel.LogUnfundedCraftRequestAccepted(
                                registeredTransactionId, actualPlayerId, costs.Count);
                        }
                        else
                        {
                            ChestPaymentCoordinator.TryCancelRemoteIntent(connection, request.Nonce);
                        }
                    }
                }
            }
            catch
            {
                // Any exception from validation or registration becomes a plain rejection reply.
                accepted = false;
                registeredTransactionId = Guid.Empty;
                actionDigest = new byte[32];
            }

            // Reply layout is version, nonce, epoch, world uid, accepted, transaction id, digest;
            // OnGuestCraftReply reads it in that order.
            ZPackage reply = new ZPackage();
            reply.Write(ProtocolVersion);
            reply.Write(request.Nonce.ToString("N"));
            reply.Write(epoch.ToString("N"));
            reply.Write(worldUid);
            reply.Write(accepted);
            reply.Write(registeredTransactionId.ToString("N"));
            reply.Write(actionDigest);
            if (reply.Size() <= MaximumPacketBytes)
            {
                try { connection.Invoke(CraftReplyRpc, new object[] { reply }); }
                catch { }
            }
        }

        /// <summary>
        /// Sends the round outcome to the guest that owns the intent. It returns false without
        /// sending when the connection is down or not payment-ready, when the intent's world or
        /// session epoch no longer match the host's, or when the outcome is outside 1 to 4. True
        /// only means Invoke did not throw.
        /// </summary>
        internal static bool TrySendHostRoundResult(
            ChestPaymentCoordinator.UnfundedIntent intent,
            HostRoundOutcome outcome)
        {
            if (intent == null || intent.Identity == null || intent.Connection == null ||
                !intent.Connection.IsConnected() ||
                !ChestPaymentService.IsPaymentPeerReady(intent.Connection))
            {
                return false;
            }

            long worldUid;
            Guid epoch;
            if (!TryGetContext(out worldUid, out epoch) ||
                intent.Identity.WorldUid != worldUid ||
                intent.Identity.HostSessionEpoch != epoch ||
                (int)outcome < (int)HostRoundOutcome.Unavailable ||
                (int)outcome > (int)HostRoundOutcome.Funded)
            {
                return false;
            }

            ZPackage package = new ZPackage();
            package.Write(ProtocolVersion);
            package.Write(intent.RequestNonce.ToString("N"));
            package.Write(intent.Identity.TransactionId.ToString("N"));
            package.Write(epoch.ToString("N"));
            package.Write(worldUid);
            package.Write((int)outcome);
            if (package.Size() > MaximumPacketBytes)
            {
                return false;
            }

            try
            {
                intent.Connection.Invoke(CraftRoundResultRpc, new object[] { package });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guest receipt of the native craft outcome. It is sent only after a Funded result set
        /// NativeReported, and only with the 32-byte digest from the reply. The next resend is
        /// scheduled before the packet is built, so an oversized or throwing send still waits
        /// RetrySeconds; a send at t=50 schedules the next at t=52.
        /// </summary>
        private static void SendNativeResult(PendingRequest pending, float now)
        {
            if (pending == null || !pending.NativeReported ||
                pending.ActionDigest == null || pending.ActionDigest.Length != 32)
            {
                return;
            }

            pending.NextResultSendTime = now + RetrySeconds;
            ZPackage receipt = new ZPackage();
            receipt.Write(ProtocolVersion);
            receipt.Write(pending.Intent.RequestNonce.ToString("N"));
            receipt.Write(pending.TransactionId.ToString("N"));
            receipt.Write(pending.Intent.HostEpoch.ToString("N"));
            receipt.Write(pending.Intent.WorldUid);
            receipt.Write((int)pending.NativeResult);
            receipt.Write(pending.ActionDigest);
            if (receipt.Size() > MaximumPacketBytes)
            {
                return;
            }

            try { pending.Connection.Invoke(CraftEffectReceiptRpc, new object[] { receipt }); }
            catch { }
        }

        /// <summary>
        /// Host handler for the guest's receipt. It checks the packet's shape, a result code of 1
        /// to 3 and a 32-byte digest, then lets ChestPaymentHostRound match the receipt to its
        /// round.
        /// </summary>
        internal static void OnHostCraftEffectReceipt(ZRpc connection, ZPackage packet)
        {
            if (!ChestPaymentService.IsPaymentPeerReady(connection) ||
                packet == null || packet.Size() < 8 || packet.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                Guid nonce;
                Guid transactionId;
                Guid epoch;
                if (packet.ReadInt() != ProtocolVersion ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out nonce) ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out transactionId) ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out epoch))
                {
                    return;
                }

                long worldUid = packet.ReadLong();
                int result = packet.ReadInt();
                if (result < 1 || result > 3 || packet.ReadInt() != 32)
                {
                    return;
                }

                byte[] actionDigest = packet.ReadByteArray(32);
                if (actionDigest == null || actionDigest.Length != 32 ||
                    packet.GetPos() != packet.Size())
                {
                    return;
                }

                // The int is cast only after the 1 to 3 range check above.
                if (!ChestPaymentHostRound.OnCraftEffectReceipt(
                        connection, transactionId, nonce, epoch, worldUid, actionDigest,
                        (ChestPaymentCraftEntry.NativeCraftOutcome)result))
                {
                    return;
                }

                // The ack is sent only when the round took the receipt, and it echoes the result
                // so the guest can confirm the host recorded the same outcome.
                ZPackage ack = new ZPackage();
                ack.Write(ProtocolVersion);
                ack.Write(nonce.ToString("N"));
                ack.Write(transactionId.ToString("N"));
                ack.Write(epoch.ToString("N"));
                ack.Write(worldUid);
                ack.Write(result);
                if (ack.Size() <= MaximumPacketBytes)
                {
                    connection.Invoke(CraftEffectAckRpc, new object[] { ack });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guest handler that ends a request. The ack must arrive on the pending connection after
        /// NativeReported, and its nonce, transaction id, epoch, world and result must all equal
        /// the pending values.
        /// </summary>
        internal static void OnGuestCraftEffectAck(ZRpc connection, ZPackage packet)
        {
            PendingRequest pending = _outgoing;
            if (pending == null || !pending.NativeReported || pending.Connection != connection ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                packet == null || packet.Size() < 8 || packet.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                Guid nonce;
                Guid transactionId;
                Guid epoch;
                if (packet.ReadInt() != ProtocolVersion ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out nonce) ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out transactionId) ||
                    !Guid.TryParseExact(packet.ReadString(), "N", out epoch))
                {
                    return;
                }

                long worldUid = packet.ReadLong();
                int result = packet.ReadInt();
                if (packet.GetPos() != packet.Size() ||
                    nonce != pending.Intent.RequestNonce || transactionId != pending.TransactionId ||
                    epoch != pending.Intent.HostEpoch || worldUid != pending.Intent.WorldUid ||
                    result != (int)pending.NativeResult)
                {
                    return;
                }

                Squirrel.LogPaymentCraftRoundResult(
                    nonce, transactionId,
                    "NATIVE_RESULT_RECEIVED_BY_HOST_" + pending.NativeResult.ToString());
                // Clearing the slot here is what stops Update from resending the receipt.
                _outgoing = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resends the same prebuilt package every time, so every retry carries identical bytes and
        /// the same nonce. The next retry is scheduled even when Invoke throws.
        /// </summary>
        private static void SendCurrentRequest(float now)
        {
            if (_outgoing == null)
            {
                return;
            }

            _outgoing.NextSendTime = now + RetrySeconds;
            try { _outgoing.Connection.Invoke(CraftRequestRpc, new object[] { _outgoing.Package }); }
            catch { }
        }

        /// <summary>
        /// Per-frame driver for both slots, with deadlines measured in Time.realtimeSinceStartup.
        /// The probe and the request time out independently. A request moves through three phases:
        /// unanswered (resent every RetrySeconds until ExpiresAt), answered and waiting for a round
        /// result (no resends, same ExpiresAt), and native result reported (receipt resent until
        /// acknowledged or until ResultExpiresAt).
        /// </summary>
        internal static void Update()
        {
            if (_probe != null)
            {
                PendingProbe probe = _probe;
                // A probe ends when this peer becomes the server, the server RPC changes, or the
                // connection drops. The log records whether the host's ack had arrived.
                if (ZNet.instance == null || ZNet.instance.IsServer() ||
                    ZNet.instance.GetServerRPC() != probe.Connection ||
                    !probe.Connection.IsConnected())
                {
                    _probe = null;
                    Squirrel.LogCraftProbe(
                        "guest=DISCONNECTED; nonce=" + probe.Nonce.ToString("N") +
                        "; lastConfirmed=" + (probe.ReceivedAck ? "HOST_RECEIVED" : "GUEST_SENT") +
                        "; authorization=NOT_GRANTED; payment=NOT_STARTED");
                }
                else if (Time.realtimeSinceStartup >= probe.ExpiresAt)
                {
                    _probe = null;
                    Squirrel.LogCraftProbe(
                        "guest=" + (probe.ReceivedAck ? "RESPONSE_TIMEOUT" : "NO_ACK_TIMEOUT") +
                        "; nonce=" + probe.Nonce.ToString("N") +
                        "; lastConfirmed=" + (probe.ReceivedAck ? "HOST_RECEIVED" : "GUEST_SENT") +
                        "; hostReceipt=" + (probe.ReceivedAck ? "CONFIRMED" : "UNKNOWN") +
                        "; authorization=NOT_GRANTED; nativeCraft=UNCHANGED; payment=NOT_STARTED" +
                        (probe.ReceivedAck ? string.Empty : "; squirrel=BUSY_SIGNAL_NO_ANSWER"));
                }
            }

            if (_outgoing == null)
            {
                return;
            }

            PendingRequest pending = _outgoing;
            // Losing or replacing the host connection abandons the request and ends the local
            // payment state. Reset also drops any probe left by the branch above.
            if (ZNet.instance == null || ZNet.instance.IsServer() ||
                ZNet.instance.GetServerRPC() != pending.Connection ||
                !pending.Connection.IsConnected())
            {
                Reset();
                ChestPaymentCraftEntry.TerminateRemotePayment(pending.Intent.RequestNonce);
                return;
            }

            float now = Time.realtimeSinceStartup;
            // After the native craft has run, ExpiresAt no longer applies. The request waits up to
            // NativeResultLifetimeSeconds for the host's ack and is then dropped with only a log
            // entry; CancelPending refuses to clear a request in this phase.
            if (pending.NativeReported)
            {
                if (now >= pending.ResultExpiresAt)
                {
                    Squirrel.LogPaymentCraftRoundResult(
                        pending.Intent.RequestNonce, pending.TransactionId,
                        "NATIVE_RESULT_ACK_TIMEOUT_RECOVERY_REQUIRED");
                    _outgoing = null;
                    return;
                }

                if (now >= pending.NextResultSendTime)
                {
                    SendNativeResult(pending, now);
                }
                return;
            }

            // Example: created at t=100 with the intent due at t=130, ExpiresAt is 120. With no
            // reply, sends go out at about 100, 102 and so on to 118, and at 120 the host is told
            // to cancel and the craft is ended.
            if (now >= pending.ExpiresAt)
            {
                CancelPending();
                ChestPaymentCraftEntry.TerminateRemotePayment(pending.Intent.RequestNonce);
                Squirrel.LogPaymentCraftRoundResult(
                    pending.Intent.RequestNonce, pending.TransactionId,
                    pending.Answered ? "HOST_RESULT_TIMEOUT" : "NO_REQUEST_REPLY_TIMEOUT");
            }
            else if (!pending.Answered && now >= pending.NextSendTime)
            {
                SendCurrentRequest(now);
            }
        }

        /// <summary>
        /// Guest only. Sends the exact packet a real submission would, but under CraftProbeRpc, and
        /// only when diagnostics are enabled and no probe or request is in flight. It never marks
        /// payment pending, so the guest's craft state does not change whatever the host answers.
        /// </summary>
        internal static bool TrySendDiagnosticProbe(ChestPaymentCraftEntry.CraftIntent intent)
        {
            long worldUid;
            Guid epoch;
            if (_probe != null || _outgoing != null || intent == null || intent.StandardCosts == null ||
                !Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments) ||
                ZNet.instance == null || ZNet.instance.IsServer() ||
                !TryGetContext(out worldUid, out epoch) ||
                intent.WorldUid != worldUid || intent.HostEpoch != epoch)
            {
                return false;
            }

            ZRpc connection = ZNet.instance.GetServerRPC();
            ZPackage request;
            if (connection == null || !connection.IsConnected() ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                !TryWriteRequest(intent, out request))
            {
                Squirrel.LogCraftProbe("guest=SKIPPED; reason=no-ready-connection-or-candidates");
                return false;
            }

            // The slot is set before Invoke and cleared again if the send throws.
            _probe = new PendingProbe(intent, connection);
            try
            {
                connection.Invoke(CraftProbeRpc, new object[] { request });
                Squirrel.LogCraftProbe(
                    "guest=SENT; nonce=" + intent.RequestNonce.ToString("N") +
                    "; nativeCraft=UNCHANGED; materialsRemovedByProbe=0");
                return true;
            }
            catch
            {
                _probe = null;
                Squirrel.LogCraftProbe("guest=SEND_FAILED; nativeCraft=UNCHANGED");
                return false;
            }
        }

        /// <summary>
        /// Host side of the probe. It acks as soon as the packet parses, then runs the same
        /// identity, session, recipe, cost and intent-registration checks as OnHostCraftRequest. It
        /// cancels the registered intent straight away and never starts a host round, so a pass
        /// means only that the request cleared those checks.
        /// </summary>
        internal static void OnHostDiagnosticProbe(ZRpc connection, ZPackage package)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive)
            {
                return;
            }

            Squirrel.LogCraftProbe(
                "host=RPC_RECEIVED; packetBytes=" + (package == null ? 0 : package.Size()).ToString());
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Squirrel.LogCraftProbe("host=EARLY_REJECT; reason=not-server");
                return;
            }

            CraftRequest request;
            if (!TryReadRequest(package, out request))
            {
                Squirrel.LogCraftProbe("host=EARLY_REJECT; reason=invalid-request-packet; nonce=UNKNOWN");
                return;
            }

            string nonceText = request.Nonce.ToString("N");
            Squirrel.LogCraftProbe("host=REQUEST_PARSED; nonce=" + nonceText);
            SendDiagnosticProbeAck(connection, request);
            // With host diagnostics off, the guest still gets the ack, followed by a rejection
            // with reason host-probe-disabled.
            if (!Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticCraftBuildPayments))
            {
                SendDiagnosticProbeDecision(connection, request, false, "host-probe-disabled");
                return;
            }

            if (!ChestPaymentService.IsPaymentPeerReady(connection))
            {
                RejectProbeEarly(connection, request, "peer-handshake-not-ready");
                return;
            }

            ZNetPeer peer;
            if (!ChestPaymentService.TryResolveRequestingPeer(connection, out peer))
            {
                RejectProbeEarly(connection, request, "peer-unresolved");
                return;
            }

            long actualPlayerId;
            if (!ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out actualPlayerId))
            {
                RejectProbeEarly(connection, request, "peer-character-identity-unavailable");
                return;
            }

            long worldUid;
            Guid epoch;
            if (!TryGetContext(out worldUid, out epoch))
            {
                RejectProbeEarly(connection, request, "missing-host-session");
                return;
            }

            if (request.WorldUid != worldUid || request.HostEpoch != epoch ||
                request.PlayerId != actualPlayerId)
            {
                RejectProbeEarly(connection, request, "session-or-player-mismatch");
                return;
            }

            bool preliminaryPass = false;
            string reason = "host-recipe-not-verified";
            try
            {
                ChestPaymentService.PaymentCostSnapshot possibleCosts;
                Recipe unusedRecipe;
                if (TryResolveHostRecipe(request, out unusedRecipe, out possibleCosts))
                {
                    byte[] digest = ComputeActionDigest(request, peer, possibleCosts);
                    reason = "unfunded-intent-rejected";
                    ChestPaymentCoordinator.UnfundedIntent intent;
                    // preliminaryPass is whether undoing the just-made registration succeeded.
                    if (ChestPaymentCoordinator.TryBeginRemoteIntent(
                            connection, request.Nonce, worldUid,
                            request.CandidateChestIds, possibleCosts, digest, out intent))
                    {
                        preliminaryPass = ChestPaymentCoordinator.TryCancelRemoteIntent(
                            connection, request.Nonce);
                        reason = preliminaryPass ? "preliminary-verified" : "probe-intent-cleanup-failed";
                    }
                }
            }
            catch (Exception error)
            {
                preliminaryPass = false;
                reason = "host-validation-exception-" + error.GetType().Name;
            }
            finally
            {
                // Attempts a cancel on every path, including an exception thrown between
                // registration and the first cancel. If this cancel throws, the probe reports a
                // failure with the exception type as its reason.
                try { ChestPaymentCoordinator.TryCancelRemoteIntent(connection, request.Nonce); }
                catch (Exception error)
                {
                    preliminaryPass = false;
                    reason = "host-cleanup-exception-" + error.GetType().Name;
                }
            }

            Squirrel.LogCraftProbe(
                "host=" + (preliminaryPass ? "PRELIMINARY_PASS" : "PRELIMINARY_REJECT") +
                "; nonce=" + nonceText +
                "; reason=" + reason +
                "; player=" + actualPlayerId.ToString() +
                "; candidates=" + request.CandidateChestIds.Length.ToString() +
                "; wardCoverage=INCOMPLETE; station=NOT_CHECKED; authorization=NOT_GRANTED" +
                "; materialsRemovedByProbe=0");

            SendDiagnosticProbeDecision(connection, request, preliminaryPass, reason);
        }

        /// <summary>
        /// Logs and replies with a rejection for checks that fail before any recipe work is done.
        /// </summary>
        private static void RejectProbeEarly(ZRpc connection, CraftRequest request, string reason)
        {
            Squirrel.LogCraftProbe(
                "host=EARLY_REJECT; nonce=" + request.Nonce.ToString("N") + "; reason=" + reason);
            SendDiagnosticProbeDecision(connection, request, false, reason);
        }

        /// <summary>
        /// Entry point for a chest-paid craft. On the server it takes the local path. On a guest it
        /// refuses while another request is pending, or when the intent's world or epoch differ
        /// from the current session; otherwise it builds the packet, marks the craft pending and
        /// sends the first attempt. True means the request is in flight, not that the host accepted
        /// it.
        /// </summary>
        internal static bool TrySubmit(ChestPaymentCraftEntry.CraftIntent intent)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive)
            {
                return false;
            }

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return TrySubmitLocalHost(intent);
            }

            long worldUid;
            Guid epoch;
            if (_outgoing != null || intent == null || intent.StandardCosts == null ||
                ZNet.instance == null || ZNet.instance.IsServer() ||
                !TryGetContext(out worldUid, out epoch) ||
                intent.WorldUid != worldUid || intent.HostEpoch != epoch)
            {
                return false;
            }

            ZRpc connection = ZNet.instance.GetServerRPC();
            ZPackage request;
            // TryMarkRemotePaymentPending is last in the chain, so the craft is marked pending
            // only once a valid packet exists.
            if (connection == null || !connection.IsConnected() ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                !TryWriteRequest(intent, out request) ||
                !ChestPaymentCraftEntry.TryMarkRemotePaymentPending(intent.RequestNonce))
            {
                return false;
            }

            // From here Update owns resends and timeouts.
            _outgoing = new PendingRequest(intent, connection, request);
            SendCurrentRequest(Time.realtimeSinceStartup);
            return true;
        }

        /// <summary>
        /// The host's own craft, with no packets exchanged. In place of the guest's digests, it
        /// hashes nonce, world uid, player id, recipe name, multiplier and each cost line's item
        /// name and amount with SHA-256. Each failing step undoes earlier ones: a failed pending
        /// mark cancels the intent, and a failed round start cancels the intent and ends the craft.
        /// </summary>
        private static bool TrySubmitLocalHost(ChestPaymentCraftEntry.CraftIntent intent)
        {
            List<ZDOID> chests;
            string bindingReason;
            if (intent == null || intent.StandardCosts == null || intent.Recipe == null ||
                intent.GuestEligibility == null ||
                !ChestPaymentCraftEntry.TryRevalidateGuestBinding(intent.RequestNonce, out bindingReason) ||
                !ChestPaymentService.TryCollectCraftSupplyChests(intent.Player, out chests) ||
                chests.Count == 0)
            {
                return false;
            }

            ZPackage fingerprint = new ZPackage();
            fingerprint.Write(intent.RequestNonce.ToString("N"));
            fingerprint.Write(intent.WorldUid);
            fingerprint.Write(intent.PlayerId);
            fingerprint.Write(intent.Recipe.name ?? string.Empty);
            fingerprint.Write(intent.MultiCrafting ? intent.MultiCraftAmount : 1);
            for (int index = 0; index < intent.StandardCosts.Count; index++)
            {
                ChestPaymentService.CostLine line = intent.StandardCosts.GetLine(index);
                fingerprint.Write(line.ItemName);
                fingerprint.Write(line.Amount);
            }
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(fingerprint.GetArray());
            }

            ChestPaymentCoordinator.UnfundedIntent unfunded;
            if (!ChestPaymentCoordinator.TryBeginLocalIntent(
                    intent.Player, intent.RequestNonce, chests.ToArray(),
                    intent.StandardCosts, digest, out unfunded))
            {
                return false;
            }
            if (!ChestPaymentCraftEntry.TryMarkRemotePaymentPending(intent.RequestNonce))
            {
                // The local intent is cancelled with a null connection.
                ChestPaymentCoordinator.TryCancelRemoteIntent(null, intent.RequestNonce);
                return false;
            }
            if (ChestPaymentHostRound.TryBegin(unfunded, false))
            {
                return true;
            }

            ChestPaymentCoordinator.TryCancelRemoteIntent(null, intent.RequestNonce);
            ChestPaymentCraftEntry.TerminateRemotePayment(intent.RequestNonce);
            return false;
        }

        /// <summary>
        /// Guest handler for the host's accept or reject. Only the first matching reply counts.
        /// Later replies for the same request, such as answers to resent copies, are ignored
        /// through Answered.
        /// </summary>
        internal static void OnGuestCraftReply(ZRpc connection, ZPackage package)
        {
            if (_outgoing == null || _outgoing.Connection != connection ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                package == null || package.Size() < 8 || package.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != ProtocolVersion)
                {
                    return;
                }

                Guid noncePacket;
                Guid transactionId;
                Guid epochPacket = Guid.Empty;
                if (!Guid.TryParseExact(package.ReadString(), "N", out noncePacket) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out epochPacket))
                {
                    return;
                }

                long worldUid = package.ReadLong();
                bool accepted = package.ReadBool();
                if (!Guid.TryParseExact(package.ReadString(), "N", out transactionId))
                {
                    return;
                }

                if (package.ReadInt() != 32)
                {
                    return;
                }

                byte[] actionDigest = package.ReadByteArray(32);
                if (actionDigest.Length != 32 || package.GetPos() != package.Size())
                {
                    return;
                }

                PendingRequest pending = _outgoing;
                // An accepted reply must carry a non-empty transaction id. A rejection may carry
                // the empty id the host sends when it refuses.
                if (pending.Answered ||
                    pending.Intent.RequestNonce != noncePacket ||
                    pending.Intent.HostEpoch != epochPacket ||
                    pending.Intent.WorldUid != worldUid ||
                    (accepted && transactionId == Guid.Empty))
                {
                    return;
                }

                pending.Answered = true;
                pending.Accepted = accepted;
                pending.TransactionId = transactionId;
                pending.ActionDigest = actionDigest;
                // On acceptance the request stays pending with its transaction id and digest until
                // the round result arrives. On rejection the host is sent a cancel and the local
                // craft is ended.
                if (accepted)
                {
                    Squirrel.LogPaymentCraftRoundResult(noncePacket, transactionId, "UNFUNDED_REQUEST_ACCEPTED");
                }
                else
                {
                    Squirrel.LogPaymentCraftRoundResult(noncePacket, Guid.Empty, "HOST_REJECTED_UNFUNDED_REQUEST");
                    CancelPending();
                    ChestPaymentCraftEntry.TerminateRemotePayment(noncePacket);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guest handler for the host's round outcome. It is taken only after an accepted reply,
        /// and only when every echoed id matches. Funded runs the native craft now and starts the
        /// receipt loop; any other outcome cancels the request and ends the craft.
        /// </summary>
        internal static void OnGuestCraftRoundResult(ZRpc connection, ZPackage package)
        {
            PendingRequest pending = _outgoing;
            if (pending == null || !pending.Answered || !pending.Accepted ||
                connection != pending.Connection ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                package == null || package.Size() < 8 ||
                package.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != ProtocolVersion)
                {
                    return;
                }
                Guid nonce, transactionId, epoch;
                if (!Guid.TryParseExact(package.ReadString(), "N", out nonce) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out transactionId) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out epoch))
                {
                    return;
                }
                long world = package.ReadLong();
                int result = package.ReadInt();
                if (package.GetPos() != package.Size() ||
                    nonce != pending.Intent.RequestNonce || transactionId != pending.TransactionId ||
                    epoch != pending.Intent.HostEpoch || world != pending.Intent.WorldUid ||
                    result < (int)HostRoundOutcome.Unavailable ||
                    result > (int)HostRoundOutcome.Funded)
                {
                    return;
                }
                HostRoundOutcome outcome = (HostRoundOutcome)result;
                Squirrel.LogPaymentCraftRoundResult(nonce, transactionId, outcome.ToString());
                if (outcome == HostRoundOutcome.Funded)
                {
                    pending.NativeReported = true;
                    // Whatever the native continuation reports is both logged and echoed to the
                    // host. The 0 in NextResultSendTime is replaced at once by the immediate send
                    // below.
                    pending.NativeResult = ChestPaymentCraftEntry.TryContinueFundedNativeCraft(nonce);
                    pending.ResultExpiresAt = Time.realtimeSinceStartup + NativeResultLifetimeSeconds;
                    pending.NextResultSendTime = 0f;
                    Squirrel.LogPaymentCraftRoundResult(
                        nonce, transactionId, "NATIVE_EFFECT_" + pending.NativeResult.ToString());
                    SendNativeResult(pending, Time.realtimeSinceStartup);
                }
                else
                {
                    CancelPending();
                    ChestPaymentCraftEntry.TerminateRemotePayment(nonce);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends the probe. A matching verdict clears _probe and logs it; the reason must be 1 to 96
        /// characters long.
        /// </summary>
        internal static void OnGuestDiagnosticProbeReply(ZRpc connection, ZPackage package)
        {
            if (_probe == null || _probe.Connection != connection ||
                !ChestPaymentService.IsCurrentHostConnection(connection) ||
                package == null || package.Size() < 8 ||
                package.Size() > MaximumPacketBytes)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != ProtocolVersion)
                {
                    return;
                }

                Guid nonce;
                Guid epoch;
                if (!Guid.TryParseExact(package.ReadString(), "N", out nonce) ||
                    !Guid.TryParseExact(package.ReadString(), "N", out epoch))
                {
                    return;
                }

                long worldUid = package.ReadLong();
                bool preliminaryPass = package.ReadBool();
                string reason = package.ReadString();
                if (package.GetPos() != package.Size() ||
                    reason == null || reason.Length == 0 || reason.Length > 96 ||
                    nonce != _probe.Nonce || epoch != _probe.HostEpoch || worldUid != _probe.WorldUid)
                {
                    return;
                }

                _probe = null;
                Squirrel.LogCraftProbe(
                    "guest=HOST_REPLY; nonce=" + nonce.ToString("N") +
                    "; preliminary=" + (preliminaryPass ? "PASS" : "REJECT") +
                    "; reason=" + reason + "; wardCoverage=INCOMPLETE; station=NOT_CHECKED" +
                    "; authorization=NOT_GRANTED; nativeCraft=UNCHANGED");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the accepted transaction id and action digest. The digest is cloned, so callers
        /// cannot alter the copy held for the receipt.
        /// </summary>
        internal static bool TryGetAcceptedRequest(
            out Guid transactionId,
            out byte[] actionDigest)
        {
            transactionId = Guid.Empty;
            actionDigest = null;
            if (_outgoing == null || !_outgoing.Answered || !_outgoing.Accepted ||
                _outgoing.TransactionId == Guid.Empty ||
                _outgoing.ActionDigest == null || _outgoing.ActionDigest.Length != 32)
            {
                return false;
            }

            transactionId = _outgoing.TransactionId;
            actionDigest = (byte[])_outgoing.ActionDigest.Clone();
            return true;
        }

        /// <summary>
        /// Once the native craft has been reported, this returns without change. Otherwise it
        /// clears _outgoing first and, if the connection is still up, sends a best-effort cancel
        /// holding only version and nonce, without waiting for a reply. Callers end the local craft
        /// themselves.
        /// </summary>
        internal static void CancelPending()
        {
            PendingRequest pending = _outgoing;
            if (pending != null && pending.NativeReported)
            {
                return;
            }

            _outgoing = null;
            if (pending == null || pending.Connection == null ||
                !pending.Connection.IsConnected())
            {
                return;
            }

            ZPackage cancel = new ZPackage();
            cancel.Write(ProtocolVersion);
            cancel.Write(pending.Intent.RequestNonce.ToString("N"));
            try { pending.Connection.Invoke(CraftCancelRpc, new object[] { cancel }); }
            catch { }
        }

        /// <summary>
        /// Host handler for a guest's cancel. The packet must be 8 to 128 bytes and hold only
        /// version and nonce. The intent is looked up together with the sending connection.
        /// </summary>
        internal static void OnHostCraftCancel(ZRpc connection, ZPackage package)
        {
            if (!ChestPaymentService.IsPaymentPeerReady(connection) ||
                package == null || package.Size() > 128 || package.Size() < 8)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != ProtocolVersion)
                {
                    return;
                }
                Guid nonce;
                if (!Guid.TryParseExact(package.ReadString(), "N", out nonce) ||
                    package.GetPos() != package.Size())
                {
                    return;
                }
                ChestPaymentCoordinator.TryCancelRemoteIntent(connection, nonce);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Host-side parsed request. Only TryReadRequest fills it, after all its checks, so every
        /// field is non-empty and in range.
        /// </summary>
        private sealed class CraftRequest
        {
            internal Guid Nonce;
            internal Guid HostEpoch;
            internal long WorldUid;
            internal long PlayerId;
            internal string RecipeName;
            internal string OutputPrefab;
            internal int Variant;
            internal int Multiplier;
            internal byte[] DefinitionDigest;
            internal byte[] CostDigest;
            internal ZDOID[] CandidateChestIds;
        }

        /// <summary>
        /// Guest record of one in-flight request across all its phases. The readonly fields are
        /// fixed at submit; the rest are advanced by the reply, the round result and Update.
        /// </summary>
        private sealed class PendingRequest
        {
            internal readonly ChestPaymentCraftEntry.CraftIntent Intent;
            internal readonly ZRpc Connection;
            internal readonly ZPackage Package;
            internal readonly float ExpiresAt;
            internal float NextSendTime;
            /// <summary>
            /// Set once by the first matching reply. Accepted, TransactionId and ActionDigest mean
            /// something only after that.
            /// </summary>
            internal bool Answered;
            internal bool Accepted;
            internal Guid TransactionId;
            internal byte[] ActionDigest;
            /// <summary>
            /// True once a Funded result has run the native craft. From then on CancelPending
            /// refuses, and Update only resends the receipt until ResultExpiresAt.
            /// </summary>
            internal bool NativeReported;
            internal ChestPaymentCraftEntry.NativeCraftOutcome NativeResult;
            internal float ResultExpiresAt;
            internal float NextResultSendTime;

            internal PendingRequest(
                ChestPaymentCraftEntry.CraftIntent intent,
                ZRpc connection,
                ZPackage package)
            {
                Intent = intent;
                Connection = connection;
                Package = package;
                // The earlier of the intent's own deadline and now plus 20 seconds. For example,
                // now 100 with an intent deadline of 150 gives 120.
                ExpiresAt = Math.Min(
                    intent.ExpiresAt,
                    Time.realtimeSinceStartup + RequestLifetimeSeconds);
            }
        }

        /// <summary>
        /// Holds only the ids needed to match the host's ack and verdict, plus the connection and a
        /// deadline computed as in PendingRequest.
        /// </summary>
        private sealed class PendingProbe
        {
            internal readonly Guid Nonce;
            internal readonly Guid HostEpoch;
            internal readonly long WorldUid;
            internal readonly ZRpc Connection;
            internal readonly float ExpiresAt;
            internal bool ReceivedAck;

            internal PendingProbe(
                ChestPaymentCraftEntry.CraftIntent intent,
                ZRpc connection)
            {
                Nonce = intent.RequestNonce;
                HostEpoch = intent.HostEpoch;
                WorldUid = intent.WorldUid;
                Connection = connection;
                ExpiresAt = Math.Min(
                    intent.ExpiresAt,
                    Time.realtimeSinceStartup + RequestLifetimeSeconds);
            }
        }
    }
}
