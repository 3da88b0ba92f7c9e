/*
 * Draws hand-sketched outlines with two child LineRenderers per Doodle: a tapered main ink line
 * and a thinner, darker "sketch" line that sits slightly off it. Callers create a Doodle through
 * Create, give it points with Set and colours with Style. Each LateUpdate may advance the seed
 * every BoilTime seconds, and whenever the doodle is dirty Rebuild pushes every point along its
 * normal by a hashed jitter, so the outline visibly "boils". DoodleBit moves a doodle like a
 * short-lived particle and destroys it when its life runs out. DoodleShapes builds local-space
 * point lists for Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MiraVia.Data;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>
    /// LateUpdate uses ink and sketch without null checks, so a Doodle has to come from Create,
    /// which builds both renderers before the first frame.
    /// </summary>
    internal sealed class Doodle : MonoBehaviour
    {
        private LineRenderer ink;
        private LineRenderer sketch;
        /// <summary>
        /// Source points in local space; Set copies them here, so the caller's list can change
        /// afterwards without affecting the drawing.
        /// </summary>
        private readonly List<Vector2> path = new List<Vector2>();
        /// <summary>
        /// Scratch buffer that Rebuild fills first for the ink and then again for the sketch line.
        /// </summary>
        private readonly List<Vector3> tmp = new List<Vector3>();
        private bool closed;
        /// <summary>
        /// Starts true so the first LateUpdate builds both lines.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Counts down to the next reseed; it starts at zero, so the very first frame reseeds at
        /// once.
        /// </summary>
        private float boilT;
        /// <summary>
        /// Input to Jitter; changing it by even one gives a completely new wobble pattern for every
        /// point.
        /// </summary>
        private int seed;

        /// <summary>
        /// Jitter returns values from -0.5 to 0.5 and the ink scales them by 2 * Wobble, so an ink
        /// point moves at most Wobble along its normal. The sketch line moves at most 1.2 * Wobble.
        /// </summary>
        public float Wobble = 0.05f;
        /// <summary>
        /// Seconds between reseeds. Zero or less stops the boil, so the line keeps one fixed
        /// wobble.
        /// </summary>
        public float BoilTime = 0.11f;
        public float Width = 0.13f;
        public Color Color = Color.white;
        public float Alpha = 1f;
        public bool Sketch = true;

        private static AnimationCurve taper;
        private static int nextSeed;
        /// <summary>
        /// Shared width curve, built on first use: 0.45 at the start, full width from 6% to 94% of
        /// the length, and 0.5 at the end. Width scales it through widthMultiplier.
        /// </summary>
        private static AnimationCurve Taper =>
            taper ?? (taper = new AnimationCurve(
                new Keyframe(0f, 0.45f), new Keyframe(0.06f, 1f),
                new Keyframe(0.94f, 1f), new Keyframe(1f, 0.5f)));

        /// <summary>
        /// True only while the ink renderer exists and some camera is rendering it.
        /// </summary>
        public bool IsVisible => ink != null && ink.isVisible;
        public bool Visible
        {
            // The sketch line turns on only when Sketch is set as well. LateUpdate also copies the
            // ink's enabled state onto the sketch every frame.
            set
            {
                if (ink != null) ink.enabled = value;
                if (sketch != null) sketch.enabled = value && Sketch;
            }
        }

        /// <summary>
        /// A layer below zero means PenFx.Layer. The sketch line sorts one above the ink so it
        /// draws on top.
        /// </summary>
        public static Doodle Create(Transform parent, int order, int layer = -1)
        {
            GameObject go = new GameObject("MitarelMod_PenDoodle");
            if (parent != null) go.transform.SetParent(parent, false);
            Doodle d = go.AddComponent<Doodle>();
            d.ink = d.Line("MitarelMod_DoodleInk", layer < 0 ? PenFx.Layer : layer, order);
            d.sketch = d.Line("MitarelMod_DoodleSketch", layer < 0 ? PenFx.Layer : layer, order + 1);
            // The shared counter moves forward by 7919 for each doodle, so doodles made one after
            // another start from different seeds.
            d.seed = nextSeed = nextSeed + 7919;
            return d;
        }

        /// <summary>
        /// Positions are local to the doodle, so moving, rotating or scaling the doodle's transform
        /// carries both lines along; DoodleBit depends on this.
        /// </summary>
        private LineRenderer Line(string name, int layer, int order)
        {
            LineRenderer l = new GameObject(name).AddComponent<LineRenderer>();
            l.transform.SetParent(transform, false);
            l.sharedMaterial = PenArt.InkMaterial;
            l.textureMode = LineTextureMode.Tile;
            l.useWorldSpace = false;
            l.sortingLayerID = layer;
            l.sortingOrder = order;
            l.numCornerVertices = 2;
            l.numCapVertices = 2;
            l.alignment = LineAlignment.View;
            l.widthCurve = Taper;
            return l;
        }

        /// <summary>
        /// Passing null leaves the path empty, and Rebuild then clears both lines. Returns this so
        /// Style can be chained after it.
        /// </summary>
        public Doodle Set(IList<Vector2> points, bool loop)
        {
            path.Clear();
            if (points != null) path.AddRange(points);
            closed = loop;
            dirty = true;
            return this;
        }

        public Doodle Style(Color color, float width, float alpha = 1f)
        {
            Color = color; Width = width; Alpha = alpha;
            return this;
        }

        /// <summary>
        /// Deterministic hash of seed, point index and salt. The low 16 bits give a from 0 to
        /// 65535, which maps to -0.5 through 0.5. Salt 1 is used for the ink and salt 2 for the
        /// sketch, so the two lines wobble independently.
        /// </summary>
        private float Jitter(int i, int salt)
        {
            uint h = (uint)(seed * unchecked((int)0x9E3779B1) ^ i * 40503 ^ salt * 97);
            h = (h ^ (h >> 15)) * 0x85EBCA77u;
            int a = (int)((h ^ (h >> 13)) & 0xFFFF);
            return a / 65535f - 0.5f;
        }

        private void LateUpdate()
        {
            // With BoilTime 0.11 at 60 frames per second (dt about 0.0167), boilT reaches zero on
            // the seventh frame, so the shape is redrawn roughly every seven frames.
            if (BoilTime > 0f)
            {
                boilT -= Time.deltaTime;
                if (boilT <= 0f) { boilT = BoilTime; seed++; dirty = true; }
            }
            if (dirty) Rebuild();
            // Alpha multiplies the colour's own alpha; DoodleBit lowers Alpha to fade the doodle
            // out.
            Color c = new Color(Color.r, Color.g, Color.b, Color.a * Alpha);
            ink.widthMultiplier = Width;
            ink.startColor = ink.endColor = c;
            // Keeping the sketch tied to the ink means Visible = false hides both lines, and a
            // change to Sketch takes effect on the next frame.
            sketch.enabled = ink.enabled && Sketch;
            sketch.widthMultiplier = Width * 0.32f;
            // The sketch colour is the ink colour moved 45% toward black, at 75% of the ink's
            // alpha.
            Color shade = Color.Lerp(Color, Color.black, 0.45f);
            sketch.startColor = sketch.endColor = new Color(shade.r, shade.g, shade.b, c.a * 0.75f);
        }

        private void Rebuild()
        {
            dirty = false;
            int count = path.Count;
            // Fewer than two points cannot form a segment, so both lines are cleared.
            if (count < 2) { ink.positionCount = sketch.positionCount = 0; return; }
            tmp.Clear();
            // For a closed path k runs up to count and k % count wraps back to point 0, giving
            // count + 1 positions so the line ends where it began. An open path gives exactly
            // count positions.
            for (int k = 0; k <= (closed ? count : count - 1); k++)
            {
                int i = k % count;
                Vector2 p = path[i];
                tmp.Add(p + Normal(i) * (Jitter(i, 1) * 2f * Wobble));
            }
            Set(ink, tmp);
            tmp.Clear();
            for (int k = 0; k <= (closed ? count : count - 1); k++)
            {
                int i = k % count;
                // The sketch sits Width * 0.3 to one side of the ink; with Width 0.13 that is
                // 0.039, plus its own jitter.
                Vector2 p = path[i] + Normal(i) * (Width * 0.3f + Jitter(i, 2) * 2.4f * Wobble);
                // On open paths the sketch overshoots the first point by 0.6 * Width backwards and
                // the last point by 0.5 * Width forwards (0.078 and 0.065 for Width 0.13). If the
                // two end points coincide, the normalized direction is zero and there is no
                // overshoot.
                if (!closed && k == 0) p += (path[0] - path[1]).normalized * Width * 0.6f;
                if (!closed && k == count - 1) p += (path[count - 1] - path[count - 2]).normalized * Width * 0.5f;
                tmp.Add(p);
            }
            Set(sketch, tmp);
        }

        /// <summary>
        /// Turns the direction from the previous point to the next point a quarter turn to the
        /// left. Open ends use the one-sided difference. For prev (0,0) and next (2,0) the result
        /// is (0,1). If the neighbours coincide, it falls back to straight up.
        /// </summary>
        private Vector2 Normal(int i)
        {
            int n = path.Count;
            Vector2 prev = closed ? path[(i - 1 + n) % n] : path[Mathf.Max(0, i - 1)];
            Vector2 next = closed ? path[(i + 1) % n] : path[Mathf.Min(n - 1, i + 1)];
            Vector2 d = next - prev;
            float m = d.magnitude;
            if (m <= 0f) return Vector2.up;
            return new Vector2(-d.y, d.x) / m;
        }

        private static void Set(LineRenderer lr, List<Vector3> pts)
        {
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
        }
    }

    /// <summary>
    /// A one-shot particle wrapped around a Doodle on the same GameObject; once Life reaches
    /// MaxLife the whole object is destroyed.
    /// </summary>
    internal sealed class DoodleBit : MonoBehaviour
    {
        public Doodle Doodle;
        public Vector2 Velocity;
        public float Gravity;
        public float Spin;
        public float Growth;
        public float Drag;
        public float Life;
        public float MaxLife = 0.6f;
        public float FadeStart = 0.5f;
        public float PopIn;
        private float baseScale = 1f;

        /// <summary>
        /// The doodle has no parent and is placed at the world point at. The scale is kept in
        /// baseScale, so growth and pop-in multiply it rather than build on each other.
        /// </summary>
        public static DoodleBit Spawn(IList<Vector2> points, bool closed, Vector2 at,
            float scale, Color color, float width, int order = 45)
        {
            Doodle d = Doodle.Create(null, order);
            d.Set(points, closed).Style(color, width, 1f);
            d.transform.position = at;
            d.transform.localScale = Vector3.one * scale;
            DoodleBit b = d.gameObject.AddComponent<DoodleBit>();
            b.Doodle = d;
            b.baseScale = scale;
            return b;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Life += dt;
            // The object is destroyed before it moves, so the final frame does no work.
            if (Life >= MaxLife) { Destroy(gameObject); return; }
            Velocity += Vector2.down * Gravity * dt;
            // Exponential drag is independent of frame rate: after one second the speed is
            // multiplied by e^-Drag.
            if (Drag > 0f) Velocity *= Mathf.Exp(-Drag * dt);
            transform.position += (Vector3)(Velocity * dt);
            transform.Rotate(0f, 0f, Spin * dt);
            // Growth is applied as e^(Growth * Life), so a negative Growth shrinks the doodle over
            // time.
            float grow = Growth != 0f ? Mathf.Exp(Growth * Life) : 1f;
            float pop = PopIn > 0f ? Mathf.Clamp01(Life / PopIn) : 1f;
            // Ease-out: halfway through PopIn the raw value 0.5 becomes 0.75 of full size.
            pop = pop < 1f ? 1f - (1f - pop) * (1f - pop) : 1f;
            transform.localScale = Vector3.one * baseScale * grow * pop;
            float t = Life / MaxLife;
            // With MaxLife 0.6 and FadeStart 0.5, Life 0.45 gives t = 0.75 and alpha 1 - 0.25 /
            // 0.5 = 0.5. The 0.001 floor avoids dividing by zero when FadeStart is 1.
            Doodle.Alpha = t > FadeStart ? 1f - (t - FadeStart) / Mathf.Max(0.001f, 1f - FadeStart) : 1f;
        }
    }

    /// <summary>
    /// Every shape is centred on the origin. Closed shapes do not repeat their first point, because
    /// Doodle closes the loop itself. Arc and Spiral are open and include both ends.
    /// </summary>
    internal static class DoodleShapes
    {
        public static List<Vector2> Circle(float r, int n = 28) => Ellipse(r, r, n);

        /// <summary>
        /// n points, counter-clockwise, starting at (rx, 0).
        /// </summary>
        public static List<Vector2> Ellipse(float rx, float ry, int n = 28)
        {
            List<Vector2> pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                float t = i * Mathf.PI * 2f / n;
                pts.Add(new Vector2(Mathf.Cos(t) * rx, Mathf.Sin(t) * ry));
            }
            return pts;
        }

        /// <summary>
        /// n + 1 points from fromDeg to toDeg inclusive; if toDeg is smaller than fromDeg the arc
        /// runs clockwise.
        /// </summary>
        public static List<Vector2> Arc(float r, float fromDeg, float toDeg, int n = 24)
        {
            List<Vector2> pts = new List<Vector2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                float t = Mathf.Lerp(fromDeg, toDeg, i / (float)n) * Mathf.Deg2Rad;
                pts.Add(new Vector2(Mathf.Cos(t) * r, Mathf.Sin(t) * r));
            }
            return pts;
        }

        /// <summary>
        /// Alternates outer and inner radii 180 / points degrees apart; five points give ten
        /// vertices 36 degrees apart. rotDeg 90 puts the first tip straight up.
        /// </summary>
        public static List<Vector2> Star(int points, float outer, float inner, float rotDeg = 90f)
        {
            List<Vector2> pts = new List<Vector2>(points * 2);
            for (int i = 0; i < points * 2; i++)
            {
                float a = (rotDeg + i * 180f / points) * Mathf.Deg2Rad;
                float r = i % 2 == 0 ? outer : inner;
                pts.Add(new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
            }
            return pts;
        }

        public static List<Vector2> Sparkle(float r) => Star(4, r, r * 0.28f, 90f);

        public static List<Vector2> Spiral(float r0, float r1, float turns, int n = 48)
        {
            List<Vector2> pts = new List<Vector2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                float u = i / (float)n;
                float t = u * turns * Mathf.PI * 2f;
                float r = Mathf.Lerp(r0, r1, u);
                pts.Add(new Vector2(Mathf.Cos(t) * r, Mathf.Sin(t) * r));
            }
            return pts;
        }

        /// <summary>
        /// Figure-eight that crosses the origin where sin(a) is ±1; its height is ry times 2 sin(a)
        /// cos(a) / (1 + sin²(a)).
        /// </summary>
        public static List<Vector2> Infinity(float rx, float ry, int n = 40)
        {
            List<Vector2> pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float s = Mathf.Sin(a);
                float den = 1f + s * s;
                pts.Add(new Vector2(rx * Mathf.Cos(a) / den, ry * 2f * s * Mathf.Cos(a) / den));
            }
            return pts;
        }

        /// <summary>
        /// Open polyline: the shaft, then up to one barb, back to the tip, and down to the other
        /// barb, so both barbs are drawn in one stroke.
        /// </summary>
        public static List<Vector2> ArrowRight(float len, float head)
        {
            float h = len * 0.5f;
            return new List<Vector2>
            {
                new Vector2(-h, 0f), new Vector2(h, 0f),
                new Vector2(h - head, head * 0.8f), new Vector2(h, 0f), new Vector2(h - head, -head * 0.8f),
            };
        }

        /// <summary>
        /// Each point is scaled first, then rotated about the origin, then shifted; the result is a
        /// new list.
        /// </summary>
        public static List<Vector2> Offset(List<Vector2> pts, Vector2 by, float rotDeg = 0f, float scale = 1f)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, rotDeg);
            List<Vector2> o = new List<Vector2>(pts.Count);
            foreach (Vector2 p in pts) o.Add((Vector2)(q * (Vector3)(p * scale)) + by);
            return o;
        }

        // A flame: long and pointed forward, round behind.
        public static List<Vector2> Flame(float len, float w, int n = 20)
        {
            List<Vector2> pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float x = Mathf.Cos(a), y = Mathf.Sin(a);
                float px = x >= 0f ? x * len : x * w;
                // The back half is a half-ellipse of depth w. In the front half the height is
                // squeezed by (1 - x)^0.8, which reaches zero at the tip x = 1, where the length
                // is len.
                float py = y * w * (x >= 0f ? Mathf.Pow(1f - x, 0.8f) : 1f);
                pts.Add(new Vector2(px, py));
            }
            return pts;
        }
    }
}
