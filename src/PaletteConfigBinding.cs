/*
 * Exposes a palette setting as a resolved Color and forwards its change notifications. Without a
 * config entry it falls back to the default colour and ignores subscriptions.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper;

internal sealed class PaletteConfigBinding
{
    private readonly ConfigEntry<string> _choice;

    internal PaletteConfigBinding(ConfigEntry<string> choice)
    {
        _choice = choice;
    }

    internal Color Value
    {
        get
        {
            return ColourPaletteOptions.Resolve(
                _choice != null
                    ? _choice.Value
                    : ColourPaletteOptions.DefaultChoice);
        }
    }

    /// <summary>
    /// A handler added while no entry exists is dropped and never called.
    /// </summary>
    internal event EventHandler SettingChanged
    {
        add
        {
            if (_choice != null)
            {
                _choice.SettingChanged += value;
            }
        }
        remove
        {
            if (_choice != null)
            {
                _choice.SettingChanged -= value;
            }
        }
    }
}
