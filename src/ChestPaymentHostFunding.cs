/*
 * Runs the host side of funding a chest payment shared by up to eight owners, moving one
 * transaction through a journalled sequence of steps. TryBegin checks that every owner slot is
 * prepared and opens a Round with a journal record. TryRecordDebitDispatch and
 * TryAcceptOwnerReceipt then record each owner's debit, first as dispatched and then as received.
 * TryGetAllDebitsObserved checks the paid lines against the nominal cost plan, and
 * TryCommitVerifiedFunds writes the funds commit and keeps digest evidence of it. All steps share
 * the Round's arrays and flags, and most failures after money may have moved set RecoveryRequired,
 * which makes IsCurrentHostRound reject the round from then on.
 */
using System;

namespace Hearthkeeper
{
    internal static class ChestPaymentHostFunding
    {
        /// <summary>
        /// Host state for one transaction. Every array is indexed by slot, meaning a position in
        /// Requests, not by ParticipantIndex, so methods scan Requests to turn a participant index
        /// into a slot.
        /// </summary>
        internal sealed class Round
        {
            internal readonly ChestPaymentPreparationRound.Round Preparation;
            /// <summary>
            /// The constructor stores shallow array clones, so replacing elements in the
            /// preparation's arrays later does not change these, though the element objects
            /// themselves are shared.
            /// </summary>
            internal readonly ChestPaymentService.ChestPrepareRequest[] Requests;
            internal readonly ZRpc[] OwnerConnections;
            internal readonly bool[] LocalOwner;
            /// <summary>
            /// A null entry means no receipt has been accepted for that slot yet; AnyReceived
            /// treats any non-null entry as money possibly moved.
            /// </summary>
            internal readonly ChestPaymentOwnerDebitReceipt[] Receipts;
            /// <summary>
            /// Set when a debit dispatch is recorded, before the journal write, so even a failed
            /// write counts as a possible debit for cancellation.
            /// </summary>
            internal readonly bool[] DebitRequestIssued;
            /// <summary>
            /// Lets an identical duplicate receipt be logged once per slot instead of on every
            /// resend.
            /// </summary>
            internal readonly bool[] DuplicateLogged;
            /// <summary>
            /// Null until TryBegin has opened the journal record; TryCommitVerifiedFunds refuses a
            /// round whose journal is null.
            /// </summary>
            internal ChestPaymentHostDecisionJournal.Record Journal;
            /// <summary>
            /// Set once by TryCommitVerifiedFunds; later calls compare against it instead of
            /// committing again.
            /// </summary>
            internal CommitEvidence Committed;
            internal ChestPaymentHostActionPermit.Permit IssuedPermit;
            /// <summary>
            /// Network, HostEpoch and WorldUid are captured once here, and IsCurrentHostRound
            /// compares them with live values, so a new network instance, world or host epoch ends
            /// the round.
            /// </summary>
            internal readonly ZNet Network;
            internal readonly Guid HostEpoch;
            internal readonly long WorldUid;
            internal bool Cancelled;
            internal bool RecoveryRequired;
            /// <summary>
            /// Guards the AllDebitsObserved journal advance so repeated successful checks write it
            /// only once.
            /// </summary>
            internal bool AllObservedLogged;
            internal int Count => Requests.Length;
            internal Round(ChestPaymentPreparationRound.Round preparation)
            {
                Preparation = preparation;
                Requests = (ChestPaymentService.ChestPrepareRequest[])preparation.QuoteRound.Requests.Clone();
                OwnerConnections = (ZRpc[])preparation.RemoteConnections.Clone();
                LocalOwner = (bool[])preparation.QuoteRound.LocalOwner.Clone();
                Receipts = new ChestPaymentOwnerDebitReceipt[Requests.Length];
                DebitRequestIssued = new bool[Requests.Length];
                DuplicateLogged = new bool[Requests.Length];
                Network = ZNet.instance;
                HostEpoch = preparation.QuoteRound.Intent.Identity.HostSessionEpoch;
                WorldUid = preparation.QuoteRound.Intent.Identity.WorldUid;
            }
        }

