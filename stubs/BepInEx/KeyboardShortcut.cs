// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus held modifiers, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key with modifier keys. Modifiers are kept without None, without the main key and
    /// without repeats, sorted by key code, so equal shortcuts compare equal whatever their order.
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // The modifier keys that stop a shortcut from firing when held but not part of it, so
        // F5 does not fire on Ctrl+F5.
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            modifiers = modifiers ?? new KeyCode[0];
            if (mainKey == KeyCode.None && modifiers.Any(m => m != KeyCode.None))
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _mainKey = mainKey;
            _modifiers = modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => (int)m).ToArray();
        }

        public KeyCode MainKey => _mainKey;

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// True on the frame the main key goes down while every modifier is held and no other
        /// Shift/Ctrl/Alt key is held.
        /// </summary>
        public bool IsDown()
        {
            return _mainKey != KeyCode.None && UnityEngine.Input.GetKeyDown(_mainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            KeyCode[] modifiers = _modifiers ?? new KeyCode[0];
            foreach (KeyCode key in modifiers)
                if (!UnityEngine.Input.GetKey(key))
                    return false;
            foreach (KeyCode key in ModifierKeys)
                if (key != _mainKey && Array.IndexOf(modifiers, key) < 0 && UnityEngine.Input.GetKey(key))
                    return false;
            return true;
        }

        /// <summary>The config file form: main key first, then modifiers, joined by " + ".</summary>
        public string Serialize()
        {
            return string.Join(" + ", new[] { _mainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        /// <summary>Reads the config file form; anything unreadable gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                    .ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        /// <summary>"LeftAlt + F11": modifiers first, then the main key; "Not set" when unbound.</summary>
        public override string ToString()
        {
            if (_mainKey == KeyCode.None)
                return "Not set";
            return string.Join(" + ", Modifiers.Concat(new[] { _mainKey }).Select(k => k.ToString()));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && _mainKey == other._mainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode()
        {
            int hash = (int)_mainKey;
            foreach (KeyCode key in Modifiers)
                hash = hash * 31 + (int)key;
            return hash;
        }
    }
}
