using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>
    /// The inks. Blue to Purple (0..3) are the four a pen draws and index the tanks; Orange is only
    /// ever tested for and never drawn.
    /// </summary>
    internal enum Ink { Blue, Green, Red, Purple, Orange }

    /// <summary>What a recognised drawing turns into; None is every plain stroke.</summary>
    internal enum Special
    {
        None, Arrow, Plane, Bomb, Lift, Bubble, Portal, Wave, Snowflake, Bowling, Tornado, Shuriken, SpikeBall,
        RedArrow, Lightning, Vortex, Launcher, BouncyBall, Hypno, SuperSpring, PowerStar, Blizzard, Snake, Boomerang,
        FireTurret, Coaster
    }

    /// <summary>The shape the recogniser saw in a drawn path; None when it saw none.</summary>
    internal enum InkShape { None, Circle, Infinity, Star, Zigzag, Spiral, Arrow, Triangle }

    internal static partial class PenManager
    {
        /// <summary>One drawn capsule of a stroke.</summary>
        internal sealed class Seg
        {
            public Stroke Stroke;
            // Ends in the stroke's own frame; they are world positions until the stroke gets a pose.
            public Vec2 A, B;
            // Capsule half-width. Place never sets it, so a drawn segment has the line radius.
            public Fix Thickness = PenTuning.Half;
            public bool Fill;
            // The game platform this green segment was drawn over.
            public StickyRoundedRectangle Grab;
            public Boulder Body;
            public bool Erased;
            public bool Dripped;
            public Fix Age;

            public Vec2 WA => Stroke != null ? World(Stroke, A) : A;
            public Vec2 WB => Stroke != null ? World(Stroke, B) : B;
        }

        /// <summary>One player's open pen.</summary>
        internal sealed class Session
        {
            public int PlayerId;
            public SlimeController Slime;
            public InstantAbility Ability;
            public int Button;
            public Vec2 Cursor, Last;
            public Ink Color;
            // Ink left per drawable colour, indexed by the Ink value.
            public readonly Fix[] Tanks = new Fix[InkCount];
            public Fix Time;
            public Fix Refunded;
            public bool Infinite;
            public bool JumpArmed, StartArmed;
            public bool AWas, DWas, OtherWas;
            public bool Erasing, Rubbing, Drawing, Blocked, Hovering;
            // The press that cast the pen draws nothing: drawing starts once that button was let go.
            public bool WaitRelease = true;
            public Stroke Current;
            public PenLook Look;

            /// <summary>The tank of the current colour.</summary>
            public Fix Tank
            {
                get { return Tanks[(int)Color]; }
                set { Tanks[(int)Color] = value; }
            }
        }

        /// <summary>A raster grid over a drawing, row-major, in the same frame as the segment ends.</summary>
        internal sealed class ShapeMask
        {
            public Vec2 Origin;
            public Fix Cell;
            public int W, H;
            public bool[] Solid;

            public Vec2 Center(int cx, int cy)
            {
                return Origin + new Vec2(Cell * ((Fix)cx + (Fix)0.5), Cell * ((Fix)cy + (Fix)0.5));
            }
        }

        /// <summary>A moving game platform sunk by green ink resting on it, and how far it was moved.</summary>
        internal sealed class Grab
        {
            public StickyRoundedRectangle Platform;
            public AnimateVelocity Av;
            public Vec2 Shift;
        }

        // -------------------- state --------------------

        private static readonly List<Stroke> strokes = new List<Stroke>();
        private static readonly List<Session> sessions = new List<Session>();
        private static readonly List<Drop> drops = new List<Drop>();
        private static readonly List<Puddle> puddles = new List<Puddle>();
        private static readonly List<Sign> signs = new List<Sign>();
        private static readonly List<Status> statuses = new List<Status>();
        private static readonly List<Slick> slicks = new List<Slick>();
        private static readonly List<Fireball> fireballs = new List<Fireball>();
        private static readonly List<InkBoulder> inkBoulders = new List<InkBoulder>();
        private static readonly List<Vec2> merges = new List<Vec2>();
        private static readonly List<Mover> movers = new List<Mover>();
        private static int moversTick = -1;
        private static readonly List<DPhysicsRoundedRect> muted = new List<DPhysicsRoundedRect>();
        private static readonly List<Plat> plats = new List<Plat>();
        private static int platsTick = -1;
        private static readonly List<Stroke> rebuild = new List<Stroke>();
        private static readonly List<Grab> returning = new List<Grab>();
        // Physics instance id of every ink body (segment, anchor, mass box) to its segment.
        private static readonly Dictionary<int, Seg> bodies = new Dictionary<int, Seg>();

        // Player id to a simulation time until which something leaves them alone, or to seconds spent.
        private static readonly Dictionary<int, Fix> portalCooldown = new Dictionary<int, Fix>();
        private static readonly Dictionary<int, int> portalExit = new Dictionary<int, int>();
        private static readonly Dictionary<int, Fix> pushed = new Dictionary<int, Fix>();
        private static readonly Dictionary<int, Fix> spun = new Dictionary<int, Fix>();
        private static readonly Dictionary<int, Fix> bounced = new Dictionary<int, Fix>();
        private static readonly Dictionary<int, Fix> coasterImmune = new Dictionary<int, Fix>();
        private static readonly Dictionary<long, Fix> rested = new Dictionary<long, Fix>();
        private static readonly Dictionary<int, SafeSpot> safe = new Dictionary<int, SafeSpot>();
        private static readonly Dictionary<int, float> endedAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> holeSound = new Dictionary<int, float>();
        private static readonly Dictionary<int, Ink> lastColor = new Dictionary<int, Ink>();
        private static readonly Dictionary<MachoThrow2, InkGrab> machoInk = new Dictionary<MachoThrow2, InkGrab>();

        // 0 is the default of the ids that point at strokes, so it is never handed out.
        private static int nextId = 1;
        private static int itemLayer = -2;
        private static int massLayer = -1;

        internal static string DebugItemLog = "";

        // -------------------- the game's private members --------------------

        internal static readonly AccessTools.FieldRef<Player, Player.InputProfile> InputsRef =
            AccessTools.FieldRefAccess<Player, Player.InputProfile>("inputProfile");
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> timersRef =
            AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityTimers");
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilityList");
        private static readonly AccessTools.FieldRef<DetPhysics, int> beamCountRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("beamCount");
        internal static readonly AccessTools.FieldRef<MagnetGun, BoplBody> HeldItemRef =
            AccessTools.FieldRefAccess<MagnetGun, BoplBody>("heldBody");
        private static readonly AccessTools.FieldRef<MagnetGun, Vec2> heldPositionRef =
            AccessTools.FieldRefAccess<MagnetGun, Vec2>("holdPoint");
        // Optional: without it a landing attaches the player directly.
        private static readonly MethodInfo collideWithGround = AccessTools.Method(typeof(PlayerPhysics), "collideWithGround");
        private static readonly MethodInfo setLocalPlatform = AccessTools.PropertySetter(typeof(PlayerPhysics), "LocalPlatformPos");

        // -------------------- constants --------------------

        private static readonly Fix Deg30 = Fix.Pi * (Fix)30 / (Fix)180;
        private static readonly Fix Deg35 = Fix.Pi * (Fix)35 / (Fix)180;
        private static readonly Fix Deg60 = Fix.Pi * (Fix)60 / (Fix)180;
        private static readonly Fix Deg65 = Fix.Pi * (Fix)65 / (Fix)180;
        private static readonly Fix Deg75 = Fix.Pi * (Fix)75 / (Fix)180;
        private static readonly Fix Deg80 = Fix.Pi * (Fix)80 / (Fix)180;
        private static readonly Fix Deg85 = Fix.Pi * (Fix)85 / (Fix)180;
        private static readonly Fix Deg100 = Fix.Pi * (Fix)100 / (Fix)180;
        private static readonly Fix Deg115 = Fix.Pi * (Fix)115 / (Fix)180;
        private static readonly Fix Deg168 = Fix.Pi * (Fix)168 / (Fix)180;

        // Shape thresholds, against what Spread measures. Five even star tips leave a gap of 1.257 rad
        // and a pentagram winds about 12.57; traced outlines get a looser gap (one tip the pen's lag
        // rounds off leaves 2.51), the outline re-check a stricter star. A spiral of 2.5 turns counts
        // as closed, and its seam takes half a turn off the winding and adds half a turn to the
        // turning, so it winds only 0.67 of its turning.
        private static readonly Fix StarTipGap = (Fix)2.0;
        private static readonly Fix StarTipGapOutline = (Fix)2.7;
        private static readonly Fix StarTipRatio = (Fix)0.5;
        private static readonly Fix StarAspect = (Fix)1.8;
        private static readonly Fix StarWinding = (Fix)14;
        private static readonly Fix SpiralWinding = (Fix)0.6;
        private static readonly Fix SpiralAspect = (Fix)2.2;
        private static readonly Fix OutlineStarGap = (Fix)1.6;
        private static readonly Fix OutlineStarRatio = (Fix)0.65;
        private static readonly Fix OutlineStarAspect = (Fix)1.5;
        private static readonly Fix OutlineCircleWinding = (Fix)5;

        private static readonly Fix RasterCell = (Fix)0.1;
        private static readonly Fix MinFillArea = (Fix)0.5;
        // Must exceed √3·Half (0.433), the gap below which ends already overlap.
        private static readonly Fix BridgeReach = (Fix)1.2;
        private static readonly Fix MaxPushSpeed = (Fix)60;
        private static readonly Fix ThrowSpeed = (Fix)40;

        /// <summary>
        /// The anchor boulder's own body must not stir the composite: no motion, no force, no
        /// gravity. Its mass, inertia, gravity and bounce are the composite's, set right after.
        /// </summary>
        private static void EditAnchorBody(ref PhysicsBody body)
        {
            body.velocity = Vec2.zero;
            body.angularVelocity = Fix.Zero;
            body.force = Vec2.zero;
            body.gravityScale = Fix.Zero;
        }

        // -------------------- slicks on the water --------------------

        internal static IReadOnlyList<Slick> Slicks => slicks;

        /// <summary>
        /// Ink reaching the water. Overlapping an existing slick grows it over both (capped at
        /// SlickMaxHalf), takes the new colour and restarts its life; otherwise a new one is made,
        /// the oldest going first at MaxSlicks.
        /// </summary>
        private static Slick AddSlick(Fix x, Fix half, Ink color)
        {
            foreach (Slick sl in slicks)
            {
                if (Fix.Abs(sl.X - x) > sl.Half + half) continue;
                Fix lo = Fix.Min(sl.X - sl.Half, x - half);
                Fix hi = Fix.Max(sl.X + sl.Half, x + half);
                sl.X = (lo + hi) * (Fix)0.5;
                sl.Half = Fix.Min(PenTuning.SlickMaxHalf, (hi - lo) * (Fix)0.5);
                sl.Color = color;
                sl.Age = Fix.Zero;
                return sl;
            }
            if (slicks.Count >= PenTuning.MaxSlicks)
            {
                slicks[0].Look?.End();
                slicks.RemoveAt(0);
            }
            Slick fresh = new Slick { Id = nextId++, X = x, Half = Fix.Min(half, PenTuning.SlickMaxHalf), Color = color };
            slicks.Add(fresh);
            fresh.Look = SlickLook.Create(fresh);
            DebugSlicks++;
            return fresh;
        }

        /// <summary>
        /// A stroke melting into the water spreads over the x-range of its live segments within one
        /// unit of the water line. Erased strokes, strokes with nothing near the surface (one
        /// fallen far below it) and levels without water leave no slick.
        /// </summary>
        private static void SlickFromStroke(Stroke st)
        {
            if (!HasWater) return;
            Fix water = SceneBounds.WaterHeight;
            Fix lo = Fix.MaxValue, hi = Fix.MinValue;
            foreach (Seg s in st.Segs)
            {
                if (s.Erased) continue;
                Vec2 a = s.WA, b = s.WB;
                if (Fix.Min(a.y, b.y) > water + Fix.One || Fix.Max(a.y, b.y) < water - Fix.One) continue;
                lo = Fix.Min(lo, Fix.Min(a.x, b.x));
                hi = Fix.Max(hi, Fix.Max(a.x, b.x));
            }
            if (lo > hi) return;
            Fix half = Fix.Clamp((hi - lo) * (Fix)0.5 + PenTuning.Half, PenTuning.SlickDropHalf, PenTuning.SlickMaxHalf);
            AddSlick((lo + hi) * (Fix)0.5, half, st.Color);
        }

        /// <summary>
        /// There is no slick life in the tuning, so a slick lasts as long as a puddle (PuddleLife);
        /// a level without water keeps none.
        /// </summary>
        private static void TickSlicks(Fix dt)
        {
            for (int i = slicks.Count - 1; i >= 0; i--)
            {
                Slick sl = slicks[i];
                sl.Age += dt;
                if (HasWater && sl.Age < PenTuning.PuddleLife) continue;
                slicks.RemoveAt(i);
                sl.Look?.End();
            }
        }

        /// <summary>Whether a slick, frozen or not, covers water at x.</summary>
        internal static bool SlickAt(Fix x)
        {
            return SlickOver(x) != null;
        }

        private static Slick SlickOver(Fix x)
        {
            foreach (Slick sl in slicks)
                if (Fix.Abs(x - sl.X) <= sl.Half) return sl;
            return null;
        }

        /// <summary>
        /// A gun ray that dived through the water line over a slick ends there instead: the hit is
        /// moved onto the surface and tagged with SlickLayer, which Absorbs reads. The ray is
        /// recovered from the result itself (near to far, back by nearDist); it ends at nearPos on a
        /// hit and at farPos on a miss. Rays ending above the water, rays going up and rays that
        /// start under water are left alone.
        /// </summary>
        internal static void MarkSlick(ref RaycastInformation hit)
        {
            Fix water = Constants.WATER_HEIGHT;
            if (!HasWater || slicks.Count == 0 || (hit ? hit.nearPos : hit.farPos).y >= water) return;
            Vec2 dir = Vec2.NormalizedSafe(hit.farPos - hit.nearPos);
            if (dir.y >= Fix.Zero) return;
            Vec2 origin = hit.nearPos - dir * hit.nearDist;
            if (origin.y < water) return;
            Fix t = (origin.y - water) / -dir.y;
            Vec2 at = new Vec2(origin.x + dir.x * t, water);
            if (!SlickAt(at.x)) return;
            hit.nearPos = at;
            hit.farPos = at;
            hit.nearDist = t;
            hit.farDist = t;
            hit.layer = SlickLayer;
        }

        private static Ink SlickColor(Fix x)
        {
            Slick sl = SlickOver(x);
            return sl != null ? sl.Color : Ink.Blue;
        }

        private static void OnSlickRay(Vec2 at)
        {
            DebugSlickAbsorbs++;
            PenFx.SlickAbsorb((Vector2)at, SlickColor(at.x));
        }

        /// <summary>Called every tick a laser ends on a slick; the sizzle effect limits itself.</summary>
        internal static void OnSlickBeam(Vec2 endPos)
        {
            DebugSlickBeams++;
            PenFx.SlickSizzle((Vector2)endPos, SlickColor(endPos.x));
        }

        internal static void OnSlickBolt(Vec2 pos)
        {
            DebugSlickBolts++;
            PenFx.SlickAbsorb((Vector2)pos, SlickColor(pos.x));
        }

        internal static void FreezeSlicks(Fix x)
        {
            foreach (Slick sl in slicks)
            {
                if (sl.Frozen || Fix.Abs(x - sl.X) > sl.Half) continue;
                sl.Frozen = true;
                sl.Look?.Freeze();
                DebugSlickFreezes++;
            }
        }

        /// <summary>
        /// Where a downward beam from position along direction meets the water line; false without
        /// water, for a beam that does not go down, or one that starts under the water.
        /// </summary>
        internal static bool BeamWaterX(DetPhysics dp, Vec2 position, Vec2 direction, out Fix x)
        {
            x = Fix.Zero;
            Fix water = Constants.WATER_HEIGHT;
            if (!HasWater || direction.y >= Fix.Zero || position.y < water) return false;
            x = position.x + direction.x * (position.y - water) / -direction.y;
            return true;
        }

        // -------------------- walking on ink --------------------

        /// <summary>
        /// The stroke whose outline stands in for this platform, or null for every game platform
        /// and for ink without an outline (those keep their per-segment bodies).
        /// </summary>
        internal static Stroke Surface(StickyRoundedRectangle platform)
        {
            if (platform == null || strokes.Count == 0) return null;
            Stroke st = SegOf(platform)?.Stroke;
            return st != null && st.Outline.Count >= 3 && st.State != State.Melting ? st : null;
        }

        /// <summary>
        /// The closed loop the centre of a body of this radius follows round the ink, in the
        /// stroke's frame: the outline itself at radius 0, otherwise the ink's raster grown by the
        /// radius. Clockwise like the outline, so the outward normal is the edge turned by +i.
        /// Cached per radius (in 2^-20 steps) until the shape changes.
        /// </summary>
        internal static SurfacePath Path(Stroke st, Fix radius)
        {
            long key = (long)(radius * (Fix)1048576L);
            if (st.Paths.TryGetValue(key, out SurfacePath path)) return path;
            // Half a cell more than the radius centres the raster's rounding on the true offset.
            List<Vec2> ring = radius > Fix.Zero && st.Mask != null
                ? TraceRegion(st.Mask, radius + st.Mask.Cell * (Fix)0.5, st.Mask.Cell * (Fix)1.4, 1) : null;
            if (ring == null || ring.Count < 3) ring = st.Outline;
            path = new SurfacePath();
            int n = ring.Count;
            // The first point is repeated at the end to close the loop.
            for (int i = 0; n > 0 && i <= n; i++)
            {
                Vec2 p = ring[i % n];
                if (i > 0) path.Length += Vec2.Distance(path.Points[i - 1], p);
                path.Points.Add(p);
                path.Distance.Add(path.Length);
                // Averaged over the two edges that meet here, so the normal turns smoothly.
                Vec2 after = Vec2.NormalizedSafe(ring[(i + 1) % n] - p);
                Vec2 normal = Vec2.NormalizedSafe(Vec2.MulByI(Vec2.NormalizedSafe(p - ring[(i + n - 1) % n]) + after));
                if (normal == Vec2.zero) normal = Vec2.MulByI(after);
                path.Normals.Add(normal == Vec2.zero ? Vec2.up : normal);
            }
            st.Paths[key] = path;
            return path;
        }

        /// <summary>The point at arc length s round the path, with its outward normal there.</summary>
        private static Vec2 PathPoint(SurfacePath path, Fix s, out Vec2 normal)
        {
            normal = Vec2.up;
            if (path.Points.Count == 0) return Vec2.zero;
            if (path.Points.Count < 2 || path.Length <= Fix.Zero)
            {
                normal = path.Normals[0];
                return path.Points[0];
            }
            s = Fix.SlowMod(s, path.Length);
            // The last sample whose running length is at most s.
            int lo = 0, hi = path.Points.Count - 2;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (path.Distance[mid] <= s) lo = mid;
                else hi = mid - 1;
            }
            Vec2 a = path.Points[lo], b = path.Points[lo + 1];
            Fix len = path.Distance[lo + 1] - path.Distance[lo];
            Fix u = Fix.Clamp(s - path.Distance[lo], Fix.Zero, len);
            normal = EdgeNormal(path, lo, u, len);
            return len > Fix.Zero ? a + (b - a) * (u / len) : a;
        }

        /// <summary>
        /// Edge i's own normal, u along it, turning toward the averaged normal of the corner it
        /// nears within Half of either end (at most half the edge), so flat stretches stay flat.
        /// </summary>
        private static Vec2 EdgeNormal(SurfacePath path, int i, Fix u, Fix len)
        {
            Vec2 edge = Vec2.MulByI(Vec2.NormalizedSafe(path.Points[i + 1] - path.Points[i]));
            if (edge == Vec2.zero) return path.Normals[i];
            Fix blend = Fix.Min(PenTuning.Half, len * (Fix)0.5);
            Vec2 n = u < blend ? path.Normals[i] + (edge - path.Normals[i]) * (u / blend)
                : len - u < blend ? path.Normals[i + 1] + (edge - path.Normals[i + 1]) * ((len - u) / blend)
                : edge;
            n = Vec2.NormalizedSafe(n);
            return n == Vec2.zero ? edge : n;
        }

        /// <summary>Arc length of the path point nearest to p (both in the stroke's frame).</summary>
        private static Fix PathNearest(SurfacePath path, Vec2 p)
        {
            Fix best = Fix.MaxValue, at = Fix.Zero;
            for (int i = 0; i + 1 < path.Points.Count; i++)
            {
                Vec2 a = path.Points[i], d = path.Points[i + 1] - a;
                Fix l2 = Vec2.SqrMagnitude(d);
                Fix t = l2 > Fix.Zero ? Fix.Clamp01(Vec2.Dot(p - a, d) / l2) : Fix.Zero;
                Fix gap = Vec2.SqrMagnitude(a + d * t - p);
                if (gap >= best) continue;
                best = gap;
                at = path.Distance[i] + (path.Distance[i + 1] - path.Distance[i]) * t;
            }
            return at;
        }

        /// <summary>The world position at fraction local of the loop.</summary>
        internal static Vec2 SurfacePosition(Stroke st, Fix local, Fix radius)
        {
            SurfacePath path = Path(st, radius);
            return World(st, PathPoint(path, local * path.Length, out _));
        }

        /// <summary>The fraction in [0,1) of the loop point nearest to world.</summary>
        internal static Fix SurfaceLocal(Stroke st, Vec2 world, Fix radius)
        {
            SurfacePath path = Path(st, radius);
            if (path.Length <= Fix.Zero) return Fix.Zero;
            return Fix.SlowMod(PathNearest(path, Local(st, world)) / path.Length, Fix.One);
        }

        /// <summary>The world outward normal at the loop point nearest to world.</summary>
        internal static Vec2 SurfaceNormal(Stroke st, Vec2 world, Fix radius)
        {
            SurfacePath path = Path(st, radius);
            PathPoint(path, PathNearest(path, Local(st, world)), out Vec2 normal);
            return Vec2.ComplexMul(normal, new Vec2(st.Rotation));
        }

        /// <summary>The world outward normal at fraction local of the loop.</summary>
        internal static Vec2 SurfaceNormalAt(Stroke st, Fix local, Fix radius)
        {
            SurfacePath path = Path(st, radius);
            PathPoint(path, local * path.Length, out Vec2 normal);
            return Vec2.ComplexMul(normal, new Vec2(st.Rotation));
        }

        // -------------------- blizzard --------------------

        /// <summary>
        /// Blue infinity: a bodiless storm whose flakes run along the drawn loop. The radius only
        /// sizes the look, clamped like the vortex and hypno ones.
        /// </summary>
        private static void SetupBlizzard(Stroke st, List<Vec2> drawn, ShapeInfo shape)
        {
            MakeGhost(st);
            SetTrack(st, drawn);
            st.SpecialRadius = Fix.Clamp(shape.Radius, Fix.One, (Fix)2.5);
            st.Life = PenTuning.BlizzardLife;
            DebugBlizzards++;
        }

        /// <summary>
        /// Players within BlizzardReach of the track are chilled: their own speed is held to
        /// BlizzardSlow of their top speed, Chill grows by the time spent inside, and at
        /// BlizzardFreeze they freeze (as soon as freeze immunity allows) and the chill starts
        /// over. Cold gives a quarter second of grace after leaving before the chill fades. Items
        /// faster than BlizzardItemMin near the track lose speed by BlizzardItemDrag each tick.
        /// </summary>
        private static void TickBlizzard(Stroke st, Fix dt)
        {
            if (st.TrackLength <= Fix.Zero) return;
            foreach (Player p in Affected(st))
            {
                TrackNearest(st, p.Position, out Fix d);
                if (d >= PlayerRadius(p) + PenTuning.BlizzardReach) continue;
                Status s = StatusOf(p);
                s.Cold = (Fix)0.25;
                if (s.Frozen > Fix.Zero) continue;
                SlimeController slime = PlayerKill.SlimeOf(p);
                PlayerPhysics phys = slime != null && !slime.IsDestroyed ? slime.playerPhysics : null;
                if (phys != null && slime.body != null)
                {
                    Fix cap = phys.Speed * PenTuning.BlizzardSlow;
                    Vec2 v = slime.body.selfImposedVelocity;
                    if (phys.IsGrounded()) phys.groundedSpeed = Fix.Clamp(phys.groundedSpeed, -cap, cap);
                    else slime.body.selfImposedVelocity = new Vec2(Fix.Clamp(v.x, -cap, cap), v.y);
                }
                if (s.Chill <= Fix.Zero) DebugBlizzardChills++;
                s.Chill += dt;
                if (s.Chill < PenTuning.BlizzardFreeze || s.FreezeImmune > Fix.Zero) continue;
                Freeze(p);
                DebugBlizzardFreezes++;
                s.Chill = Fix.Zero;
            }
            foreach (Mover m in Movers())
            {
                TrackNearest(st, m.Body.position, out Fix d);
                if (d >= m.Radius + PenTuning.BlizzardReach || Vec2.Magnitude(m.Body.velocity) <= PenTuning.BlizzardItemMin) continue;
                m.Body.velocity = m.Body.velocity * PenTuning.BlizzardItemDrag;
            }
        }

        // -------------------- frozen ink --------------------

        /// <summary>
        /// Frozen ink cracks under a player walking on it faster than IceWalkSpeed; after
        /// IceCrackTime of such walking (it does not heal) it shatters and is gone.
        /// </summary>
        private static void TickFrozenInk(Fix dt)
        {
            for (int i = strokes.Count - 1; i >= 0; i--)
            {
                if (i >= strokes.Count) continue;
                Stroke st = strokes[i];
                if (!st.Frozen || st.Ghost || st.State == State.Melting || st.State == State.Drawing) continue;
                Vec2 foot = Vec2.zero;
                bool walked = false;
                foreach (Player p in Everyone())
                {
                    SlimeController slime = PlayerKill.SlimeOf(p);
                    PlayerPhysics phys = slime != null && !slime.IsDestroyed ? slime.playerPhysics : null;
                    if (phys == null || !phys.IsGrounded() || Fix.Abs(phys.groundedSpeed) <= PenTuning.IceWalkSpeed) continue;
                    if (SegOf(phys.getAttachedGround())?.Stroke != st) continue;
                    foot = p.Position - Vec2.up * phys.radius;
                    walked = true;
                    break;
                }
                if (!walked) continue;
                if (st.Crack <= Fix.Zero) DebugIceCracks++;
                st.Crack += dt;
                st.Look?.OnCrack((float)(st.Crack / PenTuning.IceCrackTime), (Vector2)foot);
                if (st.Crack < PenTuning.IceCrackTime) continue;
                List<Vector2> along = new List<Vector2>();
                foreach (Seg s in st.Segs)
                    if (!s.Erased && !s.Fill) along.Add((Vector2)s.WA);
                PenFx.IceShatter(along);
                DebugIceBreaks++;
                Remove(st);
            }
        }
    }
}
