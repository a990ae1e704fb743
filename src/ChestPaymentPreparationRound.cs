/*
 * Drives one host-side preparation attempt over a quoted group of one to eight chests. TryBegin
 * checks that the intent is active and every quote is still available, resolves a ready connection
 * for each remote owner, prepares the local-owner slots directly and then sends requests to the
 * remote owners. A failure at any step releases whatever was already started. TryGetStatus is
 * polled to combine local lookups and remote answers into Waiting, Rejected or AllOwnersPrepared,
 * and Cancel releases every local preparation and cancels every remote one at most once.
 */
namespace Hearthkeeper;

using UnityEngine;

/// <summary>
/// One host-owned two-phase attempt over a fully quoted group. Prepare success
/// only means the authenticated owner stack reserved its quoted contribution.
/// </summary>
internal static class ChestPaymentPreparationRound
{
    internal enum PreparationStatus { Waiting = 0, Rejected = 1, AllOwnersPrepared = 2 }

    /// <summary>
    /// Snapshot of one attempt, indexed by the same slots as QuoteRound.Requests. The arrays are
    /// cloned, so later changes to the caller's arrays do not affect the round; Cancelled keeps a
    /// second cancel from releasing again.
    /// </summary>
    internal sealed class Round
    {
        internal readonly ChestPaymentQuoteRound.Round QuoteRound;
        internal readonly ZRpc[] RemoteConnections;
        internal readonly ChestPaymentOwnerPreparation.PreparedPayment[] LocalPreparations;
        internal readonly float ExpiresAt;
        internal bool Cancelled;
        internal int Count => this.QuoteRound.Count;

        internal Round(
            ChestPaymentQuoteRound.Round quoteRound,
            ZRpc[] remoteConnections,
            ChestPaymentOwnerPreparation.PreparedPayment[] localPreparations)
        {
            QuoteRound = quoteRound;
            RemoteConnections = (ZRpc[])remoteConnections.Clone();
            LocalPreparations = (ChestPaymentOwnerPreparation.PreparedPayment[])localPreparations.Clone();
            // Uses the same 20-second real-time window as the owner table and the pending protocol
            // entries.
            ExpiresAt = Time.realtimeSinceStartup + 20f;
        }
    }

    /// <summary>
    /// Undoes a partial start slot by slot. Local slots that hold a preparation are released on
    /// this host, and remote slots are cancelled only when they are marked started and have a
    /// connection. The results of the release and cancel calls are ignored.
    /// </summary>
    private static void ReleasePartial(
        ChestPaymentQuoteRound.Round quoteRound,
        ZRpc[] remoteConnections,
        ChestPaymentOwnerPreparation.PreparedPayment[] localPreparations,
        bool[] remoteStarted)
    {
        if (quoteRound == null) return;
        for (int slot = 0; slot < quoteRound.Count; slot++)
        {
            ChestPaymentService.ChestPrepareRequest request = quoteRound.Requests[slot];
            if (localPreparations[slot] != null)
                ChestPaymentOwnerPreparation.TryRelease(request, null, true);
            if (remoteStarted[slot] && remoteConnections[slot] != null)
                ChestPaymentPrepareProtocol.TryCancelOwnerPreparation(remoteConnections[slot], request);
        }
    }

