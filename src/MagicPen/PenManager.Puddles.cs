/*
 * Simulates ink drops and the puddles they leave, and burns strokes and puddles away with lasers,
 * bolts and area blasts. Each tick, drops fall under gravity with horizontal damping, and each
 * drop's travel is swept against a per-tick cache of stock platforms. A hit becomes a puddle
 * stored in that platform's local frame, so it follows the platform, ages, and merges with nearby
 * puddles. A drop that falls below the water line becomes a slick instead. The shared lists
 * `drops`, `puddles`, `strokes` and `muted`, and the `bodies` map from physics instance id to
 * segment, tie the methods together. `ResetAll` empties all of them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BoplFixedMath;
using DetStateMachines;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>
    ///     The pen's world: drawn strokes become solid platforms, ink drops splash into puddles on
    ///     platforms, and lasers, bolts and erasers burn strokes and puddles away.
    /// </summary>
    internal static partial class PenManager
    {
        /// <summary>
        /// Mixes three integers into one value: each is multiplied by a constant and the products
        /// are xored, then two xor-shift rounds and a multiply follow. The final bits are returned
        /// as the raw value of a Fix, so equal inputs always give the same output.
        /// </summary>
        private static Fix Hash01(int a, int b, int c)
        {
            // The constant is cast with `unchecked` because it is larger than int.MaxValue, and C#
            // rejects an out-of-range constant conversion otherwise.
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791 ^ unchecked((int)0x9e3779b9);
            int x = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // The mixed int's bits are read as unsigned before they become the Fix's raw value.
            return Fix.FromRaw((uint)(x ^ (int)((uint)x >> 15)));
        }

        private static void TickDrops(Fix dt)
        {
            // Returning early skips the platform cache rebuild on ticks that have no drops.
            if (drops.Count == 0) return;
            // The cache is rebuilt at most once per tick, so later callers in the same tick reuse
            // it.
            CachePlatforms();
            // `near` and `far` are only ref outputs for the raycasts, reused by every call.
            Fix near = default, far = default;
            // Drops are walked backwards so that `RemoveAt(i)` never shifts an unvisited drop into
            // the current slot.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                Drop d = drops[i];
                d.Age += dt;
                // Horizontal speed is scaled by 0.985 every tick, independent of `dt`: 2 becomes
                // 1.97. Vertical speed loses `DropGravity * dt` but is clamped at `-DropMaxFall`.
                d.Vel = new Vec2(d.Vel.x * (Fix)0.985, Fix.Max(-PenTuning.DropMaxFall,
                    d.Vel.y - PenTuning.DropGravity * dt));
                Vec2 step = d.Vel * dt;
                Fix stepLen = Vec2.Magnitude(step);
                // A zero-length step skips both the sweep and the move. The drop is still checked
                // for water and expiry below.
                if (stepLen > Fix.Zero)
                {
                    // Sweep the droplet's FULL travel for the nearest platform hit (a big fall strides
                    // straight past a thin brick between two ticks).
                    Vec2 dir = step / stepLen;
                    // `reach` starts at the full step length and shrinks to each closer hit. Only
                    // platforms nearer than the best so far replace `hitPlat`, so the nearest
                    // platform wins.
                    Fix reach = stepLen;
                    StickyRoundedRectangle hitPlat = null;
                    for (int p = 0; p < plats.Count; p++)
                    {
                        // Misses are skipped, and so are rects that lie wholly behind the drop
                        // (`far < 0`).
                        if (!Raycast.RayCastRoundedRect(d.Pos, dir, plats[p].Col,
                            ref near, ref far) || far < Fix.Zero) continue;
                        // A negative `near` means the drop starts inside the rect. Clamping it to
                        // zero lands the drop where it already is.
                        Fix pdist = Fix.Max(Fix.Zero, near);
                        if (pdist > reach) continue;
                        reach = pdist;
                        hitPlat = plats[p].S;
                    }
                    if (hitPlat != null)
                    {
                        Vec2 at = d.Pos + dir * reach;
                        // The drop is removed before `continue`, so a landed drop never reaches
                        // the water and expiry checks.
                        drops.RemoveAt(i);
                        DebugDropHits++;
                        Puddle pu = AddPuddle(hitPlat, at, d.Color);
                        // `AddPuddle` returns null for a destroyed platform, so the splat falls
                        // back to an upward normal.
                        PenFx.DropSplat(at, pu != null ? pu.Normal : Vector2.up, d.Color);
                        continue;
                    }

                    // Only a drop that hit nothing advances by its full step.
                    d.Pos += step;
                }
                // Water is checked at the updated position. If there is no water, drops expire by
                // age, or once they fall below y = -200.
                if (HasWater && d.Pos.y < SceneBounds.WaterHeight)
                {
                    PenFx.WaterPlop(d.Pos, d.Color);
                    // A drop to WATER spreads a wider, gentler patch.
                    AddSlick(d.Pos.x, PenTuning.SlickDropHalf, d.Color);
                    drops.RemoveAt(i);
                }
                else if (d.Age > PenTuning.DropLife || d.Pos.y < (Fix)(-200L))
                    drops.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the puddle that now holds the ink, or null when the platform is null or
        /// destroyed. The first puddle on the same platform within merge range absorbs the drop. It
        /// grows by `PuddleGrow` up to `PuddleMaxSize`, its age resets so its lifetime restarts,
        /// and it takes the new colour.
        /// </summary>
        internal static Puddle AddPuddle(StickyRoundedRectangle platform, Vec2 at, Ink color)
        {
            if (platform == null || platform.IsDestroyed) return null;
            for (int i = 0; i < puddles.Count; i++)
            {
                Puddle ex = puddles[i];
                // The merge radius scales with the existing puddle's size: for example, a merge
                // factor of 1.5 and a size of 2 catch drops within 3 units.
                Fix merge = PenTuning.PuddleMerge * ex.Size;
                if (ex.Platform == platform && Vec2.SqrMagnitude(ex.Pos - at) < merge * merge)
                {
                    ex.Size = Fix.Min(PenTuning.PuddleMaxSize, ex.Size + PenTuning.PuddleGrow);
                    ex.Age = Fix.Zero;
                    ex.Color = color;
                    return ex;
                }
            }
            // Puddles are appended in creation order and a merge does not reorder them. At the
            // cap, index 0, the oldest created, is evicted.
            if (puddles.Count >= PenTuning.MaxPuddles) RemovePuddle(puddles[0], false);
            // The position is kept in the platform's local frame so the puddle rides along when
            // the platform moves or turns.
            Puddle p = new Puddle
            {
                Id = nextId++, Platform = platform,
                Local = platform.LocalPlayerPosFromPos(at, Fix.Zero),
                Life = PenTuning.PuddleLife, Color = color
            };
            // `Pos` and `Normal` are filled before the look is created, so the look sees a placed
            // puddle.
            UpdatePuddle(p);
            puddles.Add(p);
            DebugPuddles++;
            p.Look = PuddleLook.Create(p);
            return p;
        }

        /// <summary>
        /// Re-derives world position and surface normal from the stored local position. It needs a
        /// live `Platform`.
        /// </summary>
        private static void UpdatePuddle(Puddle pu)
        {
            pu.Pos = pu.Platform.PositionFromLocalPlayerPos(pu.Local, Fix.Zero);
            pu.Normal = pu.Platform.currentNormal(pu.Pos);
        }

        /// <summary>
        /// Walks backwards because `RemovePuddle` takes items out of the list. Puddles whose
        /// platform is gone, destroyed or inactive in the hierarchy are dropped without the erased
        /// flag. The rest age, and are re-anchored until they reach `Life`.
        /// </summary>
        private static void TickPuddles(Fix dt)
        {
            for (int i = puddles.Count - 1; i >= 0; i--)
            {
                Puddle p = puddles[i];
                if (p.Platform == null || p.Platform.IsDestroyed ||
                    !p.Platform.gameObject.activeInHierarchy)
                {
                    RemovePuddle(p, false);
                    continue;
                }
                p.Age += dt;
                if (p.Age >= p.Life) RemovePuddle(p, false);
                else UpdatePuddle(p);
            }
        }

        /// <summary>
        /// Removes the puddle from the list and passes `erased` on to its look's `End`. Burns pass
        /// true; expiry, eviction and lost platforms pass false.
        /// </summary>
        private static void RemovePuddle(Puddle pu, bool erased)
        {
            puddles.Remove(pu);
            pu.Look?.End(erased);
        }

        /// <summary>
        ///     The droplet on a platform+spot, if any (with headroom).
        /// </summary>
        public static Puddle InkAt(StickyRoundedRectangle platform, Vec2 point, Fix extra)
        {
            if (platform == null) return null;
            for (int i = 0; i < puddles.Count; i++)
            {
                Puddle p = puddles[i];
                // The half measures the painted dot, not the gameplay grab ring around it.
                Fix reach = PenTuning.PuddleHalf * p.Size + extra;
                // The first match in list order is returned, even when a later puddle is closer.
                if (p.Platform == platform && Vec2.SqrMagnitude(p.Pos - point) <= reach * reach)
                    return p;
            }
            return null;
        }

        public static bool IsSlippery(PlayerPhysics physics, Vec2 position)
        {
            return false;
        }

        /// <summary>
        /// Returns true when the ray is stopped. A hit on the slick layer is handed to
        /// `OnSlickRay`, and a hit on a stroke body plays an absorb effect. Nothing is absorbed
        /// while `Any` is false.
        /// </summary>
        public static bool Absorbs(RaycastInformation hit)
        {
            if (!Any) return false;
            if (hit.layer == SlickLayer)
            {
                OnSlickRay(hit.nearPos);
                return true;
            }
            FixTransform ft = hit.pp.fixTrans;
            if (ft == null || ft.IsDestroyed) return false;
            // `bodies` maps a physics instance id to the stroke segment that owns that body.
            if (bodies.TryGetValue(hit.pp.instanceId, out Seg s))
            {
                DebugAbsorbed++;
                PenFx.Absorb(hit.nearPos, s.Stroke.Color);
                return true;
            }
            return false;
        }

        public static bool BoltHits(RaycastInformation hit)
        {
            if (!Any) return false;
            FixTransform ft = hit.pp.fixTrans;
            if (ft == null || ft.IsDestroyed) return false;
            if (bodies.TryGetValue(hit.pp.instanceId, out Seg s))
            {
                // The area burn may already have erased the hit segment, hence the `Erased` check
                // below. Passing false plays zap effects rather than steam.
                EraseAround(hit.nearPos, (Fix)1.2, false);
                if (!s.Erased) Erase(s, false);
                // The stroke burns away wherever the bolt meets it ("the platform burnt").
                DebugBoltErases++;
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Laser beams burn the stroke under them away.
        /// </summary>
        private static void EraseByBeams()
        {
            DetPhysics dp = DetPhysics.Get();
            if (dp == null || dp.beamBodies == null) return;
            // Limiting to both the reported count and the array length keeps the index inside the
            // array.
            int count = System.Math.Min(beamCountRef(dp), dp.beamBodies.Length);
            for (int i = 0; i < count; i++)
            {
                DetPhysics.BeamBody b = dp.beamBodies[i];
                Vec2 u = Vec2.NormalizedSafe(b.direction);
                // A zero direction cannot define a beam line, so that beam is skipped.
                if (u == Vec2.zero) continue;
                Vec2 a = b.position;
                // A negative distance is clamped, which shrinks the beam to the single point `a`.
                Vec2 c = b.position + u * Fix.Max(b.distance, Fix.Zero);
                Fix halfWidth = dp.beamWidth * b.scale * (Fix)0.5;
                // A stroke is hit when the beam line comes within half the beam width plus the
                // stroke's half thickness. For example, a width of 1 at scale 2 gives a half width
                // of 1, plus `Half`.
                Fix range = halfWidth + PenTuning.Half;
                for (int k = strokes.Count - 1; k >= 0; k--)
                {
                    // `Erase` and `Ignite` can remove strokes, which shortens the list under this
                    // loop. The bound check skips indices that now lie past the end.
                    if (k >= strokes.Count) continue;
                    Stroke st = strokes[k];
                    if (st.State == State.Melting) continue;
                    for (int j = 0; j < st.Segs.Count; j++)
                    {
                        Seg s = st.Segs[j];
                        if (s.Erased) continue;
                        if (SegSegDistSq(a, c, s.WA, s.WB) >= range * range) continue;
                        DebugBeamErases++;
                        // A stroke still being drawn loses only the touched segment; a finished
                        // one ignites at the point nearest the beam. The `break` limits each beam
                        // to one hit per stroke.
                        if (st.State == State.Drawing) Erase(s, true);
                        else Ignite(st, ClosestOnSeg(s.WA, s.WB, a, c));
                        break;
                    }
                }
                // Laser burns away a droplet it sweeps over too.
                for (int p = puddles.Count - 1; p >= 0; p--)
                {
                    Puddle pu = puddles[p];
                    // Only 0.6 of the puddle's painted half counts, so a beam must overlap the dot
                    // well before it steams it away.
                    Fix r = halfWidth + PenTuning.PuddleHalf * pu.Size * (Fix)0.6;
                    if (SegDistSq(pu.Pos, a, c) >= r * r) continue;
                    PenFx.Steam(pu.Pos, pu.Color);
                    RemovePuddle(pu, true);
                    DebugBeamErases++;
                }
            }
        }

        /// <summary>
        ///     An area burn: strokes and droplets within the radius of the point are erased.
        /// </summary>
        private static void EraseAround(Vec2 at, Fix radius, bool beam)
        {
            // The area burn uses the same backward walk and bound check as the beams, since
            // `Erase` can remove strokes.
            for (int k = strokes.Count - 1; k >= 0; k--)
            {
                if (k >= strokes.Count) continue;
                Stroke st = strokes[k];
                if (st.State == State.Melting) continue;
                for (int j = 0; j < st.Segs.Count; j++)
                {
                    Seg s = st.Segs[j];
                    // Erasing a closed or anchored stroke marks all of its segments erased, so the
                    // rest of this loop skips them.
                    if (!s.Erased && SegDistSq(at, s.WA, s.WB) < radius * radius) Erase(s, beam);
                }
            }
            for (int p = puddles.Count - 1; p >= 0; p--)
            {
                Puddle pu = puddles[p];
                // Only the puddle's centre is tested; its size does not widen the burn.
                if (Vec2.SqrMagnitude(pu.Pos - at) < radius * radius)
                {
                    PenFx.Zap(pu.Pos, pu.Color);
                    RemovePuddle(pu, true);
                }
            }
        }

        /// <summary>
        ///     Takes one segment out of the picture: its body dies and the stroke's looks lose it on
        ///     the next dirty pass. A closed or anchored stroke melts away whole instead.
        /// </summary>
        private static void Erase(Seg seg, bool beam)
        {
            // A closed or anchored stroke is never split: every segment is flagged and the whole
            // stroke melts.
            if (seg.Stroke.Closed || seg.Stroke.Anchor != null)
            {
                foreach (Seg s in seg.Stroke.Segs) s.Erased = true;
                StartMelt(seg.Stroke, true);
                seg.Stroke.Look?.Dirty();
                return;
            }
            // The outline and paths of an open stroke are cleared once it loses a segment.
            seg.Stroke.Outline.Clear();
            seg.Stroke.Paths.Clear();
            seg.Erased = true;
            // The midpoint is taken before the body is destroyed; it places the effect.
            Vec2 at = (seg.WA + seg.WB) * (Fix)0.5;
            DestroyBody(seg);
            Stroke st = seg.Stroke;
            st.Look?.Dirty();
            if (beam) PenFx.Steam(at, st.Color);
            else PenFx.Zap(at, st.Color);
            // A stroke with nothing left is removed, unless its owner is still drawing it.
            foreach (Seg s in st.Segs) if (!s.Erased) return;
            // This is reached only when every segment of the stroke is erased.
            Session sh = FindSession(st.Owner);
            // A stroke its owner is still drawing stays, so drawing can continue on it.
            if (sh != null && sh.Current == st) return;
            Remove(st);
        }

        private static void CachePlatforms()
        {
            // `tick` gates the rebuild; `ResetAll` sets `platsTick` to -1 to force the next call
            // to rebuild.
            if (platsTick == tick) return;
            platsTick = tick;
            plats.Clear();
            DetPhysics dp = DetPhysics.Get();
            if (dp == null) return;
            PhysicsBodyList<RoundedRect> list = dp.roundedRects;
            for (int i = 0; i < list.Length; i++)
            {
                PhysicsParent pp = list.physicsParents[i];
                if (!DetPhysics.IsActive(pp)) continue;
                if (pp.fixTrans == null || pp.fixTrans.IsDestroyed) continue;
                // Every stroke body (outline and legs) is out - raindrops land on stock ground.
                if (bodies.ContainsKey(pp.instanceId)) continue;
                // Only rects that carry a live `StickyRoundedRectangle` can hold puddles.
                StickyRoundedRectangle sticky = pp.fixTrans.GetComponent<StickyRoundedRectangle>();
                if (sticky == null || sticky.IsDestroyed) continue;
                // Index `i` addresses both `physicsParents` and `colliders`, pairing each collider
                // with its platform.
                plats.Add(new Plat { Col = list.colliders[i], S = sticky });
            }
        }

        // ---------- geometry ----------

        private static bool SegTouches(RoundedRect col, Vec2 a, Vec2 b, Fix r)
        {
            // Samples 11 points: both ends, the midpoint, each of those shifted by `r` to either
            // side, and both ends pushed `r` outward along the line. True when any sample lies
            // inside the collider, so overlaps that fall between samples go unseen.
            Vec2 d = Vec2.NormalizedSafe(b - a);
            Vec2 perp = Vec2.MulByI(d) * r;
            Vec2 along = d * r;
            Vec2 mid = (a + b) * (Fix)0.5;
            return col.OverlapPoint(mid) || col.OverlapPoint(a) || col.OverlapPoint(b)
                   || col.OverlapPoint(mid + perp) || col.OverlapPoint(mid - perp)
                   || col.OverlapPoint(a + perp) || col.OverlapPoint(a - perp)
                   || col.OverlapPoint(b + perp) || col.OverlapPoint(b - perp)
                   || col.OverlapPoint(a - along) || col.OverlapPoint(b + along);
        }

        /// <summary>
        /// Projects `p` onto the segment and clamps the parameter to [0, 1]; a zero-length segment
        /// uses `a`. For a(0,0), b(2,0), p(3,1): t = 6/4 = 1.5, clamped to 1, the closest point is
        /// (2,0), and the result is 2.
        /// </summary>
        internal static Fix SegDistSq(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 d = b - a;
            Fix len2 = Vec2.SqrMagnitude(d);
            Fix t = len2 > Fix.Zero ? Fix.Clamp01(Vec2.Dot(p - a, d) / len2) : Fix.Zero;
            return Vec2.SqrMagnitude(a + d * t - p);
        }

        /// <summary>
        ///     Squared distance between two segments: zero when they cross, else the closest endpoint
        ///     measure - so a beam is tested against a body's WHOLE span, not just the leg points you
        ///     can see.
        /// </summary>
        internal static Fix SegSegDistSq(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            // `denom` is the cross product of the two directions. `qp` and `pq` are the crossing
            // parameters scaled by `denom`, and both must lie between 0 and `denom`, matching its
            // sign. Parallel segments (`denom` zero) never count as crossing and fall through to
            // the distance checks.
            Vec2 r = b - a, s = d - c;
            Fix denom = Vec2.Cross(r, s);
            Fix qp = Vec2.Cross(c - a, s);
            Fix pq = Vec2.Cross(c - a, r);
            if (denom > Fix.Zero && qp >= Fix.Zero && qp <= denom && pq >= Fix.Zero && pq <= denom
                || denom < Fix.Zero && qp <= Fix.Zero && qp >= denom && pq <= Fix.Zero && pq >= denom)
                return Fix.Zero;

            // For segments that do not cross, the nearest pair of points always includes an
            // endpoint, so the four endpoint distances give the exact minimum. The midpoint test
            // can only repeat or exceed it.
            Fix d0 = SegDistSq(a, c, d), d1 = SegDistSq(b, c, d);
            Fix d2 = SegDistSq(c, a, b), d3 = SegDistSq(d, a, b);
            Fix mid = SegDistSq((c + d) * (Fix)0.5, a, b);
            return Fix.Min(Fix.Min(Fix.Min(Fix.Min(d0, d1), d2), d3), mid);
        }

        // ---------- the player's life ----------

        private static bool Kill(Player p, int killer)
        {
            // Returns false without acting when the slime cannot be killed now, or its collision
            // is missing, destroyed or invulnerable.
            SlimeController s = PlayerKill.SlimeOf(p);
            if (s == null || !PlayerKill.CanKillNow(s)) return false;
            PlayerCollision col = s.GetActivePlayerCollision();
            if (col == null || col.IsDestroyed || col.IsInvulnerable) return false;
            // A kill by the victim's own side is credited to the environment.
            col.killPlayer(SameSide(p.Id, killer) ? Constants.ENVIRONMENTAL_PLAYER_ID : killer,
                true, false);
            // The call may not kill, so the result is read back from `IsAlive`.
            return !p.IsAlive;
        }


        public static bool IsInk(int instanceId)
        {
            return bodies.ContainsKey(instanceId);
        }


        internal static Seg SegmentFor(int instanceId)
        {
            return bodies.TryGetValue(instanceId, out Seg s) ? s : null;
        }

        internal static Seg SegOf(StickyRoundedRectangle platform)
        {
            if (platform == null || platform.IsDestroyed || platform.rr == null) return null;
            // The lookup goes through the platform's rounded rect's physics parent id, the same
            // key used for `bodies`.
            return bodies.TryGetValue(platform.rr.GetPhysicsParent().instanceId, out Seg s) ? s : null;
        }


        /// <summary>
        /// Turns off the hitboxes of every other live segment in the stroke under `current`.
        /// `muted` records only hitboxes this call disabled, so `Unmute` leaves already-disabled
        /// ones off. The list is cleared first and holds only this call's set.
        /// </summary>
        public static bool MuteStroke(StickyRoundedRectangle current)
        {
            Seg me = SegOf(current);
            if (me == null) return false;
            muted.Clear();
            foreach (Seg s in me.Stroke.Segs)
            {
                if (s == me || s.Body == null || s.Body.IsDestroyed || s.Body.hitbox == null) continue;
                if (!s.Body.hitbox.enabled) continue;
                s.Body.hitbox.enabled = false;
                muted.Add(s.Body.hitbox);
            }
            return muted.Count > 0;
        }

        /// <summary>
        ///     Mutes EVERY leg of the stroke.
        /// </summary>
        public static bool MuteAll(Stroke st)
        {
            // Unlike `MuteStroke`, no segment is spared, and the same `muted` list is reused.
            muted.Clear();
            foreach (Seg s in st.Segs)
            {
                if (s.Body == null || s.Body.IsDestroyed || s.Body.hitbox == null) continue;
                if (!s.Body.hitbox.enabled) continue;
                s.Body.hitbox.enabled = false;
                muted.Add(s.Body.hitbox);
            }
            return muted.Count > 0;
        }

        public static void Unmute()
        {
            // Hitboxes destroyed since muting are skipped; the list is emptied afterwards.
            for (int i = 0; i < muted.Count; i++)
                if (muted[i] != null && !muted[i].IsDestroyed) muted[i].enabled = true;
            muted.Clear();
        }


        /// <summary>
        ///     Re-plants the player on the leg of his stroke whose surface his feet ride best.
        /// </summary>
        public static void FollowStroke(PlayerPhysics physics, PlayerBody body)
        {
            Seg here = SegOf(physics.getAttachedGround());
            if (here == null || body == null) return;
            // Strokes with three or more outline points are left alone; only those with fewer get
            // leg handoffs.
            if (here.Stroke.Outline.Count >= 3) return;
            Vec2 pos = body.position;
            // `std` is the expected distance from a leg's line to the centre of a player standing
            // on it: body radius plus stroke half thickness.
            Fix std = physics.radius + PenTuning.Half;
            Seg best = here;
            Fix bestS = SurfaceScore(here, pos, std);
            foreach (Seg s in here.Stroke.Segs)
            {
                if (s == here || s.Body == null || s.Erased || s.Body.IsDestroyed) continue;
                Fix sc = SurfaceScore(s, pos, std);
                // A leg must beat the best score by more than 0.001, so ties keep the current leg
                // and avoid flip-flopping.
                if (sc >= bestS - (Fix)0.001) continue;
                best = s;
                bestS = sc;
            }
            if (best == here) return;
            StickyRoundedRectangle platform = best.Body.GetComponent<StickyRoundedRectangle>();
            if (platform == null) return;
            // The ground speed carries over the handoff.
            Fix carried = physics.groundedSpeed;
            // Grounded speed is saved and restored around the re-attach, so the hop keeps the
            // player moving.
            physics.AttachToGround(platform, pos);
            physics.groundedSpeed = carried;
            DebugHops++;
        }

        /// <summary>
        ///     How far the player's feet are from the middle of leg <paramref name="s"/> along its line,
        ///     or MaxValue when the foot is not on that surface at all.
        /// </summary>
        private static Fix SurfaceScore(Seg s, Vec2 p, Fix r)
        {
            // `along` is 0 at `WA` and 1 at `WB`. A leg is rejected when the foot's side distance
            // differs from `r` by more than 0.35, or `along` lies outside [-0.6, 1.6]. The cross
            // product's sign is dropped, so either side counts. For a length of 4 and a foot 3
            // along, `along` is 0.75 and the score is 0.25.
            Vec2 a = s.WA;
            Vec2 l = s.WB - s.WA;
            Fix len = Vec2.Magnitude(l);
            if (len <= Fix.Zero) return Fix.MaxValue;
            Vec2 t = l / len;
            Fix along = Vec2.Dot(p - a, t) / len;
            if (Fix.Abs(Fix.Abs(Vec2.Cross(t, p - a)) - r) > (Fix)0.35
                || along < (Fix)(-0.6) || along > (Fix)1.6) return Fix.MaxValue;
            return Fix.Abs(along - (Fix)0.5);
        }

        // ---------- life ----------

        public static void ResetAll()
        {
            // Looks are ended and bodies destroyed while the lists still hold them, before
            // anything is cleared. `bodies` is emptied only after `DestroyBody` has run for every
            // segment.
            PenAim.Clear();
            ResetInkBoulders();
            foreach (Session s in sessions) s.Look?.End(false);
            foreach (Stroke s in strokes)
            {
                StopRigidBody(s);
                foreach (Seg seg in s.Segs) DestroyBody(seg);
                s.Look?.End();
            }
            foreach (Puddle p in puddles) p.Look?.End(false);
            foreach (Slick sl in slicks) sl.Look?.End();
            sessions.Clear();
            strokes.Clear();
            puddles.Clear();
            returning.Clear();
            drops.Clear();
            slicks.Clear();
            merges.Clear();
            safe.Clear();
            RayGunDepth = 0;
            SpikeStroke = null;
            foreach (Sign sg in signs) sg.Look?.End();
            signs.Clear();
            bounced.Clear();
            pushed.Clear();
            rebuild.Clear();
            ResetSpecials();
            bodies.Clear();
            InkComposites.Clear();
            plats.Clear();
            platsTick = -1;
        }

        /// <summary>
        ///     The signed angle from <paramref name="a"/> to <paramref name="b"/> - a clockwise turn is
        ///     negative.
        /// </summary>
        private static Fix Turn(Vec2 a, Vec2 b)
        {
            // The cross and dot products are the sine and cosine scaled by |a||b|, and the scale
            // cancels in `Angle`.
            return Angle(Vec2.Cross(a, b), Vec2.Dot(a, b));
        }

        /// <summary>
        /// Approximates atan2 with r/(1 + 0.28r²) on the ratio in [0, 1], mirrored for the steep
        /// octants and the left half. For x = y = 1: r = 1, giving 1/1.28 = 0.78125 against π/4 ≈
        /// 0.785. For x = 0, y = 1: big &lt; small, r = 0, giving π/2.
        /// </summary>
        internal static Fix Angle(Fix y, Fix x)
        {
            if (x == Fix.Zero && y == Fix.Zero) return Fix.Zero;
            // divide the small one by the large one: the ratio stays within [0, 1]
            Fix big = Fix.Abs(x), small = Fix.Abs(y);
            Fix a;
            if (big >= small)
            {
                Fix r = small / big;
                a = r / (Fix.One + (Fix)0.28 * r * r);
            }
            else
            {
                Fix r = big / small;
                a = Fix.PiOver2 - r / (Fix.One + (Fix)0.28 * r * r);
            }
            if (x < Fix.Zero) a = Fix.Pi - a;
            // (y == 0 stays at 0 with x >= 0, or at pi until flipped for x < 0; y != 0 gets either sign)
            return y < Fix.Zero ? -a : a;
        }

        internal static ShapeInfo Classify(List<Vec2> pts, Ink color)
        {
            // Forwards to the three-argument overload with 0 as the last argument.
            return Classify(pts, color, 0);
        }
    }
}
