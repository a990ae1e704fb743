/*
 * Tracks at most one build placement whose cost the player cannot cover now and which is instead
 * funded through a submitted request. TryHoldFirstPlacement submits a frozen cost plan and holds
 * the placement. Once OnFunded marks it ready, the next attempt is let through as executing, and
 * OnPlacementResult then either waits for the charge or re-arms a retry.
 * TrySuppressPaidBuildCharge swallows the matching native charge and clears the entry, while
 * TryGetPaidCredit reports the funded amounts for the actor's inventory. The entry is dropped
 * after 30 seconds, on a change of local player, on denial, or when a different piece is placed.
 */
using System;

namespace Hearthkeeper
{
    internal static class ChestPaymentBuildEntry
    {
        /// <summary>
        /// One request in flight; Ready, Executing and AwaitingCharge are set one at a time as it
        /// advances.
        /// </summary>
        internal sealed class PendingBuild
        {
            /// <summary>
            /// Random per build, so funded and denied replies match only the request that produced
            /// them.
            /// </summary>
            internal readonly Guid Nonce = Guid.NewGuid();
            internal readonly Player Actor;
            internal readonly Piece Piece;
            internal readonly ChestPaymentService.PaymentCostSnapshot Costs;
            internal readonly float ExpiresAt;
            internal bool Ready;
            internal bool Executing;
            internal bool AwaitingCharge;

            internal PendingBuild(Player actor, Piece piece, ChestPaymentService.PaymentCostSnapshot costs)
            {
                Actor = actor;
                Piece = piece;
                Costs = costs;
                // Uses real time, so the 30 s expiry keeps running even when game time is paused.
                ExpiresAt = UnityEngine.Time.realtimeSinceStartup + 30f;
            }
        }

        private static PendingBuild _pending;

        internal static void Reset()
        {
            _pending = null;
        }

        internal static void Update()
        {
            // Expiry applies at every stage, including while waiting for the native charge.
            if (_pending != null && (UnityEngine.Time.realtimeSinceStartup >= _pending.ExpiresAt || !ReferenceEquals(_pending.Actor, Player.m_localPlayer))) Reset();
        }

        internal static bool TryHoldFirstPlacement(Player actor, Piece piece)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive) return false;
            Update();
            if (actor == null || piece == null || actor != Player.m_localPlayer
                || actor.PlacementCostDisabled || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())
                || !HearthkeeperPlugin.Enabled.Value || !HearthkeeperPlugin.CraftFromContainers.Value) return false;
            // While a request is pending, repeated placement of the same piece is held without
            // resubmitting; once funded, the next attempt is let through and marked executing.
            if (_pending != null)
            {
                if (!ReferenceEquals(_pending.Piece, piece)) { Reset(); return false; }
                if (_pending.Ready) { _pending.Executing = true; _pending.Ready = false; return false; }
                return true;
            }
            if (HearthkeeperPlugin.ExperimentalMultiplayerChestPayments == null
                || !HearthkeeperPlugin.ExperimentalMultiplayerChestPayments.Value) return false;
            // A request is made only when the player cannot pay now, and later credit is read from
            // the frozen plan.
            if (!ChestPaymentService.TryPlanStandardCost(piece.m_resources, 1, -1, 1, null, out var costs)
                || WarehouseService.CanPayStandardCostsNow(actor, costs)
                || !ChestPaymentService.TryFreezeCostPlan(costs, out var plan)) return false;
            var build = new PendingBuild(actor, piece, plan);
            if (!ChestPaymentBuildRequestProtocol.TrySubmit(build)) return false;
            _pending = build;
            Squirrel.LogCraftProbe("guest=BUILD_PAYMENT_REQUEST_SENT");
            return true;
        }

        internal static void OnFunded(Guid nonce)
        {
            if (_pending != null && _pending.Nonce == nonce)
            {
                _pending.Ready = true;
                Squirrel.LogCraftProbe("guest=BUILD_FUNDED; action=PRESS_PLACE_AGAIN");
            }
        }

        internal static void OnDenied(Guid nonce)
        {
            if (_pending != null && _pending.Nonce == nonce) Reset();
        }

        internal static bool IsExecuting(Piece piece)
        {
            return _pending != null && _pending.Executing && ReferenceEquals(_pending.Piece, piece);
        }

        internal static void OnPlacementResult(Player actor, Piece piece, bool succeeded)
        {
            if (_pending == null || !_pending.Executing || !ReferenceEquals(_pending.Actor, actor)
                || !ReferenceEquals(_pending.Piece, piece)) return;
            _pending.Executing = false;
            // A failed placement returns to Ready, so the next press retries without a new
            // request.
            if (succeeded) _pending.AwaitingCharge = true;
            else _pending.Ready = true;
        }

        internal static bool TrySuppressPaidBuildCharge(Player actor,
            Piece.Requirement[] requirements, int quality, int itemQuality, int multiplier)
        {
            // Matches only the default single-build charge made against this piece's own
            // requirement array.
            if (_pending == null || !_pending.AwaitingCharge || !ReferenceEquals(actor, _pending.Actor)
                || !ReferenceEquals(requirements, _pending.Piece.m_resources) || quality != 0
                || itemQuality != -1 || multiplier != 1) return false;
            Squirrel.LogCraftProbe("guest=BUILD_NATIVE_CHARGE_SUPPRESSED");
            Reset();
            return true;
        }

        internal static bool TryGetPaidCredit(Inventory inventory, string name,
            int quality, bool worldLevel, out int credit)
        {
            credit = 0;
            // Credit is reported only for the actor's own inventory while the build is funded,
            // being placed or awaiting its charge.
            if (_pending == null || (!_pending.Ready && !_pending.Executing
                && !_pending.AwaitingCharge) || !ReferenceEquals(inventory,
                _pending.Actor.GetInventory())) return false;
            for (int i = 0; i < _pending.Costs.Count; i++)
            {
                ChestPaymentService.CostLine line = _pending.Costs.GetLine(i);
                // A negative quality matches a line of any quality, and the world-level flag must
                // match exactly.
                if (line.ItemName != name || quality >= 0 && line.ItemQuality != quality
                    || line.MatchWorldLevel != worldLevel) continue;
                credit = line.Amount;
                return true;
            }
            return false;
        }
    }
}