        /// <summary>
        /// Round-wide events pass -1 as the participant index.
        /// </summary>
        private static void Log(Round round, Int32 participantIndex, String outcome, String reason)
            => Squirrel.LogPaymentFundingReceipt(round.Preparation.QuoteRound.Intent.Identity.TransactionId, participantIndex, outcome, reason);

        /// <summary>
        /// Only a round in which every owner is prepared can be opened; on any failure round stays
        /// null and reason names the first check that failed.
        /// </summary>
        internal static Boolean TryBegin(ChestPaymentPreparationRound.Round prepared, out Round round, out String reason)
        {
            // Every gate in the next condition reports PREPARATION_INCOMPLETE, including a count
            // outside 1 to 8, a non-server host, or an intent that is no longer active and
            // unfunded.
            round = null; reason = "PREPARATION_INCOMPLETE";
            if (prepared == null || prepared.Cancelled || prepared.QuoteRound == null ||
                prepared.QuoteRound.Intent == null || prepared.Count < 1 || prepared.Count > 8 ||
                ZNet.instance == null || !ZNet.instance.IsServer() ||
                !ChestPaymentCoordinator.IsActiveUnfundedIntent(prepared.QuoteRound.Intent) ||
                !ChestPaymentPreparationRound.TryGetStatus(prepared, out ChestPaymentPreparationRound.PreparationStatus status) ||
                status != ChestPaymentPreparationRound.PreparationStatus.AllOwnersPrepared) return false;
            for (Int32 slot = 0; slot < prepared.Count; slot++)
            {
                ChestPaymentService.ChestPrepareRequest request = prepared.QuoteRound.Requests[slot];
                // Participant indexes are limited to 0 to 7, matching the eight-slot cap, and each
                // request must carry the intent's own transaction id.
                if (request == null || request.ParticipantIndex < 0 || request.ParticipantIndex >= 8 ||
                    request.Identity.TransactionId != prepared.QuoteRound.Intent.Identity.TransactionId)
                { reason = "PREPARATION_IDENTITY_MISMATCH"; return false; }
                // A locally owned slot must hold a preparation that references this very request
                // object; an equal copy is not enough. Remote slots instead need a connection that
                // is still payment-ready.
                if (prepared.QuoteRound.LocalOwner[slot])
                {
                    if (prepared.LocalPreparations[slot] == null ||
                        !ReferenceEquals(prepared.LocalPreparations[slot].Request, request))
                    { reason = "LOCAL_OWNER_PREPARATION_MISSING"; return false; }
                }
                else if (prepared.RemoteConnections[slot] == null ||
                         !ChestPaymentService.IsPaymentPeerReady(prepared.RemoteConnections[slot]))
                { reason = "REMOTE_OWNER_CONNECTION_UNREADY"; return false; }
            }
            // The Round is built only after every slot has passed, so no partial round is ever
            // returned.
            Round candidate = new Round(prepared);
            // Persist the host decision record before allowing the first payment request.
            if (!ChestPaymentHostDecisionJournal.TryBegin(candidate, out ChestPaymentHostDecisionJournal.Record journal))
            { reason = "HOST_PREPARED_JOURNAL_FAILED"; return false; }
            // The journal is attached before the round is handed out, because every later step
            // advances this record.
            candidate.Journal = journal;
            round = candidate;
            reason = "AWAITING_OWNER_DEBIT_RECEIPTS";
            Log(round, -1, "OPENED", reason); return true;
        }

        /// <summary>
        /// Cheap flag and identity checks run first. Comparing the captured network with
        /// ZNet.instance by reference rejects a restarted server even when the world looks the
        /// same, and any exception from the live lookups counts as not current.
        /// </summary>
        internal static Boolean IsCurrentHostRound(Round round)
        {
            if (round == null || round.Cancelled || round.RecoveryRequired ||
                !ReferenceEquals(round.Network, ZNet.instance) || ZNet.instance == null ||
                !ZNet.instance.IsServer() || ZNet.instance.GetWorld() == null) return false;
            try
            {
                return ZNet.instance.GetWorldUID() == round.WorldUid &&
                    ChestPaymentService.GetCurrentPaymentHostEpoch() == round.HostEpoch &&
                    ChestPaymentCoordinator.IsActiveUnfundedIntent(round.Preparation.QuoteRound.Intent);
            }
            catch { return false; }
        }

