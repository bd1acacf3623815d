// Stand-in for Unity's engine (UnityEngine): colour, bounds, clock, random, application, screen, layers, events. Plain; not Unity's code.
using System;
using StandIn;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public float maxColorComponent => Mathf.Max(Mathf.Max(r, g), b);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);
        /// <summary>
        /// Equality is exact per component here, whereas Unity's Color equality is approximate and
        /// treats colours within a tiny squared distance as equal.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        Vector3 m_center, m_extents;
        public Bounds(Vector3 c, Vector3 s) { m_center = c; m_extents = s * 0.5f; }
        public Vector3 center => m_center;
        public Vector3 size => m_extents * 2f;
        public Vector3 extents => m_extents;
        public Vector3 min => m_center - m_extents;
        internal Vector3 max => m_center + m_extents;
        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
            hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            m_center = (lo + hi) * 0.5f;
            m_extents = (hi - lo) * 0.5f;
        }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    }

    public struct Rect
    {
        internal float x, y, width;
        public float height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Time
    {
        internal static float s_time, s_deltaTime, s_fixedTime, s_unscaledTime, s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixed;
        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float fixedTime => s_fixedTime;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frameCount;
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence, whereas Unity seeds its generator
        /// differently each time the player starts.
        /// </summary>
        internal static System.Random s_rng = new System.Random(12345);
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => b > a ? s_rng.Next(a, b) : a;
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        /// <summary>
        /// The exit code is ignored and only Engine.QuitRequested is raised for the host to act on,
        /// whereas Unity's Quit ends the player.
        /// </summary>
        public static void Quit(int exitCode) => Engine.QuitRequested = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed value here rather than the real display size that Unity
        /// reports.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from a fixed table here, where Unity reads them from the project's
        /// layer settings.
        /// </summary>
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
            s_names[9] = "character"; s_names[10] = "piece"; s_names[11] = "terrain"; s_names[12] = "item";
            s_names[13] = "character_net"; s_names[14] = "character_ghost"; s_names[15] = "static_solid";
            s_names[16] = "piece_nonsolid"; s_names[17] = "hitbox"; s_names[18] = "Default_small";
            s_names[19] = "character_noenv"; s_names[20] = "vehicle";
        }
        internal int m_mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_mask = i };
        public static int NameToLayer(string n) => Array.IndexOf(s_names, n);
        public static string LayerToName(int l) => l >= 0 && l < 32 ? s_names[l] ?? "" : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public enum EventType { Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }
}
