/*
 * Builds the sprites, textures and colours for the pen ability from code, with no image assets.
 * Each public getter checks its static cache field and builds on first use. Shape functions go
 * through Make, which writes white pixels with coverage in alpha so they can be tinted; colour
 * functions go through MakeColor, which writes full colour. Both take 2x2 samples per pixel in
 * 0..1 coordinates, with y = 0 at the texture's bottom row. Results are flagged
 * DontUnloadUnusedAsset and reused. Warmup and WarmupLuxury call getters early so the rasterising
 * happens before play, and the Ink-keyed methods map an ink to a sprite or a colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // Little programmatic textures for the pen and its inks.
    internal static class PenArt
    {
        /// <summary>
        /// Lazy caches for the getters below. Null means not built yet. Unity's overloaded != also
        /// treats a destroyed sprite as null, so a destroyed one would be rebuilt on the next
        /// access.
        /// </summary>
        private static Sprite disc, ring, nib, splat, gloss;
        private static Sprite spike, arrow, bar, danger, cross;
        private static Sprite spring, plane, bomb, rightArrow, eraser;
        private static Sprite crumb, paper, star, waterInk, waterFilm, pen, penBand, drip;

        // Every ink splat is its own silhouette, made once, then worn at random.
        public const int SplatVariants = 5;
        /// <summary>
        /// Allocated on the first SplatVariant call with SplatVariants slots; MakeSplat fills each
        /// slot the first time that index is asked for.
        /// </summary>
        private static Sprite[] splats;
        /// <summary>
        /// Built once by the InkMaterial getter and returned from then on.
        /// </summary>
        private static Material inkMaterial;

        /// <summary>
        /// Make and MakeColor use this 0.25 twice: as the quarter-pixel offset of the first sample
        /// and as the 1/4 weight that averages four samples. Changing it changes the anti-aliasing
        /// of every sprite, not just a width.
        /// </summary>
        public const float PenWidth = 0.25f;
        /// <summary>
        /// Public bounds in 0..1 sprite coordinates. PlaneShape and EraserColor read WindowBottom
        /// as the number 0.30.
        /// </summary>
        public const float WindowBottom = 0.30f;
        public const float WindowTop = 0.692f;
        public const float WindowHalf = 0.0825f;
        /// <summary>
        /// Glass window bounds shared by LuxuryPenColor and GlassColor: y from 0.29 to 0.702 and a
        /// half-width of 0.375 of the sprite width. Both sprites are 88x352 with the same pivot, so
        /// the glass lands exactly in the hole the pen leaves open.
        /// </summary>
        private const float GlassBottom = 0.29f;
        private const float GlassTop = 0.702f;
        private const float GlassHalf = 0.375f;

        /// <summary>
        /// Outline draws every wall, seam and line of the luxury pen. Lacquer fills the grip
        /// section.
        /// </summary>
        private static readonly Color Outline = new Color(0.04f, 0.03f, 0.07f, 1f);
        private static readonly Color Lacquer = new Color(0.07f, 0.06f, 0.10f, 1f);
        /// <summary>
        /// Y positions of the dark joint lines. They match the section breaks in LuxuryPenColor's
        /// half-width chain. With the 0.0035 tolerance each line is about 0.007 of the height,
        /// roughly 2.5 pixels of 352.
        /// </summary>
        private static readonly float[] Seams = { 0.185f, 0.265f, 0.745f, 0.962f };

        /// <summary>
        /// Returns coverage at a point in 0..1 space. Make clamps the result, so values above 1
        /// count as full and values below 0 as empty. Fractional values give partial alpha, for
        /// example the 0.35 wing line in PlaneShape.
        /// </summary>
        private delegate float Shape(float x, float y);

        public static Sprite Disc
        {
            // A filled circle of radius 0.47 leaves a 0.03 margin, so the rim is never cut by the
            // texture border.
            get { return disc != null ? disc : disc = Make(64, 64, (x, y) => Circle(x, y, 0.5f, 0.5f, 0.47f)); }
        }

        public static Sprite Ring
        {
            get
            {
                if (ring != null) return ring;
                // Min of the outer disc and the inverted inner disc keeps only the band 0.38 < r
                // <= 0.47, a ring about 9% of the width thick.
                return ring = Make(64, 64, (x, y) =>
                    Mathf.Min(Circle(x, y, 0.5f, 0.5f, 0.47f),
                              1 - Circle(x, y, 0.5f, 0.5f, 0.38f)));
            }
        }

        public static Sprite Nib
        {
            // The pivot at y 0.02 sits at the narrow end of NibShape, so placing the sprite places
            // its point.
            get { return nib != null ? nib : nib = Make(48, 96, NibShape, new Vector2(0.5f, 0.02f)); }
        }

        public static Sprite Splat
        {
            // A single wide dome at 128x40. It is separate from the random round splats that
            // SplatVariant returns.
            get { return splat != null ? splat : splat = Make(128, 40, SplatShape); }
        }

        public static Sprite Gloss
        {
            // A flat ellipse, 0.46 by 0.38 of a 64x16 canvas, so it renders much wider than tall.
            get { return gloss != null ? gloss : gloss = Make(64, 16, (x, y) => Ellipse(x, y, 0.5f, 0.5f, 0.46f, 0.38f)); }
        }

        public static Sprite Spike
        {
            // The pivot at the bottom centre is the wide base of the triangle, so the spike rises
            // from its position.
            get { return spike != null ? spike : spike = Make(32, 48, SpikeShape, new Vector2(0.5f, 0)); }
        }

        public static Sprite Bar
        {
            get { return bar != null ? bar : bar = Make(64, 64, BarShape); }
        }

        public static Sprite Arrow
        {
            get { return arrow != null ? arrow : arrow = Make(64, 64, ArrowShape); }
        }

        public static Sprite Danger
        {
            get { return danger != null ? danger : danger = Make(64, 64, DangerShape); }
        }

        public static Sprite Cross
        {
            get { return cross != null ? cross : cross = Make(48, 48, CrossShape); }
        }

        // The red pen writes danger signs, purple writes springs, green writes
        // arrows, blue writes bars.
        public static Sprite Symbol(Ink c)
        {
            // Red, purple and green are matched by name. Every other ink value, blue included,
            // falls through to Bar.
            switch (c)
            {
                case Ink.Red: return Danger;
                case Ink.Purple: return Spring;
                case Ink.Green: return Arrow;
                default: return Bar;
            }
        }

        public static Sprite Spring
        {
            get { return spring != null ? spring : spring = Make(64, 64, SpringShape); }
        }

        public static Sprite PlaneIcon
        {
            get { return plane != null ? plane : plane = Make(64, 64, PlaneShape); }
        }

        public static Sprite BombIcon
        {
            get { return bomb != null ? bomb : bomb = Make(64, 64, BombShape); }
        }

        public static Sprite RightArrow
        {
            get { return rightArrow != null ? rightArrow : rightArrow = Make(64, 64, RightArrowShape); }
        }

        public static Sprite Eraser
        {
            // Same narrow-end pivot convention as Nib and Pen. The colour comes from EraserColor,
            // so the sprite is not meant for tinting.
            get { return eraser != null ? eraser : eraser = MakeColor(56, 120, EraserColor, new Vector2(0.5f, 0.02f)); }
        }

        public static Sprite Crumb
        {
            // An ellipse with the corner where x + y <= 0.25 cut away. Here PenWidth is only used
            // as that 0.25 threshold.
            get { return crumb != null ? crumb : crumb = Make(16, 12, (x, y) =>
                Ellipse(x, y, 0.5f, 0.5f, 0.46f, 0.36f) * (x + y > PenWidth ? 1 : 0)); }
        }

        // The writing surface behind the sketches.
        public static Sprite Paper
        {
            // Fills the area under a tent that peaks at y 0.9 above x 0.45 and drops 1.6 per unit
            // of x, and cuts it below y 0.08. At x 0.95 the limit is 0.1, leaving a sliver only
            // 0.02 tall.
            get { return paper != null ? paper : paper = Make(24, 24, (x, y) =>
                y < 0.9f - Mathf.Abs(x - 0.45f) * 1.6f && y > 0.08f ? 1 : 0); }
        }

        public static Sprite Star
        {
            get { return star != null ? star : star = Make(48, 48, StarShape); }
        }

        // Draw a wet drop of ink along a line.
        public static Sprite WaterInk
        {
            get { return waterInk != null ? waterInk : waterInk = Make(96, 96, WaterInkShape); }
        }

        // The glint that shimmers back and forth along the wet strip.
        public static Sprite WaterFilm
        {
            get { return waterFilm != null ? waterFilm : waterFilm = Make(96, 32, WaterFilmShape); }
        }

        // Builds every cached sprite and the ink material up front.
        public static void Warmup()
        {
            // Reading each property and discarding the value forces the texture to be built now
            // rather than on first draw. Order does not matter because each getter builds itself
            // at most once.
            _ = Disc;
            _ = Ring;
            _ = Nib;
            _ = Splat;
            _ = Gloss;
            _ = Spike;
            _ = Bar;
            _ = Arrow;
            _ = Danger;
            _ = Cross;
            _ = Pen;
            _ = PenBand;
            _ = InkMaterial;
            _ = Drip;
            // Builds the luxury-pen set through the same lazy getters.
            WarmupLuxury();
            // Fills every slot of the splat variant cache.
            for (var i = 0; i < SplatVariants; i++) SplatVariant(i);
        }

        public static Sprite Pen
        {
            // 48x200 at 200 pixels per unit makes the pen 0.24 by 1 world unit. The pivot at 0.01
            // sits at the tapered bottom.
            get { return pen != null ? pen : pen = MakeColor(48, 200, PenColor, new Vector2(0.5f, 0.01f)); }
        }

        public static Sprite PenBand
        {
            // Same size and pivot as Pen, so it overlays the pen exactly and can be tinted on its
            // own. It is a band from y 0.58 to 0.70 with a half-width of 0.36.
            get { return penBand != null ? penBand : penBand = Make(48, 200, (x, y) =>
                y > 0.58f && y < 0.70f && Mathf.Abs(x - 0.5f) < 0.36f ? 1 : 0, new Vector2(0.5f, 0.01f)); }
        }

        // A drop hanging from the tip, tapered and rounded at the foot.
        public static Sprite Drip
        {
            // The pivot at the top (y = 1) makes the drop hang down from where it is placed.
            // DripShape is wide at the top and rounded at the bottom.
            get { return drip != null ? drip : drip = Make(16, 64, DripShape, new Vector2(0.5f, 1f)); }
        }

        // Each variant is built once from its own seed.
        public static Sprite SplatVariant(int i)
        {
            // Created on demand, so SplatVariant works without Warmup.
            if (splats == null) splats = new Sprite[SplatVariants];
            // Folds any int, negative ones included, into range. For example -1 gives ((-1 % 5) +
            // 5) % 5 = 4, and 7 gives 2.
            i = ((i % SplatVariants) + SplatVariants) % SplatVariants;
            // Each index is built once from its own seed, so the same index always returns the
            // same silhouette.
            return splats[i] != null ? splats[i] : splats[i] = MakeSplat(i);
        }

        // The material for drawn ink strokes, a ragged strip of ink.
        public static Material InkMaterial
        {
            get
            {
                if (inkMaterial != null) return inkMaterial;
                // Copies the shared sprite material from FreezeRay.IceArt, so this material keeps
                // that shader and settings but gets its own texture and name.
                var mat = new Material(FreezeRay.IceArt.DefaultSpriteMaterial);
                mat.name = "MitarelMod_PenInk";
                // InkStrip's texture uses Repeat wrap, so strokes can tile it along their length.
                mat.mainTexture = InkStrip();
                // Keeps the material alive through unused-asset unloading, matching the sprites'
                // flags.
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                inkMaterial = mat;
                return inkMaterial;
            }
        }

        /// <summary>
        /// Per-ink stroke colour. The default branch covers blue and any other value.
        /// </summary>
        public static Color InkLine(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(0.84f, 0.1f, 0.09f);
                case Ink.Purple: return new Color(0.58f, 0.2f, 0.86f);
                case Ink.Green: return new Color(0.2f, 0.62f, 0.13f);
                default: return new Color(0.12f, 0.32f, 0.86f);
            }
        }

        /// <summary>
        /// A darker per-ink palette. Each entry is roughly the InkLine hue at lower brightness.
        /// </summary>
        public static Color InkSketch(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(0.5f, 0.03f, 0.04f);
                case Ink.Purple: return new Color(0.3f, 0.07f, 0.48f);
                case Ink.Green: return new Color(0.09f, 0.34f, 0.06f);
                default: return new Color(0.05f, 0.14f, 0.5f);
            }
        }

        // A horizontal ink strip with wavy edges and a slight grain.
        private static Texture2D InkStrip()
        {
            // 128x32 with Repeat wrap, so u tiles seamlessly along the stroke as long as the edge
            // wobble matches at u = 0 and u = 1.
            var tex = new Texture2D(128, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A fixed seed makes the strip the same every run. The same generator then feeds the
            // per-pixel grain in row order, so the grain is repeatable too.
            var rng = new System.Random(731);
            // Each phase is in 0..6.28, about one full cycle, so the three edge waves start at
            // random offsets.
            var phase1 = (float)rng.NextDouble() * 6.28f;
            var phase2 = (float)rng.NextDouble() * 6.28f;
            var phase3 = (float)rng.NextDouble() * 6.28f;
            var pixels = new Color32[128 * 32];
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    var u = x / 128f;
                    var v = (y + 0.5f) / 32f;
                    // Each frequency is a whole number of cycles across u in 0..1: 18.8496 is
                    // about 3·2π, 50.2656 about 8·2π and 119.3808 about 19·2π. The wavy edge
                    // therefore lines up where the texture wraps. Total wobble stays within
                    // ±0.105.
                    var wobble = 0.05f * Mathf.Sin(18.8496f * u + phase1)
                               + 0.035f * Mathf.Sin(50.2656f * u + phase2)
                               + 0.02f * Mathf.Sin(119.3808f * u + phase3);
                    // Distance inside the strip's edge. At the centre row (v = 0.5) it is 0.44
                    // plus the wobble; at the top and bottom rows it is about -0.06 plus the
                    // wobble, usually negative.
                    var edge = 0.5f - Mathf.Abs(v - 0.5f) - 0.06f + wobble;
                    // Alpha ramps from 0 to 1 over the first 0.05 of edge distance. The border is
                    // soft but narrow, and it follows the wobble.
                    var alpha = Mathf.Clamp01(edge / 0.05f);
                    // Grain is in 0.82..1.0. Below it is mapped through Lerp(0.93, 1) for
                    // brightness and Lerp(0.85, 1) for alpha, so the texture varies by only a few
                    // percent.
                    var grain = 0.82f + 0.18f * (float)rng.NextDouble();
                    // Brightness is 0.6 at edge distance 0.02 or less and rises to 1 at 0.22 or
                    // more, darkening the rim of the stroke.
                    var shade = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((edge - 0.02f) / 0.2f)) * Mathf.Lerp(0.93f, 1f, grain);
                    var g = (byte)Mathf.RoundToInt(255f * shade);
                    pixels[y * 128 + x] = new Color32(g, g, g,
                        (byte)Mathf.RoundToInt(255f * alpha * Mathf.Lerp(0.85f, 1f, grain)));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        // One blob pile per variant: a core plus satellites around it.
        private static Sprite MakeSplat(int seed)
        {
            // Seeds are spaced by 31: variant 0 uses 4100 and variant 1 uses 4131. Each variant is
            // fixed across runs.
            var rng = new System.Random(4100 + seed * 31);
            var core = 0.24f;
            var blobs = new List<Vector3>();
            // Each Vector3 holds a circle: x and y are the centre, z is the radius. The core
            // circle is centred with radius 0.24.
            blobs.Add(new Vector3(0.5f, 0.5f, core));
            // Next(4) returns 0..3, so there are 7 to 10 lobes.
            var lobes = 7 + rng.Next(4);
            for (var i = 0; i < lobes; i++)
            {
                // Lobes are spread evenly around the circle with up to 0.5 radians of jitter. They
                // sit 0.17 to 0.24 from the centre, squashed vertically by 0.85, with radii from
                // 0.07 to 0.14.
                var a = (float)i / lobes * 6.2832f + (float)rng.NextDouble() * 0.5f;
                var d = 0.17f + (float)rng.NextDouble() * 0.07f;
                blobs.Add(new Vector3(0.5f + Mathf.Cos(a) * d, 0.5f + Mathf.Sin(a) * d * 0.85f,
                    0.07f + (float)rng.NextDouble() * 0.07f));
            }
            // 4 to 7 small dots, 0.015 to 0.04 in radius, at random angles 0.33 to 0.46 out. They
            // can reach past the 0..1 canvas and are then clipped.
            var dots = 4 + rng.Next(4);
            for (var i = 0; i < dots; i++)
            {
                var a = (float)rng.NextDouble() * 6.2832f;
                var d = 0.33f + (float)rng.NextDouble() * 0.13f;
                blobs.Add(new Vector3(0.5f + Mathf.Cos(a) * d, 0.5f + Mathf.Sin(a) * d * 0.8f,
                    0.015f + (float)rng.NextDouble() * 0.025f));
            }
            // Coverage is the union of all circles. The lambda returns 1 at the first circle that
            // contains the point and 0 if none does.
            return Make(96, 96, (x, y) =>
            {
                foreach (var b in blobs)
                {
                    var dx = x - b.x;
                    var dy = y - b.y;
                    if (dx * dx + dy * dy <= b.z * b.z) return 1f;
                }
                return 0f;
            });
        }

        // A tapered lump with a rounded end.
        private static float DripShape(float x, float y)
        {
            // Half-width grows from 0.12 at y 0 to 0.42 at y 1 along y^1.5, so the body widens
            // toward the top, where the pivot holds it.
            var half = Mathf.Lerp(0.12f, 0.42f, Mathf.Pow(y, 1.5f));
            if (y > 0.18f && Mathf.Abs(x - 0.5f) < half) return 1;
            // Below y 0.18 the shape is a circle centred at y 0.14 with radius 0.24, which gives
            // the rounded foot.
            return Circle(x, y, 0.5f, 0.14f, 0.24f);
        }

        // Barrel up top, grip band in the middle, golden nib at the tip.
        private static Color PenColor(float x, float y)
        {
            // The pen is symmetric about x = 0.5, so half-widths are compared against the distance
            // from the centre line.
            var dx = Mathf.Abs(x - 0.5f);
            var outline = new Color(0.10f, 0.07f, 0.20f);
            // The bottom 20% tapers linearly from a half-width of 0.03 to 0.40. The top 6% is an
            // elliptical cap closing to 0 at y = 1. Between them the half-width is 0.40 up to y
            // 0.34 and 0.44 above.
            var half = y < 0.2f ? Mathf.Lerp(0.03f, 0.40f, y / 0.2f)
                : y > 0.94f ? 0.42f * Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow((y - 0.94f) / 0.06f, 2)))
                : (y < 0.34f ? 0.40f : 0.44f);
            // Outside the silhouette the pixel is clear. The next 0.09 inward and the bottom rows
            // below y 0.012 become the outline colour.
            if (dx > half) return Color.clear;
            if (dx > half - 0.09f || y < 0.012f) return outline;
            if (y < 0.2f)
            {
                if (dx < 0.035f && y > 0.03f && y < 0.13f) return outline; // the button's slit
                if (Circle(x, y, 0.5f, 0.14f, 0.05f) > 0) return outline; // the button
                // The left half is darker than the right, which gives a lit side.
                return x < 0.5f ? new Color(0.68f, 0.72f, 0.82f) : new Color(0.88f, 0.9f, 0.96f);
            }
            if (y < 0.34f) return new Color(0.24f, 0.22f, 0.34f); // the wider dark shoulder
            // Gold rings at y 0.34–0.38 and above y 0.92.
            if (y < 0.38f || y > 0.92f) return new Color(1f, 0.78f, 0.22f);
            // A lighter stripe between x 0.24 and 0.36 stands out as a highlight on the purple
            // barrel.
            return x > 0.24f && x < 0.36f ? new Color(0.70f, 0.5f, 0.98f) : new Color(0.5f, 0.26f, 0.86f);
        }

        /// <summary>Rasterises f onto a transparent canvas at 2x2 samples per pixel.</summary>
        private static Sprite MakeColor(int w, int h, Func<float, float, Color> f, Vector2 pivot)
        {
            // Unlike Make, colour comes from f, so these sprites carry their own colours and are
            // not meant for tinting.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var cols = new Color32[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var sum = Color.clear;
                    var alpha = 0f;
                    for (var j = 0; j < 2; j++)
                        for (var i = 0; i < 2; i++)
                        {
                            // Samples at the quarter and three-quarter points of the pixel on both
                            // axes, the same pattern Make uses.
                            var c = f((x + PenWidth + i * 0.5f) / w, (y + PenWidth + j * 0.5f) / h);
                            // Colour is averaged only where there is ink, so the
                            // seams never pick up a white or dark fringe.
                            sum += c * c.a;
                            alpha += c.a;
                        }
                    // Example: two gold samples with alpha 1 and two clear samples give sum =
                    // 2·gold and alpha 2. The colour is therefore pure gold and the final alpha
                    // 2·0.25 = 0.5. If all samples are clear the pixel stays clear, which also
                    // avoids dividing by zero.
                    var inked = alpha > 0 ? sum / alpha : Color.clear;
                    inked.a = alpha * PenWidth;
                    cols[y * w + x] = (Color32)inked;
                }
            tex.SetPixels32(cols);
            tex.Apply();
            // Pixels per unit is the longer side, so the longer side is one world unit. For
            // example, 88x352 is 0.25 by 1.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, Mathf.Max(w, h));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// Per-ink base colour. Hot, Dark, Light and InkPool below follow the same red, purple,
        /// green and default pattern.
        /// </summary>
        public static Color Main(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(1f, 0.2f, 0.13f);
                case Ink.Purple: return new Color(0.76f, 0.38f, 1f);
                case Ink.Green: return new Color(0.43f, 0.93f, 0.2f);
                default: return new Color(0.22f, 0.62f, 1f);
            }
        }

        public static Color Hot(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(1f, 0.55f, 0.16f);
                case Ink.Purple: return new Color(1f, 0.6f, 0.95f);
                case Ink.Green: return new Color(0.7f, 1f, 0.35f);
                default: return new Color(0.5f, 0.85f, 1f);
            }
        }

        public static Color Dark(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(0.33f, 0.02f, 0.03f);
                case Ink.Purple: return new Color(0.22f, 0.04f, 0.36f);
                case Ink.Green: return new Color(0.08f, 0.28f, 0.05f);
                default: return new Color(0.04f, 0.15f, 0.42f);
            }
        }

        public static Color Light(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(1f, 0.85f, 0.6f);
                case Ink.Purple: return new Color(0.96f, 0.85f, 1f);
                case Ink.Green: return new Color(0.88f, 1f, 0.62f);
                default: return new Color(0.85f, 0.97f, 1f);
            }
        }

        public static Color InkPool(Ink c)
        {
            switch (c)
            {
                case Ink.Red: return new Color(0.42f, 0.04f, 0.07f);
                case Ink.Purple: return new Color(0.34f, 0.08f, 0.5f);
                case Ink.Green: return new Color(0.1f, 0.36f, 0.08f);
                default: return new Color(0.07f, 0.16f, 0.5f);
            }
        }

        /// <summary>
        /// Shorthand for a centred pivot.
        /// </summary>
        private static Sprite Make(int w, int h, Shape f)
        {
            return Make(w, h, f, new Vector2(0.5f, 0.5f));
        }

        private static Sprite Make(int w, int h, Shape f, Vector2 pivot)
        {
            // Make leaves the texture's colour white and writes only alpha, so a SpriteRenderer's
            // colour tints the shape directly.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[w * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // 2x2 supersampling keeps circles off the pixel grid from looking ragged.
                    var sum = 0f;
                    for (var j = 0; j < 2; j++)
                        for (var i = 0; i < 2; i++)
                            sum += Mathf.Clamp01(f((x + PenWidth + i * 0.5f) / w,
                                (y + PenWidth + j * 0.5f) / h));
                    // Four clamped samples are summed and scaled by 0.25·255. For example, three
                    // of four samples inside gives 0.75·255, which rounds to 191.
                    var a = (byte)Mathf.RoundToInt(sum * PenWidth * 255);
                    pixels[y * w + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Pixels per unit is the longer side. With the default pivot a 64x64 sprite is one
            // unit across, centred on its position.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, Mathf.Max(w, h));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        private static float Circle(float x, float y, float cx, float cy, float r)
        {
            // A hard inside-or-outside test. Soft edges come only from Make's 2x2 sampling, giving
            // at most five alpha levels.
            return Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) <= r ? 1f : 0f;
        }

        private static float Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            // Normalising by each radius turns the ellipse test into a unit-circle test.
            var dx = (x - cx) / rx;
            var dy = (y - cy) / ry;
            return dx * dx + dy * dy <= 1 ? 1f : 0f;
        }

        // Marker body from the top down to a small writing tip at the bottom.
        private static float NibShape(float x, float y)
        {
            // Half-width grows linearly from 0.04 at y 0 to 0.42 at y 0.55 and then stays
            // constant. The narrow end matches Nib's low pivot.
            var half = y < 0.55f ? Mathf.Lerp(0.04f, 0.42f, y / 0.55f) : 0.42f;
            if (Mathf.Abs(x - 0.5f) > half) return 0f;
            if (y > 0.12f && y < 0.42f && Mathf.Abs(x - 0.5f) < 0.025f) return 0f; // vent slit
            if (Circle(x, y, 0.5f, 0.42f, 0.06f) > 0) return 0f;                   // button
            return 1f;
        }

        // A lumpy dome with a flat bottom.
        private static float SplatShape(float x, float y)
        {
            // Maps x into -1..1 across 96% of the width. Columns outside that are empty.
            var nx = (x - 0.5f) / 0.48f;
            if (Mathf.Abs(nx) > 1) return 0f;
            // Base height 0.18 plus a half-ellipse of 0.62. At the centre column the top is 0.80
            // before the lumps; at the sides it is 0.18.
            var top = 0.18f + 0.62f * Mathf.Sqrt(1 - nx * nx); // flat bottom, round belly
            top += 0.06f * Mathf.Sin(x * 14) + 0.035f * Mathf.Sin(x * 31 + 1.3f); // lumps
            if (y > top || y < 0.06f) return 0f;
            return 1f;
        }

        private static float Smooth(float from, float to, float v)
        {
            // Works with from > to as a falling ramp. Smooth(1, 0.8, x) is 1 for x <= 0.8 and 0 at
            // x = 1. Callers must never pass from == to.
            return Mathf.SmoothStep(0f, 1, Mathf.Clamp01((v - from) / (to - from)));
        }

        private static float WaterInkShape(float x, float y)
        {
            // Each end fades over 20% of the width. Multiplied with the other factors, coverage is
            // a product of soft ramps rather than a hard silhouette.
            var lr = Smooth(0f, 0.2f, x) * Smooth(1f, 0.8f, x); // pointed ends
            var top = Smooth(1f, 0.94f, y);                     // soft top edge
            // y^1.6 makes the drop faint at the bottom and dense toward the top. At y 0.5 this
            // factor is about 0.33.
            var grow = Mathf.Pow(y, 1.6f);
            // Perlin noise is sampled at fixed offsets, so the pattern is the same every run. It
            // scales coverage between about 0.62 and 1.
            var wobble = 0.62f + 0.38f * Mathf.PerlinNoise(x * 5 + 3.1f, y * 3.2f + 7.7f);
            // A sine wave across x, with its phase bent by noise, adds ripples that scale coverage
            // between 0.72 and 1.
            var slope = 0.5f + 0.5f * Mathf.Sin(x * 23 + Mathf.PerlinNoise(x * 3, 0.5f) * 6);
            return lr * top * grow * wobble * (0.72f + 0.28f * slope);
        }

        private static float WaterFilmShape(float x, float y)
        {
            // Ends fade over 12% on each side. The band peaks at y 0.5 and is full where |y - 0.5|
            // < about 0.19, because of the 1.6 gain.
            var ends = Smooth(0f, 0.12f, x) * Smooth(1f, 0.88f, x);
            var band = Mathf.Clamp01((1 - Mathf.Abs(y - 0.5f) * 2) * 1.6f);
            var lump = 0.75f + 0.25f * Mathf.PerlinNoise(x * 9, 1.3f);
            return ends * band * lump;
        }

        // Upward arrow head over a zigzag coil standing on a base.
        private static float SpringShape(float x, float y)
        {
            // Triangle head from y 0.74 to 0.98. Its half-width is 0.9 times the distance to 0.98,
            // so 0.216 at its base.
            if (y > 0.74f && y < 0.98f && Mathf.Abs(x - 0.5f) < (0.98f - y) * 0.9f) return 1f; // head
            if (y > 0.08f && y < 0.7f)
            {
                // Maps y from 0.08 to 0.7 onto three full sine cycles, so the coil zigzags three
                // times with an amplitude of 0.28 and a half-thickness of 0.08.
                var t = (y - 0.08f) / 0.62f * 3f * Mathf.PI * 2f;
                var cx = 0.5f + Mathf.Sin(t) * 0.28f;
                if (Mathf.Abs(x - cx) < 0.08f) return 1f; // wavy coil
            }
            return y > 0.04f && y < 0.12f && x > 0.2f && x < 0.8f ? 1f : 0f; // spring end
        }

        private static float PlaneShape(float x, float y)
        {
            // A wedge whose top edge runs from 0.78 down to 0.5 and whose bottom edge runs from
            // 0.30 up to 0.5. The two edges meet in a point at x 0.92.
            if (x < 0.08f || x > 0.92f) return 0;
            var t = (x - 0.08f) / 0.84f;
            if (y > Mathf.Lerp(0.78f, 0.5f, t) || y < Mathf.Lerp(WindowBottom, 0.5f, t)) return 0;
            // The wing line returns 0.35, which Make turns into partial alpha, so it shows as a
            // see-through crease rather than a gap.
            return Mathf.Abs(y - Mathf.Lerp(0.53f, 0.5f, t)) < 0.025f ? 0.35f : 1; // wing line
        }

        private static float BombShape(float x, float y)
        {
            // Parts are combined with Max, which is their union: a ball, a neck, a wavy wick and a
            // spark circle.
            var ball = Circle(x, y, 0.45f, 0.42f, 0.34f);
            var neck = x > 0.58f && x < 0.74f && y > 0.66f && y < 0.8f ? 1f : 0f;
            var wick = Mathf.Abs(y - (0.78f + Mathf.Sin(x * 14) * 0.04f)) < 0.035f && x > 0.68f && x < 0.92f ? 1f : 0f;
            var spark = Circle(x, y, 0.92f, 0.8f, 0.06f);
            return Mathf.Max(Mathf.Max(ball, neck), Mathf.Max(wick, spark));
        }

        private static float RightArrowShape(float x, float y)
        {
            // The shaft runs to x 0.6 and the head starts at 0.5, so they overlap and leave no
            // seam. The head's half-width at x 0.5 is 0.396.
            if (x > 0.08f && x < 0.6f && Mathf.Abs(y - 0.5f) < 0.12f) return 1f; // shaft
            if (x >= 0.5f && x < 0.94f && Mathf.Abs(y - 0.5f) < (0.94f - x) * 0.9f) return 1f; // pointed head
            return 0f;
        }

        private static float StarShape(float x, float y)
        {
            // Two perpendicular tapered rays plus a bright core. Unlike most shapes, the result is
            // graded coverage, not 0 or 1.
            var dx = Mathf.Abs(x - 0.5f);
            var dy = Mathf.Abs(y - 0.5f);
            var core = Mathf.Sqrt(dx * dx + dy * dy);
            var rays = Mathf.Max(0.5f - dx * 9, 0) * Mathf.Max(0, 1 - dy * 2.1f)
                     + Mathf.Max(0.5f - dy * 9, 0) * Mathf.Max(0, 1 - dx * 2.1f);
            // The core term is positive only within 0.22 of the centre, and the 2.2 and 6 gains
            // saturate the middle to full coverage.
            return Mathf.Clamp01(rays * 2.2f + Mathf.Max(0, 0.22f - core) * 6);
        }

        // Eraser: pink body, blue cap with a white band.
        private static Color EraserColor(float x, float y)
        {
            var dx = Mathf.Abs(x - 0.5f);
            var outline = new Color(0.12f, 0.08f, 0.18f);
            // The base below y 0.06 is narrower (0.36) than the body (0.42), which gives a stepped
            // foot.
            var half = y < 0.06f ? 0.36f : 0.42f;
            if (dx > half || y > 0.99f) return Color.clear;
            if (dx > half - 0.08f || y < 0.015f || y > 0.965f) return outline;
            if (y < 0.42f) // pink body part
            {
                // In the bottom rows, pixels farther than 0.30 from the centre line are cleared,
                // rounding off the corners.
                if (y < 0.05f && dx > WindowBottom) return Color.clear; // bottom corners sliced off
                return x < 0.5f ? new Color(0.93f, 0.52f, 0.62f) : new Color(1f, 0.66f, 0.74f);
            }
            if (y < 0.46f) return outline; // body/cap seam
            if (y > 0.62f && y < 0.7f) return new Color(0.95f, 0.96f, 1); // white separator
            return x < 0.5f ? new Color(0.18f, 0.36f, 0.78f) : new Color(0.26f, 0.48f, 0.92f);
        }

        // Triangle: wide at the bottom, pointed at the top.
        private static float SpikeShape(float x, float y)
        {
            // Half-width shrinks linearly from 0.48 at y 0 to 0 at y 1.
            var half = 0.48f * (1 - y);
            return Mathf.Abs(x - 0.5f) > half ? 0f : 1f;
        }

        // A bar with rounded ends standing on two feet.
        private static float BarShape(float x, float y)
        {
            // A rectangle with round end caps centred at x 0.14 and 0.86 forms the bar. The feet
            // are separate blocks at y 0.24–0.32, below the bar with a gap.
            if (x > 0.14f && x < 0.86f && y > 0.46f && y < 0.66f) return 1f; // the bar
            if (Circle(x, y, 0.14f, 0.56f, 0.1f) > 0 || Circle(x, y, 0.86f, 0.56f, 0.1f) > 0) return 1f;
            if (y > 0.24f && y < 0.32f && ((x > 0.26f && x < 0.42f) || (x > 0.58f && x < 0.74f))) return 1f;
            return 0f;
        }

        private static float ArrowShape(float x, float y)
        {
            // The shaft spans y 0.42–0.88. The head's tip is at y 0.1 and it widens by 1 per unit
            // of y up to a half-width of 0.4 at y 0.5, so it points toward y = 0.
            if (y > 0.42f && y < 0.88f && Mathf.Abs(x - 0.5f) < 0.13f) return 1f; // shaft
            if (y <= 0.5f && y > 0.1f)
            {
                if (Mathf.Abs(x - 0.5f) < y - 0.1f) return 1f; // head, widest at the shaft
            }
            return 0f;
        }

        // Three spikes on a flat base.
        private static float DangerShape(float x, float y)
        {
            // Three triangles stand on a shared base at y 0.12, the middle one the tallest, each
            // with a base half-width of 0.15.
            float[] cx = { 0.24f, 0.50f, 0.76f };
            float[] h = { 0.60f, 0.82f, 0.60f };
            // Flat bottom edge.
            if (y < 0.18f && y > 0.08f && x > 0.1f && x < 0.9f) return 1f;
            // Upward pointing triangles.
            for (var i = 0; i < 3; i++)
            {
                var t = (y - 0.12f) / h[i]; // 0 at base, 1 at peak
                if (t >= 0 && t <= 1 && Mathf.Abs(x - cx[i]) <= 0.15f * (1 - t)) return 1f;
            }
            return 0f;
        }

        private static float CrossShape(float x, float y)
        {
            // x−y and x+y measure the distance from the two diagonals through the centre, so the
            // result is an X clipped to a square of half-size 0.42.
            var stemV = Mathf.Abs(x - 0.5f - (y - 0.5f));
            var stemH = Mathf.Abs(x - 0.5f + (y - 0.5f));
            return Mathf.Abs(x - 0.5f) < 0.42f && Mathf.Abs(y - 0.5f) < 0.42f
                && (stemV < 0.12f || stemH < 0.12f) ? 1f : 0f;
        }
        // ------------------- Luxurious ballpoint pen -------------------

        private static Sprite luxPen, luxGlass, inkBar;
        /// <summary>
        /// Lazy caches for the luxury-pen and special-icon getters.
        /// </summary>
        private static Sprite infinity, carpet, iceCube, snowflake, engineIcon;

        // A long thin bar of ink, brighter toward the top.
        public static Sprite InkBar
        {
            // The pivot at the bottom edge makes the bar grow upward from its position. At 128
            // pixels per unit it is 0.25 by 1 unit.
            get { return inkBar != null ? inkBar : inkBar = MakeColor(32, 128, InkBarColor, new Vector2(0.5f, 0f)); }
        }

        private static Color InkBarColor(float x, float y)
        {
            // Bright leading edge, a drying trail, soft sides.
            var trail = Mathf.Lerp(0.72f, 1f, y);
            // Brightness falls off with the square of the distance from the centre: 1 at the
            // middle and 0.78 at the sides.
            var width = Mathf.Lerp(1f, 0.78f, Mathf.Abs(x - 0.5f) * 2f * Mathf.Abs(x - 0.5f) * 2f);
            var v = trail * width;
            return new Color(v, v, v);
        }


        // A gold ballpoint with a grooved cap, a dark clip collar, a glass
        // window, a lacquered grip and a round tip.
        public static Sprite LuxuryPen
        {
            // The pivot sits just above the bottom edge at y 0.004, the same as PenGlass, so the
            // two stay aligned when stacked.
            get { return luxPen != null ? luxPen : luxPen = MakeColor(88, 352, LuxuryPenColor, new Vector2(0.5f, 0.004f)); }
        }

        // The see-through barrel, drawn over the pen.
        public static Sprite PenGlass
        {
            // Drawn as a separate sprite so the glass can sit in the window LuxuryPenColor leaves
            // clear.
            get { return luxGlass != null ? luxGlass : luxGlass = MakeColor(88, 352, GlassColor, new Vector2(0.5f, 0.004f)); }
        }

        public static Sprite Infinity
        {
            // Traced as a stroked curve, so the cost is up to 120 segment distance checks per
            // sample.
            get { return infinity != null ? infinity : infinity = Make(96, 48, InfinityShape); }
        }

        public static Sprite Carpet
        {
            // Wide (160x56) with a centred pivot. The colour comes from CarpetColor.
            get { return carpet != null ? carpet : carpet = MakeColor(160, 56, CarpetColor, new Vector2(0.5f, 0.5f)); }
        }

        public static Sprite IceCube
        {
            get { return iceCube != null ? iceCube : iceCube = MakeColor(96, 96, IceCubeColor, new Vector2(0.5f, 0.5f)); }
        }

        public static Sprite Snowflake
        {
            get { return snowflake != null ? snowflake : snowflake = Make(64, 64, SnowflakeShape); }
        }

        public static Sprite EngineIcon
        {
            get { return engineIcon != null ? engineIcon : engineIcon = Make(64, 64, EngineShape); }
        }

        public static void WarmupLuxury()
        {
            // Also called at the end of Warmup. It can be called on its own to build just this
            // set.
            _ = LuxuryPen;
            _ = PenGlass;
            _ = InkBar;
            _ = Infinity;
            _ = Carpet;
            _ = IceCube;
            _ = Snowflake;
        }

        // A badge for every special ability.
        public static Sprite SpecialIcon(Special kind)
        {
            // Each icon is cached in its own field the first time its case is hit. Cases that
            // reuse a shared sprite go through that sprite's getter.
            switch (kind)
            {
                case Special.Blizzard: return iconBlizzard != null ? iconBlizzard : iconBlizzard = Make(64, 64, BlizzardShape);
                case Special.Snake: return iconSnake != null ? iconSnake : iconSnake = Make(64, 64, SnakeShape);
                case Special.Boomerang: return iconBoomerang != null ? iconBoomerang : iconBoomerang = Make(64, 64, BoomerangShape);
                case Special.FireTurret: return iconFlame != null ? iconFlame : iconFlame = Make(64, 64, FlameShape);
                case Special.Coaster: return Infinity;
                case Special.Plane: return PlaneIcon;
                case Special.Bomb: return BombIcon;
                case Special.Lift: return iconLift != null ? iconLift : iconLift = Make(64, 64, LiftShape);
                case Special.Bubble: return iconBubble != null ? iconBubble : iconBubble = Make(64, 64, BubbleShape);
                // Portal, Vortex and Hypno share one Spiral sprite.
                case Special.Portal:
                case Special.Vortex:
                case Special.Hypno: return Spiral;
                case Special.Tornado: return iconFunnel != null ? iconFunnel : iconFunnel = Make(64, 64, FunnelShape);
                case Special.Wave: return iconWave != null ? iconWave : iconWave = Make(64, 64, WaveShape);
                case Special.Snowflake: return Snowflake;
                case Special.Bowling: return iconBowling != null ? iconBowling : iconBowling = Make(64, 64, BowlingShape);
                case Special.Shuriken: return iconShuriken != null ? iconShuriken : iconShuriken = Make(64, 64, ShurikenShape);
                case Special.SpikeBall: return iconSpikeBall != null ? iconSpikeBall : iconSpikeBall = Make(64, 64, SpikeBallShape);
                case Special.Lightning: return iconBolt != null ? iconBolt : iconBolt = Make(64, 64, BoltShape);
                case Special.Launcher: return iconChevrons != null ? iconChevrons : iconChevrons = Make(64, 64, ChevronsShape);
                case Special.BouncyBall: return iconBall != null ? iconBall : iconBall = Make(64, 64, BallShape);
                case Special.SuperSpring: return Spring;
                case Special.PowerStar: return Star5;
                // Any special not listed gets the right arrow.
                default: return RightArrow;
            }
        }

        // Spiral for the portal, the vortex and the hypno specials.
        public static Sprite Spiral
        {
            get { return iconSpiral != null ? iconSpiral : iconSpiral = Make(64, 64, SpiralShape); }
        }

        public static Sprite Star5
        {
            get { return iconStar5 != null ? iconStar5 : iconStar5 = Make(64, 64, Star5Shape); }
        }
        /// <summary>
        /// Cache fields for SpecialIcon, Spiral and Star5. iconClock is declared here too.
        /// </summary>
        private static Sprite iconLift, iconBubble, iconSpiral, iconWave, iconBowling, iconFunnel, iconShuriken;
        private static Sprite iconSpikeBall, iconBolt, iconChevrons, iconBall, iconStar5, iconClock, iconBoomerang, iconFlame;
        private static Sprite iconBlizzard, iconSnake;

        // Gold shaded by column: darker on the left, a bright highlight right of centre.
        private static Color Gold(float x, float y)
        {
            // The y argument is ignored; only the column decides the shade: dark below x 0.42, a
            // bright streak at x 0.58–0.68, mid gold elsewhere.
            var c = new Color(0.96f, 0.76f, 0.28f);
            if (x < 0.42f) c = new Color(0.80f, 0.58f, 0.17f);
            if (x > 0.58f && x < 0.68f) c = new Color(1f, 0.93f, 0.62f);
            return c;
        }

        // The pen faces straight up: gold cap with a silver button at the
        // top, dark clip collar, glass window, gold ring, lacquered grip
        // with a gold mark and a silver ball at the tip.
        private static Color LuxuryPenColor(float x, float y)
        {
            // The half-width chain gives one profile per section: a square-root dome up to y
            // 0.185, a slight flare to the clip, then fixed widths around the window and ring, a
            // taper along the grip and an elliptical cap after y 0.962. Everything outside it is
            // clear.
            var dx = Mathf.Abs(x - 0.5f);

            // Half width of the outline per section.
            var half = y < 0.185f ? 0.02f + 0.36f * Mathf.Sqrt(Mathf.Max(0, y) / 0.185f)
                : y < 0.265f ? Mathf.Lerp(0.36f, 0.39f, (y - 0.185f) / 0.08f)
                : y < 0.29f ? 0.43f
                : y < 0.702f ? 0.42f
                : y < 0.745f ? 0.45f
                : y < 0.962f ? Mathf.Lerp(0.44f, 0.41f, (y - 0.745f) / 0.217f)
                : 0.41f * Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow((y - 0.962f) / 0.038f, 2)));
            if (dx > half) return Color.clear;

            // The window stays open for the glass; only its side walls are drawn.
            if (y >= GlassBottom && y < GlassTop)
            {
                // This check runs before the outline and seam checks, so nothing is drawn over the
                // hole. Only the outer sliver from 0.375 to 0.42 becomes wall.
                if (dx <= GlassHalf) return Color.clear;
                return Outline;
            }

            // Every body joint is a single dark line.
            if (dx > half - 0.045f || y < 0.006f) return Outline;
            // A seam within 0.0035 of any Seams entry overrides the fill of whatever section it
            // falls in.
            foreach (var seam in Seams)
                if (Mathf.Abs(y - seam) < 0.0035f) return Outline;

            // --- cap: top line, button, silver sheen, grooves, gold ---
            if (y < 0.185f)
            {
                // A thin vertical line, 0.036 wide, from y 0.008 to 0.11.
                if (dx < 0.018f && y > 0.008f && y < 0.11f) return Outline; // top line
                if (Circle(x, y, 0.5f, 0.114f, 0.04f) > 0) return Outline;  // button
                // A tapered silver patch, limited by 55% of the half-width and a line that narrows
                // toward lower y. The left half is darker.
                if (dx < half * 0.55f && y > 0.042f && y < 0.16f && dx < 0.2f - (0.16f - y) * 0.6f)
                    return x < 0.5f ? new Color(0.70f, 0.74f, 0.82f) : new Color(0.90f, 0.92f, 0.97f);
                // Where the sine of the mixed y and dx phase is near zero, diagonal grooves cross
                // the gold.
                if (Mathf.Abs(Mathf.Sin(y * 60f + dx * 40f)) < 0.12f && y > 0.03f)
                    return new Color(0.72f, 0.52f, 0.14f); // groove
                return Gold(x, y);
            }
            // The dark collar below the glass, with a light streak at x 0.62–0.70 and a mid-grey
            // line at x 0.30–0.34.
            if (y < 0.265f) return x > 0.62f && x < 0.70f ? new Color(0.46f, 0.46f, 0.52f)
                : (x > 0.3f && x < 0.34f ? new Color(0.20f, 0.20f, 0.25f) : new Color(0.09f, 0.09f, 0.11f)); // the clip
            // --- gold rings on both sides of the window ---
            if (y < GlassBottom) return Gold(x, y);
            // The ring between the glass and the grip gets a dark line at y 0.7235, within ±0.003.
            if (y < 0.745f) return Math.Abs(y - 0.7235f) < 0.003f ? new Color(0.62f, 0.44f, 0.12f) : Gold(x, y);
            if (y < 0.962f)
            {
                // Grip: a gold mark, a gold stripe and a metal strip on lacquer.
                if (Circle(x, y, 0.68f, 0.778f, 0.058f) > 0) return Gold(x + 0.1f, y); // mark
                // A gold stripe down the right of the grip. The left 0.03 of it is darker, giving
                // a rounded look.
                if (x > 0.63f && x < 0.73f && y > 0.778f && y < 0.952f)
                    return x < 0.66f ? new Color(0.8f, 0.58f, 0.17f) : new Color(1f, 0.9f, 0.55f);
                // Here GlassBottom is used only as the 0.29 right edge of the metal strip.
                if (x > 0.24f && x < GlassBottom) return new Color(0.36f, 0.35f, 0.43f); // metal strip
                return Lacquer;
            }
            // A circle of radius 0.075 centred at y 0.978 fills most of the elliptical end cap.
            // Any cap pixels outside it fall through to gold.
            if (Circle(x, y, 0.5f, 0.978f, 0.075f) > 0) // the ball at the tip
                return x < 0.48f ? new Color(0.82f, 0.86f, 0.95f) : new Color(0.98f, 0.98f, 1f);
            return Gold(x, y);
        }

        // The glass window: bright rims, a glint line every tenth of its
        // height, light walls and a faint tint.
        private static Color GlassColor(float x, float y)
        {
            var dx = Mathf.Abs(x - 0.5f);
            // Clear everywhere outside the window rectangle, so the glass sprite covers nothing
            // but the window.
            if (y < GlassBottom || y >= GlassTop || dx > GlassHalf) return Color.clear;
            // t is the position within the window, 0 at GlassBottom and 1 at GlassTop.
            var t = (y - GlassBottom) / (GlassTop - GlassBottom);
            if (t < 0.025f || t > 0.975f) return new Color(0.92f, 0.96f, 1f, 0.55f); // the rims
            // wave is about 0.05 whenever t is a multiple of 0.1, so the glint test below draws a
            // thin line every tenth of the window. The middle one, at t 0.5, reaches farther right
            // (to 0.79 instead of 0.74).
            var wave = Mathf.Repeat(t + 0.05f, 0.1f);
            if (x > 0.66f && x < (Mathf.Abs(t - 0.5f) < 0.03f ? 0.79f : 0.74f) && wave > 0.045f && wave < 0.055f)
                return new Color(0.98f, 0.98f, 1f, 0.75f);
            if (x > 0.2f && x < 0.255f) return new Color(1, 1, 1, 0.55f); // wall
            if (x > 0.28f && x < 0.296f) return new Color(1, 1, 1, 0.30f); // thin secondary wall
            if (dx > 0.335f) return new Color(0.75f, 0.85f, 1f, 0.42f); // the edges
            // Here PenWidth is a distance: dx > 0.25 together with x > 0.6 means x > 0.75, a dark
            // band along the right side.
            if (x > 0.6f && dx > PenWidth) return new Color(0f, 0.02f, 0.08f, 0.18f); // shadow
            // The remaining glass has alpha 0.10. MakeColor keeps that colour and alpha when all
            // four samples agree.
            return new Color(0.85f, 0.92f, 1f, 0.10f);
        }

        // Infinity symbol: sample the lemniscate and keep the pixels whose
        // distance to the curve is within the stroke radius.
        private static Vector2[] infinityPts;

        private static float InfinityShape(float x, float y)
        {
            // The lemniscate points are built once on the first call and shared by every later
            // sample.
            if (infinityPts == null)
            {
                infinityPts = new Vector2[120];
                for (var i = 0; i < infinityPts.Length; i++)
                {
                    // Uses the lemniscate of Bernoulli, x = cos a / (1 + sin² a) and y = sin a cos
                    // a / (1 + sin² a), scaled by 0.42 in x and 0.75 in y about the centre.
                    var a = (float)i / infinityPts.Length * Mathf.PI * 2;
                    var s = Mathf.Sin(a);
                    var den = 1 + s * s;
                    infinityPts[i] = new Vector2(0.5f + 0.42f * Mathf.Cos(a) / den,
                        0.5f + 0.75f * s * Mathf.Cos(a) / den);
                }
            }
            // The modulo joins the last point back to the first, closing the loop. A pixel counts
            // when it is within 0.065 of any segment.
            for (var i = 0; i < infinityPts.Length; i++)
                if (SegDist(x, y, infinityPts[i], infinityPts[(i + 1) % infinityPts.Length]) < 0.065f)
                    return 1f;
            return 0f;
        }
        // Carpet: a wavy cream strip with a dark border, a red stripe and
        // light blue seams.
        private static Color CarpetColor(float x, float y)
        {
            // Wavy outline, curling up at both ends.
            var bulge = 0.07f * Mathf.Sin(x * Mathf.PI * 2.4f + 0.6f);
            // The sixth power keeps the middle almost flat and lifts the ends. At x 0 or 1 both
            // edges rise by 0.2; at x 0.75 by only about 0.003.
            var curveExtra = Mathf.Pow(Mathf.Abs(x - 0.5f) * 2, 6) * 0.2f;
            var top = 0.7f + bulge + curveExtra;
            var bottom = 0.22f + bulge + curveExtra;
            // Clear outside the wavy band and in the outer 4% at each end.
            if (x < 0.04f || x > 0.96f || y > top || y < bottom) return Color.clear;
            if (y > top - 0.06f || y < bottom + 0.06f || x < 0.065f || x > 0.935f) return new Color(0.33f, 0.3f, 0.40f); // wrap border
            // along is the fraction of the way from the bottom edge to the top edge of the band at
            // this column.
            var along = (y - bottom) / (top - bottom);
            if (Mathf.Abs(x - 0.16f) < 0.006f) return new Color(0.95f, 0.45f, 0.5f); // guide stripe
            // Seams sit where along is near 0.11, 0.33, 0.55, 0.77 and 0.99. The guide stripe is
            // tested first and wins where they cross.
            if (Mathf.Abs(Mathf.Repeat(along, 0.22f) - 0.11f) < 0.018f) return new Color(0.7f, 0.82f, 0.98f); // shiny seam
            // Here PenWidth is only the 0.25 threshold: the upper 75% of the band is the bright
            // cream, the lower part the duller one.
            if (along >= PenWidth) return new Color(0.99f, 0.98f, 0.93f); // sheen
            return new Color(0.86f, 0.85f, 0.80f);
        }

        // Ice cube: rounded square with a light border, a diagonal glint in
        // the corner and a small check mark.
        private static Color IceCubeColor(float x, float y)
        {
            var dx = Mathf.Abs(x - 0.5f);
            var dy = Mathf.Abs(y - 0.5f);
            var corner = 0.12f;
            // ox and oy measure how far the point sticks out of an inner square of half-size 0.34.
            // A rounded square of half-size 0.46 is every point within 0.12 of that inner square.
            var ox = Mathf.Max(0, dx - (0.46f - corner));
            var oy = Mathf.Max(0, dy - (0.46f - corner));
            var dc = Mathf.Sqrt(ox * ox + oy * oy);
            // For example, the corner (0.96, 0.96) gives ox = oy = 0.12 and dc of about 0.17, so
            // it is clear. The edge midpoint (0.95, 0.5) gives dc = 0.11, inside the 0.04 border
            // band.
            if (dc > corner) return Color.clear; // quarter-circle corners
            if (dc > corner - 0.04f) return new Color(0.92f, 0.98f, 1f, 0.95f); // border
            // x − y between −0.42 and −0.30 is a diagonal strip toward the upper left. The x <
            // 0.45 test keeps it in that corner.
            var diag = x - y;
            if (diag > -0.42f && diag < -0.30f && x < 0.45f) return new Color(1f, 1, 1, 0.6f); // diagonal glint
            var checkWidth = 0.012f;
            // Two segments of width 0.012 meet at (0.74, 0.52) and form the check mark.
            if (SegDist(x, y, new Vector2(0.62f, 0.30f), new Vector2(0.74f, 0.52f)) < checkWidth
                || SegDist(x, y, new Vector2(0.74f, 0.52f), new Vector2(0.70f, 0.68f)) < checkWidth)
                return new Color(1f, 1, 1, 0.75f); // small check mark
            return new Color(0.68f, 0.88f, 1f, 0.42f);
        }

        private static float SegDist(float x, float y, Vector2 a, Vector2 b)
        {
            var p = new Vector2(x, y);
            var ab = b - a;
            // Projects the point onto the segment and clamps to its ends. A zero-length segment
            // returns the distance to a.
            var t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (a + ab * t - p).magnitude;
        }

        private static bool InPoly(float x, float y, Vector2[] poly)
        {
            // Even-odd ray casting: each edge that crosses the point's row to the right of it
            // flips inside. Self-intersecting polygons follow the even-odd rule.
            var inside = false;
            for (var i = 0; i < poly.Length; i++)
            {
                var j = (i + poly.Length - 1) % poly.Length;
                // The strict comparison on y skips horizontal edges, so the division below never
                // divides by zero.
                if (poly[i].y > y != poly[j].y > y &&
                    x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        // Lift: a bar below a flag pointing right.
        private static float LiftShape(float x, float y)
        {
            // The flag's box and triangular tab overlap between x 0.55 and 0.62, so they join
            // without a gap.
            if (y > 0.2f && y < 0.34f && x > 0.12f && x < 0.88f) return 1f; // bar
            if (y > 0.56f && y < 0.68f && x > 0.12f && x < 0.62f) return 1f; // box
            if (x >= 0.55f && x < 0.9f && Mathf.Abs(y - 0.62f) < (0.9f - x) * 0.75f) return 1f; // tab
            return 0f;
        }

        // Bubble: ring with two small highlights inside.
        private static float BubbleShape(float x, float y)
        {
            // A ring between radii 0.36 and 0.44, plus two small highlight dots on the upper left
            // inside it.
            var r = Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
            if (r < 0.44f && r > 0.36f) return 1f; // rim
            if (Circle(x, y, 0.37f, 0.63f, 0.07f) > 0 || Circle(x, y, 0.3f, 0.5f, 0.035f) > 0) return 1f;
            return 0f;
        }

        private static float SpiralShape(float x, float y)
        {
            var dx = x - 0.5f;
            var dy = y - 0.5f;
            var r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r > 0.46f) return 0f;
            // Atan2 returns −π..π; shifting negatives by 2π gives 0..2π, so the arm radius grows
            // steadily with angle.
            var phi = Mathf.Atan2(dy, dx);
            if (phi < 0) phi += Mathf.PI * 2;
            // Each k adds one turn: the radius is the same linear function of angle plus k·2π.
            // Three turns give three coils, each 2π·0.0403, about 0.25, farther out.
            for (var k = 0; k < 3; k++)
            {
                // Arm radius as a function of angle, unwound over 3 turns.
                var radius = 0.040256836f * (phi + Mathf.PI * 2 * k);
                // Points of an arm beyond radius 0.44 are skipped, so the outer coil stops short
                // of the disc's 0.46 limit.
                if (radius > 0.44f) continue;
                if (Mathf.Abs(r - radius) < 0.04f) return 1f; // arm
            }
            return r < 0.05f ? 1f : 0f; // center drop
        }

        private static float WaveShape(float x, float y)
        {
            if (x < 0.06f || x > 0.94f) return 0f;
            // x from 0.06 to 0.94 covers 0.88·3π, about 1.3 cycles, with an amplitude of 0.17.
            var center = 0.5f + 0.17f * Mathf.Sin((x - 0.06f) * Mathf.PI * 3f);
            if (Mathf.Abs(y - center) < 0.075f) return 1f; // full stroke
            // A thinner copy 0.24 below the main wave, drawn at 0.8 coverage and only between x
            // 0.2 and 0.8.
            var echo = center - 0.24f;
            return Mathf.Abs(y - echo) < 0.035f && x > 0.2f && x < 0.8f ? 0.8f : 0f; // faint echo wave
        }

        private static float SnowflakeShape(float x, float y)
        {
            var c = new Vector2(0.5f, 0.5f);
            // Six arms 60° apart, each 0.44 long and 0.045 half-thick.
            for (var i = 0; i < 6; i++)
            {
                var a = i * Mathf.PI / 3;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                if (SegDist(x, y, c, c + d * 0.44f) < 0.045f) return 1f;
                // At 27% of each arm, two branches split off at ±45°, each 0.13 long.
                var fork = c + d * 0.27f;
                foreach (var s in new[] { -1f, 1f })
                    if (SegDist(x, y, fork, fork + new Vector2(Mathf.Cos(a + s * Mathf.PI / 4), Mathf.Sin(a + s * Mathf.PI / 4)) * 0.13f) < 0.032f)
                        return 1f;
            }
            return 0f;
        }

        // Bowling ball with three finger holes.
        private static float BowlingShape(float x, float y)
        {
            // A ball of radius 0.43. Three holes, each of radius 0.06, are cut out above the
            // centre.
            if (Circle(x, y, 0.5f, 0.5f, 0.43f) <= 0) return 0f;
            if (Circle(x, y, 0.42f, 0.68f, 0.06f) > 0 || Circle(x, y, 0.58f, 0.68f, 0.06f) > 0
                || Circle(x, y, 0.5f, 0.55f, 0.06f) > 0) return 0f;
            return 1f;
        }

        private static float FunnelShape(float x, float y)
        {
            for (var i = 0; i < 6; i++) // 6 layers, each wider and shifted a bit
            {
                // Layer i sits at y 0.13 + 0.145·i with a half-width of 0.07 + 0.068·i. The top
                // layer (i = 5) is at y 0.855 with a half-width of 0.41, so the funnel widens
                // upward.
                var cy = 0.13f + i * 0.145f;
                var hw = 0.07f + i * 0.068f;
                var shift = Mathf.Sin(i * 1.3f) * 0.05f;
                if (Mathf.Abs(y - cy) < 0.042f && Mathf.Abs(x - (0.5f + shift)) < hw) return 1f;
            }
            return 0f;
        }

        private static float ShurikenShape(float x, float y)
        {
            var dx = x - 0.5f;
            var dy = y - 0.5f;
            // The centre disc of radius 0.06 is punched out before any blade is tested.
            if (Mathf.Sqrt(dx * dx + dy * dy) < 0.06f) return 0f;
            for (var i = 0; i < 4; i++)
            {
                // Blade from the centre out to a tip, with a notch on one side.
                var a = i * Mathf.PI / 2 + 0.25f;
                // Each blade is a quad: centre, a point 0.12 out at 0.5 radians behind, the tip
                // 0.46 out, and a point 0.16 out at 0.9 radians ahead. Together these make the
                // hooked shape. Blades are rotated 0.25 radians off the axes.
                var tip = new Vector2(0.5f + Mathf.Cos(a) * 0.46f, 0.5f + Mathf.Sin(a) * 0.46f);
                var side = new Vector2(0.5f + Mathf.Cos(a + 0.9f) * 0.16f, 0.5f + Mathf.Sin(a + 0.9f) * 0.16f);
                var notch = new Vector2(0.5f + Mathf.Cos(a - 0.5f) * 0.12f, 0.5f + Mathf.Sin(a - 0.5f) * 0.12f);
                if (InPoly(x, y, new[] { new Vector2(0.5f, 0.5f), notch, tip, side })) return 1f;
            }
            return 0f;
        }

        // Spiked mine: ball with eight spikes.
        private static float SpikeBallShape(float x, float y)
        {
            // A ball of radius 0.27. Spikes are tested only for pixels outside it.
            if (Circle(x, y, 0.5f, 0.5f, 0.27f) > 0) return 1f;
            for (var i = 0; i < 8; i++)
            {
                // Eight directions 45° apart. Each spike's base is 0.2 out, inside the ball, with
                // a half-width of 0.09, and it narrows to a tip 0.47 out.
                var a = i * Mathf.PI / 4;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var p = new Vector2(0.5f, 0.5f);
                var n = new Vector2(-d.y, d.x);
                // Thin triangular spike from the ball out toward the edge.
                if (InPoly(x, y, new[] { p + d * 0.2f + n * 0.09f, p + d * 0.47f, p + d * 0.2f - n * 0.09f })) return 1f;
            }
            return 0f;
        }

        /// <summary>
        /// Seven vertices in order around the outline, for InPoly.
        /// </summary>
        private static readonly Vector2[] Bolt = {
            new Vector2(0.6f, 0.96f), new Vector2(0.24f, 0.5f), new Vector2(0.47f, 0.5f),
            new Vector2(0.36f, 0.04f), new Vector2(0.78f, 0.56f), new Vector2(0.54f, 0.56f), new Vector2(0.7f, 0.96f),
        };

        // Lightning bolt.
        private static float BoltShape(float x, float y)
        {
            return InPoly(x, y, Bolt) ? 1f : 0f;
        }

        private static float BlizzardShape(float x, float y)
        {
            // Two rings of radius 0.19, 0.035 thick, centred at x 0.3 and 0.7. Dots mark their
            // centres and the points above and below the middle.
            for (var i = 0; i < 2; i++)
            {
                var cx = i == 0 ? 0.3f : 0.7f;
                if (Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - 0.5f) * (y - 0.5f)) - 0.19f) < 0.035f) return 1f;
            }
            return Circle(x, y, 0.3f, 0.5f, 0.05f) > 0 || Circle(x, y, 0.7f, 0.5f, 0.05f) > 0
                || Circle(x, y, 0.5f, 0.82f, 0.04f) > 0 || Circle(x, y, 0.5f, 0.18f, 0.04f) > 0 ? 1f : 0f;
        }

        // Snake: sine curve with a filled head.
        private static float SnakeShape(float x, float y)
        {
            // The body is a sine curve of half-thickness 0.065 from x 0.1 to 0.8.
            var my = 0.45f + 0.16f * Mathf.Sin((x - 0.12f) * 9f);
            if (x > 0.1f && x < 0.8f && Mathf.Abs(y - my) < 0.065f) return 1f;
            // 6.2999997 is (0.82 − 0.12)·9, so the head is centred on the curve's own height at x
            // 0.82, just past the body's end.
            return Circle(x, y, 0.82f, 0.45f + 0.16f * Mathf.Sin(6.2999997f), 0.10f) > 0 ? 1f : 0f;
        }

        // Two > chevrons.
        private static float ChevronsShape(float x, float y)
        {
            for (var i = 0; i < 2; i++)
            {
                // The second chevron is shifted 0.30 right. Each is two thick segments meeting at
                // (0.42 + shift, 0.5).
                var dx = i * 0.30f;
                if (SegDist(x, y, new Vector2(0.14f + dx, 0.18f), new Vector2(0.42f + dx, 0.5f)) < 0.075f
                    || SegDist(x, y, new Vector2(0.42f + dx, 0.5f), new Vector2(0.14f + dx, 0.82f)) < 0.075f)
                    return 1f;
            }
            return 0f;
        }

        // Bouncy ball: round ball with speed lines.
        private static float BallShape(float x, float y)
        {
            if (Circle(x, y, 0.62f, 0.5f, 0.26f) > 0) return 1f;
            for (var i = 0; i < 3; i++)
            {
                var ly = 0.34f + i * 0.16f;
                // Lines sit at y 0.34, 0.5 and 0.66 and end at x 0.30. The middle line (i = 1)
                // starts at 0.14 instead of 0.08.
                if (Mathf.Abs(y - ly) < 0.035f && x > 0.08f + (i % 2) * 0.06f && x < 0.30f) return 1f;
            }
            return 0f;
        }

        private static Vector2[] star5;

        private static float Star5Shape(float x, float y)
        {
            if (star5 == null)
            {
                // Built once. Vertices alternate between outer radius 0.47 and inner radius 0.20,
                // starting at the top (π/2) and stepping 36°. The centre is at y 0.47.
                star5 = new Vector2[10];
                for (var i = 0; i < 10; i++)
                {
                    var a = Mathf.PI / 2 + i * Mathf.PI / 5;
                    var rad = i % 2 == 0 ? 0.47f : 0.20f;
                    star5[i] = new Vector2(0.5f + Mathf.Cos(a) * rad, 0.47f + Mathf.Sin(a) * rad);
                }
            }
            return InPoly(x, y, star5) ? 1f : 0f;
        }

        // Clock: ring with a gap at the top left, an arrow head there and two hands.
        private static float ClockShape(float x, float y)
        {
            var r = Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
            // The angle is in degrees, −180..180, measured from the positive x axis.
            var ang = Mathf.Atan2(y - 0.5f, x - 0.5f) * Mathf.Rad2Deg;
            if (r < 0.43f && r > 0.34f)
            {
                // The ring (radii 0.34–0.43) is drawn everywhere except for angles between 95° and
                // 150°, which leaves the upper-left gap.
                if (ang <= 95f || ang >= 150f) return 1f;
            }
            // A triangle near the gap, at about 0.16–0.40 in x, forms the arrow head.
            if (InPoly(x, y, new[] { new Vector2(0.16f, 0.74f), new Vector2(0.40f, 0.86f), new Vector2(0.33f, 0.62f) })) return 1f;
            // Clock hands: vertical and tilted.
            return SegDist(x, y, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.74f)) < 0.04f
                || SegDist(x, y, new Vector2(0.5f, 0.5f), new Vector2(0.66f, 0.42f)) < 0.04f ? 1f : 0f;
        }

        // Boomerang: two thick arcs (mirrored) forming a wide V.
        private static float BoomerangShape(float x, float y)
        {
            for (var i = 0; i < 2; i++)
            {
                var m = i == 0 ? -1f : 1f; // mirror image left/right
                for (var s = 0; s < 12; s++)
                {
                    var t0 = s / 12f;
                    var t1 = (s + 1) / 12f;
                    // Each arm runs from (0.5, 0.62) to 0.4 to the left or right and down to y
                    // 0.26. The sine term bows it upward by up to 0.08 at mid-length.
                    var p0 = new Vector2(0.5f + m * 0.40f * t0, 0.62f - 0.36f * t0 + 0.08f * Mathf.Sin(t0 * Mathf.PI));
                    var p1 = new Vector2(0.5f + m * 0.40f * t1, 0.62f - 0.36f * t1 + 0.08f * Mathf.Sin(t1 * Mathf.PI));
                    // Half-thickness drops from 0.085 at the first segment to 0.0575 at the last
                    // (t0 = 11/12).
                    if (SegDist(x, y, p0, p1) < 0.085f - 0.03f * t0) return 1f; // thinner toward the ends
                }
            }
            return 0f;
        }

        // Fire: ball body with a pointed flame poking out of the top.
        private static float FlameShape(float x, float y)
        {
            var dx = x - 0.5f;
            var dy = y - 0.36f;
            // Below dy 0 the body is a disc of radius 0.3 (0.09 = 0.3²). Above it narrows along a
            // 0.9 power curve that reaches about zero at dy 0.55, with a small sine ripple on the
            // sides.
            var ball = dy < 0 ? dx * dx + dy * dy < 0.09f : Mathf.Abs(dx) < 0.3f * Mathf.Pow(1f - Mathf.Clamp01(dy / 0.55f), 0.9f) - 0.02f * Mathf.Sin(dy * 18f);
            // The core is a disc of radius 0.12 (0.0144 = 0.12²) tapering to a point at dy 0.25.
            var core = dy < 0 ? dx * dx + dy * dy < 0.0144f : Mathf.Abs(dx) < 0.12f * (1f - Mathf.Clamp01(dy / 0.25f));
            // Coverage is the flame minus the core, so the inside of the icon is hollow.
            return ball && !core ? 1f : 0f;
        }

        // Engine: block with a nose and a pointed front.
        private static float EngineShape(float x, float y)
        {
            // The block spans x 0.3–0.7 and y 0.4–0.9.
            if (x > 0.3f && x < 0.7f && y > 0.4f && y < 0.9f) return 1f;
            // t is 0 at y 0.4 and 1 at y 0.1. The half-width grows from 0.16 to 0.30 as y falls,
            // so the part below the block flares outward toward the bottom.
            var t = (0.4f - y) / 0.3f;
            return t >= 0 && t <= 1 && Mathf.Abs(x - 0.5f) < 0.16f + 0.14f * t ? 1f : 0f;
        }
    }
}