        /// <summary>
        /// A local slot accepts only a null sender and only if its expected owner is the host's own
        /// UID. A remote slot needs the exact connection object recorded at preparation, still
        /// ready, resolving to a peer whose UID matches.
        /// </summary>
        private static Boolean CorrectOwnerSender(Round round, Int32 slot, ZRpc sender)
        {
            var request = round.Requests[slot];
            if (round.LocalOwner[slot]) return sender == null && request.ExpectedOwnerUid == ZNet.GetUID();
            if (sender == null || !ReferenceEquals(sender, round.OwnerConnections[slot]) ||
                !ChestPaymentService.IsPaymentPeerReady(sender) ||
                !ChestPaymentService.TryResolveRequestingPeer(sender, out ZNetPeer peer)) return false;
            return peer.m_uid == request.ExpectedOwnerUid;
        }

        /// <summary>
        /// Together with AnyDebitIssued, this decides whether a failure can still be treated as
        /// unfunded or must go to recovery.
        /// </summary>
        private static Boolean AnyReceived(Round round)
        { for (Int32 i = 0; i < round.Receipts.Length; i++) if (round.Receipts[i] != null) return true; return false; }
        private static Boolean AnyDebitIssued(Round round)
        { for (Int32 i = 0; i < round.DebitRequestIssued.Length; i++) if (round.DebitRequestIssued[i]) return true; return false; }

