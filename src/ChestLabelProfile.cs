/*
 * Holds per-prefab chest label layout values and a lookup that falls back to a shared default for
 * prefab names without an entry. It also strips retired keys from the BepInEx config file, in
 * sections whose names begin with a fixed chest-label prefix.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper;

internal sealed class ChestLabelProfile
{
    /// <summary>
    /// Fraction of the bounds height, measured from the bottom, used by FrontPoint.
    /// </summary>
    internal float FrontHeight;
    internal float WidthFraction;
    internal float HeightMetres;
    /// <summary>
    /// Used by LidPoint: 0 is the front edge, 0.5 the centre, 1 the back.
    /// </summary>
    internal float LidDepthFraction;
    /// <summary>
    /// LidPoint projects this onto the horizontal plane before use.
    /// </summary>
    internal Vector3 FrontDirection = Vector3.back;
    internal Vector3 FrontOffset = Vector3.zero;
    internal Vector3 FrontRotation = Vector3.zero;
    internal Vector3 LidOffset = Vector3.zero;
    internal Vector3 LidRotation = Vector3.zero;
    internal string LidPath = "";
    internal float SurfaceClearance = 0.002f;

    internal ChestLabelProfile(float frontHeight, float widthFraction,
        float heightMetres, float lidDepthFraction = 0.5f)
    {
        FrontHeight = frontHeight;
        WidthFraction = widthFraction;
        HeightMetres = heightMetres;
        LidDepthFraction = lidDepthFraction;
    }
}

internal static class ChestLabelProfiles
{
    /// <summary>
    /// Keys are prefab names, matched case-sensitively by the default comparer.
    /// </summary>
    private static readonly Dictionary<string, ChestLabelProfile> Profiles = new()
    {
        ["piece_chest_wood"] = new ChestLabelProfile(0.430f, 0.65f, 0.12f) { FrontDirection = Vector3.forward , FrontOffset = new Vector3(0, 0, 0.005f) },
        ["piece_chest"] = new ChestLabelProfile(0.430f, 0.62f, 0.14f) { FrontDirection = Vector3.forward , FrontOffset = new Vector3(0, 0.010f, 0.005f) },
        ["piece_chest_blackmetal"] = new ChestLabelProfile(0.400f, 0.60f, 0.14f) { FrontDirection = Vector3.forward, FrontOffset = new Vector3(0, 0, 0.005f) },
        ["piece_chest_private"] = new ChestLabelProfile(0.430f, 0.62f, 0.11f) { FrontDirection = Vector3.forward, FrontOffset = new Vector3(0, -0.010f, 0.005f) },
        ["piece_chest_treasure"] = new ChestLabelProfile(0.400f, 0.58f, 0.13f) { FrontDirection = Vector3.forward, FrontOffset = new Vector3(0, 0, 0.005f) },
        ["piece_chest_ashwood"] = new ChestLabelProfile(0.400f, 0.60f, 0.14f) { FrontDirection = Vector3.forward, FrontOffset = new Vector3(0, 0, 0.005f) },
    };

    internal static ChestLabelProfile Get(string prefab)
        => Profiles.TryGetValue(prefab, out ChestLabelProfile profile) ? profile : Default;

    /// <summary>
    /// Tells a listed prefab from one that Get would serve with Default.
    /// </summary>
    internal static bool Has(string prefab) => Profiles.ContainsKey(prefab);

    private static readonly ChestLabelProfile Default = new(0.430f, 0.60f, 0.12f);

    /// <summary>
    /// Reads the file line by line, tracking the current section. Lines before any header fall
    /// under an empty section name and are ignored.
    /// </summary>
    internal static void RemoveLegacyConfiguration(ConfigFile config)
    {
        if (!File.Exists(config.ConfigFilePath)) return;
        string section = "";
        foreach (string line in File.ReadAllLines(config.ConfigFilePath))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                section = trimmed.Substring(1, trimmed.Length - 2);
            else if (section.StartsWith("16 Chest Labels - ") && !trimmed.StartsWith("#"))
            {
                int split = trimmed.IndexOf('=');
                // Lines without '=' or with nothing before it are skipped.
                if (split <= 0) continue;
                string key = trimmed.Substring(0, split).Trim();
                // Binding registers the key as an entry so Remove has one to take out of the
                // configuration.
                config.Bind(section, key, "", "Retired internal geometry calibration.");
                config.Remove(new ConfigDefinition(section, key));
            }
        }
    }
}
