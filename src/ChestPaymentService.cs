/*
 * Plans, validates and allocates payments taken from chests and runs the handshake that decides
 * which network peers may take part. Costs come from piece requirements as CostLines. They are
 * frozen into a PaymentCostSnapshot and joined with a PaymentIdentity into a ChestPrepareRequest.
 * The chest owner checks that request against the current world, host epoch, ZDO owner and owner
 * revision. The owner then assigns chest stacks to cost lines with a max-flow search, giving an
 * ExactOwnerAllocation that can be rebuilt and compared before use. Static fields hold
 * per-connection handshake state and the host or guest epoch; UpdatePaymentNetwork sets them and
 * ResetPaymentNetwork clears them when the feature, world or network instance changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    // Experimental workbench-payment groundwork. Nothing here runs unless
    // experimental chest payments are active.
    internal static class ChestPaymentService
    {
        /// <summary>
        /// One item requirement of a payment: item name, amount, quality and world-level flag. Only
        /// Amount can change after construction, and only through TryAdd. An ItemQuality of -1
        /// matches any quality when stacks are allocated, because only values of 0 or more are
        /// compared against a stack's quality.
        /// </summary>
        internal sealed class CostLine
        {
            internal readonly string ItemName;
            internal readonly int ItemQuality;
            internal readonly bool MatchWorldLevel;
            internal int Amount { get; private set; }

            internal CostLine(string itemName, int amount, int itemQuality,
                bool matchWorldLevel)
            {
                ItemName = itemName;
                Amount = amount;
                ItemQuality = itemQuality;
                MatchWorldLevel = matchWorldLevel;
            }

            /// <summary>
            /// Rejects non-positive additions and any sum above int.MaxValue without changing
            /// Amount. Example: with Amount 2,000,000,000 and amount 200,000,000, int.MaxValue
            /// minus amount is 1,947,483,647, which is below Amount, so it returns false.
            /// </summary>
            internal bool TryAdd(int amount)
            {
                if (amount <= 0 || Amount > int.MaxValue - amount)
                {
                    return false;
                }
                Amount += amount;
                return true;
            }
        }

        // CostLine is mutable while a plan is built. The snapshot holds a frozen
        // copy, and every read returns a fresh CostLine so callers cannot change it.
        internal sealed class PaymentCostSnapshot
        {
            private readonly CostLine[] _lines;

            internal int Count { get { return _lines.Length; } }

            /// <summary>
            /// Stores the given array as is; TryFreezeCostPlan passes a freshly built array that
            /// nothing else holds.
            /// </summary>
            internal PaymentCostSnapshot(CostLine[] lines)
            {
                _lines = lines;
            }

            internal CostLine GetLine(int index)
            {
                CostLine source = _lines[index];
                return new CostLine(source.ItemName, source.Amount,
                    source.ItemQuality, source.MatchWorldLevel);
            }
        }

        /// <summary>
        /// Ties a payment to one transaction, host session epoch, world and requesting peer uid.
        /// TryResolvePrepareTarget rejects any request whose world or epoch differs from the
        /// current ones, so an identity does not carry over into another world or host session.
        /// </summary>
        internal sealed class PaymentIdentity
        {
            internal readonly Guid TransactionId;
            internal readonly Guid HostSessionEpoch;
            internal readonly long WorldUid;
            internal readonly long RequesterSessionUid;

            internal PaymentIdentity(Guid transactionId, Guid hostSessionEpoch,
                long worldUid, long requesterSessionUid)
            {
                TransactionId = transactionId;
                HostSessionEpoch = hostSessionEpoch;
                WorldUid = worldUid;
                RequesterSessionUid = requesterSessionUid;
            }
        }

        /// <summary>
        /// What the host asks a chest owner to check: the chest, the owner uid and owner revision
        /// it expects, the participant index and the cost lines allocated to this chest. The action
        /// digest is cloned both when stored and when read, so neither the caller's array nor a
        /// returned copy can change the stored bytes.
        /// </summary>
        internal sealed class ChestPrepareRequest
        {
            internal readonly PaymentIdentity Identity;
            internal readonly ZDOID ChestId;
            internal readonly long ExpectedOwnerUid;
            internal readonly long ExpectedOwnerRevision;
            internal readonly int ParticipantIndex;
            internal readonly PaymentCostSnapshot Allocation;
            private readonly byte[] _actionDigest;

            internal ChestPrepareRequest(PaymentIdentity identity, ZDOID chestId,
                long expectedOwnerUid, long expectedOwnerRevision,
                int participantIndex, PaymentCostSnapshot allocation,
                byte[] actionDigest)
            {
                Identity = identity;
                ChestId = chestId;
                ExpectedOwnerUid = expectedOwnerUid;
                ExpectedOwnerRevision = expectedOwnerRevision;
                ParticipantIndex = participantIndex;
                Allocation = allocation;
                _actionDigest = (byte[])actionDigest.Clone();
            }

            internal byte[] CopyActionDigest()
            {
                return (byte[])_actionDigest.Clone();
            }
        }

        /// <summary>
        /// Result of TryBuildExactOwnerAllocation: the request, the chest and inventory it was
        /// built against, and stack slices ordered by cost line, then by inventory position.
        /// TryRecheckExactOwnerAllocation relies on that order when it compares slices index by
        /// index.
        /// </summary>
        internal sealed class ExactOwnerAllocation
        {
            internal readonly ChestPrepareRequest Request;
            internal readonly Container Chest;
            internal readonly Inventory Inventory;
            private readonly StackSlice[] _slices;

            internal int Count { get { return _slices.Length; } }

            internal StackSlice GetSlice(int index) { return _slices[index]; }

            internal ExactOwnerAllocation(ChestPrepareRequest request,
                Container chest, Inventory inventory, StackSlice[] slices)
            {
                Request = request;
                Chest = chest;
                Inventory = inventory;
                _slices = slices;
            }

            /// <summary>
            /// Takes Amount units from one inventory stack for the cost line at CostLineIndex.
            /// ExpectedStack records the stack size when the slice is built, so a later rebuild
            /// shows whether the stack grew or shrank.
            /// </summary>
            internal sealed class StackSlice
            {
                internal readonly ItemDrop.ItemData Item;
                internal readonly int CostLineIndex;
                internal readonly int Amount;
                internal readonly int ExpectedStack;

                internal StackSlice(ItemDrop.ItemData item, int costLineIndex, int amount)
                {
                    Item = item;
                    CostLineIndex = costLineIndex;
                    Amount = amount;
                    ExpectedStack = item.m_stack;
                }
            }
        }

        /// <summary>
        /// Residual-graph edge for the max-flow search. Capacity is what can still be pushed, and
        /// on a forward edge OriginalCapacity minus Capacity is its current flow. ReverseIndex is
        /// the position of the paired edge in node To's list, so the search can credit the opposite
        /// direction without searching.
        /// </summary>
        private sealed class AllocationEdge
        {
            internal readonly int To;
            internal readonly int ReverseIndex;
            internal readonly int OriginalCapacity;
            internal int Capacity;

            internal AllocationEdge(int to, int reverseIndex, int capacity)
            {
                To = to;
                ReverseIndex = reverseIndex;
                OriginalCapacity = capacity;
                Capacity = capacity;
            }
        }

        /// <summary>
        /// RPC names for the handshake. PaymentProtocolVersion is written into every hello and
        /// acknowledgment, and TryReadPaymentHello rejects any other value.
        /// </summary>
        private const string PaymentHelloRpc = "HK.Payment.v1.Hello";
        private const string PaymentHelloAckRpc = "HK.Payment.v1.HelloAck";
        private const int PaymentProtocolVersion = 6;

        /// <summary>
        /// Host-side handshake state keyed by connection. UpdateHostPaymentConnections adds
        /// entries, OnPaymentHelloAcknowledged marks them ready, and they are dropped once their
        /// connection is no longer among the ready peers.
        /// </summary>
        private static readonly Dictionary<ZRpc, PaymentPeerState> PaymentPeers =
            new Dictionary<ZRpc, PaymentPeerState>();
        /// <summary>
        /// The ZNet instance and world uid the current state belongs to; a change in either makes
        /// UpdatePaymentNetwork reset everything and, on a server, create a new host epoch.
        /// </summary>
        private static ZNet _paymentNetwork;
        private static long _paymentWorldUid;
        /// <summary>
        /// Created anew for each server network and world; sent in every hello and expected back
        /// unchanged in every acknowledgment.
        /// </summary>
        private static Guid _paymentHostEpoch = Guid.Empty;
        /// <summary>
        /// Guest side: the server connection the handlers were registered on, and the epoch from
        /// the last hello accepted on it. Both are cleared when the connection changes or drops.
        /// </summary>
        private static ZRpc _paymentServerConnection;
        private static Guid _paymentGuestEpoch = Guid.Empty;

        /// <summary>
        /// PeerUid detects a connection now used by a different peer; NextHelloTime spaces out
        /// hello resends while Ready is false.
        /// </summary>
        private sealed class PaymentPeerState
        {
            internal long PeerUid;
            internal bool Ready;
            internal float NextHelloTime;
        }

        /// <summary>
        /// Turns piece requirements into cost lines for one action at the given level, scaled by
        /// multiplier. Requirements for the same item name and quality merge into one line, so a
        /// plan built here has no duplicates for TryFreezeCostPlan to reject. A null requirement,
        /// an unnamed item or an amount beyond int fails the whole plan and leaves costs null.
        /// Example: amounts 4 and 2 of one item with multiplier 3 give a single line of 12 + 6 =
        /// 18.
        /// </summary>
        internal static bool TryPlanStandardCost(Piece.Requirement[] requirements,
            int qualityLevel, int itemQuality, int multiplier,
            CraftingStation station, out List<CostLine> costs)
        {
            costs = null;
            if (requirements == null || qualityLevel < 1 || multiplier < 1)
            {
                return false;
            }
            List<CostLine> planned = new List<CostLine>();
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (requirement == null)
                {
                    return false;
                }
                // Preserve vanilla's station/upgrader branch; requirements with no
                // amount at this level cost nothing and are skipped.
                if (station != null &&
                    station.m_upgrader != requirement.m_upgraderResource) { continue; }
                if (station == null && requirement.m_upgraderResource) { continue; }
                if (requirement.m_resItem == null) { continue; }
                ItemDrop.ItemData drop = requirement.m_resItem.m_itemData;
                if (drop == null || drop.m_shared == null ||
                    string.IsNullOrEmpty(drop.m_shared.m_name))
                {
                    return false;
                }
                int perLevel = requirement.GetAmount(qualityLevel);
                if (perLevel <= 0) { continue; }
                // Multiplying in long catches overflow: 100,000,000 per level times 30 is
                // 3,000,000,000, above int.MaxValue, so the plan fails instead of wrapping to a
                // negative amount.
                long rawAmount = (long)perLevel * multiplier;
                if (rawAmount > int.MaxValue) { return false; }
                string item = drop.m_shared.m_name;
                CostLine existing = null;
                // A linear search keeps lines in first-seen order. Every line built here has
                // MatchWorldLevel true, so the match comes down to name and quality.
                for (int j = 0; j < planned.Count; j++)
                {
                    CostLine line = planned[j];
                    if (line.ItemName == item && line.ItemQuality == itemQuality &&
                        line.MatchWorldLevel)
                    {
                        existing = line;
                        break;
                    }
                }
                if (existing != null)
                {
                    // Merging can overflow even when each requirement fits on its own, so a failed
                    // TryAdd fails the plan.
                    if (!existing.TryAdd((int)rawAmount)) { return false; }
                }
                else
                {
                    planned.Add(new CostLine(item, (int)rawAmount, itemQuality,
                        true));
                }
            }
            costs = planned;
            return true;
        }

        /// <summary>
        /// Server-only lookup of the connected peer whose RPC object is this exact connection,
        /// compared by reference. Peers with uid 0 are skipped, and the first match in the
        /// connected-peer list wins.
        /// </summary>
        internal static bool TryResolveRequestingPeer(ZRpc connection, out ZNetPeer peer)
        {
            peer = null;
            if (connection == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }
            List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
            if (peers == null) { return false; }
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer candidate = peers[i];
                if (candidate != null && candidate.m_uid != 0L &&
                    candidate.m_rpc == connection)
                {
                    peer = candidate;
                    return true;
                }
            }
            return false;
        }

        // Resolves the player id from the peer's character ZDO; a missing, dead,
        // foreign-owned or mismatched character fails.
        internal static bool TryGetPeerCharacterPlayerId(ZNetPeer peer,
            out long playerId)
        {
            playerId = 0L;
            if (peer == null || peer.m_uid == 0L ||
                peer.m_characterID.Equals(default(ZDOID)) || ZDOMan.instance == null)
            {
                return false;
            }
            // The ZDO must still carry the peer's character id, be owned by the peer's own uid and
            // not be flagged dead.
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || !character.IsValid() ||
                !character.m_uid.Equals(peer.m_characterID) ||
                character.GetOwner() != peer.m_uid ||
                character.GetBool(ZDOVars.s_dead, false))
            {
                return false;
            }
            long resolvedPlayerId = character.GetLong(ZDOVars.s_playerID, 0L);
            // A peer that has no player id yet (0) is accepted on the ZDO's value alone; a nonzero
            // one must agree with it.
            if (resolvedPlayerId == 0L ||
                (peer.m_playerID != 0L && peer.m_playerID != resolvedPlayerId))
            {
                return false;
            }
            playerId = resolvedPlayerId;
            return true;
        }

        /// <summary>
        /// Guest-side test that a connection is, by reference, the one ZNet currently uses for the
        /// server; it is always false while experimental payments are inactive.
        /// </summary>
        internal static bool IsCurrentHostConnection(ZRpc connection)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive) { return false; }
            if (connection == null || ZNet.instance == null) { return false; }
            ZRpc hostConnection = ZNet.instance.GetServerRPC();
            return hostConnection != null && connection == hostConnection;
        }

        /// <summary>
        /// Checks a proposed plan and copies each line into a new array for PaymentCostSnapshot. A
        /// null or empty plan fails. So does a blank name, a non-positive amount, a quality below
        /// -1, or two lines with the same name, quality and world-level flag. Each line is compared
        /// with all earlier ones, so the duplicate check is quadratic in line count.
        /// </summary>
        internal static bool TryFreezeCostPlan(List<CostLine> proposed,
            out PaymentCostSnapshot snapshot)
        {
            snapshot = null;
            if (proposed == null || proposed.Count == 0) { return false; }
            CostLine[] frozen = new CostLine[proposed.Count];
            for (int i = 0; i < proposed.Count; i++)
            {
                CostLine source = proposed[i];
                if (source == null || string.IsNullOrEmpty(source.ItemName) ||
                    source.Amount <= 0 || source.ItemQuality < -1)
                {
                    return false;
                }
                for (int j = 0; j < i; j++)
                {
                    CostLine previous = frozen[j];
                    if (previous.ItemName == source.ItemName &&
                        previous.ItemQuality == source.ItemQuality &&
                        previous.MatchWorldLevel == source.MatchWorldLevel)
                    {
                        return false;
                    }
                }
                frozen[i] = new CostLine(source.ItemName, source.Amount,
                    source.ItemQuality, source.MatchWorldLevel);
            }
            snapshot = new PaymentCostSnapshot(frozen);
            return true;
        }

        /// <summary>
        /// Host side: binds a new random transaction id to the given world and epoch and to the uid
        /// of the peer behind the requesting connection. It fails if world or epoch is unset or if
        /// the connection resolves to no peer, which also requires this process to be the server.
        /// </summary>
        internal static bool TryIssueRemotePaymentIdentity(ZRpc requestingConnection,
            long worldUid, Guid hostSessionEpoch, out PaymentIdentity identity)
        {
            identity = null;
            if (worldUid == 0L || hostSessionEpoch == Guid.Empty) { return false; }
            ZNetPeer peer;
            if (!TryResolveRequestingPeer(requestingConnection, out peer))
            {
                return false;
            }
            Guid transactionId = Guid.NewGuid();
            identity = new PaymentIdentity(transactionId, hostSessionEpoch,
                worldUid, peer.m_uid);
            return true;
        }

        /// <summary>
        /// Reports, per snapshot line and in the same order, how much of that item
        /// InventoryTransfers.AvailableInContainer finds in an owned chest marked as crafting
        /// supply. An unfound chest, a chest without that setting or any invalid line fails the
        /// whole read.
        /// </summary>
        internal static bool TryReadOwnedChestSupply(ZDOID chestId,
            PaymentCostSnapshot requestedCosts, out int[] availableAmounts)
        {
            availableAmounts = null;
            if (requestedCosts == null || requestedCosts.Count == 0) { return false; }
            Container chest;
            Inventory inventory;
            if (!ContainerRegistry.TryFindOwnedChest(chestId, out chest, out inventory))
            {
                return false;
            }
            if (!ContainerRegistry.GetSettings(chest).CraftingSupply) { return false; }
            int[] supplies = new int[requestedCosts.Count];
            for (int i = 0; i < requestedCosts.Count; i++)
            {
                CostLine request = requestedCosts.GetLine(i);
                if (request == null || string.IsNullOrEmpty(request.ItemName) ||
                    request.Amount <= 0)
                {
                    return false;
                }
                supplies[i] = InventoryTransfers.AvailableInContainer(chest, request.ItemName,
                    request.ItemQuality, request.MatchWorldLevel);
            }
            availableAmounts = supplies;
            return true;
        }

        /// <summary>
        /// Local-player side: gathers the ZDO ids of registered crafting-supply chests within
        /// CraftRange, in registry order and without duplicates. The out list is never null; on
        /// failure it is empty.
        /// </summary>
        internal static bool TryCollectCraftSupplyChests(Player player,
            out List<ZDOID> chestIds)
        {
            chestIds = new List<ZDOID>();
            if (player == null || player != Player.m_localPlayer ||
                !HearthkeeperPlugin.Enabled.Value ||
                !HearthkeeperPlugin.CraftFromContainers.Value)
            {
                return false;
            }

            List<Container> registeredChests = ContainerRegistry.All();
            float range = HearthkeeperPlugin.CraftRange.Value;
            // Squared distances avoid a square root per chest; a range of 5 accepts offsets whose
            // sqrMagnitude is at most 25.
            float rangeSquared = range * range;
            for (int i = 0; i < registeredChests.Count; i++)
            {
                Container candidate = registeredChests[i];
                if (candidate == null) { continue; }
                if ((candidate.transform.position - player.transform.position)
                        .sqrMagnitude > rangeSquared)
                { continue; }
                if (!ContainerRegistry.GetSettings(candidate).CraftingSupply)
                { continue; }
                ZNetView view = ContainerRegistry.GetView(candidate);
                if (view == null || !view.IsValid()) { continue; }
                ZDO zdo = view.GetZDO();
                if (zdo == null) { continue; }
                ZDOID chestId = zdo.m_uid;
                // Default and repeated ids are skipped before the limit check, so only distinct
                // chests count towards it.
                if (chestId.Equals(default(ZDOID)) || chestIds.Contains(chestId))
                {
                    continue;
                }
                // The 64th distinct chest is still added; the 65th finds the count at 64 and fails
                // the collection.
                if (chestIds.Count >= 64)
                {
                    // Too many chests fails the whole collection rather than
                    // reporting a partial set.
                    chestIds.Clear();
                    return false;
                }
                chestIds.Add(chestId);
            }
            return true;
        }

        /// <summary>
        /// Checks every part of a prepare request before building it. All identity fields must be
        /// set, the chest id not default and the owner uid nonzero. Revision and participant index
        /// must not be negative. The allocation must be non-empty and the action digest exactly 32
        /// bytes. On any failure request stays null.
        /// </summary>
        internal static bool TryCreateChestPrepareRequest(PaymentIdentity identity,
            ZDOID chestId, long expectedOwnerUid, long expectedOwnerRevision,
            int participantIndex, PaymentCostSnapshot allocation,
            byte[] actionDigest, out ChestPrepareRequest request)
        {
            request = null;
            if (identity == null || identity.TransactionId == Guid.Empty ||
                identity.HostSessionEpoch == Guid.Empty ||
                identity.WorldUid == 0L || identity.RequesterSessionUid == 0L ||
                chestId.Equals(default(ZDOID)) ||
                expectedOwnerUid == 0L ||
                expectedOwnerRevision < 0L ||
                participantIndex < 0 ||
                allocation == null || allocation.Count == 0 ||
                actionDigest == null || actionDigest.Length != 32)
            {
                return false;
            }
            request = new ChestPrepareRequest(identity, chestId,
                expectedOwnerUid, expectedOwnerRevision, participantIndex,
                allocation, actionDigest);
            return true;
        }

        /// <summary>
        /// For a client that owns the chest and receives the request from the host. The connection
        /// must be the current host connection and the target must resolve under the current world
        /// and epoch; supply is then read for the allocated lines.
        /// </summary>
        internal static bool TryInspectGuestOwnerPrepare(ZRpc hostConnection,
            ChestPrepareRequest request, long currentWorldUid, Guid currentHostEpoch,
            out Container chest, out Inventory inventory, out int[] availableAmounts)
        {
            chest = null;
            inventory = null;
            availableAmounts = null;
            if (!IsCurrentHostConnection(hostConnection)) { return false; }
            if (!TryResolvePrepareTarget(request, currentWorldUid, currentHostEpoch,
                out chest, out inventory))
            {
                return false;
            }
            return TryReadOwnedChestSupply(request.ChestId,
                request.Allocation, out availableAmounts);
        }

        /// <summary>
        /// The same inspection when the host itself owns the chest; server authority takes the
        /// place of the host-connection check.
        /// </summary>
        internal static bool TryInspectLocalHostPrepare(ChestPrepareRequest request,
            long currentWorldUid, Guid currentHostEpoch, out Container chest,
            out Inventory inventory, out int[] availableAmounts)
        {
            chest = null;
            inventory = null;
            availableAmounts = null;
            if (!WarehouseAuthority.HasServerAuthority) { return false; }
            if (!TryResolvePrepareTarget(request, currentWorldUid, currentHostEpoch,
                out chest, out inventory))
            {
                return false;
            }
            return TryReadOwnedChestSupply(request.ChestId,
                request.Allocation, out availableAmounts);
        }

        /// <summary>
        /// Shared gate for prepare, plan and recheck. The request must match the current world uid
        /// and host epoch and name this process as the expected owner. It must point at a chest
        /// this process owns whose live ZDO owner and OwnerRevision still equal what the host
        /// expected. A chest whose owner or owner revision has moved on since the request was built
        /// fails here.
        /// </summary>
        private static bool TryResolvePrepareTarget(ChestPrepareRequest request,
            long currentWorldUid, Guid currentHostEpoch,
            out Container chest, out Inventory inventory)
        {
            chest = null;
            inventory = null;
            if (request == null || request.Identity == null ||
                request.Allocation == null || request.Allocation.Count == 0 ||
                ZNet.instance == null)
            {
                return false;
            }
            PaymentIdentity identity = request.Identity;
            if (identity.TransactionId == Guid.Empty || identity.WorldUid == 0L ||
                identity.WorldUid != currentWorldUid ||
                identity.HostSessionEpoch == Guid.Empty ||
                identity.HostSessionEpoch != currentHostEpoch ||
                identity.RequesterSessionUid == 0L)
            {
                return false;
            }
            // ExpectedOwnerUid is compared with this process's own ZNet uid, so only the expected
            // owner can resolve the target.
            if (request.ExpectedOwnerUid == 0L ||
                request.ExpectedOwnerUid != ZNet.GetUID())
            {
                return false;
            }

            Container found;
            Inventory foundInventory;
            if (!ContainerRegistry.TryFindOwnedChest(request.ChestId,
                out found, out foundInventory))
            {
                return false;
            }
            ZNetView view = ContainerRegistry.GetView(found);
            if (view == null || !view.IsValid() || !view.IsOwner()) { return false; }
            ZDO currentZdo = view.GetZDO();
            // The live ZDO behind the found container's view is checked again for the requested
            // id, together with owner uid and owner revision, after the view itself has been
            // confirmed as owned here.
            if (currentZdo == null || !currentZdo.m_uid.Equals(request.ChestId) ||
                currentZdo.GetOwner() != request.ExpectedOwnerUid ||
                (long)currentZdo.OwnerRevision != request.ExpectedOwnerRevision)
            {
                return false;
            }
            if (!ContainerRegistry.GetSettings(found).CraftingSupply)
            {
                return false;
            }
            chest = found;
            inventory = foundInventory;
            return true;
        }

        /// <summary>
        /// Adds a forward edge with the given capacity and a zero-capacity reverse edge, each
        /// storing the index the other will take in its node's list. The indices are read before
        /// either Add. That gives the right positions because from and to are different nodes in
        /// every call here. Returns the forward edge so its flow can be read later.
        /// </summary>
        private static AllocationEdge AddAllocationEdge(
            List<AllocationEdge>[] network, int from, int to, int capacity)
        {
            AllocationEdge forward = new AllocationEdge(to, network[to].Count,
                capacity);
            AllocationEdge reverse = new AllocationEdge(from, network[from].Count,
                0);
            network[from].Add(forward);
            network[to].Add(reverse);
            return forward;
        }

        /// <summary>
        /// Path for a client that owns the chest: inspection first, then the stack assignment on
        /// the chest and inventory it resolved.
        /// </summary>
        internal static bool TryPlanGuestOwnerAllocation(ZRpc hostConnection,
            ChestPrepareRequest request, long currentWorldUid, Guid currentHostEpoch,
            out ExactOwnerAllocation allocation)
        {
            allocation = null;
            Container chest;
            Inventory inventory;
            int[] availableAmounts;
            if (!TryInspectGuestOwnerPrepare(hostConnection, request,
                currentWorldUid, currentHostEpoch, out chest, out inventory,
                out availableAmounts))
            {
                return false;
            }
            return TryBuildExactOwnerAllocation(request, chest, inventory,
                out allocation);
        }

        /// <summary>
        /// Host-owned path: the same steps, gated by server authority instead of the host
        /// connection.
        /// </summary>
        internal static bool TryPlanLocalHostAllocation(ChestPrepareRequest request,
            long currentWorldUid, Guid currentHostEpoch,
            out ExactOwnerAllocation allocation)
        {
            allocation = null;
            Container chest;
            Inventory inventory;
            int[] availableAmounts;
            if (!TryInspectLocalHostPrepare(request, currentWorldUid,
                currentHostEpoch, out chest, out inventory, out availableAmounts))
            {
                return false;
            }
            return TryBuildExactOwnerAllocation(request, chest, inventory,
                out allocation);
        }

        /// <summary>
        /// Assigns chest stacks to cost lines so that each line gets exactly its amount and no
        /// stack gives more than it holds. It first checks, per item name, that unreserved stock
        /// covers the total requested. It then builds a flow network and pushes units along
        /// breadth-first augmenting paths until every requested unit flows or no path remains.
        /// Slices are read from the flow on each cost-to-stack edge.
        /// </summary>
        private static bool TryBuildExactOwnerAllocation(ChestPrepareRequest request,
            Container chest, Inventory inventory, out ExactOwnerAllocation allocation)
        {
            allocation = null;
            if (request == null || request.Allocation == null ||
                chest == null || inventory == null)
            {
                return false;
            }

            // Re-resolve sources against the current inventory. Amounts reserved
            // for the chest by another Hearthkeeper workflow are not available.
            PaymentCostSnapshot requested = request.Allocation;
            // The limits of 32 lines and 1024 inventory items cap the network at 1 + 32 + 1024 + 1
            // = 1058 nodes.
            int costCount = requested.Count;
            if (costCount < 1 || costCount > 32) { return false; }
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count > 1024) { return false; }
            Dictionary<string, long> requestedByItem =
                new Dictionary<string, long>(StringComparer.Ordinal);
            long requestedTotal = 0L;
            for (int i = 0; i < costCount; i++)
            {
                CostLine line = requested.GetLine(i);
                if (line == null || string.IsNullOrEmpty(line.ItemName) ||
                    line.Amount <= 0 || line.ItemQuality < -1)
                {
                    return false;
                }
                // The running total is kept in long and capped at int.MaxValue, so the later cast
                // of required to int and every augment stay in range.
                requestedTotal += line.Amount;
                if (requestedTotal > int.MaxValue) { return false; }
                long existing;
                // Lines with the same name but a different quality or world-level flag are summed
                // here, because the reservation check works per name.
                requestedByItem.TryGetValue(line.ItemName, out existing);
                requestedByItem[line.ItemName] = existing + line.Amount;
            }

            Dictionary<string, long> recheckedUnreserved =
                new Dictionary<string, long>(StringComparer.Ordinal);
            List<ItemDrop.ItemData> eligible = new List<ItemDrop.ItemData>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // One item without shared data fails the whole build; empty stacks and items no
                // line names are skipped.
                if (item == null || item.m_shared == null) { return false; }
                if (item.m_stack <= 0) { continue; }
                string name = item.m_shared.m_name;
                if (!requestedByItem.ContainsKey(name)) { continue; }
                long total;
                recheckedUnreserved.TryGetValue(name, out total);
                recheckedUnreserved[name] = total + item.m_stack;
                eligible.Add(item);
            }
            foreach (KeyValuePair<string, long> entry in requestedByItem)
            {
                long unreserved;
                recheckedUnreserved.TryGetValue(entry.Key, out unreserved);
                // The count from ReserveFor is clamped at zero and subtracted from the name's
                // total. Example: 20 units in stacks with 5 claimed elsewhere leaves 15, so a
                // request for 16 fails here before any flow is tried. Quality and world level are
                // not considered here; the edges below enforce them.
                int otherWorkflowClaims = ContainerRegistry.ReserveFor(chest,
                    entry.Key);
                long available = Math.Max(0L, unreserved -
                    Math.Max(0, otherWorkflowClaims));
                if (entry.Value > available) { return false; }
            }
            int sourceCount = eligible.Count;
            if (sourceCount == 0) { return false; }

            // Build a source -> ordered-cost network. Every edge's maximum flow is
            // constrained by both the stack's size and that cost line's quantity.
            // A successful fill is simultaneously a feasible stack distribution and
            // a complete assignment; refuse when no complete fill exists.
            int source = 0;
            // Node layout: 0 is the source, the next costCount nodes are cost lines, the next
            // sourceCount are stacks and the last is the sink. With 2 lines and 3 stacks, lines
            // are nodes 1-2, stacks 3-5 and the sink is 6.
            int firstCost = 1;
            int firstItem = firstCost + costCount;
            int sink = firstItem + sourceCount;
            int nodeCount = sink + 1;
            List<AllocationEdge>[] network = new List<AllocationEdge>[nodeCount];
            for (int i = 0; i < nodeCount; i++)
            {
                network[i] = new List<AllocationEdge>();
            }
            // Holds each cost-to-stack forward edge, or null where the stack cannot serve the
            // line, so flows can be read after the search.
            AllocationEdge[,] slicePotential =
                new AllocationEdge[costCount, sourceCount];
            for (int i = 0; i < costCount; i++)
            {
                CostLine line = requested.GetLine(i);
                // The source-to-line capacity equals the line's amount, so no line can be
                // overpaid.
                AddAllocationEdge(network, source, firstCost + i, line.Amount);
                for (int j = 0; j < sourceCount; j++)
                {
                    ItemDrop.ItemData item = eligible[j];
                    if (item.m_shared.m_name != line.ItemName) { continue; }
                    // Quality -1 accepts any quality; with MatchWorldLevel, stacks from a lower
                    // world level than the game's current one are excluded.
                    if (line.ItemQuality >= 0 && item.m_quality != line.ItemQuality)
                    {
                        continue;
                    }
                    if (line.MatchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
                    {
                        continue;
                    }
                    // An edge never carries more than the line wants or the stack holds; with 5
                    // needed and a stack of 3 the edge gets capacity 3.
                    int potential = Math.Min(line.Amount, item.m_stack);
                    slicePotential[i, j] = AddAllocationEdge(network,
                        firstCost + i, firstItem + j, potential);
                }
            }
            for (int i = 0; i < sourceCount; i++)
            {
                // The stack-to-sink capacity is the whole stack, shared by every line the stack
                // can serve.
                AddAllocationEdge(network, firstItem + i, sink, eligible[i].m_stack);
            }

            int satisfied = 0;
            int required = (int)requestedTotal;
            // Each round runs one breadth-first search over edges with remaining capacity from the
            // source. Every successful round pushes at least one unit, so the loop ends when the
            // fill is complete or a search fails.
            while (satisfied < required)
            {
                int[] parent = new int[nodeCount];
                AllocationEdge[] parentEdge = new AllocationEdge[nodeCount];
                for (int i = 0; i < nodeCount; i++) { parent[i] = -1; }
                parent[source] = source;
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(source);
                // The search stops once the sink has a parent, leaving the rest of the queue
                // unvisited.
                while (queue.Count > 0 && parent[sink] < 0)
                {
                    int node = queue.Dequeue();
                    List<AllocationEdge> edges = network[node];
                    for (int i = 0; i < edges.Count; i++)
                    {
                        AllocationEdge edge = edges[i];
                        if (edge.Capacity <= 0 || parent[edge.To] >= 0) { continue; }
                        parent[edge.To] = node;
                        parentEdge[edge.To] = edge;
                        queue.Enqueue(edge.To);
                    }
                }
                // No augmenting path while units remain means no assignment covers all lines, and
                // the build fails instead of returning a partial payment.
                if (parent[sink] < 0) { return false; }

                // The push is the smallest remaining capacity along the path, also capped by the
                // units still needed.
                int augment = required - satisfied;
                for (int node = sink; node != source; node = parent[node])
                {
                    augment = Math.Min(augment, parentEdge[node].Capacity);
                }
                for (int node = sink; node != source; node = parent[node])
                {
                    AllocationEdge forwardEdge = parentEdge[node];
                    // Taking capacity from each used edge and crediting its pair lets a later path
                    // move units off a stack chosen earlier. Example: line A (3) can use stacks X
                    // or Y and line B (3) only X, each stack holding 3. If A first takes X, B's
                    // path runs through X's reverse edge back to A and on to Y, ending with A on Y
                    // and B on X.
                    forwardEdge.Capacity -= augment;
                    network[forwardEdge.To][forwardEdge.ReverseIndex].Capacity +=
                        augment;
                }
                satisfied += augment;
            }

            // Slices are collected line by line and stack by stack from each forward edge's used
            // capacity; edges with no flow give no slice.
            List<ExactOwnerAllocation.StackSlice> resolved =
                new List<ExactOwnerAllocation.StackSlice>();
            for (int costIndex = 0; costIndex < costCount; costIndex++)
            {
                for (int itemIndex = 0; itemIndex < sourceCount; itemIndex++)
                {
                    AllocationEdge potential =
                        slicePotential[costIndex, itemIndex];
                    if (potential == null) { continue; }
                    int amount = potential.OriginalCapacity - potential.Capacity;
                    if (amount <= 0) { continue; }
                    resolved.Add(new ExactOwnerAllocation.StackSlice(
                        eligible[itemIndex], costIndex, amount));
                }
            }
            allocation = new ExactOwnerAllocation(request, chest, inventory,
                resolved.ToArray());
            return true;
        }

        // Re-resolve the allocation under the current host, world, and ZDO
        // revision. Any source, quantity, quality, world-level, revision, or
        // ownership change makes the recheck fail.
        internal static bool TryRecheckExactOwnerAllocation(
            ChestPrepareRequest request, long currentWorldUid,
            Guid currentHostEpoch, ExactOwnerAllocation original)
        {
            // The original allocation must have been built for this same request object, not an
            // equal copy.
            if (original == null || request == null ||
                original.Request != request) { return false; }
            Container currentChest;
            Inventory currentInventory;
            if (!TryResolvePrepareTarget(request, currentWorldUid, currentHostEpoch,
                out currentChest, out currentInventory))
            {
                return false;
            }
            // Chest and inventory must be the very same objects as before, not just the same ids.
            if (original.Chest != currentChest ||
                original.Inventory != currentInventory) { return false; }

            ExactOwnerAllocation recomputed;
            if (!TryBuildExactOwnerAllocation(request, currentChest, currentInventory,
                out recomputed))
            {
                return false;
            }
            // The rebuilt allocation must match slice for slice and in order on item object, line
            // index, amount and recorded stack size. An inventory unchanged in content and order
            // rebuilds the same slices, because the search visits edges in insertion order.
            if (original.Count != recomputed.Count) { return false; }
            for (int i = 0; i < original.Count; i++)
            {
                ExactOwnerAllocation.StackSlice before = original.GetSlice(i);
                ExactOwnerAllocation.StackSlice after = recomputed.GetSlice(i);
                if (before.Item != after.Item ||
                    before.CostLineIndex != after.CostLineIndex ||
                    before.Amount != after.Amount ||
                    before.ExpectedStack != after.ExpectedStack)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears host and guest state together; handlers already registered on connections are
        /// left in place.
        /// </summary>
        internal static void ResetPaymentNetwork()
        {
            PaymentPeers.Clear();
            _paymentNetwork = null;
            _paymentWorldUid = 0L;
            _paymentHostEpoch = Guid.Empty;
            _paymentServerConnection = null;
            _paymentGuestEpoch = Guid.Empty;
        }

        // Returns the active authority's dynamic epoch only.
        internal static Guid GetCurrentPaymentHostEpoch()
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive)
            {
                return Guid.Empty;
            }
            // State recorded for another ZNet instance counts as none until UpdatePaymentNetwork
            // adopts the current one.
            if (ZNet.instance == null || _paymentNetwork != ZNet.instance)
            {
                return Guid.Empty;
            }
            if (ZNet.instance.IsServer())
            {
                return _paymentHostEpoch;
            }
            // A guest reports its epoch only while the connection the hello came from is still the
            // current server connection.
            if (!IsCurrentHostConnection(_paymentServerConnection))
            {
                return Guid.Empty;
            }
            return _paymentGuestEpoch;
        }

        // A peer is ready only after its acknowledgment matched the current host
        // epoch and its connection still resolves to the same peer.
        internal static bool IsPaymentPeerReady(ZRpc connection)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive) { return false; }
            if (connection == null || ZNet.instance == null ||
                !ZNet.instance.IsServer())
            {
                return false;
            }
            ZNetPeer peer;
            if (!TryResolveRequestingPeer(connection, out peer))
            {
                return false;
            }
            PaymentPeerState state;
            // An empty host epoch means no session is active, so no peer counts as ready even if
            // its Ready flag is still set.
            return PaymentPeers.TryGetValue(connection, out state) && state.Ready &&
                state.PeerUid == peer.m_uid && _paymentHostEpoch != Guid.Empty;
        }

        // Authority changes and world changes clear all payment network state.
        internal static void UpdatePaymentNetwork()
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive)
            {
                ResetPaymentNetwork();
                return;
            }

            ZNet network = ZNet.instance;
            long worldUid = 0L;
            // A missing world and an exception while reading its uid both count as no world and
            // reset the state.
            try
            {
                worldUid = network != null && network.GetWorld() != null
                    ? network.GetWorldUID()
                    : 0L;
            }
            catch
            {
                worldUid = 0L;
            }
            if (worldUid == 0L)
            {
                ResetPaymentNetwork();
                return;
            }

            // Only a server creates a new epoch here; a guest gets its epoch from the host's
            // hello.
            if (_paymentNetwork != network || _paymentWorldUid != worldUid)
            {
                ResetPaymentNetwork();
                _paymentNetwork = network;
                _paymentWorldUid = worldUid;
                if (network.IsServer())
                {
                    _paymentHostEpoch = Guid.NewGuid();
                }
            }

            if (network.IsServer())
            {
                UpdateHostPaymentConnections(network);
            }
            else
            {
                UpdateGuestPaymentConnection(network);
            }
        }

        /// <summary>
        /// On each call on the server it tracks every ready, connected peer. It registers the
        /// host-side handlers once per new connection and resends the hello every 2 seconds until
        /// the peer acknowledges. Entries for connections no longer present are dropped.
        /// </summary>
        private static void UpdateHostPaymentConnections(ZNet network)
        {
            List<ZNetPeer> peers = network.GetConnectedPeers();
            HashSet<ZRpc> connected = new HashSet<ZRpc>();
            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || !peer.IsReady() || peer.m_rpc == null ||
                    !peer.m_rpc.IsConnected())
                {
                    continue;
                }

                ZRpc connection = peer.m_rpc;
                connected.Add(connection);
                PaymentPeerState state;
                // Handlers are registered only when a connection first gets an entry, so later
                // calls for the same connection do not register them again.
                if (!PaymentPeers.TryGetValue(connection, out state))
                {
                    state = new PaymentPeerState
                    {
                        PeerUid = peer.m_uid,
                        Ready = false,
                        NextHelloTime = 0f
                    };
                    PaymentPeers.Add(connection, state);
                    connection.Register<ZPackage>(PaymentHelloAckRpc,
                        OnPaymentHelloAcknowledged);
                    connection.Register<ZPackage>("HK.Payment.v1.QuoteReply",
                        ChestPaymentQuoteProtocol.OnOwnerQuoteReply);
                    connection.Register<ZPackage>("HK.Payment.v1.PrepareReply",
                        ChestPaymentPrepareProtocol.OnOwnerPrepareReply);
                    connection.Register<ZPackage>("HK.Payment.v1.OwnerDebitReply",
                        ChestPaymentOwnerDebitProtocol.OnHostDebitReply);
                    connection.Register<ZPackage>("HK.Payment.v1.OwnerDebitFinalAck",
                        ChestPaymentOwnerDebitProtocol.OnHostOwnerFinalAck);
                    connection.Register<ZPackage>("HK.Payment.v1.CraftEffectReceipt",
                        ChestPaymentCraftRequestProtocol.OnHostCraftEffectReceipt);
                    connection.Register<ZPackage>("HK.Payment.v1.CraftRequest",
                        ChestPaymentCraftRequestProtocol.OnHostCraftRequest);
                    connection.Register<ZPackage>("HK.Payment.v1.BuildRequest",
                        ChestPaymentBuildRequestProtocol.OnHostBuildRequest);
                    connection.Register<ZPackage>("HK.Payment.v1.CraftProbe",
                        ChestPaymentCraftRequestProtocol.OnHostDiagnosticProbe);
                    connection.Register<ZPackage>("HK.Payment.v1.CraftCancel",
                        ChestPaymentCraftRequestProtocol.OnHostCraftCancel);
                    Squirrel.LogCraftProbe("host=RPC_REGISTERED; peer=" +
                        peer.m_uid.ToString() + "; handshake=AWAITING_ACK");
                }
                // When the same connection now belongs to another peer uid, the handshake starts
                // over from not ready.
                if (state.PeerUid != peer.m_uid)
                {
                    state.PeerUid = peer.m_uid;
                    state.Ready = false;
                    state.NextHelloTime = 0f;
                }
                // Example: a hello sent at 10.0 s sets the next attempt for 12.0 s; calls before
                // then send nothing.
                if (!state.Ready && now >= state.NextHelloTime)
                {
                    state.NextHelloTime = now + 2.0f;
                    ZPackage hello = CreatePaymentHello(_paymentHostEpoch);
                    connection.Invoke(PaymentHelloRpc, new object[] { hello });
                }
            }

            // Stale keys are gathered first, because removing from a Dictionary while enumerating
            // its keys throws.
            List<ZRpc> stale = new List<ZRpc>();
            foreach (ZRpc connection in PaymentPeers.Keys)
            {
                if (!connected.Contains(connection)) { stale.Add(connection); }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                PaymentPeers.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Registers the guest-side handlers once per distinct server connection and clears the
        /// epoch whenever the connection changes or drops. A hello must then be accepted again
        /// before GetCurrentPaymentHostEpoch reports an epoch.
        /// </summary>
        private static void UpdateGuestPaymentConnection(ZNet network)
        {
            ZRpc connection = network.GetServerRPC();
            if (connection == null || !connection.IsConnected())
            {
                _paymentServerConnection = null;
                _paymentGuestEpoch = Guid.Empty;
                return;
            }
            if (connection == _paymentServerConnection) { return; }
            _paymentServerConnection = connection;
            _paymentGuestEpoch = Guid.Empty;
            connection.Register<ZPackage>(PaymentHelloRpc, OnPaymentHelloReceived);
            connection.Register<ZPackage>("HK.Payment.v1.QuoteRequest",
                ChestPaymentQuoteProtocol.OnOwnerQuoteRequest);
            connection.Register<ZPackage>("HK.Payment.v1.PrepareRequest",
                ChestPaymentPrepareProtocol.OnOwnerPrepareRequest);
            connection.Register<ZPackage>("HK.Payment.v1.PrepareCancel",
                ChestPaymentPrepareProtocol.OnOwnerPrepareCancel);
            connection.Register<ZPackage>("HK.Payment.v1.OwnerDebitRequest",
                ChestPaymentOwnerDebitProtocol.OnOwnerDebitRequest);
            connection.Register<ZPackage>("HK.Payment.v1.OwnerDebitSettle",
                ChestPaymentOwnerDebitProtocol.OnOwnerSettle);
            connection.Register<ZPackage>("HK.Payment.v1.OwnerDebitRefundNoEffect",
                ChestPaymentOwnerDebitProtocol.OnOwnerRefundNoEffect);
            connection.Register<ZPackage>("HK.Payment.v1.CraftReply",
                ChestPaymentCraftRequestProtocol.OnGuestCraftReply);
            connection.Register<ZPackage>("HK.Payment.v1.BuildReply",
                ChestPaymentBuildRequestProtocol.OnGuestBuildReply);
            connection.Register<ZPackage>("HK.Payment.v1.BuildRoundResult",
                ChestPaymentBuildRequestProtocol.OnGuestBuildRoundResult);
            connection.Register<ZPackage>("HK.Payment.v1.CraftRoundResult",
                ChestPaymentCraftRequestProtocol.OnGuestCraftRoundResult);
            connection.Register<ZPackage>("HK.Payment.v1.CraftEffectAck",
                ChestPaymentCraftRequestProtocol.OnGuestCraftEffectAck);
            connection.Register<ZPackage>("HK.Payment.v1.CraftProbeReply",
                ChestPaymentCraftRequestProtocol.OnGuestDiagnosticProbeReply);
            connection.Register<ZPackage>("HK.Payment.v1.CraftProbeAck",
                ChestPaymentCraftRequestProtocol.OnGuestDiagnosticProbeAck);
            Squirrel.LogCraftProbe("guest=RPC_REGISTERED; handshake=AWAITING_HELLO");
        }

        /// <summary>
        /// Hello and acknowledgment share this layout: protocol int, a fixed version string, then
        /// the epoch as 32 hex digits without hyphens ("N" format).
        /// </summary>
        private static ZPackage CreatePaymentHello(Guid epoch)
        {
            ZPackage package = new ZPackage();
            package.Write(PaymentProtocolVersion);
            package.Write("1.0.4");
            package.Write(epoch.ToString("N"));
            return package;
        }

        /// <summary>
        /// Accepts only a package whose protocol and version equal this build's constants and whose
        /// epoch parses in "N" format and is not empty. The read position must end exactly at the
        /// package size. Any read exception is caught and treated as rejection.
        /// </summary>
        private static bool TryReadPaymentHello(ZPackage package, out Guid epoch)
        {
            epoch = Guid.Empty;
            // Bound the package size before reading; trailing bytes are rejected.
            if (package == null || package.Size() > 128 || package.Size() < 8)
            {
                return false;
            }
            try
            {
                int protocol = package.ReadInt();
                string version = package.ReadString();
                string epochText = package.ReadString();
                if (protocol != PaymentProtocolVersion ||
                    !string.Equals(version, "1.0.4",
                        StringComparison.Ordinal) ||
                    package.GetPos() != package.Size())
                {
                    return false;
                }
                return Guid.TryParseExact(epochText, "N", out epoch) &&
                    epoch != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guest handler: accepts a hello only from the current host connection the handlers were
        /// registered on, stores its epoch, and echoes that epoch back in an acknowledgment built
        /// the same way.
        /// </summary>
        private static void OnPaymentHelloReceived(ZRpc connection, ZPackage package)
        {
            if (!IsCurrentHostConnection(connection) ||
                connection != _paymentServerConnection) { return; }
            Guid epoch;
            if (!TryReadPaymentHello(package, out epoch))
            {
                Squirrel.LogPaymentHandshakeRejectedOnce(connection,
                    "Client rejected host hello: protocol, Hearthkeeper version, or message format mismatch.");
                return;
            }
            _paymentGuestEpoch = epoch;
            Squirrel.LogCraftProbe("guest=HELLO_ACCEPTED; handshake=ACK_SENT");
            connection.Invoke(PaymentHelloAckRpc, new object[] { CreatePaymentHello(epoch) });
        }

        /// <summary>
        /// Host handler: the acknowledgment must come from a tracked connection that still resolves
        /// to the same peer uid and must carry the current host epoch, so an acknowledgment for an
        /// older epoch is rejected. The ready message is logged only on the first change to ready.
        /// </summary>
        private static void OnPaymentHelloAcknowledged(ZRpc connection, ZPackage package)
        {
            if (!HearthkeeperPlugin.ExperimentalChestPaymentsActive) { return; }
            ZNetPeer peer;
            if (!TryResolveRequestingPeer(connection, out peer)) { return; }
            PaymentPeerState state;
            if (!PaymentPeers.TryGetValue(connection, out state)) { return; }
            Guid acknowledgedEpoch;
            if (state.PeerUid != peer.m_uid ||
                !TryReadPaymentHello(package, out acknowledgedEpoch) ||
                acknowledgedEpoch != _paymentHostEpoch)
            {
                Squirrel.LogPaymentHandshakeRejectedOnce(connection,
                    "Host rejected client acknowledgment: peer identity, protocol, Hearthkeeper version, or session mismatch.");
                return;
            }
            bool newlyReady = !state.Ready;
            state.Ready = true;
            if (newlyReady)
            {
                Squirrel.LogCraftProbe("host=HELLO_ACK_ACCEPTED; peer=" +
                    peer.m_uid.ToString() + "; handshake=READY");
            }
        }
    }
}
