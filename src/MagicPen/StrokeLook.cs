/*
 * Draws one PenManager stroke as a Unity object: pooled child line renderers plus a fill mesh, all
 * rebuilt from the stroke's segment list. The PenManager-facing methods mostly set flags and
 * timers; some also fire an effect right away. Update reads those flags each frame and rebuilds
 * the lines when needed. It then places the root transform from the stroke's offset, pivot,
 * rotation and any spin, and recolours every layer. Effects and its helpers spawn Debris particles
 * and sounds on their own countdowns. Create must be used so the stroke and sorting layer are set
 * before the first Update.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // Visual half of a Stroke: two jittered line layers (solid ink + pale sketch
    // roughness + per-color decorations) plus every effect - spawn fill, plane
    // crease, falling sparkles, melting sag, burning ember/char, frost, bomb glow.
    // Everything unity-side and purely cosmetic.
    [DefaultExecutionOrder(1000)]
    internal sealed class StrokeLook : MonoBehaviour
    {
        /// <summary>
        /// Pool of renderer triplets, one per contiguous polyline; runs beyond the count used in
        /// the latest Rebuild are disabled, never removed.
        /// </summary>
        private readonly List<Run> runs = new List<Run>();
        /// <summary>
        /// Scratch buffer shared by Shape, Zigzag and Coil; Shape clears it before each layer and
        /// the helpers only append, so it holds one layer at a time.
        /// </summary>
        private readonly List<Vector3> tmp = new List<Vector3>();
        private PenManager.Stroke st;
        /// <summary>
        /// Starts true so the first Update builds the lines.
        /// </summary>
        private bool dirty = true;
        private bool melting;
        private bool ending;
        /// <summary>
        /// Set when the last Rebuild drew a cursor preview; it forces one more Rebuild so the
        /// preview disappears the frame after drawing stops.
        /// </summary>
        private bool hadTail;
        /// <summary>
        /// t is total age and drives every oscillation; fillFlash below zero means no flash is
        /// running.
        /// </summary>
        private float t, meltT, fxT, endT, fillFlash = -1f;
        private float landShake;
        private float fuseT;
        private float trailT;
        private LineRenderer crease;
        private SpriteRenderer bombGlow;
        private SpecialLook special;
        /// <summary>
        /// Countdown to the next ember or smoke spawn; OnBurn zeroes it so the first Burning call
        /// spawns at once.
        /// </summary>
        private float burnFx;
        private float frostT;
        /// <summary>
        /// Radius of the burned area around BurnFrom, in the stroke's pivot-relative units. Update
        /// recomputes it only while burning and not melting, so it stays fixed once melting starts.
        /// </summary>
        private float burnReach;
        /// <summary>
        /// Melt progress from 0 to 1, set in Update from meltT / MeltTime.
        /// </summary>
        private float meltK;
        private bool charred;
        private Gradient grad;
        private int fx;
        /// <summary>
        /// Built lazily by Taper and shared by every instance.
        /// </summary>
        private static AnimationCurve taper;
        private Mesh fillMesh;
        private MeshRenderer fillRenderer;
        /// <summary>
        /// Progress value at which the last crack effect was spawned.
        /// </summary>
        private float crackShown;
        /// <summary>
        /// A value of -1 on this and the next timers means the animation is not running; each
        /// handler starts its timer at 0.
        /// </summary>
        private float bounceT = -1f;
        private float specialT = -1f;
        private float growT = -1f, growFrom = 1f;
        private float frozenT = -1f;

        private static readonly Color Char = new Color(0.13f, 0.08f, 0.06f);
        private static readonly Color Ember = new Color(1f, 0.5f, 0.12f);
        private static readonly Color Ice = new Color(0.72f, 0.9f, 1f);

        /// <summary>
        /// st must be assigned here before any Update, because every frame dereferences it.
        /// </summary>
        public static StrokeLook Create(PenManager.Stroke st)
        {
            var go = new GameObject("MitarelMod_PenStroke");
            var look = go.AddComponent<StrokeLook>();
            look.st = st;
            look.fx = PenFx.Layer;
            return look;
        }

        // -- events from PenManager ------------------------------------------

        public void Dirty() => dirty = true;
        public void OnFinish() => dirty = true;

        /// <summary>
        /// Restarts the special timer and attaches a SpecialLook; Update later reads its
        /// SpinDegrees, LineAlpha and tint.
        /// </summary>
        public void OnSpecial()
        {
            specialT = 0f;
            dirty = true;
            special = SpecialLook.Attach(gameObject, st);
        }

        /// <summary>
        /// charred is never cleared in this class, so after a burn the frozen look is skipped for
        /// good, and the fill and ink take char colours whenever burning or melting.
        /// </summary>
        public void OnBurn(Vector2 at) { burnFx = 0f; charred = true; }

        public void OnFrozen()
        {
            dirty = true;
            frozenT = 0f;
        }

        /// <summary>
        /// growFrom is the reciprocal of k, so the stroke starts at 1/k of its size; for k = 2 it
        /// starts at 0.5 scale. If k ≤ 0, growFrom is 1 and the animation leaves the scale
        /// unchanged.
        /// </summary>
        public void OnGrow(float k)
        {
            dirty = true;
            growT = 0f;
            growFrom = k > 0f ? 1f / k : 1f;
        }

        public void OnBounce(Vector2 foot)
        {
            bounceT = 0f;
        }

        /// <summary>
        /// Clamped to 0..1; Update uses it to whiten frozen ink.
        /// </summary>
        public float CrackLevel;

        /// <summary>
        /// CrackLevel always updates, but a crack effect spawns only after progress has risen by at
        /// least 0.15 since the last spawn. Progress 0.1 is skipped, 0.2 spawns, and the next spawn
        /// comes at 0.35 or above. Falling progress never spawns.
        /// </summary>
        public void OnCrack(float progress, Vector2 at)
        {
            CrackLevel = Mathf.Clamp01(progress);
            if (progress - crackShown < 0.15f) return;
            crackShown = progress;
            PenFx.IceCrack(at);
        }

        /// <summary>
        /// Converts the outline to world space and averages it into a centroid for the fill effect;
        /// an empty outline leaves the centroid at zero.
        /// </summary>
        public void OnFilled(bool merged)
        {
            dirty = true;
            fillFlash = 0f;
            var pts = new List<Vector2>(st.Outline.Count);
            Vector2 c = Vector2.zero;
            foreach (var p in st.Outline)
            {
                Vector2 w = (Vector2)PenManager.World(st, p);
                pts.Add(w);
                c += w;
            }
            if (pts.Count > 0) c /= pts.Count;
            PenFx.Fill(pts, c, st.Color, merged);
        }

        /// <summary>
        /// The foot is the lowest endpoint among segments that are not erased and have a body. If
        /// no segment qualifies, the landing effect is skipped, but the camera still shakes.
        /// </summary>
        public void OnLand(float speed)
        {
            landShake = 0.25f;
            Vector2 foot = Vector2.zero;
            float lowest = float.MaxValue;
            foreach (var seg in st.Segs)
            {
                if (seg.Erased || seg.Body == null) continue;
                Vector2 a = (Vector2)seg.WA, b = (Vector2)seg.WB;
                if (a.y < lowest) { lowest = a.y; foot = a; }
                if (b.y < lowest) { lowest = b.y; foot = b; }
            }
            if (lowest < float.MaxValue) PenFx.Land(foot, speed);
            // Shake is speed × 0.012, clamped to 0.05..0.3; speed 10 gives 0.12, and speed 50 is
            // capped at 0.3.
            IceVisuals.ShakeCamera(Mathf.Clamp(speed * 0.012f, 0.05f, 0.3f));
        }

        public void OnMelt(bool water)
        {
            // melting is never reset, and it changes how End and Update behave for the rest of the
            // object's life.
            melting = true;
            meltT = 0f;
        }

        /// <summary>
        /// On the next Update the object is destroyed at once if it is not melting; if it is
        /// melting, it fades out over 0.2 s first.
        /// </summary>
        public void End()
        {
            ending = true;
            endT = 0f;
        }

        // -- render layers ----------------------------------------------------

        private sealed class Run
        {
            public LineRenderer Ink, Sketch, Extra;
            public readonly List<Vector2> Base = new List<Vector2>();
            public readonly List<int> Index = new List<int>();
        }

        /// <summary>
        /// Width is 35% at the start, full from 4% to 96% of the length, and 45% at the end.
        /// </summary>
        private static AnimationCurve Taper => taper ?? (taper = new AnimationCurve(
            new Keyframe(0f, 0.35f), new Keyframe(0.04f, 1f), new Keyframe(0.96f, 1f), new Keyframe(1f, 0.45f)));

        /// <summary>
        /// Local-space positions let the lines follow the root transform's shake, spin and scale
        /// without recomputing points.
        /// </summary>
        private LineRenderer NewLine(string name, int order)
        {
            var lr = new GameObject(name).AddComponent<LineRenderer>();
            lr.transform.SetParent(transform, false);
            lr.sharedMaterial = PenArt.InkMaterial;
            lr.textureMode = LineTextureMode.Tile;
            lr.useWorldSpace = false;
            lr.sortingLayerID = fx;
            lr.sortingOrder = order;
            lr.numCornerVertices = 3;
            lr.numCapVertices = 3;
            lr.alignment = LineAlignment.View;
            return lr;
        }

        // Tiny deterministic jitter per control point (stable while the stroke
        // sits, so it never shimmers).
        private float Jitter(int i, int salt)
        {
            // Mixes the stroke id, point id and salt with multiplies, xors and shifts, then keeps
            // the low 16 bits. The result, 0..65535, is mapped to -0.5..0.5. Different salts give
            // unrelated values for the ink, sketch, zigzag and melt layers.
            int h = st.Id * unchecked((int)0x9E3779B1) ^ i * 40503 ^ salt * 97;
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
            h = (h ^ (h >> 13)) & 0xFFFF;
            return h / 65535f - 0.5f;
        }

        /// <summary>
        /// Returns the owner's session only while this stroke is in the Drawing state and is that
        /// session's current stroke; otherwise returns null.
        /// </summary>
        private PenManager.Session Drawer()
        {
            if (st.State != PenManager.State.Drawing) return null;
            var s = PenManager.FindSession(st.Owner);
            return s != null && s.Current == st ? s : null;
        }

        /// <summary>
        /// Walks the segments in order and chains them into runs. A run breaks at an erased or fill
        /// segment, or when a segment's A lies more than 0.01 units from the previous B (squared
        /// 0.0001). An A at (1,0) after a B at (1,0.005) therefore joins the same run.
        /// </summary>
        private void Rebuild()
        {
            dirty = false;
            RebuildFill();
            int used = 0;
            Run cur = null;
            Vector2 lastEnd = Vector2.zero;
            for (int i = 0; i < st.Segs.Count; i++)
            {
                var seg = st.Segs[i];
                if (seg.Erased || seg.Fill)
                {
                    cur = null;
                    continue;
                }

                Vector2 a = (Vector2)seg.A, b = (Vector2)seg.B;
                if (cur == null || (a - lastEnd).sqrMagnitude > 0.0001f)
                {
                    // The pool grows only when every existing run is already in use.
                    if (used == runs.Count) runs.Add(new Run
                    {
                        Ink = NewLine("MitarelMod_PenInk", 31),
                        Sketch = NewLine("MitarelMod_PenSketch", 32),
                        Extra = NewLine("MitarelMod_PenExtra", 30),
                    });
                    cur = runs[used++];
                    cur.Base.Clear();
                    cur.Index.Clear();
                    cur.Base.Add(a);
                    cur.Index.Add(i * 2);
                }
                cur.Base.Add(b);
                cur.Index.Add(i * 2 + 1);
                lastEnd = b;
            }

            // Spawn tail preview so the stamp shows wherever the cursor is.
            var s = Drawer();
            hadTail = false;
            if (s != null && s.Drawing && !s.Blocked)
            {
                Vector2 last = (Vector2)(s.Last - st.Offset);        // pivot-relative
                Vector2 cu = (Vector2)(s.Cursor - st.Offset);
                // The preview is added only when the cursor is more than 0.05 units from the last
                // point (squared 0.0025).
                if ((cu - last).sqrMagnitude > 0.0025f)
                {
                    // The preview extends the current run when its start matches that run's end;
                    // otherwise it opens a new run starting at the last drawn point.
                    if (cur == null || (last - lastEnd).sqrMagnitude > 0.0001f)
                    {
                        if (used == runs.Count) runs.Add(new Run
                        {
                            Ink = NewLine("MitarelMod_PenInk", 31),
                            Sketch = NewLine("MitarelMod_PenSketch", 32),
                            Extra = NewLine("MitarelMod_PenExtra", 30),
                        });
                        cur = runs[used++];
                        cur.Base.Clear();
                        cur.Index.Clear();
                        cur.Base.Add(last);
                        // The -1 ids mark preview points: they get no ink jitter and a fixed
                        // sketch seed.
                        cur.Index.Add(-1);
                    }
                    cur.Base.Add(cu);
                    cur.Index.Add(-1);
                    hadTail = true;
                }
            }

            for (int i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                // Runs left over from a longer earlier stroke are hidden, not shaped.
                bool on = i < used;
                run.Ink.enabled = run.Sketch.enabled = run.Extra.enabled = on;
                if (!on) continue;
                Shape(run);
            }
        }

        /// <summary>
        /// Produces three polylines from a run's base points, all passed through Deform so sag
        /// applies to every layer.
        /// </summary>
        private void Shape(Run run)
        {
            int n = run.Base.Count;

            // Ink (control-point jitter).
            tmp.Clear();
            for (int i = 0; i < n; i++)
            {
                Vector2 p = run.Base[i];
                Vector2 nrm = Normal(run.Base, i);
                // End points and preview points stay exact; inner points shift along the normal by
                // at most ±0.0275 (half of 0.055).
                float amp = (i == 0 || i == n - 1 || run.Index[i] < 0) ? 0f : Jitter(run.Index[i], 1);
                tmp.Add(Deform(p + nrm * (amp * 0.055f), run.Index[i]));
            }
            Set(run.Ink, tmp);

            // Sketch roughness (bigger offset + overshoot ends).
            tmp.Clear();
            for (int i = 0; i < n; i++)
            {
                Vector2 p = run.Base[i];
                Vector2 nrm = Normal(run.Base, i);
                int k = run.Index[i] < 0 ? 9999 : run.Index[i];
                // The offset ranges from 0.025 to 0.115 and is always positive, so the sketch line
                // sits on one side of the ink, along the left-hand normal.
                Vector2 q = p + nrm * (0.07f + Jitter(k, 2) * 0.09f);
                // The ends are pushed outward along the line, 0.13 past the start and 0.10 past
                // the end.
                if (i == 0 && n > 1) q += (run.Base[0] - run.Base[1]).normalized * 0.13f;
                if (i == n - 1 && n > 1) q += (run.Base[n - 1] - run.Base[n - 2]).normalized * 0.10f;
                tmp.Add(Deform(q, k));
            }
            Set(run.Sketch, tmp);

            // Extra: red = rough zigzag contour, green = downward zigzag
            // squiggle (pen-nib look), purple = coil.
            tmp.Clear();
            // Green planes get no squiggle, and any other colour leaves tmp empty, so no extra
            // line is drawn.
            if (st.Color == Ink.Red) Zigzag(run, 0.20f, 0.36f, 0f);
            else if (st.Color == Ink.Green && st.Special != Special.Plane) Zigzag(run, 0.18f, 0.12f, -0.33f);
            else if (st.Color == Ink.Purple) Coil(run, 0.32f, 0.2f);

            // The extra line is shown only if the decoration produced at least two points; runs
            // shorter than 0.1 produce none.
            bool on = tmp.Count > 1;
            run.Extra.enabled = on;
            if (on) Set(run.Extra, tmp);
        }

        private Vector2 Deform(Vector2 p, int idx)
        {
            // Without melting or burning, points pass through unchanged.
            if (!melting && !st.Burning) return p;
            // Rotating world-down by the negative stroke rotation expresses it in the local frame,
            // so sag points down on screen whatever the stroke's angle.
            Vector2 down = Quaternion.Euler(0f, 0f, -(float)st.Rotation * Mathf.Rad2Deg) * Vector2.down;
            float sag = 0f;

            if (st.Burning && burnReach > 0f)
            {
                float dist = (p - (Vector2)st.BurnFrom).magnitude;   // pivot-relative both
                // Inside the burn radius, sag is 0.06 per unit of depth, capped at 0.22; a point 2
                // units inside the front sags 0.12.
                if (dist < burnReach) sag += Mathf.Min(0.22f, (burnReach - dist) * 0.06f);
            }

            if (melting)
            {
                // w is in 0..1, so scale is 0.18..1.28. Sag grows with meltK², so at full melt
                // some points drop up to 1.28 units while others drop only 0.18.
                float w = Jitter(idx < 0 ? 977 : idx, 5) + 0.5f;
                float scale = 0.18f + 1.1f * w * w;
                sag += meltK * meltK * scale;
            }

            return p + down * sag;
        }

        /// <summary>
        /// Builds eight colour keys by sampling points evenly by index, not by distance. Points
        /// more than 0.7 inside the front flicker between char and ember. Points in the 0.7 band
        /// fade from ember to char. Points up to 1.4 ahead of the front blend toward orange by up
        /// to 70%. Melting puts every key into the flicker zone.
        /// </summary>
        private void BurnColors(Run run, Color ink, float alpha)
        {
            int n = run.Base.Count;
            if (n < 2) return;
            if (grad == null) grad = new Gradient();
            var keys = new GradientColorKey[8];
            for (int i = 0; i < 8; i++)
            {
                float u = i / 7f;
                int k = Mathf.Clamp(Mathf.RoundToInt(u * (n - 1)), 0, n - 1);
                float dist = (run.Base[k] - (Vector2)st.BurnFrom).magnitude;
                Color c;
                if (melting || dist < burnReach - 0.7f)
                {
                    // Consumed (or consuming): heat oscillation ember <-> char.
                    c = Color.Lerp(Char, Ember, 0.12f + 0.1f * Mathf.Sin(t * 9f + i));
                }
                else if (dist < burnReach)
                {
                    // With burnReach 3 and dist 2.65, g = 0.35 / 0.7 = 0.5, halfway from ember to
                    // char.
                    float g = (burnReach - dist) / 0.7f;    // 0 ember .. 1 char at the falloff
                    c = Color.Lerp(Ember, Char, g);
                }
                else
                {
                    // With burnReach 3 and dist 3.7, g = 0.5, giving a 35% orange blend.
                    float g = Mathf.Clamp01(1f - (dist - burnReach) / 1.4f);
                    c = Color.Lerp(ink, new Color(1f, 0.62f, 0.25f), g * 0.7f);
                }
                keys[i] = new GradientColorKey(c, u);
            }
            grad.SetKeys(keys, new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) });
            run.Ink.colorGradient = grad;
        }

        /// <summary>
        /// Resamples the run by arc length, with ten samples per loop and one loop per spacing.
        /// Each sample is offset on an ellipse: radius across the line, 0.55 × radius along it. A
        /// run of length 1.6 with spacing 0.32 gives 5 loops, 50 samples and 51 points.
        /// </summary>
        private void Coil(Run run, float spacing, float radius)
        {
            float len = 0f;
            for (int i = 1; i < run.Base.Count; i++) len += (run.Base[i] - run.Base[i - 1]).magnitude;
            if (len < 0.1f) return;
            int samples = Mathf.Max(1, Mathf.RoundToInt(len / spacing)) * 10;
            int seg = 1;
            float accFrom = 0f;
            for (int s = 0; s <= samples; s++)
            {
                float target = len * s / samples;
                // Targets only increase, so the segment cursor only moves forward and the whole
                // pass is linear in the number of points.
                while (seg < run.Base.Count - 1)
                {
                    float d = (run.Base[seg] - run.Base[seg - 1]).magnitude;
                    if (accFrom + d >= target) break;
                    accFrom += d;
                    seg++;
                }
                Vector2 a = run.Base[seg - 1], b = run.Base[seg];
                float d2 = (b - a).magnitude;
                Vector2 pos = d2 > 0f ? Vector2.Lerp(a, b, Mathf.Clamp01((target - accFrom) / d2)) : a;
                Vector2 dir = d2 > 0f ? (b - a) / d2 : Vector2.right;
                Vector2 perp = new Vector2(-dir.y, dir.x);
                float ang = s / 10f * Mathf.PI * 2f;
                tmp.Add(pos + perp * (Mathf.Sin(ang) * radius) + dir * (Mathf.Cos(ang) * radius * 0.55f));
            }
        }

        /// <summary>
        /// Samples round(len / spacing) points, at least two, and alternates them to either side of
        /// the line. Each amplitude is scaled by 0.8..1.2 from a jitter keyed on the sample index.
        /// Length 1.0 at spacing 0.2 gives 6 points.
        /// </summary>
        private void Zigzag(Run run, float spacing, float amp, float down)
        {
            float len = 0f;
            for (int i = 1; i < run.Base.Count; i++) len += (run.Base[i] - run.Base[i - 1]).magnitude;
            if (len < 0.1f) return;
            int samples = Mathf.Max(2, Mathf.RoundToInt(len / spacing));
            int seg = 1;
            float accFrom = 0f;
            for (int s = 0; s <= samples; s++)
            {
                float target = len * s / samples;
                while (seg < run.Base.Count - 1)
                {
                    float d = (run.Base[seg] - run.Base[seg - 1]).magnitude;
                    if (accFrom + d >= target) break;
                    accFrom += d;
                    seg++;
                }
                Vector2 a = run.Base[seg - 1], b = run.Base[seg];
                float d2 = (b - a).magnitude;
                Vector2 pos = d2 > 0f ? Vector2.Lerp(a, b, Mathf.Clamp01((target - accFrom) / d2)) : a;
                Vector2 perp = d2 > 0f ? new Vector2(-(b - a).y, (b - a).x) / d2 : Vector2.up;
                float offset = (s % 2 == 0 ? 1f : -1f) * amp * (0.8f + 0.4f * (Jitter(s, 3) + 0.5f));
                if (down != 0f)
                {
                    // With a down value set, the normal is flipped to the lower side and the
                    // zigzag centre is moved |down| units along it; -0.33 puts it 0.33 below the
                    // line.
                    if (perp.y > 0f) perp = -perp;      // nib always dips down
                    pos += perp * -down;
                }
                tmp.Add(pos + perp * offset);
            }
        }

        /// <summary>
        /// Central difference over the neighbours, clamped at the ends; returns the left-hand unit
        /// perpendicular, or up when both neighbours coincide.
        /// </summary>
        private static Vector2 Normal(List<Vector2> pts, int i)
        {
            Vector2 prev = pts[Mathf.Max(0, i - 1)];
            Vector2 next = pts[Mathf.Min(pts.Count - 1, i + 1)];
            Vector2 d = next - prev;
            float m = d.magnitude;
            return m > 0f ? new Vector2(-d.y, d.x) / m : Vector2.up;
        }

        private static void Set(LineRenderer lr, List<Vector3> pts)
        {
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
        }

        // -- frame ------------------------------------------------------------

        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;

            // A non-melting stroke is destroyed on the first Update after End; a melting one lives
            // 0.2 s more while its alpha falls to zero.
            if (ending)
            {
                endT += dt;
                if (endT > 0.2f || !melting)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            var live = Drawer();
            // burnReach = 0.6 + progress × (bounds diagonal + 2). With a diagonal of 4 at half
            // progress it is 3.6; near full progress it exceeds the diagonal, so the whole stroke
            // lies inside.
            if (st.Burning && !melting)
                burnReach = 0.6f + Mathf.Clamp01((float)(st.BurnT / PenTuning.BurnTime))
                    * (((Vector2)(st.BoundMax - st.BoundMin)).magnitude + 2f);
            // Rebuild runs every frame while drawing, burning or melting, because the preview and
            // Deform change over time.
            if (dirty || live != null || hadTail || st.Burning || melting) Rebuild();

            Vector2 pos = (Vector2)st.Offset;
            // Vertical wobble that decays linearly over 0.25 s.
            if (landShake > 0f)
            {
                landShake = Mathf.Max(0f, landShake - dt);
                pos += new Vector2(0f, Mathf.Sin(landShake * 60f) * landShake * 0.15f);
            }

            float scale = 1f;
            // Over 0.4 s the stroke dips along 1.5 damped sine periods. scale starts at 1.45 and
            // falls to 1, and it only widens the line.
            if (bounceT >= 0f)
            {
                bounceT += dt;
                float u = Mathf.Clamp01(bounceT / 0.4f);
                pos += Vector2.down * Mathf.Sin(u * Mathf.PI * 3f) * (1f - u) * 0.25f;
                scale = 1f + 0.45f * (1f - u);
                if (u >= 1f) bounceT = -1f;
            }

            // Alpha: forming green is see-through, forming red semi, ink
            // flickers in its last 1.5 s.
            Ink c = st.Color;
            float life = (float)st.Life, age = (float)st.Age;
            bool forming = st.State == PenManager.State.Drawing;
            float alpha = 1f;
            float width = (float)PenTuning.Half * (c == Ink.Green ? 2.2f : 2.05f) * scale;
            bool plane = st.Special == Special.Plane;
            bool bomb = st.Special == Special.Bomb;
            if (plane) width *= 0.6f;
            if (forming && c == Ink.Green) alpha = 0.5f;
            if (forming && c == Ink.Red) alpha = 0.75f;
            // In the last 1.5 s of life, alpha swings between 0.55 and 1. The angular frequency
            // rises from 10 to 25 as the remaining time runs out.
            if (!forming && !melting && life - age < 1.5f)
                alpha *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * (10f + (1.5f - (life - age)) * 10f)));
            if (melting)
            {
                meltT += dt;
                meltK = Mathf.Clamp01(meltT / (float)PenTuning.MeltTime);
                width *= 1f - 0.45f * meltK;
                // Width shrinks to 55% over the melt; alpha stays full until meltK 0.6, then falls
                // linearly to zero at 1.
                alpha *= meltK < 0.6f ? 1f : 1f - (meltK - 0.6f) / 0.4f;
            }
            if (ending) alpha *= 1f - endT / 0.2f;

            Vector2 pivot = (Vector2)st.Pivot;
            float degrees = (float)st.Rotation * Mathf.Rad2Deg;
            var rot = Quaternion.Euler(0f, 0f, degrees);

            // Spawn-grow: pivot-centered scale that overshoots then settles.
            float growScale = 1f;
            if (growT >= 0f)
            {
                growT += dt;
                // The curve 1 + 2.2(u−1)³ + 1.2(u−1)² is 0 at u = 0 and 1 at u = 1, so the scale
                // runs from growFrom to 1. At u = 0.5 it is 1.025, a slight overshoot.
                float u = Mathf.Clamp01(growT / (float)PenTuning.SpikeBallGrow);
                growScale = Mathf.LerpUnclamped(growFrom, 1f,
                    1f + 2.2f * Mathf.Pow(u - 1f, 3f) + 1.2f * Mathf.Pow(u - 1f, 2f));
                if (u >= 1f) growT = -1f;
            }
            // Chosen so the scaled, rotated local pivot lands at pivot + pos in world space;
            // rotation and grow both happen around the pivot.
            Vector3 origin = (Vector3)(pivot + pos) - rot * (Vector3)(pivot * growScale);

            // Special spin happens around the special's own center.
            float spin = special != null ? special.SpinDegrees : 0f;
            // The spin turns both the orientation and the position about the special's world-space
            // centre.
            if (spin != 0f)
            {
                var center = (Vector3)(Vector2)(st.SpecialCenter + st.Offset);
                var extra = Quaternion.Euler(0f, 0f, spin);
                transform.rotation = extra * rot;
                transform.position = center + extra * (origin - center);
            }
            else
            {
                transform.rotation = rot;
                transform.position = origin;
            }
            transform.localScale = Vector3.one * growScale;
            if (special != null) alpha *= special.LineAlpha;

            Color ink = PenArt.InkLine(c), sk = PenArt.InkSketch(c);
            if (special != null && special.HasTint) ink = special.Tint;

            // Frozen: crystalline blue-white look, brief snap on thaw. The
            // pressure cracks (badge windup) push the white showing through.
            if (st.Frozen && !charred)
            {
                // frozenT stays -1 unless OnFrozen ran, so snap is 0. After OnFrozen, snap starts
                // at 1 and fades over 0.4 s. The white mix is the larger of snap and 0.6 ×
                // CrackLevel.
                if (frozenT >= 0f) frozenT += dt;
                float snap = frozenT >= 0f ? Mathf.Clamp01(1f - frozenT / 0.4f) : 0f;
                ink = Color.Lerp(Color.Lerp(ink, Ice, 0.75f), Color.white, Mathf.Max(snap, CrackLevel * 0.6f));
                sk = new Color(0.95f, 0.99f, 1f);
                Frost(dt);
            }
            if (st.Burning && !melting) Burning(dt, c);

            if (bomb)     // fuse twinkles with the countdown
            {
                // ph is fuse progress from 0 to 1. The twinkle is a square wave whose angular
                // frequency rises from 9 to 49. Its mix strength grows from 0.45 to 0.95, and the
                // width swells by up to 35% while it is lit.
                float ph = Mathf.Clamp01((float)(st.SpecialAge / PenTuning.BombFuse));
                float twink = Mathf.Sin(t * (9f + 40f * ph * ph)) > 0f ? 1f : 0f;
                ink = Color.Lerp(ink, Color.Lerp(PenArt.Hot(c), Color.white, ph), twink
                                                                                  * (0.45f + 0.5f * ph));
                width *= 1f + 0.35f * ph * twink;
            }

            if (fillRenderer != null)
            {
                // The fill is tinted through a per-frame property block, at 88% of the stroke
                // alpha.
                float a = alpha * 0.88f;
                Color fc = plane ? new Color(0.98f, 0.98f, 0.95f) : ink;
                if (charred && (st.Burning || melting)) fc = Color.Lerp(ink, Char, melting ? 1f : Mathf.Clamp01((float)(st.BurnT / PenTuning.BurnTime)));
                if (st.Frozen && !charred) { a *= 0.8f; }
                if (fillFlash >= 0f)
                {
                    fillFlash += dt;
                    float u = Mathf.Clamp01(fillFlash / 0.6f);
                    // Alpha ramps in over the first 0.15 s, and the colour eases from light to its
                    // target over 0.6 s on u².
                    a *= Mathf.Clamp01(fillFlash / 0.15f);
                    // Freshly merged fill bursts white, then settles to its colour (ink, plane
                    // white or char).
                    fc = Color.Lerp(PenArt.Light(c), fc, u * u);
                    if (u >= 1f) fillFlash = -1f;
                }
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(fc.r, fc.g, fc.b, a));
                fillRenderer.SetPropertyBlock(block);
            }

            foreach (var run in runs)
            {
                if (!run.Ink.enabled) continue;
                run.Ink.widthMultiplier = width;
                run.Ink.widthCurve = Taper;
                if (charred && (st.Burning || melting))
                {
                    BurnColors(run, ink, alpha);
                }
                else
                {
                    run.Ink.startColor = run.Ink.endColor = new Color(ink.r, ink.g, ink.b, alpha);
                }
                // The sketch line uses 28% of the ink width and 70% of its alpha.
                run.Sketch.widthMultiplier = width * 0.28f;
                run.Sketch.widthCurve = Taper;
                run.Sketch.startColor = run.Sketch.endColor = new Color(sk.r, sk.g, sk.b, alpha * 0.7f);
                if (run.Extra.enabled)
                {
                    // The decoration width is fixed and ignores bounce, melt and bomb width
                    // changes; red uses the sketch colour.
                    run.Extra.widthMultiplier = c == Ink.Red ? 0.075f : 0.05f;
                    Color ex = c == Ink.Red ? sk : ink;
                    run.Extra.startColor = run.Extra.endColor = new Color(ex.r, ex.g, ex.b, alpha * (c == Ink.Red ? 0.95f : 0.6f));
                }
            }

            Effects(dt, c);
        }

        // Fill mesh follows the outline; shown while any of the ring is intact
        // (or currently forming), parents with the pivot so shake/spin
        // move it too.
        private void RebuildFill()
        {
            bool show = st.Closed && st.Triangles.Count > 0;
            if (!show)
            {
                if (fillRenderer != null) fillRenderer.enabled = false;
                return;
            }
            if (fillRenderer == null)
            {
                var go = new GameObject("MitarelMod_InkFill");
                go.transform.SetParent(transform, false);
                fillRenderer = go.AddComponent<MeshRenderer>();
                fillRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                fillRenderer.sortingLayerID = fx;
                fillRenderer.sortingOrder = 29;
                fillMesh = new Mesh { name = "Ink enclosed area" };
                go.AddComponent<MeshFilter>().sharedMesh = fillMesh;
            }
            var verts = new Vector3[st.Outline.Count];
            var cols = new Color[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = (Vector2)st.Outline[i];
                cols[i] = Color.white;
            }
            fillMesh.Clear();
            fillMesh.vertices = verts;
            fillMesh.colors = cols;
            fillMesh.triangles = st.Triangles.ToArray();
            fillMesh.RecalculateBounds();
            bool anyKept = !st.Segs.TrueForAll(s => s.Erased);
            fillRenderer.enabled = anyKept;
        }

        /// <summary>
        /// The glow is not a child of this object and is destroyed explicitly; the mesh and
        /// material are created assets, which are destroyed here as well.
        /// </summary>
        private void OnDestroy()
        {
            if (bombGlow != null) Destroy(bombGlow.gameObject);
            if (fillMesh != null) Destroy(fillMesh);
            if (fillRenderer != null) Destroy(fillRenderer.sharedMaterial);
        }

        // Embers at the burn front, smoke puffs rising off the burnt ink.
        private void Burning(float dt, Ink c)
        {
            float heat = Mathf.Clamp01((float)(st.BurnT / PenTuning.BurnTime));
            burnFx -= dt;
            if (burnFx > 0f || st.Segs.Count == 0) return;
            burnFx = 0.02f;
            Vector2 from = (Vector2)st.BurnFrom;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // Range up to count − 0.01 truncates to an index from 0 to count − 1.
                var seg = st.Segs[(int)VisualRandom.Range(0f, st.Segs.Count - 0.01f)];
                if (seg.Erased) continue;
                float dist = ((Vector2)((seg.A + seg.B) * (Fix)0.5) - from).magnitude;
                if (dist > burnReach) continue;
                Vector2 p = Vector2.Lerp((Vector2)seg.WA, (Vector2)seg.WB, VisualRandom.Range(0f, 1f));
                if (dist > burnReach - 0.9f) { PenFx.Burn(p, c, heat); return; }
                if (VisualRandom.Range(0f, 1f) >= 0.5f) return;
                var d = Debris.Spawn(IceArt.Glow, p, VisualRandom.Range(0.4f, 0.7f),
                    new Color(0.25f, 0.22f, 0.22f, 0.35f), fx, 33);
                d.Velocity = Vector2.up * VisualRandom.Range(0.8f, 1.6f);
                d.Growth = 1.3f;
                d.MaxLife = 0.6f;
                return;
            }
        }

        /// <summary>
        /// Every 0.12 s a pulsing star appears at a random point of a random segment; picking an
        /// erased segment skips that tick.
        /// </summary>
        private void Frost(float dt)
        {
            frostT -= dt;
            if (frostT > 0f || st.Segs.Count == 0) return;
            frostT = 0.12f;
            var seg = st.Segs[(int)VisualRandom.Range(0f, st.Segs.Count - 0.01f)];
            if (seg.Erased) return;
            var d = Debris.Spawn(PenArt.Star, Vector2.Lerp((Vector2)seg.WA, (Vector2)seg.WB, VisualRandom.Range(0f, 1f)),
                VisualRandom.Range(0.15f, 0.25f), new Color(1f, 1f, 1f, 0.9f), fx, 34);
            d.Pulse = true;
            d.MaxLife = 0.35f;
        }

        // -- effects ----------------------------------------------------------

        private void Effects(float dt, Ink c)
        {
            if (!melting && (st.Special == Special.Arrow || st.Special == Special.Plane || st.Special == Special.Bomb))
                SpecialEffects(dt, c);
            else if (crease != null) crease.enabled = false;

            if (melting || c != Ink.Green || st.State != PenManager.State.Falling
                || st.Special != Special.None) return;
            fxT += dt;
            if (fxT < 0.06f || st.Segs.Count == 0) return;
            fxT = 0f;
            // Range over 0..count can reach count itself, so the index is clamped.
            var seg = st.Segs[Mathf.Min(st.Segs.Count - 1, (int)VisualRandom.Range(0f, st.Segs.Count))];
            if (seg.Erased) return;
            Vector2 p = Vector2.Lerp((Vector2)seg.WA, (Vector2)seg.WB, VisualRandom.Range(0f, 1f));
            Color sk = PenArt.InkSketch(c);
            var d = Debris.Spawn(IceArt.Pixel, p + Vector2.up * VisualRandom.Range(0.5f, 0.9f), 1f,
                new Color(sk.r, sk.g, sk.b, 0.6f), fx, 28);
            d.transform.localScale = new Vector3(0.045f, VisualRandom.Range(0.4f, 0.8f), 1f);
            d.MaxLife = 0.16f;
        }

        private void SpecialEffects(float dt, Ink c)
        {
            specialT += dt;
            var special = st.Special;
            // The special's direction is rotated by the stroke rotation through complex
            // multiplication, giving a world direction.
            var dir = (Vector2)Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));
            Vector2 center = (Vector2)(st.Pivot + st.Offset);

            // Plane crease: a faint line from the nose back through the middle.
            if (special == Special.Plane) Crease(dir);
            else if (crease != null) crease.enabled = false;

            trailT -= dt;

            if (special == Special.Bomb)
            {
                // The bomb branch returns early, and trailT there paces the hiss: its interval
                // shrinks from 0.32 to 0.07 s as the fuse burns.
                float ph = Mathf.Clamp01((float)(st.SpecialAge / PenTuning.BombFuse));
                // Additive glow under the bomb, pulsing faster as it goes off.
                if (bombGlow == null)
                {
                    bombGlow = new GameObject("MitarelMod_BombGlow").AddComponent<SpriteRenderer>();
                    bombGlow.sprite = IceArt.Glow;
                    bombGlow.sharedMaterial = IceArt.DefaultSpriteMaterial;
                    bombGlow.sortingLayerID = fx;
                    bombGlow.sortingOrder = 28;
                }
                float size = Mathf.Max(1.2f, (float)(st.BoundMax.x - st.BoundMin.x));
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * (8f + 30f * ph * ph));
                bombGlow.transform.position = center;
                bombGlow.transform.localScale = Vector3.one * size * (1.7f + 0.5f * ph + 0.25f * pulse);
                var hot = PenArt.Hot(c);
                bombGlow.color = new Color(hot.r, hot.g * (1f - 0.55f * ph), hot.b * 0.4f,
                    (0.4f + 0.45f * ph) * (0.55f + 0.45f * pulse));

                // Fuse: sparks off the outline that heat up and quicken together.
                fuseT -= dt;
                if (fuseT <= 0f && st.Outline.Count > 0)
                {
                    // The spark interval shrinks from 0.09 to 0.025 s as the fuse burns.
                    fuseT = Mathf.Lerp(0.09f, 0.025f, ph);
                    var end = st.Outline[(int)(VisualRandom.Range(0f, 0.999f) * st.Outline.Count)];
                    PenFx.FuseSpark((Vector2)PenManager.World(st, end), c);
                }
                // And a hiss that speeds up with the countdown.
                if (trailT <= 0f)
                {
                    trailT = Mathf.Lerp(0.32f, 0.07f, ph);
                    PenSounds.Fuse(1f + ph * 0.8f);
                }
                return;
            }

            if (trailT > 0f) return;
            trailT = 0.035f;

            // The timer is reset before this check, so an arrow whose SpecialTime has run out is
            // checked only every 0.035 s; planes always trail.
            if (special != Special.Plane && st.SpecialTime <= Fix.Zero) return;

            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // half is half the bounds width, at least 0.6. Dashes spawn 0.8 to 1.3 × half behind
            // the centre, spread sideways by ±0.6 × half, aligned with dir and moving backward at
            // 3 units/s.
            float half = Mathf.Max(0.6f, (float)(st.BoundMax.x - st.BoundMin.x) * 0.5f);
            Vector2 lat = new Vector2(-dir.y, dir.x);

            // Thin streaking dash trailing behind the flyer.
            Vector2 p = center - dir * half * VisualRandom.Range(0.8f, 1.3f)
                      + lat * VisualRandom.Range(-half, half) * 0.6f;
            Color tint = special == Special.Plane
                ? new Color(1f, 1f, 1f, 0.7f)
                : new Color(PenArt.Light(c).r, PenArt.Light(c).g, PenArt.Light(c).b, 0.7f);
            var d = Debris.Spawn(IceArt.Pixel, p, 1f, tint, fx, 27);
            d.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            d.transform.localScale = new Vector3(VisualRandom.Range(0.5f, 1.2f), 0.045f, 1f);
            d.Velocity = -dir * 3f;
            d.MaxLife = 0.22f;
            d.FadeStart = 0.2f;
        }

        /// <summary>
        /// Works in world space: the nose is the outline point with the largest projection on dir.
        /// With the nose at (2,0) and the centroid at (0,0), the crease ends at (−1.1,0).
        /// </summary>
        private void Crease(Vector2 dir)
        {
            if (st.Outline.Count < 3) return;
            if (crease == null)
            {
                crease = NewLine("MitarelMod_PlaneCrease", 33);
                crease.useWorldSpace = true;
            }
            // Farthest outline point along dir (the nose), in world space.
            Vector2 to = Vector2.zero;
            float hi = float.MinValue;
            foreach (var p in st.Outline)
            {
                Vector2 w = (Vector2)PenManager.World(st, p);
                float d = Vector2.Dot(w, dir);
                if (d > hi) { hi = d; to = w; }
            }
            // The crease runs from the nose through the centroid and 55% past it.
            Vector2 centroid = Vector2.zero;
            foreach (var p in st.Outline) centroid += (Vector2)PenManager.World(st, p);
            centroid /= st.Outline.Count;
            Vector2 end = centroid + (centroid - to) * 0.55f;
            crease.enabled = true;
            crease.positionCount = 2;
            crease.SetPosition(0, to);
            crease.SetPosition(1, end);
            crease.widthMultiplier = 0.07f;
            var cc = PenArt.InkSketch(st.Color);
            crease.startColor = crease.endColor = new Color(cc.r, cc.g, cc.b, 0.75f);
        }
    }
}
