using UnityEngine;

namespace Hearthkeeper;

// Pulses a chest's label when it receives a transfer.
internal static class ChestGlowService
{
    internal static void Pulse(Container container)
    {
        // Pulses only when the receiving glow option is on.
        if (!HearthkeeperPlugin.ReceivingGlowEnabled.Value || container == null) return;
        ChestLabelService.Pulse(container);
    }

    internal static void Update() { }
    internal static void Clear() { }
}
