/*
 * Runs the host side of paying for a craft from chests that may belong to several peers, one round
 * per transaction id held in Pending. TryBegin opens a round and sends the first quote request,
 * and Update then moves it forward once per call through quote, preparation, owner debits, craft
 * authorization, a wait for the native craft result, and settlement or refund. OnOwnerDebitAnswer,
 * OnCraftEffectReceipt and OnOwnerFinalAnswer only record what peers report, and Update acts on it
 * on its next pass. Any uncertain money state moves the decision journal to RecoveryRequired,
 * blocks the session and ends the round. RecentEffects keeps craft receipts after a round is
 * released, and Reset discards all state whenever this peer stops being the server or the network
 * object changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthkeeper
{
    internal static class ChestPaymentHostRound
    {
        /// <summary>
        /// TryBegin refuses a round with fewer than 1 or more than this many candidate chests.
        /// </summary>
        private const int MaximumCandidateQuotes = 64;
        /// <summary>
        /// Cap on rounds tracked at once; TryBegin returns false once Pending holds this many.
        /// </summary>
        private const int MaximumPendingRounds = 64;

        /// <summary>
        /// Keyed by transaction id; entries leave only through the deferred removal at the end of
        /// Update or through Reset.
        /// </summary>
        private static readonly Dictionary<Guid, PendingRound> Pending = new Dictionary<Guid, PendingRound>();
        /// <summary>
        /// Keeps the intent and native outcome of released remote rounds so a repeated effect
        /// receipt can still be checked. Entries are added only by Release, capped at 256, and
        /// cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<Guid, EffectReceipt> RecentEffects = new Dictionary<Guid, EffectReceipt>();
        /// <summary>
        /// The server network object seen on the last Update; a different instance means a new
        /// session, so every round is dropped.
        /// </summary>
        private static ZNet _observedNetwork;

        /// <summary>
        /// Mutable state for one transaction, read and written only by this class's methods on the
        /// Update path and the answer handlers.
        /// </summary>
        private sealed class PendingRound
        {
            internal readonly ChestPaymentCoordinator.UnfundedIntent Intent;
            /// <summary>
            /// Taken once when the round is built; its order is the order in which single-chest
            /// quotes are tried.
            /// </summary>
            internal readonly ZDOID[] Candidates;
            /// <summary>
            /// NextCandidate indexes the next single candidate to try. CurrentCandidate is only
            /// logged: the 1-based position of the last single candidate, or the chest count of a
            /// combined quote.
            /// </summary>
            internal int NextCandidate;
            internal int CurrentCandidate;
            /// <summary>
            /// Makes sure the multi-chest quote is attempted at most once per round.
            /// </summary>
            internal bool CombinedTried;
            internal ChestPaymentQuoteRound.Round Quote;
            internal ChestPaymentPreparationRound.Round Preparation;
            internal ChestPaymentHostFunding.Round Funding;
            /// <summary>
            /// FundingFailed is set when any debit dispatch or owner receipt fails; Update then
            /// ends the round as unavailable with recovery.
            /// </summary>
            internal bool FundingFailed;
            internal float FundingExpiresAt;
            internal bool IsBuild;
            /// <summary>
            /// Set only after funds are committed and the journal reaches ActionAuthorized, just
            /// before the Funded outcome goes out.
            /// </summary>
            internal bool ActionAuthorized;
            /// <summary>
            /// True once a native craft outcome is known, either from the local continue call or
            /// from the first valid remote receipt.
            /// </summary>
            internal bool ActionOutcomeRecorded;
            internal ChestPaymentCraftEntry.NativeCraftOutcome ActionOutcome;
            internal float ActionExpiresAt;
            internal bool FinalStarted;
            /// <summary>
            /// Chosen once when finalization starts: true refunds owners, false settles them.
            /// </summary>
            internal bool FinalRefund;
            /// <summary>
            /// One flag per funding participant, in the same order as the funding round's Requests.
            /// </summary>
            internal bool[] OwnerFinalAcknowledged;
            internal float FinalExpiresAt;
            internal float NextFinalSendAt;
            /// <summary>
            /// The round is finished, by settling, refunding or recovery; Update releases and
            /// removes terminal rounds.
            /// </summary>
            internal bool Terminal;

            internal PendingRound(ChestPaymentCoordinator.UnfundedIntent intent, bool isBuild)
            {
                Intent = intent;
                Candidates = intent.CopyCandidateChestIds();
                IsBuild = isBuild;
            }
        }

        private sealed class EffectReceipt
        {
            internal ChestPaymentCoordinator.UnfundedIntent Intent;
            internal ChestPaymentCraftEntry.NativeCraftOutcome Outcome;
        }

        /// <summary>
        /// Every log line carries the transaction id together with the current candidate position
        /// and the candidate count.
        /// </summary>
        private static void Log(PendingRound pending, string stage, string result)
        {
            Squirrel.LogPaymentHostRound(pending.Intent.Identity.TransactionId, stage, result,
                pending.CurrentCandidate, pending.Candidates.Length);
        }

        /// <summary>
        /// Tries to move the journal to RecoveryRequired unless it is already there or final, and
        /// ignores whether that advance succeeds. The session block and the Terminal flag apply in
        /// every case, even with no funding round.
        /// </summary>
        private static void MarkRecovery(PendingRound pending, string reason)
        {
            if (pending.Funding != null
                && pending.Funding.Journal != null
                && pending.Funding.Journal.CurrentPhase
                    != ChestPaymentHostDecisionJournal.Phase.RecoveryRequired
                && pending.Funding.Journal.CurrentPhase
                    != ChestPaymentHostDecisionJournal.Phase.Settled
                && pending.Funding.Journal.CurrentPhase
                    != ChestPaymentHostDecisionJournal.Phase.Refunded)
            {
                ChestPaymentHostDecisionJournal.TryAdvance(
                    pending.Funding.Journal,
                    ChestPaymentHostDecisionJournal.Phase.RecoveryRequired);
            }
            ChestPaymentRecoveryGate.BlockCurrentSession();
            Log(pending, "RECOVERY_REQUIRED", reason);
            pending.Terminal = true;
        }

        /// <summary>
        /// Cleans up a round that is leaving Pending. A funded round that is not terminal may
        /// already have debited owners, so recovery is marked before anything else.
        /// </summary>
        private static void Release(PendingRound pending)
        {
            if (pending.Funding != null && !pending.Terminal)
            {
                MarkRecovery(pending, "ROUND_RELEASED_WITH_POSSIBLE_DEBIT");
            }
            if (pending.Preparation != null)
            {
                ChestPaymentPreparationRound.Cancel(pending.Preparation);
                pending.Preparation = null;
            }
            // Only remote intents with a known outcome are kept. When the cache holds 256 entries,
            // the receipt is dropped and a later repeat for that transaction returns false.
            if (pending.ActionOutcomeRecorded
                && !pending.Intent.IsLocalHost
                && !RecentEffects.ContainsKey(pending.Intent.Identity.TransactionId)
                && RecentEffects.Count < 256)
            {
                RecentEffects.Add(pending.Intent.Identity.TransactionId,
                    new EffectReceipt { Intent = pending.Intent, Outcome = pending.ActionOutcome });
            }
            // Runs for every released round, whatever its outcome.
            ChestPaymentCoordinator.TryCancelRemoteIntent(
                pending.Intent.Connection,
                pending.Intent.RequestNonce);
        }

        /// <summary>
        /// Reports the round's outcome to the requester. A local-host intent is served by direct
        /// calls and always returns true; a remote intent returns whether the protocol send
        /// succeeded.
        /// </summary>
        private static bool SendOutcome(PendingRound pending,
            ChestPaymentCraftRequestProtocol.HostRoundOutcome outcome)
        {
            if (pending.Intent.IsLocalHost)
            {
                if (outcome == ChestPaymentCraftRequestProtocol.HostRoundOutcome.Funded)
                {
                    if (pending.IsBuild)
                    {
                        ChestPaymentBuildEntry.OnFunded(pending.Intent.RequestNonce);
                    }
                    else
                    {
                        // For a local host, a Funded craft runs the native craft at once and
                        // records its outcome, so the next Update can go straight to finalization.
                        pending.ActionOutcome =
                            ChestPaymentCraftEntry.TryContinueFundedNativeCraft(
                                pending.Intent.RequestNonce);
                        pending.ActionOutcomeRecorded = true;
                    }
                }
                else if (pending.IsBuild)
                {
                    ChestPaymentBuildEntry.OnDenied(pending.Intent.RequestNonce);
                }
                else
                {
                    ChestPaymentCraftEntry.TerminateRemotePayment(pending.Intent.RequestNonce);
                }
                return true;
            }
            if (!pending.IsBuild)
            {
                return ChestPaymentCraftRequestProtocol.TrySendHostRoundResult(
                    pending.Intent, outcome);
            }
            return ChestPaymentBuildRequestProtocol.TrySendHostRoundResult(
                pending.Intent, outcome);
        }

        /// <summary>
        /// Releasing first means funded rounds that are not terminal still get recovery marked
        /// before they are forgotten.
        /// </summary>
        internal static void Reset()
        {
            foreach (PendingRound pending in Pending.Values)
            {
                Release(pending);
            }
            Pending.Clear();
            RecentEffects.Clear();
            _observedNetwork = null;
        }

        /// <summary>
        /// Quote references are cleared before a new attempt. Callers cancel an active preparation
        /// themselves before calling this. The combined quote is tried once, then each single
        /// candidate in order, and false means nothing is left or the ZDO manager is gone.
        /// </summary>
        private static bool TryStartNextQuote(PendingRound pending)
        {
            pending.Quote = null;
            pending.Preparation = null;
            if (!pending.CombinedTried)
            {
                pending.CombinedTried = true;
                if (TryStartCombinedQuote(pending))
                {
                    return true;
                }
            }
            while (pending.NextCandidate < pending.Candidates.Length)
            {
                // The index advances before the checks, so a skipped candidate is never retried in
                // this round.
                int candidateIndex = pending.NextCandidate++;
                ZDOID candidate = pending.Candidates[candidateIndex];
                // For example, trying Candidates[2] logs position 3.
                pending.CurrentCandidate = candidateIndex + 1;
                if (ZDOMan.instance == null)
                {
                    return false;
                }
                ZDO candidateZdo = ZDOMan.instance.GetZDO(candidate);
                // Skips chests that are not loaded, that resolve to another uid, or that have no
                // owner (owner 0).
                if (candidateZdo == null || !candidateZdo.m_uid.Equals(candidate)
                    || candidateZdo.GetOwner() == 0L)
                {
                    continue;
                }
                // A single-chest request asks one owner for the full cost snapshot, with
                // participant index 0.
                if (!ChestPaymentService.TryCreateChestPrepareRequest(
                    pending.Intent.Identity, candidate, candidateZdo.GetOwner(),
                    candidateZdo.OwnerRevision, 0, pending.Intent.Costs,
                    pending.Intent.CopyActionDigest(), out ChestPaymentService.ChestPrepareRequest request))
                {
                    continue;
                }
                if (!ChestPaymentQuoteRound.TryBegin(pending.Intent,
                    new ChestPaymentService.ChestPrepareRequest[] { request }, out ChestPaymentQuoteRound.Round round))
                {
                    continue;
                }
                pending.Quote = round;
                Log(pending, "OWNER_QUOTE", "REQUESTED");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Greedily splits the cost across at most 8 candidate chests that match a registered
        /// container with CraftingSupply enabled. For example, a cost of 10 wood with chest A
        /// holding 6 and chest B holding 7 gives A 6 and B 4, as participants 0 and 1. Any
        /// shortfall returns false, and the single-chest path follows.
        /// </summary>
        private static bool TryStartCombinedQuote(PendingRound pending)
        {
            ChestPaymentService.PaymentCostSnapshot costs = pending.Intent.Costs;
            if (costs == null || costs.Count == 0)
            {
                return false;
            }
            // Tracks how much of each cost line is still unassigned; it starts at the full amount
            // of every line.
            int[] remainingAmounts = new int[costs.Count];
            for (int line = 0; line < remainingAmounts.Length; line++)
            {
                remainingAmounts[line] = costs.GetLine(line).Amount;
            }
            List<ChestPaymentService.ChestPrepareRequest> requests =
                new List<ChestPaymentService.ChestPrepareRequest>();
            // The container list is read once, then searched linearly for each candidate by
            // matching ZDO uids.
            List<Container> containers = ContainerRegistry.All();
            foreach (ZDOID candidate in pending.Candidates)
            {
                if (requests.Count >= 8)
                {
                    break;
                }
                ZDO candidateZdo = ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(candidate)
                    : null;
                if (candidateZdo == null || candidateZdo.GetOwner() == 0L)
                {
                    continue;
                }
                Container container = null;
                for (int index = 0; index < containers.Count; index++)
                {
                    ZNetView view = ContainerRegistry.GetView(containers[index]);
                    ZDO containerZdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (containerZdo != null && containerZdo.m_uid.Equals(candidate))
                    {
                        container = containers[index];
                        break;
                    }
                }
                // Candidates with no matching loaded container, or with CraftingSupply disabled,
                // add nothing.
                if (container == null || !ContainerRegistry.GetSettings(container).CraftingSupply)
                {
                    continue;
                }
                List<ChestPaymentService.CostLine> lines = new List<ChestPaymentService.CostLine>();
                for (int line = 0; line < remainingAmounts.Length; line++)
                {
                    if (remainingAmounts[line] <= 0)
                    {
                        continue;
                    }
                    ChestPaymentService.CostLine cost = costs.GetLine(line);
                    int available = InventoryTransfers.AvailableInContainer(container, cost.ItemName,
                        cost.ItemQuality, cost.MatchWorldLevel);
                    // Takes whatever the chest can cover, up to the remaining amount; lines it
                    // cannot help with are left out of its plan.
                    int consumed = Math.Min(remainingAmounts[line], available);
                    if (consumed <= 0)
                    {
                        continue;
                    }
                    remainingAmounts[line] -= consumed;
                    lines.Add(new ChestPaymentService.CostLine(cost.ItemName, consumed,
                        cost.ItemQuality, cost.MatchWorldLevel));
                }
                // Participant indices follow the order in which requests are added, so they run
                // from 0 to n-1 with no gaps.
                if (lines.Count == 0
                    || !ChestPaymentService.TryFreezeCostPlan(lines,
                        out ChestPaymentService.PaymentCostSnapshot selectedPlan)
                    || !ChestPaymentService.TryCreateChestPrepareRequest(
                        pending.Intent.Identity, candidate, candidateZdo.GetOwner(),
                        candidateZdo.OwnerRevision, requests.Count, selectedPlan,
                        pending.Intent.CopyActionDigest(), out ChestPaymentService.ChestPrepareRequest request))
                {
                    continue;
                }
                requests.Add(request);
                // Scanning stops as soon as every line is fully assigned, so later candidates are
                // not asked.
                bool complete = true;
                for (int line = 0; line < remainingAmounts.Length; line++)
                {
                    complete &= remainingAmounts[line] == 0;
                }
                if (complete)
                {
                    break;
                }
            }
            // Requests built so far are discarded if any line is still short.
            for (int line = 0; line < remainingAmounts.Length; line++)
            {
                if (remainingAmounts[line] != 0)
                {
                    return false;
                }
            }
            if (!ChestPaymentQuoteRound.TryBegin(pending.Intent, requests.ToArray(), out ChestPaymentQuoteRound.Round round))
            {
                return false;
            }
            pending.Quote = round;
            // NextCandidate is reset so that if this combined quote later fails, the single-chest
            // fallback starts from the first candidate.
            pending.CurrentCandidate = requests.Count;
            pending.NextCandidate = 0;
            Log(pending, "MULTI_OWNER_QUOTE", "REQUESTED");
            return true;
        }

        /// <summary>
        /// Starts moving money and needs the experimental setting to still be on. A false return
        /// with Funding still null moved no money. A false return after Funding is set means some
        /// debits may have happened, and Update marks recovery for that case.
        /// </summary>
        private static bool TryStartFunding(PendingRound pending)
        {
            if (HearthkeeperPlugin.ExperimentalMultiplayerChestPayments == null
                || !HearthkeeperPlugin.ExperimentalMultiplayerChestPayments.Value)
            {
                return false;
            }
            if (!ChestPaymentHostFunding.TryBegin(pending.Preparation,
                out ChestPaymentHostFunding.Round round, out string reason))
            {
                Log(pending, "FUNDING_START", reason);
                return false;
            }
            pending.Funding = round;
            // Owners have 18 seconds of real time to confirm their debits; after that Update gives
            // up with recovery.
            pending.FundingExpiresAt = Time.realtimeSinceStartup + 18f;
            for (int index = 0; index < round.Count; index++)
            {
                ChestPaymentService.ChestPrepareRequest request = round.Requests[index];
                // Each participant's dispatch is recorded with the funding round before its debit
                // is tried or sent.
                if (!ChestPaymentHostFunding.TryRecordDebitDispatch(round,
                    request.ParticipantIndex, out reason))
                {
                    pending.FundingFailed = true;
                    Log(pending, "DEBIT_DISPATCH", reason);
                    return false;
                }
                // A chest owned by the host is debited in place, and its receipt is accepted at
                // once with no sender connection.
                if (round.LocalOwner[index])
                {
                    if (!ChestPaymentOwnerEscrow.TryDebit(
                            round.Preparation.LocalPreparations[index],
                            out ChestPaymentOwnerEscrow.DebitedPayment debited, out reason)
                        || !ChestPaymentOwnerDebitReceipt.TryCreateFromOwner(debited,
                            out ChestPaymentOwnerDebitReceipt receipt)
                        || !ChestPaymentHostFunding.TryAcceptOwnerReceipt(round, null,
                            receipt, out reason))
                    {
                        pending.FundingFailed = true;
                        Log(pending, "LOCAL_OWNER_DEBIT", reason);
                        return false;
                    }
                }
                else if (!ChestPaymentOwnerDebitProtocol.TrySendOwnerDebit(
                    round.OwnerConnections[index], request))
                {
                    pending.FundingFailed = true;
                    Log(pending, "REMOTE_OWNER_DEBIT", "SEND_FAILED");
                    return false;
                }
            }
            Log(pending, "FUNDING", "OWNER_DEBITS_REQUESTED");
            return true;
        }

        /// <summary>
        /// Matches a remote owner's debit answer to a funding participant by participant index and
        /// chest id. Answers for unknown, unfunded or already failed rounds, for another epoch or
        /// world, or for no matching participant are ignored. A rejection or a receipt that is not
        /// accepted sets FundingFailed for Update to act on.
        /// </summary>
        internal static void OnOwnerDebitAnswer(ZRpc sender, Guid transactionId, Guid epoch,
            long worldUid, ZDOID chestId, int participantIndex, bool accepted,
            int sequence, int total, int[] lines, byte[] journalDigest)
        {
            if (!Pending.TryGetValue(transactionId, out PendingRound pending)
                || pending.Funding == null || pending.FundingFailed
                || pending.Intent.Identity.HostSessionEpoch != epoch
                || pending.Intent.Identity.WorldUid != worldUid)
            {
                return;
            }
            ChestPaymentHostFunding.Round round = pending.Funding;
            for (int index = 0; index < round.Count; index++)
            {
                ChestPaymentService.ChestPrepareRequest request = round.Requests[index];
                if (request.ParticipantIndex != participantIndex || !request.ChestId.Equals(chestId))
                {
                    continue;
                }
                if (!accepted
                    || !ChestPaymentOwnerDebitReceipt.TryReadRemote(request,
                        sequence, total, lines, journalDigest, out ChestPaymentOwnerDebitReceipt receipt)
                    || !ChestPaymentHostFunding.TryAcceptOwnerReceipt(round, sender, receipt, out string reason))
                {
                    pending.FundingFailed = true;
                    Log(pending, "REMOTE_OWNER_DEBIT", "RECEIPT_REJECTED");
                }
                return;
            }
        }

        /// <summary>
        /// Returns whether a craft effect receipt matches what the host expects. A transaction that
        /// is no longer pending is checked against RecentEffects, outcome included, so an exact
        /// repeat is confirmed. A pending round must be authorized, not terminal, and from the
        /// requester's connection, with matching nonce, epoch, world and a 32-byte digest.
        /// </summary>
        internal static bool OnCraftEffectReceipt(ZRpc sender, Guid transactionId, Guid nonce,
            Guid epoch, long worldUid, byte[] digest,
            ChestPaymentCraftEntry.NativeCraftOutcome outcome)
        {
            if (!Pending.TryGetValue(transactionId, out PendingRound pending))
            {
                if (!RecentEffects.TryGetValue(transactionId, out EffectReceipt receipt))
                {
                    return false;
                }
                ChestPaymentCoordinator.UnfundedIntent intent = receipt.Intent;
                if (sender != intent.Connection || intent.RequestNonce != nonce
                    || intent.Identity.HostSessionEpoch != epoch
                    || intent.Identity.WorldUid != worldUid
                    || receipt.Outcome != outcome || digest == null || digest.Length != 32)
                {
                    return false;
                }
                byte[] stored = intent.CopyActionDigest();
                int stillDifferent = 0;
                // Combines all 32 byte differences with OR so every byte is compared and no exit
                // is taken at the first mismatch.
                for (int index = 0; index < 32; index++)
                {
                    stillDifferent |= digest[index] ^ stored[index];
                }
                return stillDifferent == 0;
            }
            if (!pending.ActionAuthorized || pending.Terminal
                || sender != pending.Intent.Connection
                || pending.Intent.RequestNonce != nonce
                || pending.Intent.Identity.HostSessionEpoch != epoch
                || pending.Intent.Identity.WorldUid != worldUid
                || digest == null || digest.Length != 32)
            {
                return false;
            }
            byte[] expected = pending.Intent.CopyActionDigest();
            int different = 0;
            for (int index = 0; index < 32; index++)
            {
                different |= digest[index] ^ expected[index];
            }
            if (different != 0)
            {
                return false;
            }
            // The first valid receipt wins; a repeat is accepted only if it reports the same
            // outcome.
            if (pending.ActionOutcomeRecorded)
            {
                return pending.ActionOutcome == outcome;
            }
            // Only recorded here; Update starts finalization or recovery on its next pass.
            pending.ActionOutcome = outcome;
            pending.ActionOutcomeRecorded = true;
            Log(pending, "CRAFT_NATIVE_EFFECT", outcome.ToString());
            return true;
        }

        /// <summary>
        /// Records a remote owner's settle or refund acknowledgement. The action code must be 2
        /// while refunding and 1 while settling. Entries owned by the host are skipped because
        /// ProgressFinalization acknowledges them itself, and a rejection puts the whole round into
        /// recovery.
        /// </summary>
        internal static void OnOwnerFinalAnswer(ZRpc sender, Guid transactionId, Guid epoch,
            long worldUid, ZDOID chestId, int participantIndex, int action, bool accepted)
        {
            if (!Pending.TryGetValue(transactionId, out PendingRound pending)
                || !pending.FinalStarted || pending.Terminal || pending.Funding == null
                || pending.Intent.Identity.HostSessionEpoch != epoch
                || pending.Intent.Identity.WorldUid != worldUid
                || action != (pending.FinalRefund ? 2 : 1))
            {
                return;
            }
            ChestPaymentHostFunding.Round round = pending.Funding;
            for (int index = 0; index < round.Count; index++)
            {
                if (round.Requests[index].ParticipantIndex != participantIndex
                    || !round.Requests[index].ChestId.Equals(chestId))
                {
                    continue;
                }
                if (round.LocalOwner[index] || round.OwnerConnections[index] != sender)
                {
                    continue;
                }
                if (!accepted)
                {
                    MarkRecovery(pending, "OWNER_FINALIZATION_REJECTED");
                    return;
                }
                pending.OwnerFinalAcknowledged[index] = true;
                return;
            }
        }

        /// <summary>
        /// Returns false without recovery while debits are still outstanding, so Update keeps
        /// retrying until the funding deadline. A failed commit or journal checkpoint marks
        /// recovery. On success the Funded outcome has been sent and the round waits for the native
        /// effect.
        /// </summary>
        private static bool TryAuthorizeCraft(PendingRound pending, out string reason)
        {
            reason = "OWNER_DEBITS_PENDING";
            ChestPaymentHostFunding.Round round = pending.Funding;
            if (!ChestPaymentHostFunding.TryGetAllDebitsObserved(round, out reason))
            {
                return false;
            }
            if (!ChestPaymentHostFunding.TryCommitVerifiedFunds(round,
                    out ChestPaymentHostFunding.CommitEvidence commitEvidence, out reason)
                || !ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                    ChestPaymentHostDecisionJournal.Phase.ActionAuthorized))
            {
                MarkRecovery(pending, "ACTION_AUTH_CHECKPOINT_FAILED_" + reason);
                return false;
            }
            // Set before sending, because for a local host SendOutcome runs the craft and records
            // its outcome during the call.
            pending.ActionAuthorized = true;
            pending.ActionExpiresAt = Time.realtimeSinceStartup + 18f;
            if (!SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.Funded))
            {
                reason = "FUNDED_OUTCOME_SEND_UNCERTAIN";
                MarkRecovery(pending, reason);
                return false;
            }
            reason = "FUNDED_AUTH_SENT_WAITING_FOR_NATIVE_EFFECT";
            return true;
        }

        /// <summary>
        /// On its first call it picks refund only for ConfirmedNoEffect and checkpoints the
        /// journal; any other outcome reaching here settles. Each later call enforces an 18-second
        /// deadline and resends to unacknowledged owners every 2 seconds, which is about nine
        /// sends. Once every owner has acknowledged, it writes the final journal phase and ends the
        /// round.
        /// </summary>
        private static void ProgressFinalization(PendingRound pending)
        {
            ChestPaymentHostFunding.Round round = pending.Funding;
            if (!pending.FinalStarted)
            {
                pending.FinalRefund = pending.ActionOutcome
                    == ChestPaymentCraftEntry.NativeCraftOutcome.ConfirmedNoEffect;
                ChestPaymentHostDecisionJournal.Phase nativePhase = pending.FinalRefund
                    ? ChestPaymentHostDecisionJournal.Phase.NativeNoEffectConfirmed
                    : ChestPaymentHostDecisionJournal.Phase.NativeEffectConfirmed;
                // A refund needs both the no-effect checkpoint and RefundStarted; if either fails,
                // recovery is marked before any owner is contacted.
                if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal, nativePhase)
                    || (pending.FinalRefund
                        && !ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                            ChestPaymentHostDecisionJournal.Phase.RefundStarted)))
                {
                    MarkRecovery(pending, "NATIVE_RESULT_CHECKPOINT_FAILED");
                    return;
                }
                pending.FinalStarted = true;
                pending.OwnerFinalAcknowledged = new bool[round.Count];
                pending.FinalExpiresAt = Time.realtimeSinceStartup + 18f;
                // Zero makes the first send happen on this same call.
                pending.NextFinalSendAt = 0f;
            }
            float now = Time.realtimeSinceStartup;
            if (now >= pending.FinalExpiresAt)
            {
                MarkRecovery(pending, "OWNER_FINALIZATION_TIMEOUT");
                return;
            }
            if (now >= pending.NextFinalSendAt)
            {
                pending.NextFinalSendAt = now + 2f;
                for (int index = 0; index < round.Count; index++)
                {
                    // Stops sending once the round has become terminal.
                    if (pending.Terminal)
                    {
                        return;
                    }
                    if (pending.OwnerFinalAcknowledged[index])
                    {
                        continue;
                    }
                    ChestPaymentService.ChestPrepareRequest request = round.Requests[index];
                    if (round.LocalOwner[index])
                    {
                        // Stays false if the escrow call throws, so an exception leads to recovery
                        // just as a rejection does.
                        bool localAccepted = false;
                        try
                        {
                            localAccepted = pending.FinalRefund
                                ? ChestPaymentOwnerEscrow.TryRefundConfirmedNoEffect(
                                    request, null, true)
                                : ChestPaymentOwnerEscrow.TrySettleFunded(request, null, true);
                        }
                        catch (Exception ex)
                        {
                            Log(pending, "OWNER_FINAL_EXCEPTION", ex.GetType().Name);
                        }
                        if (!localAccepted)
                        {
                            MarkRecovery(pending, "LOCAL_OWNER_FINALIZATION_FAILED");
                            return;
                        }
                        pending.OwnerFinalAcknowledged[index] = true;
                    }
                    else if (pending.FinalRefund)
                    {
                        // Remote sends do not wait for an answer; acknowledgements arrive through
                        // OnOwnerFinalAnswer, and owners not yet acknowledged are sent again on
                        // the next pass.
                        ChestPaymentOwnerDebitProtocol.TryRefundOwner(
                            round.OwnerConnections[index], request);
                    }
                    else
                    {
                        ChestPaymentOwnerDebitProtocol.TrySettleOwner(
                            round.OwnerConnections[index], request);
                    }
                }
            }
            // Checked on every call, including calls with no sending, so the last acknowledgement
            // is acted on promptly.
            foreach (bool acknowledged in pending.OwnerFinalAcknowledged)
            {
                if (!acknowledged)
                {
                    return;
                }
            }
            if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                    pending.FinalRefund
                        ? ChestPaymentHostDecisionJournal.Phase.Refunded
                        : ChestPaymentHostDecisionJournal.Phase.Settled))
            {
                MarkRecovery(pending, "HOST_FINALIZATION_CHECKPOINT_FAILED");
                return;
            }
            Log(pending, "CRAFT_FINAL", pending.FinalRefund
                ? "ALL_OWNERS_REFUNDED"
                : "ALL_OWNERS_SETTLED");
            pending.Terminal = true;
        }

        /// <summary>
        /// Opens a round for a craft intent: builds are refused, the experimental setting must be
        /// on and the intent must be active. A repeated transaction id returns true only for the
        /// same intent object. The round is added to Pending only after a first quote request was
        /// started.
        /// </summary>
        internal static bool TryBegin(ChestPaymentCoordinator.UnfundedIntent intent,
            bool isBuild = false)
        {
            if (isBuild)
            {
                return false;
            }
            if (HearthkeeperPlugin.ExperimentalMultiplayerChestPayments == null
                || !HearthkeeperPlugin.ExperimentalMultiplayerChestPayments.Value)
            {
                return false;
            }
            if (!ChestPaymentCoordinator.IsActiveUnfundedIntent(intent))
            {
                return false;
            }
            Guid transactionId = intent.Identity.TransactionId;
            if (Pending.TryGetValue(transactionId, out PendingRound existing))
            {
                return existing.Intent == intent;
            }
            if (Pending.Count >= MaximumPendingRounds)
            {
                return false;
            }
            PendingRound pending = new PendingRound(intent, isBuild);
            // Example: an intent with 65 candidates, or with none, is logged and refused without
            // being tracked.
            if (pending.Candidates.Length < 1
                || pending.Candidates.Length > MaximumCandidateQuotes)
            {
                Log(pending, "SELECTION", "CANDIDATE_COUNT_UNSUPPORTED");
                return false;
            }
            if (!TryStartNextQuote(pending))
            {
                Log(pending, "SELECTION", "NO_QUOTABLE_CHEST");
                return false;
            }
            Pending.Add(transactionId, pending);
            return true;
        }

        /// <summary>
        /// Runs on the host once per call, moves each round forward by at most one stage, and
        /// collects finished rounds. If this peer is not the server, every round is reset. Keys are
        /// collected and removed after the loop because the dictionary cannot change while it is
        /// being enumerated.
        /// </summary>
        internal static void Update()
        {
            ZNet network = ZNet.instance;
            if (network == null || !network.IsServer())
            {
                Reset();
                return;
            }
            if (network != _observedNetwork)
            {
                Reset();
                _observedNetwork = network;
            }
            List<Guid> remove = new List<Guid>();
            foreach (KeyValuePair<Guid, PendingRound> item in Pending)
            {
                PendingRound pending = item.Value;
                // Rounds that have started funding may hold debited money, so every failure from
                // here on goes through recovery.
                if (pending.Funding != null)
                {
                    if (pending.Terminal)
                    {
                        Release(pending);
                        remove.Add(item.Key);
                        continue;
                    }
                    if (pending.ActionAuthorized)
                    {
                        if (pending.ActionOutcomeRecorded)
                        {
                            // An Unknown outcome cannot be settled or refunded safely, so it goes
                            // to recovery.
                            if (pending.ActionOutcome
                                == ChestPaymentCraftEntry.NativeCraftOutcome.Unknown)
                            {
                                MarkRecovery(pending, "NATIVE_EFFECT_UNKNOWN");
                            }
                            else
                            {
                                ProgressFinalization(pending);
                            }
                        }
                        else if (Time.realtimeSinceStartup >= pending.ActionExpiresAt)
                        {
                            MarkRecovery(pending, "NATIVE_EFFECT_RECEIPT_TIMEOUT");
                        }
                        if (pending.Terminal)
                        {
                            Release(pending);
                            remove.Add(item.Key);
                        }
                        continue;
                    }
                    // Before authorization, failed debits, an expired funding window or a lapsed
                    // intent mean debits may be partly done. The requester is told the payment is
                    // unavailable and the round goes to recovery.
                    if (pending.FundingFailed
                        || Time.realtimeSinceStartup >= pending.FundingExpiresAt
                        || !ChestPaymentCoordinator.IsActiveUnfundedIntent(pending.Intent))
                    {
                        MarkRecovery(pending, "OWNER_DEBIT_UNCERTAIN_OR_TIMEOUT");
                        SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.Unavailable);
                        Release(pending);
                        remove.Add(item.Key);
                        continue;
                    }
                    // A false return without Terminal only means owner debits are still
                    // outstanding.
                    if (TryAuthorizeCraft(pending, out string fundingReason))
                    {
                        Log(pending, "FUNDING", fundingReason);
                    }
                    else if (pending.Terminal)
                    {
                        Release(pending);
                        remove.Add(item.Key);
                    }
                    continue;
                }
                // Beyond this point no funding exists, so an expired intent ends the round with no
                // recovery.
                if (!ChestPaymentCoordinator.IsActiveUnfundedIntent(pending.Intent))
                {
                    Log(pending, "INTENT", "EXPIRED_OR_DISCONNECTED");
                    SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.ExpiredOrDisconnected);
                    Release(pending);
                    remove.Add(item.Key);
                    continue;
                }
                if (pending.Preparation != null)
                {
                    bool hasPreparationStatus = ChestPaymentPreparationRound.TryGetStatus(
                        pending.Preparation, out ChestPaymentPreparationRound.PreparationStatus status);
                    // While owners are still preparing, the round waits for a later Update.
                    if (hasPreparationStatus
                        && status == ChestPaymentPreparationRound.PreparationStatus.Preparing)
                    {
                        continue;
                    }
                    if (hasPreparationStatus
                        && status == ChestPaymentPreparationRound.PreparationStatus.AllOwnersPrepared)
                    {
                        if (!TryStartFunding(pending))
                        {
                            // Funding being set means some debit may have been sent before the
                            // failure.
                            if (pending.Funding != null)
                            {
                                MarkRecovery(pending, "OWNER_FUNDING_DISPATCH_UNCERTAIN");
                            }
                            SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.Unavailable);
                            Release(pending);
                            remove.Add(item.Key);
                        }
                        continue;
                    }
                    // Any other or unreadable preparation status cancels it and moves on to the
                    // next candidate quote.
                    ChestPaymentPreparationRound.Cancel(pending.Preparation);
                    pending.Preparation = null;
                    Log(pending, "PREPARATION", "REJECTED");
                    if (!TryStartNextQuote(pending))
                    {
                        Log(pending, "SELECTION", "ALL_CHESTS_UNAVAILABLE");
                        SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.Unavailable);
                        Release(pending);
                        remove.Add(item.Key);
                    }
                    continue;
                }
                bool hasStatus = ChestPaymentQuoteRound.TryGetStatus(
                    pending.Quote, out ChestPaymentQuoteRound.QuoteStatus quoteStatus);
                // All quotes available and a preparation started moves the round to the
                // preparation stage.
                if (hasStatus
                    && quoteStatus == ChestPaymentQuoteRound.QuoteStatus.AllChestQuotesAvailable
                    && ChestPaymentPreparationRound.TryBegin(pending.Quote,
                        out ChestPaymentPreparationRound.Round preparation))
                {
                    pending.Preparation = preparation;
                    Log(pending, "PREPARATION", "REQUESTED");
                    continue;
                }
                if (hasStatus
                    && quoteStatus == ChestPaymentQuoteRound.QuoteStatus.AllChestQuotesAvailable)
                {
                    Log(pending, "PREPARATION", "START_REJECTED");
                }
                else if (!hasStatus || quoteStatus != ChestPaymentQuoteRound.QuoteStatus.Waiting)
                {
                    Log(pending, "OWNER_QUOTE", "UNAVAILABLE_OR_TIMED_OUT");
                }
                else
                {
                    continue;
                }
                if (!TryStartNextQuote(pending))
                {
                    Log(pending, "SELECTION", "ALL_CHESTS_UNAVAILABLE");
                    SendOutcome(pending, ChestPaymentCraftRequestProtocol.HostRoundOutcome.Unavailable);
                    Release(pending);
                    remove.Add(item.Key);
                }
            }
            // Removed after enumeration; Release has already run for each of these rounds.
            for (int index = 0; index < remove.Count; index++)
            {
                Pending.Remove(remove[index]);
            }
        }
    }
}
