// Stand-in for UnityEngine's math types (vectors, quaternions, colours, bounds, Mathf, Random,
// LayerMask, AnimationCurve): only the members the plug-in uses, with the engine's documented
// behaviour (left-handed, Y up, Z forward; angles in degrees).
#nullable enable
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2 : IEquatable<Vector2>
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public readonly float sqrMagnitude => x * x + y * y;
    public static Vector2 zero => new(0f, 0f);

    public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a - b).sqrMagnitude);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static implicit operator Vector2(Vector2Int v) => new(v.x, v.y);

    public readonly bool Equals(Vector2 o) => x.Equals(o.x) && y.Equals(o.y);
    public override readonly bool Equals(object? o) => o is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(x, y);
    public override readonly string ToString() => ToString("F2");
    public readonly string ToString(string format) => string.Format(CultureInfo.InvariantCulture,
        "({0}, {1})", x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture));
}

public struct Vector2Int : IEquatable<Vector2Int>
{
    public int x { get; set; }
    public int y { get; set; }
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }

    public static Vector2Int operator +(Vector2Int a, Vector2Int b) => new(a.x + b.x, a.y + b.y);
    public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);

    public readonly bool Equals(Vector2Int o) => this == o;
    public override readonly bool Equals(object? o) => o is Vector2Int v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(x, y);
    public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
}

public struct Vector3 : IEquatable<Vector3>
{
    const float kEpsilon = 1e-5f;
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public readonly float sqrMagnitude => x * x + y * y + z * z;
    public readonly float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public readonly Vector3 normalized { get { float m = magnitude; return m > kEpsilon ? this / m : zero; } }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 left => new(-1f, 0f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 back => new(0f, 0f, -1f);

    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
    {
        float sqr = Dot(planeNormal, planeNormal);
        if (sqr < float.Epsilon) return vector;
        return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
    }

    // Unsigned angle in degrees between two vectors (0 if either is ~zero).
    static float Angle(Vector3 from, Vector3 to)
    {
        double den = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
        if (den < 1e-15) return 0f;
        double dot = Math.Clamp(Dot(from, to) / den, -1.0, 1.0);
        return (float)(Math.Acos(dot) * (180.0 / Math.PI));
    }

    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
        Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    // Approximate equality, as the engine defines it.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < kEpsilon * kEpsilon;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public readonly bool Equals(Vector3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override readonly bool Equals(object? o) => o is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(x, y, z);
    public override readonly string ToString() => ToString("F2");
    public readonly string ToString(string format)
    {
        var c = CultureInfo.InvariantCulture;
        return string.Format(c, "({0}, {1}, {2})", x.ToString(format, c), y.ToString(format, c), z.ToString(format, c));
    }
}

public struct Quaternion : IEquatable<Quaternion>
{
    const double D2R = Math.PI / 180.0, R2D = 180.0 / Math.PI;
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion l, Quaternion r) => new(
        l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y,
        l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
        l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x,
        l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v' = v + w*t + q.xyz x t, with t = 2 * (q.xyz x v)
        float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
        return new(v.x + q.w * tx + (q.y * tz - q.z * ty),
                   v.y + q.w * ty + (q.z * tx - q.x * tz),
                   v.z + q.w * tz + (q.x * ty - q.y * tx));
    }

