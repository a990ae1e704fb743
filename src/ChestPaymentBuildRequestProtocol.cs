/*
 * Runs the guest-to-host exchange that lets a build be paid from nearby chests. A guest's
 * TrySubmit sends its nonce, the host session epoch, world id, player id, prefab name and chest
 * ids, and keeps one outstanding request in _outgoing. The host's OnHostBuildRequest reprices the
 * piece from its own prefab, opens an unfunded intent and a host round, and replies with accepted
 * and a transaction id. TrySendHostRoundResult later reports the round outcome, and
 * OnGuestBuildRoundResult turns it into OnFunded or OnDenied. Update expires the request on
 * timeout or when the host connection changes, and a host player skips the network through
 * TrySubmitLocalHost.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthkeeper {
  internal static class ChestPaymentBuildRequestProtocol {
    internal const string RequestRpc = "HK.Payment.v1.BuildRequest";
    internal const string ReplyRpc = "HK.Payment.v1.BuildReply";
    internal const string RoundResultRpc = "HK.Payment.v1.BuildRoundResult";

    /// <summary>
    /// This is the first int of all three packets, and any mismatch makes the receiver drop the
    /// packet without answering.
    /// </summary>
    private const int WireVersion = 1;
    /// <summary>
    /// Byte limit applied when building a request and when accepting any of the three packets.
    /// </summary>
    private const int MaximumPacketBytes = 4096;
    /// <summary>
    /// Seconds on realtimeSinceStartup that a guest waits for both the reply and the round result
    /// before Update denies the build.
    /// </summary>
    private const float RequestLifetime = 20f;
    /// <summary>
    /// Guest-side single slot. While it is set, TrySubmit refuses new requests, and replies or
    /// results count only if they match its nonce, epoch, world and host connection.
    /// </summary>
    private static PendingRequest _outgoing;

    internal static void Reset() { _outgoing = null; }

    /// <summary>
    /// The request also ends if this process has become the server or the stored host connection is
    /// no longer current, because replies could then no longer be matched.
    /// </summary>
    internal static void Update() {
      if (_outgoing == null) return;
      if (ZNet.instance == null || ZNet.instance.IsServer()
          || !ChestPaymentService.IsCurrentHostConnection(_outgoing.Host)
          || UnityEngine.Time.realtimeSinceStartup >= _outgoing.ExpiresAt) {
        // The nonce is copied first because Reset clears _outgoing. Reset runs before OnDenied, so
        // a call from OnDenied back into TrySubmit is not refused.
        Guid nonce = _outgoing.Nonce;
        Squirrel.LogCraftProbe("guest=BUILD_REQUEST_EXPIRED; nonce=" + nonce.ToString("N"));
        Reset();
        ChestPaymentBuildEntry.OnDenied(nonce);
      }
    }

    internal static bool TrySubmit(ChestPaymentBuildEntry.PendingBuild pending) {
      // A host player has no server RPC to call, so its builds go straight into a local intent.
      if (ZNet.instance != null && ZNet.instance.IsServer())
        return TrySubmitLocalHost(pending);
      // Only one remote request can be outstanding. Costs must exist even though they are not
      // sent, because the host reprices from its own prefab.
      if (pending == null || _outgoing != null || pending.Costs == null
          || ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetWorld() == null)
        return false;
      ZRpc host = ZNet.instance.GetServerRPC();
      Guid epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
      long worldUid = ZNet.instance.GetWorldUID();
      List<ZDOID> chestIds;
      // These bounds mirror the host's checks in OnHostBuildRequest, 1 to 64 chests, so a request
      // the host would reject is not sent.
      if (host == null || !host.IsConnected()
          || !ChestPaymentService.IsCurrentHostConnection(host) || epoch == Guid.Empty || worldUid == 0L
          || !ChestPaymentService.TryCollectCraftSupplyChests(pending.Actor, out chestIds)
          || chestIds.Count < 1 || chestIds.Count > 64) return false;
      // The clone suffix is stripped so the host can resolve the name with ZNetScene.GetPrefab.
      // For example, "wood_wall(Clone)" is sent as "wood_wall".
      string prefab = pending.Piece.gameObject.name;
      if (prefab.EndsWith("(Clone)", StringComparison.Ordinal))
        prefab = prefab.Substring(0, prefab.Length - "(Clone)".Length).Trim();
      if (prefab.Length == 0 || prefab.Length > 128) return false;

      // The field order here is the order OnHostBuildRequest reads. The host rejects leftover
      // bytes, so both sides must change together.
      ZPackage package = new ZPackage();
      package.Write(WireVersion);
      package.Write(pending.Nonce.ToString("N"));
      package.Write(epoch.ToString("N"));
      package.Write(worldUid);
      package.Write(pending.Actor.GetPlayerID());
      package.Write(prefab);
      package.Write(chestIds.Count);
      foreach (ZDOID chestId in chestIds) package.Write(chestId);
      // This is checked before _outgoing is set, so an oversized packet leaves no request pending.
      if (package.Size() > MaximumPacketBytes) return false;
      // The slot is filled before sending. If Invoke throws, Reset frees it so a later submit is
      // not blocked.
      _outgoing = new PendingRequest(pending.Nonce, epoch, worldUid, host);
      try { host.Invoke(RequestRpc, new object[] { package }); return true; }
      catch { Reset(); return false; }
    }

    /// <summary>
    /// Host-player path with no packet or reply. The digest covers only the nonce, player id,
    /// unstripped object name and the caller's cost lines, and the intent is opened directly.
    /// </summary>
    private static bool TrySubmitLocalHost(ChestPaymentBuildEntry.PendingBuild pending) {
      List<ZDOID> chestIds;
      if (pending == null || pending.Costs == null
          || !ChestPaymentService.TryCollectCraftSupplyChests(pending.Actor, out chestIds)
          || chestIds.Count == 0) return false;
      ZPackage action = new ZPackage();
      action.Write(pending.Nonce.ToString("N"));
      action.Write(pending.Actor.GetPlayerID());
      action.Write(pending.Piece.gameObject.name);
      for (int i = 0; i < pending.Costs.Count; i++) {
        ChestPaymentService.CostLine line = pending.Costs.GetLine(i);
        action.Write(line.ItemName);
        action.Write(line.Amount);
      }
      byte[] digest;
      using (System.Security.Cryptography.SHA256 sha =
          System.Security.Cryptography.SHA256.Create())
        digest = sha.ComputeHash(action.GetArray());
      // If the host round cannot start, the new local intent is cancelled so it does not hold a
      // table slot until it expires. A null connection selects the local key.
      if (!ChestPaymentCoordinator.TryBeginLocalIntent(pending.Actor, pending.Nonce, chestIds.ToArray(),
          pending.Costs, digest, out ChestPaymentCoordinator.UnfundedIntent intent)) return false;
      if (ChestPaymentHostRound.TryBegin(intent, true)) return true;
      ChestPaymentCoordinator.TryCancelRemoteIntent(null, pending.Nonce);
      return false;
    }

    internal static void OnHostBuildRequest(ZRpc sender, ZPackage package) {
      // Packets that are too short, too large or from a peer that is not ready are dropped without
      // a reply, and the guest then times out in Update.
      if (ZNet.instance == null || !ZNet.instance.IsServer()
          || !ChestPaymentService.IsPaymentPeerReady(sender)
          || !ChestPaymentService.TryResolveRequestingPeer(sender, out ZNetPeer peer)
          || package == null || package.Size() < 8 || package.Size() > MaximumPacketBytes)
        return;
      // The player id comes from the peer's character rather than the packet, and the packet's
      // copy must match it below.
      if (!ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out long earlyPlayerId)) {
        Squirrel.LogCraftProbe("host=BUILD_EARLY_REJECT; reason=peer-character-identity-unavailable");
        return;
      }
      Guid nonce, packetEpoch;
      long worldUid, packetPlayerId;
      string prefab;
      ZDOID[] chestIds;
      try {
        if (package.ReadInt() != WireVersion
            || !Guid.TryParseExact(package.ReadString(), "N", out nonce)
            || !Guid.TryParseExact(package.ReadString(), "N", out packetEpoch))
          return;
        worldUid = package.ReadLong();
        packetPlayerId = package.ReadLong();
        prefab = package.ReadString();
        int count = package.ReadInt();
        // These are the same bounds the guest applies in TrySubmit.
        if (count < 1 || count > 64 || string.IsNullOrEmpty(prefab) || prefab.Length > 128) return;
        chestIds = new ZDOID[count];
        HashSet<ZDOID> unique = new HashSet<ZDOID>();
        for (int i = 0; i < count; i++) {
          chestIds[i] = package.ReadZDOID();
          // A default id or a repeated id rejects the whole request instead of being skipped.
          if (chestIds[i].Equals(default(ZDOID)) || !unique.Add(chestIds[i])) return;
        }
        // GetPos equal to Size means every byte was consumed. The epoch and world must belong to
        // this host session, so a request aimed at an earlier session is refused.
        if (package.GetPos() != package.Size() || nonce == Guid.Empty
            || packetEpoch == Guid.Empty || worldUid == 0L || packetPlayerId != earlyPlayerId
            || worldUid != ZNet.instance.GetWorldUID()
            || packetEpoch != ChestPaymentService.GetCurrentPaymentHostEpoch()) {
          Squirrel.LogCraftProbe("host=BUILD_EARLY_REJECT; nonce=" + nonce.ToString("N")
              + "; reason=session-or-player-mismatch");
          return;
        }
      } catch { return; }
      bool accepted = false;
      Guid intentId = Guid.Empty;
      try {
        GameObject prefabObject = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece piece = prefabObject != null ? prefabObject.GetComponent<Piece>() : null;
        List<ChestPaymentService.CostLine> plan;
        // Costs are planned from the host's own Piece resources, since the packet carries no
        // costs. The guest chooses only the piece and the chests.
        if (piece != null && ChestPaymentService.TryPlanStandardCost(
              piece.m_resources, 1, -1, 1, null, out plan) && plan.Count > 0
            && ChestPaymentService.TryFreezeCostPlan(plan,
              out ChestPaymentService.PaymentCostSnapshot verifiedCosts)) {
          // The digest binds nonce, epoch, world, player, character, prefab and every cost line.
          // TryBeginRemoteIntent compares it when the same nonce arrives again.
          ZPackage action = new ZPackage();
          action.Write(nonce.ToString("N"));
          action.Write(packetEpoch.ToString("N"));
          action.Write(worldUid);
          action.Write(earlyPlayerId);
          action.Write(peer.m_characterID);
          action.Write(prefab);
          for (int i = 0; i < verifiedCosts.Count; i++) {
            ChestPaymentService.CostLine line = verifiedCosts.GetLine(i);
            action.Write(line.ItemName);
            action.Write(line.Amount);
            action.Write(line.ItemQuality);
            action.Write(line.MatchWorldLevel);
          }
          byte[] digest;
          using (System.Security.Cryptography.SHA256 sha =
              System.Security.Cryptography.SHA256.Create())
            digest = sha.ComputeHash(action.GetArray());
          if (ChestPaymentCoordinator.TryBeginRemoteIntent(sender, nonce, worldUid, chestIds,
              verifiedCosts, digest, out ChestPaymentCoordinator.UnfundedIntent pendingIntent)) {
            // If the round cannot start, the intent is cancelled so it does not count against the
            // coordinator's total and per-player limits until it expires.
            if (ChestPaymentHostRound.TryBegin(pendingIntent, true)) {
              accepted = true;
              intentId = pendingIntent.Identity.TransactionId;
            } else {
              ChestPaymentCoordinator.TryCancelRemoteIntent(sender, nonce);
            }
          }
        }
      } catch (Exception exception) {
        Squirrel.LogCraftProbe("host=BUILD_REQUEST_EXCEPTION; " + exception.GetType().Name);
      }
      // Once parsing has succeeded, a reply is sent whether or not the request was accepted. It
      // echoes nonce, epoch and world so the guest can match it to _outgoing.
      ZPackage reply = new ZPackage();
      Squirrel.LogCraftProbe("host=BUILD_REQUEST_RESULT; nonce=" + nonce.ToString("N")
          + "; accepted=" + accepted + "; player=" + earlyPlayerId);
      reply.Write(WireVersion);
      reply.Write(nonce.ToString("N"));
      reply.Write(packetEpoch.ToString("N"));
      reply.Write(worldUid);
      reply.Write(accepted);
      reply.Write(intentId == Guid.Empty ? Guid.Empty.ToString("N") : intentId.ToString("N"));
      try { sender.Invoke(ReplyRpc, new object[] { reply }); } catch { }
    }

    internal static void OnGuestBuildReply(ZRpc sender, ZPackage package) {
      // Only the connection the request was sent to, while it is still the current host, can
      // answer.
      if (_outgoing == null || sender != _outgoing.Host || package == null
          || !ChestPaymentService.IsCurrentHostConnection(sender)
          || package.Size() > MaximumPacketBytes) return;
      try {
        if (package.ReadInt() != WireVersion
            || !Guid.TryParseExact(package.ReadString(), "N", out Guid nonce)
            || !Guid.TryParseExact(package.ReadString(), "N", out Guid epoch)) return;
        long worldUid = package.ReadLong();
        bool accepted = package.ReadBool();
        // A reply is taken only once. An accepted reply must carry a transaction id, which
        // OnGuestBuildRoundResult later requires to match.
        if (!Guid.TryParseExact(package.ReadString(), "N", out Guid transactionId)
            || package.GetPos() != package.Size() || _outgoing.Answered
            || _outgoing.Nonce != nonce || _outgoing.Epoch != epoch || _outgoing.WorldUid != worldUid
            || (accepted && transactionId == Guid.Empty)) return;
        _outgoing.Answered = true;
        _outgoing.Accepted = accepted;
        _outgoing.TransactionId = transactionId;
        // An accepted reply only marks the request. The build stays pending until the round result
        // arrives or Update times it out.
        if (!accepted) {
          Squirrel.LogCraftProbe("guest=BUILD_REQUEST_REJECTED; nonce=" + nonce.ToString("N"));
          Reset();
          ChestPaymentBuildEntry.OnDenied(nonce);
        }
      } catch { }
    }

    /// <summary>
    /// Host side. Returns false for a local-host intent, which has no Connection, or for a peer
    /// that is no longer ready. The field order must match OnGuestBuildRoundResult.
    /// </summary>
    internal static bool TrySendHostRoundResult(ChestPaymentCoordinator.UnfundedIntent intent,
        ChestPaymentCraftRequestProtocol.HostRoundOutcome outcome) {
      if (intent == null || intent.Connection == null || !intent.Connection.IsConnected()
          || !ChestPaymentService.IsPaymentPeerReady(intent.Connection))
        return false;
      ZPackage package = new ZPackage();
      package.Write(WireVersion);
      package.Write(intent.RequestNonce.ToString("N"));
      package.Write(intent.Identity.TransactionId.ToString("N"));
      package.Write(intent.Identity.HostSessionEpoch.ToString("N"));
      package.Write(intent.Identity.WorldUid);
      package.Write((int)outcome);
      try { intent.Connection.Invoke(RoundResultRpc, new object[] { package }); return true; }
      catch { return false; }
    }

    internal static void OnGuestBuildRoundResult(ZRpc sender, ZPackage packet) {
      PendingRequest pending = _outgoing;
      // A round result is ignored unless an accepted reply with a transaction id came first from
      // the same host.
      if (pending == null || !pending.Answered || !pending.Accepted
          || sender != pending.Host || !ChestPaymentService.IsCurrentHostConnection(sender)
          || packet == null || packet.Size() > MaximumPacketBytes) return;
      try {
        if (packet.ReadInt() != WireVersion
            || !Guid.TryParseExact(packet.ReadString(), "N", out Guid nonce)
            || !Guid.TryParseExact(packet.ReadString(), "N", out Guid transaction)
            || !Guid.TryParseExact(packet.ReadString(), "N", out Guid epoch))
          return;
        long worldUid = packet.ReadLong();
        int status = packet.ReadInt();
        if (packet.GetPos() != packet.Size() || nonce != pending.Nonce
            || transaction != pending.TransactionId || epoch != pending.Epoch
            || worldUid != pending.WorldUid || status < 1 || status > 4) return;
        // Reset runs before the callbacks, so the slot is already free if OnFunded or OnDenied
        // starts another build.
        Reset();
        Squirrel.LogCraftProbe("guest=BUILD_ROUND_RESULT; nonce=" + nonce.ToString("N")
            + "; status=" + status);
        // Only Funded completes the build. Any other status from 1 to 4 denies it.
        if (status == (int)ChestPaymentCraftRequestProtocol.HostRoundOutcome.Funded)
          ChestPaymentBuildEntry.OnFunded(nonce);
        else ChestPaymentBuildEntry.OnDenied(nonce);
      } catch { }
    }

    /// <summary>
    /// Guest-side record of the one outstanding build request. The readonly fields are the match
    /// keys, and the mutable ones are filled from the host's reply.
    /// </summary>
    private sealed class PendingRequest {
      internal readonly Guid Nonce;
      internal readonly Guid Epoch;
      internal readonly long WorldUid;
      internal readonly ZRpc Host;
      internal readonly float ExpiresAt;
      internal bool Answered;
      internal bool Accepted;
      internal Guid TransactionId;
      internal PendingRequest(Guid nonce, Guid epoch, long worldUid, ZRpc host) {
        Nonce = nonce; Epoch = epoch; WorldUid = worldUid; Host = host;
        // For example, a request sent at 100.0 s since startup expires at 120.0 s.
        ExpiresAt = UnityEngine.Time.realtimeSinceStartup + RequestLifetime;
      }
    }
  }
}
