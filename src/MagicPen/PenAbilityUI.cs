/*
 * Short-lived visual effects for the pen ability, each a self-driving MonoBehaviour on its own
 * GameObject: a floating name label, a flickering lightning bolt along a path, and the look of a
 * fireball. A static factory creates each object, its child renderers and its starting state.
 * Update then animates it from an elapsed-time counter. The label and bolt destroy themselves when
 * their time runs out, while the fireball look lives until End is called. All renderers draw on
 * PenFx.Layer, with sorting orders that keep glow under core and shadow under text.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using MiraVia;
using MiraVia.Abilities;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.MagicPen
{
    // A name label that pops in, floats up and fades away.
    internal sealed class SpecialLabel : MonoBehaviour
    {
        /// <summary>
        /// Shared by all labels and loaded once, on the first Show; if loading throws, Show gives
        /// up without creating anything.
        /// </summary>
        private static Font font;
        private TextMesh text;
        private TextMesh shadow;
        /// <summary>
        /// Seconds since the label appeared; every phase of Update is derived from it.
        /// </summary>
        private float t;
        private Vector3 start;

        public static void Show(string name, Vector2 at, Ink color)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (font == null)
            {
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { return; }
            }
            var go = new GameObject("MitarelMod_PenSpecialLabel");
            go.transform.position = at;
            var inst = go.AddComponent<SpecialLabel>();
            inst.start = at;
            // The shadow is built first, in the dark variant of the ink colour, offset 0.1 down
            // and right and one sorting order below the text.
            inst.shadow = inst.Make(go.transform, name, PenArt.Dark(color), 54, new Vector3(0.1f, -0.1f, 0f));
            inst.text = inst.Make(go.transform, name, PenArt.Light(color), 55, Vector3.zero);
            // Running Update once here applies the starting scale of 0.4 and the start position
            // before the first frame renders, so the label never shows at full size on its first
            // frame.
            inst.Update();
        }

        private TextMesh Make(Transform parent, string s, Color c, int order, Vector3 offset)
        {
            var lgo = new GameObject("MitarelMod_PenLabelText");
            lgo.transform.SetParent(parent, false);
            lgo.transform.localPosition = offset;
            var tm = lgo.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = 0.16f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            tm.text = s;
            tm.color = c;
            var mr = lgo.GetComponent<MeshRenderer>();
            // The renderer takes the font's own material so the glyphs are drawn from this font's
            // texture.
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = PenFx.Layer;
            mr.sortingOrder = order;
            return tm;
        }

        private void Update()
        {
            t += Time.deltaTime;
            // surge, settle, float up, fade
            float scale = t < 0.15f ? Mathf.Lerp(0.4f, 1.15f, t / 0.15f) : Mathf.Lerp(1.15f, 1f, Mathf.Clamp01((t - 0.15f) / 0.1f));
            transform.localScale = Vector3.one * scale;
            // Rises 0.8 units per second from the spawn point, so it ends about 1 unit higher
            // after its 1.25 s life.
            transform.position = start + Vector3.up * (t * 0.8f);
            // Alpha stays 1 until 0.9 s, then falls linearly to 0 at 1.25 s; at t = 1.075 it is 1
            // − 0.175 / 0.35 = 0.5. The shadow keeps 80% of it.
            float a = 1f - Mathf.Clamp01((t - 0.9f) / 0.35f);
            if (text != null) text.color = new Color(text.color.r, text.color.g, text.color.b, a);
            if (shadow != null) shadow.color = new Color(shadow.color.r, shadow.color.g, shadow.color.b, a * 0.8f);
            // Destroyed just after the alpha reaches zero.
            if (t > 1.25f) Destroy(gameObject);
        }
    }

    // A flickering bolt along a path, fading away over its life.
    internal sealed class LightningBolt : MonoBehaviour
    {
        /// <summary>
        /// Both lines share the same points: a wide translucent glow behind (order 51) and a narrow
        /// white core in front (order 52).
        /// </summary>
        private LineRenderer glow, core;
        /// <summary>
        /// The caller's path, held by reference; Shape needs at least one point in it.
        /// </summary>
        private List<Vector2> pts;
        private float t, life, width;
        private Color color;

        public static void Create(List<Vector2> path, float width, Color color, float life)
        {
            var go = new GameObject("MitarelMod_PenLightning");
            var inst = go.AddComponent<LightningBolt>();
            inst.pts = path; inst.width = width; inst.color = color; inst.life = life;
            inst.glow = inst.Line(PenFx.Layer, 51);
            inst.core = inst.Line(PenFx.Layer, 52);
            inst.Shape();
        }

        private LineRenderer Line(int layer, int order)
        {
            var lr = new GameObject("MitarelMod_PenBoltLine").AddComponent<LineRenderer>();
            lr.transform.SetParent(transform, false);
            lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            lr.useWorldSpace = true;
            lr.sortingLayerID = layer;
            lr.sortingOrder = order;
            lr.numCornerVertices = 2;
            lr.numCapVertices = 2;
            return lr;
        }

        /// <summary>
        /// Rebuilds both lines, splitting each path segment into 3 sub-points for (Count − 1) × 3 +
        /// 1 positions; a 3-point path gives 7. Every point except the first and the appended last
        /// moves up to 0.22 units in a random direction. The ends stay pinned while the middle
        /// jitters, and each call from Update draws a new shape, which is the flicker.
        /// </summary>
        private void Shape()
        {
            int subs = 3;
            int n = (pts.Count - 1) * subs + 1;
            glow.positionCount = core.positionCount = n;
            int k = 0;
            for (int i = 0; i < pts.Count - 1; i++)
                for (int s = 0; s < subs; s++)
                {
                    var p = Vector2.Lerp(pts[i], pts[i + 1], (float)s / subs);
                    if (s > 0 || i > 0) p += VisualRandom.InsideUnitCircle() * 0.22f;
                    glow.SetPosition(k, p);
                    core.SetPosition(k, p);
                    k++;
                }
            // The loop stops at the start of the last segment, so the end point is written here
            // without jitter.
            glow.SetPosition(k, pts[pts.Count - 1]);
            core.SetPosition(k, pts[pts.Count - 1]);
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (t > life)
            {
                Destroy(gameObject);
                return;
            }
            // True about once per 0.05 s, on the frame where t crosses a multiple of 0.05. For
            // example, t = 0.052 with a 0.016 s frame leaves a remainder of 0.002, which is below
            // 0.016, so the bolt is reshaped.
            if (Mathf.Repeat(t, 0.05f) < Time.deltaTime) Shape();
            // Width and alpha shrink linearly to zero over the bolt's life; the sine pulse keeps
            // alpha between 60% and 100% of that.
            float fade = 1f - t / life;
            float pulse = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 60f));
            glow.widthMultiplier = width * 2.2f * fade;
            core.widthMultiplier = width * 0.7f * fade;
            glow.startColor = glow.endColor = new Color(color.r, color.g, color.b, 0.55f * pulse * fade);
            core.startColor = core.endColor = new Color(1f, 1f, 1f, pulse * fade);
        }
    }

    // The pen's fireball: pulsing halo and layered flames.
    internal sealed class FireballLook : MonoBehaviour
    {
        /// <summary>
        /// Simulation state that this look follows; only its Pos and Vel are read.
        /// </summary>
        private PenManager.Fireball f;
        private SpriteRenderer glow, core;
        private Doodle flame, flameIn;
        /// <summary>
        /// t drives the pulse; emberT counts down to the next ember spawn.
        /// </summary>
        private float t, emberT;

        /// <summary>
        /// Starts at the fireball's current position. Two glow sprites (orders 40 and 41) sit under
        /// two flame doodles (42 and 43), the inner flame smaller and paler.
        /// </summary>
        public static FireballLook Create(PenManager.Fireball f)
        {
            var go = new GameObject("MitarelMod_PenFireball");
            var inst = go.AddComponent<FireballLook>();
            inst.f = f;
            inst.transform.position = (Vector2)f.Pos;
            int layer = PenFx.Layer;
            inst.glow = inst.Part(IceArt.Glow, layer, 40);
            inst.core = inst.Part(IceArt.Glow, layer, 41);
            inst.flame = Doodle.Create(inst.transform, 42, -1);
            inst.flame.Set(DoodleShapes.Flame(0.9f, 0.38f, 20), true).Style(new Color(1f, 0.5f, 0.1f), 0.12f, 1f);
            inst.flameIn = Doodle.Create(inst.transform, 43, -1);
            inst.flameIn.Set(DoodleShapes.Flame(0.55f, 0.2f, 20), true).Style(new Color(1f, 0.9f, 0.4f), 0.08f, 1f);
            return inst;
        }

        private SpriteRenderer Part(Sprite sprite, int layer, int order)
        {
            var sr = new GameObject("MitarelMod_PenFireballPart").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(transform, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order;
            return sr;
        }

        // Burns out. A detonation shows too.
        public void End(bool burst)
        {
            // Unity reports a destroyed component as null, so calling End again after the object
            // is gone does nothing.
            if (this == null) return;
            if (burst)
            {
                Vector2 c = transform.position;
                var fl = Debris.Spawn(IceArt.Glow, c, 1.8f, new Color(1f, 0.5f, 0.12f, 0.8f),
                                      PenFx.Layer, 44);
                fl.Growth = 2f;
                fl.MaxLife = 0.25f;
                for (int i = 0; i < 6; i++)
                {
                    var e = Debris.Spawn(IceArt.Dot, c, VisualRandom.Range(0.08f, 0.16f),
                                         new Color(1f, 0.75f, 0.25f, 1f), PenFx.Layer, 45);
                    e.Velocity = VisualRandom.InsideUnitCircle() * 6f;
                    e.Gravity = 12f;
                    e.MaxLife = 0.4f;
                }
                PenSounds.Sizzle();
            }
            Destroy(gameObject);
        }

        private void Update()
        {
            // With no fireball to follow, the look stays frozen in place.
            if (f == null) return;
            float dt = Time.deltaTime;
            t += dt;
            var pos = (Vector2)f.Pos;
            var v = (Vector2)f.Vel;
            // Eases toward the simulated position instead of snapping. The fraction 1 − e^(−40·dt)
            // is about 0.49 at 60 fps, and it keeps the easing speed independent of frame rate.
            transform.position = Vector3.Lerp(transform.position, pos, 1f - Mathf.Exp(-dt * 40f));
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 29f);
            glow.transform.localScale = Vector3.one * (2.4f + 0.3f * pulse);
            glow.color = new Color(1f, 0.45f, 0.1f, 0.55f);
            core.transform.localScale = Vector3.one * 1.1f;
            core.color = new Color(1f, 0.95f, 0.65f, 0.95f);
            // The angle of the reversed velocity, so both flame shapes point back along the path
            // and trail the ball.
            float rot = Mathf.Atan2(-v.y, -v.x) * Mathf.Rad2Deg;
            flame.transform.localRotation = flameIn.transform.localRotation = Quaternion.Euler(0f, 0f, rot);
            flame.transform.localScale = new Vector3(1f + 0.2f * pulse, 1f, 1f);

            // At most one ember per frame, and no more often than every 0.025 s, which is about 40
            // per second at high frame rates.
            emberT -= dt;
            if (emberT > 0f) return;
            emberT = 0.025f;
            // Red-amber ash trailing behind, rising as it cools.
            var e = Debris.Spawn(IceArt.Dot, pos + VisualRandom.InsideUnitCircle() * 0.2f,
                                 VisualRandom.Range(0.07f, 0.14f),
                                 VisualRandom.Range(0f, 1f) < 0.5f ? new Color(1f, 0.55f, 0.12f) : new Color(1f, 0.85f, 0.35f),
                                 PenFx.Layer, 39);
            // Embers drift back against the direction of travel at 1–3 units/s with a slight
            // upward push, and shrink away over 0.35 s.
            e.Velocity = -v.normalized * VisualRandom.Range(1f, 3f) + Vector2.up * VisualRandom.Range(0.3f, 1.2f);
            e.MaxLife = 0.35f;
            e.Growth = -1.5f;
            // About 30% of ember spawns also leave a grey smoke puff half a unit behind the ball,
            // which rises and grows over 0.5 s.
            if (VisualRandom.Range(0f, 1f) < 0.3f)
            {
                var s = Debris.Spawn(IceArt.Glow, pos - v.normalized * 0.5f, VisualRandom.Range(0.5f, 0.8f),
                                     new Color(0.3f, 0.28f, 0.3f, 0.35f), PenFx.Layer, 38);
                s.Velocity = Vector2.up * 1.2f;
                s.Growth = 1.2f;
                s.MaxLife = 0.5f;
            }
        }
    }
}
