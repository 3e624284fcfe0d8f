// Stand-in for the Godot engine's C# API: its value types and maths, with their real arithmetic.
using System;
using System.Globalization;
using System.Linq;

namespace Godot;

public record struct Vector2(float X, float Y)
{
    public static readonly Vector2 Zero = new(0, 0), One = new(1, 1);
}

public record struct Vector3(float X, float Y, float Z)
{
    public static readonly Vector3 Zero = new(0, 0, 0), One = new(1, 1, 1),
        Up = new(0, 1, 0), Right = new(1, 0, 0), Back = new(0, 0, 1);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vector3 operator *(float k, Vector3 a) => a * k;

    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public float DistanceTo(Vector3 b) => (b - this).Length();
    public Vector3 Normalized() => Length() == 0 ? this : this * (1 / Length());

    public override string ToString() => ToString(null);
    public string ToString(string format) => "(" + string.Join(", ",
        new[] { X, Y, Z }.Select(v => v.ToString(format, CultureInfo.InvariantCulture))) + ")";
}

public record struct Quaternion(float X, float Y, float Z, float W)
{
    /// <summary>Euler angles in radians, applied in Godot's YXZ order.</summary>
    public static Quaternion FromEuler(Vector3 e)
    {
        Quaternion Axis(float x, float y, float z, float a) =>
            new(x * MathF.Sin(a / 2), y * MathF.Sin(a / 2), z * MathF.Sin(a / 2), MathF.Cos(a / 2));
        return Axis(0, 1, 0, e.Y) * Axis(1, 0, 0, e.X) * Axis(0, 0, 1, e.Z);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var r = q * new Quaternion(v.X, v.Y, v.Z, 0) * new Quaternion(-q.X, -q.Y, -q.Z, q.W);
        return new Vector3(r.X, r.Y, r.Z);
    }
}

public record struct Color(float R, float G, float B, float A = 1)
{
    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }

    public Color Lerp(Color to, float w) =>
        new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);

    /// <summary>"#RRGGBB", the hash optional.</summary>
    public static Color FromHtml(string rgb)
    {
        // Reads exactly six hex digits at offsets 0, 2 and 4, and alpha is always 1. Godot's
        // Color.FromHtml also accepts the RGB, RGBA and RRGGBBAA forms; here a three-digit code
        // throws and an eight-digit one loses its alpha.
        float Part(int i) => Convert.ToInt32(rgb.TrimStart('#').Substring(i, 2), 16) / 255f;
        return new Color(Part(0), Part(2), Part(4));
    }
}

public static class Colors
{
    public static readonly Color White = new(1, 1, 1);
}

public record struct Aabb(Vector3 Position, Vector3 Size);

public struct Transform3D
{
    public Vector3 Origin;
}

public static class Mathf
{
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Abs(float v) => MathF.Abs(v);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float RadToDeg(float rad) => rad * 180f / MathF.PI;
    public static float DegToRad(float deg) => deg * MathF.PI / 180f;
}
