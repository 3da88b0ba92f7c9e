/*
 * Runs the per-tick status effects for players and the special pen strokes inside the partial
 * PenManager class. TickStatuses counts down each player's timers, re-applies a star shield and
 * power bumps while Power lasts, holds frozen players still, and drops a status once every timer
 * is zero or its player is dead. Turrets fill the shared fireballs list with orbiting balls and
 * later release one at a time; TickFireballs then moves released balls and removes any ball that
 * hits something. Geometry helpers read the cached plats list, so they call CachePlatforms first.
 * ResetSpecials empties every shared collection between rounds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using MiraVia.Core;
using MiraVia.Shared;
using MiraVia.Abilities.Possession;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>
        /// With on false, removes the StarShieldBit invulnerability from every collision recorded
        /// in s.Shielded and empties the list. With on true, it resolves the live slime and shields
        /// its player collision, its active collision and each ability's collision, recording each
        /// one so a later release can undo it.
        /// </summary>
        private static void Shield(Status s, bool on)
        {
            SlimeController slime;
            if (!on)
            {
                foreach (var col in s.Shielded)
                {
                    if (col != null && !col.IsDestroyed) col.SetInvulnerable(false, PenTuning.StarShieldBit);
                }
                s.Shielded.Clear();
                return;
            }
            slime = s.Player != null ? PlayerKill.SlimeOf(s.Player) : null;
            if (slime == null || slime.IsDestroyed)
            {
                // Form died: fall back to the player's last slime.
                if (s.Slime != null && !s.Slime.IsDestroyed) slime = s.Slime;
            }
            // If neither the current nor the stored slime is live, nothing is shielded this tick
            // and s.Slime keeps its old value.
            if (slime == null || slime.IsDestroyed) return;
            // Storing the resolved slime gives later ticks a fallback once the current form is
            // gone.
            s.Slime = slime;
            DebugShieldCalls++;
            ShieldOne(s, slime.GetPlayerCollision());
            ShieldOne(s, slime.GetActivePlayerCollision());
            if (slime.abilities != null)
            {
                foreach (AbilityMonoBehaviour a in slime.abilities)
                {
                    if (a != null && !a.IsDestroyed) ShieldOne(s, a.GetPlayerCollision());
                }
            }
        }

        // Clears the shield lock so the next spawned form is never invulnerable.
        internal static void OnFormDied(SlimeController slime)
        {
            PlayerCollision col = slime != null && !slime.IsDestroyed ? slime.GetPlayerCollision() : null;
            // A null or destroyed slime or collision returns early and is not counted as a death.
            if (col == null || col.IsDestroyed) return;
            col.SetInvulnerable(false, PenTuning.StarShieldBit);
            DebugFormDeaths++;
        }

        /// <summary>
        /// Marks one collision invulnerable and adds it to s.Shielded only once, so calling this
        /// every tick does not grow the list. Null or destroyed collisions are ignored.
        /// </summary>
        private static void ShieldOne(Status s, PlayerCollision col)
        {
            if (col == null || col.IsDestroyed) return;
            col.SetInvulnerable(true, PenTuning.StarShieldBit);
            if (!s.Shielded.Contains(col)) s.Shielded.Add(col);
        }

        // A powered player knocks away and lifts anyone touching them;
        // players still on push cooldown are skipped.
        private static void PowerBump(Status s)
        {
            Player p = s.Player;
            Fix now = Updater.SimTimePassed;
            Fix pr = PlayerRadius(p);
            foreach (Player o in Everyone())
            {
                if (o.Id == p.Id) continue;
                Fix until;
                // A player whose entry in pushed is still later than now is skipped.
                if (pushed.TryGetValue(o.Id, out until) && now < until) continue;
                Vec2 d = o.Position - p.Position;
                Fix dist = Vec2.Magnitude(d);
                // Contact means the centres are closer than 1.05 times the summed radii. With
                // radii 0.5 and 0.5 the limit is 1.05: players 1.0 apart are bumped, players 1.1
                // apart are not.
                if (dist >= (pr + PlayerRadius(o)) * (Fix)1.05d) continue;
                // When the centres are 0.01 or closer the direction would be unstable, so straight
                // up is used instead.
                Vec2 outward = dist > (Fix)0.01 ? d / dist : Vec2.up;
                // The half-up term adds lift. An outward direction of (1,0) becomes a push
                // direction of (1,0.5).
                Push(o, outward + Vec2.up * (Fix)0.5, PenTuning.PowerBump, null, Ink.Purple);
                DebugPowerBumps++;
            }
        }

        /// <summary>
        /// Creates the status visual lazily, once. Later calls keep the existing look.
        /// </summary>
        private static void EnsureLook(Status s)
        {
            if (s.Look == null) s.Look = StatusLook.Create(s);
        }

        private static void TickStatuses(Fix dt)
        {
            // Walks backwards so RemoveAt(i) does not skip the next status. Each timer drops by dt
            // and is clamped at zero.
            for (int i = statuses.Count - 1; i >= 0; i--)
            {
                Status s = statuses[i];
                // Read before the decrement, so the tick on which Frozen reaches zero can play the
                // thaw effect once.
                bool wasFrozen = s.Frozen > Fix.Zero;
                s.Frozen = Fix.Max(Fix.Zero, s.Frozen - dt);
                s.FreezeImmune = Fix.Max(Fix.Zero, s.FreezeImmune - dt);
                s.Hypno = Fix.Max(Fix.Zero, s.Hypno - dt);
                s.HypnoImmune = Fix.Max(Fix.Zero, s.HypnoImmune - dt);
                s.Hangover = Fix.Max(Fix.Zero, s.Hangover - dt);
                s.Cold = Fix.Max(Fix.Zero, s.Cold - dt);
                // Chill only decays after Cold has run out, and at 0.6 times the elapsed time: a
                // dt of 0.1 removes 0.06 chill.
                if (s.Cold <= Fix.Zero)
                {
                    s.Chill = Fix.Max(Fix.Zero, s.Chill - dt * (Fix)0.6d);
                }
                // Read before the decrement, so the tick on which power ends, or the player dies
                // while powered, still releases the shield.
                bool hadPower = s.Power > Fix.Zero;
                s.Power = Fix.Max(Fix.Zero, s.Power - dt);
                bool alive = s.Player != null && s.Player.IsAlive;
                if (s.Power > Fix.Zero && alive)
                {
                    // Shield resolves the slime again each tick, so a form that changed while
                    // powered is also shielded.
                    Shield(s, true);
                    PowerBump(s);
                }
                else if (hadPower)
                {
                    Shield(s, false);
                    if (alive)
                    {
                        // The hangover is set to the full time, replacing any remainder. It is set
                        // after this tick's decrement, so it first shrinks on the next tick.
                        s.Hangover = PenTuning.HangoverTime;
                        DebugHangovers++;
                        PenFx.PowerOver(s.Player.Position);
                    }
                }
                if (s.Frozen > Fix.Zero && alive)
                {
                    // always top up so gravity/jump can't escape while ticks land
                    SlimeController slime = PlayerKill.SlimeOf(s.Player);
                    if (slime != null && !slime.IsDestroyed && slime.playerPhysics != null)
                    {
                        // On the ground the grounded speed is zeroed. In the air only horizontal
                        // velocity decays, by 0.9 per tick: 10 becomes 9, then 8.1.
                        if (slime.playerPhysics.IsGrounded())
                            slime.playerPhysics.groundedSpeed = Fix.Zero;
                        else
                        {
                            // still airborne (released in midair): bleed the push, no snap
                            var body = slime.body;
                            var v = body.selfImposedVelocity;
                            body.selfImposedVelocity = new Vec2(v.x * (Fix)0.9d, v.y);
                        }
                    }
                }
                else if (wasFrozen && alive)
                {
                    // Runs once, on the first tick Frozen is zero after being positive, and only
                    // for a living player.
                    PenFx.Thaw(s.Player.Position);
                }
                // && binds tighter than ||, so a dead or missing player drops the status
                // regardless of its timers. Otherwise every timer must be zero. The shield is
                // released before removal so no collision is left invulnerable.
                if (s.Frozen <= Fix.Zero && s.FreezeImmune <= Fix.Zero && s.Hypno <= Fix.Zero && s.HypnoImmune <= Fix.Zero && s.Power <= Fix.Zero && s.Hangover <= Fix.Zero && s.Cold <= Fix.Zero && s.Chill <= Fix.Zero || !alive)
                {
                    Shield(s, false);
                    statuses.RemoveAt(i);
                    s.Look?.End();
                }
            }
        }

        // Round wrap-up: drop every status and its looks so none leak into the
        // next round.
        private static void ResetSpecials()
        {
            foreach (Status s in statuses)
            {
                Shield(s, false);
                s.Look?.End();
            }
            statuses.Clear();
            portalCooldown.Clear();
            portalExit.Clear();
            spun.Clear();
            rested.Clear();
            movers.Clear();
            moversTick = -1;
            coasterImmune.Clear();
            // Fireball looks end with false here, whereas balls removed during play end with true.
            foreach (Fireball f in fireballs) f.Look?.End(false);
            fireballs.Clear();
            holeSound.Clear();
        }

        /// <summary>
        /// Yields lazily, so each caller's loop sees the combatant list as it is at that moment.
        /// Null and dead entries are filtered out.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Player> Everyone()
        {
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p != null && p.IsAlive) yield return p;
            }
        }

        // Anyone the drawn stroke affects: everyone, except its owner while
        // still drawing.
        private static System.Collections.Generic.IEnumerable<Player> Affected(Stroke st)
        {
            // While the owner has an open session, only the owner is excluded; once drawing ends
            // the owner is affected too.
            bool drawing = FindSession(st.Owner) != null;
            foreach (Player p in Everyone())
            {
                if (drawing && p.Id == st.Owner) continue;
                yield return p;
            }
        }

        /// <summary>
        /// Uses the slime's physics radius when one exists. Otherwise it uses BodyRadius scaled by
        /// the player's Scale, so a Scale of 2 doubles the fallback radius.
        /// </summary>
        internal static Fix PlayerRadius(Player p)
        {
            PlayerPhysics physics = PlayerKill.SlimeOf(p)?.playerPhysics;
            return physics != null ? physics.radius : PenTuning.BodyRadius * p.Scale;
        }

        /// <summary>
        /// Compares squared distances to avoid roots. The strict comparison keeps the first of two
        /// equally near players. Returns null when nobody else is alive.
        /// </summary>
        private static Player NearestOther(int owner, Vec2 from)
        {
            Player best = null;
            Fix bestSq = Fix.MaxValue;
            foreach (Player p in Everyone())
            {
                if (p.Id == owner) continue;
                Fix sq = Vec2.SqrMagnitude(p.Position - from);
                if (sq >= bestSq) continue;
                bestSq = sq;
                best = p;
            }
            return best;
        }

        // Direction at the nearest actual enemy (skips teammates), else any other.
        private static Vec2 AimAtEnemy(int owner, Vec2 from, Vec2 fallback)
        {
            Player best = null;
            Fix bestSq = Fix.MaxValue;
            foreach (Player p in Everyone())
            {
                if (p.Id == owner || SameSide(p.Id, owner)) continue;
                Fix sq = Vec2.SqrMagnitude(p.Position - from);
                if (sq < bestSq) { bestSq = sq; best = p; }
            }
            // With no enemy alive, it falls back to the nearest other player, teammates included,
            // and then to the fallback direction.
            if (best == null) return AimAtOther(owner, from, fallback);
            Vec2 d = Vec2.NormalizedSafe(best.Position - from);
            // A zero direction, when the target sits exactly at from, is replaced by the
            // normalized fallback.
            return d == Vec2.zero ? Vec2.NormalizedSafe(fallback) : d;
        }

        private static Vec2 AimAtOther(int owner, Vec2 from, Vec2 fallback)
        {
            Player other = NearestOther(owner, from);
            Vec2 d = other != null ? Vec2.NormalizedSafe(other.Position - from) : Vec2.zero;
            // A missing player or a zero offset both end in the normalized fallback.
            return d == Vec2.zero ? Vec2.NormalizedSafe(fallback) : d;
        }

        // Nearest platform surface straight below `from`, within `max`.
        private static bool GroundBelow(Vec2 from, Fix max, out Vec2 hit, out StickyRoundedRectangle platform)
        {
            // Casts a ray straight down against every cached platform and keeps the nearest hit no
            // farther than max. From (0,5) with max 10 and a hit at t=3, hit becomes (0,2). With
            // no hit it returns false and leaves hit at from.
            CachePlatforms();
            hit = from;
            platform = null;
            Fix best = max;
            Fix t = default, axis = default;
            for (int i = 0; i < plats.Count; i++)
            {
                if (!Raycast.RayCastRoundedRect(from, Vec2.down, plats[i].Col, ref t, ref axis)) continue;
                if (axis < Fix.Zero) continue; // must come out of the surface upward
                // A negative t, when the ray starts inside a platform, is clamped to zero, so that
                // platform counts as ground at from.
                Fix d = Fix.Max(Fix.Zero, t);
                if (d > best) continue;
                best = d;
                platform = plats[i].S;
            }
            if (platform == null) return false;
            hit = from + Vec2.down * best;
            return true;
        }

        // Whether any intact, unfilled segment lies within reach of the point.
        private static bool NearSegs(Stroke st, Vec2 at, Fix reach)
        {
            // Works in squared distances. Erased and fill segments are ignored, and a segment
            // exactly at reach does not count.
            Fix rr = reach * reach;
            foreach (Seg s in st.Segs)
            {
                if (s.Erased || s.Fill) continue;
                if (SegDistSq(at, s.WA, s.WB) < rr) return true;
            }
            return false;
        }

        // Arithmetic mean of the intact segment midpoints.
        private static Vec2 SegsCenter(Stroke st)
        {
            // Unlike NearSegs, fill segments count here. Midpoints (0,0) and (2,2) give (1,1).
            // When every segment is erased it falls back to SpecialCenter plus Offset.
            Vec2 sum = Vec2.zero;
            int n = 0;
            foreach (Seg s in st.Segs)
            {
                if (s.Erased) continue;
                sum += (s.WA + s.WB) * (Fix)0.5d;
                n++;
            }
            return n > 0 ? sum / (Fix)n : st.SpecialCenter + st.Offset;
        }

        // Of segment ab's endpoints and midpoint, the one nearest segment cd.
        private static Vec2 ClosestOnSeg(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            // Only three candidates are tested, midpoint first. A tie keeps the earlier candidate,
            // so the midpoint wins over a and a wins over b.
            Vec2 mid = (a + b) * (Fix)0.5d;
            Fix best = SegDistSq(mid, c, d);
            Vec2 at = mid;
            Fix da = SegDistSq(a, c, d);
            if (da < best) { best = da; at = a; }
            Fix db = SegDistSq(b, c, d);
            if (db < best) at = b;
            return at;
        }

        /// <summary>
        /// Read-only view of the shared list that the turret and fireball ticks add to and remove
        /// from.
        /// </summary>
        internal static IReadOnlyList<Fireball> Fireballs { get { return fireballs; } }

        // Idle turret anchor: centre plus the free-drag offset.
        internal static Vec2 TurretAt(Stroke st) { return st.SpecialCenter + st.Offset; }

        // 0..1 charge built toward the turret's next shot.
        internal static Fix TurretCharge(Stroke st)
        {
            // Phase 0 means the turret has not started. SpecialValue holds the next shot time, so
            // charge rises over the TurretCharge seconds before it. With TurretCharge 1 and a shot
            // at 10, a time of 9.5 gives 0.5, and anything before 9 clamps to 0.
            if (st.SpecialPhase == 0) return Fix.Zero;
            return Fix.Clamp01((Updater.SimTimePassed - (st.SpecialValue - PenTuning.TurretCharge)) / PenTuning.TurretCharge);
        }

        // Fireballs still orbiting this turret.
        internal static int TurretOrbiting(Stroke st)
        {
            // Counts by a linear scan of the shared list.
            int n = 0;
            foreach (Fireball f in fireballs)
                if (f.Orbit && f.From == st.Id) n++;
            return n;
        }

        /// <summary>
        /// Returns true only when every orbit ball has been fired and the turret starts melting. On
        /// its first tick it spawns TurretShots balls spaced evenly by arc length: a track of
        /// length 8 with 4 shots gives S of 0, 2, 4 and 6. A track of zero length stays in phase 0
        /// and retries on the next tick.
        /// </summary>
        private static bool TickTurret(Stroke st, Fix dt)
        {
            Fix now = Updater.SimTimePassed;
            if (st.SpecialPhase == 0)
            {
                if (st.TrackLength <= Fix.Zero) return false;
                // spread the four orbit balls evenly along the track
                for (int q = 0; q < PenTuning.TurretShots; q++)
                {
                    Vec2 t0;
                    Fireball f = new Fireball { Owner = st.Owner, From = st.Id, Orbit = true, S = st.TrackLength * (Fix)q / (Fix)PenTuning.TurretShots };
                    f.Pos = TrackAt(st, f.S, out t0);
                    fireballs.Add(f);
                    f.Look = FireballLook.Create(f);
                }
                st.SpecialPhase = 1;
                // The first shot waits TurretFirst; each later shot waits TurretEvery.
                st.SpecialValue = now + PenTuning.TurretFirst;
            }

            int orbiting = 0;
            foreach (Fireball f in fireballs)
            {
                if (!f.Orbit || f.From != st.Id) continue;
                // Only this method moves orbiting balls: each advances by TurretOrbitSpeed times
                // dt along the track, and TrackAt gives its position for that distance.
                f.S += PenTuning.TurretOrbitSpeed * dt;
                Vec2 trash;
                f.Pos = TrackAt(st, f.S, out trash);
                orbiting++;
            }
            if (orbiting == 0) // every orbit ball has been fired
            {
                PenFx.Poof(TurretAt(st), 1.2f, st.Color);
                StartMelt(st, false);
                return true;
            }
            if (now < st.SpecialValue) return false;

            Player target = null;
            Fireball nearest = null;
            // Seeding with the squared range limits shots to targets within TurretRange. The
            // search picks the closest pair of enemy and orbiting ball that has a clear line
            // between them.
            Fix bestSq = PenTuning.TurretRange * PenTuning.TurretRange;
            foreach (Player p in Everyone())
            {
                if (p.Id == st.Owner || SameSide(p.Id, st.Owner)) continue;
                foreach (Fireball f in fireballs)
                {
                    if (!f.Orbit || f.From != st.Id) continue;
                    Fix sq = Vec2.SqrMagnitude(p.Position - f.Pos);
                    if (sq >= bestSq || !ClearLine(f.Pos, p.Position)) continue;
                    bestSq = sq;
                    target = p;
                    nearest = f;
                }
            }
            // The shot timer is not reset, so the turret fires on the first later tick that finds
            // a target.
            if (target == null) return false;
            Vec2 d = Vec2.NormalizedSafe(target.Position - nearest.Pos);
            if (d == Vec2.zero) d = Vec2.right;
            // Clearing Orbit moves the ball into TickFireballs' flight branch. Resetting Age
            // restarts its lifetime and the owner's grace period.
            nearest.Orbit = false;
            nearest.Age = Fix.Zero;
            nearest.Vel = d * PenTuning.FireballSpeed;
            st.SpecialValue = now + PenTuning.TurretEvery;
            DebugTurretShots++;
            PenFx.TurretShot(nearest.Pos, d);
            return false;
        }

        /// <summary>
        /// Casts from from toward to and reports blocked when any platform is hit within the
        /// distance, using the same axis sign rule as GroundBelow. Points 0.01 or closer count as
        /// clear.
        /// </summary>
        private static bool ClearLine(Vec2 from, Vec2 to)
        {
            CachePlatforms();
            Vec2 d = to - from;
            Fix dist = Vec2.Magnitude(d);
            if (dist <= (Fix)0.01) return true;
            d /= dist;
            Fix t = default, axis = default;
            for (int i = 0; i < plats.Count; i++)
            {
                if (Raycast.RayCastRoundedRect(from, d, plats[i].Col, ref t, ref axis) && axis >= Fix.Zero && t <= dist) return false;
            }
            return true;
        }

        /// <summary>
        /// Walks backwards so removals are safe. Orbiting balls are only checked here. A flying
        /// ball ages, sweeps its step, then is tested in order against its lifetime, players,
        /// platforms, strokes and water; the first check that hits ends the ball.
        /// </summary>
        private static void TickFireballs(Fix dt)
        {
            if (fireballs.Count == 0) return;
            CachePlatforms();
            Fix t = default, axis = default;
            for (int i = fireballs.Count - 1; i >= 0; i--)
            {
                Fireball f = fireballs[i];
                if (f.Orbit)
                {
                    Stroke turret = FindStroke(f.From);
                    // An orbiting ball disappears once its turret is missing, has become another
                    // special, or is melting.
                    bool gone = turret == null || turret.Special != Special.FireTurret || turret.State == State.Melting;
                    if (!gone)
                    {
                        // an orbiting ball burns anyone but its owner it touches
                        foreach (Player p in Everyone())
                        {
                            if (p.Id == f.Owner) continue;
                            Fix r = PlayerRadius(p) + PenTuning.FireballRadius;
                            if (Vec2.SqrMagnitude(p.Position - f.Pos) >= r * r) continue;
                            // Kill's result only decides the counter and the effect. The ball is
                            // used up on contact either way.
                            if (Kill(p, f.Owner)) { DebugFireKills++; PenFx.RedKill(p.Position); }
                            gone = true;
                            break;
                        }
                    }
                    if (gone)
                    {
                        fireballs.RemoveAt(i);
                        f.Look?.End(true);
                    }
                    continue;
                }
                f.Age += dt;
                Vec2 step = f.Vel * dt;
                Fix travel = Vec2.Magnitude(step);
                Vec2 segA = f.Pos; // swept, or a fast ball tunnels a player it never overlapped at a tick boundary
                Vec2 segB = f.Pos + step;
                // A ball past FireballLife still moves its full step this tick and is removed at
                // the end.
                bool done = f.Age >= PenTuning.FireballLife;
                if (!done)
                {
                    foreach (Player p in Everyone())
                    {
                        // the owner is spared while the fresh ball leaves them
                        if (p.Id == f.Owner && f.Age < (Fix)0.3d) continue;
                        Fix r = PlayerRadius(p) + PenTuning.FireballRadius;
                        // Testing the whole swept segment catches fast balls. With player radius
                        // 0.5 and ball radius 0.2, a path passing 0.6 from the centre hits, and
                        // one passing 0.8 away misses.
                        if (SegDistSq(p.Position, segA, segB) >= r * r) continue;
                        if (Kill(p, f.Owner)) { DebugFireKills++; PenFx.RedKill(p.Position); }
                        done = true;
                        break;
                    }
                }
                if (!done && travel > Fix.Zero)
                {
                    Vec2 dir = step / travel;
                    for (int p = 0; p < plats.Count && !done; p++)
                    {
                        if (!Raycast.RayCastRoundedRect(segA, dir, plats[p].Col, ref t, ref axis)) continue;
                        // Platform hits count up to the travel plus the ball radius. segB is then
                        // clipped to the impact distance, so the ball ends at the surface.
                        if (axis < Fix.Zero || t > travel + PenTuning.FireballRadius) continue;
                        segB = segA + dir * Fix.Max(Fix.Zero, t);
                        done = true; // dies against any platform
                    }
                }
                if (!done)
                {
                    foreach (Stroke o in strokes)
                    {
                        // A ball ignores the stroke that fired it, plus melting, still-drawing and
                        // ghost strokes.
                        if (o.Id == f.From || o.State == State.Melting || o.State == State.Drawing || o.Ghost) continue;
                        // A stroke is hit when any intact segment comes within Half plus the ball
                        // radius of the swept path. Only the first such stroke is ignited, at the
                        // ball's end point.
                        Fix r = PenTuning.Half + PenTuning.FireballRadius;
                        bool hit = false;
                        foreach (Seg s in o.Segs)
                        {
                            if (s.Erased || SegSegDistSq(segA, segB, s.WA, s.WB) >= r * r) continue;
                            hit = true;
                            break;
                        }
                        if (!hit) continue;
                        Ignite(o, segB);
                        done = true;
                        break;
                    }
                }
                f.Pos = segB;
                // Water only ends a ball when HasWater is set and the ball's end point lies below
                // WaterHeight.
                if (!done && HasWater && f.Pos.y < SceneBounds.WaterHeight) done = true;
                if (done)
                {
                    fireballs.RemoveAt(i);
                    f.Look?.End(true);
                }
            }
        }

        // Mirror-frost a stroke (several created together count as a set).
        internal static bool FreezeInk(Stroke st)
        {
            // Only live, unfrozen, non-melting, non-drawing strokes still in the list can freeze.
            if (st == null || st.Frozen || st.State == State.Melting || st.State == State.Drawing || !strokes.Contains(st)) return false;
            // Ghost strokes and dynamic composites store their segments relative to their frame,
            // so they must be rebuilt in world space.
            CompositeBody composite = Dynamic(st) ? Composite(st) : null;
            bool wasRigid = st.Ghost || composite != null;
            // The special behaviour is ended and cleared, and burning stops, so frozen ink keeps
            // no behaviour of its own.
            EndSpecial(st);
            st.Special = Special.None;
            st.Burning = false;
            st.Frozen = true;
            st.Drift = Vec2.zero;
            if (wasRigid)
            {
                StopRigidBody(st);
                // rigid segs live in frame-relative coords: bake the ride into the
                // corners so the freeze begins exactly at the solid's own pose
                // instead of snapping back a fraction.
                for (int i = st.Segs.Count - 1; i >= 0; i--)
                {
                    Seg s = st.Segs[i];
                    DestroyBody(s);
                    // Every body is destroyed first. Fill and erased segments are then dropped,
                    // which is why the loop runs backwards.
                    if (s.Fill || s.Erased) { st.Segs.RemoveAt(i); continue; }
                    s.A = World(st, s.A);
                    s.B = World(st, s.B);
                    s.Grab = null;
                }
                // Offset and rotation are zeroed because World has already baked them into the
                // corners.
                st.Offset = Vec2.zero;
                st.Rotation = Fix.Zero;
                st.Ghost = false;
                // Each stroke BuildShape returns is frozen, given bodies for segments that lack
                // one, restarted as a rigid body, and made solid with the original's age and
                // owner.
                List<Stroke> group = BuildShape(st, false);
                foreach (Stroke g in group)
                {
                    g.Frozen = true;
                    foreach (Seg s in g.Segs)
                    {
                        if (s.Body == null && !s.Erased) s.Body = MakeBody(s);
                    }
                    StartRigidBody(g);
                    g.State = State.Solid;
                    g.Age = st.Age;
                    g.Owner = st.Owner;
                    // Lifetime counts from the current age: an age of 3 with FrozenInkLife 5 gives
                    // a Life of 8.
                    g.Life = st.Age + PenTuning.FrozenInkLife;
                    IceOver(g);
                    g.Look?.OnFinish();
                    g.Look?.OnFrozen();
                }
            }
            // Non-rigid strokes come straight here and simply become solid ice in place.
            st.State = State.Solid;
            st.Life = st.Age + PenTuning.FrozenInkLife;
            IceOver(st);
            DebugInkFreezes++;
            st.Look?.OnFrozen();
            return true;
        }

        // Frozen ink takes the ice surface type.
        private static void IceOver(Stroke st)
        {
            foreach (Seg s in st.Segs)
            {
                // Segments without a live body, or whose body has no StickyRoundedRectangle, are
                // left unchanged.
                StickyRoundedRectangle col = s.Body != null && !s.Body.IsDestroyed ? s.Body.GetComponent<StickyRoundedRectangle>() : null;
                if (col != null) col.platformType = PlatformType.Ice;
            }
        }

        // A ray touching pen ink freezes it: false leaves the ray to its
        // normal fate.
        internal static bool FreezeByRay(RaycastInformation hit)
        {
            // The stroke is found by the hit body's instanceId in bodies. The result is true when
            // the ink freezes now, which also plays the effect, or was already frozen; it is false
            // for bodies that are not ink or ink that cannot freeze.
            if (!Any || hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed) return false;
            Seg seg;
            if (!bodies.TryGetValue(hit.pp.instanceId, out seg)) return false;
            if (!FreezeInk(seg.Stroke)) return seg.Stroke != null && seg.Stroke.Frozen;
            PenFx.InkFrozen(hit.nearPos);
            return true;
        }

        // 1 for a boulder whose hitbox is frozen pen ink, else 0.
        internal static int FrozenInkLayers(GameObject go)
        {
            if (!Any || go == null) return 0;
            Boulder b = go.GetComponent<Boulder>();
            Seg seg;
            // Anything without a Boulder, a hitbox, or a hitbox registered in bodies returns 0.
            if (b == null || b.hitbox == null || !bodies.TryGetValue(b.hitbox.GetPhysicsParent().instanceId, out seg))
                return 0;
            return seg.Stroke != null && seg.Stroke.Frozen ? 1 : 0;
        }

        /// <summary>
        /// Returns true only when the thrower catches it. Progress a runs from 0 to 1 as
        /// SpecialTime counts down. Forward distance is reach times (1 − cos 2πa)/2, which peaks at
        /// full reach when a is 0.5 and returns to 0 at a=1. The sideways swing applies only after
        /// the midpoint. At a=0.75 the blade is half the reach forward and a full width to the
        /// side.
        /// </summary>
        private static bool TickBoomerang(Stroke st, CompositeBody composite, Fix dt)
        {
            if (st.SpecialTime <= Fix.Zero || st.Held) return false;
            st.SpecialTime -= dt;
            Fix total = PenTuning.BoomerangTime;
            Fix a = Fix.Clamp01(Fix.One - st.SpecialTime / total);
            Vec2 dir = st.SpecialDir;
            Vec2 side = Vec2.MulByI(dir) * (Fix)st.SpecialSign;
            Fix ang = Fix.PiTimes2 * a;
            bool onReturn = a > (Fix)0.5;
            Fix swing = onReturn ? -Fix.Sin(ang) : Fix.Zero;
            Fix swingDot = onReturn ? -Fix.Cos(ang) * Fix.PiTimes2 : Fix.Zero;
            Vec2 target = st.SpecialCenter + dir * PenTuning.BoomerangReach * (Fix.One - Fix.Cos(ang)) * (Fix)0.5d
                + side * PenTuning.BoomerangWidth * swing;
            // drive is the time derivative of target: π·sin(ang) for the forward term,
            // −2π·cos(ang) for the swing, each divided by the total flight time. It is used as
            // feed-forward velocity.
            Vec2 drive = (dir * PenTuning.BoomerangReach * Fix.Pi * Fix.Sin(ang) + side * PenTuning.BoomerangWidth * swingDot) / total;
            Vec2 pivot = st.Pivot + st.Offset; // the grip point, not the blade's body
            // After 0.2 s, a grip that falls more than 3 units behind the target ends the flight
            // early.
            if (st.SpecialAge > (Fix)0.2d && Vec2.Distance(pivot, target) > (Fix)3L)
            {
                EndBoomerang(st, composite);
                return false;
            }
            // Velocity is the path velocity plus 6 times the position error. Gravity is off and
            // the blade spins at a fixed 18 in the throw's sign direction.
            composite.combinedBody.velocity = drive + (target - pivot) * (Fix)6L;
            composite.combinedBody.gravityScale = Fix.Zero;
            composite.combinedBody.angularVelocity = (Fix)18L * (Fix)st.SpecialSign;
            Fix now = Updater.SimTimePassed;
            foreach (Player p in Everyone())
            {
                if (p.Id == st.Owner)
                {
                    // the thrower catching it on the way back ends the throw
                    if (a > (Fix)0.6d && FindSession(st.Owner) == null && Touching(p, st))
                    {
                        DebugBoomerangReturns++;
                        PenFx.Poof(pivot, 1f, st.Color);
                        StartMelt(st, false);
                        return true;
                    }
                    // The thrower cannot be hit during the first 0.5 s of flight.
                    if (st.SpecialAge < (Fix)0.5d) continue;
                }
                Fix until;
                if (pushed.TryGetValue(p.Id, out until) && now < until) continue;
                // Players riding this stroke, or not touching it, are not pushed.
                if (Riding(p, st) || !Touching(p, st)) continue;
                Push(p, Vec2.NormalizedSafe(drive) + Vec2.up * (Fix)0.45d, PenTuning.BoomerangPush, st, Ink.Red);
                DebugBoomerangHits++;
                PenFx.Strike(p.Position, Vec2.NormalizedSafe(drive));
            }
            // The flight also ends normally once its timer runs out.
            if (st.SpecialTime <= Fix.Zero)
            {
                DebugBoomerangReturns++;
                EndBoomerang(st, composite);
            }
            return false;
        }

        // Ends the flight: gravity back on, most of the speed and spin bled off.
        private static void EndBoomerang(Stroke st, CompositeBody composite)
        {
            // A SpecialTime of zero makes later TickBoomerang calls return at once. The speed
            // keeps 40% and the spin 30%: 10 becomes 4, and 18 becomes 5.4.
            st.SpecialTime = Fix.Zero;
            composite.combinedBody.gravityScale = Fix.One;
            composite.combinedBody.velocity *= (Fix)0.4d;
            composite.combinedBody.angularVelocity *= (Fix)0.3d;
        }

        private static bool IsRiding(int playerId)
        {
            foreach (Stroke st in strokes)
            {
                // Only coaster and bubble strokes carry passengers that count here. The scan is
                // linear over every stroke.
                if (st.Special != Special.Coaster && st.Special != Special.Bubble) continue;
                if (st.Passengers.Exists(x => x.PlayerId == playerId)) return true;
            }
            return false;
        }

        private static void TickBlackHoles(Fix dt)
        {
            // Skips the physics scan entirely when there are neither strokes nor drops.
            if (strokes.Count == 0 && drops.Count == 0) return;
            DetPhysics physics = DetPhysics.Get();
            if (physics == null) return;
            GameLayers.Init();
            PhysicsBodyList<Circle> circles = physics.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                // Only circles on the RigidBodyAffector layer whose parent is active and carries a
                // live BlackHole with positive mass are fed.
                if (circles.colliders[i].layer != GameLayers.RigidBodyAffector) continue;
                PhysicsParent parent = circles.physicsParents[i];
                FixTransform tr = parent.fixTrans;
                if (tr == null || tr.IsDestroyed || !DetPhysics.IsActive(parent) || !tr.gameObject.activeInHierarchy) continue;
                BlackHole hole = tr.GetComponent<BlackHole>();
                if (hole == null || hole.IsDestroyed || hole.GetMass() <= Fix.Zero) continue;
                // Each hole is fed with its collider centre and a radius of at least 0.3.
                FeedHole(hole, circles.colliders[i].center, Fix.Max((Fix)0.3d, circles.colliders[i].radius), dt);
            }
        }
    }
}
