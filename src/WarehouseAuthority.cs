using HarmonyLib;

namespace Hearthkeeper;

// The server owns shared automatic transport; a session with a local player
// may also run owned ground storage.
internal static class WarehouseAuthority
{
    internal static bool HasServerAuthority =>
        ZNet.instance != null && ZNet.instance.IsServer();

    internal static bool HasLocalPlayer => Player.m_localPlayer != null;

    internal static bool IsServerWithoutLocalPlayer => HasServerAuthority && !HasLocalPlayer;

    internal static bool CanRunAutomatic => HasServerAuthority;

    /// <summary>
    /// A hosting player passes both this and HasServerAuthority; a server without a local player
    /// passes only HasServerAuthority.
    /// </summary>
    internal static bool CanRunOwnedGroundStorage => ZNet.instance != null && HasLocalPlayer;
}
