/*
 * Runs Restock, which refills marked player-inventory slots from nearby chests, either on a timer
 * or when asked. Update synchronizes slot protection, resets the RestockSchedule when the local
 * player changes or automatic Restock is off, and asks the schedule whether a run is due. Runs are
 * deferred while the inventory UI is open or a container is being renamed, and are also held back
 * while the player is dead, teleporting or in a cutscene. Run picks nearby mutable, public chests
 * marked as crafting supply and not as livestock feed. For each marked slot it works out a target
 * stack size, then either records why nothing was done or moves matching items into that exact
 * cell until the target is reached. PlayerRestockButton adds a button that calls Run with manual
 * set to true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal static class PlayerRestockService
{
    private static readonly RestockSchedule Schedule = new RestockSchedule();
    /// <summary>
    /// The player the timer belongs to; a different Player object restarts the schedule.
    /// </summary>
    private static Player _timerPlayer;

    internal static void Update()
    {
        PlayerSlotProtection.Synchronize();
        Player player = Player.m_localPlayer;
        if (_timerPlayer != player)
        {
            _timerPlayer = player;
            Schedule.Reset();
        }
        if (!HearthkeeperPlugin.Enabled.Value ||
            !HearthkeeperPlugin.RestockAutomatic.Value || player == null)
        {
            Schedule.Reset();
            return;
        }
        // Read before TryStart, so the deferral message is logged only when the schedule first
        // becomes pending.
        bool wasPending = Schedule.PendingAfterUi;

        bool blocked = InventoryGui.IsVisible() ||
                       ContainerNameService.IsRenaming();
        bool unavailable = player.IsDead() || player.IsTeleporting() ||
                           player.InCutscene();
        // closedUi reports that the run is due because a deferred run was released when the UI
        // closed; the trigger name passed to Run records this.
        if (!Schedule.TryStart(Time.time, HearthkeeperPlugin.RestockInterval.Value,
                blocked, unavailable, out bool closedUi))
        {
            // Log once when a due Restock is deferred until the UI closes.
            if (!wasPending && Schedule.PendingAfterUi &&
                PlayerSlotProtection.RestockSlots().Count > 0)
            {
                Squirrel.LogRestockSkip("timer", "UI open; scan queued for close");
            }
            return;
        }

        Run(false, closedUi ? "UI-close" : "timer");
    }

    // Manual and timed Restock share this evaluation.
    internal static int Run(bool manual, string trigger = null)
    {
        // A missing trigger is named after the kind of call.
        trigger ??= manual ? "manual" : "timer";
        Player player = Player.m_localPlayer;
        if (!HearthkeeperPlugin.Enabled.Value || player == null ||
            player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || ContainerNameService.IsRenaming())
        {
            Squirrel.LogRestockSkip(
                trigger, "disabled, no player, or player input blocked");
            return 0;
        }
        List<PlayerSlotProtection.Slot> slots =
            PlayerSlotProtection.RestockSlots();
        if (slots.Count == 0)
        {
            if (manual)
            {
                Squirrel.LogRestockSkip(trigger, "no Restock marks");
            }
            return 0;
        }
        Squirrel.ClearTimerRestockSkip();

        List<Container> chests = ContainerRegistry.Nearby(
            player.transform.position, HearthkeeperPlugin.RestockRange.Value,
            includePrivate: false, mutableOnly: true);
        // Only crafting-supply chests that are not feed stores and whose inventory can be read
        // stay as sources.
        chests.RemoveAll(c => !ContainerRegistry.GetSettings(c).CraftingSupply ||
                              ContainerRegistry.GetSettings(c).LivestockFeed ||
                              ContainerRegistry.SafeInventory(c) == null);

        int added = 0;
        foreach (PlayerSlotProtection.Slot slot in slots)
        {
            PlayerSlotProtection.Binding binding =
                PlayerSlotProtection.Resolve(slot.InventoryKey);
            Inventory inv = binding?.Inventory;
            // A slot can point outside its inventory, for example after a resize, and such a slot
            // is skipped.
            if (inv == null || slot.X < 0 || slot.Y < 0 ||
                slot.X >= inv.GetWidth() || slot.Y >= inv.GetHeight())
            {
                if (trigger != "timer")
                {
                    Squirrel.LogRestockSlot(trigger, slot, 0, 0, chests.Count, 0L,
                        0L, 0, "skip: inventory unavailable or slot out of range");
                }
                continue;
            }

            ItemDrop.ItemData current = inv.GetItemAt(slot.X, slot.Y);
            int before = current?.m_stack ?? 0;
            // The template comes from the slot's own matching item first, then the first matching
            // chest item, then the prefab from ObjectDB.
            ItemDrop.ItemData template = slot.Matches(current) ? current : null;
            List<Source> sources = new List<Source>();
            long supply = 0;
            foreach (Container chest in chests)
            {
                Source source = new Source {
                    Chest = chest,
                    Inventory = ContainerRegistry.SafeInventory(chest)
                };
                long sourceMatching = 0;
                foreach (ItemDrop.ItemData item in source.Inventory.GetAllItems())
                {
                    if (slot.Matches(item) && item.m_stack > 0)
                    {
                        source.Matching.Add(item);
                        sourceMatching += item.m_stack;
                        template ??= item;
                    }
                }
                // A chest's supply is the smaller of what matches and what InventoryTransfers
                // allows out of it; 30 matching with 20 allowed gives 20.
                source.Available = (int)Math.Min(sourceMatching,
                    InventoryTransfers.AvailableInContainer(
                        chest, slot.SharedName, slot.Quality));
                supply += source.Available;
                sources.Add(source);
            }
            if (template == null && ObjectDB.instance != null &&
                !string.IsNullOrEmpty(slot.Prefab))
            {
                template = ObjectDB.instance.GetItemPrefab(slot.Prefab)
                    ?.GetComponent<ItemDrop>()?.m_itemData;
            }
            // The target is a full stack, at least 1. A food or drink with max stack 10 and a
            // food/drink setting of 5 gets a target of 5.
            int target = template == null
                ? 0
                : Math.Max(1, template.m_shared.m_maxStackSize);
            if (target > 0 && HearthkeeperPlugin.RestockFoodDrinkTarget.Value > 0 &&
                IsSwallowedConsumable(template))
            {
                target = Math.Min(
                    target, HearthkeeperPlugin.RestockFoodDrinkTarget.Value);
            }
            // Every no-op names the exact condition that stopped the slot.
            string skip = current != null && !slot.Matches(current)
                ? "different item occupies marked slot"
                : target == 0 ? "item definition unavailable; target unknown"
                : before >= target ? "marked stack at or above Restock target"
                : !manual && before >
                  target * HearthkeeperPlugin.RestockBelowPercent.Value / 100f
                ? "above configured threshold"
                : chests.Count == 0
                ? "no eligible source chests (range/access/ownership/supply rule/Feed)"
                : supply == 0
                ? "no matching unreserved supply"
                : null;
            if (skip != null)
            {
                if (trigger != "timer")
                {
                    Squirrel.LogRestockSlot(trigger, slot, before, target,
                        chests.Count, supply, 0L, 0, "skip: " + skip);
                }
                continue;
            }
            int slotAdded = 0;
            long sourceRequested = 0;
            bool restrictedRejected = false;
            foreach (Source source in sources)
            {
                // Later chests are not touched once the slot reaches its target.
                if (before + slotAdded >= target) break;
                foreach (ItemDrop.ItemData supplied in source.Matching)
                {
                    // Read again before every move, because the previous MoveToCell changed the
                    // stack or a different item may now occupy the cell.
                    current = inv.GetItemAt(slot.X, slot.Y);
                    if (current != null && !slot.Matches(current))
                    {
                        break;
                    }
                    int remainingSlot = target - (current?.m_stack ?? 0);
                    if (remainingSlot <= 0)
                    {
                        break;
                    }
                    // Revalidate at the transfer edge; any gameplay pickup can
                    // change a chest between the scan and the filtered move.
                    if (!source.Inventory.ContainsItem(supplied) ||
                        supplied.m_stack <= 0)
                    {
                        continue;
                    }
                    // Only an empty cell needs the adapter's approval; an existing matching stack
                    // has already shown the item is accepted there.
                    if (current == null && !CanFillEmpty(binding, slot, supplied))
                    {
                        restrictedRejected = true;
                        continue;
                    }
                    // Asked again before each move, because earlier moves from this chest lower
                    // what it still allows.
                    int allowed = InventoryTransfers.AvailableInContainer(
                        source.Chest, slot.SharedName, slot.Quality);
                    int amount = Math.Min(supplied.m_stack,
                        Math.Min(remainingSlot, allowed));
                    if (amount <= 0)
                    {
                        continue;
                    }
                    sourceRequested += amount;
                    // MoveToCell returns the amount actually moved, which can be less than
                    // requested; sourceRequested keeps the requested total so the two can be
                    // compared in the log.
                    slotAdded += InventoryTransfers.MoveToCell(
                        source.Inventory, inv, supplied, amount, slot.X, slot.Y,
                        includeSafeLock: false, restock: true);
                }
            }
            added += slotAdded;
            // Ordered so that any progress is reported before the reasons that explain why nothing
            // moved.
            string reason = before + slotAdded >= target ? "filled"
                : slotAdded > 0 ? "partial: eligible supply or accepted capacity exhausted"
                : restrictedRejected ? "skip: restricted slot rejected by inventory adapter"
                : sourceRequested > 0 ? "skip: native transfer accepted zero"
                : "skip: supply changed or reserved before transfer";
            // Timed runs log only slots that received items, which keeps periodic runs quiet.
            if (trigger != "timer" || slotAdded > 0)
            {
                Squirrel.LogRestockSlot(trigger, slot, before, target, chests.Count,
                    supply, sourceRequested, slotAdded, reason);
            }
        }
        return added;
    }

    /// <summary>
    /// Counts as food or drink when it is a consumable with health, stamina or eitr food values, a
    /// consume status effect, or a name token that starts with "$item_mead_".
    /// </summary>
    private static bool IsSwallowedConsumable(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null ||
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        return shared.m_food > 0f || shared.m_foodStamina > 0f ||
               shared.m_foodEitr > 0f || shared.m_consumeStatusEffect != null ||
               !string.IsNullOrEmpty(shared.m_name) &&
                   shared.m_name.StartsWith(
                       "$item_mead_", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The binding's adapter decides when it has one, and an exception from it counts as a
    /// rejection. Without an adapter, only the local player's own inventory can be filled, and only
    /// where CanPlace allows.
    /// </summary>
    private static bool CanFillEmpty(
        PlayerSlotProtection.Binding binding, PlayerSlotProtection.Slot slot,
        ItemDrop.ItemData item)
    {
        bool accepted;
        if (binding.CanRestockEmpty != null)
        {
            try
            {
                accepted = binding.CanRestockEmpty(slot.X, slot.Y, item);
            }
            catch (Exception e)
            {
                HearthkeeperPlugin.Log.LogWarning(
                    "Restock adapter rejected a slot: " + e.Message);
                accepted = false;
            }
        }
        else
        {
            return Player.m_localPlayer != null &&
                   binding.Inventory == Player.m_localPlayer.GetInventory() &&
                   PlayerSlotProtection.CanPlace(binding.Inventory, item,
                       slot.X, slot.Y);
        }
        return accepted;
    }

    /// <summary>
    /// Per-chest scan result for one slot. Available only feeds the supply total and skip reasons;
    /// the moves check the chest again.
    /// </summary>
    private sealed class Source
    {
        internal Container Chest;
        internal Inventory Inventory;
        internal int Available;
        internal readonly List<ItemDrop.ItemData> Matching =
            new List<ItemDrop.ItemData>();
    }
}

/// <summary>
/// Starts the manual Restock: a Restock button at the top right of the player panel, made the first
/// time the inventory screen is shown.
/// </summary>
[HarmonyPatch]
internal static class PlayerRestockButton
{
    /// <summary>
    /// Shown looks for a child named "Hearthkeeper_" plus this name, so the button is created only
    /// once per player panel.
    /// </summary>
    internal const string Name = "Restock";

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyPostfix]
    private static void Shown(InventoryGui __instance)
    {
        // Returns early when the panel is missing or already holds the button, since Show runs
        // every time the inventory opens.
        if (__instance == null || __instance.m_player == null ||
            __instance.m_player.Find("Hearthkeeper_" + Name) != null)
        {
            return;
        }
        Button button = PlayerActionVisuals.Create(__instance, __instance.m_player, Name,
            ActionIcon.Restock, () => PlayerRestockService.Run(true));
        RectTransform rect = (RectTransform)button.transform;
        // Anchor and pivot are set to the top-right corner, so the negative offsets below move the
        // button inward from that corner.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.sizeDelta = new Vector2(CompactActionButtons.Size, CompactActionButtons.Size);
        rect.anchoredPosition = new Vector2(
            -CompactActionButtons.RightMargin, -CompactActionButtons.GridGap);
        CompactActionButtons.Tooltip(button, "Restock",
            "Fills the Restock-marked slots from nearby chests.");
    }
}
