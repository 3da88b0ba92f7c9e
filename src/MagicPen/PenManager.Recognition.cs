/*
 * Recognises finished pen strokes and runs the per-tick behaviour of the specials they become:
 * magnet-held and thrown ink, arrows, paper planes, bombs and purple bounce pads. Recognize
 * classifies the drawn path, and sometimes the closed outline, maps colour and shape to a Special,
 * fills the stroke's special fields and hands off to SetupSpecial and the effects layer. The Tick
 * methods then steer each stroke's composite rigid body and push, bounce or kill combatants.
 * Erasing is split in two: EraseAt flags segments and queues the stroke in rebuild, and
 * TickRebuilds later calls Rebuild, which bakes the pose into segment coordinates and rebuilds the
 * shape through BuildShape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.Possession;
using static MiraVia.Shared.PlayerKill;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>
        /// Finds the first segment whose body is the item its magnet gun holds, then drives the
        /// whole composite toward the gun's hold point. A pending throw is applied afterwards, so a
        /// throw wins over a hold in the same tick.
        /// </summary>
        private static void TickMagnet(Stroke st, Fix dt)
        {
            var comp = Composite(st);
            if (comp == null) return;
            MagnetGun hand = null;
            Seg grabSeg = null;
            // Comparing HeldItemRef with the body means a gun that only holds some other item does
            // not count as holding this stroke.
            foreach (var g in st.Segs)
            {
                var body = g.Body != null && !g.Body.IsDestroyed ? g.Body.body : null;
                var gun = body != null ? body.magnetGunHolder : null;
                if (gun != null && !gun.IsDestroyed && HeldItemRef(gun) == body)
                {
                    hand = gun;
                    grabSeg = g;
                    break;
                }
            }
            // The target is measured from the midpoint of the grabbed segment's world endpoints,
            // not from the stroke's pivot.
            var mid = grabSeg != null ? (grabSeg.WA + grabSeg.WB) * (Fix)0.5 : Vec2.zero;
            var to = hand != null ? heldPositionRef(hand) - mid : Vec2.zero;
            // The distance is checked per axis. For example, an offset of (250, 10) drops the hold
            // and falls into the release branch below.
            if (hand != null && (Fix.Abs(to.x) > (Fix)200 || Fix.Abs(to.y) > (Fix)200)) hand = null;
            // The dt check also keeps to / dt below from dividing by zero.
            if (hand != null && dt > Fix.Zero)
            {
                var step = (Fix)70 * dt;
                var dist = Vec2.Magnitude(to);
                // Speed is capped at 70 units per second, but close in it covers the whole gap in
                // one tick. With dt = 0.02 the step is 1.4: a gap of 5 gives 70 toward the target,
                // and a gap of 1 gives 50, landing exactly on the target.
                var v = dist > step ? to / dist * (Fix)70 : to / dt;
                comp.combinedBody.velocity = v;
                // Spin is halved on every held tick, and gravity stays off while held.
                comp.combinedBody.angularVelocity *= (Fix)0.5;
                comp.combinedBody.gravityScale = Fix.Zero;
                st.Held = true;
                DebugMagnetHolds++;
            }
            else if (st.Held)
            {
                st.Held = false;
                comp.combinedBody.gravityScale = Fix.One;
            }
            // Throw is a one-shot request. It is cleared here, so the velocity is applied on a
            // single tick only.
            if (st.Throw != Vec2.zero)
            {

                comp.combinedBody.velocity = st.Throw;
                comp.combinedBody.gravityScale = Fix.One;
                st.Throw = Vec2.zero;
                st.Held = false;
                st.ThrowTime = PenTuning.ThrowLethalTime;
                st.ThrownAge = Fix.Zero;
                // Thrown planes and arrows get their flight timer instead of the lethal-throw
                // window, because ThrowTime is zeroed for them.
                if (st.Special == Special.Plane || st.Special == Special.Arrow)
                {
                    st.SpecialTime = st.Special == Special.Plane ? PenTuning.PlaneTime : PenTuning.ArrowTime;
                    st.SpecialAge = Fix.Zero;
                    st.ThrowTime = Fix.Zero;
                }
                DebugThrows++;
            }
        }
        /// <summary>
        /// Returns early for melting or empty strokes, for strokes that already have a special, and
        /// for strokes that were removed from strokes. A closed red stroke becomes a Bomb while
        /// bombJoin is set, without any classification. Joined strokes are not classified.
        /// </summary>
        private static void Recognize(Stroke st, List<Vec2> drawn, bool joined)
        {
            if (st.State == State.Melting || st.Segs.Count == 0) return;
            if (st.Special != Special.None || !strokes.Contains(st)) return;
            ShapeInfo info = new ShapeInfo();
            Special special = Special.None;
            if (st.Color == Ink.Red && bombJoin && st.Closed) special = Special.Bomb;
            else if (!joined && !DebugNoSpecials)
            {
                info = Classify(drawn, st.Color);
                // When the drawn path is not a star and the closed outline has at least 8 points,
                // the outline is classified too. That result replaces the drawn one when it is a
                // tall, tight star and the drawing crossed itself at least 3 times, or when it is
                // a circle and the drawing, though unrecognised, wound far enough.
                if (info.Kind != InkShape.Star && st.Closed && st.Outline.Count >= 8)
                {
                    var geo = Classify(OutlinePath(st), st.Color);
                    var towerish = geo.Kind == InkShape.Star
                        && info.Crossings >= 3 && geo.TipGap <= OutlineStarGap
                        && geo.TipRatio >= OutlineStarRatio && geo.Aspect <= OutlineStarAspect;
                    var closer = geo.Kind == InkShape.Circle && info.Kind == InkShape.None
                        && Fix.Abs(info.Winding) >= OutlineCircleWinding;
                    if (towerish || closer)
                    {
                        // The outline path does not say which way the pen ended, so EndDir is kept
                        // from the drawn result.
                        geo.EndDir = info.EndDir;
                        info = geo;
                    }
                }
                DebugLastShape = info;
                // Logging happens before the None check below, so unrecognised shapes are logged
                // as well.
                special = SpecialFor(st.Color, info.Kind);
                LogShape(st, drawn, info, special);
            }
            if (special == Special.None) return;
            // For green ink with grabbed segments, LiftOut rebuilds the stroke above the
            // platforms. The centre is raised by the same height so that it still matches the
            // lifted ink.
            if (st.Color == Ink.Green && st.Segs.Exists(x => x.Grab != null && !x.Erased))
                info.Center = info.Center + Vec2.up * LiftOut(st);
            st.Special = special;
            st.SpecialAge = Fix.Zero;
            st.SpecialDir = info.Dir;
            st.SpecialCenter = info.Center;
            st.SpecialRadius = info.Radius;
            st.SpecialSign = info.Sign;
            st.SpecialPhase = 0;
            st.SpecialValue = Fix.Zero;
            // The effect points are the outline in world space when there are at least 3 of them,
            // and the drawn path otherwise. The centre is their mean, and stays zero when there
            // are no points.
            var pts = new List<Vector2>();
            var center = Vector2.zero;
            if (st.Outline.Count >= 3)
            {
                foreach (var p in st.Outline) pts.Add((Vector2)World(st, p));
            }
            else
            {
                foreach (var p in drawn) pts.Add((Vector2)World(st, p));
            }
            foreach (var p in pts) center += p;
            if (pts.Count > 0) center /= pts.Count;
            SetupSpecial(st, info, drawn);
            // SetupSpecial can remove the stroke or start it melting; in that case no recognition
            // effect is played.
            if (!strokes.Contains(st) || st.State == State.Melting) return;
            // The special direction is rotated into world space by the stroke's current rotation
            // through complex multiplication.
            PenFx.Recognize(pts, center, st.Color, st.Special,
                (Vector2)Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation)));
            st.Look?.OnSpecial();
        }
        private static void LogShape(Stroke st, List<Vec2> drawn, ShapeInfo shape, Special kind)
        {
            // Writes one log line with the colour, the shape, the resulting special, the shape
            // metrics and every path point. The capacity is a rough guess of 64 characters plus 10
            // per point.
            var sb = new StringBuilder(64 + drawn.Count * 10);
            sb.Append("Kalem cizimi: ").Append(st.Color).Append(' ').Append(shape.Kind)
              .Append(" -> ").Append(kind)
              .Append(" (kapali ").Append(shape.Closed ? 1 : 0)
              .Append(", uc ").Append(shape.Tips).Append(", kose ").Append(shape.Corners)
              .Append(", donus ").Append(((float)shape.Turning).ToString("0.0", CultureInfo.InvariantCulture))
              .Append('/').Append(((float)shape.AbsTurning).ToString("0.0", CultureInfo.InvariantCulture))
              .Append(", kesisme ").Append(shape.Crossings)
              .Append(") yol:");
            // Invariant culture and one decimal keep the separator a dot on any system locale, so
            // the logged paths can be parsed the same way everywhere.
            foreach (var p in drawn)
                sb.Append(' ').Append(((float)p.x).ToString("0.0", CultureInfo.InvariantCulture))
                  .Append(',').Append(((float)p.y).ToString("0.0", CultureInfo.InvariantCulture));
            Plugin.Log?.LogInfo(sb.ToString());
        }
        /// <summary>
        /// Uses a copy of the recorded Drawn points while at least two exist and nothing has been
        /// erased. Otherwise it chains the start points of the surviving non-fill segments and adds
        /// the last segment's end. The result is empty when no segment survives.
        /// </summary>
        private static List<Vec2> PathPoints(Stroke st)
        {
            if (st.Drawn.Count >= 2 && !st.Segs.Exists(x => x.Erased))
                return new List<Vec2>(st.Drawn);
            var pts = new List<Vec2>();
            Seg last = null;
            foreach (var sg in st.Segs)
            {
                if (sg.Erased || sg.Fill) continue;
                pts.Add(sg.A);
                last = sg;
            }
            if (last != null) pts.Add(last.B);
            return pts;
        }
        /// <summary>
        /// Measures how far the grabbed segments sit inside platforms. Each endpoint and midpoint
        /// that overlaps a platform casts a ray upward, and the largest positive hit is kept. It
        /// then tears down the stroke and rebuilds it that much higher as falling ink. The return
        /// value is the lift, which is at least Half + 0.1 even when nothing overlapped.
        /// </summary>
        private static Fix LiftOut(Stroke st)
        {
            CachePlatforms();
            var best = Fix.Zero;
            Fix n = default, hit = default;
            foreach (var seg in st.Segs)
            {
                if (seg.Grab == null || seg.Erased) continue;
                foreach (var p in new[] { seg.WA, seg.WB, (seg.WA + seg.WB) * (Fix)0.5 })
                foreach (var pl in plats)
                {
                    if (!pl.Col.OverlapPoint(p)) continue;
                    if (!Raycast.RayCastRoundedRect(p, Vec2.up, pl.Col, ref n, ref hit) || hit <= Fix.Zero) continue;
                    best = Fix.Max(best, hit);
                }
            }
            // For example, if the deepest hit is 0.8, the ink moves up by 0.8 + Half + 0.1, so it
            // clears the platform with a small margin.
            best += PenTuning.Half + (Fix)0.1;
            StopRigidBody(st);
            foreach (var g in st.Grabs)
            {
                // Grabs with a non-zero Shift are handed to returning before the list is cleared.
                // The others are simply dropped.
                if (g.Shift != Vec2.zero) returning.Add(g);
            }
            st.Grabs.Clear();
            // The loop runs backwards so that RemoveAt does not skip the next segment.
            for (int i = st.Segs.Count - 1; i >= 0; i--)
            {
                var seg = st.Segs[i];
                DestroyBody(seg);
                if (seg.Fill || seg.Erased)
                {

                    st.Segs.RemoveAt(i);
                    continue;
                }
                // World still reads the old Offset and Rotation here. They are reset only after
                // this loop, so the order matters.
                seg.A = World(st, seg.A) + Vec2.up * best;
                seg.B = World(st, seg.B) + Vec2.up * best;
                seg.Grab = null;
            }
            st.Offset = Vec2.zero;
            st.Rotation = Fix.Zero;
            // Every piece produced by BuildShape falls as its own rigid body, with the age, life
            // and owner of the source stroke.
            foreach (var nst in BuildShape(st, false))
            {
                foreach (var seg in nst.Segs)
                {
                    if (seg.Body == null && seg.Grab == null && !seg.Erased)
                        seg.Body = MakeBody(seg);
                }
                StartRigidBody(nst);
                nst.State = State.Falling;
                nst.Age = st.Age;
                nst.Life = st.Life;
                nst.Owner = st.Owner;
                nst.Look?.OnFinish();
            }
            DebugLiftOuts++;
            return best;
        }
        /// <summary>
        /// Differs from PathPoints in two ways: it never uses the recorded Drawn list, and it also
        /// skips grabbed segments, so only free ink is checked.
        /// </summary>
        private static List<Vec2> DrawnPoints(Stroke st)
        {
            var pts = new List<Vec2>();
            Seg last = null;
            foreach (var sg in st.Segs)
            {
                if (sg.Erased || sg.Fill || sg.Grab != null) continue;
                pts.Add(sg.A);
                last = sg;
            }
            if (last != null) pts.Add(last.B);
            return pts;
        }
        internal static bool DetectArrow(Stroke st, out Vec2 dir) => DetectArrow(DrawnPoints(st), out dir);

        internal static bool DetectPlane(Stroke st, out Vec2 nose) => DetectPlane(DrawnPoints(st), out nose);
        /// <summary>
        /// Brings an angle into the range [-π, π] by whole turns. For example, 4 becomes 4 − 2π ≈
        /// −2.28. The loops handle any number of extra turns.
        /// </summary>
        private static Fix WrapAngle(Fix a)
        {
            while (a > Fix.Pi) a -= Fix.PiTimes2;
            while (a < -Fix.Pi) a += Fix.PiTimes2;
            return a;
        }

        /// <summary>
        /// Does nothing once the flight timer has run out. The timer keeps counting while the arrow
        /// is held, but thrust and pushing happen only when it is free.
        /// </summary>
        private static void TickArrow(Stroke st, Fix dt)
        {
            if (st.SpecialTime <= Fix.Zero) return;
            var comp = Composite(st);
            if (comp == null) return;
            st.SpecialTime -= dt;
            st.SpecialAge += dt;
            if (st.Held) return;
            var dir = Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));
            var v = comp.combinedBody.velocity;
            var along = Vec2.Dot(v, dir);
            // Thrust adds at most ArrowAccel·dt, and never more than the missing speed. For
            // example, if the arrow is 1 below ArrowSpeed and the step is 3, only 1 is added, so
            // it never overshoots.
            if (along < PenTuning.ArrowSpeed)
                v += dir * Fix.Min(PenTuning.ArrowAccel * dt, PenTuning.ArrowSpeed - along);
            comp.combinedBody.velocity = v;
            comp.combinedBody.angularVelocity *= (Fix)0.8;
            // The timer has already been decremented, so on the tick it reaches zero gravity
            // returns to full.
            comp.combinedBody.gravityScale = st.SpecialTime > Fix.Zero ? (Fix)0.35 : Fix.One;
            PushTouching(st, dir);
        }

        /// <summary>
        /// Returns true when the plane has crumpled and started melting.
        /// </summary>
        private static bool TickPlane(Stroke st, Fix dt)
        {
            var comp = Composite(st);
            if (comp == null) return false;
            st.SpecialAge += dt;
            st.SpecialTime -= dt;
            var dir = Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation));

            // Velocity is blended toward the nose heading times PlaneSpeed, plus a sink of 1.5
            // with a ±1.2 sine wobble. The blend factor is 3·dt, capped at 1; with dt = 0.02, each
            // tick closes 6% of the gap.
            if (!st.Held)
            {
                var wobble = Fix.Sin(st.SpecialAge * (Fix)5f) * (Fix)1.2;
                var target = dir * PenTuning.PlaneSpeed + new Vec2(Fix.Zero, wobble - (Fix)1.5);
                var g = Fix.Min(Fix.One, (Fix)3f * dt);
                comp.combinedBody.velocity += (target - comp.combinedBody.velocity) * g;
                comp.combinedBody.gravityScale = (Fix)0.12;
                var vel = comp.combinedBody.velocity;
                // Only above speed 2 (squared speed 4), the nose is turned toward the velocity at
                // six times the angle error, clamped to ±8.
                if (Vec2.SqrMagnitude(vel) > (Fix)4f)
                {
                    var desired = WrapAngle(Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(vel)) - Vec2.NormalizedVectorAngle(dir));
                    comp.combinedBody.angularVelocity = Fix.Clamp(desired * (Fix)6f, (Fix)(-8f), (Fix)8f);
                }
            }
            // The first combatant that touches the plane is pushed and the plane crumples. At most
            // one hit happens per tick. The owner is ignored for the first half second after
            // launch, and players riding the plane are never hit.
            foreach (var p in MiraVia.Abilities.Possession.ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive) continue;
                if (p.Id == st.Owner && st.SpecialAge < (Fix)0.5) continue;
                if (Riding(p, st)) continue;
                if (!Touching(p, st)) continue;
                Push(p, dir + Vec2.up * (Fix)0.3, PenTuning.PushSpeed, st);
                Crumple(st);
                return true;
            }
            var speed = Vec2.Magnitude(comp.combinedBody.velocity);
            // Besides running out of time, after 0.35 s the plane also crumples when it is slower
            // than 35% of PlaneSpeed or is resting on supports.
            if (st.SpecialTime <= Fix.Zero ||
                (st.SpecialAge > (Fix)0.35 && (speed < PenTuning.PlaneSpeed * (Fix)0.35 || st.Supports.Count > 0)))
            {
                Crumple(st);
                return true;
            }
            return false;
        }

        private static void Crumple(Stroke st)
        {
            DebugCrumples++;
            PenFx.PaperCrumple((Vector2)(st.Pivot + st.Offset), st.Color);
            StartMelt(st, false);
        }
        /// <summary>
        /// Returns true on the tick the fuse runs out and the bomb explodes.
        /// </summary>
        private static bool TickBomb(Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            st.SpecialAge += dt;
            if (st.SpecialTime > Fix.Zero) return false;
            Explode(st);
            return true;
        }

        /// <summary>
        /// The centre is the mean of the outline in world space, or of the segment midpoints when
        /// there is no outline. With neither, the stroke is just removed. Owner, id and colour are
        /// copied before Remove because they are still needed after the stroke is gone.
        /// </summary>
        private static void Explode(Stroke st)
        {
            var center = Vec2.zero;
            int n = 0;
            foreach (var p in st.Outline) { center += World(st, p); n++; }
            if (n == 0)
            {
                foreach (var s in st.Segs) { center += (s.WA + s.WB) * (Fix)0.5; n++; }
            }
            if (n == 0) { Remove(st); return; }
            center /= (Fix)n;
            var area = st.Outline.Count >= 3 ? Fix.Abs(Area(st.Outline)) : Fix.One;
            // The radius grows with the square root of the outline area. An area of 1 is used when
            // the outline has fewer than 3 points, and the result is clamped between 2 and
            // BombMaxRadius.
            var radius = Fix.Clamp(PenTuning.BombBase + Fix.Sqrt(area) * PenTuning.BombPerSize,
                (Fix)2, PenTuning.BombMaxRadius);
            DebugBombs++;
            DebugLastBombRadius = radius;
            var owner = st.Owner;
            var seed = st.Id;
            var color = st.Color;
            Remove(st);
            // Combatants inside the radius are killed. Those out to 1.7 times the radius are
            // pushed outward, at 1.6·PushSpeed at the radius falling to 0.6·PushSpeed at the outer
            // edge. Since dist ≥ radius ≥ 2 here, the division is safe.
            foreach (var p in MiraVia.Abilities.Possession.ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive) continue;
                var d = p.Position - center;
                var dist = Vec2.Magnitude(d);
                if (dist < radius)
                {
                    if (Kill(p, owner)) DebugBombKills++;
                }
                else if (dist < radius * (Fix)1.7)
                {
                    Push(p, d / dist + Vec2.up * (Fix)0.3, PenTuning.PushSpeed * (Fix)0.6 + PenTuning.PushSpeed * (radius * (Fix)1.7 - dist) / (radius * (Fix)0.7), null, Ink.Red);
                }
            }
            EraseAround(center, radius, true);
            // Live green strokes within twice the radius are shoved away from the centre. The
            // added speed scales with (2r − dist) / r, then ClampSpeed limits it. A stroke exactly
            // at the centre is skipped to avoid dividing by zero.
            foreach (var other in strokes)
            {
                if (other.Color != Ink.Green || other.State == State.Melting) continue;
                var c = Composite(other);
                if (c == null) continue;
                var d = other.Pivot + other.Offset - center;
                var dist = Vec2.Magnitude(d);
                if (dist >= radius * (Fix)2 || dist <= Fix.Zero) continue;
                c.combinedBody.velocity += d / dist * PenTuning.PushSpeed * (radius * (Fix)2 - dist) / radius;
                ClampSpeed(c);
            }
            // There are three drops per unit of radius, clamped to 6–24; for example, a radius of
            // 4 gives 12. Angles are evenly spaced, and the jitter and speed come from Hash01
            // seeded by the stroke id and drop index, so a given bomb always sprays the same way.
            int drips = (int)(long)Fix.Clamp(radius * (Fix)3, (Fix)6, (Fix)24);
            for (int i = 0; i < drips; i++)
            {
                var a = Fix.PiTimes2 * (Fix)i / (Fix)drips + Hash01(seed, i, 7) * (Fix)0.4;
                var dir = new Vec2(a);
                var force = radius * ((Fix)1.6 + Hash01(seed, i, 8) * (Fix)1.4);
                drops.Add(new Drop { Id = nextId++, Pos = center + dir * (Fix)0.5, Vel = dir * force + Vec2.up * (Fix)3, Color = color });
            }
            DropLook.Ensure();
            PenFx.InkExplosion((Vector2)center, (float)radius, color);
        }

        /// <summary>
        /// When no live purple stroke exists, the cooldown map is cleared and nothing else happens.
        /// Otherwise each grounded combatant standing on an unfrozen purple stroke with an outline
        /// is ungrounded and bounced, unless its rest time has not yet passed.
        /// </summary>
        private static void TickBounces()
        {
            bool any = false;
            foreach (var st in strokes)
            {
                if (st.Color != Ink.Purple || st.State == State.Melting) continue;
                any = true;
                break;
            }
            if (!any) { if (bounced.Count > 0) bounced.Clear(); return; }
            var now = Updater.SimTimePassed;
            foreach (var p in MiraVia.Abilities.Possession.ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive) continue;
                var slime = SlimeOf(p); if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy) continue;
                var phys = slime.playerPhysics; var body = slime.body;
                if (phys == null || body == null) continue;
                if (!phys.IsGrounded()) continue;
                var st = SegOf(phys.getAttachedGround())?.Stroke;
                if (st == null || st.Color != Ink.Purple || st.State == State.Melting || st.Outline.Count < 3 || st.Frozen) continue;
                if (bounced.TryGetValue(p.Id, out var rest) && now < rest) continue;
                var n = SurfaceNormalAt(st, phys.LocalPlatformPos, phys.radius);
                // carry keeps half of the player's ground speed along the surface, so a running
                // player keeps some momentum through the bounce.
                var carry = Vec2.MulByNegI(n) * phys.groundedSpeed;
                phys.UnGround(true, false);
                // A launcher sets external velocity along its rotated direction, tilted by 0.55 of
                // the normal, and clears self-imposed velocity. It also lifts the body an extra
                // 0.3 off the surface.
                if (st.Special == Special.Launcher)
                {
                    var dir = Vec2.NormalizedSafe(Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation)) + n * (Fix)0.55);
                    body.selfImposedVelocity = Vec2.zero;
                    body.externalVelocity = dir * PenTuning.LauncherSpeed;
                    body.position = body.position + n * (Fix)0.3;
                    DebugLaunches++;
                }
                else
                {
                    var up = st.Special == Special.SuperSpring ? PenTuning.SuperSpringSpeed : PenTuning.BounceSpeed;
                    body.selfImposedVelocity = n * up + carry * (Fix)0.5;
                    body.externalVelocity = st.Special == Special.SuperSpring
                        ? n * PenTuning.SuperSpringPush : Vec2.zero;
                    if (st.Special == Special.SuperSpring) DebugSuperBounces++;
                }
                // Every bounce nudges the body 0.12 along the normal, and the rest time stops the
                // same contact from triggering again on the next tick.
                body.position = body.position + n * (Fix)0.12;
                bounced[p.Id] = now + PenTuning.BounceRest;
                DebugBounces++;
                // The effect point is the player's contact point: the body position moved back one
                // radius against the normal.
                var at = (Vector2)(body.position - n * phys.radius);
                st.Look?.OnBounce(at);
                PenFx.Bounce(at, st.Special == Special.Launcher ? (Vector2)Vec2.NormalizedSafe(body.externalVelocity) : (Vector2)n, st.Special);
                SignPlayer(p, st);
            }
        }

        private static bool Riding(Player p, Stroke st)
        {
            var phys = SlimeOf(p)?.playerPhysics;
            // True only while the player is grounded on a segment that belongs to this very
            // stroke.
            return phys != null && phys.IsGrounded() && SegOf(phys.getAttachedGround())?.Stroke == st;
        }

        private static bool Touching(Player p, Stroke st)
        {
            var phys = SlimeOf(p)?.playerPhysics;
            // Falls back to BodyRadius times the player's scale when there is no physics
            // component. The 0.95 factor means grazing contact does not count.
            var r = phys != null ? phys.radius : PenTuning.BodyRadius * p.Scale;
            var probe = p.Position;
            return Overlap(st, probe, r * (Fix)0.95, out _, out _);
        }

        private static void PushTouching(Stroke st, Vec2 dir)
        {
            foreach (var p in MiraVia.Abilities.Possession.ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive) continue;
                if (p.Id == st.Owner && st.SpecialAge < (Fix)0.5) continue;
                if (Riding(p, st)) continue;
                // Skips players still inside the 0.4 s cooldown that Push records.
                if (pushed.TryGetValue(p.Id, out var rest) && Updater.SimTimePassed < rest) continue;
                if (!Touching(p, st)) continue;
                Push(p, dir + Vec2.up * (Fix)0.35, PenTuning.PushSpeed, st);
            }
        }
        /// <summary>
        /// Returns false, with no effect, when the slime is missing, destroyed or inactive, or has
        /// no physics or body. External velocity is replaced, not added to. Without a source
        /// stroke, the effect uses the fx colour and no sign is recorded.
        /// </summary>
        internal static bool Push(Player p, Vec2 dir, Fix speed, Stroke by, Ink fx = Ink.Red)
        {
            var slime = SlimeOf(p);
            if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy) return false;
            var phys = slime.playerPhysics;
            var body = slime.body;
            if (phys == null || body == null) return false;
            if (phys.IsGrounded()) phys.UnGround(true, false);
            var d = Vec2.NormalizedSafe(dir);
            body.externalVelocity = d * speed;
            pushed[p.Id] = Updater.SimTimePassed + (Fix)0.4;
            DebugPushes++;
            PenFx.Push((Vector2)p.Position, (Vector2)d, by != null ? by.Color : fx);
            if (by != null) SignPlayer(p, by);
            return true;
        }
        /// <summary>
        /// Walks strokes backwards because Erase can remove strokes from the list. The index guard
        /// covers a call that removed more than one. The session's own current stroke is never
        /// erased.
        /// </summary>
        private static bool EraseAt(Session s, Vec2 at)
        {
            bool any = false;
            var radius = PenTuning.EraserRadius;
            var Refund = new Fix[4];
            for (int si = strokes.Count - 1; si >= 0; si--)
            {
                if (si >= strokes.Count) continue; 
                var st = strokes[si];
                if (st.State == State.Melting) continue;

                if (st == s.Current) continue;
                bool affected = false;
                for (int i = 0; i < st.Segs.Count; i++) 
                {
                    var sg = st.Segs[i];
                    if (sg.Erased || sg.Fill) continue;
                    // The hit test widens the eraser by the segment's thickness.
                    var dist = radius + sg.Thickness;
                    if (SegDistSq(at, sg.WA, sg.WB) < dist * dist)
                    {
                        var mid = (sg.WA + sg.WB) * (Fix)0.5;
                        PenFx.EraseCrumbs((Vector2)mid, st.Color);
                        DebugErased++;
                        affected = true; 
                        // The refund is collected per ink colour. Each segment counts at least
                        // half a Step, so very short segments still return something.
                        Refund[(int)st.Color] += Fix.Max(Vec2.Distance(sg.A, sg.B), PenTuning.Step * (Fix)0.5) * PenTuning.EraseRefund;
                        // A stroke still being drawn loses the segment at once. Finished strokes
                        // only flag it and drop its body, and are rebuilt later through the
                        // rebuild queue.
                        if (st.State == State.Drawing) 
                        {
                            Erase(sg, false); 
                            if (!strokes.Contains(st)) break; 
                        }
                        else 
                        {
                            sg.Erased = true; 
                            DestroyBody(sg); 
                        }
                    }
                }
                if (affected && st.State != State.Drawing && strokes.Contains(st))
                {
                    st.ErasedTick = tick;
                    st.Look?.Dirty();
                    if (!rebuild.Contains(st)) rebuild.Add(st);
                }
                any |= affected;
            }

            for (int i = puddles.Count - 1; i >= 0; i--) 
            {
                var pd = puddles[i];
                // A puddle counts as hit within the eraser radius plus half of PuddleHalf times
                // its size.
                var dist = radius + PenTuning.PuddleHalf * pd.Size * (Fix)0.5;
                if (Vec2.SqrMagnitude(pd.Pos - at) < dist * dist)
                {
                    PenFx.EraseCrumbs((Vector2)pd.Pos, pd.Color);
                    RemovePuddle(pd, false); 
                    DebugErased++;
                    any = true;
                }
            }
            for (int i = 0; i < 4; i++) 
            {
                if (Refund[i] <= Fix.Zero) continue;
                var was = s.Tanks[i];
                // Tanks never go above TankOf. For example, with a tank of 10 holding 9.5, a
                // refund of 2 fills it to 10, and only 0.5 counts as refunded.
                s.Tanks[i] = Fix.Min(PenTuning.TankOf((Ink)i), was + Refund[i]); 
                var back = s.Tanks[i] - was; 
                s.Refunded += back;
                DebugRefunded += back;
                if (back > Fix.Zero) s.Look?.OnRefund((Vector2)at, back, (Ink)i);
            }
            return any;
        }

        /// <summary>
        /// Entries whose stroke was removed, is melting or is being drawn again are dropped. A
        /// stroke erased on this very tick waits until tick is a multiple of EraseRebuildTicks, so
        /// continuous erasing causes fewer rebuilds. Once a tick passes without new erasing, the
        /// stroke rebuilds on the next pass.
        /// </summary>
        private static void TickRebuilds() 
        {
            for (int i = rebuild.Count - 1; i >= 0; i--)
            {
                var st = rebuild[i];
                if (!strokes.Contains(st) || st.State == State.Melting || st.State == State.Drawing) { rebuild.RemoveAt(i); continue; }
                if (st.ErasedTick == tick && (tick % PenTuning.EraseRebuildTicks) != 0) continue; 
                rebuild.RemoveAt(i);
                Rebuild(st);
            }
        }

        private static void Rebuild(Stroke st)
        {
            DebugRebuilds++;
            var comp = Composite(st);
            // Velocity is read before StopRigidBody so that falling grass pieces can keep it.
            var vel = comp != null ? comp.combinedBody.velocity : Vec2.zero;
            // The pose is baked into the segment coordinates only when the stroke has actually
            // moved or turned.
            var posed = st.Offset != Vec2.zero || st.Rotation != Fix.Zero;
            StopRigidBody(st); 

            for (int i = st.Segs.Count - 1; i >= 0; i--)
            {
                var sg = st.Segs[i];
                if (sg.Erased || sg.Fill) { DestroyBody(sg); st.Segs.RemoveAt(i); continue; }
                if (posed)
                {
                    var a = World(st, sg.A);
                    var b = World(st, sg.B);
                    sg.A = a;
                    sg.B = b;
                }
            }
            if (posed)
            {
                st.Offset = Vec2.zero;
                st.Rotation = Fix.Zero;
            }
            // A stroke with no ink left is removed. A ghost stroke ends its special and melts
            // instead of being rebuilt.
            if (st.Segs.Count == 0) { Remove(st); return; }
            if (st.Ghost) { EndSpecial(st); StartMelt(st, false); return; }
            EndSpecial(st);
            st.Special = Special.None;
            st.ThrowTime = Fix.Zero;
            // BuildShape may split the remaining ink into several strokes. Only grass or frozen
            // pieces get per-segment bodies, grass keeps the old velocity and falls, and
            // everything else stays Solid.
            foreach (var nstroke in BuildShape(st, false)) 
            {
                nstroke.Age = st.Age;
                nstroke.Life = st.Life; 
                nstroke.Owner = st.Owner;
                nstroke.Frozen = st.Frozen;
                var grass = nstroke.Color == Ink.Green && !nstroke.Frozen;
                foreach (var sg in nstroke.Segs)
                    if (sg.Body == null && sg.Grab == null && !sg.Erased)
                        if (grass || nstroke.Frozen) sg.Body = MakeBody(sg);
                StartRigidBody(nstroke);
                nstroke.State = grass ? State.Falling : State.Solid; 
                var nc = grass ? Composite(nstroke) : null;
                if (nc != null) nc.combinedBody.velocity = vel;
                nstroke.Look?.OnFinish();
            }
        }

        /// <summary>
        /// A read-only view of the shared signs list.
        /// </summary>
        internal static IReadOnlyList<Sign> Signs => signs;
        internal static bool AnySigns => signs.Count > 0;
    }
}
