/*
 * Keeps Lock and Restock marks for the local player's inventories, tied to an item-instance
 * identity stored in each item's custom data rather than to a grid position. EnsurePlayer resets
 * all state whenever the local player changes and loads the marks saved in that player's custom
 * data. Synchronize then matches each mark to wherever its identity now lives, and Save writes the
 * whole list back as one line per mark. Bindings map registered inventories to the keys that marks
 * name. BeginTransfer and EndTransfer bracket item moves: while TransactionDepth is above zero
 * Synchronize does nothing, and the outermost EndTransfer clears released homes, resynchronizes,
 * saves and refreshes the interface.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace Hearthkeeper;

/// <summary>Marks player item instances independently of their current grid slot.</summary>
internal static class PlayerSlotProtection
{
    /// <summary>
    /// One persisted mark. InventoryKey names a binding, X and Y give the last known position, and
    /// ItemId is the identity it follows. Every code path that sets Locked and Restock keeps them
    /// from both being true. WasPresent records whether the identity was found on an earlier pass.
    /// </summary>
    internal sealed class Slot
    {
        internal string InventoryKey = "";
        internal string Prefab = "";
        internal string SharedName = "";
        internal string? ItemId;
        internal int X;
        internal int Y;
        internal int Quality;
        internal int World;
        internal bool Locked;
        internal bool Restock;
        internal bool WasPresent;

        /// <summary>
        /// A null item, or one without shared data, never matches. Prefab is compared only when it
        /// is non-empty. For example, a mark recorded at Quality 2 rejects the same item at quality
        /// 3.
        /// </summary>
        internal bool Matches(ItemDrop.ItemData? item) =>
            item?.m_shared is not null
            && item.m_shared.m_name == SharedName
            && item.m_quality == Quality
            && item.m_worldLevel == World
            // Blank prefab name remains a compatibility fallback only.
            && (string.IsNullOrEmpty(Prefab) || (item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab));
    }

    /// <summary>
    /// Loading prefers DataKey and falls back to LegacyKey, but Save writes only DataKey.
    /// </summary>
    private const string LegacyKey = "ZallaTra.Hearthkeeper.slots.v1";
    private const string DataKey = "ZallaTra.Hearthkeeper.slots.v2";
    // Moving a slot changes where this exact item instance rests. Its item identity
    // remains stable.
    private const string IdentityKey = "ZallaTra.Hearthkeeper.item-id";

    // Preserve the previous GUID's player-data keys so a cleanly replaced mod
    // continues to find the user's existing protected and restock slots.
    private const string PreviousPluginGuid = "ZaldeDor.Hearthkeeper";
    /// <summary>
    /// These keys are read only when the current keys hold nothing.
    /// </summary>
    private const string PreviousGuidLegacyKey = "ZaldeDor.Hearthkeeper.slots.v1";
    private const string PreviousGuidDataKey = "ZaldeDor.Hearthkeeper.slots.v2";
    private const string PreviousGuidIdentityKey = "ZaldeDor.Hearthkeeper.item-id";

    /// <summary>
    /// Links an inventory to the key that marks store in InventoryKey.
    /// </summary>
    internal sealed class Binding
    {
        internal Inventory Inventory = null!;
        internal string Key = "";
        internal Func<int, int, ItemDrop.ItemData, bool>? CanRestockEmpty;
    }

    /// <summary>
    /// Holds state from BeginTransfer for EndTransfer. Before maps each destination item to its
    /// stack size, so the stack that grew can be found afterwards.
    /// </summary>
    internal sealed class Transfer
    {
        internal Inventory From = null!;
        internal Inventory To = null!;
        internal ItemDrop.ItemData Item = null!;
        internal Slot? Mark;
        internal int X;
        internal int Y;
        internal Dictionary<ItemDrop.ItemData, int>? Before;
    }

    private static Player? _player;
    /// <summary>
    /// Stops Synchronize from re-entering itself while it is already running.
    /// </summary>
    private static bool _syncing;
    /// <summary>
    /// Nesting count of open transfers. Synchronize skips its work while this is above zero.
    /// </summary>
    internal static int TransactionDepth;
    /// <summary>
    /// Holds identities whose Restock home CanPlace ignores until the outermost transfer ends.
    /// </summary>
    private static readonly HashSet<string> ReleasedHomes = new();
    private static readonly Dictionary<Inventory, Binding> Bindings = new();
    private static readonly List<Slot> Slots = new();

    /// <summary>The exact item-instance identity used for a portable mark.</summary>
    private static string? Identity(ItemDrop.ItemData? item)
    {
        if (item?.m_customData is null) return null;
        if (item.m_customData.TryGetValue(IdentityKey, out var id) && !string.IsNullOrEmpty(id)) return id;
        // Preserve a previous-build mark when the user swaps only the DLL.
        if (item.m_customData.TryGetValue(PreviousGuidIdentityKey, out var oldId) && !string.IsNullOrEmpty(oldId))
        {
            // Copies the old id under the current key so later lookups use it; the old entry is
            // left in place.
            item.m_customData[IdentityKey] = oldId;
            return oldId;
        }
        return null;
    }

    private static string AssignIdentity(ItemDrop.ItemData item)
    {
        // The "N" format gives 32 hex digits without hyphens, so the id can never contain the '|'
        // or newline separators that Save uses.
        var id = Guid.NewGuid().ToString("N");
        item.m_customData[IdentityKey] = id;
        return id;
    }

    private static void Describe(Slot slot, ItemDrop.ItemData item)
    {
        // A missing drop prefab stores an empty Prefab, which Matches then treats as matching any
        // prefab.
        slot.Prefab = item.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
        slot.SharedName = item.m_shared.m_name;
        slot.Quality = item.m_quality;
        slot.World = item.m_worldLevel;
    }

    /// <summary>
    /// Identifies marks saved under the retired dedicated-slot projection grids.
    /// </summary>
    private static bool IsRetiredDedicatedProjectionKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;

        return key.Contains("Hearthkeeper_AuxiliaryLayoutGrid")
            || key.Contains("Hearthkeeper_EquipmentLayoutGrid");
    }

    internal static void EnsurePlayer()
    {
        // A change of local player, including to none, drops every binding, mark, released home
        // and open transfer, so nothing carries over between characters.
        var player = Player.m_localPlayer;
        if (ReferenceEquals(_player, player)) return;
        _player = player;
        Bindings.Clear(); Slots.Clear(); ReleasedHomes.Clear(); TransactionDepth = 0;
        if (player == null) return;
        // The player's own inventory always binds under the key "player".
        Bindings[player.GetInventory()] = new Binding { Inventory = player.GetInventory(), Key = "player" };
        string? data = null;
        bool migrated = false;

        // Sources are tried in this order: current key, legacy key, previous current key, previous
        // legacy key. Only the last two set migrated, so that data is re-saved under DataKey.
        if (player.m_customData.TryGetValue(DataKey, out var current) && !string.IsNullOrEmpty(current)) data = current;
        else if (player.m_customData.TryGetValue(LegacyKey, out var legacy) && !string.IsNullOrEmpty(legacy)) data = legacy;
        else if (player.m_customData.TryGetValue(PreviousGuidDataKey, out var previousCurrent) && !string.IsNullOrEmpty(previousCurrent)) { data = previousCurrent; migrated = true; }
        else if (player.m_customData.TryGetValue(PreviousGuidLegacyKey, out var previousLegacy) && !string.IsNullOrEmpty(previousLegacy)) { data = previousLegacy; migrated = true; }

        if (string.IsNullOrEmpty(data)) return;

        // Each line holds nine or ten '|' fields: base64 inventory key, x, y, lock flag, restock
        // flag, base64 prefab, base64 shared name, quality, world level and an optional item id.
        // Lines with any other field count, such as blank lines, are skipped.
        foreach (var raw in data.Split('\n'))
        {
            try
            {
                var parts = raw.Split('|');
                if (parts.Length is not 9 and not 10) continue;
                // When both flags read "1", Restock wins and Locked stays false.
                var restock = parts[4] == "1";
                Slots.Add(new Slot
                {
                    InventoryKey = Decode(parts[0]),
                    X = int.Parse(parts[1]),
                    Y = int.Parse(parts[2]),
                    Locked = !restock && parts[3] == "1",
                    Restock = restock,
                    Prefab = Decode(parts[5]),
                    SharedName = Decode(parts[6]),
                    Quality = int.Parse(parts[7]),
                    World = int.Parse(parts[8]),
                    ItemId = parts.Length == 10 ? parts[9] : null
                });
            }
            catch
            {
                // A bad number or invalid base64 drops only this one line.
                HearthkeeperPlugin.Log?.LogWarning("Skipped an unreadable Hearthkeeper item mark.");
            }
        }

        var removedProjectionMarks = Slots.RemoveAll(slot => IsRetiredDedicatedProjectionKey(slot.InventoryKey));
        if (removedProjectionMarks > 0)
        {
            HearthkeeperPlugin.Log?.LogInfo($"Removed {removedProjectionMarks} retired dedicated-slot projection mark(s).");
            Save();
        }

        // Remove only obsolete auxiliary Lock marks; player and Equipment
        // marks remain untouched.
        var removedAuxiliaryLocks = Slots.RemoveAll(
            slot => slot.InventoryKey == "adapter:hearthkeeper-auxiliary" && slot.Locked);
        if (removedAuxiliaryLocks > 0)
        {
            HearthkeeperPlugin.Log?.LogInfo($"Removed {removedAuxiliaryLocks} obsolete Auxiliary L mark(s).");
            Save();
        }

        // Runs before the migration save, so migrated data is written already reconciled.
        Synchronize();
        if (migrated)
        {
            Save();
            HearthkeeperPlugin.Log?.LogInfo("Migrated legacy-GUID Hearthkeeper slot marks to the current player-data key.");
        }
    }

    /// <summary>
    /// Ignores a null inventory or empty key, container-owned inventories and the player's own
    /// inventory. An existing "adapter:" binding is never replaced by a key without that prefix.
    /// Otherwise the last registration wins.
    /// </summary>
    internal static void Register(
        Inventory inventory,
        string key,
        Func<int, int, ItemDrop.ItemData, bool>? canRestockEmpty = null)
    {
        EnsurePlayer();
        if (_player == null || inventory is null || string.IsNullOrEmpty(key)) return;
        if (ContainerRegistry.OwnerOf(inventory) != null || ReferenceEquals(inventory, _player.GetInventory())) return;
        if (Bindings.TryGetValue(inventory, out var existing) && existing.Key.StartsWith("adapter:") && !key.StartsWith("adapter:")) return;
        Bindings[inventory] = new Binding { Inventory = inventory, Key = key, CanRestockEmpty = canRestockEmpty };
    }

    internal static bool IsPlayerInventory(Inventory? inventory)
    {
        EnsurePlayer();
        return inventory is not null && Bindings.ContainsKey(inventory);
    }

    /// <summary>
    /// Returns the first binding the scan meets with this key, or null if none has it.
    /// </summary>
    internal static Binding? Resolve(string key)
    {
        EnsurePlayer();
        foreach (var binding in Bindings.Values)
            if (binding.Key == key) return binding;
        return null;
    }

    internal static void Synchronize()
    {
        EnsurePlayer();
        // Does nothing during an open transfer, so an item that is half-moved is not treated as
        // lost.
        if (_player == null || _syncing || TransactionDepth > 0) return;
        _syncing = true;
        var changed = false;

        try
        {
            // Loops over a copy because the loop itself removes and adds marks.
            foreach (var slot in new List<Slot>(Slots))
            {
                var binding = Resolve(slot.InventoryKey);
                // A mark whose inventory is not registered is kept unchanged.
                if (binding is null) continue;
                var occupant = binding.Inventory.GetItemAt(slot.X, slot.Y);
                if (string.IsNullOrEmpty(slot.ItemId))
                {
                    // A nine-field mark gets an identity here. The occupant adopts a new id if the
                    // mark is Lock, or if it is Restock and the occupant matches. An unmatched
                    // Restock mark gets an id that no item carries, so it stays as an empty home.
                    // A Lock mark over an empty slot is dropped.
                    if (occupant is not null && (!slot.Restock || slot.Matches(occupant)))
                    { slot.ItemId = AssignIdentity(occupant); Describe(slot, occupant); }
                    else if (slot.Restock) slot.ItemId = Guid.NewGuid().ToString("N");
                    else { Slots.Remove(slot); changed = true; continue; }
                    changed = true;
                }

                // Resolve by immutable item-instance identity rather than
                // persisted position alone. Moving a protected item between two
                // Hearthkeeper inventories updates its home without releasing it.
                ItemDrop.ItemData? instance = null;
                Binding? currentBinding = null;
                // Collects every non-empty stack, across all bindings, that carries this mark's
                // id.
                var duplicates = new List<(Binding, ItemDrop.ItemData)>();
                foreach (var entry in Bindings.Values)
                    foreach (var item in entry.Inventory.GetAllItems())
                        if (item.m_stack > 0 && Identity(item) == slot.ItemId)
                            duplicates.Add((entry, item));
                // Prefers the stack at the mark's recorded position, and otherwise takes the first
                // one found.
                foreach (var candidate in duplicates)
                    if (instance is null || ReferenceEquals(candidate.Item2, occupant))
                    { instance = candidate.Item2; currentBinding = candidate.Item1; }

                // A matching occupant of a restock home without the mark's
                // identity adopts it, unless another mark already owns that occupant.
                if (instance is null && slot.Restock && slot.Matches(occupant))
                {
                    var occupantId = Identity(occupant)!;
                    if (!Slots.Exists(s => !ReferenceEquals(s, slot) && s.ItemId == occupantId))
                    {
                        // Adoption overwrites any id the occupant already carried.
                        occupant!.m_customData[IdentityKey] = slot.ItemId;
                        instance = occupant;
                        currentBinding = binding;
                    }
                }

                if (instance is null)
                {
                    // A lost Lock mark is removed. A Restock mark whose item was seen before gets
                    // a fresh id and becomes an empty home. Because WasPresent is cleared, this
                    // happens only once.
                    if (slot.Locked) { Slots.Remove(slot); changed = true; }
                    else if (slot.WasPresent) { slot.ItemId = Guid.NewGuid().ToString("N"); slot.WasPresent = false; changed = true; }
                }
                else
                {
                    slot.WasPresent = true;
                    // A protected item may be split into several stacks. Keep the
                    // original mark on the retained instance; the other stacks get
                    // their own identity and, when locked, their own mark.
                    foreach (var duplicate in duplicates)
                    {
                        // Each stack other than the retained one gets a new identity. Under a Lock
                        // mark it also gets its own Lock mark, so a locked stack of 10 split into
                        // 6 and 4 leaves two locked stacks.
                        if (duplicate.Item2 == instance) continue;
                        var duplicateId = AssignIdentity(duplicate.Item2);
                        if (slot.Locked)
                        {
                            var copy = new Slot { InventoryKey = duplicate.Item1.Key, X = duplicate.Item2.m_gridPos.x, Y = duplicate.Item2.m_gridPos.y, Locked = true };
                            copy.ItemId = duplicateId; Describe(copy, duplicate.Item2); Slots.Add(copy);
                        }
                        changed = true;
                    }

                    // The mark follows its item to the item's current position and inventory.
                    if (slot.X != instance.m_gridPos.x || slot.Y != instance.m_gridPos.y || slot.InventoryKey != currentBinding!.Key)
                    {
                        slot.X = instance.m_gridPos.x; slot.Y = instance.m_gridPos.y; slot.InventoryKey = currentBinding!.Key; changed = true;
                    }
                }
            }

            // Saves at most once per pass.
            if (changed) Save();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Looks first for the mark named by the occupant's identity, then, for empty slots only, for a
    /// Restock home at this position.
    /// </summary>
    internal static Slot? Get(Inventory? inventory, int x, int y)
    {
        Synchronize();
        if (inventory is null || !Bindings.TryGetValue(inventory, out var binding)) return null;
        var item = inventory.GetItemAt(x, y);
        var id = Identity(item);

        // An item carrying a mark's identity resolves to that mark; a Restock
        // mark also requires the item to match.
        var identified = id is null ? null : Slots.Find(s => s.ItemId == id);
        if (identified is not null && (!identified.Restock || identified.Matches(item))) return identified;

        // An occupied slot never resolves to a Restock home by position.
        if (item is not null) return null;

        return Slots.Find(s => s.Restock && s.InventoryKey == binding.Key && s.X == x && s.Y == y);
    }

    /// <summary>
    /// Always false while the plugin is disabled.
    /// </summary>
    internal static bool IsMarked(Inventory? inventory, int x, int y) =>
        HearthkeeperPlugin.Enabled.Value && Get(inventory, x, y) is not null;

    /// <summary>
    /// Allows any placement when the plugin is disabled or the inventory is unregistered. Only
    /// unreleased Restock homes can refuse an item, and only one that does not match. A null item
    /// never matches, so IsReserved is true for every such home.
    /// </summary>
    internal static bool CanPlace(Inventory inventory, ItemDrop.ItemData? item, int x, int y)
    {
        if (!HearthkeeperPlugin.Enabled.Value || !IsPlayerInventory(inventory)) return true;
        Synchronize();
        var key = Bindings[inventory].Key;
        var mark = Slots.Find(s => s.Restock && s.InventoryKey == key && s.X == x && s.Y == y && !ReleasedHomes.Contains(s.ItemId!));
        return mark is null || mark.Matches(item);
    }

    internal static bool IsReserved(Inventory inventory, int x, int y) => !CanPlace(inventory, null, x, y);

    /// <summary>
    /// Reports whether an item must stay out of storage. A null item counts as protected and an
    /// unregistered inventory never does. Otherwise the item is protected if it is marked or
    /// equipped; in the main inventory it is also protected if an external slot claims it, or if it
    /// sits in row 0 while ProtectHotbar is on.
    /// </summary>
    internal static bool ProtectFromStorage(Inventory inventory, ItemDrop.ItemData? item)
    {
        if (item is null) return true;
        if (!IsPlayerInventory(inventory)) return false;
        if (IsMarked(inventory, item.m_gridPos.x, item.m_gridPos.y)) return true;
        return Player.m_localPlayer!.IsItemEquiped(item) ||
               inventory == Player.m_localPlayer.GetInventory() && (ExternalSlotCompatibility.IsProtectedPlayerSlot(item) ||
                   HearthkeeperPlugin.ProtectHotbar.Value && item.m_gridPos.y == 0);
    }

    /// <summary>
    /// Returns false when disabled, unregistered or out of bounds. Toggling the same kind again
    /// removes the mark. Toggling the other kind converts the mark in place and keeps its id, for
    /// example Restock on a locked item. A new mark gives the item a fresh identity.
    /// </summary>
    internal static bool Toggle(Inventory inventory, int x, int y, bool restock)
    {
        if (!HearthkeeperPlugin.Enabled.Value || !IsPlayerInventory(inventory) ||
            x < 0 || y < 0 || x >= inventory.GetWidth() || y >= inventory.GetHeight()) return false;
        var slot = Get(inventory, x, y);
        var item = inventory.GetItemAt(x, y);
        // An empty slot returns true whether or not a Restock home was removed.
        if (item is null)
        {
            // Restock is consumable, but an explicit empty toggle must still
            // let the player remove a mark left in a now-vacated grid position.
            if (restock && slot is not null && slot.Restock) { Slots.Remove(slot); Save(); }
            else Player.m_localPlayer!.Message(MessageHud.MessageType.Center, "Select an item to protect or Restock.");
            return true;
        }
        if (slot is not null && slot.Restock == restock) Slots.Remove(slot);
        else
        {
            if (slot is null) { slot = new Slot { ItemId = AssignIdentity(item) }; Slots.Add(slot); }
            slot.InventoryKey = Bindings[inventory].Key; slot.X = x; slot.Y = y; slot.Restock = restock; slot.Locked = !restock; slot.WasPresent = true; Describe(slot, item);
        }
        Save(); return true;
    }

    internal static List<Slot> RestockSlots()
    {
        Synchronize(); return Slots.FindAll(s => s.Restock);
    }

    /// <summary>
    /// Only a source inside a registered inventory can supply a mark. Before is filled only when
    /// the destination is registered too. Each call must be paired with EndTransfer, which
    /// decrements the depth in its finally block.
    /// </summary>
    internal static Transfer BeginTransfer(Inventory from, Inventory to, ItemDrop.ItemData item, int x = -1, int y = -1)
    {
        Synchronize();
        var state = new Transfer { From = from, To = to, Item = item, X = x, Y = y };
        if (IsPlayerInventory(from) && item is not null) state.Mark = Slots.Find(s => s.ItemId == Identity(item));
        if (state.Mark is not null && IsPlayerInventory(to))
        {
            state.Before = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var existing in to.GetAllItems()) state.Before[existing] = existing.m_stack;
        }
        TransactionDepth++;
        return state;
    }

    /// <summary>
    /// Lets this item's Restock home accept other items until the transfer depth returns to zero.
    /// </summary>
    internal static void ReleaseHome(ItemDrop.ItemData? item)
    {
        var id = Identity(item);
        if (id is not null) ReleasedHomes.Add(id);
    }

    internal static void EndTransfer(Transfer? state)
    {
        try
        {
            // A marked item moving into an unregistered inventory loses its identity there. The
            // next Synchronize then removes a Lock mark, or turns a Restock mark into an empty
            // home.
            if (state?.Mark is not null && !IsPlayerInventory(state.To))
                foreach (var item in state.To.GetAllItems())
                    if (Identity(item) == state.Mark.ItemId)
                    { item.m_customData.Remove(IdentityKey); item.m_customData.Remove(PreviousGuidIdentityKey); }

            // What follows handles only moves between registered inventories in which the carrier
            // left its source, for example by merging into another stack.
            if (state?.Mark is null || state.Before is null || state.From.ContainsItem(state.Item)) return;
            bool stillReserved = false;
            foreach (var binding in Bindings.Values)
                foreach (var item in binding.Inventory.GetAllItems())
                    if (item.m_stack > 0 && Identity(item) == state.Mark.ItemId) stillReserved = true;
            if (stillReserved) return;

            // The target is the slot that was given, or else the first matching stack that grew,
            // for example from 5 in Before to 8 now.
            ItemDrop.ItemData? target = state.X >= 0 ? state.To.GetItemAt(state.X, state.Y) : null;
            if (target is null)
                foreach (var item in state.To.GetAllItems())
                    if (state.Mark.Matches(item) && item.m_stack > (state.Before.TryGetValue(item, out var old) ? old : 0)) { target = item; break; }
            if (!state.Mark.Matches(target)) return;

            // Combining a marked carrier with an already marked stack upgrades
            // that stack's mark; otherwise the stack adopts the carrier's identity.
            var existingMark = Slots.Find(s => !ReferenceEquals(s, state.Mark) && s.ItemId == Identity(target));
            if (existingMark is not null)
            {
                // Restock takes precedence: merging Lock with Restock, in either order, leaves
                // Restock. The carrier's own mark is then dropped.
                existingMark.Restock |= state.Mark.Restock;
                existingMark.Locked = !existingMark.Restock;
                Slots.Remove(state.Mark);
            }
            else target!.m_customData[IdentityKey] = state.Mark.ItemId!;
        }
        finally
        {
            // Math.Max keeps an unpaired call from driving the depth below zero.
            TransactionDepth = Math.Max(0, TransactionDepth - 1);
            if (TransactionDepth == 0)
            {
                ReleasedHomes.Clear();
                Synchronize();
                if (_player != null) Save();
                PlayerSlotInterface.RefreshAuxiliaryMarks();
            }
        }
    }

    /// <summary>
    /// Base64 keeps '|' and newlines inside names from breaking the line format.
    /// </summary>
    private static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
    private static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));

    private static void Save()
    {
        var lines = new List<string>();
        foreach (var s in Slots) lines.Add(string.Join("|",
            Encode(s.InventoryKey), s.X, s.Y, s.Locked ? 1 : 0, s.Restock ? 1 : 0,
            Encode(s.Prefab), Encode(s.SharedName), s.Quality, s.World, s.ItemId ?? ""));
        // Replaces the stored value entirely. Legacy and previous-GUID keys are left as they are.
        _player!.m_customData[DataKey] = string.Join("\n", lines);
    }
}
