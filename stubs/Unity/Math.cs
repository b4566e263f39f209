// Stand-in for Unity's math types (UnityEngine): vectors, quaternions, colours, rectangles,
// bounds, Mathf and Random, with Unity's conventions (left-handed, Euler order Z-X-Y).
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static Vector2 one => new Vector2(1f, 1f);

        /// <summary>
        /// This compares both fields exactly. Unity's Vector2 == instead treats vectors within a
        /// tiny tolerance of each other as equal, the way Vector3 == does below.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public override bool Equals(object other) => other is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format("({0:F2}, {1:F2})", x, y);
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public override bool Equals(object other) => other is Vector2Int v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1E-05f ? this / length : zero;
            }
        }

        public float this[int index]
        {
            // Any index other than 0 or 1 reads and writes z here. Unity throws
            // IndexOutOfRangeException for indexes outside 0 to 2.
            get { return index == 0 ? x : index == 1 ? y : z; }
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            return vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        }

        /// <summary>The unsigned angle in degrees.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1E-15f)
            {
                return 0f;
            }
            float dot = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return (float)Math.Acos(dot) * Mathf.Rad2Deg;
        }

        public override bool Equals(object other) => other is Vector3 v && v.x == x && v.y == y && v.z == z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Rotates z degrees about z, then x about x, then y about y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1E-10f)
            {
                // A zero forward vector gives identity silently here. Unity also returns identity,
                // but it logs a message that the viewing vector is zero.
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1E-10f)
            {
                r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f).normalized;
            }
            Vector3 u = Vector3.Cross(f, r);
            return FromAxes(r, u, f);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward;
                Vector3 u = this * Vector3.up;
                Vector3 r = this * Vector3.right;
                float ex = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                float ey;
                float ez;
                if (Math.Abs(f.y) < 0.9999f)
                {
                    ey = (float)Math.Atan2(f.x, f.z);
                    ez = (float)Math.Atan2(r.y, u.y);
                }
                else
                {
                    ey = (float)Math.Atan2(-r.z, r.x);
                    ez = 0f;
                }
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }

        private static float Wrap(float angle)
        {
            angle %= 360f;
            return angle < 0f ? angle + 360f : angle;
        }

        internal static Quaternion Normalize(Quaternion q)
        {
            float length = (float)Math.Sqrt(Dot(q, q));
            return length < 1E-10f ? identity : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        private static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return Normalize(q);
        }

        /// <summary>
        /// This stub defines no == operator for Quaternion, so comparisons go through this exact
        /// Equals. Unity's == treats rotations whose dot product is within a tiny tolerance of 1 as
        /// equal.
        /// </summary>
        public override bool Equals(object other) => other is Quaternion q && q.x == x && q.y == y && q.z == z && q.w == w;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format("({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator /(Color c, float d) => new Color(c.r / d, c.g / d, c.b / d, c.a / d);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        /// <summary>
        /// This compares each channel exactly. Unity's Color == compares the colours as Vector4
        /// values within a small tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            float max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
            float min = Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            float delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }
            float h;
            if (max == rgb.r)
            {
                h = (rgb.g - rgb.b) / delta;
            }
            else if (max == rgb.g)
            {
                h = 2f + (rgb.b - rgb.r) / delta;
            }
            else
            {
                h = 4f + (rgb.r - rgb.g) / delta;
            }
            h /= 6f;
            H = h < 0f ? h + 1f : h;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f)
            {
                return new Color(V, V, V, 1f);
            }
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)Math.Floor(h);
            float f = h - sector;
            float p = V * (1f - S);
            float q = V * (1f - S * f);
            float t = V * (1f - S * (1f - f));
            switch (sector % 6)
            {
                case 0: return new Color(V, t, p, 1f);
                case 1: return new Color(q, V, p, 1f);
                case 2: return new Color(p, V, t, 1f);
                case 3: return new Color(p, q, V, 1f);
                case 4: return new Color(t, p, V, 1f);
                default: return new Color(V, p, q, 1f);
            }
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Mathf.Clamp01(value) * 255f);
        }

        public override bool Equals(object other) => other is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => string.Format("RGBA({0}, {1}, {2}, {3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size
        {
            get { return extents * 2f; }
            set { extents = value * 0.5f; }
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value)
        {
            return a != b ? Clamp01((value - a) / (b - a)) : 0f;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }
    }

    /// <summary>The host and the tests may set the seed, or replace the source, to fix the rolls.</summary>
    public static class Random
    {
        /// <summary>
        /// The generator is seeded with a fixed value, so every run repeats the same sequence of
        /// rolls. Unity seeds its generator differently at startup.
        /// </summary>
        public static System.Random Source = new System.Random(1);

        /// <summary>A value in [0, 1).</summary>
        public static float value => (float)Source.NextDouble();

        /// <summary>
        /// Since value stays below 1, maxInclusive itself is never returned here, though Unity's
        /// float Range can return it. For example, with min 2, max 4 and value 0.5, the result is 2
        /// + 2 * 0.5 = 3.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            // When maxExclusive is below minInclusive, this returns minInclusive, whereas Unity
            // swaps the two bounds. Equal bounds give minInclusive in both.
            return maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);
        }
    }
}
