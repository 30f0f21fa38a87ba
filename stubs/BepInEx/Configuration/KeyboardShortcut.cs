// Stand-in for BepInEx's KeyboardShortcut: a main key and the modifier keys held with it, written
// as "K + LeftControl" (main key first) and read through UnityInput.Current.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = mainKey == KeyCode.None ? Array.Empty<KeyCode>()
                : (modifiers ?? Array.Empty<KeyCode>()).Where(key => key != KeyCode.None && key != mainKey).Distinct().OrderBy(key => key).ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>Reads "K + LeftControl"; text that names no key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = (text ?? string.Empty).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => Enum.TryParse(part.Trim(), true, out KeyCode key) ? key : KeyCode.None)
                .ToArray();
            if (keys.Length == 0 || keys.Contains(KeyCode.None)) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize() =>
            MainKey == KeyCode.None ? string.Empty : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersHeld();

        /// <summary>The main key went up this frame while every modifier is held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && UnityInput.Current.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld() => Modifiers.All(UnityInput.Current.GetKey);

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
    }
}
