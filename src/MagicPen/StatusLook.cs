/*
 * Draws a per-player status overlay and keeps it matched each frame to the counters on the status
 * object passed to Create. Create builds sprite, doodle and text parts as children of this object.
 * Update eases one visibility value per status toward on or off, then places the ice cube, the
 * power halo, sparkles and countdown, and the hangover swap marker. LateUpdate runs after every
 * Update, reads the fade that Update stored in eyeFade, and parents eye overlays to the player's
 * body renderer. End starts a 0.25 second fade; the object destroys itself when that finishes or
 * when the player's slime is gone.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.Possession;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // Visual marker on a player with pen statuses. It tracks the state itself and fades
    // out over a short grace period once ended.
    //
    //   Frozen    → an ice cube fades in around the player and blinks as it thaws.
    //   Hypno     → spinning spirals pasted over the player's own eyes
    //               (EyeMask / EyeSpots).
    //   Power     → violet glow, sparkles and star eyes; a 3-2-1 countdown over the head
    //               when it is about to run out.
    //   Hangover  → the two-headed ↔ swap over their head with a draining arc.
    [DefaultExecutionOrder(1000)]
    internal sealed class StatusLook : MonoBehaviour
    {
        private static readonly Color Violet = new Color(0.58f, 0.2f, 0.86f);
        private static readonly Color VioletLight = new Color(0.86f, 0.7f, 1f);
        private static readonly Color Warn = new Color(1f, 0.28f, 0.2f);

        /// <summary>
        /// Status counters read every frame; a status counts as active while its value is above
        /// Fix.Zero.
        /// </summary>
        private PenManager.Status s;

        /// <summary>
        /// Children of this object, created once in Build and destroyed with it.
        /// </summary>
        private SpriteRenderer cube, cubeGlow, glow;
        private Doodle aura, swapTop, swapBottom, swapArc;
        /// <summary>
        /// Parallel lists: index i in each belongs to the same eye spot, so they are grown together
        /// in LateUpdate and cleared together in ClearEyes.
        /// </summary>
        private readonly List<Doodle> eyeSpirals = new List<Doodle>();
        private readonly List<Doodle> eyeStars = new List<Doodle>();
        private readonly List<SpriteRenderer> eyeStarFills = new List<SpriteRenderer>();
        private SpriteRenderer eyeWhite;
        private TextMesh count, countShadow;
        /// <summary>
        /// Shared by all instances and loaded once; if loading fails it stays null and the
        /// countdown text is never created.
        /// </summary>
        private static Font font;
        /// <summary>
        /// Body renderer the eye parts are currently parented to; when it no longer matches the
        /// player's sprite renderer, the eye parts are rebuilt.
        /// </summary>
        private SpriteRenderer eyeRen;

        private float t;
        private float endT = -1f;                    // grace fade-out when the state ends
        /// <summary>
        /// Per-status visibility from 0 to 1, eased toward its target each frame so parts fade
        /// rather than pop.
        /// </summary>
        private float frozenA, hypnoA, powerA, hangA;
        private float sparkT, trailT;
        private float eyeFade = 1f;
        /// <summary>
        /// -1 means no digit is showing; a change to a positive value plays the fuse sound once.
        /// </summary>
        private int lastCount = -1;
        /// <summary>
        /// Sorting layer IDs: fx for glows and doodles, front for the cube and eye parts.
        /// </summary>
        private int fx, front;
        /// <summary>
        /// Previous slime position, used to work out velocity for the sparkle trail.
        /// </summary>
        private Vector2 lastPos;
        private const float ArcR = 1.25f;

        public static StatusLook Create(PenManager.Status s)
        {
            // lastPos is seeded from the slime so the first velocity is not measured from the
            // origin.
            var l = new GameObject("MitarelMod_PenStatusLook").AddComponent<StatusLook>();
            l.s = s;
            var slime = s.Player?.SlimeOf();
            if (slime != null) l.lastPos = slime.transform.position;
            l.Build();
            return l;
        }

        private SpriteRenderer Make(Sprite sprite, int layer, int order)
        {
            // Parts start as Color.clear so nothing shows before the first Update sets alphas.
            var r = new GameObject("MitarelMod_PenStatusPart").AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            r.color = Color.clear;
            return r;
        }

        private Doodle D(int order, List<Vector2> path, bool closed, Color color, float width)
        {
            var d = Doodle.Create(transform, order);
            d.Set(path, closed).Style(color, width, 0f);
            return d;
        }

        /// <summary>
        /// Number of eye spots used in the last LateUpdate, or 0 while the eyes are hidden.
        /// </summary>
        internal int DebugEyes;

        private void Build()
        {
            fx = PenFx.Layer;
            front = SortingLayer.NameToID("explosion");

            glow = Make(IceArt.Glow, fx, 20);
            cubeGlow = Make(IceArt.Glow, fx, 21);
            cube = Make(PenArt.IceCube, front, 6);

            // A unit circle; Power scales it to the player's radius each frame.
            aura = D(46, DoodleShapes.Circle(1f, 26), true, Violet, 0.09f);           // scaled to radius at runtime
            swapTop = D(49, DoodleShapes.ArrowRight(1.4f, 0.38f), false, Violet, 0.14f);
            // The same arrow rotated 180 degrees, so the two arrows point opposite ways.
            swapBottom = D(49, DoodleShapes.Offset(DoodleShapes.ArrowRight(1.4f, 0.38f), Vector2.zero, 180f, 1f), false, Violet, 0.14f);
            // A full ring from 90 to 450 degrees, starting at the top; Hangover replaces its path
            // every frame.
            swapArc = D(47, DoodleShapes.Arc(ArcR, 90f, 450f, 30), false, VioletLight, 0.09f);

            // The big 3-2-1: a bold digit over the head (shadow copy behind it).
            if (font == null)
            {
                // A failed load is swallowed and font stays null, which skips the countdown text.
                try
                {
                    font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                catch
                {
                }
            }
            if (font != null)
            {
                countShadow = Text(new Color(0.15f, 0.03f, 0.05f), 51, new Vector3(0.06f, -0.06f, 0f));
                count = Text(Warn, 52, Vector3.zero);
            }
        }

        private TextMesh Text(Color c, int order, Vector3 offset)
        {
            var g = new GameObject("MitarelMod_PenStatusCount");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = offset;
            var tm = g.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = 0.22f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            // Text starts with zero alpha; Power sets the alpha only while a digit is showing.
            tm.color = new Color(c.r, c.g, c.b, 0f);
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = PenFx.Layer;
            mr.sortingOrder = order;
            return tm;
        }

        public void End()
        {
            // Unity's overloaded equality makes a destroyed instance compare as null, so this does
            // nothing after destruction; the endT check keeps repeated calls from restarting the
            // fade.
            if (this != null && endT < 0f)
            {
                endT = 0f;
            }
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            t += dt;

            var slime = s?.Player != null ? s.Player.SlimeOf() : null;
            // Losing the slime removes the overlay at once, without the grace fade.
            if (slime == null || slime.IsDestroyed)
            {
                Destroy(gameObject);
                return;
            }

            var fade = 1f;
            if (endT >= 0f)
            {
                endT += dt;
                // Linear fade over 0.25 s: for example, 0.1 s after End the fade is 1 - 0.1 / 0.25
                // = 0.6.
                fade = 1f - endT / 0.25f;
                if (fade <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            var pos = (Vector2)slime.transform.position;
            // Falls back to a radius of 0.76 when the slime has no physics component.
            var r = slime.playerPhysics != null ? (float)slime.playerPhysics.radius : 0.76f;

            var frozen = s.Frozen > Fix.Zero;
            var hypno = s.Hypno > Fix.Zero;
            var power = s.Power > Fix.Zero;
            var hang = s.Hangover > Fix.Zero;
            // The frozen look fades in at 8 per second (0.125 s) and out at 5 per second (0.2 s);
            // the other statuses use 6 per second both ways.
            frozenA = Mathf.MoveTowards(frozenA, frozen ? 1f : 0f, dt * (frozen ? 8f : 5f));
            hypnoA = Mathf.MoveTowards(hypnoA, hypno ? 1f : 0f, dt * 6f);
            powerA = Mathf.MoveTowards(powerA, power ? 1f : 0f, dt * 6f);
            hangA = Mathf.MoveTowards(hangA, hang ? 1f : 0f, dt * 6f);

            // The cube wraps the player and wobbles while it holds them.
            var shake = frozen ? Mathf.Sin(t * 40f) * 0.02f : 0f;
            cube.transform.position = pos + new Vector2(shake, 0f);
            // The cube grows from 0.9 to full size as it fades in; for example, at r = 0.76 full
            // size is 0.76 × 2.7 = 2.052.
            cube.transform.localScale = Vector3.one * r * 2.7f * (0.9f + 0.1f * frozenA);
            // Thaw end: the cube blinks as they're about to pop free.
            var frozenAlpha = frozen && s.Frozen < (Fix)0.5 ? 0.7f + 0.3f * Mathf.Abs(Mathf.Sin(t * 25f)) : 1f;
            cube.color = new Color(1f, 1f, 1f, frozenA * frozenAlpha * fade);
            cubeGlow.transform.position = pos;
            cubeGlow.transform.localScale = Vector3.one * r * 4.5f;
            cubeGlow.color = new Color(0.6f, 0.85f, 1f, 0.35f * frozenA * fade);

            // Anchor point 3.1 radii above the player's centre, shared by the countdown and the
            // hangover marker.
            var head = pos + Vector2.up * (r * 3.1f);

            // ── Power marker + countdown ─
            eyeFade = fade;                          // eye highlight rides the overall fade
            Power(dt, pos, head, r, power, fade);
            Hangover(head, hang, fade);
        }

        private void Power(float dt, Vector2 pos, Vector2 head, float r, bool power, float fade)
        {
            var left = (float)s.Power;
            // The warning phase needs power to be active and at or below PenTuning.PowerWarn, so
            // left / PowerWarn stays between 0 and 1 whenever it is used.
            var warning = power && left <= (float)PenTuning.PowerWarn;

            // Halo around the player, breathing; blinks when about to run out.
            var alpha = 1f;
            if (warning)
            {
                // Blink rate rises from 6 at the warning threshold to 18 at zero; at half the
                // threshold it is 12.
                var rate = Mathf.Lerp(18f, 6f, left / (float)PenTuning.PowerWarn);
                // Square-wave blink between full alpha and 0.25.
                alpha = Mathf.Sin(t * rate) > 0f ? 1f : 0.25f;
            }
            // Colour swings between violet and the warning red while in the warning phase.
            var baseColor = warning ? Color.Lerp(Violet, Warn, 0.5f + 0.5f * Mathf.Sin(t * 12f)) : Violet;
            glow.transform.position = pos;
            glow.transform.localScale = Vector3.one * r * (3.6f + 0.3f * Mathf.Sin(t * 10f));
            glow.color = new Color(baseColor.r, baseColor.g, baseColor.b, 0.22f * powerA * fade * alpha);
            aura.transform.position = pos;
            aura.transform.localScale = Vector3.one * r * (1.35f + 0.05f * Mathf.Sin(t * 13f));
            aura.Color = baseColor;
            aura.Alpha = 0.85f * powerA * fade * alpha;

            var countPos = head;
            // Whole seconds left, shown only in the warning phase.
            var secs = warning ? Mathf.CeilToInt(left) : -1;
            if (count != null)
            {
                if (secs != lastCount && secs > 0)
                {
                    // Pitch rises with each step: 1.2 for 3, 1.45 for 2 and 1.7 for 1.
                    PenSounds.Fuse(1.2f + (3 - secs) * 0.25f);
                }
                lastCount = secs;
                // countShadow is non-null here because Build creates it together with count.
                count.text = countShadow.text = secs > 0 ? secs.ToString() : "";
                // Settle-in pop: each new digit starts a touch bigger and eases down.
                var pop = secs > 0
                    ? 1f + 0.35f * Mathf.Clamp01(1f - (Mathf.Ceil(left) - left) * 4f) : 1f;
                count.transform.position = countPos;
                // This world position replaces the local offset that Text gave the shadow at
                // creation.
                countShadow.transform.position = countPos + new Vector2(0.08f, -0.08f);
                count.transform.localScale = countShadow.transform.localScale = Vector3.one * pop;
                count.color = new Color(Warn.r, Warn.g, Warn.b, secs > 0 ? fade : 0f);
                countShadow.color = new Color(0.15f, 0.03f, 0.05f, secs > 0 ? 0.8f * fade : 0f);
            }

            if (!power)
            {
                // lastPos keeps updating while power is off, so velocity is not measured from a
                // stale position when power returns.
                lastPos = pos;
                return;
            }

            // Violet sparkles shed while the power is up.
            trailT -= dt;
            // The floor on dt avoids dividing by zero on a zero-length frame.
            var velocity = (pos - lastPos) / Mathf.Max(0.0001f, dt);
            lastPos = pos;
            if (trailT <= 0f)
            {
                // Above 2 units per second (squared speed over 4), sparkles spawn every 0.06 s;
                // otherwise every 0.18 s.
                trailT = velocity.sqrMagnitude > 4f ? 0.06f : 0.18f;
                var b = DoodleBit.Spawn(
                    DoodleShapes.Star(5, 0.22f, 0.09f, 90f),
                    true,
                    pos + VisualRandom.InsideUnitCircle() * r,
                    1f,
                    VisualRandom.Range(0f, 1f) < 0.5f ? Violet : VioletLight,
                    0.05f, 45);
                b.Doodle.Sketch = false;
                // Sparkles drift upward and slightly against the direction of motion.
                b.Velocity = Vector2.up * 0.6f - velocity * 0.1f;
                b.Spin = VisualRandom.Range(-300f, 300f);
                b.MaxLife = 0.5f;
                b.FadeStart = 0.4f;
                // Smears only appear above 3 units per second (squared speed over 9).
                if (velocity.sqrMagnitude > 9f)
                {
                    // Moving fast leaves a short violet smear behind.
                    var back = -velocity.normalized;
                    // The smear starts one radius behind the player and is shifted sideways along
                    // the perpendicular by up to ±r.
                    var smear = DoodleBit.Spawn(
                        new List<Vector2> { Vector2.zero, back * VisualRandom.Range(0.5f, 1f) },
                        false, pos + back * r + new Vector2(-back.y, back.x) * VisualRandom.Range(-r, r),
                        1f, Violet, 0.05f, 44);
                    smear.Doodle.Sketch = false;
                    smear.MaxLife = 0.2f;
                    smear.FadeStart = 0.3f;
                }
            }
        }

        // Eye highlights pasted on the player's face at the eye spots, above all eye art:
        // an eye mask on top, spinning spirals for hypno / hangover and pulsing stars
        // while the power is up.
        private void LateUpdate()
        {
            var slime = s?.Player != null ? s.Player.SlimeOf() : null;
            var body = slime != null && !slime.IsDestroyed ? slime.GetPlayerSprite() : null;
            // The eye overlay shows at the strength of the strongest of the hypno, hangover and
            // power visibilities.
            var k = Mathf.Max(Mathf.Max(hypnoA, hangA), powerA) * eyeFade;
            var show = k > 0.01f && body != null
                       && body.enabled && body.gameObject.activeInHierarchy && body.sprite != null;

            DebugEyes = 0;
            // While hidden, the parts are kept but made invisible, so they can come back without
            // being rebuilt.
            if (!show)
            {
                if (eyeWhite != null)
                {
                    eyeWhite.enabled = false;
                }
                foreach (var d in eyeSpirals)
                {
                    d.Alpha = 0f;
                }
                foreach (var st in eyeStars)
                {
                    st.Alpha = 0f;
                }
                foreach (var sr in eyeStarFills)
                {
                    sr.enabled = false;
                }
                return;
            }

            // The eye parts are children of the body so they follow its movement; a different
            // renderer means the old parts are destroyed and new ones made.
            if (eyeRen != body)
            {
                ClearEyes();
                eyeRen = body;
                eyeWhite = new GameObject("MitarelMod_PenEyeWhite").AddComponent<SpriteRenderer>();
                eyeWhite.transform.SetParent(body.transform, false);
                eyeWhite.sharedMaterial = IceArt.DefaultSpriteMaterial;
                eyeWhite.sortingLayerID = front;
                eyeWhite.sortingOrder = 40;                 // in front of the body art (incl. eyes)
                // The layer is copied so the eye parts are drawn by the same cameras as the body.
                eyeWhite.gameObject.layer = body.gameObject.layer;
            }

            var spots = GhostSprites.EyeSpots(body.sprite);
            // The mask only shows when the sprite has eye spots.
            eyeWhite.enabled = spots != null && spots.Count > 0;
            eyeWhite.sprite = GhostSprites.EyeMask(body.sprite);
            eyeWhite.flipX = body.flipX;
            eyeWhite.transform.localPosition = new Vector3(0f, 0f, -0.3f);   // on top of the eye art
            eyeWhite.flipY = body.flipY;
            eyeWhite.maskInteraction = SpriteMaskInteraction.None;
            eyeWhite.color = new Color(1f, 1f, 1f, k);

            // Each spot supplies x and y as a local position on the sprite and z as its size.
            var n = spots != null ? spots.Count : 0;
            DebugEyes = n;
            // The lists only grow; entries beyond the current spot count are hidden in the loop
            // below.
            while (eyeSpirals.Count < n)
            {
                var d = Doodle.Create(body.transform, 41, front);
                d.Set(DoodleShapes.Spiral(0.05f, 1f, 2.6f, 40), false)
                    .Style(new Color(0.3f, 0.05f, 0.45f), 0.15f, 0f);
                d.Sketch = false;
                eyeSpirals.Add(d);
                var st = Doodle.Create(body.transform, 42, front);
                st.Set(DoodleShapes.Star(5, 1f, 0.42f, 90f), true)
                    .Style(new Color(0.22f, 0.04f, 0.35f), 0.13f, 0f);
                st.Sketch = false;
                st.BoilTime = 0.07f;
                eyeStars.Add(st);
                var sr = new GameObject("MitarelMod_PenEyeStar").AddComponent<SpriteRenderer>();
                sr.transform.SetParent(body.transform, false);
                sr.sprite = PenArt.Star5;
                sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
                sr.sortingLayerID = front;
                sr.sortingOrder = 42;
                sr.gameObject.layer = body.gameObject.layer;
                eyeStarFills.Add(sr);
                // Doodles may have child objects, so the layer is set recursively.
                SetLayer(d.transform, body.gameObject.layer);
                SetLayer(st.transform, body.gameObject.layer);
            }

            // Star colours pulse faster and turn red as the power runs out.
            var f = (float)s.Power;
            var lowPow = s.Power > Fix.Zero && f <= (float)PenTuning.PowerWarn;
            // The pulse rate goes from 9 at the warning threshold up to 22 at zero, and is a
            // steady 6 otherwise.
            var prate = lowPow ? Mathf.Lerp(22f, 9f, f / (float)PenTuning.PowerWarn) : 6f;
            var pulse = 0.5f + 0.5f * Mathf.Sin(t * prate);
            var pc = lowPow ? Color.Lerp(Warn, VioletLight, pulse) : Color.Lerp(Violet, VioletLight, pulse);
            for (var i = 0; i < eyeSpirals.Count; i++)
            {
                var on = i < n;
                var sp = eyeSpirals[i];
                var st = eyeStars[i];
                var fill = eyeStarFills[i];
                if (!on)
                {
                    sp.Alpha = st.Alpha = 0f;
                    fill.enabled = false;
                    continue;
                }

                var ep = spots[i];
                // Spot offsets are mirrored to match a flipped body; depth -0.35 sits beyond the
                // mask's -0.3, and the fill sits a further 0.01 beyond.
                var local = new Vector3(body.flipX ? -ep.x : ep.x, body.flipY ? -ep.y : ep.y, -0.35f);
                // A floor of 0.06 keeps tiny spots from producing invisible spirals.
                var radius = Mathf.Max(0.06f, ep.z * 0.85f);
                sp.transform.localPosition = st.transform.localPosition = local;
                // Spins at 720 degrees per second and reverses when flipped, so the mirrored spin
                // still looks the same.
                sp.transform.localRotation = Quaternion.Euler(0f, 0f, -t * 720f * (body.flipX ? -1f : 1f));
                sp.transform.localScale = Vector3.one * radius * 1.15f;
                sp.Alpha = Mathf.Max(hypnoA, hangA) * eyeFade;
                // Power star: only while power is up, pulsing when about to run out.
                var a = powerA * eyeFade * (lowPow ? 0.35f + 0.65f * pulse : 1f);
                var sz = Mathf.Max(0.08f, ep.z) * (1.05f + 0.15f * pulse);
                st.transform.localRotation = Quaternion.Euler(0f, 0f, t * 240f);
                st.transform.localScale = Vector3.one * sz * 1.45f;
                st.Alpha = a;
                // The fill sprite is disabled outright when nearly transparent, not just faded.
                fill.enabled = a > 0.01f;
                fill.transform.localPosition = local + new Vector3(0f, 0f, -0.01f);
                fill.transform.localRotation = st.transform.localRotation;
                fill.transform.localScale = Vector3.one * sz * 3.2f;
                fill.flipX = false;
                fill.color = new Color(pc.r, pc.g, pc.b, a);
            }
        }

        /// <summary>
        /// Sets the layer on t and, depth first, on every descendant.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (var i = 0; i < t.childCount; i++)
            {
                SetLayer(t.GetChild(i), layer);
            }
        }

        /// <summary>
        /// The eye parts are parented to the body rather than to this object, so they must be
        /// destroyed explicitly; destroying this object would not remove them.
        /// </summary>
        private void ClearEyes()
        {
            if (eyeWhite != null)
            {
                Destroy(eyeWhite.gameObject);
            }
            eyeWhite = null;
            foreach (var sp in eyeSpirals)
            {
                if (sp != null) Destroy(sp.gameObject);
            }
            foreach (var st in eyeStars)
            {
                if (st != null) Destroy(st.gameObject);
            }
            foreach (var sr in eyeStarFills)
            {
                if (sr != null) Destroy(sr.gameObject);
            }
            eyeSpirals.Clear();
            eyeStars.Clear();
            eyeStarFills.Clear();
            eyeRen = null;
        }

        /// <summary>
        /// Removes the eye parts left on the player's body when the overlay goes away.
        /// </summary>
        private void OnDestroy()
        {
            ClearEyes();
        }

        private void Hangover(Vector2 head, bool hang, float fade)
        {
            // Fraction of hangover left; the floor on HangoverTime avoids dividing by zero. For
            // example, half the time left gives frac 0.5, an arc from 90 to 270 degrees with 15
            // segments.
            var frac = Mathf.Clamp01((float)s.Hangover / Mathf.Max(0.01f, (float)PenTuning.HangoverTime));
            var tilt = Mathf.Sin(t * 9f) * 10f;
            // Lifted a little above the head.
            var h = head + Vector2.up * 0.1f;
            // The two arrows sway in opposite directions, 0.34 above and below the lifted point.
            swapTop.transform.position = h + new Vector2(Mathf.Sin(t * 6f) * 0.15f, 0.34f);
            swapTop.transform.rotation = Quaternion.Euler(0f, 0f, tilt);
            swapBottom.transform.position = h + new Vector2(-Mathf.Sin(t * 6f) * 0.15f, -0.34f);
            swapBottom.transform.rotation = Quaternion.Euler(0f, 0f, tilt);
            var c = Color.Lerp(Violet, Warn, 0.35f + 0.25f * Mathf.Sin(t * 5f));
            swapTop.Color = swapBottom.Color = c;
            swapTop.Alpha = swapBottom.Alpha = hangA * fade;
            // The ring drains as the hangover runs out.
            swapArc.transform.position = h;
            // At least 3 segments, so a nearly empty ring still forms a valid path.
            swapArc.Set(DoodleShapes.Arc(ArcR, 90f, 90f + 360f * frac, Mathf.Max(3, Mathf.RoundToInt(30f * frac))), false);
            // The ring is hidden outright once under 1% remains.
            swapArc.Alpha = (frac > 0.01f ? 0.8f : 0f) * hangA * fade;
        }
    }
}
