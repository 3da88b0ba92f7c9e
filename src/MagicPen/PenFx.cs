/*
 * Spawns the pen's short-lived visual effects. Each public method places a burst of Debris sprites
 * or DoodleBit shapes at a world position, sets their motion, growth and lifetime, and usually
 * plays a matching PenSounds cue, sometimes with a camera shake. Debris pieces go through Bit or
 * Debris.Spawn on the cached "effect" sorting layer, with sorting orders from 40 to 52 stacking
 * the pieces within one effect. Many methods keep a static timestamp of their last accepted call
 * in unscaled time and drop calls that come too soon, so callers running every frame cannot flood
 * the scene. Splash and Crumbs serve as shared building blocks, while the item-pop methods build
 * new GameObjects that carry a PoppedItem component instead of Debris.
 */
using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // Short-lived visual effects for the pen, built from the shared Debris
    // sprites and doodles, each paired with its sound.
    internal static class PenFx
    {
        /// <summary>
        /// Cached sorting layer ID for "effect". The value -1 is the sentinel meaning the lookup
        /// has not been done yet.
        /// </summary>
        private static int fx = -1;
        /// <summary>
        /// The ID is looked up once, on the first read, and reused by every Bit call and by the
        /// direct Debris.Spawn calls further down, so all effects share one sorting layer.
        /// </summary>
        internal static int Layer
        {
            get { if (fx == -1) { fx = SortingLayer.NameToID("effect"); } return fx; }
        }

        /// <summary>
        /// Used only by the spiral in PowerOver; the other effects take their colours from PenArt
        /// or from inline literals.
        /// </summary>
        private static readonly Color Violet = new Color(0.62f, 0.24f, 0.92f);

        /// <summary>
        /// Every Debris in this class is spawned on Layer through this helper or through a direct
        /// Debris.Spawn call. Nearly every call passes its own order; only Sputter's grey puffs
        /// fall back to the default 40, which puts them under everything else.
        /// </summary>
        private static Debris Bit(Sprite sprite, Vector2 pos, float size, Color color, int order = 40)
        {
            return Debris.Spawn(sprite, pos, size, color, Layer, order);
        }

        /// <summary>
        /// Keeps the RGB of c and replaces only its alpha, so A(color, 0.9f) on pure red gives (1,
        /// 0, 0, 0.9). Using it means palette colours can be dimmed without touching their hue.
        /// </summary>
        private static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        /// <summary>Ink met red: it stays where it was drawn.</summary>
        public static void Sputter(Vector2 at, bool overBopl, Ink color)
        {
            // Calls that arrive within 0.12 s of the last accepted one do nothing at all, sound
            // included. Unscaled time keeps this window the same length when the game is slowed or
            // paused.
            if (Time.unscaledTime - lastSputter < 0.12f) { return; }
            // The timestamp is stamped before spawning, so the next call measures from this one.
            lastSputter = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                Debris puff = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * 0.2f,
                    VisualRandom.Range(0.35f, 0.55f), new Color(0.75f, 0.75f, 0.8f, 0.45f));
                // A random direction of length up to 1.2 plus a fixed 0.6 upward push, so the
                // vertical speed falls between -0.6 and 1.8 and most puffs drift up.
                puff.Velocity = VisualRandom.InsideUnitCircle() * 1.2f + Vector2.up * 0.6f;
                puff.Growth = 1.4f;
                puff.MaxLife = 0.35f;
            }
            // The red cross only appears when overBopl is true. It pops in quickly and starts
            // fading at 40% of its life.
            if (overBopl)
            {
                Debris x = Bit(PenArt.Cross, at, 0.5f, new Color(1f, 0.25f, 0.2f, 0.95f), 46);
                x.PopIn = 0.08f;
                x.MaxLife = 0.35f;
                x.FadeStart = 0.4f;
            }
            PenSounds.Blocked();
        }
        /// <summary>
        /// Last accepted call time, in unscaled seconds, for each throttled effect. This is static
        /// state shared by every caller. Each starts at 0, so the first window is measured from
        /// startup. Most of them gate a whole method; lastDrop, lastTeleport and lastCrack gate
        /// only the sound, and lastHoleBite gates only the spiral.
        /// </summary>
        private static float lastAbsorb;
        private static float lastSteam;
        private static float lastZap;
        private static float lastSlip;
        private static float lastSputter;
        private static float lastCrumb;
        private static float lastPush;
        private static float lastSlick;
        private static float lastSlickBeam;
        private static float lastDrop;
        private static float lastPlop;
        private static float lastStrike;
        private static float lastFreeze;
        private static float lastHypno;
        private static float lastTeleport;
        private static float lastHoleBite;
        private static float lastCrack;

        /// <summary>Red wipes out. Ink does not.</summary>
        public static void RedKill(Vector2 at)
        {
            // Fourteen dots fly out in all directions, with even indices in Red's Main colour and
            // odd ones in its Hot colour.
            for (int i = 0; i < 14; i++)
            {
                Debris bit = Bit(IceArt.Dot, at, VisualRandom.Range(0.12f, 0.24f),
                    i % 2 == 0 ? PenArt.Main(Ink.Red) : PenArt.Hot(Ink.Red), 47);
                // Normalizing the random point keeps only its direction, so the speed comes wholly
                // from the 4–9 range.
                bit.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(4f, 9f);
                bit.Drag = 3f;
                bit.Gravity = 8f;
                bit.MaxLife = VisualRandom.Range(0.3f, 0.55f);
                bit.Stretch = true;
            }
            // A hot red ring at alpha 0.9 spreads from the kill point over a quarter second, under
            // the dots at order 47.
            Debris ring = Bit(PenArt.Ring, at, 0.6f, A(PenArt.Hot(Ink.Red), 0.9f), 46);
            ring.Growth = 6f;
            ring.MaxLife = 0.25f;
            // Zap is called here at strength 1, against 0.7 in the Zap effect, together with a
            // 0.25 camera shake.
            PenSounds.Zap(1f);
            IceVisuals.ShakeCamera(0.25f);
        }

        /// <summary>Green flattens him on the spot.</summary>
        public static void Crush(Vector2 at)
        {
            // Twelve green drops at speed 6 through Splash, plus a stronger shake than RedKill's.
            Splash(at, Ink.Green, 12, 6f);
            IceVisuals.ShakeCamera(0.35f);
        }

        /// <summary>Green throws him away.</summary>
        public static void ThrowHit(Vector2 at)
        {
            // The throw layers a fast ring, six pale puffs that slow under drag, and a 16-drop
            // green splash at speed 7. PenSounds.Land gets the value 30 directly and does not use
            // the Land effect below.
            Debris ring = Bit(PenArt.Ring, at, 0.8f, A(PenArt.Hot(Ink.Green), 0.95f), 47);
            ring.Growth = 7f;
            ring.MaxLife = 0.28f;
            for (int i = 0; i < 6; i++)
            {
                Debris puff = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * 0.4f,
                    VisualRandom.Range(0.6f, 1f), new Color(0.85f, 0.95f, 0.75f, 0.45f), 44);
                puff.Velocity = VisualRandom.InsideUnitCircle() * 3f;
                puff.Drag = 2.5f;
                puff.Growth = 1.5f;
                puff.MaxLife = 0.5f;
            }
            Splash(at, Ink.Green, 16, 7f);
            PenSounds.Land(30f);
            IceVisuals.ShakeCamera(0.45f);
        }

        /// <summary>Ink met ink and closed up.</summary>
        public static void Merge(Vector2 at, Ink color)
        {
            // Three layers: a ring that expands, a large glow given a negative Growth (the reverse
            // of the ring's), and five pulsing glints scattered within 0.7 of the point. An 8-drop
            // splash follows.
            Debris ring = Bit(PenArt.Ring, at, 0.5f, A(PenArt.Hot(color), 0.95f), 47);
            ring.Growth = 5f;
            ring.MaxLife = 0.3f;
            Debris glow = Bit(IceArt.Glow, at, 1.3f, A(PenArt.Light(color), 0.8f), 46);
            glow.Growth = -1.5f;
            glow.MaxLife = 0.25f;
            for (int i = 0; i < 5; i++)
            {
                Debris star = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * 0.7f,
                    VisualRandom.Range(0.25f, 0.45f), A(PenArt.Light(color), 0.95f), 48);
                star.Pulse = true;
                star.MaxLife = VisualRandom.Range(0.3f, 0.5f);
            }
            Splash(at, color, 8, 4f);
            PenSounds.Merge();
        }

        // ===== closed ink: filled with colour, recognized, or let go

        /// <summary>The ink sets into the fill colour, with glints walking
        /// around its rim and drops thrown up from its top.</summary>
        public static void Fill(List<Vector2> outline, Vector2 center, Ink color, bool merged)
        {
            // The ring and the large lamp glow are always shown; only the rim glints below depend
            // on the outline.
            Debris ring = Bit(PenArt.Ring, center, 0.6f, A(PenArt.Main(color), 0.8f), 47);
            ring.Growth = 6f;
            ring.MaxLife = 0.4f;
            // The fill itself shows while the ink is still this bright.
            Debris lamp = Bit(IceArt.Glow, center, 2.2f,
                A(PenArt.Light(color), 0.55f), 46);
            lamp.Growth = 1.2f;
            lamp.MaxLife = 0.35f;
            // Now the rim makes itself known: little droplets step around it,
            // the way water chases its edge.
            if (outline != null && outline.Count > 2)
            {
                // The perimeter includes the closing edge from the last point back to the first,
                // through the modulo. A 4-by-4 square gives 16.
                float perimeter = 0;
                for (int i = 0; i < outline.Count; i++)
                {
                    perimeter += (outline[(i + 1) % outline.Count]
                        - outline[i]).magnitude;
                }
                // The spacing grows with the outline but never drops below 0.7. The 16-long square
                // gets 16/28 = 0.57, raised to 0.7, so about 23 glints. A 56-long outline gets a
                // spacing of 2, so about 28 glints, which caps the count for big shapes.
                float step = Mathf.Max(0.7f, perimeter / 28f);
                // walked is the distance covered up to the start of the current edge. next is
                // where the next glint falls, starting at a random offset below one step so the
                // glints do not always begin at point 0.
                float walked = 0, next = VisualRandom.Range(0, step);
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 from = outline[i],
                        to = outline[(i + 1) % outline.Count];
                    float leg = (to - from).magnitude;
                    // Places every glint whose distance lands on this edge before moving on, so
                    // one long edge can hold several. Zero-length edges, from repeated points, are
                    // skipped, which keeps the Lerp fraction from dividing by zero.
                    while (next <= walked + leg && leg > 0)
                    {
                        // The fraction runs from 0 at from to 1 at to. With walked 4, leg 4 and
                        // next 5.4, it is 0.35 of the way along the edge.
                        Vector2 at = Vector2.Lerp(from, to, (next - walked) / leg);
                        Debris glint = Bit(IceArt.Glow, at,
                            VisualRandom.Range(0.3f, 0.5f), A(PenArt.Light(color), 0.95f), 48);
                        glint.Pulse = true;
                        glint.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                        // Along the upper half, some of it is thrown up as drops.
                        if (at.y > center.y && VisualRandom.Range(0f, 1f) < 0.5f)
                        {
                            Debris drop = Bit(IceArt.Drop, at,
                                VisualRandom.Range(0.1f, 0.18f), PenArt.InkPool(color), 43);
                            drop.Velocity = new Vector2(
                                VisualRandom.Range(-1.5f, 1.5f), VisualRandom.Range(2.5f, 5f));
                            drop.Gravity = 20f;
                            drop.MaxLife = 0.6f;
                            drop.FadeStart = 0.6f;
                            drop.Stretch = true;
                        }
                        next += step;
                    }
                    walked += leg;
                }
            }
            // merged is handed to the sound only; the visuals are the same either way.
            PenSounds.Fill(merged);
            IceVisuals.ShakeCamera(0.08f);
        }

        /// <summary>What the ink turned into: a shine, its name, a popping star.</summary>
        public static void Recognize(List<Vector2> outline, Vector2 center,
                                     Ink color, Special kind, Vector2 dir)
        {
            Color light = PenArt.Light(color);
            Color main = PenArt.Main(color);
            OutlineTracer.Run(outline, color);
            // These six kinds point somewhere, so their icon is turned toward dir and sent along
            // it, and a whoosh is added at the end.
            bool aimed = kind == Special.Arrow || kind == Special.Plane
                || kind == Special.Lift || kind == Special.RedArrow
                || kind == Special.Launcher || kind == Special.Boomerang;
            Debris icon = Bit(PenArt.SpecialIcon(kind), center + Vector2.up * 1.4f,
                1.3f, new Color(main.r, main.g, main.b, 0.95f), 50);
            // The icon is rotated only when dir is longer than 0.1, so a near-zero direction
            // leaves it upright. Atan2 gives the angle from +x: dir (0, 1) gives 90°.
            if (aimed && dir.sqrMagnitude > 0.01f)
            {
                icon.transform.rotation =
                    Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            }
            // The icon pops in over 0.18 s and lives 0.9 s, the longest piece of this effect, so
            // the shape's symbol stays after the burst around it has faded.
            icon.PopIn = 0.18f;
            icon.MaxLife = 0.9f;
            icon.FadeStart = 0.55f;
            // An aimed icon moves at dir times 2.5 plus a small lift, so dir (1, 0) gives (2.5,
            // 0.4). Any other icon just rises at 0.6.
            icon.Velocity = aimed ? dir * 2.5f + Vector2.up * 0.4f : Vector2.up * 0.6f;
            // The shine
            Debris aura = Bit(IceArt.Glow, center + Vector2.up * 1.4f, 2.6f,
                new Color(light.r, light.g, light.b, 0.5f), 48);
            // The pulsing aura sits behind the icon at order 48 against the icon's 50, at the same
            // height of 1.4 above the center.
            aura.Pulse = true;
            aura.MaxLife = 0.5f;
            // And a small bang as its name arrives
            Debris bang = Bit(PenArt.Ring, center, 0.6f,
                new Color(main.r, main.g, main.b, 0.85f), 47);
            bang.Growth = 5.5f;
            bang.MaxLife = 0.35f;
            for (int i = 0; i < 6; i++)
            {
                // Six stars scatter within 1.2 of the center, thrown up and outward while spinning
                // either way.
                Debris star = Bit(PenArt.Star,
                    center + VisualRandom.InsideUnitCircle() * 1.2f,
                    VisualRandom.Range(0.25f, 0.42f),
                    new Color(light.r, light.g, light.b, 1f), 49);
                star.Velocity = VisualRandom.InsideUnitCircle() * 2.5f
                    + Vector2.up * 1.5f;
                star.Spin = VisualRandom.Range(-300f, 300f);
                star.MaxLife = VisualRandom.Range(0.45f, 0.8f);
                star.FadeStart = 0.5f;
            }
            // The label sits 2.5 above the center, higher than the icon at 1.4, so the two do not
            // overlap.
            SpecialLabel.Show(SpecialName(kind), center + Vector2.up * 2.5f, color);
            PenSounds.Chime();
            if (aimed) { PenSounds.Whoosh(); }
        }

        /// <summary>What a recognized shape is called, in the game's language.</summary>
        public static string SpecialName(Special kind)
        {
            // Turkish gets its own names; every other language gets English.
            bool tr = false;
            // Any exception while reading the settings leaves tr false, so the names fall back to
            // English instead of the effect failing.
            try { tr = Settings.Get() != null
                && Settings.Get().Language == Language.Turkish; } catch { }
            switch (kind)
            {
                case Special.Arrow: return tr ? "Ok!" : "Arrow!";
                case Special.Plane: return tr ? "Kâğıt Uçak!" : "Paper Plane!";
                case Special.Bomb: return tr ? "Bomba!" : "Bomb!";
                case Special.Lift: return tr ? "Asansör!" : "Lift!";
                case Special.Bubble: return tr ? "Baloncuk!" : "Bubble!";
                // Portal and Shuriken are the same word in both languages, so they have no Turkish
                // branch.
                case Special.Portal: return "Portal!";
                case Special.Wave: return tr ? "Dalga!" : "Wave!";
                case Special.Snowflake: return tr ? "Kar Tanesi!" : "Snowflake!";
                case Special.Bowling: return tr ? "Bowling Topu!" : "Bowling Ball!";
                case Special.Tornado: return tr ? "Hortum!" : "Tornado!";
                case Special.Shuriken: return "Shuriken!";
                case Special.SpikeBall: return tr ? "Dikenli Top!" : "Spiked Ball!";
                case Special.RedArrow: return tr ? "Ölümcül Ok!" : "Deadly Arrow!";
                case Special.Lightning: return tr ? "Yıldırım!" : "Lightning!";
                case Special.Vortex: return tr ? "Girdap!" : "Vortex!";
                case Special.Launcher: return tr ? "Fırlatıcı!" : "Launcher!";
                case Special.BouncyBall: return tr ? "Zıp Zıp Top!" : "Bouncy Ball!";
                case Special.Hypno: return tr ? "Hipnoz!" : "Hypnosis!";
                case Special.SuperSpring: return tr ? "Süper Yay!" : "Super Spring!";
                case Special.PowerStar: return tr ? "Güç Yıldızı!" : "Power Star!";
                case Special.Blizzard: return tr ? "Kar Fırtınası!" : "Blizzard!";
                case Special.Snake: return tr ? "Yılan!" : "Snake!";
                case Special.Boomerang: return tr ? "Bumerang!" : "Boomerang!";
                case Special.FireTurret: return tr ? "Ateş Topçusu!" : "Fire Turret!";
                case Special.Coaster: return tr ? "Lunapark Rayı!" : "Roller Coaster!";
                // Special.None and any kind not listed here get an empty name.
                default: return "";
            }
        }

        // ===== springs and pushes

        /// <summary>A drawn spring throwing something off a surface.</summary>
        public static void Bounce(Vector2 foot, Vector2 normal, Special kind = Special.None)
        {
            // Super Spring and the Launcher also get a shockwave and streaks.
            if (kind == Special.SuperSpring || kind == Special.Launcher)
            {
                // Only these two kinds get the extra shockwave and streaks; every other spring
                // gets just the bands and sparks further down.
                Debris shockwave = Bit(PenArt.Ring, foot, 0.7f,
                    A(PenArt.Hot(Ink.Purple), 0.95f), 48);
                shockwave.Growth = 7f;
                shockwave.MaxLife = 0.3f;
                // The angle of the normal from +x in degrees. The streaks are rotated to it, so
                // their long x axis lies along the normal.
                float tilt = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg;
                for (int i = 0; i < 6; i++)
                {
                    // side is the normal turned 90° counterclockwise. normal is used as given, not
                    // normalized, so its length scales these offsets and the streak speed.
                    Vector2 side = new Vector2(-normal.y, normal.x);
                    Debris spark = Bit(IceArt.Pixel,
                        foot + normal * VisualRandom.Range(0.2f, 1.2f)
                        + side * VisualRandom.Range(-0.6f, 0.6f), 1f,
                        A(PenArt.Light(Ink.Purple), 0.85f), 46);
                    spark.transform.rotation = Quaternion.Euler(0, 0, tilt);
                    // Each streak is flattened to 0.06 high and 0.8–1.6 long, which makes a thin
                    // line flying out along the normal at 14 times its length.
                    spark.transform.localScale = new Vector3(
                        VisualRandom.Range(0.8f, 1.6f), 0.06f, 1f);
                    spark.Velocity = normal * 14f;
                    spark.MaxLife = 0.22f;
                }
            }
            // A band stretching away from the surface: the spring being
            // compressed and let go. Orthogonal to the normal so it reads as
            // "pushing away from the ground" rather than a splat.
            Color core = PenArt.Main(Ink.Purple), rim = PenArt.Light(Ink.Purple);
            // The extra -90 turns the band's x axis across the normal. A floor normal (0, 1) gives
            // atan2 of 90°, so 0° and a horizontal band; a wall normal (1, 0) gives -90° and a
            // vertical band.
            float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f;
            for (int i = 0; i < 2; i++)
            {
                // Two bands: the first is the rim colour at size 0.5 and scale 1.4 by 0.45,
                // starting at once. The second is the core colour at 0.7 and 1.8 by 0.45, held
                // back 0.06 s and living 0.06 s longer, so it reads as a second beat of the
                // spring.
                Debris band = Bit(PenArt.Ring, foot, 0.5f + i * 0.2f,
                    A(i == 0 ? rim : core, 0.9f), 47);
                band.transform.rotation = Quaternion.Euler(0, 0, angle);
                band.transform.localScale = new Vector3(1.4f + i * 0.4f, 0.45f, 1f);
                band.GrowX = 3.5f;
                band.HangTime = i * 0.06f;
                band.MaxLife = 0.32f + i * 0.06f;
            }
            // And a handful of sparks flung outward
            for (int i = 0; i < 5; i++)
            {
                Debris spark = Bit(PenArt.Star,
                    foot + VisualRandom.InsideUnitCircle() * 0.4f,
                    VisualRandom.Range(0.25f, 0.4f),
                    A(rim, 1f), 48);
                // The sparks leave along the normal at 3–6 plus a sideways drift of up to 3 either
                // way, then fall under gravity 10.
                spark.Velocity = normal * VisualRandom.Range(3f, 6f)
                    + new Vector2(-normal.y, normal.x) * VisualRandom.Range(-3f, 3f);
                spark.Gravity = 10f;
                spark.Spin = VisualRandom.Range(-400f, 400f);
                spark.MaxLife = 0.45f;
                spark.FadeStart = 0.5f;
            }
            // Five purple drops at speed 4 through Splash, then the boing sound.
            Splash(foot, Ink.Purple, 5, 4f);
            PenSounds.Boing();
        }

        /// <summary>Eraser crumbs where ink is being rubbed out.</summary>
        public static void EraseCrumbs(Vector2 at, Ink color)
        {
            // A very short 0.025 s throttle, since erasing calls this continuously. Calls inside
            // it spawn nothing.
            if (Time.unscaledTime - lastCrumb < 0.025f) { return; }
            lastCrumb = Time.unscaledTime;
            for (int i = 0; i < 4; i++)
            {
                // Even-index crumbs take the fixed pink, odd ones the ink's line colour, so each
                // burst is two of each.
                bool pink = i % 2 == 0;
                Debris bit = Bit(PenArt.Crumb,
                    at + VisualRandom.InsideUnitCircle() * 0.3f,
                    VisualRandom.Range(0.14f, 0.26f),
                    pink
                        ? new Color(0.98f, 0.66f, 0.74f, 1f)
                        : A(PenArt.InkLine(color), 0.9f), 44);
                // The crumbs always start upward (0.5–3) with a sideways spread of up to 2.5, then
                // drop under gravity 18.
                bit.Velocity = new Vector2(
                    VisualRandom.Range(-2.5f, 2.5f), VisualRandom.Range(0.5f, 3f));
                bit.Gravity = 18f;
                bit.Spin = VisualRandom.Range(-500f, 500f);
                bit.MaxLife = VisualRandom.Range(0.45f, 0.75f);
                bit.FadeStart = 0.6f;
            }
            // A faint glow at alpha 0.35 under the crumbs marks where the rubbing is happening.
            Debris mark = Bit(IceArt.Glow, at, 0.7f, A(PenArt.Light(color), 0.35f), 43);
            mark.Growth = 1.6f;
            mark.MaxLife = 0.25f;
        }

        /// <summary>The arrow nudging Bopl along.</summary>
        public static void Push(Vector2 at, Vector2 dir, Ink color)
        {
            // Pushes are throttled to one every 0.05 s, and a throttled call also skips its camera
            // shake.
            if (Time.unscaledTime - lastPush < 0.05f) { return; }
            lastPush = Time.unscaledTime;
            Debris ring = Bit(PenArt.Ring, at, 0.6f, A(PenArt.Light(color), 0.9f), 47);
            ring.Growth = 5f;
            ring.MaxLife = 0.22f;
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++)
            {
                // The streaks start behind the push point, 0.3–0.9 back along dir and up to 0.5 to
                // either side, and move forward at dir times 6. dir is not normalized here, so its
                // length scales both the offsets and the speed.
                Debris streak = Bit(IceArt.Pixel,
                    at - dir * VisualRandom.Range(0.3f, 0.9f)
                    + new Vector2(-dir.y, dir.x) * VisualRandom.Range(-0.5f, 0.5f),
                    1f, new Color(1f, 1f, 1f, 0.75f), 46);
                streak.transform.rotation = Quaternion.Euler(0, 0, angle);
                streak.transform.localScale = new Vector3(
                    VisualRandom.Range(0.6f, 1.1f), 0.05f, 1f);
                streak.Velocity = dir * 6f;
                streak.MaxLife = 0.2f;
            }
            IceVisuals.ShakeCamera(0.15f);
        }

        /// <summary>A drawn bomb going off; bigger blasts throw more.</summary>
        public static void InkExplosion(Vector2 at, float radius, Ink color)
        {
            // t maps the radius onto 0–1: radius 2 or less gives 0, 7.5 or more gives 1, and 4.75
            // gives 0.5. Every count, size and the shake below scale with t.
            float t = Mathf.Clamp01((radius - 2f) / 5.5f);
            Color main = PenArt.Main(color);
            Color hot = PenArt.Hot(color);
            Color deep = PenArt.Dark(color);
            Debris flash = Bit(IceArt.Glow, at, radius * 2.2f, new Color(1f, 0.97f, 0.88f, 1f), 52);
            flash.Growth = 1.2f;
            // The white flash lives 0.28 s on a small blast and up to 0.43 s on the largest.
            flash.MaxLife = 0.28f + 0.15f * t;
            flash.FadeStart = 0.35f;
            Debris fireball = Bit(IceArt.Glow, at, radius * 1.4f, new Color(hot.r, hot.g, hot.b, 1f), 51);
            fireball.Growth = 1.6f;
            fireball.MaxLife = 0.5f;
            fireball.FadeStart = 0.3f;
            // The splat index is Range(0, 0.999) times 5 truncated, so it is always 0 to 4 and
            // never reaches 5.
            Debris scorch = Bit(PenArt.SplatVariant((int)(VisualRandom.Range(0f, 0.999f) * 5f)),
                at, radius * 0.9f, A(PenArt.InkPool(color) * 0.7f, 0.8f), 44);
            scorch.transform.rotation = Quaternion.Euler(0, 0, VisualRandom.Range(0f, 360f));
            scorch.PopIn = 0.12f;
            scorch.MaxLife = 1.8f;
            scorch.FadeStart = 0.45f;
            // Expanding shockwave rings, more for bigger blasts
            int rings = 2 + Mathf.RoundToInt(t * 2f);
            for (int i = 0; i < rings; i++)
            {
                Debris ring = Bit(PenArt.Ring, at, radius * 0.35f,
                    A(i % 2 == 0 ? hot : main, 0.95f), 50);
                // Each later ring grows faster, starts 0.07 s later and lives 0.07 s longer, so
                // they follow each other outward instead of overlapping.
                ring.Growth = 7f + i * 1.5f;
                ring.HangTime = i * 0.07f;
                ring.MaxLife = 0.32f + i * 0.07f;
            }
            // Drops run from 10 at t = 0 to 32 at t = 1, and 21 at t = 0.5. Every third drop uses
            // the Main colour and the rest use InkPool.
            int drops = Mathf.RoundToInt(10f + 22f * t);
            for (int i = 0; i < drops; i++)
            {
                Debris drop = Bit(IceArt.Drop, at,
                    VisualRandom.Range(0.18f, 0.32f) * (1f + t * 0.6f),
                    i % 3 == 0 ? main : PenArt.InkPool(color), 46);
                // Drop speed scales with the radius plus a fixed upward 3, so radius 4 throws them
                // at 8–18.
                drop.Velocity = VisualRandom.InsideUnitCircle().normalized
                    * VisualRandom.Range(radius * 2f, radius * 4.5f) + Vector2.up * 3f;
                drop.Gravity = 22f;
                drop.Drag = 1.2f;
                drop.MaxLife = VisualRandom.Range(0.6f, 1.1f);
                drop.FadeStart = 0.65f;
                drop.Stretch = true;
            }
            // Embers run from 8 to 24, 16 at t = 0.5, and fly out at three to six times the radius
            // before heavy drag slows them.
            int embers = Mathf.RoundToInt(8f + 16f * t);
            for (int i = 0; i < embers; i++)
            {
                Debris ember = Bit(IceArt.Dot, at, VisualRandom.Range(0.1f, 0.2f),
                    i % 2 == 0 ? hot : new Color(1f, 0.95f, 0.7f, 1f), 49);
                ember.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(radius * 3f, radius * 6f);
                ember.Drag = 3f;
                ember.Gravity = 6f;
                ember.MaxLife = VisualRandom.Range(0.3f, 0.6f);
                ember.Stretch = true;
            }
            // Smoke puffs run from 5 to 14. t = 0.5 gives RoundToInt(9.5) = 10. Their colour is
            // the ink's Dark shade lifted a little so it stays visible against a dark scorch.
            int glows = Mathf.RoundToInt(5f + 9f * t);
            for (int i = 0; i < glows; i++)
            {
                Debris puff = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * radius * 0.5f,
                    VisualRandom.Range(1f, 1.8f) * (0.8f + t),
                    new Color(deep.r + 0.15f, deep.g + 0.12f, deep.b + 0.12f, 0.55f), 45);
                puff.Velocity = VisualRandom.InsideUnitCircle() * radius * 0.8f + Vector2.up * VisualRandom.Range(0.5f, 2f);
                puff.Drag = 1.5f;
                puff.Growth = 0.9f;
                puff.HangTime = 0.05f;
                puff.MaxLife = VisualRandom.Range(0.8f, 1.4f);
                puff.FadeStart = 0.3f;
            }
            PenSounds.Boom(radius);
            // The shake grows linearly from 0.35 on the smallest blast to 0.9 on the largest.
            IceVisuals.ShakeCamera(Mathf.Lerp(0.35f, 0.9f, t));
        }

        /// <summary>A spark jumping along the fuse.</summary>
        public static void FuseSpark(Vector2 at, Ink color)
        {
            // One spark per call with no throttle, so the caller's rate sets the density. Half the
            // sparks take the ink's Hot colour, half a pale yellow.
            Debris spark = Bit(IceArt.Dot, at, VisualRandom.Range(0.08f, 0.15f),
                VisualRandom.Range(0f, 1f) < 0.5f ? PenArt.Hot(color) : new Color(1f, 0.95f, 0.6f, 1f), 48);
            spark.Velocity = VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 2f;
            spark.Gravity = 9f;
            spark.MaxLife = 0.3f;
            spark.Stretch = true;
            // A small grey smoke puff rises at 1.2 and widens as it goes.
            Debris smoke = Bit(IceArt.Glow, at, 0.4f, new Color(0.4f, 0.38f, 0.38f, 0.35f), 44);
            smoke.Velocity = Vector2.up * 1.2f;
            smoke.Growth = 1.5f;
            smoke.MaxLife = 0.5f;
        }

        /// <summary>The plane coming apart.</summary>
        public static void PaperCrumple(Vector2 at, Ink color)
        {
            for (int i = 0; i < 10; i++)
            {
                // Ten off-white paper scraps, the same colour whatever the ink, tumble out under
                // light gravity and strong drag so they float rather than drop.
                Debris scrap = Bit(PenArt.Paper, at + VisualRandom.InsideUnitCircle() * 0.4f,
                    VisualRandom.Range(0.22f, 0.38f), new Color(0.97f, 0.97f, 0.93f, 1f), 46);
                scrap.Velocity = VisualRandom.InsideUnitCircle() * 4f + Vector2.up * 2.5f;
                scrap.Gravity = 5f;
                scrap.Drag = 2.5f;
                scrap.Spin = VisualRandom.Range(-520f, 520f);
                scrap.MaxLife = VisualRandom.Range(0.9f, 1.5f);
                scrap.FadeStart = 0.6f;
            }
            // A soft white flash under the scraps, then a small 4-drop splash in the ink's colour.
            Debris flash = Bit(IceArt.Glow, at, 1.1f, new Color(1f, 1f, 1f, 0.5f), 45);
            flash.Growth = 1.8f;
            flash.MaxLife = 0.25f;
            Splash(at, color, 4, 3f);
            PenSounds.Crumple();
        }

        // ===== slicks: ink that has agreed to be a surface

        /// <summary>The beam soaking into one.</summary>
        public static void SlickAbsorb(Vector2 at, Ink color)
        {
            // Throttled to 0.05 s; a throttled call spawns nothing and plays no sound.
            if (Time.unscaledTime - lastSlick < 0.05f) { return; }
            lastSlick = Time.unscaledTime;
            // Color times a float scales alpha too, so the darkened colour is rebuilt below with
            // explicit alphas.
            Color deep = PenArt.InkPool(color) * 0.6f;
            Debris ring = Bit(PenArt.Ring, at, 0.9f, new Color(deep.r, deep.g, deep.b, 0.85f), 46);
            // The ring is squashed to 1.2 by 0.35 so it reads as a flat ellipse lying on the
            // surface, and GrowX widens it sideways.
            ring.transform.localScale = new Vector3(1.2f, 0.35f, 1f);
            ring.GrowX = 3f;
            ring.MaxLife = 0.4f;
            ring.FadeStart = 0.3f;
            // And a few drops lifting out of it, to show that the
            // beam worked at all.
            for (int i = 0; i < 5; i++)
            {
                // The drops start just under the point and rise slowly under light gravity 2,
                // within half a unit to either side.
                Debris drop = Bit(IceArt.Dot,
                    at + new Vector2(VisualRandom.Range(-0.5f, 0.5f), -0.15f),
                    VisualRandom.Range(0.08f, 0.16f), new Color(deep.r, deep.g, deep.b, 0.9f), 45);
                drop.Velocity = new Vector2(
                    VisualRandom.Range(-0.4f, 0.4f), VisualRandom.Range(0.6f, 1.6f));
                drop.Gravity = 2f;
                drop.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                drop.FadeStart = 0.5f;
            }
            PenSounds.Absorb();
        }

        /// <summary>Red working on a slick: it withdraws, rather than burning.</summary>
        public static void SlickSizzle(Vector2 at, Ink color)
        {
            // A longer 0.09 s throttle than SlickAbsorb's, so one beam held on a slick gives a
            // steady trickle rather than a stream.
            if (Time.unscaledTime - lastSlickBeam < 0.09f) { return; }
            lastSlickBeam = Time.unscaledTime;
            // The ink colour is halved here; the wisp below then adds 0.35 or more to each
            // channel, so it always comes out lighter than the drip.
            Color deep = PenArt.InkPool(color) * 0.5f;
            // Lighter rather than darker: it is retreating into the pen.
            Debris wisp = Bit(IceArt.Glow,
                at + new Vector2(VisualRandom.Range(-0.3f, 0.3f), 0.1f),
                VisualRandom.Range(0.6f, 1f),
                new Color(0.35f + deep.r, 0.35f + deep.g, 0.38f + deep.b, 0.45f), 44);
            wisp.Velocity = new Vector2(VisualRandom.Range(-0.6f, 0.6f),
                VisualRandom.Range(1.2f, 2.4f));
            // The wisp gets a gravity of the opposite sign to the drip's.
            wisp.Gravity = -1f;
            wisp.Growth = 1.3f;
            wisp.MaxLife = 0.6f;
            // One dark drip per call, rising to 1–2.2 before gravity 6 pulls it back.
            Debris drip = Bit(IceArt.Dot,
                at + new Vector2(VisualRandom.Range(-0.4f, 0.4f), -0.1f),
                VisualRandom.Range(0.08f, 0.14f), new Color(deep.r, deep.g, deep.b, 0.9f), 45);
            drip.Velocity = new Vector2(
                VisualRandom.Range(-0.6f, 0.6f), VisualRandom.Range(1f, 2.2f));
            drip.Gravity = 6f;
            drip.MaxLife = 0.4f;
            PenSounds.Sizzle();
        }

        /// <summary>A toy being picked off the body. Whatever the item was
        /// is copied onto a part that falls and spins away.</summary>
        public static void ItemPop(SpriteRenderer dummy, Vector2 foot,
                                   Vector2 normal, PoppedItem.Kind kind)
        {
            // A near-zero normal is replaced with straight up, so Normalize and Atan2 below always
            // have a direction to work with.
            if (normal.sqrMagnitude < 0.01f) { normal = Vector2.up; }
            normal.Normalize();
            GameObject part = new GameObject("MitarelMod_PoppedItem");
            part.transform.position = foot;
            // The extra -90 makes the part's local up follow the normal: normal (1, 0) gives -90°,
            // which turns local up (0, 1) onto (1, 0).
            part.transform.rotation =
                Quaternion.Euler(0, 0, Mathf.Atan2(normal.y, normal.x)
                    * Mathf.Rad2Deg - 90f);
            // The visuals sit on a child renderer, so the parent's transform and the PoppedItem
            // added later are kept apart from the copied sprite's own offset and scale.
            SpriteRenderer held = new GameObject("MitarelMod_PoppedPart")
                .AddComponent<SpriteRenderer>();
            held.transform.SetParent(part.transform, false);
            if (dummy != null && dummy.sprite != null)
            {
                Copy(dummy, held);
                // Absolute values drop any mirroring carried by a negative world scale; only the
                // flipX and flipY flags copied by Copy remain.
                Vector3 scale = dummy.transform.lossyScale;
                held.transform.localScale = new Vector3(
                    Mathf.Abs(scale.x), Mathf.Abs(scale.y), 1f);
                // Shifts the sprite so its lowest edge sits on the part's origin at the foot. A
                // sprite whose bounds start at -0.5, at scale 2, is raised by 1.
                held.transform.localPosition = new Vector3(
                    0,
                    -dummy.sprite.bounds.min.y * Mathf.Abs(scale.y), 0);
            }
            else
            {
                // Nothing to copy: fall back to a plain grey icon.
                held.sprite = kind == PoppedItem.Kind.Engine
                    ? PenArt.EngineIcon : PenArt.Disc;
                held.color = new Color(0.55f, 0.55f, 0.6f);
                held.transform.localScale = Vector3.one * 1.1f;
                held.transform.localPosition = new Vector3(0, 0.55f, 0);
                held.sortingLayerID = Layer;
                held.sortingOrder = 45;
            }
            // PoppedItem is added only once the child visuals are in place. Its outward direction
            // is the normal itself.
            PoppedItem popped = part.AddComponent<PoppedItem>();
            popped.Type = kind;
            popped.Out = normal;
            // Four dark crumbs at the foot. Unlike the other ItemPop, no sound plays.
            Crumbs(foot, 4);
        }

        /// <summary>The held spike, taken off at its foot. It is still a
        /// single sprite, so it falls with the stem ahead of it.</summary>
        public static void SpikePop(GameObject prefab, Vector2 foot,
                                    Vector2 normal)
        {
            if (normal.sqrMagnitude < 0.01f) { normal = Vector2.up; }
            normal.Normalize();
            // The part is placed one full spike length back along -normal from the foot, so its
            // origin sits at the far end rather than at the foot.
            float len = PenTuning.Half * 2f;
            Vector2 tip = foot - normal * len;
            GameObject part = new GameObject("MitarelMod_PoppedItem");
            part.transform.position = tip;
            part.transform.rotation =
                Quaternion.Euler(0, 0, Mathf.Atan2(normal.y, normal.x)
                    * Mathf.Rad2Deg - 90f);
            int parts = 0;
            if (prefab != null)
            {
                // The true argument includes inactive children, so every sprite in the prefab is
                // copied whether or not it is enabled; pieces with no sprite are skipped.
                foreach (SpriteRenderer src in prefab.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (src.sprite == null) { continue; }
                    SpriteRenderer held = new GameObject("MitarelMod_PoppedPart")
                        .AddComponent<SpriteRenderer>();
                    held.transform.SetParent(part.transform, false);
                    // Each child's world position and rotation are converted into the prefab
                    // root's local space, which keeps the layout relative to the new part that now
                    // stands in for the root.
                    held.transform.localPosition = prefab.transform.InverseTransformPoint(src.transform.position);
                    held.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * src.transform.rotation;
                    held.transform.localScale = src.transform.lossyScale;
                    Copy(src, held);
                    parts++;
                }
            }
            // If there was no prefab, or it had no sprites, a single generic spike is drawn
            // instead: turned 180°, stretched to 0.9 by 1.4 and tinted grey-brown.
            if (parts == 0)
            {
                SpriteRenderer held = new GameObject("MitarelMod_PoppedPart")
                    .AddComponent<SpriteRenderer>();
                held.transform.SetParent(part.transform, false);
                held.transform.localScale = new Vector3(0.9f, 1.4f, 1f);
                held.transform.localRotation = Quaternion.Euler(0, 0, 180f);
                held.sprite = PenArt.Spike;
                held.color = new Color(0.55f, 0.5f, 0.45f);
                held.sortingLayerID = Layer;
                held.sortingOrder = 45;
            }
            PoppedItem popped = part.AddComponent<PoppedItem>();
            popped.Type = PoppedItem.Kind.Spike;
            // The outward direction is the reverse of the normal, the opposite of the
            // SpriteRenderer ItemPop.
            popped.Out = -normal;
            // The crumbs fall at the tip where the part was placed, not at the foot.
            Crumbs(tip, 4);
        }

        /// <summary>A drawn object copied sprite by sprite and knocked loose.</summary>
        public static void ItemPop(GameObject source, Vector2 kick)
        {
            // A null source creates nothing and plays no sound.
            if (source == null) { return; }
            GameObject part = new GameObject("MitarelMod_PoppedItem");
            part.transform.position = source.transform.position;
            part.transform.rotation = source.transform.rotation;
            int copied = 0;
            // The false argument skips inactive children, and the check below also skips disabled
            // renderers and empty sprites, so only what is visible now is copied.
            foreach (SpriteRenderer src in source.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (!src.enabled || src.sprite == null) { continue; }
                SpriteRenderer held = new GameObject("MitarelMod_PoppedPart")
                    .AddComponent<SpriteRenderer>();
                held.transform.SetParent(part.transform, false);
                // World position and rotation are set after parenting, so each copy lands exactly
                // where its source is on screen whatever the part's transform.
                held.transform.position = src.transform.position;
                held.transform.rotation = src.transform.rotation;
                held.transform.localScale = src.transform.lossyScale;
                Copy(src, held);
                copied++;
            }
            // With nothing visible to copy, the empty part is destroyed straight away and the pop
            // sound is skipped.
            if (copied == 0)
            {
                UnityEngine.Object.Destroy(part);
                return;
            }
            PoppedItem item = part.AddComponent<PoppedItem>();
            item.Type = PoppedItem.Kind.Detach;
            // The piece keeps only 40% of the kick, so a kick of (10, 0) sends it off at (4, 0).
            item.Velocity = kick * 0.4f;
            // Spins at 90–200 degrees per second, picking clockwise or counterclockwise with even
            // odds.
            item.Spin = VisualRandom.Range(90f, 200f)
                * (VisualRandom.Range(0f, 1f) < 0.5f ? -1 : 1);
            PenSounds.Pop();
        }

        /// <summary>
        /// Copies the sprite, the shared material (not a per-renderer instance), tint, flips and
        /// sorting. The transform is left alone, since every caller sets position, rotation and
        /// scale itself.
        /// </summary>
        private static void Copy(SpriteRenderer from, SpriteRenderer to)
        {
            to.sprite = from.sprite;
            to.sharedMaterial = from.sharedMaterial;
            to.color = from.color;
            to.flipX = from.flipX;
            to.flipY = from.flipY;
            to.sortingLayerID = from.sortingLayerID;
            to.sortingOrder = from.sortingOrder;
        }

        /// <summary>Dark crumbs scattering.</summary>
        public static void Crumbs(Vector2 at, int count)
        {
            // A count of zero or less spawns nothing. Each crumb starts upward at 0.5–2.5 and
            // falls under gravity 18.
            for (int i = 0; i < count; i++)
            {
                Debris scrap = Bit(PenArt.Crumb, at + VisualRandom.InsideUnitCircle() * 0.25f,
                    VisualRandom.Range(0.12f, 0.22f), new Color(0.2f, 0.18f, 0.25f, 0.9f), 44);
                scrap.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(0.5f, 2.5f));
                scrap.Gravity = 18f;
                scrap.Spin = VisualRandom.Range(-500f, 500f);
                scrap.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                scrap.FadeStart = 0.6f;
            }
        }

        /// <summary>Something snapping off.</summary>
        public static void SnapOff(Vector2 at, Vector2 dir)
        {
            Debris ring = Bit(PenArt.Ring, at, 0.5f, new Color(1f, 1f, 1f, 0.8f), 46);
            ring.Growth = 4.5f;
            ring.MaxLife = 0.2f;
            // The red cross is placed half a unit along dir from the break, so it shows which way
            // the piece went. dir is used as given, so its length moves the cross further.
            Debris x = Bit(PenArt.Cross, at + dir * 0.5f, 0.45f,
                new Color(1f, 0.3f, 0.25f, 0.95f), 47);
            x.PopIn = 0.08f;
            x.MaxLife = 0.4f;
            x.FadeStart = 0.4f;
            // Six crumbs plus a pale smoke puff; no sound plays here.
            Crumbs(at, 6);
            Debris smoke = Bit(IceArt.Glow, at, 0.9f, new Color(0.8f, 0.78f, 0.72f, 0.5f), 44);
            smoke.Growth = 1.5f;
            smoke.MaxLife = 0.35f;
        }

        /// <summary>Engine running.</summary>
        public static void EngineFlame(Vector2 at, Vector2 dir)
        {
            // One flame per call with no throttle. It is placed 0.1–0.5 along dir with a little
            // jitter, and is orange or yellow with even odds.
            Debris flame = Bit(IceArt.Glow,
                at + dir * VisualRandom.Range(0.1f, 0.5f) + VisualRandom.InsideUnitCircle() * 0.2f,
                VisualRandom.Range(0.4f, 0.7f),
                VisualRandom.Range(0f, 1f) < 0.5f
                    ? new Color(1f, 0.62f, 0.15f, 0.85f)
                    : new Color(1f, 0.9f, 0.4f, 0.8f), 46);
            // The flame moves along dir at 1–2.5 plus an upward 1.5, and has a negative Growth.
            flame.Velocity = dir * VisualRandom.Range(1f, 2.5f) + Vector2.up * 1.5f;
            flame.Growth = -0.8f;
            flame.MaxLife = 0.3f;
            // Smoke comes on about 35% of calls and rises with dir added to its velocity.
            if (VisualRandom.Range(0f, 1f) < 0.35f)
            {
                Debris smoke = Bit(IceArt.Glow, at, 0.5f,
                    new Color(0.35f, 0.33f, 0.33f, 0.4f), 44);
                smoke.Velocity = Vector2.up * 1.6f + dir;
                smoke.Growth = 1.6f;
                smoke.MaxLife = 0.6f;
            }
        }

        /// <summary>Ink soaking back in.</summary>
        public static void Absorb(Vector2 at, Ink color)
        {
            // Throttled to 0.05 s. This effect shares PenSounds.Absorb with SlickAbsorb but keeps
            // its own timestamp, so the two can sound in the same frame.
            if (Time.unscaledTime - lastAbsorb < 0.05f) { return; }
            lastAbsorb = Time.unscaledTime;
            // Both the ring and the glow start large with negative Growth, against the ring in
            // RedKill that starts small and grows, then a 6-drop splash.
            Debris ring = Bit(PenArt.Ring, at, 1.4f, A(PenArt.Main(color), 0.85f), 46);
            ring.Growth = -1.6f;
            ring.MaxLife = 0.35f;
            Debris glow = Bit(IceArt.Glow, at, 1.2f, A(PenArt.Hot(color), 0.8f), 45);
            glow.Growth = -2f;
            glow.MaxLife = 0.3f;
            Splash(at, color, 6, 3f);
            PenSounds.Absorb();
        }

        /// <summary>Ink boiling off as steam.</summary>
        public static void Steam(Vector2 at, Ink color)
        {
            // The tightest throttle here, 0.02 s, since this runs while ink keeps boiling.
            if (Time.unscaledTime - lastSteam < 0.02f) { return; }
            lastSteam = Time.unscaledTime;
            for (int i = 0; i < 4; i++)
            {
                // Four pale puffs rise at 1.5–3.2 with a gravity of the opposite sign to the
                // motes'.
                Debris puff = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * 0.3f,
                    VisualRandom.Range(0.5f, 0.9f), new Color(0.92f, 0.92f, 0.95f, 0.5f), 44);
                puff.Velocity = new Vector2(VisualRandom.Range(-1f, 1f), VisualRandom.Range(1.5f, 3.2f));
                puff.Gravity = -1.5f;
                puff.Growth = 1.3f;
                puff.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            }
            for (int i = 0; i < 3; i++)
            {
                // Three hot-coloured motes fly out up to 4 with an upward push of 2 and fall under
                // gravity 12.
                Debris mote = Bit(IceArt.Dot, at, VisualRandom.Range(0.08f, 0.14f),
                    PenArt.Hot(color), 46);
                mote.Velocity = VisualRandom.InsideUnitCircle() * 4f + Vector2.up * 2f;
                mote.Gravity = 12f;
                mote.MaxLife = 0.35f;
            }
            PenSounds.Sizzle();
        }

        /// <summary>Ink touching lightning: it holds a moment, then lets go,
        /// and leaves this behind.</summary>
        public static void Zap(Vector2 at, Ink color)
        {
            // Throttled to 0.03 s. The flash is the same yellow-green whatever the ink; only the
            // 7-drop splash takes the ink's colour.
            if (Time.unscaledTime - lastZap < 0.03f) { return; }
            lastZap = Time.unscaledTime;
            Debris flash = Bit(IceArt.Glow, at, 1.6f, new Color(0.55f, 1f, 0.35f, 0.85f), 46);
            flash.Growth = 2f;
            flash.MaxLife = 0.22f;
            Splash(at, color, 7, 5f);
            PenSounds.Zap(0.7f);
        }

        /// <summary>A burst of ink drops.</summary>
        public static void Splash(Vector2 at, Ink color, int count, float speed)
        {
            // Every third drop, index 0, 3, 6 and so on, takes the Main colour; the rest take
            // InkPool. A count of 12 gives 4 Main and 8 pool drops.
            Color body = PenArt.InkPool(color);
            for (int i = 0; i < count; i++)
            {
                Debris drop = Bit(IceArt.Drop, at, VisualRandom.Range(0.12f, 0.22f),
                    i % 3 == 0 ? PenArt.Main(color) : body, 43);
                // The vertical speed is always upward, 0.3 to 1.2 times speed, with the sideways
                // spread up to speed either way. Speed 6 gives up to 7.2 up and 6 sideways.
                drop.Velocity = new Vector2(
                    VisualRandom.Range(-1f, 1f) * speed,
                    VisualRandom.Range(0.3f, 1.2f) * speed);
                drop.Gravity = 20f;
                drop.MaxLife = VisualRandom.Range(0.4f, 0.7f);
                drop.FadeStart = 0.6f;
                drop.Stretch = true;
            }
        }

        /// <summary>Ink dripping off a surface something slides along; more
        /// of it from the underside.</summary>
        public static void Slip(Vector2 at, Vector2 normal, Ink color, bool underside)
        {
            // The underside throttle is shorter, 0.1 against 0.18 s, and both sides share the one
            // timestamp, so alternating sides still waits for the active window.
            if (Time.unscaledTime - lastSlip
                < (underside ? 0.1f : 0.18f))
            { return; }
            lastSlip = Time.unscaledTime;
            // The drops start 0.6 back along -normal from the contact point, under the sliding
            // object rather than at its edge.
            Vector2 from = at - normal * 0.6f;
            // Six drops from the underside, two from the top.
            for (int i = 0; i < (underside ? 6 : 2); i++)
            {
                Debris drop = Bit(IceArt.Drop, from,
                    VisualRandom.Range(0.1f, 0.18f), PenArt.InkPool(color), 43);
                drop.Velocity = normal * VisualRandom.Range(0.5f, 2f)
                    + new Vector2(VisualRandom.Range(-1.5f, 1.5f), 0);
                drop.Gravity = 18f;
                drop.MaxLife = 0.5f;
                drop.Stretch = true;
            }
            PenSounds.Slip(underside);
        }

        /// <summary>A still for ink setting down on something.</summary>
        public static void Land(Vector2 at, float strength)
        {
            for (int i = 0; i < 5; i++)
            {
                // Five pale marks spread up to 0.6 to either side along the ground and slide out
                // under drag.
                Debris mark = Bit(IceArt.Glow, at + new Vector2(VisualRandom.Range(-0.6f, 0.6f), 0),
                    VisualRandom.Range(0.5f, 0.8f), new Color(0.85f, 0.95f, 0.75f, 0.4f), 42);
                mark.Velocity = new Vector2(VisualRandom.Range(-2.5f, 2.5f), VisualRandom.Range(0.3f, 1.2f));
                mark.Drag = 2f;
                mark.Growth = 1.2f;
                mark.MaxLife = 0.45f;
            }
            // Strength only raises the splash speed: 3 + strength × 0.15, so strength 30 gives
            // 7.5.
            Splash(at, Ink.Green, 4, 3f + strength * 0.15f);
        }

        /// <summary>A drop landing and splattering off a surface.</summary>
        public static void DropSplat(Vector2 at, Vector2 normal, Ink color)
        {
            Color body = PenArt.InkPool(color);
            for (int i = 0; i < 4; i++)
            {
                // The drops start 0.05 off the surface along the normal and bounce out at 1.2–2.6
                // along it, plus up to 2.2 across it.
                Debris drop = Bit(IceArt.Drop, at + normal * 0.05f,
                    VisualRandom.Range(0.06f, 0.11f), body, 43);
                drop.Velocity = normal * VisualRandom.Range(1.2f, 2.6f)
                    + new Vector2(-normal.y, normal.x)
                        * VisualRandom.Range(-2.2f, 2.2f);
                drop.Gravity = 20f;
                drop.MaxLife = 0.3f;
                drop.FadeStart = 0.5f;
                drop.Stretch = true;
            }
            // Only the sound is throttled here; every call still spawns its four drops.
            if (Time.unscaledTime - lastDrop > 0.05f)
            {
                lastDrop = Time.unscaledTime;
                PenSounds.Splat();
            }
        }

        /// <summary>A drop returning from off-screen.</summary>
        public static void WaterPlop(Vector2 at, Ink color)
        {
            // Throttled to 0.04 s. A flat 0.18 by 0.04 pale bar widens through GrowX, like a
            // ripple on a surface.
            if (Time.unscaledTime - lastPlop < 0.04f) { return; }
            lastPlop = Time.unscaledTime;
            Debris plop = Bit(IceArt.Pixel, at, 1f,
                new Color(0.85f, 0.95f, 1f, 0.7f), 43);
            plop.transform.localScale = new Vector3(0.18f, 0.04f, 1f);
            plop.GrowX = 5f;
            plop.MaxLife = 0.3f;
        }

        /// <summary>A single drop falling off ink. <paramref name="size"/>
        /// scales the drop.</summary>
        public static void Drip(Vector2 at, Ink color, float size = 1f)
        {
            // size multiplies the base 0.14–0.22, so size 2 gives 0.28–0.44. About 40% of drips
            // take the Main colour and the rest InkPool.
            Debris drop = Bit(IceArt.Drop, at,
                VisualRandom.Range(0.14f, 0.22f) * size,
                VisualRandom.Range(0f, 1f) < 0.4f
                    ? PenArt.Main(color) : PenArt.InkPool(color), 41);
            drop.Velocity = new Vector2(VisualRandom.Range(-0.2f, 0.2f), 0);
            drop.Gravity = 22f;
            // A random hang of up to 0.15 s holds each drop at the ink before it falls, so drips
            // sent together do not drop in lockstep.
            drop.HangTime = VisualRandom.Range(0f, 0.15f);
            drop.MaxLife = 1.3f;
            drop.FadeStart = 0.8f;
            drop.Stretch = true;
        }

        /// <summary>Something catching fire.</summary>
        public static void Ignite(Vector2 at, Ink color)
        {
            // No throttle: a large orange flash and ten sparks, alternating yellow and deep orange
            // by index, for each call.
            Debris puff = Bit(IceArt.Glow, at, 1.8f, new Color(1f, 0.7f, 0.2f, 0.85f), 47);
            puff.Growth = 1.5f;
            puff.MaxLife = 0.25f;
            for (int i = 0; i < 10; i++)
            {
                Debris spark = Bit(IceArt.Dot, at, VisualRandom.Range(0.08f, 0.16f),
                    i % 2 == 0 ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(1f, 0.45f, 0.1f, 1f), 48);
                spark.Velocity = VisualRandom.InsideUnitCircle() * 5f + Vector2.up * 3f;
                spark.Gravity = 9f;
                spark.MaxLife = VisualRandom.Range(0.3f, 0.55f);
                spark.Stretch = true;
            }
            PenSounds.Ignite();
        }

        /// <summary>A fire drawing's own flame: warm, then spent.</summary>
        public static void Burn(Vector2 at, Ink color, float heat)
        {
            // heat scales the flame size by 0.7 + heat × 0.5: heat 0 keeps 70% of the base, heat 1
            // gives 120%, so 0.42–0.78.
            Debris flame = Bit(IceArt.Glow,
                at + VisualRandom.InsideUnitCircle() * 0.15f,
                VisualRandom.Range(0.35f, 0.65f) * (0.7f + heat * 0.5f),
                VisualRandom.Range(0f, 1f) < 0.5f
                    ? new Color(1f, 0.55f, 0.12f, 0.85f)
                    : new Color(1f, 0.85f, 0.35f, 0.8f), 46);
            flame.Velocity = new Vector2(VisualRandom.Range(-0.5f, 0.5f),
                VisualRandom.Range(1.5f, 3.2f));
            flame.Growth = -0.9f;
            flame.MaxLife = VisualRandom.Range(0.25f, 0.45f);
            // Soot (30%) and a stray spark (25%) are drawn independently, so one call can produce
            // both, either or neither.
            if (VisualRandom.Range(0f, 1f) < 0.3f)
            {
                Debris soot = Bit(IceArt.Glow, at,
                    VisualRandom.Range(0.4f, 0.7f),
                    new Color(0.3f, 0.28f, 0.28f, 0.4f), 44);
                soot.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f),
                    VisualRandom.Range(1.4f, 2.4f));
                soot.Growth = 1.4f;
                soot.MaxLife = 0.7f;
            }
            if (VisualRandom.Range(0f, 1f) < 0.25f)
            {
                Debris spark = Bit(IceArt.Dot, at, VisualRandom.Range(0.05f, 0.1f),
                    new Color(1f, 0.7f, 0.2f, 1f), 47);
                spark.Velocity = new Vector2(VisualRandom.Range(-1.5f, 1.5f),
                    VisualRandom.Range(2f, 4f));
                spark.Gravity = 4f;
                spark.MaxLife = 0.6f;
                spark.FadeStart = 0.5f;
            }
        }

        /// <summary>A bubble giving way.</summary>
        public static void BubblePop(Vector2 at, float radius)
        {
            Color rim = PenArt.Light(Ink.Blue);
            // The rim ring starts at 1.6 times the bubble radius and grows only slowly.
            Debris ring = Bit(PenArt.Ring, at, radius * 1.6f, A(rim, 0.9f), 48);
            ring.Growth = 2.5f;
            ring.MaxLife = 0.22f;
            // Droplets flung outward once it has gone
            for (int i = 0; i < 16; i++)
            {
                // Sixteen drops evenly spaced 22.5° apart, each starting on the bubble's edge and
                // flying outward from there at 3–6 plus a small lift.
                float a = (i / 16f) * Mathf.PI * 2f;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Debris drop = Bit(IceArt.Drop, at + dir * radius,
                    VisualRandom.Range(0.1f, 0.18f),
                    new Color(0.75f, 0.9f, 1f, 0.85f), 47);
                drop.Velocity = dir * VisualRandom.Range(3f, 6f) + Vector2.up * 1f;
                drop.Gravity = 16f;
                drop.MaxLife = VisualRandom.Range(0.4f, 0.7f);
                drop.FadeStart = 0.5f;
                drop.Stretch = true;
            }
            for (int i = 0; i < 6; i++)
            {
                // Six white stars pulse at random points inside the bubble's radius.
                Debris spark = Bit(PenArt.Star,
                    at + VisualRandom.InsideUnitCircle() * radius,
                    VisualRandom.Range(0.2f, 0.35f), new Color(1f, 1f, 1f, 0.95f), 49);
                spark.Pulse = true;
                spark.MaxLife = 0.4f;
            }
            PenSounds.BubblePop();
        }

        /// <summary>Something weightless arriving inside one.</summary>
        public static void Capture(Vector2 at, Ink color)
        {
            // A single ring that starts at 1.4 with negative Growth, with the spring's boing
            // sound.
            Debris ring = Bit(PenArt.Ring, at, 1.4f, A(PenArt.Light(color), 0.8f), 47);
            ring.Growth = -1.2f;
            ring.MaxLife = 0.3f;
            PenSounds.Boing();
        }

        /// <summary>A doorway reached: something of yours stepping out here,
        /// something else already having gone in at the other end.</summary>
        public static void Teleport(Vector2 from, Vector2 to)
        {
            Color rim = PenArt.Main(Ink.Blue), glow = PenArt.Light(Ink.Blue);
            // The ring at from starts large with negative Growth while the one at to starts small
            // and grows. Both last 0.3 s.
            Debris goneGlow = Bit(PenArt.Ring, from, 2.2f, A(glow, 0.9f), 48);
            goneGlow.Growth = -2.2f;
            goneGlow.MaxLife = 0.3f;
            Debris arriveGlow = Bit(PenArt.Ring, to, 0.4f, A(glow, 0.95f), 48);
            arriveGlow.Growth = 6f;
            arriveGlow.MaxLife = 0.3f;
            // Under the arrival ring, a rim-coloured glow starts wide with negative Growth.
            Debris burst = Bit(IceArt.Glow, to, 2.4f, A(rim, 0.55f), 46);
            burst.Growth = -1f;
            burst.MaxLife = 0.35f;
            for (int i = 0; i < 10; i++)
            {
                // Ten stars burst from the arrival point, alternating glow and rim colours, flying
                // 3–7 outward and slowed by drag.
                Debris star = Bit(PenArt.Star, to,
                    VisualRandom.Range(0.2f, 0.35f), A(i % 2 == 0 ? glow : rim, 1f), 49);
                star.Velocity = VisualRandom.InsideUnitCircle().normalized
                    * VisualRandom.Range(3f, 7f);
                star.Drag = 3f;
                star.Spin = VisualRandom.Range(-400f, 400f);
                star.MaxLife = VisualRandom.Range(0.35f, 0.6f);
            }
            // Only the portal sound is throttled; back-to-back teleports each still get their full
            // visuals.
            if (Time.unscaledTime - lastTeleport > 0.05f)
            {
                lastTeleport = Time.unscaledTime;
                PenSounds.Portal();
            }
        }

        /// <summary>A wave coming down, thrown in the direction it was going.</summary>
        public static void WaveCrash(Vector2 at, Vector2 dir)
        {
            // Eighteen drops, every third one white foam and the rest blue, carried along dir at
            // 2–6 and thrown up at 3–7.
            for (int i = 0; i < 18; i++)
            {
                Debris drop = Bit(IceArt.Drop, at + VisualRandom.InsideUnitCircle() * 1.2f,
                    VisualRandom.Range(0.12f, 0.22f),
                    i % 3 == 0 ? new Color(1f, 1f, 1f, 0.9f) : new Color(0.55f, 0.78f, 1f, 0.85f), 46);
                drop.Velocity = dir * VisualRandom.Range(2f, 6f)
                    + new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(3f, 7f));
                drop.Gravity = 20f;
                drop.MaxLife = VisualRandom.Range(0.5f, 0.8f);
                drop.FadeStart = 0.6f;
                drop.Stretch = true;
            }
            for (int i = 0; i < 5; i++)
            {
                // Five foam puffs drift forward at dir times 1.5 plus a slight lift.
                Debris foam = Bit(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * 1f,
                    VisualRandom.Range(0.7f, 1.1f), new Color(1f, 1f, 1f, 0.5f), 45);
                foam.Velocity = dir * 1.5f + Vector2.up * 1f;
                foam.Growth = 1.2f;
                foam.MaxLife = 0.5f;
            }
            PenSounds.Splash();
        }

        /// <summary>Something vanishing in a puff.</summary>
        public static void Poof(Vector2 at, float size, Ink color)
        {
            // size sets both the scatter radius and the cloud size: size 1 gives clouds of
            // 0.64–1.12 spread within one unit.
            for (int i = 0; i < 8; i++)
            {
                Debris cloud = Bit(IceArt.Glow,
                    at + VisualRandom.InsideUnitCircle() * size,
                    VisualRandom.Range(0.8f, 1.4f) * size * 0.8f,
                    new Color(0.85f, 0.88f, 0.8f, 0.45f), 45);
                cloud.Velocity = VisualRandom.InsideUnitCircle() * 3f;
                cloud.Drag = 2f;
                cloud.Growth = 1.3f;
                cloud.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight spinning crumbs in the ink's Main colour drift out under light gravity;
                // every call ends with a whoosh.
                Debris bit = Bit(PenArt.Crumb, at + VisualRandom.InsideUnitCircle() * size,
                    VisualRandom.Range(0.2f, 0.32f),
                    A(PenArt.Main(color), 0.95f), 47);
                bit.Velocity = VisualRandom.InsideUnitCircle() * 5f + Vector2.up * 2f;
                bit.Gravity = 4f;
                bit.Drag = 1.5f;
                bit.Spin = VisualRandom.Range(-600f, 600f);
                bit.MaxLife = VisualRandom.Range(0.8f, 1.3f);
                bit.FadeStart = 0.6f;
            }
            PenSounds.Whoosh();
        }

        /// <summary>A lightning bolt coming down from the sky and striking.</summary>
        public static void Lightning(List<Vector2> path, Vector2 impact, bool ground)
        {
            // A path with fewer than two points draws nothing, with no flash and no sound.
            if (path == null || path.Count < 2) { return; }
            // The bolt itself appears as one jagged line, starting high above
            // the path.
            List<Vector2> whole = new List<Vector2>
            {
                path[0] + new Vector2(VisualRandom.Range(-2f, 2f), 14f),
            };
            // The bolt's first point sits 14 above path[0], jittered up to 2 sideways, and the
            // given path follows, so the bolt always enters from high above.
            whole.AddRange(path);
            LightningBolt.Create(whole, 0.55f, new Color(1f, 0.92f, 0.55f), 0.9f);
            // And a fork or two off it
            for (int f = 0; f < 3; f++)
            {
                // The fork's start index is 1 + a truncated random below Count − 1.01, so it
                // always falls between 1 and the last index and never at the sky point. A
                // two-point path makes three points and allows index 1 or 2.
                int at = 1 + (int)VisualRandom.Range(0f, whole.Count - 1.01f);
                Vector2 p = whole[at];
                List<Vector2> fork = new List<Vector2> { p };
                // Each fork heads down with a random sideways tilt and takes three jittered steps
                // of 0.8–1.6, giving four points.
                Vector2 d = new Vector2(VisualRandom.Range(-1f, 1f), -1f).normalized;
                for (int s = 0; s < 3; s++)
                {
                    p += d * VisualRandom.Range(0.8f, 1.6f)
                        + VisualRandom.InsideUnitCircle() * 0.4f;
                    fork.Add(p);
                }
                LightningBolt.Create(fork, 0.25f, new Color(1f, 0.85f, 0.5f), 0.55f);
            }
            Debris flash = Bit(IceArt.Glow, impact, 9f,
                new Color(1f, 0.97f, 0.85f, 0.85f), 52);
            flash.Growth = 0.8f;
            flash.MaxLife = 0.2f;
            Debris glow = Bit(PenArt.Ring, impact, 1f,
                new Color(1f, 0.85f, 0.4f, 0.95f), 50);
            glow.Growth = 8f;
            glow.MaxLife = 0.3f;
            for (int i = 0; i < 20; i++)
            {
                Debris ember = Bit(IceArt.Dot, impact, VisualRandom.Range(0.08f, 0.18f),
                    i % 2 == 0 ? new Color(1f, 0.95f, 0.6f, 1f) : PenArt.Hot(Ink.Red), 49);
                // The y range is always positive before normalizing, so every ember leaves in the
                // upper half at 6–13, then falls under gravity 14.
                ember.Velocity = new Vector2(VisualRandom.Range(-1f, 1f),
                    VisualRandom.Range(0.2f, 1f)).normalized * VisualRandom.Range(6f, 13f);
                ember.Gravity = 14f;
                ember.Drag = 1.5f;
                ember.MaxLife = VisualRandom.Range(0.3f, 0.6f);
                ember.Stretch = true;
            }
            // The red splash is added only for a ground strike.
            if (ground) { Splash(impact, Ink.Red, 10, 6f); }
            PenSounds.Thunder();
            IceVisuals.ShakeCamera(0.7f);
        }

        /// <summary>The vortex closing.</summary>
        public static void VortexCollapse(Vector2 at, float radius)
        {
            // The sink starts at three times the radius with negative Growth; the expanding blast
            // ring is held back 0.18 s so it comes as the sink closes.
            Debris sink = Bit(IceArt.Glow, at, radius * 3f,
                A(PenArt.Hot(Ink.Red), 0.8f), 48);
            sink.Growth = -2.5f;
            sink.MaxLife = 0.3f;
            Debris blast = Bit(PenArt.Ring, at, radius * 0.6f,
                A(PenArt.Main(Ink.Red), 0.9f), 49);
            blast.Growth = 6f;
            blast.HangTime = 0.18f;
            blast.MaxLife = 0.45f;
            Splash(at, Ink.Red, 8, 5f);
            // The boom is given a fixed 2, where InkExplosion passes its own radius.
            PenSounds.Boom(2f);
        }

        /// <summary>A power-up caught: a burst of rainbow stars.</summary>
        public static void PowerUp(Vector2 star, Vector2 player)
        {
            // The glow bursts at the player while the stars fly from the star's position.
            Debris burst = Bit(IceArt.Glow, player, 3f,
                new Color(1f, 0.95f, 0.6f, 0.75f), 49);
            burst.Growth = 1.5f;
            burst.MaxLife = 0.3f;
            for (int i = 0; i < 16; i++)
            {
                // Sixteen stars take hues evenly around the wheel: i / 16 gives 0, 0.0625 and so
                // on up to 0.9375.
                Debris spark = Bit(PenArt.Star, star, VisualRandom.Range(0.25f, 0.45f),
                    Rainbow(i / 16f), 50);
                spark.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(4f, 8f);
                spark.Drag = 2.5f;
                spark.Spin = VisualRandom.Range(-500f, 500f);
                spark.MaxLife = VisualRandom.Range(0.5f, 0.8f);
            }
            PenSounds.PowerUp();
        }

        /// <summary>
        /// Repeat wraps t into 0–1, so 1.25 gives the same hue as 0.25. Saturation 0.55 keeps the
        /// colours pastel, and alpha is always set to 1.
        /// </summary>
        public static Color Rainbow(float t)
        {
            Color c = Color.HSVToRGB(Mathf.Repeat(t, 1f), 0.55f, 1f);
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>A strike.</summary>
        public static void Strike(Vector2 at, Vector2 dir)
        {
            // Throttled to 0.08 s; a throttled strike also skips its sound and shake.
            if (Time.unscaledTime - lastStrike < 0.08f) { return; }
            lastStrike = Time.unscaledTime;
            Debris ring = Bit(PenArt.Ring, at, 0.7f, A(PenArt.Light(Ink.Green), 0.95f), 48);
            ring.Growth = 7f;
            ring.MaxLife = 0.25f;
            for (int i = 0; i < 7; i++)
            {
                Debris jewel = Bit(PenArt.Star, at, VisualRandom.Range(0.3f, 0.5f),
                    new Color(1f, 1f, 0.85f, 1f), 49);
                // The sum of dir, a random spread and a lift is normalized, so every jewel moves
                // at 5–9 whatever dir's length, mostly along dir and slightly up.
                jewel.Velocity = (dir + VisualRandom.InsideUnitCircle() * 0.9f
                    + Vector2.up * 0.6f).normalized * VisualRandom.Range(5f, 9f);
                jewel.Gravity = 12f;
                jewel.Spin = VisualRandom.Range(-600f, 600f);
                jewel.MaxLife = 0.55f;
                jewel.FadeStart = 0.5f;
            }
            PenSounds.Strike();
            IceVisuals.ShakeCamera(0.3f);
        }

        /// <summary>A shuriken meeting its own point on something hard.</summary>
        public static void ShurikenStick(Vector2 at)
        {
            for (int i = 0; i < 8; i++)
            {
                // Eight pale specks fly out at 3–6 in every direction, then a sharp sound at 0.8.
                Debris speck = Bit(IceArt.Dot, at,
                    VisualRandom.Range(0.06f, 0.12f), new Color(1f, 1f, 0.8f, 1f), 48);
                speck.Velocity = VisualRandom.InsideUnitCircle().normalized
                    * VisualRandom.Range(3f, 6f);
                speck.Gravity = 10f;
                speck.MaxLife = 0.3f;
                speck.Stretch = true;
            }
            PenSounds.Shing(0.8f);
        }

        /// <summary>Ink breaks.</summary>
        public static void Shatter(Vector2 at, Ink color)
        {
            for (int i = 0; i < 12; i++)
            {
                // Twelve shards in the ink's Main colour tumble out fast, plus a 6-drop splash and
                // the same crumple sound as the paper plane.
                Debris shard = Bit(PenArt.Paper, at + VisualRandom.InsideUnitCircle() * 0.4f,
                    VisualRandom.Range(0.15f, 0.28f),
                    A(PenArt.Main(color), 1f), 47);
                shard.Velocity = VisualRandom.InsideUnitCircle() * 6f + Vector2.up * 2f;
                shard.Gravity = 16f;
                shard.Spin = VisualRandom.Range(-700f, 700f);
                shard.MaxLife = VisualRandom.Range(0.45f, 0.75f);
                shard.FadeStart = 0.6f;
            }
            Splash(at, color, 6, 4f);
            PenSounds.Crumple();
        }

        /// <summary>The ice ray taking hold.</summary>
        public static void Freeze(Vector2 at)
        {
            // Throttled to 0.05 s. The ring and all ten snowflakes are skipped together with the
            // sound.
            if (Time.unscaledTime - lastFreeze < 0.05f) { return; }
            lastFreeze = Time.unscaledTime;
            Debris ring = Bit(PenArt.Ring, at, 0.8f, new Color(0.8f, 0.95f, 1f, 0.95f), 48);
            ring.Growth = 5f;
            ring.MaxLife = 0.3f;
            for (int i = 0; i < 10; i++)
            {
                // The snowflakes scatter within 0.6 and drift out under drag while spinning
                // slowly.
                Debris crystal = Bit(PenArt.Snowflake,
                    at + VisualRandom.InsideUnitCircle() * 0.6f,
                    VisualRandom.Range(0.2f, 0.36f), new Color(0.9f, 0.97f, 1f, 1f), 49);
                crystal.Velocity = VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 1.5f;
                crystal.Drag = 2f;
                crystal.Spin = VisualRandom.Range(-200f, 200f);
                crystal.MaxLife = VisualRandom.Range(0.6f, 1f);
                crystal.FadeStart = 0.5f;
            }
            PenSounds.Freeze();
        }

        /// <summary>The last of the ice going.</summary>
        public static void Thaw(Vector2 at)
        {
            for (int i = 0; i < 9; i++)
            {
                // Nine pale blue shards fall under gravity 18, with a clank sound at 0.6.
                Debris shard = Bit(PenArt.Paper, at + VisualRandom.InsideUnitCircle() * 0.7f,
                    VisualRandom.Range(0.18f, 0.3f), new Color(0.8f, 0.93f, 1f, 0.9f), 48);
                shard.Velocity = VisualRandom.InsideUnitCircle() * 5f + Vector2.up * 2f;
                shard.Gravity = 18f;
                shard.Spin = VisualRandom.Range(-500f, 500f);
                shard.MaxLife = VisualRandom.Range(0.4f, 0.7f);
                shard.FadeStart = 0.6f;
            }
            PenSounds.Clank(0.6f);
        }

        /// <summary>A hypno spiral on the eye.</summary>
        public static void Hypnotize(Vector2 at)
        {
            // Throttled to 0.05 s; each accepted call spawns three staggered rings.
            if (Time.unscaledTime - lastHypno < 0.05f) { return; }
            lastHypno = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                // The rings alternate purple, white, purple. Each is 0.3 larger, starts 0.08 s
                // later and lives 0.08 s longer, so they ripple outward one after another.
                Debris swirl = Bit(PenArt.Ring, at, 0.6f + i * 0.3f,
                    A(i % 2 == 0 ? PenArt.Main(Ink.Purple) : Color.white, 0.85f), 48);
                swirl.Growth = 3f;
                swirl.HangTime = i * 0.08f;
                swirl.MaxLife = 0.4f + i * 0.08f;
            }
            PenSounds.Hypno();
        }

        /// <summary>A drawn star eaten: its outline breaks apart and small
        /// stars rush to the player.</summary>
        public static void StarEaten(List<Vector2> outline, Vector2 star,
                                     Vector2 player)
        {
            Color mark = PenArt.InkLine(Ink.Purple),
                bright = PenArt.Light(Ink.Purple);
            // The outline breaking into pieces of three points each.
            for (int i = 0; i + 2 < outline.Count; i += 3)
            {
                // The points are made relative to the star because each piece is spawned at the
                // star's position.
                DoodleBit tri = DoodleBit.Spawn(new List<Vector2>
                {
                    outline[i] - star, outline[i + 1] - star,
                    outline[i + 2] - star,
                }, false, star, 1f, mark, 0.16f, 46);
                // Each piece flies away from the star in the direction of its middle point, at 4–8
                // plus an upward 2.
                Vector2 away = (outline[i + 1] - star).normalized;
                tri.Velocity = away * VisualRandom.Range(4f, 8f)
                    + Vector2.up * 2f;
                tri.Gravity = 14f;
                tri.Spin = VisualRandom.Range(-400f, 400f);
                tri.MaxLife = VisualRandom.Range(0.45f, 0.7f);
                tri.FadeStart = 0.5f;
            }
            // Small stars rushing in to him from all around the shape
            for (int i = 0; i < 8; i++)
            {
                DoodleBit m = DoodleBit.Spawn(DoodleShapes.Star(5, 0.32f, 0.13f, 90f),
                    true, star + VisualRandom.InsideUnitCircle() * 0.6f, 1f,
                    i % 2 == 0 ? mark : bright, 0.08f, 47);
                // The velocity is proportional to the gap to the player, so a player twice as far
                // away gets stars twice as fast. The random part scatters them, and drag 3 slows
                // them.
                m.Velocity = (player - star) * 2.2f
                    + VisualRandom.InsideUnitCircle() * 4f;
                m.Drag = 3f;
                m.Spin = VisualRandom.Range(-300f, 300f);
                m.MaxLife = 0.55f;
                m.FadeStart = 0.6f;
            }
            // An outline circle at the player grows and fades as the stars arrive, with four
            // sparkles popping in around it.
            DoodleBit pop = DoodleBit.Spawn(DoodleShapes.Circle(0.8f, 28), true,
                player, 1f, mark, 0.12f, 47);
            pop.Growth = 2.6f;
            pop.MaxLife = 0.4f;
            pop.FadeStart = 0.3f;
            for (int i = 0; i < 4; i++)
            {
                DoodleBit spark = DoodleBit.Spawn(DoodleShapes.Sparkle(0.35f),
                    true, player
                    + VisualRandom.InsideUnitCircle() * 1.2f, 1f, bright, 0.07f,
                    48);
                spark.PopIn = 0.08f;
                spark.MaxLife = 0.45f;
                spark.FadeStart = 0.5f;
            }
            PenSounds.PowerUp();
        }

        /// <summary>The star power ending: a spinning spiral above the player
        /// and a few puffs.</summary>
        public static void PowerOver(Vector2 at)
        {
            // A violet spiral 1.8 above the player, spinning at -540 degrees per second.
            DoodleBit last = DoodleBit.Spawn(
                DoodleShapes.Spiral(0.05f, 0.55f, 2.2f, 40), false,
                at + Vector2.up * 1.8f, 1f, Violet, 0.08f, 47);
            last.Spin = -540f;
            last.PopIn = 0.12f;
            last.MaxLife = 0.8f;
            last.FadeStart = 0.6f;
            for (int i = 0; i < 5; i++)
            {
                // Five small filled circles in a muted lilac puff out within 0.8 and drift up.
                DoodleBit puff = DoodleBit.Spawn(
                    DoodleShapes.Circle(VisualRandom.Range(0.18f, 0.32f), 12),
                    true, at + VisualRandom.InsideUnitCircle() * 0.8f, 1f,
                    new Color(0.75f, 0.7f, 0.85f), 0.06f, 46);
                puff.Velocity = VisualRandom.InsideUnitCircle() * 1.5f
                    + Vector2.up;
                puff.Growth = 1.2f;
                puff.MaxLife = 0.45f;
            }
            PenSounds.Hypno();
        }

        /// <summary>Rewind: the path flown redrawn as dashes, with a clock
        /// at each end.</summary>
        public static void Rewind(List<Vector2> path, Vector2 from, Vector2 to)
        {
            Color mark = PenArt.InkLine(Ink.Blue);
            Color bright = PenArt.Light(Ink.Blue);
            // The flown path redrawn, a piece at a time, then fading
            int step = Mathf.Max(1, path.Count / 24);
            int at = 0, k = 0;
            // Draws the segment from path[at] to path[at + step], then skips ahead by two steps,
            // so every other segment is left blank and the line reads as dashes. A 48-point path
            // draws 12 dashes.
            while (at + step < path.Count)
            {
                List<Vector2> piece = new List<Vector2>
                {
                    Vector2.zero, path[at + step] - path[at],
                };
                // Segments shorter than 0.02 (squared length 0.0004) are skipped, so near-still
                // stretches of the path leave no specks.
                if (piece[1].sqrMagnitude >= 0.0004f)
                {
                    DoodleBit echo = DoodleBit.Spawn(
                        piece, false, path[at], 1f, mark, 0.1f, 44);
                    echo.Doodle.Sketch = false;
                    // k counts every segment, drawn or not. Each later dash lives 0.012 s longer,
                    // so the dashes fade from the start of the path toward its end.
                    echo.MaxLife = 0.55f + k * 0.012f;
                    echo.FadeStart = 0.3f;
                }
                at += step * 2;
                k++;
            }
            // The clock at the start is drawn in the bright colour and fades sooner; the one at
            // the end uses the line colour and stays 0.3 s longer.
            ClockAt(from, bright, 0.6f);
            ClockAt(to, mark, 0.9f);
            // An outline circle at the end point starts at 0.9 with negative Growth, and the
            // portal sound plays with it.
            DoodleBit door = DoodleBit.Spawn(
                DoodleShapes.Circle(0.9f, 28), true, to, 1f, mark, 0.12f, 46);
            door.Growth = -1.5f;
            door.MaxLife = 0.35f;
            PenSounds.Portal();
        }

        /// <summary>
        /// Draws a clock 1.6 above the point: an outline ring and two hands spinning at different
        /// rates, 900 and 240 degrees per second. All three share one lifetime.
        /// </summary>
        private static void ClockAt(Vector2 at, Color c, float life)
        {
            DoodleBit ring = DoodleBit.Spawn(
                DoodleShapes.Circle(0.55f, 18), true,
                at + Vector2.up * 1.6f, 1f, c, 0.09f, 47);
            ring.PopIn = 0.1f;
            ring.MaxLife = life;
            ring.FadeStart = 0.6f;
            DoodleBit hand = DoodleBit.Spawn(new List<Vector2>
                { Vector2.zero, new Vector2(0, 0.42f) }, false,
                at + Vector2.up * 1.6f, 1f, c, 0.08f, 48);
            hand.Spin = 900f;
            hand.MaxLife = life;
            hand.FadeStart = 0.6f;
            DoodleBit hour = DoodleBit.Spawn(new List<Vector2>
                { Vector2.zero, new Vector2(0.28f, 0) }, false,
                at + Vector2.up * 1.6f, 1f, c, 0.08f, 48);
            hour.Spin = 240f;
            hour.MaxLife = life;
            hour.FadeStart = 0.6f;
        }

        /// <summary>A bite: a fragment breaks off the ink toward its hole,
        /// leaving a small torn edge where it was gripped.</summary>
        public static void HoleBite(Vector2 at, Vector2 hole, Ink color)
        {
            Color mark = PenArt.InkLine(color);
            // toward is not normalized, so both the shreds' speed and the spiral's drift grow with
            // the distance to the hole.
            Vector2 toward = hole - at;
            // The scrap, small and hard-edged rather than cloud-like, because
            // what is happening to it is being pulled apart, not melting.
            Vector2 side = new Vector2(-toward.y, toward.x);
            // The two shreds are spawned on every call and are not throttled, and they fly toward
            // the hole with a sideways drift along side.
            for (int i = 0; i < 2; i++)
            {
                // This calls Debris.Spawn directly rather than Bit, but on the same Layer, at
                // order 41, under nearly every other effect.
                Debris shred = Debris.Spawn(IceArt.Drop,
                    at + VisualRandom.InsideUnitCircle() * 0.2f,
                    VisualRandom.Range(0.1f, 0.18f),
                    new Color(mark.r, mark.g, mark.b, 0.95f),
                    Layer, 41);
                shred.Velocity = toward * 2.4f
                    + side * VisualRandom.Range(0.8f, 1.6f);
                shred.MaxLife = 0.38f;
                shred.FadeStart = 0.6f;
                shred.Stretch = true;
                shred.Growth = -1.5f;
            }
            // The throttle covers only the spiral that follows; the shreds above have already been
            // spawned.
            if (Time.unscaledTime - lastHoleBite < 0.12f) { return; }
            lastHoleBite = Time.unscaledTime;
            DoodleBit burst = DoodleBit.Spawn(
                DoodleShapes.Spiral(0.1f, 0.5f, 1.3f, 24), false, at,
                1f, mark, 0.07f, 42);
            burst.Velocity = toward * 2f;
            burst.Spin = -720f;
            burst.Growth = -2f;
            burst.MaxLife = 0.4f;
        }

        /// <summary>Ice setting on frozen ink: a crack, faint at first.</summary>
        public static void IceCrack(Vector2 at)
        {
            // Jagged, because it is fracturing: several straight strokes from
            // the point it set, which is direction with kinks in it
            float angle = VisualRandom.Range(0f, 360f);
            // The crack starts at the local origin, because the DoodleBit is spawned at the point
            // itself.
            List<Vector2> path = new List<Vector2> { Vector2.zero };
            Vector2 point = Vector2.zero;
            for (int i = 0; i < 4; i++)
            {
                // Four strokes, each within 35° of one random base angle and 0.15–0.3 long, so the
                // crack runs roughly one way, kinks at each step and ends at most 1.2 from where
                // it started.
                point += (Vector2)(Quaternion.Euler(0, 0, angle
                    + VisualRandom.Range(-35f, 35f))
                    * Vector2.right) * VisualRandom.Range(0.15f, 0.3f);
                path.Add(point);
            }
            DoodleBit crack = DoodleBit.Spawn(path, false, at, 1f,
                new Color(1f, 1f, 1f, 0.95f), 0.04f, 47);
            // Sketch is turned off for the crack, as it is for the Rewind dashes.
            crack.Doodle.Sketch = false;
            crack.MaxLife = 0.9f;
            crack.FadeStart = 0.7f;
            // Only the sound is throttled; every call still draws its crack.
            if (Time.unscaledTime - lastCrack > 0.12f)
            {
                lastCrack = Time.unscaledTime;
                PenSounds.Shing(0.45f);
            }
        }

        /// <summary>Frozen ink shattering: shards and mist thrown up along
        /// the line, point by point.</summary>
        public static void IceShatter(List<Vector2> along)
        {
            // The stride keeps the shard count near 14 whatever the line's length: 30 points give
            // a stride of 2 and 15 shards. An empty list spawns nothing but still plays both
            // sounds.
            int stride = Mathf.Max(1, along.Count / 14);
            for (int i = 0; i < along.Count; i += stride)
            {
                // Each sampled point gets one shard thrown up at 2–7 and spinning, plus a small
                // mist puff at the same spot.
                Debris shard = Debris.Spawn(
                    IceArt.Shard, along[i], VisualRandom.Range(0.25f, 0.45f),
                    new Color(0.85f, 0.96f, 1f, 1f), PenFx.Layer, 46);
                shard.Velocity = new Vector2(VisualRandom.Range(-4f, 4f),
                    VisualRandom.Range(2f, 7f));
                shard.Gravity = 22f;
                shard.Spin = VisualRandom.Range(-600f, 600f);
                shard.MaxLife = VisualRandom.Range(0.5f, 0.9f);
                Debris mist = Debris.Spawn(
                    IceArt.Glow, along[i], 0.6f,
                    new Color(0.9f, 0.97f, 1f, 0.6f), PenFx.Layer, 45);
                mist.Growth = 1.5f;
                mist.MaxLife = 0.3f;
            }
            PenSounds.Freeze();
            PenSounds.Shing(1f);
        }

        /// <summary>The fire turret firing: a flash and sparks from its muzzle.</summary>
        public static void TurretShot(Vector2 at, Vector2 dir)
        {
            // The flash sits 0.6 ahead of the turret along dir, where the sparks start as well.
            Debris flash = Debris.Spawn(
                IceArt.Glow, at + dir * 0.6f, 2.2f,
                new Color(1f, 0.55f, 0.15f, 0.8f), PenFx.Layer, 47);
            flash.Growth = 1.5f;
            flash.MaxLife = 0.2f;
            // An outline ring at the turret itself grows as the flash fades.
            DoodleBit ring = DoodleBit.Spawn(
                DoodleShapes.Circle(0.5f, 16), true, at, 1f,
                new Color(1f, 0.45f, 0.1f), 0.1f, 46);
            ring.Growth = 3f;
            ring.MaxLife = 0.3f;
            for (int i = 0; i < 5; i++)
            {
                Debris spark = Debris.Spawn(
                    IceArt.Dot, at + dir * 0.6f,
                    VisualRandom.Range(0.08f, 0.15f),
                    new Color(1f, 0.8f, 0.3f, 1f), PenFx.Layer, 47);
                // The sparks fly along dir with a random spread, scaled by 3–7. They are not
                // normalized, so dir's length changes their speed too.
                spark.Velocity = (dir + VisualRandom.InsideUnitCircle() * 0.8f)
                    * VisualRandom.Range(3f, 7f);
                spark.MaxLife = 0.3f;
                spark.Growth = -1.5f;
            }
            PenSounds.Ignite();
        }

        /// <summary>The ice meeting anything that is still ink.</summary>
        public static void InkFrozen(Vector2 at)
        {
            // A large pale blue glow at the point of contact, growing and fading in 0.3 s.
            Debris crystal = Debris.Spawn(
                IceArt.Glow, at, 2.4f, new Color(0.75f, 0.92f, 1f, 0.8f),
                PenFx.Layer, 47);
            crystal.Growth = 1.2f;
            crystal.MaxLife = 0.3f;
            for (int i = 0; i < 6; i++)
            {
                // Six short straight strokes, each 0.35 long in a random direction, scattered
                // within 0.5 and spinning as they fall under gravity 10.
                DoodleBit shard = DoodleBit.Spawn(
                    new List<Vector2> { Vector2.zero, VisualRandom.InsideUnitCircle().normalized * 0.35f }, false,
                    at + VisualRandom.InsideUnitCircle() * 0.5f, 1f,
                    new Color(0.85f, 0.96f, 1f), 0.06f, 46);
                shard.Doodle.Sketch = false;
                shard.Velocity = VisualRandom.InsideUnitCircle() * 4f
                    + Vector2.up * 1.5f;
                shard.Gravity = 10f;
                shard.Spin = VisualRandom.Range(-500f, 500f);
                shard.MaxLife = 0.5f;
            }
            PenSounds.Freeze();
        }
    }
}
