// Stand-in for the game's small value types used by items and inventories: Vector2i, Vector2s and the stable string hash.
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => unchecked(x * 397 ^ y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A zone/sector coordinate stored in shorts.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (y & 0xFFFF);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every process and run (string.GetHashCode is randomised per
    /// process): 32-bit FNV-1a over the UTF-16 code units.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    hash ^= c;
                    hash *= 16777619u;
                }
            }
            return (int)hash;
        }
    }
}
