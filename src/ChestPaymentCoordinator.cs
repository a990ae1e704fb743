/*
 * Keeps the host's table of unfunded payment intents, one per requester session and nonce, and
 * decides whether each may still be paid. TryBeginLocalIntent and TryBeginRemoteIntent check the
 * actor and filter the offered chest ids down to allowed, in-range chests before adding an intent.
 * A repeated nonce returns the stored intent only when it still fits. Update prunes intents that
 * expired, belong to an older host epoch or whose player no longer matches, and clears everything
 * when hosting stops or the ZNet instance changes. IsActiveUnfundedIntent rechecks an intent, and
 * TryCancelRemoteIntent removes one early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthkeeper {
  internal static class ChestPaymentCoordinator {
    /// <summary>
    /// Caps the whole table and also the number of chest ids one request may offer.
    /// </summary>
    private const int MaximumPendingIntents = 64;
    /// <summary>
    /// Applied only on the remote path, where intents are counted by requester session uid.
    /// </summary>
    private const int MaximumIntentsPerPlayer = 4;
    private const float IntentLifetimeSeconds = 20f;
    /// <summary>
    /// Entries are keyed by MakeIntentKey, so the same nonce from two requesters yields two
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, UnfundedIntent> PendingIntents =
        new Dictionary<string, UnfundedIntent>(StringComparer.Ordinal);
    /// <summary>
    /// This is the ZNet instance the table was last filled for. A different instance causes the old
    /// intents to be discarded.
    /// </summary>
    private static ZNet _observedNetwork;

    private static string MakeIntentKey(long requesterUid, Guid requestNonce) {
      // X16 pads to 16 hex digits. For example, uid 255 gives "00000000000000FF:" followed by the
      // nonce's 32 hex digits.
      return requesterUid.ToString("X16") + ":" + requestNonce.ToString("N");
    }

    internal static void Reset() {
      PendingIntents.Clear();
      _observedNetwork = null;
    }

    internal static void Update() {
      ZNet network = ZNet.instance;
      // Without a network, or when not hosting, no intent can be paid, so the table is emptied.
      if (network == null || !network.IsServer()) {
        Reset();
        return;
      }
      if (!ReferenceEquals(_observedNetwork, network)) {
        PendingIntents.Clear();
        _observedNetwork = network;
      }

      float now = UnityEngine.Time.realtimeSinceStartup;
      Guid epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
      // Keys are collected and removed after the loop because a Dictionary cannot be changed while
      // it is being enumerated.
      List<string> remove = new List<string>();
      foreach (KeyValuePair<string, UnfundedIntent> pair in PendingIntents) {
        UnfundedIntent intent = pair.Value;
        // An empty current epoch also removes every intent.
        if (now >= intent.ExpiresAt || epoch == Guid.Empty || intent.Identity.HostSessionEpoch != epoch) {
          remove.Add(pair.Key);
          continue;
        }
        // Local intents are checked against the local player instead of a connection.
        if (intent.IsLocalHost) {
          if (!IsLocalActorCurrent(intent)) remove.Add(pair.Key);
          continue;
        }
        // A remote intent survives only while its connection still resolves to a ready peer with
        // the same session uid, player id and character.
        if (!ChestPaymentService.IsPaymentPeerReady(intent.Connection)
            || !ChestPaymentService.TryResolveRequestingPeer(intent.Connection, out ZNetPeer peer)
            || !ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out long actorPlayerId)
            || peer.m_uid != intent.Identity.RequesterSessionUid
            || actorPlayerId != intent.PlayerId || !peer.m_characterID.Equals(intent.CharacterId))
          remove.Add(pair.Key);
      }
      for (int i = 0; i < remove.Count; i++) PendingIntents.Remove(remove[i]);
    }

    /// <summary>
    /// Returns true only while hosting and while the local player is alive, has the intent's player
    /// id, and this process has the intent's session uid. The player's character ZDO id must also
    /// equal the recorded one.
    /// </summary>
    private static bool IsLocalActorCurrent(UnfundedIntent intent) {
      Player localPlayer = Player.m_localPlayer;
      ZDO localCharacter = localPlayer != null && ZDOMan.instance != null
          ? ZDOMan.instance.GetZDO(localPlayer.GetZDOID()) : null;
      return intent != null && intent.IsLocalHost && ZNet.instance != null
          && ZNet.instance.IsServer() && localPlayer != null && !localPlayer.IsDead()
          && localPlayer.GetPlayerID() == intent.PlayerId
          && ZNet.GetUID() == intent.Identity.RequesterSessionUid && localCharacter != null
          && localCharacter.m_uid.Equals(intent.CharacterId);
    }

    /// <summary>
    /// The caller must be the live local player on the host. Up to 64 candidate ids and 1 to 32
    /// cost lines are accepted, and the digest must be 32 bytes, the SHA-256 length.
    /// </summary>
    internal static bool TryBeginLocalIntent(Player actor, Guid nonce, ZDOID[] candidateIds,
        ChestPaymentService.PaymentCostSnapshot costs, byte[] actionDigest,
        out UnfundedIntent intent) {
      intent = null;
      if (actor == null || actor != Player.m_localPlayer || ZNet.instance == null
          || !ZNet.instance.IsServer() || nonce == Guid.Empty || candidateIds == null
          || candidateIds.Length < 1 || candidateIds.Length > MaximumPendingIntents
          || costs == null || costs.Count < 1 || costs.Count > 32
          || actionDigest == null || actionDigest.Length != 32
          || ZDOMan.instance == null || ZNetScene.instance == null || actor.IsDead()) return false;
      Guid epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
      long worldUid = ZNet.instance.GetWorldUID();
      long requesterUid = ZNet.GetUID();
      long actorPlayerId = actor.GetPlayerID();
      ZDO actorZdo = ZDOMan.instance.GetZDO(actor.GetZDOID());
      if (epoch == Guid.Empty || worldUid == 0L || requesterUid == 0L
          || actorPlayerId == 0L || actorZdo == null) return false;

      HashSet<ZDOID> uniqueCandidates = new HashSet<ZDOID>();
      List<ZDOID> validCandidates = new List<ZDOID>();
      float supplyRange = HearthkeeperPlugin.CraftRange.Value;
      // A zero, negative, NaN or infinite CraftRange fails the request rather than admitting any
      // distance.
      if (supplyRange <= 0f || float.IsNaN(supplyRange) || float.IsInfinity(supplyRange)) return false;
      // Squared distances are compared, so no square root is needed. With a range of 20 the limit
      // is 400, and a chest 21 away (441) is skipped.
      float verifiedSupplyRangeSquared = supplyRange * supplyRange;
      for (int i = 0; i < candidateIds.Length; i++) {
        ZDOID id = candidateIds[i];
        // A default or repeated id fails the whole request, while chests that only fail a check
        // below are skipped.
        if (id.Equals(default(ZDOID)) || !uniqueCandidates.Add(id)) return false;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || zdo.GetOwner() == 0L || !ContainerRegistry.IsCraftingSupplyCandidateZdo(zdo))
          continue;
        if ((zdo.GetPosition() - actor.transform.position).sqrMagnitude > verifiedSupplyRangeSquared)
          continue;
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Container container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
        // On the local path a Private chest needs the actor as its creator and Group chests are
        // skipped. Other privacy settings pass.
        if (container == null || !HearthkeeperPlugin.IsAllowedPrefab(ContainerRegistry.PrefabName(container))
            || (container.m_privacy == Container.PrivacySetting.Private
                && zdo.GetLong(ZDOVars.s_creator, 0L) != actorPlayerId)
            || container.m_privacy == Container.PrivacySetting.Group) continue;
        validCandidates.Add(id);
      }
      // The request fails when no offered chest survived filtering.
      if (validCandidates.Count == 0) return false;
      string key = MakeIntentKey(requesterUid, nonce);
      // A repeated nonce returns the existing local intent without rechecking chests, costs or
      // digest, as long as the local actor is still current.
      if (PendingIntents.TryGetValue(key, out UnfundedIntent existing)) {
        intent = existing.IsLocalHost && IsLocalActorCurrent(existing) ? existing : null;
        return intent != null;
      }
      if (PendingIntents.Count >= MaximumPendingIntents) return false;
      ChestPaymentService.PaymentIdentity identity =
          new ChestPaymentService.PaymentIdentity(Guid.NewGuid(), epoch, worldUid, requesterUid);
      // The null connection is what marks this intent IsLocalHost.
      intent = new UnfundedIntent(nonce, identity, costs, actorPlayerId, actorZdo.m_uid,
          null, validCandidates.ToArray(), actionDigest, UnityEngine.Time.realtimeSinceStartup + IntentLifetimeSeconds);
      PendingIntents.Add(key, intent);
      return true;
    }

    internal static bool TryBeginRemoteIntent(ZRpc requesterConnection, Guid requestNonce,
        long currentWorldUid, ZDOID[] candidateChestIds,
        ChestPaymentService.PaymentCostSnapshot verifiedCosts,
        byte[] verifiedActionDigest,
        out UnfundedIntent intent) {
      intent = null;
      // The requesting peer must be ready and connected and have a character with a player id. The
      // count limits match the local path.
      if (ZNet.instance == null || !ZNet.instance.IsServer() || requestNonce == Guid.Empty
          || currentWorldUid == 0L || candidateChestIds == null
          || candidateChestIds.Length < 1 || candidateChestIds.Length > MaximumPendingIntents
          || verifiedCosts == null || verifiedCosts.Count < 1 || verifiedCosts.Count > 32
          || verifiedActionDigest == null || verifiedActionDigest.Length != 32
          || !ChestPaymentService.IsPaymentPeerReady(requesterConnection)
          || !ChestPaymentService.TryResolveRequestingPeer(requesterConnection, out ZNetPeer peer)
          || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected()
          || !ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out long playerId)
          || peer.m_characterID.Equals(default(ZDOID))) return false;

      Guid epoch = ChestPaymentService.GetCurrentPaymentHostEpoch();
      if (epoch == Guid.Empty || ZDOMan.instance == null || ZNetScene.instance == null) return false;
      ZDO actor = ZDOMan.instance.GetZDO(peer.m_characterID);
      // The character ZDO must be owned by the requesting peer, carry the same player id and not
      // be dead, so the range check below measures from that peer's own character.
      if (actor == null || !actor.m_uid.Equals(peer.m_characterID)
          || actor.GetOwner() != peer.m_uid
          || actor.GetLong(ZDOVars.s_playerID, 0L) != playerId
          || actor.GetBool(ZDOVars.s_dead, false)) return false;
      // Range is measured from the character ZDO's position, not from anything in the request.
      UnityEngine.Vector3 actorPosition = actor.GetPosition();
      float supplyRange = HearthkeeperPlugin.CraftRange.Value;
      if (supplyRange <= 0f || float.IsNaN(supplyRange) || float.IsInfinity(supplyRange)) return false;
      float verifiedSupplyRangeSquared = supplyRange * supplyRange;

      HashSet<ZDOID> unique = new HashSet<ZDOID>();
      List<ZDOID> validCandidates = new List<ZDOID>();
      for (int i = 0; i < candidateChestIds.Length; i++) {
        ZDOID id = candidateChestIds[i];
        if (id.Equals(default(ZDOID)) || !unique.Add(id)) return false;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || !zdo.m_uid.Equals(id) || zdo.GetPrefab() == 0 || zdo.GetOwner() == 0L) continue;
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        if (prefab == null) continue;
        Container container = prefab.GetComponentInChildren<Container>(true);
        if (container == null || !HearthkeeperPlugin.IsAllowedPrefab(ContainerRegistry.PrefabName(container))) continue;
        // The remote path is stricter than the local one: only Public chests, or Private ones
        // whose recorded creator is this player. A creator of 0 excludes the chest.
        if (container.m_privacy == Container.PrivacySetting.Private) {
          long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
          if (creator == 0L || creator != playerId) continue;
        } else if (container.m_privacy != Container.PrivacySetting.Public) continue;
        if (!ContainerRegistry.IsCraftingSupplyCandidateZdo(zdo)) continue;
        Vector3 offset = zdo.GetPosition() - actorPosition;
        float distanceSquared = offset.sqrMagnitude;
        // NaN or infinite distances are skipped explicitly instead of relying on the comparison.
        if (float.IsNaN(distanceSquared) || float.IsInfinity(distanceSquared)
            || distanceSquared > verifiedSupplyRangeSquared) continue;
        validCandidates.Add(id);
      }
      if (validCandidates.Count == 0) return false;

      // The total is summed in a long so it can be compared with int.MaxValue without overflow.
      // For example, two lines of 2,000,000,000 total 4,000,000,000 and fail.
      long verifiedAmountTotal = 0L;
      for (int i = 0; i < verifiedCosts.Count; i++) {
        ChestPaymentService.CostLine line = verifiedCosts.GetLine(i);
        if (line == null || string.IsNullOrEmpty(line.ItemName) || line.ItemName.Length > 96
            || line.Amount <= 0 || line.ItemQuality < -1) return false;
        verifiedAmountTotal += line.Amount;
        if (verifiedAmountTotal > int.MaxValue) return false;
      }

      string key = MakeIntentKey(peer.m_uid, requestNonce);
      // A repeated nonce succeeds only if world, session, player, character, connection, cost
      // lines and digest all match, the epoch is unchanged and the actor binding still verifies.
      // Any difference fails instead of replacing the stored intent.
      if (PendingIntents.TryGetValue(key, out UnfundedIntent existing)) {
        if (existing.Matches(currentWorldUid, peer.m_uid, playerId, peer.m_characterID,
              requesterConnection, verifiedCosts, verifiedActionDigest) &&
              existing.Identity.HostSessionEpoch == epoch
            && ChestPaymentHostActorBinding.TryVerify(existing, out _, out _)) {
          intent = existing;
          return true;
        }
        return false;
      }
      if (PendingIntents.Count >= MaximumPendingIntents) return false;
      // Counts intents from this session uid, so a fifth concurrent one is refused.
      int perPlayer = 0;
      foreach (UnfundedIntent pending in PendingIntents.Values)
        if (pending.Identity.RequesterSessionUid == peer.m_uid) perPlayer++;
      if (perPlayer >= MaximumIntentsPerPlayer) return false;
      if (!ChestPaymentService.TryIssueRemotePaymentIdentity(requesterConnection,
            currentWorldUid, epoch, out ChestPaymentService.PaymentIdentity identity)) return false;
      intent = new UnfundedIntent(requestNonce, identity, verifiedCosts, playerId,
          peer.m_characterID, requesterConnection, validCandidates.ToArray(),
          verifiedActionDigest, UnityEngine.Time.realtimeSinceStartup + IntentLifetimeSeconds);
      // The actor binding is verified before storing, so a failed check leaves the table
      // unchanged.
      if (!ChestPaymentHostActorBinding.TryVerify(intent, out _, out _)) { intent = null; return false; }
      PendingIntents.Add(key, intent);
      return true;
    }

    internal static bool TryCancelRemoteIntent(ZRpc requesterConnection, Guid requestNonce) {
      // On the host, a null connection means the host player's own intent, keyed by ZNet.GetUID().
      // A remote intent under that key is left in place.
      if (requesterConnection == null && ZNet.instance != null && ZNet.instance.IsServer()) {
        string localKey = MakeIntentKey(ZNet.GetUID(), requestNonce);
        return PendingIntents.TryGetValue(localKey, out UnfundedIntent local)
            && local.IsLocalHost && PendingIntents.Remove(localKey);
      }
      if (requestNonce == Guid.Empty
          || !ChestPaymentService.TryResolveRequestingPeer(requesterConnection, out ZNetPeer peer))
        return false;
      string key = MakeIntentKey(peer.m_uid, requestNonce);
      // The connection must be the same object that created the intent, so a different connection
      // sending the same nonce removes nothing.
      if (!PendingIntents.TryGetValue(key, out UnfundedIntent intent)
          || !ReferenceEquals(intent.Connection, requesterConnection)) return false;
      PendingIntents.Remove(key);
      return true;
    }

    /// <summary>
    /// Checks that the intent is the same object still stored under its key and that its player,
    /// session, epoch and lifetime still hold. A replaced or removed intent returns false.
    /// </summary>
    internal static bool IsActiveUnfundedIntent(UnfundedIntent intent) {
      if (intent == null || intent.Identity == null || ZNet.instance == null
          || !ZNet.instance.IsServer()) return false;
      string key = MakeIntentKey(intent.Identity.RequesterSessionUid, intent.RequestNonce);
      if (!PendingIntents.TryGetValue(key, out UnfundedIntent current)
          || !ReferenceEquals(current, intent)) return false;
      if (intent.IsLocalHost)
        return IsLocalActorCurrent(intent)
            && ChestPaymentService.GetCurrentPaymentHostEpoch() == intent.Identity.HostSessionEpoch
            && UnityEngine.Time.realtimeSinceStartup < intent.ExpiresAt;
      if (!ChestPaymentService.IsPaymentPeerReady(intent.Connection)
          || !ChestPaymentService.TryResolveRequestingPeer(intent.Connection, out ZNetPeer peer)
          || !ChestPaymentService.TryGetPeerCharacterPlayerId(peer, out long playerId)) return false;
      return peer.m_uid == intent.Identity.RequesterSessionUid && playerId == intent.PlayerId
          && peer.m_characterID.Equals(intent.CharacterId)
          && ChestPaymentService.GetCurrentPaymentHostEpoch() == intent.Identity.HostSessionEpoch
          && UnityEngine.Time.realtimeSinceStartup < intent.ExpiresAt;
    }

    /// <summary>
    /// Holds what the host agreed to fund for one request, and Matches decides whether a repeated
    /// request is the same one.
    /// </summary>
    internal sealed class UnfundedIntent {
      internal readonly Guid RequestNonce;
      internal readonly ChestPaymentService.PaymentIdentity Identity;
      internal readonly ChestPaymentService.PaymentCostSnapshot Costs;
      internal readonly long PlayerId;
      internal readonly ZDOID CharacterId;
      internal readonly ZRpc Connection;
      internal bool IsLocalHost { get { return Connection == null; } }
      internal readonly float ExpiresAt;
      private readonly ZDOID[] _candidateChestIds;
      private readonly byte[] _actionDigest;

      internal UnfundedIntent(Guid requestNonce, ChestPaymentService.PaymentIdentity identity,
          ChestPaymentService.PaymentCostSnapshot costs, long playerId, ZDOID characterId,
          ZRpc connection,
          ZDOID[] candidateChestIds, byte[] actionDigest, float expiresAt) {
        RequestNonce = requestNonce; Identity = identity; Costs = costs; PlayerId = playerId;
        CharacterId = characterId; Connection = connection;
        // The arrays are copied on the way in and on the way out, so callers cannot change the
        // stored chest list or digest.
        _candidateChestIds = (ZDOID[])candidateChestIds.Clone();
        _actionDigest = (byte[])actionDigest.Clone();
        ExpiresAt = expiresAt;
      }

      internal byte[] CopyActionDigest() { return (byte[])_actionDigest.Clone(); }
      internal ZDOID[] CopyCandidateChestIds() { return (ZDOID[])_candidateChestIds.Clone(); }

      /// <summary>
      /// Compares each identifying field, the digest byte by byte and the cost lines in order,
      /// including quality and world-level matching. The same lines in a different order count as a
      /// mismatch.
      /// </summary>
      internal bool Matches(long worldUid, long requesterUid, long playerId, ZDOID characterId,
          ZRpc connection, ChestPaymentService.PaymentCostSnapshot costs, byte[] actionDigest) {
        if (Identity.WorldUid != worldUid || Identity.RequesterSessionUid != requesterUid
            || PlayerId != playerId || !CharacterId.Equals(characterId)
            || !ReferenceEquals(Connection, connection) || actionDigest == null
            || actionDigest.Length != _actionDigest.Length || costs == null || costs.Count != Costs.Count)
          return false;
        for (int i = 0; i < actionDigest.Length; i++)
          if (_actionDigest[i] != actionDigest[i]) return false;
        for (int i = 0; i < Costs.Count; i++) {
          ChestPaymentService.CostLine left = Costs.GetLine(i), right = costs.GetLine(i);
          if (left.ItemName != right.ItemName || left.Amount != right.Amount
              || left.ItemQuality != right.ItemQuality || left.MatchWorldLevel != right.MatchWorldLevel)
            return false;
        }
        return true;
      }
    }
  }
}
