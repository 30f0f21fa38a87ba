// Stand-in for the engine types that UI Toolkit's stand-in needs beside its own namespace
// (UnityEngine.EventModifiers, Vector2Int) and the encoded bytes that ImageConversion keeps on a
// Texture2D.
using System;

namespace UnityEngine
{
    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
        Numeric = 16,
        CapsLock = 32,
        FunctionKey = 64,
    }

    public partial struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;

        public Vector2Int(int x, int y) { this.x = x; this.y = y; }

        public static implicit operator Vector2(Vector2Int v) => new Vector2(v.x, v.y);

        public bool Equals(Vector2Int other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Vector2Int v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }

    public partial class Texture2D
    {
        /// <summary>The PNG or JPG bytes that ImageConversion.LoadImage read into this texture.</summary>
        internal byte[] encodedImage;
    }
}
