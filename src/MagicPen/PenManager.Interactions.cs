/*
 * Lets pen ink act on the rest of the fixed-point simulation. Black holes eat nearby ink and drops
 * and pull the rest in. Purple strokes bounce items and rocks, coaster strokes carry players and
 * items along a track, and snake strokes crawl toward and bite players. Macho throws standing on
 * ink shrink it and turn their boulders into ink boulders that hover or melt. Shared state
 * includes the strokes, drops, rebuild and rested collections and the tick counter. Movers() fills
 * one per-tick list that the purple and coaster code both read, and each changed stroke is queued
 * in rebuild for a later rebuild.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BoplFixedMath;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace MiraVia.Abilities.MagicPen
{
    // Black holes: ink within the hole's reach is eaten and feeds the hole,
    // and ink and drops nearby are pulled toward it.
    internal static partial class PenManager
    {
        /// <summary>
        /// r sets both reaches: segments closer than keep are eaten, and strokes with any segment
        /// within range are pulled. With r = 1, keep is 1 + Half and range is 6. All eaten amounts
        /// add up in feed, which grows the hole once at the end.
        /// </summary>
        private static void FeedHole(BlackHole hole, Vec2 c, Fix r, Fix dt)
        {
            var keep = r + PenTuning.Half;
            var range = r * (Fix)4 + (Fix)2;
            var feed = Fix.Zero;
            // Walks strokes from the end, and the next line skips any index that is no longer
            // valid if the list became shorter while the loop was running.
            for (var i = strokes.Count - 1; i >= 0; i--)
            {
                if (i >= strokes.Count) continue;
                var s = strokes[i];
                // Melting strokes and strokes still being drawn are neither eaten nor pulled.
                if (s.State == State.Melting || s.State == State.Drawing) continue;
                var biteAny = false;
                var stillAny = false;
                // nearest ends as the smallest squared distance from the centre to any unerased
                // segment, fill included, and later scales the pull.
                var nearest = Fix.MaxValue;
                for (var q = 0; q < s.Segs.Count; q++)
                {
                    var g = s.Segs[q];
                    if (g.Erased) continue;
                    // SegDistSq gives a squared distance, so it is compared with keep and range
                    // squared.
                    var dsq = SegDistSq(c, g.WA, g.WB);
                    nearest = Fix.Min(nearest, dsq);
                    if (dsq < range * range) stillAny = true;
                    // Fill segments are never eaten, but they still count toward nearest and
                    // stillAny above.
                    if (dsq >= keep * keep || g.Fill) continue;
                    var mid = (g.WA + g.WB) * (Fix)0.5;
                    // Feed uses the segment's local length with a floor of half a Step, so even a
                    // zero-length piece adds Step * 0.5 * HoleFeed.
                    feed += Fix.Max(Vec2.Distance(g.A, g.B), PenTuning.Step * (Fix)0.5) * PenTuning.HoleFeed;
                    g.Erased = true;
                    DestroyBody(g);
                    biteAny = true;
                    DebugHoleBites++;
                    PenFx.HoleBite(mid, c, s.Color);
                }
                // The Contains checks keep a stroke that is no longer in the list from being
                // marked or queued.
                if (biteAny && strokes.Contains(s))
                {
                    // Bitten: the stroke is rebuilt without the eaten pieces.
                    s.ErasedTick = tick;
                    s.Look?.Dirty();
                    if (!rebuild.Contains(s)) rebuild.Add(s);
                }
                if (stillAny && strokes.Contains(s))
                {
                    // Ink in range is pulled toward the hole.
                    var from = Dynamic(s) ? s.Pivot + s.Offset : SegsCenter(s);
                    var toward = c - from;
                    var near = Vec2.Magnitude(toward);
                    // Skips the pull when the stroke's centre is almost on the hole, so toward /
                    // near never divides by a value near zero.
                    if (near > (Fix)0.01)
                    {
                        // nearest is squared, so the pull falls off with the square of distance,
                        // and the divisor is never below one. With r = 2 and the nearest segment 4
                        // units away, pull is HolePull * 2 / 16, unless HoleMaxPull is smaller.
                        var pull = Fix.Min(PenTuning.HoleMaxPull, PenTuning.HolePull * r / Fix.Max(nearest, Fix.One));
                        var dir = toward / near;
                        if (Dynamic(s))
                        {
                            var composite = Composite(s);
                            if (composite != null)
                            {
                                // A dynamic stroke is pushed through its composite body at three
                                // times the pull, and its speed is then clamped.
                                composite.combinedBody.velocity += dir * pull * (Fix)3 * dt;
                                ClampSpeed(composite);
                            }
                        }
                        else
                        {
                            // A static stroke's Drift eases toward dir * pull by a fraction min(1,
                            // 2dt) of the gap each tick. At dt = 0.02 that is 4% of the gap.
                            // Snowflakes keep the drift but are not moved here.
                            s.Drift += (dir * pull - s.Drift) * Fix.Min(Fix.One, (Fix)2 * dt);
                            if (s.Special != Special.Snowflake) MoveDrift(s, dt);
                        }
                    }
                }
            }
            for (var i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                // Here dist is a plain distance, not squared, so it is compared with keep and range
                // directly.
                var dist = Vec2.Distance(d.Pos, c);
                // Drops inside keep are eaten for a fifth of HoleFeed each. RemoveAt is safe here
                // because the loop runs backward.
                if (dist < keep)
                {
                    feed += PenTuning.HoleFeed * (Fix)0.2;
                    drops.RemoveAt(i);
                }
                else if (dist < range) d.Vel += (c - d.Pos) / dist * PenTuning.HolePull * r / Fix.Max(dist * dist, Fix.One) * dt;
            }
            if (feed > Fix.Zero)
            {
                hole.GrowIncrementally(feed);
                DebugHoleFed += feed;
                var key = hole.GetInstanceID();
                // The suck sound plays at most once per quarter second of unscaled time for each
                // hole instance.
                if (!holeSound.TryGetValue(key, out var t) || Time.unscaledTime >= t)
                {
                    holeSound[key] = Time.unscaledTime + 0.25f;
                    Sfx.Play("blackHoleSuck");
                }
            }
        }
        /// <summary>
        /// The list is built once per tick. Later calls in the same tick return the same list
        /// object unchanged, and a new tick clears and refills it.
        /// </summary>
        private static List<Mover> Movers()
        {
            if (moversTick == tick) return movers;
            moversTick = tick;
            movers.Clear();
            var physics = DetPhysics.Get();
            if (physics == null) return movers;
            GameLayers.Init();
            // Pass 0 reads circle colliders and pass 1 reads box colliders.
            for (var b = 0; b < 2; b++)
            {
                var count = b == 0 ? physics.circles.Length : physics.boxes.Length;
                for (var i = 0; i < count; i++)
                {
                    var layer = b == 0 ? physics.circles.colliders[i].layer : physics.boxes.colliders[i].layer;
                    var flying = layer == GameLayers.Projectile || layer == ItemLayer;
                    if (!flying && layer != GameLayers.Player) continue;
                    var parent = b == 0 ? physics.circles.physicsParents[i] : physics.boxes.physicsParents[i];
                    var fix = parent.fixTrans;
                    // Bodies found in the bodies map are the pen's own segments, so ink never
                    // counts as a mover.
                    if (fix == null || fix.IsDestroyed || !DetPhysics.IsActive(parent) || bodies.ContainsKey(parent.instanceId)) continue;
                    if (!fix.gameObject.activeInHierarchy) continue;
                    BounceBall rock = null;
                    if (!flying)
                    {
                        // On the player layer only bouncing balls count.
                        rock = fix.GetComponent<BounceBall>();
                        if (rock == null) continue;
                    }
                    var body = fix.GetComponent<BoplBody>();
                    // Held, destroyed and uninitialized bodies are skipped.
                    if (body == null || body.IsDestroyed || !body.HasBeenInitialized || body.IsBeingHeld()) continue;
                    movers.Add(new Mover
                    {
                        Body = body,
                        Key = ((long)parent.instanceId << 8) | 4,
                        Radius = b == 0 ? Fix.Max((Fix)0.2, physics.circles.colliders[i].radius) : (Fix)0.5,
                        Rock = rock,
                        Grenade = flying ? fix.GetComponent<Grenade>() : null,
                    });
                }
            }
            return movers;
        }
        private static Stroke FindStroke(int id)
        {
            foreach (var s in strokes)
                if (s.Id == id) return s;
            return null;
        }
        /// <summary>
        /// Projects q onto segment ab and clamps it to the ends. With a = (0,0), b = (2,0) and q =
        /// (3,1), t = 6/4 = 1.5 clamps to 1 and gives (2,0). A segment that is almost a point
        /// returns a.
        /// </summary>
        private static Vec2 ClosestOn(Vec2 q, Vec2 a, Vec2 b)
        {
            var d = b - a;
            var d2 = Vec2.SqrMagnitude(d);
            if (d2 <= (Fix)1e-6) return a;
            var t = Vec2.Dot(q - a, d) / d2;
            return a + d * Fix.Clamp01(t);
        }
        /// <summary>
        /// Finds the closest point on any unerased, non-fill segment that is strictly nearer than
        /// reach. The out values are set first, so on a false return dist equals reach and normal
        /// is up. The normal points from the line to at, and falls back to up when at lies on the
        /// line.
        /// </summary>
        private static bool NearestOnStroke(Stroke st, Vec2 at, Fix reach, out Vec2 on, out Vec2 normal, out Fix dist)
        {
            on = at;
            normal = Vec2.up;
            dist = reach;
            var best = reach * reach;
            var found = false;
            foreach (var g in st.Segs)
            {
                if (g.Erased || g.Fill) continue;
                var point = ClosestOn(at, g.WA, g.WB);
                var d2 = Vec2.SqrMagnitude(at - point);
                if (d2 >= best) continue;
                best = d2;
                on = point;
                found = true;
            }
            if (!found) return false;
            dist = Fix.Sqrt(best);
            normal = dist > (Fix)0.001 ? (at - on) / dist : Vec2.up;
            return true;
        }
        // Purple ink bounces items and rocks that reach it: the nearest purple
        // stroke sends them away from the line, against their incoming motion.
        private static void TickPurpleItems()
        {
            // Skips all mover work in ticks with no live purple stroke.
            var any = false;
            foreach (var s in strokes)
                if (s.Color == Ink.Purple && !s.Ghost && !s.Frozen && s.State != State.Melting && s.State != State.Drawing) { any = true; break; }
            if (!any) return;
            var now = Updater.SimTimePassed;
            var dt = GameTime.FixedTimeStep;
            foreach (var m in Movers())
            {
                // A body bounced recently waits until its rested time has passed.
                if (rested.TryGetValue(m.Key, out var until) && now < until) continue;
                var at = m.Body.position;
                var vel = m.Body.velocity;
                var speed = Vec2.Magnitude(vel);
                // Rocks bounce at any speed; slow items are left to the
                // stroke's own collider.
                if (m.Rock == null && speed < (Fix)1) continue;
                // The search reach covers the body's radius, half the line width, the distance it
                // moves this tick and a small margin. This lets a fast body be caught before it
                // passes through the line.
                var reach = m.Radius + PenTuning.Half + speed * dt + (Fix)0.15;
                Stroke stroke = null;
                var on = at;
                var normal = Vec2.up;
                var gap = reach;
                // Each hit lowers gap, so later strokes must be closer still, and the loop ends
                // holding the nearest purple stroke overall.
                foreach (var s in strokes)
                {
                    if (s.Color != Ink.Purple || s.Ghost || s.Frozen || s.State == State.Melting || s.State == State.Drawing) continue;
                    if (!NearestOnStroke(s, at, gap, out var p, out var n, out var d)) continue;
                    stroke = s; on = p; normal = n; gap = d;
                }
                if (stroke == null) continue;
                // along is negative when the body moves toward the line.
                var along = Vec2.Dot(vel, normal);
                // The normal points from the line to the body; a body lying
                // against the line counts as touching it.
                var onWall = gap <= m.Radius + PenTuning.Half + (Fix)0.12;
                var spring = stroke.Special == Special.SuperSpring;
                // Rocks use the bounce or super-spring speed scaled by 0.8, and items use their
                // own item values.
                var blow = m.Rock != null ? (spring ? PenTuning.SuperSpringSpeed : PenTuning.BounceSpeed) * (Fix)0.8
                    : spring ? PenTuning.ItemSpring : PenTuning.ItemBounce;
                Vec2 v;
                if (stroke.Special == Special.Launcher)
                {
                    // Launchers fire along the stroke's own launch direction.
                    if (along >= Fix.Zero && !onWall) continue;
                    // The launch direction is SpecialDir combined with the stroke's Rotation
                    // through ComplexMul, tilted by 0.55 of the normal, normalized and then scaled
                    // to LauncherSpeed.
                    v = Vec2.NormalizedSafe(Vec2.ComplexMul(stroke.SpecialDir, new Vec2(stroke.Rotation)) + normal * (Fix)0.55) * PenTuning.LauncherSpeed;
                }
                else if (along < Fix.Zero) v = vel - normal * along + normal * Fix.Max(-along, blow);
                else if (onWall && along < blow * (Fix)0.5) v = vel - normal * along + normal * blow;
                else continue;
                m.Body.velocity = v;
                // Push it clear of the line so the next tick does not bounce it again.
                if (gap < m.Radius + PenTuning.Half) m.Body.position = on + normal * (m.Radius + PenTuning.Half + (Fix)0.02);
                // A 0.18 second rest keeps the same body from being bounced again straight away.
                rested[m.Key] = now + (Fix)0.18;
                if (m.Rock != null) DebugRockBounces++; else DebugItemBounces++;
                DebugLastItemBounce = v;
                stroke.Look?.OnBounce(on);
                PenFx.Bounce(on, normal, stroke.Special);
            }
        }
        // A coaster carries players and items along its track. A player gets
        // off by pressing jump; everyone is launched off when the stroke ends,
        // and items are let go after a random while.
        private static void TickCoaster(Stroke st, Fix dt)
        {
            // A track with no length carries nothing.
            if (st.TrackLength <= Fix.Zero) return;
            var now = Updater.SimTimePassed;
            // ending is true during the last two ticks of the stroke's life, and it forces every
            // passenger and rider off.
            var ending = st.Life - st.Age <= dt * (Fix)2;
            for (var i = st.Passengers.Count - 1; i >= 0; i--)
            {
                var pa = st.Passengers[i];
                var player = PlayerHandler.Get()?.GetPlayer(pa.PlayerId);
                var man = (player != null && player.IsAlive) ? MiraVia.Shared.PlayerKill.SlimeOf(player) : null;
                // Dead, missing or inactive players are dropped from the ride without a launch.
                if (man == null || man.IsDestroyed || !man.gameObject.activeInHierarchy || man.playerPhysics == null) { st.Passengers.RemoveAt(i); continue; }
                var input = InputsRef(player);
                var jump = input != null && input.jumpButton_IS_DOWN;
                // A fresh jump press gets off; the stroke's end throws everyone off.
                var off = (jump && !pa.JumpWas) || ending;
                pa.JumpWas = jump;
                var step = PenTuning.CoasterSpeed * dt;
                pa.S += step;
                pa.Ridden += step;
                // TrackAt turns the distance travelled S into a point and gives the track
                // direction there, which is used as the launch direction.
                var at = TrackAt(st, pa.S, out var dir);
                // The rider is held on the track every tick.
                if (man.playerPhysics.IsGrounded()) man.playerPhysics.UnGround(true, false);
                man.body.position = at;
                man.body.selfImposedVelocity = Vec2.zero;
                man.body.externalVelocity = Vec2.zero;
                player.Position = at;
                if (!off) continue;
                st.Passengers.RemoveAt(i);
                man.body.externalVelocity = dir * PenTuning.CoasterLaunch;
                man.body.position += dir * (Fix)0.2;
                DebugLastLaunch = man.body.externalVelocity;
                // For CoasterImmune seconds the launched player cannot board any coaster again.
                coasterImmune[pa.PlayerId] = now + PenTuning.CoasterImmune;
                DebugCoasterLaunches++;
                PenFx.Bounce(at, dir, Special.Launcher);
            }
            // The same ride for items: along the track and off into the air.
            for (var i = st.Riders.Count - 1; i >= 0; i--)
            {
                var rd = st.Riders[i];
                if (rd.Body == null || rd.Body.IsDestroyed || !rd.Body.gameObject.activeInHierarchy || rd.Body.IsBeingHeld()) { st.Riders.RemoveAt(i); continue; }
                rd.S += PenTuning.CoasterSpeed * dt;
                var at = TrackAt(st, rd.S, out var dir);
                rd.Body.position = at;
                rd.Body.velocity = dir * PenTuning.CoasterSpeed;
                // A bomb keeps riding with its fuse frozen.
                if (rd.Grenade != null && !rd.Grenade.IsDestroyed && rd.Grenade.selfDestructDelay > Fix.Zero) rd.Grenade.selfDestructDelay = rd.Fuse;
                // An item stays on until its release time, unless the stroke is ending.
                if (now < rd.Release && !ending) continue;
                st.Riders.RemoveAt(i);
                // An item leaves at its speed from boarding, or CoasterItemLaunch if that is
                // higher.
                rd.Body.velocity = dir * Fix.Max(rd.Speed, PenTuning.CoasterItemLaunch);
                rd.Body.position += dir * (Fix)0.3;
                // The rested time keeps the released item from being caught again at once by this
                // or another coaster.
                rested[rd.Key] = now + PenTuning.CoasterImmune;
                DebugCoasterItemLaunches++;
                PenFx.Bounce(at, dir, Special.Launcher);
            }
            // No one boards during the stroke's last ticks.
            if (ending) return;
            foreach (var p in Affected(st))
            {
                if (st.Passengers.Exists(x => x.PlayerId == p.Id)) continue;
                if (coasterImmune.TryGetValue(p.Id, out var until) && now < until) continue;
                // One player on one track at a time.
                if (IsRiding(p.Id)) continue;
                var at = TrackNearest(st, p.Position, out var near);
                // A player boards only when their body reaches the track, using their radius plus
                // half the line width plus 0.1.
                if (near >= PlayerRadius(p) + PenTuning.Half + (Fix)0.1) continue;
                var input = InputsRef(p);
                // JumpWas starts as the current jump state, so a player who boards while holding
                // jump is not thrown off in the next tick.
                st.Passengers.Add(new Passenger { PlayerId = p.Id, S = at, Ridden = Fix.Zero, JumpWas = input != null && input.jumpButton_IS_DOWN });
                DebugCoasterRides++;
                PenSounds.Whoosh();
            }
            foreach (var m in Movers())
            {
                if (rested.TryGetValue(m.Key, out var until) && now < until) continue;
                if (RidesAnyCoaster(m.Key)) continue;
                var at = TrackNearest(st, m.Body.position, out var near);
                if (near >= m.Radius + PenTuning.Half + (Fix)0.15) continue;
                st.Riders.Add(new Rider
                {
                    Body = m.Body, Key = m.Key, S = at,
                    Release = now + PenTuning.CoasterItemMin + Hash01(st.Id, unchecked((int)(m.Key ^ (m.Key >> 32))), 31) * (PenTuning.CoasterItemMax - PenTuning.CoasterItemMin),
                    Speed = Vec2.Magnitude(m.Body.velocity),
                    Grenade = m.Grenade,
                    Fuse = m.Grenade != null ? Fix.Max(m.Grenade.selfDestructDelay, (Fix)0.3) : Fix.Zero,
                });
                DebugCoasterItems++;
            }
        }
        // Whether an item already rides any coaster.
        private static bool RidesAnyCoaster(long key)
        {
            // Scans every coaster stroke, so the cost grows with the number of strokes and riders.
            foreach (var q in strokes)
            {
                if (q.Special != Special.Coaster) continue;
                if (q.Riders.Exists(x => x.Key == key)) return true;
            }
            return false;
        }
        // A snake crawls toward the nearest other player and lunges at them.
        private static void SetupSnake(Stroke st)
        {
            st.SpecialTime = PenTuning.SnakeTime;
            // A lunge time of zero lets the first lunge happen as soon as the other conditions are
            // met.
            st.SpecialValue = Fix.Zero; // next lunge time
            // Faces the nearest other player at birth, and follows by itself after.
            var near = NearestOther(st.Owner, st.Pivot + st.Offset);
            // The snake faces right (+1) when no other player exists or the nearest one is at or
            // right of it, and faces left otherwise.
            st.SpecialSign = near == null || near.Position.x >= (st.Pivot + st.Offset).x ? 1 : -1;
            var composite = Composite(st);
            if (composite != null) composite.combinedBody.angularVelocity = Fix.Zero;
            DebugSnakes++;
        }
        private static void TickSnake(Stroke st, CompositeBody composite, Fix dt)
        {
            // The snake stops acting once its time runs out, and while it is held.
            if (st.SpecialTime <= Fix.Zero || st.Held) return;
            st.SpecialTime -= dt;
            var now = Updater.SimTimePassed;
            var origin = st.Pivot + st.Offset;
            // The nearest other player decides where it turns and where it strikes.
            var nearest = NearestOther(st.Owner, origin);
            var nearDx = nearest != null ? nearest.Position.x - origin.x : Fix.Zero;
            // It turns only when the target is more than 0.3 away sideways, so a player straight
            // above or below does not make it flip back and forth.
            if (nearest != null && Fix.Abs(nearDx) > (Fix)0.3) st.SpecialSign = nearDx > Fix.Zero ? 1 : -1;
            var v = composite.combinedBody.velocity;
            var goal = (Fix)st.SpecialSign * PenTuning.SnakeSpeed;
            var reach = (Fix)30 * dt;
            // Horizontal speed moves toward the goal by at most 30 units per second. At dt = 0.02
            // that is 0.6 per tick. Vertical speed is kept.
            v = new Vec2(v.x + Fix.Clamp(goal - v.x, -reach, reach), v.y);
            // Lunges when standing on something and a player is close enough.
            if (st.Supports.Count > 0 && nearest != null && Fix.Abs(nearDx) < PenTuning.SnakeLungeRange
                && Fix.Abs(nearest.Position.y - origin.y) < (Fix)2.5 && now >= st.SpecialValue)
            {
                v = new Vec2((Fix)st.SpecialSign * PenTuning.SnakeLunge, PenTuning.SnakeLunge * (Fix)0.6);
                st.SpecialValue = now + PenTuning.SnakeLungeRest;
                DebugSnakeLunges++;
                PenSounds.Whoosh();
            }
            composite.combinedBody.velocity = v;
            // Angular velocity is cleared every tick, so the body never rotates.
            composite.combinedBody.angularVelocity = Fix.Zero;
            foreach (var p in Everyone())
            {
                // The owner is spared for the first 0.8 seconds of the snake's special age, and
                // players still under a push rest are skipped.
                if (p.Id == st.Owner && st.SpecialAge < (Fix)0.8) continue;
                if (pushed.TryGetValue(p.Id, out var until) && now < until) continue;
                if (Riding(p, st) || !Touching(p, st)) continue;
                // Bites whoever it touches.
                Push(p, Vec2.NormalizedSafe(new Vec2((Fix)st.SpecialSign, (Fix)0.8)), PenTuning.SnakeBite, st, Ink.Green);
                DebugSnakeBites++;
                PenFx.Strike(p.Position, new Vec2((Fix)st.SpecialSign, Fix.Zero));
            }
        }
        internal static IReadOnlyList<InkBoulder> InkBoulders => inkBoulders;
        // Boulders made from ink take the ink's colour, or an icy tint when frozen.
        internal static Color BoulderColor(Ink c, bool frozen) => frozen ? new Color(0.72f, 0.9f, 1f) : PenArt.Main(c);
        // A macho throw standing on ink remembers that ink and tints itself to match.
        internal static void OnMachoEnter(MachoThrow2 macho, PlayerPhysics physics, SpriteRenderer dummy, ref Color created)
        {
            // The old entry is removed first, so a throw entered off ink keeps no stale colour.
            machoInk.Remove(macho);
            var ground = physics != null ? physics.getAttachedGround() : null;
            var seg = ground != null && !ground.IsDestroyed ? SegOf(ground) : null;
            var s = seg?.Stroke;
            if (s == null || s.State == State.Melting) return;
            var grab = new InkGrab { Color = s.Color, Frozen = s.Frozen };
            machoInk[macho] = grab;
            // created is passed by reference and is given the stroke's boulder colour.
            created = BoulderColor(grab.Color, grab.Frozen);
            if (dummy != null) dummy.color = created;
        }
        // While standing on ink, the drawing shrinks toward its centre, by an
        // amount scaled down by its area; once too small it is removed. False
        // when the throw is not on ink.
        internal static bool MachoGouge(MachoThrow2 macho, PlayerPhysics physics, Fix dt)
        {
            // Returns false only when the throw did not start on ink. Losing the ink later still
            // returns true.
            if (!machoInk.ContainsKey(macho)) return false;
            var g = physics != null ? SegOf(physics.getAttachedGround())?.Stroke : null;
            if (g == null || g.State == State.Melting || g.State == State.Drawing) return true;
            var min = g.BoundMin;
            var max = g.BoundMax;
            var ex = max.x - min.x;
            var ey = max.y - min.y;
            // Area has a floor of 24, so small drawings shrink no faster than a 24-unit one. With
            // a 4 by 3 drawing, scaleReductionOnGroundPlatform 12 and dt 0.02, shrink is 1 -
            // 0.24/24 = 0.99.
            var area = Fix.Max((Fix)24, ex * ey);
            var shrink = Fix.One - dt * macho.scaleReductionOnGroundPlatform / area;
            // The drawing is removed with a poof once its larger side would fall below 0.8.
            if (Fix.Max(ex, ey) * shrink < (Fix)0.8)
            {
                PenFx.Poof(World(g, (min + max) * (Fix)0.5), 1f, g.Color);
                Remove(g);
                return true;
            }
            var o = (min + max) * (Fix)0.5;
            // Segment ends and bounds are scaled toward the bounds' centre, and fill segments keep
            // their shape. The stroke is then queued for a rebuild.
            foreach (var s in g.Segs)
            {
                if (s.Erased || s.Fill) continue;
                s.A = o + (s.A - o) * shrink;
                s.B = o + (s.B - o) * shrink;
            }
            g.BoundMin = o + (min - o) * shrink;
            g.BoundMax = o + (max - o) * shrink;
            DebugGouges++;
            g.ErasedTick = tick;
            g.Look?.Dirty();
            if (!rebuild.Contains(g)) rebuild.Add(g);
            return true;
        }
        internal static void OnMachoBoulder(MachoThrow2 macho, Boulder boulder)
        {
            if (boulder == null || boulder.IsDestroyed || !machoInk.TryGetValue(macho, out var g)) return;
            // A boulder is wrapped only once, and its life is twice the ink's normal life.
            foreach (var e in inkBoulders) if (e.Boulder == boulder) return;
            var ink = new InkBoulder { Boulder = boulder, Color = g.Color, Frozen = g.Frozen, Life = LifeOf(g.Color) * (Fix)2 };
            inkBoulders.Add(ink);
            var renderer = boulder.GetComponent<SpriteRenderer>();
            if (renderer != null) renderer.color = BoulderColor(g.Color, g.Frozen);
            ink.Look = InkBoulderLook.Attach(boulder, ink);
            DebugInkBoulders++;
        }
        private static void TickInkBoulders(Fix dt)
        {
            for (var i = inkBoulders.Count - 1; i >= 0; i--)
            {
                var b = inkBoulders[i];
                var fix = b.Boulder != null && !b.Boulder.IsDestroyed ? b.Boulder.hitbox : null;
                // Boulders that are gone or inactive are dropped without melting.
                if (fix == null || fix.IsDestroyed || !b.Boulder.gameObject.activeInHierarchy)
                {
                    b.Look?.End(false); inkBoulders.RemoveAt(i); continue;
                }
                b.Age += dt;
                var launched = b.Boulder.HasBeenDropped();
                // ThrownAt records the age at the first tick the boulder counts as dropped.
                if (launched && !b.Thrown) { b.Thrown = true; b.ThrownAt = b.Age; }
                var hovers = b.Color == Ink.Orange && !b.Frozen;
                // Only unfrozen orange boulders hover. Each tick they keep 90% of their speed and
                // 85% of their spin until the speed drops below 1.5 or 0.8 seconds have passed
                // since the throw.
                if (b.Thrown && hovers && !b.Hovering)
                {
                    // Thrown, it loses gravity and slows down until it hangs in the air.
                    fix.SetGravityScale(Fix.Zero);
                    fix.velocity *= (Fix)0.9;
                    fix.angularVelocity *= (Fix)0.85;
                    if (Vec2.Magnitude(fix.velocity) < (Fix)1.5 || b.Age - b.ThrownAt > (Fix)0.8)
                    {
                        b.Hovering = true;
                        DebugInkBoulderHovers++;
                    }
                }
                // Once hovering, the boulder is held still every tick.
                if (b.Hovering)
                {
                    fix.SetGravityScale(Fix.Zero);
                    fix.velocity = Vec2.zero;
                    fix.angularVelocity = Fix.Zero;
                }
                // Water melts it at once; once thrown, running out of life melts it too.
                var water = HasWater && fix.position.y < SceneBounds.WaterHeight;
                // In water the boulder melts even before it is thrown. Out of water it melts only
                // once thrown and once Age, counted from creation, reaches Life.
                if (!water && !launched) continue;
                if (!water && b.Age < b.Life) continue;
                MeltInkBoulder(b, water);
                inkBoulders.RemoveAt(i);
            }
        }
        // Melting: in water the boulder leaves a slick, elsewhere it breaks
        // into falling drops of its ink.
        private static void MeltInkBoulder(InkBoulder b, bool inWater)
        {
            var hitbox = b.Boulder.hitbox;
            var at = hitbox.position;
            // Size has a floor of 0.6, and the slick is 1.5 times the size.
            var size = Fix.Max((Fix)0.6, hitbox.Scale);
            if (inWater) AddSlick(at.x, size * (Fix)1.5, b.Color);
            else
            {
                const int count = 6;
                for (var i = 0; i < count; i++)
                {
                    // The six drops are spaced by t from 0 to 5/6, giving horizontal offsets from
                    // -0.8 size to about +0.53 size, all placed 0.3 size below the centre.
                    // Sideways speeds come from Hash01 mapped to the range -1.5 to +1.5, and every
                    // drop starts falling at 2.
                    var t = (Fix)i / (Fix)count;
                    drops.Add(new Drop
                    {
                        Id = nextId++,
                        Pos = at + new Vec2((t - (Fix)0.5) * size * (Fix)1.6, -size * (Fix)0.3),
                        Vel = new Vec2((Hash01(b.Boulder.GetInstanceID(), i, 13) - (Fix)0.5) * (Fix)3, -(Fix)2),
                        Color = b.Color,
                    });
                }
                DropLook.Ensure();
            }
            DebugInkBoulderMelts++;
            b.Look?.End(true);
            PenFx.Poof(at, (float)size * 1.4f, b.Color);
            Updater.DestroyFix(b.Boulder.gameObject);
        }
        // On a reset all ink boulders are forgotten.
        private static void ResetInkBoulders()
        {
            // Each boulder's look is ended without a melt before the lists are cleared.
            foreach (var b in inkBoulders) b.Look?.End(false);
            inkBoulders.Clear();
            machoInk.Clear();
        }
        // A body hitting a purple line is bounced off it here, away from the
        // line and against its motion.
        internal static bool PurpleDeflect(BoplBody body, CollisionInformation c)
        {
            if (!Any || body == null || body.IsDestroyed || c.colliderPP.fixTrans == null) return false;
            // Only contacts with a pen segment's collider are handled.
            if (!bodies.TryGetValue(c.colliderPP.instanceId, out var seg)) return false;
            var s = seg.Stroke;
            if (s == null || s.Color != Ink.Purple || s.Frozen || s.Ghost || s.State == State.Melting || s.State == State.Drawing) return false;
            var vel = body.velocity;
            var normal = Vec2.NormalizedSafe(c.normal);
            // When the contact normal is zero, the direction from the contact point to the body is
            // used, and up is the last fallback.
            if (normal == Vec2.zero) normal = Vec2.NormalizedSafe(body.position - c.contactPoint);
            if (normal == Vec2.zero) normal = Vec2.up;
            // The normal is flipped so it points against the motion, which makes along zero or
            // less.
            if (Vec2.Dot(vel, normal) > Fix.Zero) normal = -normal;
            var along = Vec2.Dot(vel, normal);
            Vec2 v;
            if (s.Special == Special.Launcher) v = Vec2.NormalizedSafe(Vec2.ComplexMul(s.SpecialDir, new Vec2(s.Rotation)) + normal * (Fix)0.55) * PenTuning.LauncherSpeed;
            else v = vel - normal * along + normal * Fix.Max(-along, s.Special == Special.SuperSpring ? PenTuning.ItemSpring : PenTuning.ItemBounce);
            body.velocity = v;
            // The body is moved out by the penetration plus 0.1.
            body.position += normal * (Fix.Max(Fix.Zero, c.penetration) + (Fix)0.1);
            DebugArrowDeflects++;
            DebugItemBounces++;
            DebugLastItemBounce = v;
            s.Look?.OnBounce(c.contactPoint);
            PenFx.Bounce(c.contactPoint, normal, s.Special);
            // Returns true only when a bounce was applied.
            return true;
        }
    }
}
