// Stand-in for the game's CraftingStation (a workbench's crafting side) and the small global helpers Version (the
// game's build string) and Achievements (cheat record).
// Version and Achievements live in the global namespace on purpose: there Version wins over System.Version where
// `using System;` is in scope.

/// <summary>The game's version.</summary>
public static class Version
{
    public const string c_gameVersion = "0.220.5";

    public static string GetVersionString(bool includeMercurialHash = false) => includeMercurialHash ? c_gameVersion + "-standin" : c_gameVersion;
}

/// <summary>The player's achievement record; the stand-in only tracks whether cheats were used.</summary>
public static class Achievements
{
    public static bool s_cheated;

    public static bool IsCheatedAtAll() => s_cheated;
}

/// <summary>The crafting side of a workbench or forge. The player stands at one while crafting and repairing
/// (Player.m_currentStation); an upgrader station upgrades with its own resources.</summary>
public class CraftingStation : UnityEngine.MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}
