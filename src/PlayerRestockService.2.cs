/*
 * Moves matching items from nearby supply containers into the player's Restock-marked slots.
 * Update resynchronises slot protection and asks a RestockSchedule whether a timed or post-UI scan
 * is due. Run performs the scan, either from Update or manually. For each marked slot, Run
 * collects matching stacks per container, capped by native availability, and picks at most one
 * skip reason. It then moves stacks one at a time, re-reading the target cell before each move.
 * Run returns the total amount moved and logs per-slot outcomes through Squirrel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthkeeper;

/// <summary>
/// Fills each player Restock slot from eligible nearby supply chests until that
/// slot's native stack capacity is reached. Each move re-reads the target cell and
/// the source's native availability before transferring.
/// </summary>
internal static class PlayerRestockService
{
    /// <summary>
    /// Shared timer state. It is reset when restock is off, when there is no player, or when the
    /// local player object changes.
    /// </summary>
    private static readonly RestockSchedule Schedule = new();
    private sealed class Source
    {
        internal Container Chest;
        internal Inventory Inventory;
        internal int Available;
        internal readonly List<ItemDrop.ItemData> Matching = new();
    }

    internal static void Update()
    {
        PlayerSlotProtection.Synchronize();
        var player = Player.m_localPlayer;

        // A different player instance means a new character/save load, so the schedule
        // does not survive a player switch with a stale timer.
        if (_timerPlayer != player) { _timerPlayer = player; Schedule.Reset(); }
        if (!HearthkeeperPlugin.Enabled.Value || !HearthkeeperPlugin.RestockAutomatic.Value || player == null) { Schedule.Reset(); return; }

        // Read before TryStart so a skip is logged only on the call where a post-UI scan first
        // becomes pending, not on every blocked call.
        bool hadPendingAfterUi = Schedule.PendingAfterUi;
        bool blocked = InventoryGui.IsVisible() || ContainerNameService.IsRenaming();
        bool playerUnavailable = player.IsDead() || player.IsTeleporting() || player.InCutscene();
        if (!Schedule.TryStart(Time.time, HearthkeeperPlugin.RestockInterval.Value, blocked,
                               playerUnavailable, out bool runAfterUi)) {
            if (!hadPendingAfterUi && Schedule.PendingAfterUi && PlayerSlotProtection.RestockSlots().Count > 0)
                Squirrel.LogRestockSkip("timer", "UI open; scan queued for close");
            return;
        }

        // runAfterUi separates a scan queued while the inventory or a rename was open from a plain
        // interval tick. It only changes the trigger label.
        Run(false, runAfterUi ? "UI-close" : "timer");
    }

    private static Player _timerPlayer;

    internal static int Run(bool manual, string trigger = null)
    {
        // Timer runs log only slots that moved something. Every other trigger also logs skips.
        trigger ??= manual ? "manual" : "timer";
        Player player = Player.m_localPlayer;
        if (!HearthkeeperPlugin.Enabled.Value || player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene() || ContainerNameService.IsRenaming())
        { Squirrel.LogRestockSkip(trigger, "disabled, no player, or player input blocked"); return 0; }
        var slots = PlayerSlotProtection.RestockSlots();
        if (slots.Count == 0) { if (manual) Squirrel.LogRestockSkip(trigger, "no Restock marks"); return 0; }

        var supplies = ContainerRegistry.Nearby(player.transform.position, HearthkeeperPlugin.RestockRange.Value);
        // Keeps only containers flagged as crafting supply, not flagged as livestock feed, and
        // with a readable inventory.
        supplies.RemoveAll(chest => !ContainerRegistry.GetSettings(chest).CraftingSupply
            || ContainerRegistry.GetSettings(chest).LivestockFeed || ContainerRegistry.SafeInventory(chest) == null);
        int moved = 0;
        foreach (var slot in slots)
        {
            var binding = PlayerSlotProtection.Resolve(slot.InventoryKey);
            var target = binding?.Inventory;
            if (target == null || slot.X < 0 || slot.Y < 0 || slot.X >= target.GetWidth() || slot.Y >= target.GetHeight())
            { if (trigger != "timer") Squirrel.LogRestockSlot(trigger, slot, 0, 0, supplies.Count, 0, 0, 0, "skip: inventory unavailable or slot out of range"); continue; }
            var current = target.GetItemAt(slot.X, slot.Y);
            int startingStack = current?.m_stack ?? 0;
            // Max stack size is read from a representative item. The slot's own matching item
            // comes first, then the first matching container item, then the ObjectDB prefab.
            var representative = slot.Matches(current) ? current : null;
            var sources = new List<Source>();
            long exactSupply = 0;
            foreach (var chest in supplies)
            {
                var inventory = ContainerRegistry.SafeInventory(chest);
                var source = new Source { Chest = chest, Inventory = inventory };
                long exactFromContainer = 0;
                foreach (var item in inventory.GetAllItems())
                {
                    if (!slot.Matches(item) || item.m_stack <= 0) continue;
                    source.Matching.Add(item); exactFromContainer += item.m_stack;
                    representative ??= item;
                }
                // Available is the smaller of the counted matching stacks and the native container
                // figure. For example, 30 matching with a native figure of 20 gives 20. The
                // minimum is never above that int figure, so the cast keeps it intact.
                source.Available = (int)System.Math.Min(exactFromContainer,
                    InventoryTransfers.AvailableInContainer(chest, slot.SharedName, slot.Quality));
                exactSupply += source.Available; sources.Add(source);
            }
            representative ??= ObjectDB.instance != null && !string.IsNullOrEmpty(slot.Prefab)
                ? ObjectDB.instance.GetItemPrefab(slot.Prefab)?.GetComponent<ItemDrop>()?.m_itemData : null;
            // Zero means no item definition was found, which leads to a skip below. Otherwise the
            // size is at least 1, even if the definition says 0.
            int maxStack = representative == null ? 0 : System.Math.Max(1, representative.m_shared.m_maxStackSize);
            // Skip reasons are tried in order and the first match wins. The threshold applies only
            // to non-manual runs. With a max of 50 and 30 percent, a stack of 16 is above 15 and
            // is skipped, while a stack of 15 goes ahead.
            string skip = current != null && !slot.Matches(current) ? "different item occupies marked slot"
                : maxStack == 0 ? "item definition unavailable; target unknown"
                : startingStack >= maxStack ? "marked stack full"
                : !manual && startingStack > maxStack * HearthkeeperPlugin.RestockBelowPercent.Value / 100f ? "above configured threshold"
                : supplies.Count == 0 ? "no eligible source chests (range/access/ownership/supply rule/Feed)"
                : exactSupply == 0 ? "no matching unreserved supply" : null;
            if (skip != null) { if (trigger != "timer") Squirrel.LogRestockSlot(trigger, slot, startingStack, maxStack, supplies.Count, exactSupply, 0, 0, "skip: " + skip); continue; }
            int movedForSlot = 0;
            long availabilityEvaluated = 0;
            bool restrictedRejected = false;
            foreach (var source in sources)
            {
                // Stops visiting containers once the starting stack plus the amount moved so far
                // reaches capacity.
                if (startingStack + movedForSlot >= maxStack) break;
                foreach (var item in source.Matching)
                {
                    // Read again for each item because the previous move may have changed the
                    // cell.
                    current = target.GetItemAt(slot.X, slot.Y);
                    if (current != null && !slot.Matches(current)) break;
                    int unfilled = maxStack - (current?.m_stack ?? 0); if (unfilled <= 0) break;
                    // Skips items that have left the container or emptied since the match list was
                    // built.
                    if (!source.Inventory.ContainsItem(item) || item.m_stack <= 0) continue;
                    if (!ExternalSlotCompatibility.CanRestock(target, slot.X, slot.Y, item, current)
                        || (current == null && !CanFillEmpty(binding, slot, item))) { restrictedRejected = true; continue; }
                    // Native availability is queried again for each item, so the amount never
                    // exceeds what the container currently reports. For example, a stack of 40
                    // with 15 unfilled and a native figure of 10 moves 10.
                    int native = InventoryTransfers.AvailableInContainer(source.Chest, slot.SharedName, slot.Quality);
                    int amount = System.Math.Min(item.m_stack, System.Math.Min(unfilled, native)); if (amount <= 0) continue;
                    availabilityEvaluated += amount;
                    // Counts what the transfer reports as moved, which can be less than requested.
                    movedForSlot += InventoryTransfers.MoveToCell(source.Inventory, target, item, amount, slot.X, slot.Y, false);
                }
            }
            moved += movedForSlot;
            // The outcome is chosen in order: filled, partly filled, rejected by an adapter, a
            // transfer that accepted nothing, or nothing evaluated at all.
            string result = startingStack + movedForSlot >= maxStack ? "filled" : movedForSlot > 0 ? "partial: eligible supply or accepted capacity exhausted"
                : restrictedRejected ? "skip: restricted slot rejected by inventory adapter"
                : availabilityEvaluated > 0 ? "skip: native transfer accepted zero" : "skip: supply changed or reserved before transfer";
            if (trigger != "timer" || movedForSlot > 0)
                Squirrel.LogRestockSlot(trigger, slot, startingStack, maxStack, supplies.Count, exactSupply, availabilityEvaluated, movedForSlot, result);
        }
        return moved;
    }


    private static bool CanFillEmpty(PlayerSlotProtection.Binding binding, PlayerSlotProtection.Slot slot, ItemDrop.ItemData item)
    {
        // An inventory registered with an adapter decides empty-slot fills through that adapter.
        // An exception from the adapter is logged and counts as a rejection.
        if (binding.CanRestockEmpty != null)
            try { return binding.CanRestockEmpty(slot.X, slot.Y, item); }
            catch (System.Exception error) { HearthkeeperPlugin.Log.LogWarning("Restock adapter rejected a slot: " + error.Message); return false; }
        // Local main inventory only.
        return ReferenceEquals(binding.Inventory, Player.m_localPlayer.GetInventory()) && ExternalSlotCompatibility.CanRestock(binding.Inventory, slot.X, slot.Y, item, null);
    }
}