        /// <summary>
        /// Records, in the journal, that a debit request is about to go to one participant. It
        /// returns true both on a new record and on an exact repeat, so a resend never writes a
        /// second entry.
        /// </summary>
        internal static Boolean TryRecordDebitDispatch(Round round, Int32 participantIndex, out String reason)
        {
            reason = "FUNDING_ROUND_NOT_CURRENT";
            if (!IsCurrentHostRound(round)) return false;
            // Re-verify the host-side actor binding before payment can spend resources.
            if (!ChestPaymentHostActorBinding.TryVerify(round.Preparation.QuoteRound.Intent,
                    out UnityEngine.Vector3 dispatchPoint, out reason))
            {
                // If the actor binding fails after any dispatch or receipt, resources may already
                // be spent, so the session is blocked; before that point the request is simply
                // denied.
                if (AnyDebitIssued(round) || AnyReceived(round))
                { round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                  Log(round, participantIndex, "RECOVERY_REQUIRED", reason); }
                else Log(round, participantIndex, "DEBIT_DENIED", reason);
                return false;
            }
            for (Int32 slot = 0; slot < round.Count; slot++)
            {
                // Only the first slot whose participant index matches is used; if none matches,
                // the loop ends at UNKNOWN_PARTICIPANT.
                if (round.Requests[slot].ParticipantIndex != participantIndex) continue;
                // A slot that already holds a receipt refuses a new dispatch rather than debiting
                // twice.
                if (round.Receipts[slot] != null) { reason = "ALREADY_DEBITED"; return false; }
                if (round.DebitRequestIssued[slot]) { reason = "IDENTICAL_DISPATCH_ALREADY_RECORDED"; return true; }
                // The flag is set before the journal write, so if the write fails the slot still
                // counts as possibly debited and cancellation as unfunded is refused.
                round.DebitRequestIssued[slot] = true;
                // The debit dispatch is journalled before the request is delivered.
                if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                        ChestPaymentHostDecisionJournal.Phase.DebitDispatchRecorded))
                { round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                  reason = "DEBIT_DISPATCH_JOURNAL_FAILED";
                  Log(round, participantIndex, "RECOVERY_REQUIRED", reason); return false; }
                reason = "DEBIT_DISPATCH_INTENT_DURABLY_RECORDED";
                Log(round, participantIndex, "DISPATCH_PENDING", reason);
                return true;
            }
            reason = "UNKNOWN_PARTICIPANT"; return false;
        }

        internal static Boolean TryAcceptOwnerReceipt(Round round, ZRpc ownerSender, ChestPaymentOwnerDebitReceipt receipt, out String reason)
        {
            reason = "INVALID_FUNDING_ROUND";
            if (round == null || receipt == null) return false;
            // Once the host context has changed, a receipt can no longer be matched safely; if
            // another receipt was already stored, the round is sent to recovery.
            if (!IsCurrentHostRound(round))
            {
                if (AnyReceived(round)) round.RecoveryRequired = true;
                reason = "HOST_CONTEXT_CHANGED_AFTER_DEBIT";
                Log(round, receipt.ParticipantIndex, "REJECTED", reason);
                return false;
            }
            Int32 slotIndex = -1;
            for (Int32 i = 0; i < round.Count; i++) if (round.Requests[i].ParticipantIndex == receipt.ParticipantIndex) { slotIndex = i; break; }
            // A receipt is taken only from the correct sender, only if it matches the request
            // exactly, and only for a slot whose dispatch was recorded, so an unrequested debit is
            // never counted.
            if (slotIndex < 0 || !CorrectOwnerSender(round, slotIndex, ownerSender) ||
                !receipt.ExactlyMatchesRequest(round.Requests[slotIndex]) || !round.DebitRequestIssued[slotIndex])
            {
                reason = "OWNER_RECEIPT_SENDER_OR_DISPATCH_MISMATCH";
                Log(round, receipt.ParticipantIndex, "REJECTED", reason);
                return false;
            }
            ChestPaymentOwnerDebitReceipt existing = round.Receipts[slotIndex];
            if (existing != null)
            {
                // Identical resends succeed without a new journal write. A different receipt for
                // the same slot means two conflicting debits and sets RecoveryRequired.
                if (existing.IdenticalTo(receipt))
                {
                    reason = "IDENTICAL_RECEIPT_ALREADY_RECORDED";
                    if (!round.DuplicateLogged[slotIndex]) { Log(round, receipt.ParticipantIndex, "DUPLICATE_IGNORED", reason); round.DuplicateLogged[slotIndex] = true; }
                    return true;
                }
                round.RecoveryRequired = true;
                reason = "CONFLICTING_RECEIPT_SAME_PARTICIPANT";
                Log(round, receipt.ParticipantIndex, "RECOVERY_REQUIRED", reason);
                return false;
            }
            // The receipt is stored before the journal write; if that write fails, the stored
            // receipt keeps the round counted as debited while recovery is required.
            round.Receipts[slotIndex] = receipt;
            // The owner's debit receipt is journalled immediately; this does not
            // authorize the funds commit.
            if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                    ChestPaymentHostDecisionJournal.Phase.DebitReceiptRecorded))
            { round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
              reason = "OWNER_DEBIT_RECEIPT_JOURNAL_FAILED";
              Log(round, receipt.ParticipantIndex, "RECOVERY_REQUIRED", reason); return false; }
            reason = "OWNER_DEBIT_RECORDED_NOT_COMMITTED";
            Log(round, receipt.ParticipantIndex, "ACCEPTED", reason);
            return true;
        }

        /// <summary>
        /// Succeeds only when every slot has a receipt and the debits add up exactly to the nominal
        /// cost lines. For example, a nominal line of 10 split into allocations of 6 and 4 gives
        /// observed 10 and passes, while receipts of 6 and 5 fail.
        /// </summary>
        internal static Boolean TryGetAllDebitsObserved(Round round, out String reason)
        {
            reason = "FUNDING_ROUND_NOT_CURRENT";
            // The null check is needed here because IsCurrentHostRound also returns false for a
            // null round.
            if (!IsCurrentHostRound(round)) { if (round != null && AnyReceived(round)) round.RecoveryRequired = true; return false; }
            var nominal = round.Preparation.QuoteRound.Intent.Costs;
            // The cost plan must have 1 to 32 lines; observed holds one running total for each of
            // them.
            if (nominal == null || nominal.Count < 1 || nominal.Count > 32) { reason = "INVALID_VERIFIED_COST_PLAN"; return false; }
            Int64[] observed = new Int64[nominal.Count];
            for (Int32 slot = 0; slot < round.Count; slot++)
            {
                var receipt = round.Receipts[slot];
                // The first slot that still lacks a receipt is named in the reason, for example
                // AWAITING_OWNER_3.
                if (receipt == null) { reason = "AWAITING_OWNER_" + round.Requests[slot].ParticipantIndex; return false; }
                var allocation = round.Requests[slot].Allocation;
                for (Int32 line = 0; line < allocation.Count; line++)
                {
                    var planned = allocation.GetLine(line);
                    Int32 matched = -1;
                    // An allocation line belongs to the first nominal line with the same item
                    // name, quality and world-level flag.
                    for (Int32 nominalLine = 0; nominalLine < nominal.Count; nominalLine++)
                    {
                        var candidate = nominal.GetLine(nominalLine);
                        if (candidate.ItemName == planned.ItemName && candidate.ItemQuality == planned.ItemQuality &&
                            candidate.MatchWorldLevel == planned.MatchWorldLevel) { matched = nominalLine; break; }
                    }
                    // Each paid line must equal its planned amount exactly; a line matching no
                    // nominal line, or a different amount, means money moved outside the plan.
                    if (matched < 0 || receipt.GetLineDebit(line) != planned.Amount)
                    { round.RecoveryRequired = true; reason = "PAID_COST_LINE_MISMATCH"; return false; }
                    observed[matched] += receipt.GetLineDebit(line);
                }
            }
            // Each per-owner line may be right while the totals are still wrong, for example when
            // two allocations cover the same nominal line, so the sums are checked again.
            for (Int32 i = 0; i < nominal.Count; i++) if (observed[i] != nominal.GetLine(i).Amount)
            { round.RecoveryRequired = true; reason = "TOTAL_PAYMENT_NOT_EXACT"; return false; }
            // All debits are observed, but nothing is committed until the explicit
            // funds commit below.
            reason = "ALL_OWNER_DEBITS_OBSERVED_COMMIT_NOT_WRITTEN";
            // Only the first success advances the journal and logs; later calls return true after
            // rechecking the sums.
            if (!round.AllObservedLogged)
            {
                if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                        ChestPaymentHostDecisionJournal.Phase.AllDebitsObserved))
                { round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                  reason = "ALL_DEBITS_JOURNAL_FAILED";
                  Log(round, -1, "RECOVERY_REQUIRED", reason); return false; }
                Log(round, -1, "ALL_OBSERVED", reason);
                round.AllObservedLogged = true;
            }
            return true;
        }

        /// <summary>
        /// Immutable record of a commit: transaction identity, host epoch, world, owner count and a
        /// private copy of the journal digest taken right after the commit.
        /// </summary>
        internal sealed class CommitEvidence
        {
            internal readonly Guid TransactionId;
            internal readonly Guid HostEpoch;
            internal readonly Int64 WorldUid;
            internal readonly Int32 OwnerCount;
            private readonly Byte[] _journalDigest;
            internal CommitEvidence(Round round, Byte[] journalDigest)
            {
                TransactionId = round.Preparation.QuoteRound.Intent.Identity.TransactionId;
                HostEpoch = round.HostEpoch; WorldUid = round.WorldUid;
                OwnerCount = round.Count;
                // The digest is cloned on the way in here and on the way out in CopyJournalDigest,
                // so no caller can change the stored bytes.
                _journalDigest = (Byte[])journalDigest.Clone();
            }
            internal Byte[] CopyJournalDigest() => (Byte[])_journalDigest.Clone();
            internal Boolean SameJournalDigest(Byte[] other)
            {
                if (other == null || other.Length != _journalDigest.Length) return false;
                Int32 diff = 0;
                // The differences are ORed over every byte rather than returning at the first
                // mismatch, so the loop always covers the full length; diff stays zero only if all
                // bytes are equal.
                for (Int32 i = 0; i < other.Length; i++) diff |= other[i] ^ _journalDigest[i];
                return diff == 0;
            }
        }

        /// <summary>
        /// Writes the funds commit once and returns the same evidence on later calls. The evidence
        /// only proves funding; the reason text states that the native action is still not
        /// authorized.
        /// </summary>
        internal static Boolean TryCommitVerifiedFunds(Round round, out CommitEvidence evidence, out String reason)
        {
            evidence = null; reason = "FUNDING_ROUND_NOT_CURRENT";
            if (!IsCurrentHostRound(round) || round.Journal == null) return false;
            // The recovery gate must admit the current session even when the round itself is still
            // current.
            if (!ChestPaymentRecoveryGate.TryAdmitCurrentSession(out String recoveryReason))
            { reason = recoveryReason; return false; }
            ChestPaymentHostDecisionJournal.Phase phase = round.Journal.CurrentPhase;
            // For a repeat call, the journal must still be at FundsCommitted and its verified
            // digest must equal the stored one; otherwise the record has changed since the commit.
            if (round.Committed != null)
            {
                if (phase != ChestPaymentHostDecisionJournal.Phase.FundsCommitted ||
                    !ChestPaymentHostDecisionJournal.TryCopyVerifiedCurrentDigest(round.Journal, out Byte[] verified) ||
                    !round.Committed.SameJournalDigest(verified))
                {
                    round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                    reason = "COMMITTED_EVIDENCE_CHANGED";
                    Log(round, -1, "RECOVERY_REQUIRED", reason); return false;
                }
                evidence = round.Committed; reason = "IDENTICAL_FUNDS_COMMIT_ALREADY_RECORDED"; return true;
            }
            // The journal must already show AllDebitsObserved, meaning an earlier call to
            // TryGetAllDebitsObserved has succeeded.
            if (phase != ChestPaymentHostDecisionJournal.Phase.AllDebitsObserved)
            { reason = "ALL_DEBITS_NOT_YET_OBSERVED"; return false; }
            // The receipts are checked again before committing. Mismatches in that method set
            // RecoveryRequired without blocking the session, so the block is applied here.
            if (!TryGetAllDebitsObserved(round, out reason))
            {
                if (round.RecoveryRequired) ChestPaymentRecoveryGate.BlockCurrentSession();
                return false;
            }
            // The current digest must still be readable and verifiable before the commit is
            // written.
            if (!ChestPaymentHostDecisionJournal.TryCopyVerifiedCurrentDigest(round.Journal, out Byte[] observed))
            {
                round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                reason = "OBSERVED_DEBITS_EVIDENCE_CHANGED";
                Log(round, -1, "RECOVERY_REQUIRED", reason); return false;
            }
            if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                    ChestPaymentHostDecisionJournal.Phase.FundsCommitted))
            {
                round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                reason = "HOST_FUNDS_COMMIT_JOURNAL_FAILED";
                Log(round, -1, "RECOVERY_REQUIRED", reason); return false;
            }
            // The digest is read back after the advance, so the evidence matches the record as it
            // now stands, in the FundsCommitted phase.
            if (!ChestPaymentHostDecisionJournal.TryCopyVerifiedCurrentDigest(round.Journal, out Byte[] committed))
            {
                round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
                reason = "HOST_FUNDS_COMMIT_READBACK_FAILED";
                Log(round, -1, "RECOVERY_REQUIRED", reason); return false;
            }
            round.Committed = new CommitEvidence(round, committed);
            evidence = round.Committed;
            reason = "HOST_FUNDS_COMMITTED_NATIVE_ACTION_NOT_AUTHORIZED";
            Log(round, -1, "FUNDS_COMMIT_RECORDED", reason);
            return true;
        }

        /// <summary>
        /// Cancels as unfunded only while no dispatch or receipt exists; once either exists, a
        /// debit may have happened and the round goes to recovery.
        /// </summary>
        internal static Boolean TryCancelBeforeAnyDebit(Round round, out String reason)
        {
            reason = "INVALID_FUNDING_ROUND";
            if (round == null || round.Cancelled) return false;
            if (AnyReceived(round) || AnyDebitIssued(round))
            { round.RecoveryRequired = true; reason = "DEBIT_POSSIBLE_CANNOT_CANCEL_AS_UNFUNDED";
              Log(round, -1, "RECOVERY_REQUIRED", reason); return false; }
            // The cancellation is journalled before the round and its preparation are marked
            // cancelled, so a failed write leaves the round uncancelled and in recovery.
            if (!ChestPaymentHostDecisionJournal.TryAdvance(round.Journal,
                    ChestPaymentHostDecisionJournal.Phase.CancelledNoDebit))
            { round.RecoveryRequired = true; ChestPaymentRecoveryGate.BlockCurrentSession();
              reason = "UNFUNDED_CANCEL_JOURNAL_FAILED";
              Log(round, -1, "RECOVERY_REQUIRED", reason); return false; }
            round.Cancelled = true;
            ChestPaymentPreparationRound.Cancel(round.Preparation);
            reason = "UNFUNDED_PREPARATION_CANCELLED";
            Log(round, -1, "CANCELLED", reason);
            return true;
        }
    }
}