    // Rotation about Z, then X, then Y (degrees): q = qy * qx * qz.
    public static Quaternion Euler(float x, float y, float z)
    {
        double hx = x * D2R * 0.5, hy = y * D2R * 0.5, hz = z * D2R * 0.5;
        double sx = Math.Sin(hx), cx = Math.Cos(hx), sy = Math.Sin(hy), cy = Math.Cos(hy), sz = Math.Sin(hz), cz = Math.Cos(hz);
        return new((float)(cy * sx * cz + sy * cx * sz),
                   (float)(sy * cx * cz - cy * sx * sz),
                   (float)(cy * cx * sz - sy * sx * cz),
                   (float)(cy * cx * cz + sy * sx * sz));
    }
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public readonly Vector3 eulerAngles
    {
        get
        {
            double n = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
            if (n < 1e-20) return Vector3.zero;
            double qx = x / n, qy = y / n, qz = z / n, qw = w / n;
            double m12 = 2 * (qy * qz - qw * qx), m02 = 2 * (qx * qz + qw * qy), m22 = 1 - 2 * (qx * qx + qy * qy);
            double cosX = Math.Sqrt(m02 * m02 + m22 * m22);
            double ex = Math.Atan2(-m12, cosX), ey, ez;
            if (cosX > 1e-7)
            {
                ey = Math.Atan2(m02, m22);
                ez = Math.Atan2(2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz)); // m10, m11
            }
            else
            {   // gimbal lock (x = +-90): put the whole yaw/roll into Y
                ey = Math.Atan2(-2 * (qx * qz - qw * qy), 1 - 2 * (qy * qy + qz * qz)); // -m20, m00
                ez = 0;
            }
            return new(Wrap(ex * R2D), Wrap(ey * R2D), Wrap(ez * R2D));
        }
    }

    static float Wrap(double deg)
    {
        deg = deg % 360.0 + 0.0; // also turns -0 into +0
        if (deg < 0) deg += 360.0;
        float f = (float)deg;
        return f >= 360f ? 0f : f;
    }

    // +Z toward forward, +Y as close to upwards as possible; zero forward gives identity.
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        double fl = Math.Sqrt((double)forward.x * forward.x + (double)forward.y * forward.y + (double)forward.z * forward.z);
        if (fl < 1e-5) return identity;
        double zx = forward.x / fl, zy = forward.y / fl, zz = forward.z / fl;
        // right = up x forward
        double rx = upwards.y * zz - upwards.z * zy, ry = upwards.z * zx - upwards.x * zz, rz = upwards.x * zy - upwards.y * zx;
        double rl = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        double ul = Math.Sqrt((double)upwards.x * upwards.x + (double)upwards.y * upwards.y + (double)upwards.z * upwards.z);
        if (rl <= 1e-6 * ul || ul < 1e-12)
        {   // upwards parallel to forward (or zero): shortest rotation taking +Z onto forward
            if (zz < -0.999999) return new(0f, 1f, 0f, 0f);
            double ax = -zy, ay = zx, aw = 1 + zz, al = Math.Sqrt(ax * ax + ay * ay + aw * aw);
            return new((float)(ax / al), (float)(ay / al), 0f, (float)(aw / al));
        }
        rx /= rl; ry /= rl; rz /= rl;
        // up = forward x right
        double ux = zy * rz - zz * ry, uy = zz * rx - zx * rz, uz = zx * ry - zy * rx;
        // rotation matrix with columns right, up, forward
        double m00 = rx, m01 = ux, m02 = zx, m10 = ry, m11 = uy, m12 = zy, m20 = rz, m21 = uz, m22 = zz;
        double tr = m00 + m11 + m22, qx, qy, qz, qw, s;
        if (tr > 0) { s = Math.Sqrt(tr + 1) * 2; qw = s / 4; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s; }
        else if (m00 > m11 && m00 > m22) { s = Math.Sqrt(1 + m00 - m11 - m22) * 2; qw = (m21 - m12) / s; qx = s / 4; qy = (m01 + m10) / s; qz = (m02 + m20) / s; }
        else if (m11 > m22) { s = Math.Sqrt(1 + m11 - m00 - m22) * 2; qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = s / 4; qz = (m12 + m21) / s; }
        else { s = Math.Sqrt(1 + m22 - m00 - m11) * 2; qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = s / 4; }
        return new((float)qx, (float)qy, (float)qz, (float)qw);
    }

    static double Dot(Quaternion a, Quaternion b) => (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z + (double)a.w * b.w;

    // Angle in degrees between two rotations (0 when they are nearly equal).
    static float Angle(Quaternion a, Quaternion b)
    {
        double d = Math.Min(Math.Abs(Dot(a, b)), 1.0);
        return d > 1.0 - 1e-6 ? 0f : (float)(Math.Acos(d) * 2.0 * R2D);
    }

    static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, double t)
    {
        double d = Dot(a, b), s = 1.0;
        if (d < 0) { d = -d; s = -1.0; }
        double wa, wb;
        if (d > 0.9995) { wa = 1 - t; wb = t; }
        else
        {
            double th = Math.Acos(d), st = Math.Sin(th);
            wa = Math.Sin((1 - t) * th) / st; wb = Math.Sin(t * th) / st;
        }
        wb *= s;
        double qx = wa * a.x + wb * b.x, qy = wa * a.y + wb * b.y, qz = wa * a.z + wb * b.z, qw = wa * a.w + wb * b.w;
        double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        if (n < 1e-20) return identity;
        return new((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Math.Clamp(t, 0f, 1f));

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        if (angle == 0f) return to;
        return SlerpUnclamped(from, to, Math.Min(1.0, maxDegreesDelta / (double)angle));
    }

    public readonly bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
    public override readonly bool Equals(object? o) => o is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override readonly string ToString()
    {
        var c = CultureInfo.InvariantCulture;
        return string.Format(c, "({0}, {1}, {2}, {3})", x.ToString("F5", c), y.ToString("F5", c), z.ToString("F5", c), w.ToString("F5", c));
    }
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Rad2Deg = 180f / MathF.PI;

    public static bool Approximately(float a, float b) =>
        MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);

    public static float Abs(float f) => MathF.Abs(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f); // round half to even

    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    // 2D gradient (improved Perlin) noise mapped to 0..1; 0.5 at integer lattice points.
    static readonly int[] perm = MakePerm();
    /// <summary>
    /// Unity's own noise is not reproduced here: the lattice gradients come from this table,
    /// shuffled once from a fixed seed. Noise at non-integer coordinates therefore gives different
    /// values than the engine for the same input. Only the 0.5 at integer lattice points can be
    /// relied on to agree.
    /// </summary>
    static int[] MakePerm()
    {
        var p = new int[512];
        for (int i = 0; i < 256; i++) p[i] = i;
        uint s = 0x9E3779B9u;
        for (int i = 255; i > 0; i--)
        {
            s ^= s << 13; s ^= s >> 17; s ^= s << 5; // xorshift32
            int j = (int)(s % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (int i = 0; i < 256; i++) p[256 + i] = p[i];
        return p;
    }
    static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    static double Grad(int h, double x, double y) => (h & 7) switch
    {
        0 => x + y, 1 => -x + y, 2 => x - y, 3 => -x - y,
        4 => x, 5 => -x, 6 => y, _ => -y,
    };
    static double LerpD(double t, double a, double b) => a + t * (b - a);

    public static float PerlinNoise(float x, float y)
    {
        if (float.IsNaN(x) || float.IsNaN(y)) return 0.5f;
        double fx = Math.Floor(x), fy = Math.Floor(y);
        int X = (int)((long)fx & 255), Y = (int)((long)fy & 255);
        double dx = x - fx, dy = y - fy, u = Fade(dx), v = Fade(dy);
        int[] p = perm;
        int a = p[X] + Y, b = p[X + 1] + Y;
        double n = LerpD(v,
            LerpD(u, Grad(p[a], dx, dy), Grad(p[b], dx - 1, dy)),
            LerpD(u, Grad(p[a + 1], dx, dy - 1), Grad(p[b + 1], dx - 1, dy - 1)));
        // The result is clamped to 0..1 here. Unity documents that its PerlinNoise may return
        // values slightly below 0 or slightly above 1.
        return Clamp01((float)(0.5 + 0.5 * n));
    }
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color black => new(0f, 0f, 0f, 1f);
    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);

    public readonly bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
    public override readonly bool Equals(object? o) => o is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override readonly string ToString()
    {
        var c = CultureInfo.InvariantCulture;
        return string.Format(c, "RGBA({0}, {1}, {2}, {3})", r.ToString("F3", c), g.ToString("F3", c), b.ToString("F3", c), a.ToString("F3", c));
    }
}

