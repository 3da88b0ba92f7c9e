// Stand-in for the Unity engine: colours, rects, bounds, curves, gradients and Random.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Hue, saturation and value in [0, 1] to an opaque colour.</summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(V, V, V);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)h % 6;
            float f = h - (float)Math.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator /(Color c, float d) => new Color(c.r / d, c.g / d, c.b / d, c.a / d);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);

        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));

        static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct RectInt
    {
        public RectInt(int x, int y, int width, int height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }

    /// <summary>Holds its keys (a line renderer's width curve; nothing is drawn, so nothing evaluates it).</summary>
    public class AnimationCurve
    {
        readonly Keyframe[] k;

        public AnimationCurve(params Keyframe[] keys) { k = keys; }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }

        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }

        public float alpha;
        public float time;
    }

    /// <summary>Holds its colour and alpha keys (a line renderer's colours; nothing is drawn, so nothing evaluates it).</summary>
    public class Gradient
    {
        GradientColorKey[] colorKeys;
        GradientAlphaKey[] alphaKeys;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    /// <summary>Cosmetic randomness from its own generator.</summary>
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, so value stays below 1 and Range below maxInclusive. Unity's
        /// Random.value and Random.Range(float, float) can return their upper bound. This generator
        /// is unseeded and has no InitState.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        /// <summary>A float in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
