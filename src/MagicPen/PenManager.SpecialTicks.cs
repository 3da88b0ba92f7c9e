/*
 * Runs the per-tick behaviour of special pen strokes and keeps the per-player statuses they cause.
 * Portals teleport players between two doors. Waves and balls push players. Snowflakes chase a
 * player and freeze them. Tornadoes and vortexes pull players, and tornadoes also pull loose
 * bodies. Lightning strikes once along a path, hypno and power stars apply statuses, and
 * physics-backed specials drive their composite body. Per-player dictionaries (portalExit,
 * portalCooldown, pushed, spun) and the statuses list carry state across ticks. Where a tick
 * method returns bool, true means the stroke was removed or started melting during that call.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;
using Fix = BoplFixedMath.Fix;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>
        /// Each door gets the id Id*2+i, so every door in play has its own number. portalExit
        /// records the door a player just arrived at, and portalCooldown blocks any further
        /// teleport for PortalCooldown seconds.
        /// </summary>
        private static void TickPortal(PenManager.Stroke st)
        {
            Fix now = Updater.SimTimePassed;

            // The exit door follows its platform: ExitAbs is rebuilt each tick from the platform
            // position plus ExitRel. Once the platform is gone the link is dropped, and ExitAbs
            // keeps its last value.
            if (st.ExitPlatform != null && !st.ExitPlatform.IsDestroyed && st.ExitPlatform.rr != null)
            {
                st.ExitAbs = st.ExitPlatform.rr.position + st.ExitRel;
            }
            else
            {
                st.ExitPlatform = null;
            }

            foreach (Player p in PenManager.Everyone())
            {
                Fix R = PenManager.PlayerRadius(p);
                for (int i = 0; i < 2; i++)
                {
                    // For example, stroke 5 has doors 10 and 11, and each is the other's partner.
                    int doorId = st.Id * 2 + i;
                    bool inSide = PenManager.InDoor(PenManager.PortalDoor(st, i), p.Position, R);

                    int onDoor;
                    // A player still standing in the door they arrived through is ignored until
                    // they step out of it, and then the mark is cleared. Without this they would
                    // bounce straight back once the cooldown expired.
                    if (PenManager.portalExit.TryGetValue(p.Id, out onDoor) && onDoor == doorId)
                    {
                        if (!inSide) PenManager.portalExit.Remove(p.Id);
                        continue;
                    }
                    if (!inSide) continue;
                    if (PenManager.portalCooldown.TryGetValue(p.Id, out Fix until) && now < until) continue;

                    SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(p);
                    if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy
                        || slime.playerPhysics == null)
                    {
                        continue;
                    }
                    if (slime.playerPhysics.IsGrounded())
                    {
                        slime.playerPhysics.UnGround(true, false);
                    }

                    Vec2 from = slime.body.position;
                    Vec2 rel = from - PenManager.PortalDoor(st, i);
                    // The offset from the entry door is carried over, but its y is floored at
                    // -(PortalDoorHalfH - R). For example, with HalfH 1.5, R 0.5 and rel.y -1.4,
                    // the player lands 1.0 below the exit door's centre.
                    Vec2 to = PenManager.PortalDoor(st, 1 - i) + new Vec2(rel.x, Fix.Max(rel.y,
                        -(PenTuning.PortalDoorHalfH - R)));

                    // Both the body and the Player record are moved, so later checks this tick see
                    // the new spot.
                    slime.body.position = to;
                    p.Position = to;

                    PenManager.portalCooldown[p.Id] = now + PenTuning.PortalCooldown;
                    // Marks the arrival door. The break skips the second door for this player, so
                    // they are not sent back in the same tick.
                    PenManager.portalExit[p.Id] = st.Id * 2 + (1 - i);
                    DebugTeleports++;
                    PenFx.Teleport(from, to);
                    break;
                }
            }
        }

        /// <summary>
        /// Counts down SpecialTime and slides the stroke along SpecialDir at WaveSpeed. Players
        /// near any segment are pushed. When the time runs out the wave crashes, starts melting and
        /// returns true. Players are still pushed on that final tick.
        /// </summary>
        private static bool TickWave(PenManager.Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            st.Offset += st.SpecialDir * PenTuning.WaveSpeed * dt;

            Fix now = Updater.SimTimePassed;
            foreach (Player p in PenManager.Affected(st))
            {
                // pushed holds each player's push window end. A player inside that window is not
                // pushed again.
                if (PenManager.pushed.TryGetValue(p.Id, out Fix until) && now < until) continue;
                // The hit band is the player radius plus Half plus a 0.35 margin around the
                // segments.
                if (!PenManager.NearSegs(st, p.Position, PenManager.PlayerRadius(p) + PenTuning.Half + (Fix)(0.35)))
                {
                    continue;
                }
                // The push direction is SpecialDir with 0.45 added upward. For example, a
                // rightward (1,0) wave pushes along (1,0.45).
                PenManager.Push(p, st.SpecialDir + Vec2.up * (Fix)(0.45), PenTuning.WavePush, st, Ink.Red);
                DebugWavePushes++;
            }

            if (st.SpecialTime > Fix.Zero) return false;
            PenFx.WaveCrash(PenManager.SegsCenter(st), st.SpecialDir);
            PenManager.StartMelt(st, false);
            return true;
        }

        /// <summary>
        /// Hunts the nearest player who is not the owner, not frozen and not freeze-immune, and
        /// eases Drift toward them. Any player riding or touching it is frozen. Freeze ignores
        /// players who are already frozen or immune, so repeat calls on later ticks do nothing.
        /// </summary>
        private static void TickSnowflake(PenManager.Stroke st, Fix dt)
        {
            Vec2 center = st.Pivot + st.Offset;

            Player prey = null;
            Fix best = Fix.MaxValue;
            foreach (Player p in PenManager.Everyone())
            {
                if (p.Id == st.Owner || PenManager.IsFrozen(p.Id)) continue;
                PenManager.Status s = PenManager.FindStatus(p.Id);
                if (s != null && s.FreezeImmune > Fix.Zero) continue;
                // Squared distance is enough to compare which player is nearest.
                Fix d = Vec2.SqrMagnitude(p.Position - center);
                if (d < best) { best = d; prey = p; }
            }
            // With no prey, want is zero and the blend below slows Drift to rest. The blend factor
            // is capped at 1, so a long dt lands exactly on want instead of overshooting. For
            // example, Steer 4 and dt 0.02 close 8% of the gap per tick.
            Vec2 want = prey == null ? Vec2.zero : Vec2.NormalizedSafe(prey.Position - center) *
                PenTuning.SnowflakeSpeed;

            // Steers gradually towards its prey.
            st.Drift += (want - st.Drift) * Fix.Min(Fix.One, PenTuning.SnowflakeSteer * dt);
            PenManager.MoveDrift(st, dt);
            // SpecialSign only picks the spin direction; its size is ignored.
            st.Rotation += PenTuning.SnowflakeSpin * dt * (Fix)(st.SpecialSign >= 0 ? 1 : -1);
            foreach (Player p in PenManager.Affected(st))
            {
                if (PenManager.Riding(p, st) || PenManager.Touching(p, st)) PenManager.Freeze(p);
            }
        }

        /// <summary>Steers a snowflake along Drift, bouncing it off stage bounds and the water.</summary>
        private static void MoveDrift(PenManager.Stroke st, Fix dt)
        {
            Fix mag = Vec2.Magnitude(st.Drift);
            // Caps speed at MaxDrift while keeping the direction.
            if (mag > PenTuning.MaxDrift) st.Drift = st.Drift / mag * PenTuning.MaxDrift;

            Vec2 next = st.Offset + st.Drift * dt;
            Vec2 cAbs = st.Pivot + next;
            // Keeps the centre 3 units inside the camera sides and top, and at least 2 units above
            // the water.
            Fix m = (Fix)(3);
            Vec2 fix = new Vec2(
                Fix.Clamp(cAbs.x, SceneBounds.Camera_XMin + m, SceneBounds.Camera_XMax - m),
                Fix.Clamp(cAbs.y, SceneBounds.WaterHeight + (Fix)(2), SceneBounds.Camera_YMax - m));
            // When a bound is hit, that velocity component is reversed at half strength, which
            // makes the snowflake bounce.
            if (fix.x != cAbs.x) st.Drift = new Vec2(-st.Drift.x * (Fix)(0.5), st.Drift.y);
            if (fix.y != cAbs.y) st.Drift = new Vec2(st.Drift.x, -st.Drift.y * (Fix)(0.5));
            // Offset is corrected so that Pivot + Offset lands on the clamped point. For example,
            // if cAbs.x is XMax - 2, Offset shifts by -1 to reach XMax - 3.
            st.Offset = next + (fix - cAbs);
        }

        /// <summary>
        /// Applies a hit impulse to the stroke that owns a segment. It returns false only when
        /// there is no stroke or the stroke is melting or drawing; any other stroke reports the
        /// push as taken.
        /// </summary>
        internal static bool PushInk(PenManager.Seg seg, Vec2 impulse, Vec2 at)
        {
            PenManager.Stroke st = seg?.Stroke;
            // Melting or still-drawing strokes refuse the push, and false tells the caller so.
            if (st == null || st.State == PenManager.State.Melting || st.State == PenManager.State.Drawing) return false;

            Fix mag = Vec2.Magnitude(impulse);
            // Every segment a hit touches sees the same offer; only the hardest one counts.
            if (st.PushTick == PenManager.tick && mag <= st.PushBest) return true;
            // Only the excess over this tick's best offer is applied. For example, offers of 3
            // then 5 in one tick apply 3 and then 2, so the total matches the strongest hit.
            Fix weight = st.PushTick == PenManager.tick ? mag - st.PushBest : mag;
            // A zero impulse gives a zero direction, which avoids dividing by zero.
            Vec2 dir = mag > Fix.Zero ? impulse / mag : Vec2.zero;
            st.PushTick = PenManager.tick;
            st.PushBest = mag;

            // Dynamic strokes pass the impulse and the unit direction from the body's position
            // toward the hit point to the physics helper. The speed is then clamped.
            if (PenManager.Dynamic(st))
            {
                CompositeBody composite = PenManager.Composite(st);
                // A missing composite still counts as accepted.
                if (composite == null) return true;
                PhysTools.ApplyImpulseToBody(dir * weight, Vec2.NormalizedSafe(at - composite.position),
                    ref composite.combinedBody);
                PenManager.ClampSpeed(composite);
                DebugInkPushes++;
                return true;
            }

            // Other non-dynamic strokes do not move but still return true. Snowflakes gain Drift
            // scaled by GustDrift over their mass floored at 0.5, so a mass of 0.2 reacts like
            // 0.5.
            if (st.Special == Special.Snowflake)
            {
                // Clouds react to wind, not to hard edges.
                st.Drift += dir * weight * PenTuning.GustDrift / Fix.Max((Fix)(0.5), st.Mass);
                DebugInkPushes++;
            }
            return true;
        }

        /// <summary>
        /// Sorts players into zones around the centre. Beyond pullR, a player's spun time is
        /// cleared. Between reach + half the player radius and pullR, they are drawn inward. Inside
        /// that, they orbit at a hold radius until TornadoHold seconds of spin fling them out. When
        /// the timer ends, caught bodies are flung, the effect plays and the stroke is removed.
        /// </summary>
        private static bool TickTornado(PenManager.Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            Fix reach = st.SpecialRadius;
            Fix pullR = reach * PenTuning.TornadoReach;
            Vec2 center = st.SpecialCenter + st.Offset;
            int sign = st.SpecialSign >= 0 ? 1 : -1;
            Fix now = Updater.SimTimePassed;

            foreach (Player p in PenManager.Affected(st))
            {
                Vec2 rel = p.Position - center;
                Fix d = Vec2.Magnitude(rel);
                Fix pr = PenManager.PlayerRadius(p);

                // Leaving the pull radius resets the spin time, so a return starts a fresh hold.
                if (d >= pullR)
                {
                    PenManager.spun.Remove(p.Id);
                    continue;
                }
                if (PenManager.pushed.TryGetValue(p.Id, out Fix until) && now < until) continue;

                SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(p);
                if (slime == null || slime.IsDestroyed || slime.playerPhysics == null
                    || !slime.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Very near the centre, n falls back to up instead of dividing by a tiny distance.
                Vec2 n = d > (Fix)(0.01) ? rel / d : Vec2.up;
                // MulByI turns n a quarter turn as complex multiplication by i; the sign picks
                // clockwise or anticlockwise.
                Vec2 tan = Vec2.MulByI(n) * (Fix)sign;

                if (d >= reach + pr * (Fix)(0.5))
                {
                    // fade runs from 1 at reach to 0 at pullR. For example, reach 2, pullR 6 and d
                    // 4 give 0.5. The divisor is floored at 0.1.
                    Fix fade = Fix.One - (d - reach) / Fix.Max((Fix)(0.1), pullR - reach);
                    if (slime.playerPhysics.IsGrounded())
                    {
                        // Grounded players are lifted only when fade is at least 0.4, which is the
                        // inner 60% of the band. They are nudged 0.25 up so they leave the ground.
                        if (fade < (Fix)(0.4)) continue;
                        slime.playerPhysics.UnGround(true, false);
                        slime.body.position = slime.body.position + Vec2.up * (Fix)(0.25);
                    }
                    // goal has an inward speed of 6 to 14 and a tangential speed of up to 4.
                    // externalVelocity moves 20% toward it each tick while the player's own
                    // velocity is damped to 60%.
                    Vec2 goal = -n * ((Fix)6 + (Fix)(8) * fade) + tan * (Fix)(4) * fade;
                    slime.body.externalVelocity += (goal - slime.body.externalVelocity) * (Fix)(0.2);
                    slime.body.selfImposedVelocity = slime.body.selfImposedVelocity * (Fix)(0.6);
                    continue;
                }

                if (slime.playerPhysics.IsGrounded())
                {
                    slime.playerPhysics.UnGround(true, false);
                    slime.body.position = slime.body.position + Vec2.up * (Fix)(0.25);
                }
                // A missing entry reads as zero, so the first tick starts the count at dt and is
                // counted as a new lift.
                bool fresh = !PenManager.spun.TryGetValue(p.Id, out Fix spunBefore);
                PenManager.spun[p.Id] = spunBefore + dt;
                if (fresh) DebugTornadoLifts++;

                Fix hold = reach * (Fix)(0.55);
                // Orbit speed is TornadoOrbit*hold along the tangent. A spring with gain 5 pulls
                // toward the hold radius (0.55 reach), and a constant 2 is added upward. At d ==
                // hold, only the orbit and the lift remain.
                slime.body.externalVelocity = tan * PenTuning.TornadoOrbit * hold
                    - n * (d - hold) * (Fix)(5) + Vec2.up * (Fix)(2);
                slime.body.selfImposedVelocity = Vec2.zero;

                // The spin entry is cleared before the fling, so a player pulled back later starts
                // a new hold.
                if (PenManager.spun[p.Id] >= PenTuning.TornadoHold)
                {
                    PenManager.spun.Remove(p.Id);
                    PenManager.Push(p, tan + Vec2.up * (Fix)(0.8), PenTuning.TornadoFling, st, Ink.Red);
                }
            }

            // Items are caught by the core radius reach, not by reach plus the player radius.
            TickTornadoItems(st, center, reach, pullR, sign, dt);

            if (st.SpecialTime > Fix.Zero) return false;

            // Held bodies spin away on the last turn.
            foreach (BoplBody b in st.Caught)
            {
                if (b == null || b.IsDestroyed || !b.HasBeenInitialized) continue;
                Vec2 n = Vec2.NormalizedSafe(b.position - center);
                if (n == Vec2.zero) n = Vec2.up;
                // Each body leaves along the spin tangent with 0.4 of outward push added, scaled
                // by TornadoFling.
                b.velocity = (Vec2.MulByI(n) * (Fix)sign + n * (Fix)(0.4)) * PenTuning.TornadoFling;
                DebugTornadoFlings++;
            }
            st.Caught.Clear();

            PenFx.Poof(center, (float)reach, Ink.Green);
            Remove(st);
            return true;
        }

        /// <summary>
        /// Here r is the tornado's core radius and pullR is the caller's outer pull radius.
        /// </summary>
        private static void TickTornadoItems(PenManager.Stroke st, Vec2 c, Fix r, Fix pullR,
            int sign, Fix dt)
        {
            // Scans every circle and box collider on the projectile or item layer. Each body found
            // is drawn inward or held in orbit, and st.Caught tracks the bodies held in the core.
            // A caught body that drifts back out into the pull band stays in Caught; only leaving
            // pullR drops it.
            DetPhysics phys = DetPhysics.Get();
            if (phys == null) return;
            // Layer ids are initialised before GameLayers.Projectile is read below.
            GameLayers.Init();

            void Catch(BoplBody body)
            {
                if (body == null || body.IsDestroyed || !body.HasBeenInitialized || body.IsBeingHeld()) return;

                Vec2 rel = body.position - c;
                Fix d = Vec2.Magnitude(rel);
                if (d >= pullR) { st.Caught.Remove(body); return; }

                Vec2 n = d > (Fix)(0.01) ? rel / d : Vec2.up;
                Vec2 tan = Vec2.MulByI(n) * (Fix)sign;
                Fix hold = r * (Fix)(0.6);

                if (d > r)
                {
                    // fade is 1 at r and 0 at pullR. The inward pull is TornadoPull scaled from
                    // 0.4 at the edge to 1.0 at the core, and velocity eases 25% toward goal each
                    // call.
                    Fix fade = Fix.One - (d - r) / Fix.Max((Fix)(0.1), pullR - r);
                    Vec2 goal = -n * PenTuning.TornadoPull * ((Fix)(0.4) + (Fix)(0.6) * fade)
                        + tan * (Fix)(6) * fade;
                    body.velocity += (goal - body.velocity) * (Fix)(0.25);
                    return;
                }

                // The Contains check stops a body from being counted twice.
                if (!st.Caught.Contains(body))
                {
                    st.Caught.Add(body);
                    DebugTornadoCatches++;
                }
                // Inside the core, velocity is set outright: an orbit at 0.6 r plus a spring with
                // gain 6 toward that radius.
                body.velocity = tan * PenTuning.TornadoOrbit * hold - n * (d - hold) * (Fix)(6);
            }

            // Pass 0 walks the circle colliders and pass 1 walks the box colliders.
            for (int k = 0; k < 2; k++)
            {
                int n = k == 0 ? phys.circles.Length : phys.boxes.Length;
                for (int i = 0; i < n; i++)
                {
                    int layer = k == 0 ? phys.circles.colliders[i].layer : phys.boxes.colliders[i].layer;
                    if (layer != GameLayers.Projectile && layer != ItemLayer) continue;
                    PhysicsParent parent = k == 0 ? phys.circles.physicsParents[i] : phys.boxes.physicsParents[i];
                    FixTransform trans = parent.fixTrans;
                    // Skips destroyed or inactive parents and any parent whose instanceId is a key
                    // of bodies.
                    if (trans == null || trans.IsDestroyed || !DetPhysics.IsActive(parent)
                        || PenManager.bodies.ContainsKey(parent.instanceId))
                    {
                        continue;
                    }
                    Catch(trans.GetComponent<BoplBody>());
                }
            }
        }

        // LayerMask.NameToLayer bridges every call; "item" cannot change once scenes are up.
        private static int ItemLayer => itemLayer == -2 ? itemLayer = LayerMask.NameToLayer("item") : itemLayer;

        /// <summary>
        /// Rebuilds Path in world coordinates from the drawn points and orients it so the last
        /// point is the lower end. It then finds where the bolt lands. With fewer than two points,
        /// Path is left short and Impact keeps its old value.
        /// </summary>
        private static void BuildStrike(PenManager.Stroke st)
        {
            st.Path.Clear();
            foreach (Vec2 p in PenManager.DrawnPoints(st))
            {
                st.Path.Add(PenManager.World(st, p));
            }
            if (st.Path.Count < 2) return;

            // The bolt always drops in the direction it grows.
            if (st.Path[0].y < st.Path[st.Path.Count - 1].y) st.Path.Reverse();

            // After the reversal, a stroke drawn from (0,1) to (0,5) runs (0,5) to (0,1), so the
            // tip is (0,1).
            Vec2 tip = st.Path[st.Path.Count - 1];
            if (PenManager.GroundBelow(tip, (Fix)40, out Vec2 hit, out StickyRoundedRectangle plat))
            {
                st.Impact = hit;
                st.ImpactPlatform = plat;
            }
            else
            {
                // With no ground within 40 below the tip, the impact is 30 below the tip but never
                // under the water line. For example, a tip at y 10 lands at -20 unless the water
                // is higher.
                st.Impact = new Vec2(tip.x, Fix.Max(tip.y - (Fix)30, SceneBounds.WaterHeight));
                st.ImpactPlatform = null;
            }
            // The impact point is appended only if it lies more than 0.05 from the tip, which
            // avoids a zero-length last segment.
            if (Vec2.Distance(st.Impact, tip) > (Fix)(0.05)) st.Path.Add(st.Impact);
        }

        /// <summary>
        /// Waits out SpecialTime, then resolves the strike in a single tick. A player is hit if
        /// within LightningImpact of the impact point or within their radius plus LightningReach of
        /// any path segment. The effect plays, a puddle is left when a platform was struck, and the
        /// stroke is removed.
        /// </summary>
        private static bool TickLightning(PenManager.Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            if (st.SpecialTime > Fix.Zero) return false;

            foreach (Player p in PenManager.Affected(st))
            {
                Fix range = PenManager.PlayerRadius(p) + PenTuning.LightningReach;
                bool hit = Vec2.Distance(p.Position, st.Impact) < PenTuning.LightningImpact;
                // The segment scan stops at the first hit. Distances are compared squared against
                // range * range.
                for (int i = 1; i < st.Path.Count && !hit; i++)
                {
                    hit = PenManager.SegDistSq(p.Position, st.Path[i - 1], st.Path[i]) < range * range;
                }
                if (hit && PenManager.Kill(p, st.Owner))
                {
                    DebugLightningKills++;
                }
            }

            // The effect takes a List<Vector2>, so each Vec2 is converted.
            var pts = new List<Vector2>(st.Path.Count);
            foreach (Vec2 p in st.Path) pts.Add(p);
            PenFx.Lightning(pts, st.Impact, st.ImpactPlatform != null);
            if (st.ImpactPlatform != null) PenManager.AddPuddle(st.ImpactPlatform, st.Impact, Ink.Red);
            PenManager.Remove(st);
            return true;
        }

        /// <summary>
        /// rel points from the player to the centre. Inside 0.45 reach the player is killed. Out to
        /// pullR they are pulled inward and swirled. Distance zero is skipped to avoid dividing by
        /// zero. When the timer ends the vortex collapses and the stroke is removed.
        /// </summary>
        private static bool TickVortex(PenManager.Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            Vec2 center = st.SpecialCenter + st.Offset;
            Fix reach = st.SpecialRadius;
            Fix pullR = reach * PenTuning.VortexRange;

            foreach (Player p in PenManager.Affected(st))
            {
                Vec2 rel = center - p.Position;
                Fix d = Vec2.Magnitude(rel);
                if (d >= pullR || d <= Fix.Zero) continue;

                if (d < reach * (Fix)(0.45))
                {
                    // Reached the core: black out and die.
                    if (PenManager.Kill(p, st.Owner))
                    {
                        DebugVortexKills++;
                        PenFx.RedKill(p.Position);
                    }
                    continue;
                }

                SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(p);
                if (slime == null || slime.IsDestroyed || slime.playerPhysics == null
                    || !slime.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // fade is 1 at the centre and 0 at pullR. For example, pullR 8 and d 4 give 0.5,
                // so the inward goal is VortexPull*0.5 + 3 with a tangential 2 scaled by
                // SpecialSign as is.
                Fix fade = Fix.One - d / pullR;
                Vec2 n = rel / d;
                Vec2 goal = n * (PenTuning.VortexPull * fade + (Fix)(3))
                    + Vec2.MulByI(n) * (Fix)(4) * fade * (Fix)st.SpecialSign;

                if (slime.playerPhysics.IsGrounded())
                {
                    // Grounded players are lifted only when fade is at least 0.2. They are nudged
                    // 0.25 toward the centre and their velocity is snapped to goal, so the blend
                    // below changes nothing that tick.
                    if (fade < (Fix)(0.2)) continue;
                    slime.playerPhysics.UnGround(true, false);
                    slime.body.position = slime.body.position + n * (Fix)(0.25);
                    slime.body.externalVelocity = goal;
                    DebugVortexPulls++;
                }
                slime.body.externalVelocity += (goal - slime.body.externalVelocity) * (Fix)(0.2);
                slime.body.selfImposedVelocity = slime.body.selfImposedVelocity * (Fix)(0.5);
            }

            if (st.SpecialTime > Fix.Zero) return false;

            PenFx.VortexCollapse(center, (float)reach);
            PenManager.Remove(st);
            return true;
        }

        /// <summary>
        /// Each tick, hypnotizes any player within HypnoRange times the radius plus their own
        /// radius. Hypnotize ignores players who are already hypnotized or immune. This method
        /// never ends the stroke.
        /// </summary>
        private static void TickHypno(PenManager.Stroke st)
        {
            Vec2 center = st.SpecialCenter + st.Offset;
            Fix reach = st.SpecialRadius * PenTuning.HypnoRange;
            foreach (Player p in PenManager.Affected(st))
            {
                if (Vec2.Distance(p.Position, center) >= reach + PenManager.PlayerRadius(p)) continue;
                PenManager.Hypnotize(p);
            }
        }

        /// <summary>Bobs on the spot until a player eats it.</summary>
        private static bool TickPowerStar(PenManager.Stroke st)
        {
            // The vertical offset swings ±0.3 with SpecialAge at a period of 2π/3, about 2.09 s.
            // The x offset is kept.
            Fix bob = Fix.Sin(st.SpecialAge * (Fix)(3)) * (Fix)(0.3);
            st.Offset = new Vec2(st.Offset.x, bob);
            Vec2 at = st.SpecialCenter + st.Offset;

            foreach (Player p in PenManager.Affected(st))
            {
                // The first player in range eats the star. The method returns at once, so only one
                // player is powered.
                if (Vec2.Distance(p.Position, at) >= st.SpecialRadius + PenManager.PlayerRadius(p)) continue;

                PenManager.PowerUp(p);
                var outline = new List<Vector2>();
                foreach (Seg seg in st.Segs)
                {
                    // The burst outline uses the WA point of every segment that is neither erased
                    // nor fill.
                    if (!seg.Erased && !seg.Fill) outline.Add(seg.WA);
                }
                PenFx.StarEaten(outline, at, p.Position);
                PenManager.Remove(st);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing and returns false until the stroke has a composite body; SpecialAge only
        /// advances once the body exists. Only the red arrow and boomerang cases can return true.
        /// </summary>
        private static bool TickSpecialBody(PenManager.Stroke st, Fix dt)
        {
            CompositeBody composite = PenManager.Composite(st);
            if (composite == null) return false;
            st.SpecialAge += dt;

            switch (st.Special)
            {
                case Special.Bowling: TickBowling(st, composite, dt); break;
                case Special.Snake: TickSnake(st, composite, dt); break;
                case Special.Shuriken: TickShuriken(st, composite, dt); break;
                case Special.RedArrow: return TickRedArrow(st, composite, dt);
                case Special.BouncyBall:
                    TickBall(st, composite);
                    break;
                case Special.Boomerang:
                    return TickBoomerang(st, composite, dt);
            }
            return false;
        }

        private static void TickBowling(PenManager.Stroke st, CompositeBody composite, Fix dt)
        {
            // Drives the ball only while its timer runs and nobody holds it.
            if (st.SpecialTime <= Fix.Zero || st.Held) return;
            st.SpecialTime -= dt;

            Vec2 v = composite.combinedBody.velocity;
            // Held at its rolling speed while the timer runs.
            Fix want = (Fix)st.SpecialSign * PenTuning.BowlingSpeed;
            // Speed changes by at most 45*dt per tick. For example, at dt 0.02 it moves 0.9 toward
            // the target, so the ball ramps up instead of snapping.
            Fix accel = (Fix)(45) * dt;
            v = new Vec2(v.x + Fix.Clamp(want - v.x, -accel, accel), v.y);
            composite.combinedBody.velocity = v;
            // The spin matches the rolling speed over the radius, with the radius floored at 0.5.
            composite.combinedBody.angularVelocity = -v.x / Fix.Max((Fix)(0.5), st.SpecialRadius);

            // Below speed 5 the ball hits nobody.
            if (Vec2.Magnitude(v) < (Fix)(5)) return;
            Fix now = Updater.SimTimePassed;
            foreach (Player p in PenManager.Everyone())
            {
                // The owner is spared for the first 0.8 s so the ball cannot strike them on
                // release.
                if (p.Id == st.Owner && st.SpecialAge < (Fix)(0.8)) continue;
                if (PenManager.pushed.TryGetValue(p.Id, out Fix until) && now < until) continue;
                if (PenManager.Riding(p, st) || !PenManager.Touching(p, st)) continue;
                // Players are knocked along the direction of travel, tilted 0.55 upward.
                PenManager.Push(p, new Vec2((Fix)(Fix.Sign(v.x)), (Fix)(0.55)),
                    PenTuning.BowlingPush, st, Ink.Red);
                DebugStrikes++;
                PenFx.Strike(p.Position, new Vec2((Fix)(Fix.Sign(v.x)), Fix.Zero));
            }
        }

        private static void TickShuriken(PenManager.Stroke st, CompositeBody composite, Fix dt)
        {
            if (st.SpecialTime <= Fix.Zero || st.Held) return;
            st.SpecialTime -= dt;

            Vec2 v = composite.combinedBody.velocity;
            Fix speed = Vec2.Magnitude(v);
            // Sticks in the board it just hit.
            if (st.SpecialAge > (Fix)(0.12))
            {
                // After 0.12 s, dropping below 55% of ShurikenSpeed or gaining a support ends the
                // flight. Because SpecialTime is then zero, the early return above skips this
                // method on later ticks.
                if (speed < PenTuning.ShurikenSpeed * (Fix)(0.55) || st.Supports.Count > 0)
                {
                    st.SpecialTime = Fix.Zero;
                    composite.combinedBody.velocity = Vec2.zero;
                    composite.combinedBody.angularVelocity = Fix.Zero;
                    composite.combinedBody.gravityScale = Fix.One;
                    PenFx.ShurikenStick(st.Pivot + st.Offset);
                    return;
                }
            }
            // Keeps the current heading unless nearly stopped, in which case it falls back to
            // SpecialDir. Speed is reset to ShurikenSpeed every tick.
            Vec2 dir = speed > (Fix)(0.5) ? v / speed : st.SpecialDir;
            composite.combinedBody.velocity = dir * PenTuning.ShurikenSpeed;
            composite.combinedBody.angularVelocity = (Fix)(24) * (Fix)st.SpecialSign;
            // Thrown shurikens cut straight across, a fallen one drops.
            composite.combinedBody.gravityScale = st.SpecialTime > Fix.Zero ? Fix.Zero : Fix.One;

            // The owner has 0.5 s of grace. There is no push window here, so Kill is tried on
            // every tick of contact, and a kill is counted only when Kill reports true.
            foreach (Player p in PenManager.Everyone())
            {
                if (p.Id == st.Owner && st.SpecialAge < (Fix)(0.5)) continue;
                if (!PenManager.Touching(p, st)) continue;
                if (PenManager.Kill(p, st.Owner))
                {
                    DebugShurikenKills++;
                    PenFx.RedKill(p.Position);
                }
            }
        }

        /// <summary>True once the arrow has shattered and started melting.</summary>
        private static bool TickRedArrow(PenManager.Stroke st, CompositeBody composite, Fix dt)
        {
            Vec2 at = st.Pivot + st.Offset;

            // Killed shatters the arrow on the next tick, even if it is held or its timer has run
            // out.
            if (st.Killed)
            {
                PenFx.Shatter(at, Ink.Red);
                PenManager.StartMelt(st, false);
                return true;
            }

            if (st.SpecialTime <= Fix.Zero || st.Held) return false;
            st.SpecialTime -= dt;

            // Flies along its own facing at a fixed speed.
            Vec2 dir = Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));
            // dir is SpecialDir combined with the stroke's Rotation by complex multiplication.
            Fix speed = Vec2.Magnitude(composite.combinedBody.velocity);
            if (st.SpecialAge > (Fix)(0.12))
            {
                // As with the shuriken, after 0.12 s a big slowdown (below half speed) or any
                // support shatters the arrow.
                if (speed < PenTuning.RedArrowSpeed * (Fix)(0.5) || st.Supports.Count > 0)
                {
                    PenFx.Shatter(at, Ink.Red);
                    PenManager.StartMelt(st, false);
                    return true;
                }
            }
            composite.combinedBody.velocity = dir * PenTuning.RedArrowSpeed;
            // Angular velocity decays by 20% each tick. Gravity stays at 0.15 while the timer runs
            // and returns to full afterwards.
            composite.combinedBody.angularVelocity = composite.combinedBody.angularVelocity * (Fix)(0.8);
            composite.combinedBody.gravityScale = st.SpecialTime > Fix.Zero ? (Fix)(0.15) : Fix.One;
            return false;
        }

        private static void TickBall(PenManager.Stroke st, CompositeBody composite)
        {
            if (st.Held) return;

            // Never drops below a minimum speed, under reduced gravity.
            Vec2 v = composite.combinedBody.velocity;
            Fix mag = Vec2.Magnitude(v);
            Fix keep = PenTuning.BallSpeed * (Fix)(0.65);
            // Speed never falls below 65% of BallSpeed. For example, with BallSpeed 10, a speed of
            // 4 is raised to 6.5. A near-stopped ball is sent straight up.
            if (mag < keep) composite.combinedBody.velocity = mag > (Fix)(0.05) ? v / mag * keep : Vec2.up * keep;
            composite.combinedBody.gravityScale = (Fix)(0.7);

            Fix now = Updater.SimTimePassed;
            foreach (Player p in PenManager.Everyone())
            {
                // The owner has 0.6 s of grace, and the push window stops repeat hits on the same
                // player.
                if (p.Id == st.Owner && st.SpecialAge < (Fix)(0.6)) continue;
                if (PenManager.pushed.TryGetValue(p.Id, out Fix until) && now < until) continue;
                if (PenManager.Riding(p, st) || !PenManager.Touching(p, st)) continue;
                PenManager.Push(p, Vec2.NormalizedSafe(composite.combinedBody.velocity) + Vec2.up *
                    (Fix)(0.4), PenTuning.BallPush, st, Ink.Red);
                DebugBallHits++;
            }
        }

        // ------------------------------------------------------- statuses -----------

        internal static IReadOnlyList<PenManager.Status> Statuses => PenManager.statuses;

        /// <summary>True while at least one player holds a status.</summary>
        internal static bool AnyStatus => PenManager.statuses.Count > 0;

        /// <summary>
        /// Linear search that returns the first record matching the id, or null.
        /// </summary>
        internal static PenManager.Status FindStatus(int playerId)
        {
            foreach (PenManager.Status s in PenManager.statuses)
            {
                if (s.PlayerId == playerId) return s;
            }
            return null;
        }

        /// <summary>
        /// Creates a record on first use. The read-only queries use FindStatus, so they never add
        /// entries.
        /// </summary>
        private static PenManager.Status StatusOf(Player p)
        {
            PenManager.Status s = PenManager.FindStatus(p.Id);
            if (s != null) return s;

            s = new PenManager.Status { PlayerId = p.Id, Player = p };
            PenManager.statuses.Add(s);
            return s;
        }

        internal static bool IsFrozen(int playerId)
        {
            // The empty check skips the search when nobody has a status.
            if (PenManager.statuses.Count == 0) return false;
            PenManager.Status s = PenManager.FindStatus(playerId);
            return s != null && s.Frozen > Fix.Zero;
        }

        internal static bool IsHypnotized(int playerId)
        {
            if (PenManager.statuses.Count == 0) return false;
            PenManager.Status s = PenManager.FindStatus(playerId);
            return s != null && s.Hypno > Fix.Zero;
        }

        internal static bool IsInverted(int playerId)
        {
            if (PenManager.statuses.Count == 0) return false;
            PenManager.Status s = PenManager.FindStatus(playerId);
            // Hangover inverts controls as well as hypno.
            return s != null && (s.Hypno > Fix.Zero || s.Hangover > Fix.Zero);
        }

        internal static bool IsPowered(int playerId)
        {
            if (PenManager.statuses.Count == 0) return false;
            PenManager.Status s = PenManager.FindStatus(playerId);
            return s != null && s.Power > Fix.Zero;
        }

        private static void Freeze(Player p)
        {
            PenManager.Status s = PenManager.StatusOf(p);
            // Immunity covers the freeze plus FreezeImmune, so a thawed player cannot be refrozen
            // until that extra time has also passed.
            if (s.Frozen > Fix.Zero || s.FreezeImmune > Fix.Zero) return;
            s.Frozen = PenTuning.FreezeTime;
            s.FreezeImmune = PenTuning.FreezeTime + PenTuning.FreezeImmune;
            PenManager.DebugFreezes++;
            PenManager.EnsureLook(s);
            PenFx.Freeze(p.Position);
        }

        private static void Hypnotize(Player p)
        {
            PenManager.Status s = PenManager.StatusOf(p);
            // Hypno immunity lasts 1.5 s beyond the hypno time.
            if (s.Hypno > Fix.Zero || s.HypnoImmune > Fix.Zero) return;
            s.Hypno = PenTuning.HypnoTime;
            s.HypnoImmune = PenTuning.HypnoTime + (Fix)(1.5);
            PenManager.DebugHypnotized++;
            PenManager.EnsureLook(s);
            PenFx.Hypnotize(p.Position);
        }

        private static void PowerUp(Player p)
        {
            PenManager.Status s = PenManager.StatusOf(p);
            // Unlike freeze and hypno, a power-up always reapplies and refills the timer. A
            // positive DebugPowerTime overrides PowerTime. Any hangover is cleared and the shield
            // is turned on.
            s.PowerFull = PenManager.DebugPowerTime > Fix.Zero ? PenManager.DebugPowerTime : PenTuning.PowerTime;
            s.Power = s.PowerFull;
            s.Hangover = Fix.Zero;
            PenManager.Shield(s, true);
            PenManager.DebugPowerUps++;
            PenManager.EnsureLook(s);
        }
    }
}