public struct Color32 : IEquatable<Color32>
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public readonly bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override readonly bool Equals(object? o) => o is Color32 c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
}

public struct Bounds : IEquatable<Bounds>
{
    Vector3 m_Center, m_Extents;
    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

    public Vector3 center { readonly get => m_Center; set => m_Center = value; }
    public Vector3 extents { readonly get => m_Extents; set => m_Extents = value; }
    public Vector3 size { readonly get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public readonly Vector3 min => m_Center - m_Extents;
    public readonly Vector3 max => m_Center + m_Extents;
    public readonly bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

    public void Encapsulate(Vector3 point)
    {
        Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
        m_Extents = (hi - lo) * 0.5f;
        m_Center = lo + m_Extents;
    }
    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.center - bounds.extents);
        Encapsulate(bounds.center + bounds.extents);
    }

    public readonly bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
    public override readonly bool Equals(object? o) => o is Bounds b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
    public override readonly string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
}

public static class Random
{
    /// <summary>
    /// Unity seeds its generator randomly at startup. This stub starts from a fixed seed, so every
    /// run without InitState draws the same sequence.
    /// </summary>
    static System.Random rng = new(12345);

    /// <summary>
    /// Unity uses its own xorshift-based generator, not System.Random. The same seed here yields a
    /// different sequence of values than the engine would.
    /// </summary>
    public static void InitState(int seed) => rng = new System.Random(seed);

    // Uniform in [0, 1], both ends inclusive.
    public static float value => rng.Next(0, (1 << 24) + 1) / (float)(1 << 24);

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
}

public struct LayerMask
{
    /// <summary>
    /// Unity reads layer names from the project's settings. This stub hard-codes one fixed list of
    /// 32 entries, with the last left unnamed. NameToLayer gives -1 and LayerToName gives an empty
    /// string for anything outside it.
    /// </summary>
    static readonly string[] names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
        "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
        "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "VehicleLayer", "",
    };

    public static int NameToLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return -1;
        return Array.IndexOf(names, layerName);
    }

    public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
}

public class AnimationCurve
{
    float constant;

    /// <summary>
    /// timeStart and timeEnd are ignored and no keys are stored, so Evaluate returns value at every
    /// time. Unity instead builds a two-key flat curve spanning those times, which also evaluates
    /// to value everywhere under its default clamping wrap mode.
    /// </summary>
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new() { constant = value };

    public float Evaluate(float time) => constant;
}
