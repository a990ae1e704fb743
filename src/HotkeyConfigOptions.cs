/*
 * Turns the readable key and modifier labels stored in string config entries into Unity KeyCodes
 * and a BepInEx KeyboardShortcut. The two AcceptableValueList fields define the choices a settings
 * UI can offer. The two switch methods translate a chosen label, and BuildShortcut combines the
 * results into one shortcut. FriendlyHotkeyConfig holds a key entry and a modifier entry and
 * rebuilds the shortcut from their current values on every read, so no converted state is cached.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// Friendly option sets for Hearthkeeper config entries.
    /// The in-game settings UI uses these readable choices because Unity's KeyCode list includes many keys
    /// nobody wants to browse or decode.
    /// </summary>
    internal static class HotkeyConfigOptions
    {
        /// <summary>
        /// Every label here except "None" has a matching case in ToKeyCode. A label added here
        /// without a case there would quietly produce an unbound shortcut.
        /// </summary>
        internal static readonly AcceptableValueList<string> Keys = new AcceptableValueList<string>(
            "None",
            "1", "2", "3", "4", "5", "6", "7", "8", "9", "0",
            "Numpad 0", "Numpad 1", "Numpad 2", "Numpad 3", "Numpad 4", "Numpad 5", "Numpad 6", "Numpad 7", "Numpad 8", "Numpad 9",
            "Numpad +", "Numpad -", "Numpad *", "Numpad /", "Numpad .", "Numpad Enter",
            "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z",
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
            "Space", "Tab", "Back Quote", "Minus", "Equals", "Left Bracket", "Right Bracket", "Backslash", "Semicolon", "Quote", "Comma", "Period", "Slash",
            "Mouse 3", "Mouse 4", "Mouse 5", "Mouse 6");

        /// <summary>
        /// Each label except "None" maps to its own KeyCode in ToModifierKeyCode. "None" has no
        /// case there and falls through to the default.
        /// </summary>
        internal static readonly AcceptableValueList<string> Modifiers = new AcceptableValueList<string>(
            "None",
            "Left Shift", "Right Shift", "Left Ctrl", "Right Ctrl", "Left Alt", "Right Alt");

        /// <summary>
        /// Matching is exact and case-sensitive, as with any C# string switch, so "a" or " A" is
        /// not recognized. "None", null and any unknown label all reach the default and return
        /// KeyCode.None, which BuildShortcut treats as unbound.
        /// </summary>
        internal static KeyCode ToKeyCode(string value)
        {
            switch (value)
            {
                case "1": return KeyCode.Alpha1;
                case "2": return KeyCode.Alpha2;
                case "3": return KeyCode.Alpha3;
                case "4": return KeyCode.Alpha4;
                case "5": return KeyCode.Alpha5;
                case "6": return KeyCode.Alpha6;
                case "7": return KeyCode.Alpha7;
                case "8": return KeyCode.Alpha8;
                case "9": return KeyCode.Alpha9;
                case "0": return KeyCode.Alpha0;
                case "Numpad 0": return KeyCode.Keypad0;
                case "Numpad 1": return KeyCode.Keypad1;
                case "Numpad 2": return KeyCode.Keypad2;
                case "Numpad 3": return KeyCode.Keypad3;
                case "Numpad 4": return KeyCode.Keypad4;
                case "Numpad 5": return KeyCode.Keypad5;
                case "Numpad 6": return KeyCode.Keypad6;
                case "Numpad 7": return KeyCode.Keypad7;
                case "Numpad 8": return KeyCode.Keypad8;
                case "Numpad 9": return KeyCode.Keypad9;
                case "Numpad +": return KeyCode.KeypadPlus;
                case "Numpad -": return KeyCode.KeypadMinus;
                case "Numpad *": return KeyCode.KeypadMultiply;
                case "Numpad /": return KeyCode.KeypadDivide;
                case "Numpad .": return KeyCode.KeypadPeriod;
                case "Numpad Enter": return KeyCode.KeypadEnter;
                case "A": return KeyCode.A;
                case "B": return KeyCode.B;
                case "C": return KeyCode.C;
                case "D": return KeyCode.D;
                case "E": return KeyCode.E;
                case "F": return KeyCode.F;
                case "G": return KeyCode.G;
                case "H": return KeyCode.H;
                case "I": return KeyCode.I;
                case "J": return KeyCode.J;
                case "K": return KeyCode.K;
                case "L": return KeyCode.L;
                case "M": return KeyCode.M;
                case "N": return KeyCode.N;
                case "O": return KeyCode.O;
                case "P": return KeyCode.P;
                case "Q": return KeyCode.Q;
                case "R": return KeyCode.R;
                case "S": return KeyCode.S;
                case "T": return KeyCode.T;
                case "U": return KeyCode.U;
                case "V": return KeyCode.V;
                case "W": return KeyCode.W;
                case "X": return KeyCode.X;
                case "Y": return KeyCode.Y;
                case "Z": return KeyCode.Z;
                case "F1": return KeyCode.F1;
                case "F2": return KeyCode.F2;
                case "F3": return KeyCode.F3;
                case "F4": return KeyCode.F4;
                case "F5": return KeyCode.F5;
                case "F6": return KeyCode.F6;
                case "F7": return KeyCode.F7;
                case "F8": return KeyCode.F8;
                case "F9": return KeyCode.F9;
                case "F10": return KeyCode.F10;
                case "F11": return KeyCode.F11;
                case "F12": return KeyCode.F12;
                case "Space": return KeyCode.Space;
                case "Tab": return KeyCode.Tab;
                case "Back Quote": return KeyCode.BackQuote;
                case "Minus": return KeyCode.Minus;
                case "Equals": return KeyCode.Equals;
                case "Left Bracket": return KeyCode.LeftBracket;
                case "Right Bracket": return KeyCode.RightBracket;
                case "Backslash": return KeyCode.Backslash;
                case "Semicolon": return KeyCode.Semicolon;
                case "Quote": return KeyCode.Quote;
                case "Comma": return KeyCode.Comma;
                case "Period": return KeyCode.Period;
                case "Slash": return KeyCode.Slash;
                // The mouse labels count buttons from one, while Unity's KeyCodes count from zero.
                // So "Mouse 3" yields Mouse2, the middle button, and "Mouse 6" yields Mouse5.
                case "Mouse 3": return KeyCode.Mouse2;
                case "Mouse 4": return KeyCode.Mouse3;
                case "Mouse 5": return KeyCode.Mouse4;
                case "Mouse 6": return KeyCode.Mouse5;
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// This uses the same exact-match rule as ToKeyCode, so a key label such as "A" passed here
        /// returns KeyCode.None.
        /// </summary>
        internal static KeyCode ToModifierKeyCode(string value)
        {
            switch (value)
            {
                case "Left Shift": return KeyCode.LeftShift;
                case "Right Shift": return KeyCode.RightShift;
                case "Left Ctrl": return KeyCode.LeftControl;
                case "Right Ctrl": return KeyCode.RightControl;
                case "Left Alt": return KeyCode.LeftAlt;
                case "Right Alt": return KeyCode.RightAlt;
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// The key decides whether any shortcut exists at all. ("None", "Left Shift") returns an
        /// empty shortcut and ignores the modifier, ("F", "None") returns F alone, and ("F", "Left
        /// Ctrl") returns F with LeftControl as its modifier.
        /// </summary>
        internal static KeyboardShortcut BuildShortcut(string key, string modifier)
        {
            KeyCode keyCode = ToKeyCode(key);
            if (keyCode == KeyCode.None)
                return new KeyboardShortcut(KeyCode.None);

            KeyCode modifierCode = ToModifierKeyCode(modifier);
            return modifierCode == KeyCode.None
                ? new KeyboardShortcut(keyCode)
                : new KeyboardShortcut(keyCode, modifierCode);
        }
    }

    /// <summary>Hearthkeeper hotkeys backed by easy-to-read Key and Modifier dropdowns.</summary>
    internal sealed class FriendlyHotkeyConfig
    {
        private readonly ConfigEntry<string> _key;
        private readonly ConfigEntry<string> _modifier;

        /// <summary>
        /// Stores the two entries as given and validates nothing here. A bad label only shows up
        /// later, as an unbound shortcut when Value is read.
        /// </summary>
        internal FriendlyHotkeyConfig(ConfigEntry<string> key, ConfigEntry<string> modifier)
        {
            _key = key;
            _modifier = modifier;
        }

        /// <summary>
        /// Value is built fresh on each read from the entries' current strings, so a change made in
        /// the settings UI shows up the next time Value is read. A null entry is read as "None", so
        /// a null key entry always yields an unbound shortcut.
        /// </summary>
        internal KeyboardShortcut Value
        {
            get { return HotkeyConfigOptions.BuildShortcut(_key != null ? _key.Value : "None", _modifier != null ? _modifier.Value : "None"); }
        }
    }

}
