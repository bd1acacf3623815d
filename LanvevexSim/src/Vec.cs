/*
 * Single-precision vector types and float maths helpers for the sim, all built on MathF so every
 * value stays a float.
 */
using System;

namespace Lanvevex.Sim
{
    /// <summary>
    /// Yaw 0 faces +Z and yaw pi/2 faces +X; left of a facing f is (f.Z, 0, -f.X).
    /// </summary>
    public struct Vec3
    {
        public float X, Y, Z;
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 UnitY = new Vec3(0, 1, 0);
        public static readonly Vec3 UnitZ = new Vec3(0, 0, 1);
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator /(Vec3 a, float s) => new Vec3(a.X / s, a.Y / s, a.Z / s);
        public float Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;
        public float LengthSquared() => Dot(this);
        public float Length() => MathF.Sqrt(LengthSquared());
        public float Distance(Vec3 o) => (this - o).Length();
        /// <summary>
        /// There is no length check, so a zero vector gives NaN components; NormalizeOrZero avoids
        /// this.
        /// </summary>
        public Vec3 Normalize() => this / Length();
        /// <summary>A zero vector stays zero.</summary>
        public Vec3 NormalizeOrZero() { float l = Length(); return l > 0 ? this / l : Zero; }
        /// <summary>
        /// A longer vector is scaled down to max; others come back unchanged. For example, (3, 0,
        /// 4) has length 5, and max 2 scales it by 0.4 to (1.2, 0, 1.6).
        /// </summary>
        public Vec3 ClampLengthMax(float max) { float l = Length(); return l > max ? this * (max / l) : this; }
    }

    /// <summary>X is stick right, Y is stick forward.</summary>
    public struct Vec2
    {
        public float X, Y;
        public Vec2(float x, float y) { X = x; Y = y; }
        public float Length() => MathF.Sqrt(X * X + Y * Y);
    }

    /// <summary>Float-only maths.</summary>
    public static class F
    {
        public const float PI = MathF.PI;
        public static float Sin(float a) => MathF.Sin(a);
        public static float Cos(float a) => MathF.Cos(a);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Abs(float v) => MathF.Abs(v);
        public static float Floor(float v) => MathF.Floor(v);
        /// <summary>
        /// The result stays in [0, 1) for negative inputs too: −1.25 minus its floor −2 gives 0.75.
        /// </summary>
        public static float Fract(float v) => v - MathF.Floor(v);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        /// <summary>
        /// If lo exceeds hi, the result is hi.
        /// </summary>
        public static float Clamp(float v, float lo, float hi) => MathF.Min(MathF.Max(v, lo), hi);
        /// <summary>Never negative: the result lies in [0, |b|).</summary>
        public static float RemEuclid(float a, float b)
        {
            // C#'s % keeps the dividend's sign, so −1 % 3 is −1, and adding |3| gives 2. With b =
            // −3, −5 % −3 is −2, which gives 1.
            float r = a % b;
            return r < 0 ? r + MathF.Abs(b) : r;
        }
        public static float ToRadians(float deg) => deg * (MathF.PI / 180f);
    }
}
