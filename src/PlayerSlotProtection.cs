/*
 * Tracks lock and restock marks on the local player's inventory cells and on other registered
 * inventories. It stores the marks in player custom data and ties each mark to an item through an
 * identity string kept in that item's custom data. EnsurePlayer resets all static state whenever
 * the local player changes, then loads the stored records. Synchronize then follows each identity
 * to wherever its item now sits, moving the mark's home, splitting duplicates and dropping lost
 * locks. BeginTransfer and EndTransfer bracket item moves: while a transfer is open Synchronize
 * does nothing, and the outermost EndTransfer reattaches marks, resyncs and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper {
    internal static class PlayerSlotProtection {
        /// <summary>
        /// Save writes records only under DataKey; the v1 key and the keys under the previous
        /// plugin GUID are read only as load fallbacks in EnsurePlayer.
        /// </summary>
        private const string LegacyKey = "ZallaTra.Hearthkeeper.slots.v1";
        private const string DataKey = "ZallaTra.Hearthkeeper.slots.v2";
        /// <summary>
        /// Custom-data key on an item holding its mark identity, a GUID in "N" format (32 hex
        /// digits) created by AssignIdentity or Synchronize.
        /// </summary>
        private const string IdentityKey = "ZallaTra.Hearthkeeper.item-id";
        private const string PreviousPluginGuid = "ZaldeDor.Hearthkeeper";
        private const string PreviousGuidLegacyKey = "ZaldeDor.Hearthkeeper.slots.v1";
        private const string PreviousGuidDataKey = "ZaldeDor.Hearthkeeper.slots.v2";
        private const string PreviousGuidIdentityKey = "ZaldeDor.Hearthkeeper.item-id";
        /// <summary>
        /// Identities whose restock home stops reserving its cell in CanPlace; filled by
        /// ReleaseHome and cleared on player change and when the outermost transfer ends.
        /// </summary>
        private static readonly HashSet<string> ReleasedHomes = new HashSet<string>();
        /// <summary>
        /// One mark: InventoryKey, X and Y are its current home, and ItemId links it to the item
        /// carrying the same identity. Every assignment in this class keeps Locked and Restock from
        /// both being true. WasPresent records that a carrier was found at least once.
        /// </summary>
        internal sealed class Slot {
            internal string InventoryKey, Prefab, SharedName, ItemId;
            internal int X, Y, Quality, World;
            internal bool Locked, Restock, WasPresent;
            /// <summary>
            /// An empty Prefab acts as a wildcard, so a mark described from an item without a drop
            /// prefab matches any item with the same shared name, quality and world level.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData item) => item != null && item.m_shared != null && item.m_shared.m_name == SharedName && item.m_quality == Quality && item.m_worldLevel == World && (string.IsNullOrEmpty(Prefab) || (item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab));
        }
        /// <summary>
        /// Maps a tracked inventory to the key written into marks; the player's own inventory uses
        /// "player".
        /// </summary>
        internal sealed class Binding { internal Inventory Inventory; internal string Key; internal Func<int, int, ItemDrop.ItemData, bool> CanRestockEmpty; }
        private static Player _player;
        private static readonly Dictionary<Inventory, Binding> Bindings = new Dictionary<Inventory, Binding>();
        private static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// Stops a nested Synchronize, reachable through Resolve and EnsurePlayer, from running
        /// while a pass is already walking the mark list.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Count of open transfers; Synchronize returns at once while it is above zero.
        /// </summary>
        internal static int TransactionDepth;
        /// <summary>
        /// Reads the current identity key first; a value found only under the previous-GUID key is
        /// copied into the current key, so old items migrate the first time they are read. Null,
        /// missing or empty values give null.
        /// </summary>
        private static string Identity(ItemDrop.ItemData item) {
            if (item == null || item.m_customData == null)
                return null;
            string identity;
            if (item.m_customData.TryGetValue(IdentityKey, out identity) && !string.IsNullOrEmpty(identity))
                return identity;
            if (item.m_customData.TryGetValue(PreviousGuidIdentityKey, out identity) && !string.IsNullOrEmpty(identity)) {
                item.m_customData[IdentityKey] = identity;
                return identity;
            }
            return null;
        }
        /// <summary>
        /// Overwrites any identity the item already has; callers use this to detach an item from
        /// its old mark.
        /// </summary>
        private static string AssignIdentity(ItemDrop.ItemData item) {
            string value = Guid.NewGuid().ToString("N");
            item.m_customData[IdentityKey] = value;
            return value;
        }
        /// <summary>
        /// Items of the same type match directly. Otherwise, if either carries a mark identity,
        /// clones with both identity keys removed are compared, so two stacks that differ only in
        /// their identity strings still count as the same.
        /// </summary>
        internal static bool SameStackWithoutMarkIdentity(ItemDrop.ItemData first, ItemDrop.ItemData second) {
            if (first == null || second == null)
                return false;
            if (first.IsSameType(second))
                return true;
            if (!HasMarkIdentity(first) && !HasMarkIdentity(second))
                return false;
            ItemDrop.ItemData a = first.Clone();
            ItemDrop.ItemData b = second.Clone();
            RemoveMarkIdentity(a);
            RemoveMarkIdentity(b);
            return a.IsSameType(b);
        }
        private static bool HasMarkIdentity(ItemDrop.ItemData item) => item?.m_customData != null && (item.m_customData.ContainsKey(IdentityKey) || item.m_customData.ContainsKey(PreviousGuidIdentityKey));
        internal static void RemoveMarkIdentity(ItemDrop.ItemData item) {
            item?.m_customData?.Remove(IdentityKey);
            item?.m_customData?.Remove(PreviousGuidIdentityKey);
        }
        /// <summary>
        /// Records exactly the fields Matches compares; a missing drop prefab is stored as "",
        /// which Matches treats as any prefab.
        /// </summary>
        private static void Describe(Slot slot, ItemDrop.ItemData item) { slot.Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : ""; slot.SharedName = item.m_shared.m_name; slot.Quality = item.m_quality; slot.World = item.m_worldLevel; }
        /// <summary>
        /// Marks whose inventory key contains either of these grid names are discarded on load.
        /// </summary>
        private static bool IsRetiredDedicatedProjectionKey(string key) {
            if (string.IsNullOrEmpty(key))
                return false;
            return key.Contains("Hearthkeeper_AuxiliaryLayoutGrid")
                || key.Contains("Hearthkeeper_EquipmentLayoutGrid");
        }

        /// <summary>
        /// Called at the start of every entry point, but it does work only when
        /// Player.m_localPlayer differs from the cached player. It then clears bindings, marks,
        /// released homes and the transfer depth before loading the new player's records.
        /// </summary>
        internal static void EnsurePlayer() {
            Player current = Player.m_localPlayer;
            if (_player == current)
                return;
            _player = current;
            Bindings.Clear();
            Slots.Clear();
            ReleasedHomes.Clear();
            TransactionDepth = 0;
            if (current == null)
                return;
            Bindings[current.GetInventory()] = new Binding { Inventory = current.GetInventory(), Key = "player" };
            string data = null;
            bool migrated = false;
            // Precedence is v2, v1, previous-GUID v2, previous-GUID v1, and the first non-empty
            // value wins. Only the previous-GUID sources set migrated, so their data is rewritten
            // under DataKey below.
            if (current.m_customData.TryGetValue(DataKey, out var stored) && !string.IsNullOrEmpty(stored))
                data = stored;
            else if (current.m_customData.TryGetValue(LegacyKey, out var legacy) && !string.IsNullOrEmpty(legacy))
                data = legacy;
            else if (current.m_customData.TryGetValue(PreviousGuidDataKey, out var previousData) && !string.IsNullOrEmpty(previousData)) {
                data = previousData;
                migrated = true;
            } else if (current.m_customData.TryGetValue(PreviousGuidLegacyKey, out var previousLegacy) && !string.IsNullOrEmpty(previousLegacy)) {
                data = previousLegacy;
                migrated = true;
            }
            if (string.IsNullOrEmpty(data))
                return;
            // Each line is base64 key|x|y|locked|restock|base64 prefab|base64 shared
            // name|quality|world, optionally followed by |id. Lines with another field count are
            // skipped silently, and bad base64 or numbers are caught and logged. A 9-field line,
            // or an empty id field, leaves ItemId empty for Synchronize to fill.
            foreach (string raw in data.Split('\n')) {
                try {
                    string[] parts = raw.Split('|');
                    if (parts.Length != 9 && parts.Length != 10)
                        continue;
                    // Restock wins: a record with both flags set to "1" loads as a restock mark,
                    // not a lock.
                    bool restock = parts[4] == "1";
                    var slot = new Slot {
                        InventoryKey = Decode(parts[0]), X = int.Parse(parts[1]), Y = int.Parse(parts[2]),
                        Locked = !restock && parts[3] == "1", Restock = restock,
                        Prefab = Decode(parts[5]), SharedName = Decode(parts[6]), Quality = int.Parse(parts[7]), World = int.Parse(parts[8]), ItemId = parts.Length == 10 ? parts[9] : null
                    };
                    Slots.Add(slot);
                } catch { HearthkeeperPlugin.Log?.LogWarning("Skipped an unreadable Hearthkeeper item mark."); }
            }
            // Saving right away keeps the removed marks from returning on the next load.
            int removedRetiredProjectionMarks = Slots.RemoveAll(slot => IsRetiredDedicatedProjectionKey(slot.InventoryKey));
            if (removedRetiredProjectionMarks > 0) {
                HearthkeeperPlugin.Log?.LogInfo(
                    "Removed " + removedRetiredProjectionMarks.ToString() + " retired dedicated-slot projection mark(s)."
                );
                Save();
            }
            // Auxiliary L was temporarily implemented as a permanent lock. Per-item
            // locks have no recovery gesture; only explicit restock marks are safe
            // for this release line. Treat legacy adapter L marks as obsolete too so
            // a migrated v1 user does not keep stale adapter data invisible.
            int removedAuxiliaryProtection = Slots.RemoveAll(slot =>
                slot.InventoryKey == "adapter:hearthkeeper-auxiliary" && slot.Locked);
            if (removedAuxiliaryProtection > 0) {
                HearthkeeperPlugin.Log?.LogInfo(
                    "Removed " + removedAuxiliaryProtection.ToString() + " obsolete Auxiliary L mark(s)."
                );
                Save();
            }

            // _player is already set, so the EnsurePlayer call inside Synchronize returns early.
            // This pass assigns identities to marks loaded without one and saves if anything
            // changed.
            Synchronize();
            // The previous-GUID keys are left in place; from now on only DataKey is read, since it
            // comes first in the precedence above.
            if (migrated) {
                Save();
                HearthkeeperPlugin.Log?.LogInfo(
                    "Migrated legacy-GUID Hearthkeeper slot marks to the current player-data key."
                );
            }
        }
        /// <summary>
        /// Ignored when there is no player, the inventory is null, the key is empty, a container
        /// owns the inventory, or the inventory is the player's own, which is already bound as
        /// "player". A binding whose key starts with "adapter:" cannot be replaced by a non-adapter
        /// key; any other re-registration replaces the binding.
        /// </summary>
        internal static void Register(Inventory inventory, string key, Func<int, int, ItemDrop.ItemData, bool> canRestockEmpty = null) {
            EnsurePlayer();
            if (_player == null || inventory == null || string.IsNullOrEmpty(key) || ContainerRegistry.OwnerOf(inventory) != null || inventory == _player.GetInventory())
                return;
            if (Bindings.TryGetValue(inventory, out Binding existing) &&
                    existing.Key.StartsWith("adapter:") &&
                    !key.StartsWith("adapter:"))
                return;
            Bindings[inventory] = new Binding { Inventory = inventory, Key = key, CanRestockEmpty = canRestockEmpty };
        }
        internal static bool IsPlayerInventory(Inventory inventory) { EnsurePlayer(); return inventory != null && Bindings.ContainsKey(inventory); }
        /// <summary>
        /// Linear scan returning the first binding with the key, or null when the mark's inventory
        /// is not currently registered; Synchronize skips such marks.
        /// </summary>
        internal static Binding Resolve(string key) { EnsurePlayer(); foreach (Binding binding in Bindings.Values) if (binding.Key == key) return binding; return null; }
        /// <summary>
        /// Walks a copy of the mark list because marks are removed and added during the pass. Each
        /// mark is matched to the item carrying its identity in any bound inventory, and a single
        /// Save runs at the end if anything changed.
        /// </summary>
        internal static void Synchronize() {
            EnsurePlayer();
            if (_player == null || _syncing || TransactionDepth > 0)
                return;
            _syncing = true;
            bool changed = false;
            try {
                foreach (Slot slot in new List<Slot>(Slots)) {
                    Binding binding = Resolve(slot.InventoryKey);
                    if (binding == null)
                        continue;
                    ItemDrop.ItemData current = binding.Inventory.GetItemAt(slot.X, slot.Y);
                    // For a mark without an identity, the item in the home cell is tagged if the
                    // mark is a lock or the item fits the restock description. A restock mark with
                    // no fitting item gets a fresh identity that no item carries, so its empty
                    // home still reserves the cell. A lock with no item is dropped.
                    if (string.IsNullOrEmpty(slot.ItemId)) {
                        if (current != null && (!slot.Restock || slot.Matches(current))) { slot.ItemId = AssignIdentity(current); Describe(slot, current); }
                        else if (slot.Restock) slot.ItemId = Guid.NewGuid().ToString("N");
                        else { Slots.Remove(slot); changed = true; continue; }
                        changed = true;
                    }
                    ItemDrop.ItemData target = null;
                    Binding targetBinding = null;
                    // Several stacks across all bound inventories can carry the same identity;
                    // empty stacks are ignored.
                    List<(Binding Binding, ItemDrop.ItemData Item)> duplicates = new List<(Binding, ItemDrop.ItemData)>();
                    foreach (Binding candidateBinding in Bindings.Values)
                        foreach (ItemDrop.ItemData item in candidateBinding.Inventory.GetAllItems())
                            if (item.m_stack > 0 && Identity(item) == slot.ItemId)
                                duplicates.Add((candidateBinding, item));
                    // The first carrier found is used unless one sits in the mark's home cell,
                    // which then wins.
                    foreach (var duplicate in duplicates)
                        if (target == null || duplicate.Item == current) {
                            target = duplicate.Item;
                            targetBinding = duplicate.Binding;
                        }
                    // A restock mark with no carrier adopts a matching stack in its home cell, but
                    // only if no other mark claims that stack's identity.
                    if (target == null && slot.Restock && slot.Matches(current)) {
                        string occupantId = Identity(current);
                        if (!Slots.Exists(s => !ReferenceEquals(s, slot) && s.ItemId == occupantId)) {
                            current.m_customData[IdentityKey] = slot.ItemId;
                            target = current;
                            targetBinding = binding;
                        }
                    }
                    // With no carrier a lock is dropped. A restock mark that once had a carrier
                    // gets a new identity and WasPresent resets, so the stale identity left on an
                    // item elsewhere no longer links to it and the reset happens only once.
                    if (target == null) {
                        if (slot.Locked) { Slots.Remove(slot); changed = true; }
                        else if (slot.WasPresent) { slot.ItemId = Guid.NewGuid().ToString("N"); slot.WasPresent = false; changed = true; }
                    } else {
                        slot.WasPresent = true;
                        // Every carrier except the target gets a fresh identity. Under a lock,
                        // each of those also becomes its own lock at its current cell; under a
                        // restock mark they are simply detached.
                        foreach (var duplicate in duplicates) {
                            if (duplicate.Item == target) continue;
                            string duplicateId = AssignIdentity(duplicate.Item);
                            if (slot.Locked) { Slot added = new Slot { InventoryKey = duplicate.Binding.Key, X = duplicate.Item.m_gridPos.x, Y = duplicate.Item.m_gridPos.y, Locked = true, ItemId = duplicateId }; Describe(added, duplicate.Item); Slots.Add(added); }
                            changed = true;
                        }
                        // The mark's home follows the target item, including a move into another
                        // bound inventory.
                        if (slot.X != target.m_gridPos.x || slot.Y != target.m_gridPos.y || slot.InventoryKey != targetBinding.Key) { slot.X = target.m_gridPos.x; slot.Y = target.m_gridPos.y; slot.InventoryKey = targetBinding.Key; changed = true; }
                    }
                }
                if (changed) Save();
            } finally {
                _syncing = false;
            }
        }
        /// <summary>
        /// Returns the mark carried by the item in the cell; a restock mark counts only while the
        /// item still matches it. An empty cell returns the restock mark whose home is that cell.
        /// An occupied cell without a valid mark, or an unbound inventory, gives null.
        /// </summary>
        internal static Slot Get(Inventory inventory, int x, int y) {
            Synchronize();
            if (inventory == null || !Bindings.TryGetValue(inventory, out Binding binding))
                return null;
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            string id = Identity(item);
            Slot occupyingMark = id == null ? null : Slots.Find(s => s.ItemId == id);
            if (occupyingMark != null && (!occupyingMark.Restock || occupyingMark.Matches(item)))
                return occupyingMark;
            // A Restock mark normally remains attached to the moved stack.
            // Only after collection or destruction does its identity persist
            // without an occupant; then its logical home controls placement.
            return item != null
                ? null
                : Slots.Find(s => s.Restock && s.InventoryKey == binding.Key && s.X == x && s.Y == y);
        }
        internal static bool IsMarked(Inventory inventory, int x, int y) =>
            HearthkeeperPlugin.Enabled.Value && Get(inventory, x, y) != null;
        // Reserved only for slots explicitly configured to auto-stock.
        internal static bool CanPlace(Inventory inventory, ItemDrop.ItemData item,
                int x, int y) {
            if (!HearthkeeperPlugin.Enabled.Value || !IsPlayerInventory(inventory))
                return true;
            Synchronize();
            // IsPlayerInventory has just confirmed that the binding exists.
            string key = Bindings[inventory].Key;
            Slot restock = Slots.Find(s => s.Restock && s.InventoryKey == key && s.X == x && s.Y == y && !ReleasedHomes.Contains(s.ItemId));
            return restock == null || restock.Matches(item);
        }
        internal static bool IsReserved(Inventory inventory, int x, int y) =>
            !CanPlace(inventory, null, x, y);
        /// <summary>
        /// A null item counts as protected, and items in unbound inventories never do. Otherwise an
        /// item is protected by a mark on its cell, by being equipped, or, in the player's own
        /// inventory, by a protected equipment cell or by row 0 when hotbar protection is on.
        /// </summary>
        internal static bool ProtectFromStorage(Inventory inventory, ItemDrop.ItemData item) {
            if (item == null)
                return true;
            if (!IsPlayerInventory(inventory))
                return false;
            return IsMarked(inventory, item.m_gridPos.x, item.m_gridPos.y) ||
                _player.IsItemEquiped(item) ||
                (inventory == _player.GetInventory() &&
                    (PathOfValheimCompatibility.IsProtectedEquipmentCell(_player, item) ||
                     (HearthkeeperPlugin.ProtectHotbar.Value && item.m_gridPos.y == 0)));
        }
        /// <summary>
        /// Returns false only for a disabled mod, an unbound inventory or an out-of-range cell;
        /// every other case counts as handled. Toggling the same kind again removes the mark and
        /// strips the item's identity. Otherwise a mark is created, or an existing one is converted
        /// while keeping its identity.
        /// </summary>
        internal static bool Toggle(Inventory inventory, int x, int y, bool restock) {
            if (!HearthkeeperPlugin.Enabled.Value || !IsPlayerInventory(inventory) || x < 0 || y < 0 || x >= inventory.GetWidth() || y >= inventory.GetHeight())
                return false;
            Slot slot = Get(inventory, x, y);
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            // On an empty cell, only the restock toggle can clear an existing restock home; any
            // other case shows a hint instead.
            if (item == null) {
                if (restock && slot != null && slot.Restock) { Slots.Remove(slot); Save(); }
                else _player.Message(MessageHud.MessageType.Center, "Select an item to protect or Restock.");
                return true;
            }
            if (slot != null && slot.Restock == restock) { Slots.Remove(slot); RemoveMarkIdentity(item); }
            else {
                if (slot == null) { slot = new Slot { ItemId = AssignIdentity(item) }; Slots.Add(slot); }
                slot.InventoryKey = Bindings[inventory].Key; slot.X = x; slot.Y = y; slot.Restock = restock; slot.Locked = !restock; slot.WasPresent = true;
                Describe(slot, item);
            }
            Save();
            return true;
        }
        /// <summary>
        /// FindAll returns a new list, so callers can iterate it while marks change.
        /// </summary>
        internal static List<Slot> RestockSlots() { Synchronize(); return Slots.FindAll(s => s.Restock); }
        /// <summary>
        /// State for one item move. Before holds destination stack counts taken before the move,
        /// and EndTransfer uses them to find which stack grew. HiddenMarkKeys holds the identity
        /// values stripped for the move.
        /// </summary>
        internal sealed class Transfer {
            internal Inventory From, To;
            internal ItemDrop.ItemData Item;
            internal Slot Mark;
            internal int X, Y;
            internal Dictionary<ItemDrop.ItemData, int> Before;
            internal Dictionary<ItemDrop.ItemData, Dictionary<string, string>> HiddenMarkKeys;
        }

        /// <summary>
        /// Strips both identity keys from an item, remembering their values, at most once per item
        /// per transfer; null items and items without a mark identity are skipped.
        /// </summary>
        private static void HideMarkKeys(Transfer state, ItemDrop.ItemData item) {
            if (!HasMarkIdentity(item) || state.HiddenMarkKeys.ContainsKey(item))
                return;
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (item.m_customData.TryGetValue(IdentityKey, out string current))
                values.Add(IdentityKey, current);
            if (item.m_customData.TryGetValue(PreviousGuidIdentityKey, out string previous))
                values.Add(PreviousGuidIdentityKey, previous);
            state.HiddenMarkKeys.Add(item, values);
            RemoveMarkIdentity(item);
        }

        /// <summary>
        /// Clears the saved values after writing them back, so the second call in EndTransfer does
        /// nothing.
        /// </summary>
        private static void RestoreMarkKeys(Transfer state) {
            if (state?.HiddenMarkKeys == null)
                return;
            foreach (KeyValuePair<ItemDrop.ItemData, Dictionary<string, string>> hidden in state.HiddenMarkKeys) {
                if (hidden.Key?.m_customData == null) {
                    HearthkeeperPlugin.Log?.LogWarning(
                        "Restock mark could not be restored after an inventory transfer; item data unavailable."
                    );
                    continue;
                }
                foreach (KeyValuePair<string, string> value in hidden.Value)
                    hidden.Key.m_customData[value.Key] = value.Value;
            }
            state.HiddenMarkKeys.Clear();
        }

        /// <summary>
        /// Synchronizes first so the mark lookup sees current identities. Mark is found only for
        /// items leaving a bound inventory, and Before is captured only when the destination is
        /// bound too. Each call raises TransactionDepth and must be paired with one EndTransfer.
        /// With masking on, identities are hidden on the moved item and on the target cell's item,
        /// or on every destination item when no cell is given.
        /// </summary>
        internal static Transfer BeginTransfer(Inventory from, Inventory to, ItemDrop.ItemData item, int x = -1, int y = -1, bool maskMarkIdentity = false) {
            Synchronize();
            Transfer state = new Transfer { From = from, To = to, Item = item, X = x, Y = y };
            if (IsPlayerInventory(from) && item != null) state.Mark = Slots.Find(s => s.ItemId == Identity(item));
            if (state.Mark != null && IsPlayerInventory(to)) {
                state.Before = new Dictionary<ItemDrop.ItemData, int>();
                foreach (ItemDrop.ItemData existing in to.GetAllItems()) state.Before[existing] = existing.m_stack;
            }
            TransactionDepth++;
            if (maskMarkIdentity && (IsPlayerInventory(from) || IsPlayerInventory(to))) {
                state.HiddenMarkKeys = new Dictionary<ItemDrop.ItemData, Dictionary<string, string>>();
                HideMarkKeys(state, item);
                if (to != null) {
                    if (x >= 0 && y >= 0)
                        HideMarkKeys(state, to.GetItemAt(x, y));
                    else
                        foreach (ItemDrop.ItemData candidate in to.GetAllItems())
                            HideMarkKeys(state, candidate);
                }
            }
            return state;
        }
        /// <summary>
        /// Lets the restock home of this item's identity accept other items until the outermost
        /// transfer ends.
        /// </summary>
        internal static void ReleaseHome(ItemDrop.ItemData item) {
            string id = Identity(item);
            if (id != null)
                ReleasedHomes.Add(id);
        }
        /// <summary>
        /// If the mark's item went to an unbound inventory, its identity is stripped there so the
        /// mark does not travel out. If the item left its source, the destination is bound, and no
        /// stack carries the identity any more, the receiving stack is found instead. For example,
        /// 20 items merged into an untagged stack of 30 leave a stack of 50 whose count rose, and
        /// that stack takes the mark's identity.
        /// </summary>
        internal static void EndTransfer(Transfer state) {
            try {
                RestoreMarkKeys(state);
                if (state?.Mark != null && state.To != null && !IsPlayerInventory(state.To))
                    foreach (ItemDrop.ItemData leaked in state.To.GetAllItems())
                        if (Identity(leaked) == state.Mark.ItemId) {
                            leaked.m_customData.Remove(IdentityKey);
                            leaked.m_customData.Remove(PreviousGuidIdentityKey);
                        }
                if (state?.Mark != null && state.Before != null && !state.From.ContainsItem(state.Item)) {
                    bool occupied = false;
                    foreach (Binding binding in Bindings.Values)
                        foreach (ItemDrop.ItemData item in binding.Inventory.GetAllItems())
                            if (item.m_stack > 0 && Identity(item) == state.Mark.ItemId) occupied = true;
                    if (!occupied) {
                        ItemDrop.ItemData target = state.X >= 0 ? state.To.GetItemAt(state.X, state.Y) : null;
                        if (target == null)
                            foreach (ItemDrop.ItemData item in state.To.GetAllItems())
                                if (state.Mark.Matches(item) && item.m_stack > (state.Before.TryGetValue(item, out int before) ? before : 0)) { target = item; break; }
                        // If the receiving stack already carries another mark, the two merge, with
                        // restock winning over lock, and the moved mark is removed.
                        if (state.Mark.Matches(target)) {
                            Slot duplicate = Slots.Find(s => !ReferenceEquals(s, state.Mark) && s.ItemId == Identity(target));
                            if (duplicate != null) {
                                duplicate.Restock |= state.Mark.Restock;
                                duplicate.Locked = !duplicate.Restock;
                                Slots.Remove(state.Mark);
                            } else
                                target.m_customData[IdentityKey] = state.Mark.ItemId;
                        }
                    }
                }
            } finally {
                // Runs even if the steps above throw; the depth is clamped at zero, and only the
                // outermost transfer clears released homes, resyncs, saves and refreshes the
                // auxiliary marks.
                RestoreMarkKeys(state);
                TransactionDepth = Math.Max(0, TransactionDepth - 1);
                if (TransactionDepth == 0) {
                    ReleasedHomes.Clear();
                    Synchronize();
                    if (_player != null)
                        Save();
                    PlayerSlotInterface.RefreshAuxiliaryMarks();
                }
            }
        }
        /// <summary>
        /// Base64 of UTF-8 keeps '|' and newlines in names from breaking a record, and null encodes
        /// as an empty string. Decode throws on invalid input, which the load loop catches.
        /// </summary>
        private static string Encode(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string Decode(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        /// <summary>
        /// Rewrites the whole list under DataKey; it needs _player set, which holds at every call
        /// site. A missing id is written as an empty tenth field, which loads back as no identity.
        /// </summary>
        private static void Save() {
            List<string> entries = new List<string>();
            foreach (Slot s in Slots)
                entries.Add(string.Join("|", Encode(s.InventoryKey), s.X, s.Y, s.Locked ? "1" : "0", s.Restock ? "1" : "0", Encode(s.Prefab), Encode(s.SharedName), s.Quality, s.World, s.ItemId ?? ""));
            _player.m_customData[DataKey] = string.Join("\n", entries);
        }
    }
}