    internal static bool TryBegin(ChestPaymentQuoteRound.Round quoted, out Round preparationRound)
    {
        preparationRound = null;
        if (quoted == null
            || !ChestPaymentCoordinator.IsActiveUnfundedIntent(quoted.Intent)
            || !ChestPaymentQuoteRound.TryGetStatus(quoted, out ChestPaymentQuoteRound.QuoteStatus status)
            || status != ChestPaymentQuoteRound.QuoteStatus.AllChestQuotesAvailable)
            return false;

        int count = quoted.Count;
        // Groups of zero or more than eight are refused before any array is allocated.
        if (count < 1 || count > 8)
            return false;

        // The first phase only resolves connections, so returning early here needs no cleanup:
        // nothing has been prepared or sent yet.
        ZRpc[] remote = new ZRpc[count];
        ChestPaymentOwnerPreparation.PreparedPayment[] local
            = new ChestPaymentOwnerPreparation.PreparedPayment[count];
        bool[] started = new bool[count];
        for (int slot = 0; slot < count; slot++)
        {
            if (quoted.LocalOwner[slot]) continue;
            ZRpc owner = ChestPaymentQuoteRound.FindReadyOwnerConnection(
                quoted.Requests[slot].ExpectedOwnerUid);
            if (owner == null) return false;
            remote[slot] = owner;
        }

        // The second phase prepares local slots. If one fails, started is still all false, so only
        // the local preparations already made are released.
        for (int slot = 0; slot < count; slot++)
            if (quoted.LocalOwner[slot]
                && !ChestPaymentOwnerPreparation.TryPrepareLocalHost(
                    quoted.Requests[slot], out local[slot]))
            {
                ReleasePartial(quoted, remote, local, started);
                return false;
            }

        // Remote owners are contacted last, so a local failure never leaves a remote request
        // outstanding; started records which remote slots will need a cancel.
        for (int slot = 0; slot < count; slot++)
        {
            if (quoted.LocalOwner[slot]) continue;
            var request = quoted.Requests[slot];
            if (!ChestPaymentPrepareProtocol.TrySendOwnerPreparation(remote[slot], request))
            {
                ReleasePartial(quoted, remote, local, started);
                return false;
            }
            started[slot] = true;
        }

        preparationRound = new Round(quoted, remote, local);
        return true;
    }

    /// <summary>
    /// Returns false only when the round is null or already cancelled, or when it is cancelled here
    /// for expiry, an inactive intent or a quote that is no longer fully available (status
    /// Rejected). Otherwise it returns true with Rejected if a local preparation is gone or an
    /// owner answered false, AllOwnersPrepared if every slot is confirmed, and Waiting otherwise.
    /// </summary>
    internal static bool TryGetStatus(
        Round round, out PreparationStatus status)
    {
        status = PreparationStatus.Waiting;
        if (round == null || round.Cancelled) return false;
        ChestPaymentQuoteRound.Round quote = round.QuoteRound;
        if (Time.realtimeSinceStartup >= round.ExpiresAt
            || !ChestPaymentCoordinator.IsActiveUnfundedIntent(quote.Intent)
            || !ChestPaymentQuoteRound.TryGetStatus(quote, out ChestPaymentQuoteRound.QuoteStatus quoteStatus)
            || quoteStatus != ChestPaymentQuoteRound.QuoteStatus.AllChestQuotesAvailable)
        {
            Cancel(round);
            status = PreparationStatus.Rejected;
            return false;
        }

        bool allPrepared = true;
        for (int slot = 0; slot < round.Count; slot++)
        {
            var request = quote.Requests[slot];
            if (quote.LocalOwner[slot])
            {
                if (!ChestPaymentOwnerPreparation.TryGetPrepared(request, null, true, out _))
                {
                    Cancel(round);
                    status = PreparationStatus.Rejected;
                    return true;
                }
                continue;
            }
            // A missing answer only keeps the round waiting; the round's own 20-second expiry
            // decides when silence turns into rejection.
            if (!ChestPaymentPrepareProtocol.TryGetPreparationAnswer(
                    request.Identity.TransactionId, request.ParticipantIndex, out bool prepared))
            {
                allPrepared = false;
            }
            else if (!prepared)
            {
                Cancel(round);
                status = PreparationStatus.Rejected;
                return true;
            }
        }
        status = allPrepared
            ? PreparationStatus.AllOwnersPrepared : PreparationStatus.Waiting;
        return true;
    }

    /// <summary>
    /// Every slot that has a remote connection is treated as started, because TryBegin creates a
    /// Round only after all remote sends have succeeded.
    /// </summary>
    internal static void Cancel(Round round)
    {
        if (round == null || round.Cancelled) return;
        round.Cancelled = true;
        int count = round.Count;
        bool[] remoteStarted = new bool[count];
        for (int slot = 0; slot < count; slot++)
            remoteStarted[slot] = round.RemoteConnections[slot] != null;
        ReleasePartial(
            round.QuoteRound, round.RemoteConnections,
            round.LocalPreparations, remoteStarted);
    }
}
