/*
 * Maps display names and stable keys to palette colours, and offers the names as the allowed
 * values of a BepInEx string setting. Lookups match either the key or the display name, ignoring
 * case. Anything unmatched, null or empty resolves to the first entry, which is the default.
 * NextKey and PreviousKey cycle through the entries in declared order and wrap at both ends.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper;

internal static class ColourPaletteOptions
{
    /// <summary>
    /// Both constants name the first entry, which is also the fallback for unknown input.
    /// </summary>
    internal const string DefaultChoice = "Hearthkeeper Mist Blue";
    internal const string DefaultKey = "hearthkeeper_mist_blue";

    private sealed class PaletteEntry
    {
        internal readonly string Key;
        internal readonly string Name;
        internal readonly Color Colour;

        internal PaletteEntry(string key, string name, Color colour)
        {
            Key = key;
            Name = name;
            Colour = colour;
        }
    }

    /// <summary>
    /// Order matters: it sets the order of the listed choices, the cycling order, and index 0 as
    /// the fallback.
    /// </summary>
    private static readonly PaletteEntry[] Entries =
    {
        new PaletteEntry(DefaultKey, DefaultChoice, new Color(
            0.423f, 0.672f, 0.922f, 1f)),
        new PaletteEntry("mistlands_violet", "Mistlands Violet",
            new Color(0.541f, 0.404f, 0.796f, 1f)),
        new PaletteEntry("campfire_amber", "Campfire Amber",
            new Color(1f, 0.66f, 0f, 1f)),
        new PaletteEntry("beech_green", "Beech Green",
            new Color(0.607f, 0.691f, 0.132f, 1f)),
        new PaletteEntry("greydwarf_magenta", "Greydwarf Magenta",
            new Color(0.581f, 0f, 0.445f, 1f)),
        new PaletteEntry("thistle_cyan", "Thistle Cyan",
            new Color(0f, 0.959f, 1f, 1f)),
        new PaletteEntry("swamp_green", "Swamp Green",
            new Color(0.769f, 0.934f, 0.185f, 1f)),
        new PaletteEntry("bog_witch_pale_green", "Bog Witch Pale Green",
            new Color(0.791f, 1f, 0.791f, 1f)),
        new PaletteEntry("draugr_magenta", "Draugr Magenta",
            new Color(1f, 0f, 0.972f, 1f)),
        new PaletteEntry("draugr_purple", "Draugr Purple",
            new Color(0.529f, 0.105f, 0.518f, 1f)),
        new PaletteEntry("stone_golem_gold", "Stone Golem Gold",
            new Color(4f, 2.435f, 0.088f, 1f)),
        new PaletteEntry("ice_cave_blue", "Ice Cave Blue",
            new Color(0.647f, 0.9f, 1f, 1f)),
        new PaletteEntry("mountain_flame", "Mountain Flame",
            new Color(1f, 0.613f, 0f, 0.981f)),
        new PaletteEntry("dvergr_gold", "Dvergr Gold",
            new Color(0.965f, 0.773f, 0.373f, 1f)),
        new PaletteEntry("seeker_orange", "Seeker Orange",
            new Color(1f, 0.248f, 0f, 1f)),
        new PaletteEntry("jotun_gold", "Jotun Gold",
            new Color(1f, 0.869f, 0.324f, 1f)),
        new PaletteEntry("ashlands_red", "Ashlands Red",
            new Color(1f, 0f, 0f, 0.482f)),
        new PaletteEntry("charred_red", "Charred Red", new Color(1f, 0f, 0f, 1f)),
        new PaletteEntry("charred_crimson", "Charred Crimson",
            new Color(0.528f, 0.102f, 0.136f, 1f))
    };

    /// <summary>
    /// Declared after Entries because static initializers run in text order, and BuildChoiceNames
    /// reads Entries.
    /// </summary>
    internal static readonly AcceptableValueList<string> Choices =
        new AcceptableValueList<string>(BuildChoiceNames());

    internal static Color Resolve(string choiceOrKey)
    {
        return Find(choiceOrKey).Colour;
    }

    internal static string DisplayName(string choiceOrKey)
    {
        return Find(choiceOrKey).Name;
    }

    internal static string KeyFor(string choiceOrKey)
    {
        return Find(choiceOrKey).Key;
    }

    internal static string NextKey(string choiceOrKey)
    {
        return StepKey(choiceOrKey, 1);
    }

    internal static string PreviousKey(string choiceOrKey)
    {
        return StepKey(choiceOrKey, -1);
    }

    private static string[] BuildChoiceNames()
    {
        var names = new string[Entries.Length];
        for (var i = 0; i < Entries.Length; i++)
        {
            names[i] = Entries[i].Name;
        }

        return names;
    }

    /// <summary>
    /// Returns the first entry whose key or name matches, ignoring case.
    /// </summary>
    private static PaletteEntry Find(string choiceOrKey)
    {
        if (!string.IsNullOrEmpty(choiceOrKey))
        {
            for (var i = 0; i < Entries.Length; i++)
            {
                var entry = Entries[i];
                if (string.Equals(entry.Key, choiceOrKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Name, choiceOrKey, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
        }

        return Entries[0];
    }

    private static string StepKey(string choiceOrKey, int direction)
    {
        var index = 0;
        if (!string.IsNullOrEmpty(choiceOrKey))
        {
            for (var i = 0; i < Entries.Length; i++)
            {
                if (string.Equals(Entries[i].Key, choiceOrKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Entries[i].Name, choiceOrKey, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
        }

        // Adding the length before the modulo keeps a step back from index 0 non-negative. With 19
        // entries, PreviousKey of the default gives (0 - 1 + 19) % 19 = 18, the last entry.
        // Unknown input counts as index 0, so NextKey of it gives the second entry's key.
        index = (index + direction + Entries.Length) % Entries.Length;
        return Entries[index].Key;
    }
}
