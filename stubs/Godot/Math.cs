// Stand-in for the Godot engine's C# API: the value types and Mathf that the game calls.
using System;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared() => X * X + Y * Y;
    public Vector2 Normalized()
    {
        float length = Length();
        return length == 0 ? Zero : new Vector2(X / length, Y / length);
    }
    public float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public float AngleTo(Vector2 to) => MathF.Atan2(Cross(to), Dot(to));
    public float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public float DistanceTo(Vector2 to) => (to - this).Length();
    public bool IsEqualApprox(Vector2 to) => Mathf.IsEqualApprox(X, to.X) && Mathf.IsEqualApprox(Y, to.Y);
    public bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 diff = to - this;
        float length = diff.Length();
        return length <= delta || length < Mathf.Epsilon ? to : this + diff / length * delta;
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float b) => new(a.X * b, a.Y * b);
    public static Vector2 operator *(float a, Vector2 b) => new(a * b.X, a * b.Y);
    public static Vector2 operator /(Vector2 a, float b) => new(a.X / b, a.Y / b);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X:0.##}, {Y:0.##})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);

    public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }

    public static Color Lerp(Color from, Color to, float weight) => new(
        Mathf.Lerp(from.R, to.R, weight), Mathf.Lerp(from.G, to.G, weight),
        Mathf.Lerp(from.B, to.B, weight), Mathf.Lerp(from.A, to.A, weight));

    public override string ToString() => $"({R:0.##}, {G:0.##}, {B:0.##}, {A:0.##})";
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Vector2 End => Position + Size;
}

public struct Rect2I
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(Vector2I position, Vector2I size)
    {
        Position = position;
        Size = size;
    }
}

/// <summary>
/// Only the translation is kept: the stand-in's physics uses axis-aligned boxes.
/// </summary>
public struct Transform2D
{
    public Vector2 Origin;

    public Transform2D(float rotation, Vector2 origin)
    {
        Origin = origin;
    }
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    /// <summary>
    /// Math.Clamp throws when min exceeds max, whereas Godot's Mathf.Clamp just compares and
    /// returns a value.
    /// </summary>
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * Pi / 180f;
    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < Epsilon * MathF.Max(1, MathF.Abs(a));
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Max(double a, double b) => Math.Max(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static double Min(double a, double b) => Math.Min(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static double MoveToward(double from, double to, double delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int Sign(float s) => MathF.Sign(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
}
