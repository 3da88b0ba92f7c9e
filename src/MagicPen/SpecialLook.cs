/*
 * Draws and animates the extra visuals for a pen stroke's special on top of the stroke's own line.
 * Attach records the stroke and two sorting layers, then Build creates sprites, doodles and for
 * one special a line renderer, chosen by the stroke's current special. Update rebuilds them when
 * the special changes, then places, scales and colours each piece by its index in creation order
 * and spawns short-lived Debris and DoodleBit effects on countdown timers. Some sprites are
 * mirrored: a doodle copies the sprite's transform and colour each frame and the sprite itself is
 * hidden. LineAlpha, SpinDegrees, HasTint and Tint are reset and rewritten each frame for other
 * code to read.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>
    /// The power-up's own art over a charged drawing: what each special does, shown with
    /// sprites, doodles and the pooled <see cref="Debris"/>. Every piece is destroyed along
    /// with this component.
    /// </summary>
    internal sealed class SpecialLook : MonoBehaviour
    {
        /// <summary>
        /// The stroke this art follows; Update does nothing while it is null, so the component
        /// stays idle until Attach has run.
        /// </summary>
        private PenManager.Stroke st;
        /// <summary>
        /// The special the current pieces were built for. Update compares it with the stroke's
        /// special and rebuilds on any mismatch, so the index-based lookups in Update always match
        /// what Build created.
        /// </summary>
        private Special built;
        /// <summary>
        /// Sorting layer IDs: fx is the pen effects layer and front is the "explosion" layer, used
        /// by the bubble's skin so it sorts in front.
        /// </summary>
        private int fx, front;
        /// <summary>
        /// t is seconds since the component began updating and drives every animation; emitT and
        /// ringT count down by the frame time and, once at or below zero, a case resets them to its
        /// own interval and spawns an effect. Both timers are shared by all specials, so a switch
        /// inherits whatever countdown was left.
        /// </summary>
        private float t, emitT, ringT;
        /// <summary>
        /// Sprites in creation order; Update reaches each one by a fixed index, so the order of
        /// Part calls in Build is part of the contract.
        /// </summary>
        private readonly List<SpriteRenderer> parts = new List<SpriteRenderer>();
        /// <summary>
        /// Doodles in creation order, including mirror doodles; as with parts, Update addresses
        /// them by index.
        /// </summary>
        private readonly List<Doodle> doodles = new List<Doodle>();
        /// Each sprite's transform is copied onto its doodle every frame.
        private readonly List<KeyValuePair<SpriteRenderer, Doodle>> mirrors
            = new List<KeyValuePair<SpriteRenderer, Doodle>>();
        /// <summary>
        /// Only the Lift special creates this; it is null for every other special.
        /// </summary>
        private LineRenderer rail;
        /// <summary>
        /// The coaster cart's distance along the track, kept between frames and wrapped to the
        /// track length.
        /// </summary>
        private float cartS;
        /// <summary>How much of the stroke's own pen line shows through the stand-in.</summary>
        public float LineAlpha = 1f;
        /// <summary>How far the special turned the stand-in this frame, in degrees.</summary>
        public float SpinDegrees;
        /// <summary>Where the exit door was drawn, for the debug overlay.</summary>
        internal static Vector2 DebugPortalExitDrawn;
        /// <summary>Whether the drawn lines get a tint this frame.</summary>
        public bool HasTint;
        /// <summary>The tint for the drawn lines when <see cref="HasTint"/> is set.</summary>
        public Color Tint;

        /// <summary>
        /// Reuses a SpecialLook already on the host or adds one, so calling Attach twice on the
        /// same object rebuilds one component rather than stacking two. Clear runs before Build so
        /// pieces from the previous stroke or special are destroyed first; t is left as it was.
        /// </summary>
        public static SpecialLook Attach(GameObject host, PenManager.Stroke st)
        {
            // Needed before Build, which reads fx for most pieces.
            var a = host.GetComponent<SpecialLook>() ?? host.AddComponent<SpecialLook>();
            a.st = st;
            a.fx = PenFx.Layer;
            // Needed before Build, which reads front for the bubble pieces.
            a.front = SortingLayer.NameToID("explosion");
            a.Clear();
            a.Build();
            return a;
        }

        // ---- the pieces --------------------------------------------------

        private SpriteRenderer Part(Sprite sprite, int layer, int order)
        {
            // Each piece is its own root GameObject, not a child of the host, so Update sets its
            // world position directly every frame.
            var m = new GameObject("MitarelMod_PenSpecialPart").AddComponent<SpriteRenderer>();
            m.sprite = sprite;
            m.sharedMaterial = IceArt.DefaultSpriteMaterial;
            m.sortingLayerID = layer;
            m.sortingOrder = order;
            // Starts fully transparent so the piece stays invisible until the first Update gives
            // it a colour.
            m.color = Color.clear;
            // The return value is for chaining; callers in Build rely on the list index instead.
            parts.Add(m);
            return m;
        }

        /// <summary>
        /// Adds a free doodle with its final colour and width; Update later moves it and sets its
        /// Alpha. The creation order across D and Sketch calls decides its index in doodles.
        /// </summary>
        private Doodle D(int order, List<Vector2> path, bool closed, Color color, float width)
        {
            // Passes -1 as the layer, unlike Sketch, which forwards its layer argument.
            var d = Doodle.Create(null, order, -1);
            d.Set(path, closed).Style(color, width, 0f);
            doodles.Add(d);
            return d;
        }

        /// <summary>
        /// Draws a white outline that stands in for the sprite at index part. The sprite must
        /// already exist, since parts[part] is read here; each frame Update copies the sprite's
        /// transform and tint onto this doodle and disables the sprite.
        /// </summary>
        private void Sketch(int part, List<Vector2> path, bool closed, float width, int order, int layer = -1)
        {
            var d = Doodle.Create(null, order, layer);
            // White so that the colour copied from the sprite in Update is what shows.
            d.Set(path, closed).Style(Color.white, width, 0f);
            doodles.Add(d);
            mirrors.Add(new KeyValuePair<SpriteRenderer, Doodle>(parts[part], d));
        }

        /// A chevron path pointing right.
        private static List<Vector2> Chevron()
        {
            // An open three-point path, 0.42 wide and 0.64 tall, with its tip at x = 0.12.
            return new List<Vector2>
            {
                new Vector2(-0.3f, -0.32f), new Vector2(0.12f, 0f), new Vector2(-0.3f, 0.32f)
            };
        }
        /// <summary>
        /// Destroys every piece and empties the lists. mirrors is emptied first so no pair points
        /// at a destroyed sprite; the null checks skip objects Unity has already destroyed, for
        /// example when the scene unloads first.
        /// </summary>
        private void Clear()
        {
            mirrors.Clear();
            foreach (var p in parts) if (p != null) Destroy(p.gameObject);
            parts.Clear();
            foreach (var d in doodles) if (d != null) Destroy(d.gameObject);
            doodles.Clear();
            if (rail != null) Destroy(rail.gameObject);
            rail = null;
        }

        /// <summary>
        /// Without this the root-level pieces would outlive the component, since none of them is
        /// parented to the host.
        /// </summary>
        private void OnDestroy() { Clear(); }

        /// <summary>
        /// Creates the pieces for the stroke's current special. The order of calls in each case
        /// fixes the indices Update uses for that same case, so adding, removing or reordering a
        /// piece here means changing the matching Update case too.
        /// </summary>
        private void Build()
        {
            // Recorded before the switch so Update can detect a later change of special.
            built = st.Special;
            // Wave creates nothing here; its look is a tint plus spawned effects, so its Update
            // branch touches no list.
            switch (st.Special)
            {
                case Special.Lift:
                    // A wind rail along the push: two wisps stream along it.
                    rail = new GameObject("MitarelMod_PenLiftRail").AddComponent<LineRenderer>();
                    rail.sharedMaterial = IceArt.DefaultSpriteMaterial; rail.sortingLayerID = fx;
                    rail.sortingOrder = 26; rail.positionCount = 2; rail.numCapVertices = 3;
                    // parts 0 and 1 are the two wisps; the sketches below mirror them as arrow
                    // outlines.
                    Part(PenArt.RightArrow, fx, 34);
                    Part(PenArt.RightArrow, fx, 34);
                    Sketch(0, DoodleShapes.ArrowRight(0.8f, 0.28f), false, 0.09f, 34);
                    Sketch(1, DoodleShapes.ArrowRight(0.8f, 0.28f), false, 0.09f, 34);
                    break;
                case Special.Bubble:
                    // parts indices 0 to 4; the sketches mirror parts 1, 2 and 3 on the front
                    // layer, so only the glass at index 0 and the small highlight at index 4 show
                    // as sprites.
                    Part(PenArt.Disc, fx, 25);                // the glass showing through
                    Part(PenArt.Ring, front, 3);              // the skin
                    Part(PenArt.Ring, front, 4);              // an inner echo
                    Part(PenArt.Gloss, front, 5);
                    Part(PenArt.Disc, front, 5);
                    // Mirrors the skin as a 30-point closed circle.
                    Sketch(1, DoodleShapes.Circle(0.46f, 30), true, 0.12f, 3, front);
                    // Mirrors the inner echo as an open arc.
                    Sketch(2, DoodleShapes.Arc(0.43f, 20f, 150f, 16), false, 0.07f, 4, front);
                    // Mirrors the gloss as a shallow open chevron.
                    Sketch(3, new List<Vector2> { new Vector2(-0.42f, 0f), new Vector2(0f, 0.16f), new Vector2(0.42f, 0f) },
                        false, 0.08f, 5, front);
                    break;
                case Special.Portal:
                    // Two gates, each a glowing mouth, a dark hole and three rims.
                    float hw = (float)PenTuning.PortalDoorHalfW, hh = (float)PenTuning.PortalDoorHalfH;
                    // Per gate: parts 2g (glow) and 2g+1 (hole); doodles 3g, 3g+1 and 3g+2 as
                    // outer rim, inner rim and spiral. Update relies on exactly this pattern.
                    for (int g = 0; g < 2; g++)
                    {
                        Part(IceArt.Glow, fx, 23);
                        Part(PenArt.Disc, fx, 24);
                        D(34, DoodleShapes.Ellipse(hw, hh, 30), true, PenArt.InkLine(Ink.Blue), 0.15f);
                        D(36, DoodleShapes.Ellipse(hw * 0.82f, hh * 0.86f, 26), true, PenArt.Light(Ink.Blue), 0.07f);
                        // The spiral's outer radius is 0.75 of the smaller half-extent so it stays
                        // inside both rims.
                        D(35, DoodleShapes.Spiral(0.05f, Mathf.Min(hw, hh) * 0.75f, 2.4f, 40), false, PenArt.Light(Ink.Blue), 0.08f);
                    }
                    break;
                case Special.Snowflake:
                    // One glow at parts[0]; Update also tints the line and spawns flakes and
                    // rings.
                    Part(IceArt.Glow, fx, 24);
                    break;
                case Special.Bowling:
                    // Three pins and a shine, tinted with the ink's dark tone.
                    Part(PenArt.Disc, fx, 35);
                    Part(PenArt.Disc, fx, 35);
                    Part(PenArt.Disc, fx, 35);
                    Part(PenArt.Gloss, fx, 36);
                    break;
                case Special.Tornado:
                    // Stacked bands forming a funnel, plus two arcs climbing it.
                    for (int n = 0; n < 6; n++)
                        D(30 + n, DoodleShapes.Ellipse(1f, 0.28f, 22), true,
                            n % 2 == 0 ? PenArt.InkLine(Ink.Green) : PenArt.Light(Ink.Green), 0.1f);
                    for (int d = 0; d < 2; d++) D(37 + d, DoodleShapes.Arc(1f, 200f, 340f, 16), false, PenArt.InkLine(Ink.Green), 0.08f);
                    Part(IceArt.Glow, fx, 24);
                    break;
                case Special.Shuriken:
                    // A glow round the body while it spins.
                    Part(PenArt.Ring, fx, 27);
                    Sketch(0, DoodleShapes.Circle(0.46f, 24), true, 0.06f, 27);
                    break;
                // These five share a glow at parts[0], animated in TickGlowing.
                case Special.SpikeBall:
                case Special.RedArrow:
                case Special.Launcher:
                case Special.BouncyBall:
                case Special.SuperSpring:
                    Part(IceArt.Glow, fx, 24);
                    // Only the Launcher goes on to add its two chevrons, at parts 1 and 2, each
                    // mirrored by a chevron sketch.
                    if (st.Special != Special.Launcher) break;
                    Part(PenArt.SpecialIcon(Special.Launcher), fx, 34);
                    Part(PenArt.SpecialIcon(Special.Launcher), fx, 34);
                    Sketch(1, Chevron(), false, 0.1f, 34);
                    Sketch(2, Chevron(), false, 0.1f, 34);
                    break;
                case Special.Lightning:
                    // parts[0] is the impact glow; parts[1], the ring, is mirrored by a circle
                    // sketch.
                    Part(IceArt.Glow, fx, 24);
                    Part(PenArt.Ring, fx, 34);
                    Sketch(1, DoodleShapes.Circle(0.46f, 28), true, 0.1f, 34);
                    break;
                case Special.Vortex:
                    // Sketch index 2 mirrors the whirl sprite.
                    Part(IceArt.Glow, fx, 24);                 // the field's reach
                    Part(PenArt.Disc, fx, 25);                 // the dark core
                    Part(PenArt.Spiral, fx, 33);               // the whirl
                    Sketch(2, DoodleShapes.Spiral(0.03f, 0.45f, 2.6f, 48), false, 0.1f, 33);
                    break;
                case Special.Hypno:
                    // parts[0] is the halo, parts[1] the swirl, mirrored by the spiral sketch.
                    Part(IceArt.Glow, fx, 24);
                    Part(PenArt.Spiral, fx, 33);
                    Sketch(1, DoodleShapes.Spiral(0.03f, 0.45f, 2.6f, 48), false, 0.1f, 33);
                    break;
                case Special.PowerStar:
                    Part(IceArt.Glow, fx, 24);                 // the aura
                    // doodles[0] is the star; doodles 1 to 4 are the orbit sparkles.
                    D(35, DoodleShapes.Star(5, 1f, 0.42f, 90f), true, PenArt.Light(Ink.Purple), 0.08f);
                    for (int i = 0; i < 4; i++)                // orbit sparkles
                        D(36 + i, DoodleShapes.Sparkle(0.32f),
                            true, PenArt.InkLine(Ink.Purple), 0.07f);
                    break;
                case Special.Blizzard:
                    // Flakes drift along the track.
                    Part(IceArt.Glow, fx, 22);
                    // Eight flakes; the Update branch loops over doodles.Count, so this count sets
                    // how many travel the track.
                    for (int i = 0; i < 8; i++)
                        D(37, DoodleShapes.Star(6, 0.22f, 0.07f, 90f), true,
                            i % 2 == 0 ? Color.white : PenArt.Light(Ink.Blue), 0.05f);
                    break;
                case Special.Snake:
                    // Two eyes with pupils and a forked tongue.
                    for (int i = 0; i < 2; i++) D(44, DoodleShapes.Circle(0.14f, 10), true, Color.white, 0.09f);
                    for (int i = 0; i < 2; i++)
                        D(45, DoodleShapes.Circle(0.04f, 6), true, new Color(0.05f, 0.05f, 0.05f), 0.08f);
                    D(43, new List<Vector2> { Vector2.zero, new Vector2(0.35f, 0f), new Vector2(0.5f, 0.1f),
                        new Vector2(0.35f, 0f), new Vector2(0.5f, -0.1f) },
                        false, new Color(0.9f, 0.15f, 0.2f), 0.05f);
                    break;
                case Special.FireTurret:
                    // The flame's glow, its core, a ring and the flame's lick.
                    Part(IceArt.Glow, fx, 38);                 // flame
                    Part(IceArt.Glow, fx, 39);                 // the flame's bright core
                    D(40, DoodleShapes.Circle(0.55f, 18), true, new Color(1f, 0.45f, 0.1f), 0.12f);
                    D(41, DoodleShapes.Flame(0.75f, 0.32f, 20), true, new Color(1f, 0.85f, 0.35f), 0.09f);
                    break;
                case Special.Coaster:
                    // Track ticks spaced by the track's length, then the cart.
                    int segs = Mathf.Clamp(Mathf.RoundToInt((float)st.TrackLength / 0.7f), 4, 60);
                    for (int i = 0; i < segs; i++)
                        D(33, new List<Vector2> { new Vector2(0f, -0.38f), new Vector2(0f, 0.38f) },
                            false, PenArt.InkSketch(Ink.Purple), 0.07f).BoilTime = 0.2f;
                    // The cart sparkle below is created after all ticks, so it is always the last
                    // doodle.
                    Part(IceArt.Glow, fx, 38);                 // the cart's glow
                    D(39, DoodleShapes.Sparkle(0.35f), true, PenArt.Light(Ink.Purple), 0.08f);
                    break;
                case Special.Boomerang:
                    Part(IceArt.Glow, fx, 24);
                    break;
                case Special.Wave:
                    // Nothing to build; see the Wave branch in Update.
                    break;
            }
        }

        // ---- the show ----------------------------------------------------

        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// The body's pivot, moved with the stroke.
        private Vector2 BodyCenter { get { return (Vector2)(st.Pivot + st.Offset); } }

        /// The special's own centre, moved with the stroke.
        private Vector2 GhostCenter { get { return (Vector2)(st.SpecialCenter + st.Offset); } }

        /// <summary>
        /// Runs every frame: rebuilds if the special changed, advances the timers, resets the
        /// per-frame outputs, runs the branch for the current special, copies mirrored sprites onto
        /// their doodles, and finally applies the melting fade.
        /// </summary>
        private void Update()
        {
            if (st == null) return;
            // Rebuilding before the switch keeps every index below valid for the branch that runs
            // this frame.
            if (st.Special != built) { Clear(); Build(); }
            float dt = Time.deltaTime;
            t += dt; emitT -= dt; ringT -= dt;
            // Everything fades out once the drawing melts.
            bool live = st.State != PenManager.State.Melting;
            // Ramps from 0 to 1 over the first quarter second, e.g. t = 0.1 gives 0.4; it drops
            // straight to 0 once the stroke melts, and nearly every colour and alpha below is
            // multiplied by it.
            var fadeIn = Mathf.Clamp01(t / 0.25f) * (live ? 1f : 0f);
            // Reset every frame so a value set by one special never carries over to another.
            LineAlpha = 1f; SpinDegrees = 0f; HasTint = false;
            var col = st.Color;
            Color main = PenArt.Main(col), lit = PenArt.Light(col), hot = PenArt.Hot(col);
            // Never below 0.6, so a tiny or zero special radius still gives visible art; e.g. a
            // radius of 0.4 is used as 0.6.
            float r = Mathf.Max(0.6f, (float)st.SpecialRadius);

            switch (st.Special)
            {
                case Special.Lift:
                {
                    var d = (Vector2)st.SpecialDir;
                    Vector2 b = BodyCenter;
                    // The rail starts SpecialValue behind the body along the push direction and
                    // runs SpecialRange along it.
                    var a0 = b - d * (float)st.SpecialValue;
                    rail.SetPosition(0, a0);
                    rail.SetPosition(1, a0 + d * (float)st.SpecialRange);
                    rail.widthMultiplier = 0.08f;
                    rail.startColor = rail.endColor = A(lit, 0.3f * fadeIn);
                    // The wisps reverse on the pull phases.
                    Vector2 flow = st.SpecialPhase == 2
                        || st.SpecialPhase == 1 ? -d : d;
                    for (int i = 0; i < 2; ++i)
                    {
                        // Each wisp loops from 0 to 1 at 1.6 cycles per second, the second half a
                        // cycle behind, so one is always mid-run.
                        float lp = Mathf.Repeat(t * 1.6f + i * 0.5f, 1f);
                        var s = parts[i];
                        // Slides 1.2 units along the flow, centred 0.9 above the body: from 0.6
                        // behind at lp = 0 to 0.6 ahead at lp = 1.
                        s.transform.position = b + flow * (lp - 0.5f) * 1.2f + Vector2.up * 0.9f;
                        s.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(flow.y, flow.x) * Mathf.Rad2Deg);
                        s.transform.localScale = Vector3.one * 0.55f;
                        // Sine over the run so a wisp fades in, peaks at the middle and fades out
                        // before it jumps back.
                        s.color = A(lit, Mathf.Sin(lp * Mathf.PI) * 0.85f * fadeIn);
                    }
                    break;
                }
                case Special.Bubble:
                {
                    // The pen line shows through the bubble at 30%.
                    LineAlpha = 0.3f;
                    Vector2 c = GhostCenter;
                    // The diameter is a little over twice the radius. wob swings between 0.96 and
                    // 1.04, and scaling x by wob and y by 1/wob squashes the shape while keeping
                    // its area about the same; e.g. r = 1 and wob = 1.04 give 2.236 by 2.067.
                    float dd = r * 2.15f, wob = 1f + 0.04f * Mathf.Sin(t * 7f);
                    var glass = parts[0];                      // the glass showing through
                    glass.transform.position = c;
                    glass.transform.localScale = new Vector3(dd * wob, dd / wob, 1f);
                    glass.color = new Color(0.75f, 0.9f, 1f, 0.16f * fadeIn);
                    var skin = parts[1];                       // the skin
                    skin.transform.position = c;
                    skin.transform.localScale = new Vector3(dd * 1.02f * wob, dd * 1.02f / wob, 1f);
                    skin.color = new Color(0.85f, 0.95f, 1f, 0.65f * fadeIn);
                    var inner = parts[2];
                    inner.transform.position = c;
                    inner.transform.rotation = Quaternion.Euler(0, 0, t * 40f);
                    inner.transform.localScale = new Vector3(dd * 0.9f, dd * 0.9f, 1f);
                    // A slowly cycling rainbow tint on the inner echo.
                    inner.color = A(PenFx.Rainbow(t * 0.3f), 0.28f * fadeIn);
                    var hl = parts[3];                         // the glint
                    // Offsets scale with r so the glint keeps the same place on bubbles of any
                    // size.
                    hl.transform.position = c + new Vector2(-0.38f, 0.42f) * r;
                    hl.transform.rotation = Quaternion.Euler(0, 0, 40f);
                    hl.transform.localScale = new Vector3(r * 0.8f, r * 0.8f, 1f);
                    hl.color = new Color(1f, 1f, 1f, 0.7f * fadeIn);
                    var s2 = parts[4];                         // a small highlight
                    s2.transform.position = c + new Vector2(-0.55f, 0.15f) * r;
                    s2.transform.localScale = Vector3.one * r * 0.14f;
                    s2.color = new Color(1f, 1f, 1f, 0.8f * fadeIn);
                    // One rising ring every 0.18 s while the stroke is live, somewhere within 1.4
                    // radii of the centre.
                    if (emitT <= 0f && live)                   // small rings rise off the glass
                    {
                        emitT = 0.18f;
                        var b = Debris.Spawn(PenArt.Ring, c + VisualRandom.InsideUnitCircle() * r * 1.4f,
                            VisualRandom.Range(0.12f, 0.25f), new Color(0.85f, 0.95f, 1f, 0.7f), fx, 30);
                        b.Velocity = Vector2.up * VisualRandom.Range(1f, 2.2f);
                        b.MaxLife = 0.8f; b.FadeStart = 0.5f;
                    }
                    break;
                }
                case Special.Portal:
                {
                    float hw = (float)PenTuning.PortalDoorHalfW, hh = (float)PenTuning.PortalDoorHalfH;
                    float wob = 1f + 0.04f * Mathf.Sin(t * 4f);
                    // puff is decided once per frame for both gates, so both doors get a sparkle
                    // in the same frame at most every 0.07 s.
                    bool puff = emitT <= 0f && live; if (puff) emitT = 0.07f;
                    for (int k = 0; k < 2; ++k)
                    {
                        var at = (Vector2)PenManager.PortalDoor(st, k);
                        // Only the second door, index 1, is recorded as the exit.
                        if (k == 1) DebugPortalExitDrawn = at;
                        var mouth = parts[k * 2];              // the mouth's glow
                        mouth.transform.position = at;
                        mouth.transform.localScale = new Vector3(hw * 4.2f, hh * 3.6f, 1f);
                        // The two mouths pulse out of step by 1.7 radians.
                        mouth.color = A(main, (0.22f + 0.14f * Mathf.Sin(t * 5f + k * 1.7f)) * fadeIn);
                        var hole = parts[k * 2 + 1];           // darkness: the doorway, not a light
                        hole.transform.position = at; hole.transform.localScale = new Vector3(hw * 2.05f, hh * 2.05f, 1f) * wob;
                        hole.color = new Color(0.03f, 0.07f, 0.22f, 0.85f * fadeIn);
                        for (int i = 0; i < 3; ++i)            // the rims; the spiral turns
                        {
                            // Index k*3+i matches the three doodles Build made per gate; i == 2 is
                            // the spiral.
                            var rim = doodles[k * 3 + i];
                            rim.transform.position = at;
                            rim.transform.localScale = Vector3.one * wob;
                            // Only the spiral turns, at 260 degrees per second, clockwise at the
                            // first door and counter-clockwise at the second.
                            rim.transform.rotation = i == 2 ? Quaternion.Euler(0, 0, (k == 0 ? -260f : 260f) * t) : Quaternion.identity;
                            rim.Alpha = (i == 2 ? 0.9f : 1f) * fadeIn;
                        }
                        if (puff)                              // a sparkle drawn into the door from its edge
                        {
                            float ang = VisualRandom.Range(0f, 6.2831855f);
                            // Starts 1.6 times the door's half-extent out along a random angle,
                            // outside the rims, and its velocity points back at the door centre.
                            var q0 = at + new Vector2(Mathf.Cos(ang) * hw, Mathf.Sin(ang) * hh) * 1.6f;
                            var spark = DoodleBit.Spawn(DoodleShapes.Sparkle(0.16f), true, q0, 1f, lit, 0.05f, 37);
                            spark.Velocity = (at - q0) * 2.6f;
                            spark.MaxLife = 0.35f; spark.FadeStart = 0.5f;
                        }
                    }
                    break;
                }
                case Special.Wave:
                    HasTint = true; Tint = new Color(0.25f, 0.55f, 0.95f);
                    // Needs at least one segment to pick from; otherwise nothing spawns.
                    if (emitT <= 0f && live && st.Segs.Count > 0)
                    {
                        emitT = 0.025f;
                        // Subtracting 0.01 keeps the truncated index below Count even at the top
                        // of the range: with 3 segments the largest value is 2.99, giving index 2.
                        var pick = st.Segs[(int)VisualRandom.Range(0f, st.Segs.Count - 0.01f)];
                        Vector2 at = Vector2.Lerp((Vector2)pick.WA, (Vector2)pick.WB, VisualRandom.Range(0f, 1f));
                        var d = (Vector2)st.SpecialDir;        // foam and drops along the travel
                        var foam = Debris.Spawn(IceArt.Glow, at + Vector2.up * 0.2f,
                            VisualRandom.Range(0.4f, 0.7f), new Color(1f, 1f, 1f, 0.55f), fx, 33);
                        // Foam is pushed along the travel direction and upward while it grows.
                        foam.Velocity = d * 2f + Vector2.up * VisualRandom.Range(0.5f, 1.5f);
                        foam.Growth = 1.2f; foam.MaxLife = 0.35f;
                        var drop = Debris.Spawn(IceArt.Drop, at, VisualRandom.Range(0.08f, 0.15f),
                            new Color(0.6f, 0.82f, 1f, 0.9f), fx, 34);
                        // Drops fly forward and up, then fall under gravity 16 within half a
                        // second.
                        drop.Velocity = d * VisualRandom.Range(2f, 5f) + Vector2.up * VisualRandom.Range(2f, 4f);
                        drop.Gravity = 16f; drop.MaxLife = 0.5f; drop.Stretch = true;
                    }
                    break;
                case Special.Snowflake:
                {
                    Vector2 c = BodyCenter;
                    var body = parts[0];                       // the cold glow
                    body.transform.position = c;
                    body.transform.localScale = Vector3.one * r * 3.2f * (1f + 0.06f * Mathf.Sin(t * 3f));
                    body.color = new Color(0.65f, 0.88f, 1f, 0.32f * fadeIn);
                    // Frost creeps over the line: its colour pulses toward ice blue.
                    HasTint = true;
                    // The lerp factor swings between 0.2 and 0.5, so the line never turns fully
                    // ice blue.
                    Tint = Color.Lerp(PenArt.InkLine(col), new Color(0.75f, 0.92f, 1f), 0.35f + 0.15f * Mathf.Sin(t * 4f));
                    if (emitT <= 0f && live)
                    {
                        emitT = 0.16f;
                        // Asterisk flakes fall at 0.6 per second with a small sideways scatter,
                        // pushed opposite to the stroke's drift.
                        var f = DoodleBit.Spawn(Asterisk(VisualRandom.Range(0.14f, 0.24f)), false,
                            c + VisualRandom.InsideUnitCircle() * r * 1.3f, 1f, new Color(0.8f, 0.93f, 1f), 0.05f, 35);
                        f.Doodle.Sketch = false;
                        f.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f), -0.6f) - (Vector2)st.Drift * 0.3f;
                        f.Spin = VisualRandom.Range(-90f, 90f);
                        f.MaxLife = 0.9f; f.FadeStart = 0.5f;
                    }
                    // ringT gives the rings their own slower 1.6 s rhythm, apart from the flakes
                    // on emitT.
                    if (ringT <= 0f && live)                   // a growing ring every so often
                    {
                        ringT = 1.6f;
                        var rg = Debris.Spawn(PenArt.Ring, c, r * 1.2f,
                            new Color(0.8f, 0.95f, 1f, 0.6f), fx, 32);
                        rg.Growth = 2.5f; rg.MaxLife = 0.6f;
                    }
                    break;
                }
                case Special.Bowling:
                {
                    Vector2 c = BodyCenter;
                    float ang = (float)st.Rotation;
                    // The pins ride the body's turn and scale with it.
                    var off = new[] { new Vector2(-0.22f, 0.36f), new Vector2(0.12f, 0.4f), new Vector2(-0.05f, 0.12f) };
                    for (int i = 0; i < 3; ++i)
                    {
                        // Rotate uses sin and cos, so st.Rotation is read as radians here.
                        var pt = Rotate(off[i] * r, ang); var s = parts[i];
                        s.transform.position = c + pt;
                        s.transform.localScale = Vector3.one * r * 0.24f;
                        s.color = A(PenArt.Dark(col), 0.9f * fadeIn);
                    }
                    var shine = parts[3];                      // the shine, up-left
                    // The shine's offset is not rotated, so it stays up-left whatever the body's
                    // turn.
                    shine.transform.position = c + new Vector2(-0.35f, 0.45f) * r;
                    shine.transform.rotation = Quaternion.Euler(0, 0, 35f);
                    shine.transform.localScale = Vector3.one * r * 0.9f;
                    shine.color = new Color(1f, 1f, 1f, 0.45f * fadeIn);
                    break;
                }
                case Special.Tornado:
                {
                    // The line shows faintly so the funnel reads as the main shape.
                    LineAlpha = 0.25f;
                    Vector2 c = GhostCenter;
                    // The funnel runs from below the centre up to its reach.
                    float bottom = -r * 1.15f, reach = r * 1.35f;
                    // SpecialSign picks the spin direction; zero counts as positive.
                    int dir = st.SpecialSign >= 0 ? 1 : -1;
                    for (int n = 0; n < 6; ++n)                // bands from bottom (narrow) up (wide)
                    {
                        // f goes 0, 0.2, ... 1 across the six bands; band 0 is 0.35r wide at the
                        // bottom and band 5 1.3r wide at the reach, each swaying sideways up to
                        // 0.22r.
                        float f = n / 5f;
                        float w = r * Mathf.Lerp(0.35f, 1.3f, f);
                        var band = doodles[n];
                        band.transform.position = c + new Vector2(Mathf.Sin(t * 6f + n * 0.9f) * 0.22f * r,
                            Mathf.Lerp(bottom, reach, f));
                        band.transform.localScale = new Vector3(w, w * (0.9f + 0.1f * Mathf.Sin(t * 9f + n)), 1f);
                        // Upper bands are fainter: alpha 0.95 at the bottom, 0.7 at the top.
                        band.Alpha = (0.95f - 0.25f * f) * fadeIn;
                    }
                    for (int k = 0; k < 2; ++k)                // the arcs climbing the funnel
                    {
                        var arc = doodles[6 + k];
                        // Each arc climbs from bottom to reach in about 0.77 s, the two half a
                        // cycle apart, fading in and out by the sine below.
                        float f = Mathf.Repeat(t * 1.3f + k * 0.5f, 1f);
                        float w = r * Mathf.Lerp(0.4f, 1.25f, f);
                        arc.transform.position = c + new Vector2(0f, Mathf.Lerp(bottom, reach, f));
                        // A negative dir mirrors the arc horizontally so it follows the spin.
                        arc.transform.localScale = new Vector3(w * dir, w * 0.3f, 1f);
                        arc.transform.rotation = Quaternion.identity;
                        arc.Alpha = Mathf.Sin(f * Mathf.PI) * fadeIn;
                    }
                    var core = parts[0];                       // a faint glow over the whole funnel
                    core.transform.position = c;
                    core.transform.localScale = new Vector3(r * 3.4f, r * 3.6f, 1f);
                    core.color = A(main, 0.12f * fadeIn);
                    if (emitT <= 0f && live)                   // leaves blown off the funnel, dust drawn in
                    {
                        emitT = 0.06f;
                        // A random height on the funnel; cf turns it back into the band fraction
                        // so the leaf starts at the funnel's edge at that height.
                        float bh = VisualRandom.Range(bottom, reach);
                        float side = VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f;
                        float cf = Mathf.InverseLerp(bottom, reach, bh);
                        var leaf = DoodleBit.Spawn(Leaf(), true, c + new Vector2(side * r * Mathf.Lerp(0.35f, 1.3f, cf), bh),
                            VisualRandom.Range(0.8f, 1.2f), main, 0.05f, 38);
                        leaf.Doodle.Sketch = false;
                        // The leaf flies inward across the funnel and up; the sign of x depends on
                        // its side and the spin direction.
                        leaf.Velocity = new Vector2(-side * 5f * dir, 2.5f);
                        leaf.Spin = VisualRandom.Range(-700f, 700f);
                        leaf.MaxLife = 0.4f;
                        float la = VisualRandom.Range(0f, 6.2831855f);
                        // Dust starts on a circle TornadoReach radii out and streaks toward the
                        // centre.
                        float rad = r * (float)PenTuning.TornadoReach;
                        var pos = c + new Vector2(Mathf.Cos(la), Mathf.Sin(la)) * rad;
                        var streak = DoodleBit.Spawn(new List<Vector2> { Vector2.zero, (c - pos).normalized * 0.7f },
                            false, pos, 1f, A(lit, 0.8f), 0.04f, 29);
                        streak.Doodle.Sketch = false;
                        streak.Velocity = (c - pos) * 1.6f; streak.MaxLife = 0.4f; streak.FadeStart = 0.4f;
                    }
                    break;
                }
                case Special.Shuriken:
                {
                    // A glow and sparks while the special is running.
                    bool glow = st.SpecialTime > Fix.Zero;
                    var g = parts[0];
                    g.transform.position = BodyCenter;
                    // Sized by the body's width, never below 0.8.
                    float rr = Mathf.Max(0.8f, (float)(st.BoundMax.x - st.BoundMin.x));
                    g.transform.localScale = Vector3.one * rr * 1.05f;
                    g.color = A(lit, (glow ? 0.35f : 0f) * fadeIn);
                    if (glow && emitT <= 0f && live)
                    {
                        emitT = 0.05f;
                        var o = Debris.Spawn(PenArt.Star, BodyCenter + VisualRandom.InsideUnitCircle() * rr * 0.5f,
                            VisualRandom.Range(0.2f, 0.32f), new Color(1f, 1f, 0.9f, 1f), fx, 40);
                        o.MaxLife = 0.15f;
                    }
                    break;
                }
                case Special.SpikeBall:
                case Special.RedArrow:
                case Special.Launcher:
                case Special.BouncyBall:
                case Special.SuperSpring:
                    TickGlowing(dt, col, fadeIn, live);
                    break;
                case Special.Lightning:
                {
                    // chg is 0 while the full LightningCharge remains and rises to 1 as
                    // SpecialTime runs out; a negative time also gives 1.
                    float chg = 1f - Mathf.Clamp01((float)(st.SpecialTime / PenTuning.LightningCharge));
                    HasTint = true;
                    // The line flickers between pale yellow and its ink colour, faster as the
                    // charge builds, from 30 to 70 radians per second.
                    Tint = Mathf.Sin(t * (30f + 40f * chg)) > 0f ? new Color(1f, 0.95f, 0.6f) : PenArt.InkLine(col);
                    Vector2 at = (Vector2)st.Impact;
                    var body = parts[0];                       // the glow at the impact
                    body.transform.position = at;
                    body.transform.localScale = Vector3.one * (2f + 2f * chg);
                    body.color = A(hot, (0.25f + 0.4f * chg) * fadeIn);
                    var barrel = parts[1];
                    barrel.transform.position = at;
                    // The ring shrinks as chg rises, down to half size at full charge: 4.4 by 1.3
                    // becomes 2.2 by 0.65.
                    barrel.transform.localScale = new Vector3(4.4f * (1f - chg * 0.5f), 1.3f * (1f - chg * 0.5f), 1f);
                    barrel.color = A(main, (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(t * 20f))) * fadeIn);
                    // Needs at least two path points because a point between two neighbours is
                    // picked.
                    if (emitT <= 0f && live && st.Path.Count > 1)
                    {
                        emitT = 0.03f;
                        // The 1.01 keeps the index at most Count - 2, so sgi + 1 is valid; with 2
                        // points the range is 0 to 0.99, always index 0.
                        int sgi = (int)VisualRandom.Range(0f, st.Path.Count - 1.01f);
                        Vector2 sp = Vector2.Lerp((Vector2)st.Path[sgi], (Vector2)st.Path[sgi + 1], VisualRandom.Range(0f, 1f));
                        var spk = Debris.Spawn(IceArt.Dot, sp, VisualRandom.Range(0.06f, 0.12f),
                            new Color(1f, 0.95f, 0.6f, 1f), fx, 40);
                        spk.Velocity = VisualRandom.InsideUnitCircle() * 4f;
                        spk.MaxLife = 0.15f; spk.Stretch = true;
                    }
                    break;
                }
                case Special.Vortex:
                {
                    Vector2 c = GhostCenter;
                    SpinDegrees = t * 260f * st.SpecialSign;
                    var reach = parts[0];                      // the field's reach
                    reach.transform.position = c;
                    reach.transform.localScale = Vector3.one * r * 4.5f;
                    reach.color = A(hot, (0.25f + 0.1f * Mathf.Sin(t * 9f)) * fadeIn);
                    var core = parts[1];                       // the dark centre
                    core.transform.position = c;
                    core.transform.localScale = Vector3.one * r * 1.1f;
                    core.color = new Color(0.12f, 0f, 0.02f, 0.9f * fadeIn);
                    var arms = parts[2];                       // the whirl
                    arms.transform.position = c;
                    arms.transform.rotation = Quaternion.Euler(0, 0, t * 420f * st.SpecialSign);
                    arms.transform.localScale = Vector3.one * r * 2.2f;
                    arms.color = A(main, 0.85f * fadeIn);
                    if (emitT <= 0f && live)                   // wisps pulled into the centre
                    {
                        emitT = 0.03f;
                        // Wisps start on the edge of the field, VortexRange radii out.
                        float range = r * (float)PenTuning.VortexRange;
                        float a = VisualRandom.Range(0f, Mathf.PI * 2f);
                        var pos = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * range;
                        var d = Debris.Spawn(IceArt.Dot, pos, VisualRandom.Range(0.08f, 0.16f),
                            VisualRandom.Range(0f, 1f) < 0.5f ? main : hot, fx, 36);
                        var n = c - pos;
                        // n points at the centre and (-n.y, n.x) is n turned a quarter turn, so
                        // the wisp spirals in; SpecialSign flips the swirl's direction.
                        d.Velocity = n * 2.2f + new Vector2(-n.y, n.x) * 1.4f * st.SpecialSign;   // radial pull plus swirl
                        d.MaxLife = 0.42f; d.Stretch = true;
                    }
                    break;
                }
                case Special.Hypno:
                {
                    Vector2 c = GhostCenter;
                    // Always counter to the swirl's angle sign and independent of SpecialSign.
                    SpinDegrees = -t * 220f;
                    var halo = parts[0];
                    halo.transform.position = c;
                    halo.transform.localScale = Vector3.one * r * 3f;
                    halo.color = A(main, (0.25f + 0.15f * Mathf.Sin(t * 6f)) * fadeIn);
                    var swirl = parts[1];
                    swirl.transform.position = c;
                    swirl.transform.rotation = Quaternion.Euler(0, 0, -t * 300f);
                    swirl.transform.localScale = Vector3.one * r * 2f;
                    // The swirl alternates white and light ink every half period of sin(8t).
                    swirl.color = A(Mathf.Sin(t * 8f) > 0f ? Color.white : lit, 0.85f * fadeIn);
                    if (ringT <= 0f && live)
                    {
                        ringT = 0.45f;
                        var rg = Debris.Spawn(PenArt.Ring, c, r * 0.6f,
                            A((int)(t / 0.45f) % 2 == 0 ? main : Color.white, 0.75f), fx, 32);
                        rg.Growth = 2.4f; rg.MaxLife = 0.9f; rg.FadeStart = 0.3f;
                    }
                    break;
                }
                case Special.PowerStar:
                {
                    Vector2 c = GhostCenter;
                    // pulse runs 0 to 1, and the aura, star size and star alpha all follow it.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                    var aura = parts[0];                       // the aura
                    aura.transform.position = c;
                    aura.transform.localScale = Vector3.one * r * 3f * (1f + 0.08f * pulse);
                    aura.color = A(main, (0.12f + 0.08f * pulse) * fadeIn);
                    var body = doodles[0];                     // the star
                    body.transform.position = c;
                    body.transform.rotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 2f) * 12f);
                    body.transform.localScale = Vector3.one * r * (1.25f + 0.08f * pulse);
                    body.Alpha = (0.55f + 0.35f * pulse) * fadeIn;
                    for (int i = 0; i < 4; ++i)                // orbit sparkles
                    {
                        var sp = doodles[1 + i];
                        // Four sparkles a quarter turn apart orbit at 1.7 radii.
                        float oa = t * 1.4f + i * Mathf.PI * 0.5f;
                        sp.transform.position = c + new Vector2(Mathf.Cos(oa), Mathf.Sin(oa)) * r * 1.7f;
                        // Each sparkle twinkles on its own phase, offset by 1.7 radians.
                        float f = Mathf.Abs(Mathf.Sin(t * 3.5f + i * 1.7f));
                        sp.transform.localScale = Vector3.one * (0.5f + 0.7f * f);
                        sp.Alpha = (0.35f + 0.65f * f) * fadeIn;
                    }
                    break;
                }
                case Special.Blizzard:
                {
                    // The flakes are spread evenly along the track and travel it.
                    LineAlpha = 0.9f;
                    HasTint = true;
                    Tint = Color.Lerp(new Color(0.72f, 0.9f, 1f), Color.white, 0.3f + 0.2f * Mathf.Sin(t * 5f));
                    var wash = parts[0];
                    wash.transform.position = GhostCenter;
                    wash.transform.localScale = new Vector3(r * 5f, r * 3f, 1f);
                    wash.color = new Color(0.8f, 0.93f, 1f, (0.22f + 0.06f * Mathf.Sin(t * 3f)) * fadeIn);
                    float span = (float)st.TrackLength;
                    for (int i = 0; i < doodles.Count; ++i)
                    {
                        var fl = doodles[i];
                        // A track of zero or negative length hides every flake instead of sampling
                        // it.
                        if (span <= 0f) { fl.Alpha = 0f; continue; }
                        // Flakes move along the track at 7 units per second, spaced span / count
                        // apart and wrapping at the end; e.g. 8 flakes on a 16-unit track sit 2
                        // apart.
                        float fs = Mathf.Repeat(t * 7f + i * span / doodles.Count, span);
                        Vec2 fn;
                        // TrackAt returns the track point at that distance; the normal it outputs
                        // is unused for the drifting flakes.
                        Vector2 fp = (Vector2)PenManager.TrackAt(st, (Fix)fs, out fn);
                        fl.transform.position = fp + new Vector2(Mathf.Sin(t * 3f + i), Mathf.Cos(t * 2.6f + i * 1.3f)) * 0.35f;
                        fl.transform.rotation = Quaternion.Euler(0, 0, t * (120f + i * 15f));
                        fl.Alpha = 0.95f * fadeIn;
                    }
                    if (emitT <= 0f && live && span > 0f)      // flakes blown off the track
                    {
                        emitT = 0.03f;
                        float fs = VisualRandom.Range(0f, span);
                        Vec2 fn;
                        Vector2 fp = (Vector2)PenManager.TrackAt(st, (Fix)fs, out fn);
                        var flake = Debris.Spawn(IceArt.Glow, fp + VisualRandom.InsideUnitCircle() * r,
                            VisualRandom.Range(0.12f, 0.22f), new Color(1f, 1f, 1f, 0.85f), fx, 36);
                        // Blown flakes leave along the track normal at that point, with a slight
                        // fall.
                        flake.Velocity = (Vector2)fn * VisualRandom.Range(4f, 8f) + Vector2.down * 0.8f;
                        flake.MaxLife = 0.6f; flake.FadeStart = 0.4f;
                    }
                    break;
                }
                case Special.Snake:
                {
                    // The head sits at the front-most end of the drawn, unerased line.
                    float back = st.SpecialSign >= 0 ? 1f : -1f;
                    // If no segment qualifies, the head stays at the body centre.
                    Vector2 best = BodyCenter; float bestX = float.MinValue;
                    foreach (var sg in st.Segs)
                        if (!sg.Erased && !sg.Fill)
                        {
                            var wa = (Vector2)sg.WA; var wb = (Vector2)sg.WB;
                            // Multiplying x by back makes one comparison find the rightmost
                            // endpoint when facing right and the leftmost when facing left.
                            if (wa.x * back > bestX) { bestX = wa.x * back; best = wa; }
                            if (wb.x * back > bestX) { bestX = wb.x * back; best = wb; }
                        }
                    bool lashing = st.SpecialTime > Fix.Zero;
                    for (int i = 0; i < 2; ++i)            // the eyes and their pupils
                    {
                        // Eyes sit 0.32 above the head, 0.12 and 0.34 behind it; each pupil sits
                        // 0.04 toward the front.
                        Vector2 at = best + new Vector2(-back * (0.12f + 0.22f * i), 0.32f);
                        doodles[i].transform.position = at; doodles[i].Alpha = fadeIn;
                        doodles[2 + i].transform.position = at + new Vector2(back * 0.04f, 0f);
                        doodles[2 + i].Alpha = fadeIn;
                    }
                    // While active the tongue shows for 0.25 s of every 0.7 s.
                    bool flick = lashing && Mathf.Repeat(t, 0.7f) < 0.25f;
                    doodles[4].transform.position = best + new Vector2(back * 0.15f, 0.05f);   // the tongue, flicking while active
                    // x scale of back mirrors the tongue to face the head's direction.
                    doodles[4].transform.localScale = new Vector3(back, 1f, 1f);
                    doodles[4].Alpha = flick ? fadeIn : 0f;
                    break;
                }
                case Special.FireTurret:
                {
                    LineAlpha = 0.85f;
                    Vector2 c = (Vector2)PenManager.TurretAt(st);
                    // ch drives the glow, core, ring, flame and tint together.
                    float ch = (float)PenManager.TurretCharge(st);
                    float wob = 0.5f + 0.5f * Mathf.Sin(t * 31f);
                    HasTint = true;
                    // The line warms toward orange as ch grows; Color.Lerp clamps the factor to
                    // 0..1.
                    Tint = Color.Lerp(PenArt.InkLine(col), new Color(1f, 0.55f, 0.15f), 0.3f + 0.6f * ch);
                    var halo = parts[0];                       // the warm glow
                    halo.transform.position = c;
                    halo.transform.localScale = Vector3.one * (2f + 1.8f * ch + 0.2f * wob);
                    halo.color = new Color(1f, 0.4f, 0.1f, (0.3f + 0.4f * ch) * fadeIn);
                    var core = parts[1];                       // the hot core
                    core.transform.position = c;
                    core.transform.localScale = Vector3.one * (0.8f + 0.7f * ch);
                    core.color = new Color(1f, 0.9f, 0.6f, (0.5f + 0.5f * ch) * fadeIn);
                    var ring = doodles[0];                     // the little ring
                    ring.transform.position = c;
                    ring.transform.localScale = Vector3.one * (1f + 0.25f * ch);
                    ring.Alpha = fadeIn;
                    var spike = doodles[1];                    // the flame's lick
                    spike.transform.position = c;
                    // The flame points up, 90 degrees, and sways 8 degrees either way.
                    spike.transform.rotation = Quaternion.Euler(0, 0, 90f + Mathf.Sin(t * 7f) * 8f);
                    spike.transform.localScale = Vector3.one * (0.6f + 0.8f * ch + 0.1f * wob);
                    spike.Alpha = (0.4f + 0.6f * ch) * fadeIn;
                    break;
                }
                case Special.Coaster:
                {
                    // A track of zero or negative length leaves the coaster art untouched this
                    // frame.
                    if (st.TrackLength <= Fix.Zero) break;
                    float span = (float)st.TrackLength;
                    // Build made one tick doodle per segment plus the cart last, so the cart is at
                    // index ticks.
                    int ticks = doodles.Count - 1;             // the track's ticks, turned along the track
                    for (int i = 0; i < ticks; ++i)
                    {
                        Vec2 tn;
                        // Ticks sit at span * i / ticks, so the first is at the start and the last
                        // one step short of the end; e.g. 10 ticks on a 7-unit track sit 0.7 apart
                        // from 0 to 6.3.
                        Vector2 tp = (Vector2)PenManager.TrackAt(st, (Fix)(span * i / ticks), out tn);
                        doodles[i].transform.position = tp;
                        // Each tick is turned by the angle of the normal TrackAt returns.
                        doodles[i].transform.rotation = Quaternion.Euler(0, 0,
                            Mathf.Atan2((float)tn.y, (float)tn.x) * Mathf.Rad2Deg);
                        doodles[i].Alpha = 0.8f * fadeIn;
                    }
                    // The cart rides the track at half the coaster's speed.
                    cartS = Mathf.Repeat(cartS + dt * (float)PenTuning.CoasterSpeed * 0.5f, span);
                    Vec2 cn;
                    Vector2 cp = (Vector2)PenManager.TrackAt(st, (Fix)cartS, out cn);
                    var cart = doodles[ticks];                 // the cart
                    cart.transform.position = cp;
                    cart.transform.localScale = Vector3.one * (0.8f + 0.3f * Mathf.Sin(t * 12f));
                    cart.Alpha = fadeIn;
                    var aura = parts[0];
                    aura.transform.position = cp;
                    aura.transform.localScale = Vector3.one * 1.6f;
                    aura.color = A(main, 0.4f * fadeIn);
                    break;
                }
                case Special.Boomerang:
                {
                    Vector2 c = BodyCenter;
                    // While SpecialTime is zero or less the glow's alpha is 0 and no wisps spawn.
                    bool flying = st.SpecialTime > Fix.Zero;   // the glow shows only while flying
                    var halo = parts[0];
                    halo.transform.position = c;
                    halo.transform.localScale = Vector3.one * 2.2f;
                    halo.color = A(lit, (flying ? 0.25f : 0f) * fadeIn);
                    if (flying && emitT <= 0f && live)         // wisps trailing behind the body's motion
                    {
                        emitT = 0.05f;
                        var wm = PenManager.Composite(st);
                        // With no composite the velocity counts as zero and no wisp appears.
                        Vector2 v = wm != null ? (Vector2)wm.combinedBody.velocity : Vector2.zero;
                        // Only faster than 1 unit per second, so a nearly still body leaves no
                        // trail.
                        if (v.sqrMagnitude > 1f)
                        {
                            var o = -v.normalized;
                            // The wisp starts 0.8 behind the motion with up to 0.6 of sideways
                            // scatter and points further back.
                            var pos = c + o * 0.8f + new Vector2(-o.y, o.x) * VisualRandom.Range(-0.6f, 0.6f);
                            var wisp = DoodleBit.Spawn(new List<Vector2> { Vector2.zero, o * VisualRandom.Range(0.6f, 1.2f) },
                                false, pos, 1f, A(PenArt.InkSketch(col), 0.8f), 0.05f, 27);
                            wisp.Doodle.Sketch = false;
                            wisp.MaxLife = 0.22f; wisp.FadeStart = 0.3f;
                        }
                    }
                    break;
                }
            }

            // Runs after the switch so each mirror doodle takes the placement and colour its
            // sprite got this frame.
            foreach (var m in mirrors)
            {
                // Skips pairs whose sprite or doodle Unity has already destroyed.
                if (m.Key == null || m.Value == null) continue;
                var tr = m.Key.transform;
                m.Value.transform.position = tr.position;
                m.Value.transform.rotation = tr.rotation;
                m.Value.transform.localScale = tr.localScale;
                var c = m.Key.color;
                // The doodle gets the sprite's colour at full opacity and the sprite's alpha as
                // its own Alpha, so fading the sprite's colour in a branch fades the doodle.
                m.Value.Color = new Color(c.r, c.g, c.b, 1f);
                m.Value.Alpha = c.a;
                // Hides the sprite so only the doodle outline shows; it is disabled again every
                // frame.
                m.Key.enabled = false;
            }
            if (!live)                                         // melting: sprites fade, doodles hide
            {
                // fadeIn is already 0 while melting, so most branches have set zero alpha; any
                // sprite a branch left alone loses 15% more each frame, e.g. 0.4, then 0.34, then
                // 0.29.
                foreach (var s in parts) if (s != null) s.color = A(s.color, s.color.a * 0.85f);
                // Every doodle, mirror or not, vanishes at once rather than fading.
                foreach (var d in doodles) if (d != null) d.Alpha = 0f;
            }
        }

        // ---- the shared glows --------------------------------------------

        /// The glowing specials: a glow over the body plus each special's own sparks.
        private void TickGlowing(float dt, Ink c, float fadeIn, bool live)
        {
            Vector2 b = BodyCenter;
            // Sized by the larger side of the body's bounds, never below 0.8.
            float r = Mathf.Max(0.8f, Mathf.Max((float)(st.BoundMax.x - st.BoundMin.x),
                (float)(st.BoundMax.y - st.BoundMin.y)));
            Color hot = PenArt.Hot(c), main = PenArt.Main(c);
            var body = parts[0];
            body.transform.position = b;
            body.transform.localScale = Vector3.one * r * 1.9f;
            // wob runs 0 to 1 at 8 radians per second and pulses most of the glows.
            float wob = 0.5f + 0.5f * Mathf.Sin(t * 8f);
            switch (st.Special)
            {
                case Special.SpikeBall:
                    body.color = A(hot, (0.22f + 0.2f * wob) * fadeIn);
                    if (emitT <= 0f && live)
                    {
                        emitT = 0.18f;
                        var sp = Debris.Spawn(PenArt.Star, b + VisualRandom.InsideUnitCircle() * r * 0.5f,
                            VisualRandom.Range(0.2f, 0.32f), new Color(1f, 0.9f, 0.85f, 1f), fx, 40);
                        sp.Pulse = true; sp.MaxLife = 0.25f;
                    }
                    break;
                case Special.RedArrow:
                    body.color = A(hot, 0.35f * fadeIn);
                    // Flames spawn only while SpecialTime is positive, every 0.025 s.
                    if (st.SpecialTime > Fix.Zero && emitT <= 0f && live)   // flames behind the flying arrow
                    {
                        emitT = 0.025f;
                        // ComplexMul combines the stored direction with the body's rotation, so
                        // the flames trail the arrow's current heading.
                        var aim = (Vector2)Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));
                        // The flames appear 0.45 of the body size behind the centre along that
                        // heading.
                        PenFx.Burn(b - aim * r * 0.45f, c, 1f);
                    }
                    break;
                case Special.BouncyBall:
                    body.color = A(main, (0.25f + 0.15f * wob) * fadeIn);
                    if (emitT <= 0f && live)
                    {
                        emitT = 0.05f;
                        var sp = Debris.Spawn(PenArt.Star, b + VisualRandom.InsideUnitCircle() * r * 0.3f,
                            VisualRandom.Range(0.18f, 0.3f), A(PenArt.Light(c), 1f), fx, 36);
                        sp.Spin = VisualRandom.Range(-400f, 400f); sp.MaxLife = 0.4f; sp.FadeStart = 0.3f;
                    }
                    break;
                case Special.SuperSpring:
                    body.color = new Color(1f, 0.85f, 0.4f, (0.12f + 0.12f * wob) * fadeIn);
                    if (emitT <= 0f && live && st.Segs.Count > 0)
                    {
                        emitT = 0.2f;
                        var pick = st.Segs[(int)VisualRandom.Range(0f, st.Segs.Count - 0.01f)];
                        // A fill segment is skipped for this round, yet the timer has already been
                        // reset, so that interval passes without a star.
                        if (!pick.Fill)
                        {
                            var sp = Debris.Spawn(PenArt.Star, Vector2.Lerp((Vector2)pick.WA, (Vector2)pick.WB, 0.5f),
                                VisualRandom.Range(0.25f, 0.4f), new Color(1f, 0.95f, 0.6f, 1f), fx, 40);
                            sp.Pulse = true; sp.MaxLife = 0.3f;
                        }
                    }
                    break;
                case Special.Launcher:                         // two chevrons streaming along the aim
                {
                    body.color = A(main, (0.18f + 0.12f * wob) * fadeIn);
                    // The same heading as the arrow flames, so the chevrons follow the body's
                    // turn.
                    Vector2 aim = (Vector2)Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));
                    for (int i = 0; i < 2; ++i)
                    {
                        // Each chevron loops at 1.8 cycles per second, the two half a cycle apart.
                        float lp = Mathf.Repeat(t * 1.8f + i * 0.5f, 1f);
                        var s = parts[1 + i];
                        // Moves from 0.2 behind to 0.8 ahead of the centre, in steps of r * 0.8
                        // along the aim.
                        s.transform.position = b + aim * (lp - 0.2f) * r * 0.8f + new Vector2(-aim.y, aim.x) * 0f;
                        s.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg);
                        s.transform.localScale = Vector3.one * 0.6f;
                        s.color = A(PenArt.Light(c), Mathf.Sin(lp * Mathf.PI) * 0.9f * fadeIn);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Six spokes 60 degrees apart; the path returns to the centre after each spoke, making 13
        /// points drawn as one open line.
        /// </summary>
        private static List<Vector2> Asterisk(float r)
        {
            var p = new List<Vector2>();
            for (int i = 0; i < 6; ++i)
            {
                float a = i * Mathf.PI / 3f;
                p.Add(Vector2.zero);
                p.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            p.Add(Vector2.zero);
            return p;
        }

        /// <summary>
        /// A closed six-point leaf 0.38 long and 0.16 tall, with its tip at +x.
        /// </summary>
        private static List<Vector2> Leaf()
        {
            return new List<Vector2> { new Vector2(-0.18f, 0f), new Vector2(-0.06f, 0.08f),
                new Vector2(0.1f, 0.07f), new Vector2(0.2f, 0f), new Vector2(0.1f, -0.07f), new Vector2(-0.06f, -0.08f) };
        }

        /// <summary>
        /// Rotates v counter-clockwise by a radians; e.g. (1, 0) rotated by pi/2 gives (0, 1).
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float a)
        {
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
