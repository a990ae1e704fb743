/*
 * Collects and writes log lines for Hearthkeeper's storage features. ConsolidationDiagnostics
 * gathers counters during one consolidation scan, and Complete writes them as a single summary
 * line whatever the DebugLogging setting is. Callers set its counter fields directly, and nothing
 * resets them, so a reused instance would add onto the earlier totals. InventoryPanelGetDiagnostic
 * walks the native player and container panel hierarchies once per process. RestockDiagnostics and
 * WarehouseCycleDiagnostics write one line per event, and only while DebugLogging is true.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

// One deliberately visible scan summary.
internal sealed class ConsolidationDiagnostics {
    /// <summary>
    /// Counts each skip reason. A reason passed three times is reported as "skipped reason=3".
    /// </summary>
    private readonly Dictionary<string, int> _skipped = new();
    /// <summary>
    /// Holds distinct name:quality:worldLevel keys, so "matching groups" counts unique item
    /// variants while MatchingPairs counts every call.
    /// </summary>
    private readonly HashSet<string> _groups = new();
    internal int Found, Eligible, MatchingPairs, ReservedStacks, NoCapacity, Attempts;
    internal long Capacity;

    internal void Skip(string reason) {
        // For a reason not yet seen, TryGetValue leaves n at 0, so the first skip stores 1.
        _skipped.TryGetValue(reason, out var n);
        _skipped[reason] = n + 1;
    }

    internal void Match(ItemDrop.ItemData item) {
        MatchingPairs++;
        // Example: two Match calls for the same item at quality 2 and world level 0 give
        // MatchingPairs=2 but only one group.
        _groups.Add(item.m_shared.m_name + ":" + item.m_quality + ":" + item.m_worldLevel);
    }

    internal void Complete(int moved) {
        System.Text.StringBuilder text = new("Consolidate: ");
        text.Append("registered=").Append(Found).Append(", eligible=").Append(Eligible)
            .Append(", matching groups=").Append(_groups.Count).Append(", matching pairs=").Append(MatchingPairs)
            .Append(", observed capacity=").Append(Capacity).Append(", full targets=").Append(NoCapacity)
            .Append(", reserved stacks=").Append(ReservedStacks).Append(", transfers attempted=").Append(Attempts)
            .Append(", moved=").Append(moved);
        // Skip reasons come after the fixed counters, in dictionary enumeration order, and only
        // the reasons that actually occurred appear.
        foreach (var pair in _skipped) text.Append(", skipped ").Append(pair.Key).Append('=').Append(pair.Value);
        HearthkeeperPlugin.Log.LogInfo(text.ToString());
    }
}

// One-time diagnostics for the native inventory panels. Logs structure only, which avoids exposing inventory contents.
internal static class InventoryPanelGetDiagnostic {
    /// <summary>
    /// This static flag limits the dump to once per process, even when a different InventoryGui is
    /// passed later.
    /// </summary>
    private static bool _dumped;

    internal static void Dump(InventoryGui gui) {
        if (_dumped || gui == null) return;
        // The flag is set before the walk, so an exception caught below still prevents any retry.
        _dumped = true;
        try {
            HearthkeeperPlugin.Log.LogInfo("========== HEARTHKEEPER PLAYER PANEL TREE ==========");
            DumpTree(gui.m_player, 0);
            HearthkeeperPlugin.Log.LogInfo("========== HEARTHKEEPER CONTAINER PANEL TREE ==========");
            DumpTree(gui.m_container, 0);
            HearthkeeperPlugin.Log.LogInfo("========== END HEARTHKEEPER INVENTORY PANEL TREE ==========");
        } catch (System.Exception e) {
            HearthkeeperPlugin.Log.LogWarning("Inventory panel diagnostic failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static void DumpTree(Transform transform, int depth) {
        if (transform == null) return;
        // Indents by two spaces per level. A grandchild at depth 2 gets four spaces.
        string pad = new string(' ', depth * 2);
        // The as cast yields null for a plain Transform, so layout values are printed only for
        // RectTransforms.
        RectTransform rect = transform as RectTransform;
        System.Text.StringBuilder text = new();
        text.Append(pad).Append(transform.name);
        if (rect != null) {
            text.Append(" | RectTransform")
                .Append(" | anchoredPosition=").Append(rect.anchoredPosition)
                .Append(" | sizeDelta=").Append(rect.sizeDelta)
                .Append(" | anchorMin=").Append(rect.anchorMin)
                .Append(" | anchorMax=").Append(rect.anchorMax)
                .Append(" | pivot=").Append(rect.pivot);
        }
        Component[] components = transform.GetComponents<Component>();
        if (components.Length > 0) {
            text.Append(" | Components=[");
            for (int i = 0; i < components.Length; i++) {
                if (i > 0) text.Append(", ");
                Component component = components[i];
                // Unity's overloaded null check is also true for destroyed components and
                // missing-script entries, which are printed as Missing.
                text.Append(component == null ? "Missing" : component.GetType().Name);
            }
            text.Append(']');
        }
        HearthkeeperPlugin.Log.LogInfo(text.ToString());
        // The recursion is depth-first and pre-order, so each parent's line comes before its
        // children's lines.
        for (int i = 0; i < transform.childCount; i++) DumpTree(transform.GetChild(i), depth + 1);
    }
}

// Leaf skip tracing for the restock pipeline. Debug-only — gated on the DebugLogging flag.
internal static class RestockDiagnostics {
    internal static void Skip(string trigger, string reason) {
        if (HearthkeeperPlugin.DebugLogging.Value) HearthkeeperPlugin.Log.LogInfo($"Restock: trigger={trigger}, skip={reason}");
    }

    // One line per deficient slot: shows the gap between what a container holds, what it needs, and how much of that a single pass managed to move.
    internal static void Slot(string trigger, PlayerSlotProtection.Slot slot, int current, int target, int chests, long supply, long attempted, int moved, string result) {
        if (!HearthkeeperPlugin.DebugLogging.Value) return;
        // Falls back to the prefab, then to "unknown". Line breaks are replaced with spaces so
        // each entry stays on one log line.
        string name = (slot.SharedName ?? slot.Prefab ?? "unknown").Replace('\n', ' ').Replace('\r', ' ');
        HearthkeeperPlugin.Log.LogInfo($"Restock: trigger={trigger}, item={name}, slot={slot.X},{slot.Y}, current={current}, target={target}, eligible chests={chests}, available={supply}, attempted={attempted}, moved={moved}, result={result}");
    }
}

// Evidence-oriented cycle traces. Debug only.
internal static class WarehouseCycleDiagnostics {
    /// <summary>
    /// Gives the prefab name plus the position to one decimal, such as "@(1.0, 2.5, 3.0)".
    /// </summary>
    internal static string Chest(Container? c) => c == null ? "missing" : $"{ContainerRegistry.PrefabName(c)}@{c.transform.position:F1}";
    internal static void SkipFeed(Container chest) {
        if (HearthkeeperPlugin.DebugLogging.Value) HearthkeeperPlugin.Log.LogInfo($"Automatic Consolidation: excluded={Chest(chest)}, reason=Feed enabled (source, destination, arrangement)");
    }
    internal static void Transfer(Container from, Container to, ItemDrop.ItemData item, int amount) {
        // Transfers with an amount of zero or less are never logged.
        if (HearthkeeperPlugin.DebugLogging.Value && amount > 0) HearthkeeperPlugin.Log.LogInfo($"Automatic Consolidation: source={Chest(from)}, destination={Chest(to)}, item={item.m_shared.m_name}, amount={amount}");
    }
    internal static void Summary(int registered, int eligible, int feedExcluded, int moved, int arranged) {
        if (HearthkeeperPlugin.DebugLogging.Value) HearthkeeperPlugin.Log.LogInfo($"Automatic Consolidation: registered={registered}, eligible={eligible}, feed-excluded={feedExcluded}, moved={moved}, arranged={arranged}");
    }
    internal static void Feed(MonsterAI animal, Container chest, string item, int amount, int remaining, string reason = null) {
        // The skip suffix is added only when a reason is supplied, since reason defaults to null.
        if (HearthkeeperPlugin.DebugLogging.Value) HearthkeeperPlugin.Log.LogInfo($"Feed: animal={animal.gameObject.name}, source={Chest(chest)}, item={item}, amount={amount}, remaining={remaining}" + (reason is null ? "" : $", skip={reason}"));
    }
}
