/*
 * Runs the physics side of pen strokes. StartRigidBody turns a stroke into a rigid body by
 * spawning a hidden Boulder anchor at the stroke's area-weighted centre and attaching one box to
 * its composite for each run of collinear segments. Each tick, TickRigidBody copies the anchor's
 * position and rotation back into the stroke's Offset and Rotation, then handles falling, landing,
 * crushing, special forms, platform grabs and melting. StopRigidBody undoes those links in order
 * and destroys the anchor. BuildShape rasterises a stroke, splits it into one stroke per enclosed
 * region and passes each region to ApplyMask, while the static bodies map, keyed by physics
 * instance id, lets IsInkBody tell ink anchors from other bodies.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>
        /// Per-tick update for a stroke that owns an anchor, with dt as the step length. The
        /// anchor's pose is read first, so crushing, specials, landing and water checks all see
        /// this tick's position; specials that return true end the tick before the landing and grab
        /// logic runs.
        /// </summary>
        private static void TickRigidBody(PenManager.Stroke st, BoplFixedMath.Fix dt)
        {
            Boulder anchor = st.Anchor;
            // A missing or destroyed anchor sends the stroke to melting, and nothing else runs
            // this tick.
            if (anchor == null || anchor.IsDestroyed)
            {
                StartMelt(st, false);
                return;
            }
            anchor.Hold();
            TickMagnet(st, dt);
            // The previous offset is kept so this tick's drop can be added to FallDistance. For
            // example, a y offset going from 3.0 to 2.4 adds 0.6, while any contact with a support
            // resets the distance to zero.
            Vec2 lastOffset = st.Offset;
            st.Offset = anchor.body.position - st.Pivot;
            st.Rotation = anchor.body.rotation;
            // Only downward motion counts: a vertical velocity of -5 gives a FallSpeed of 5, and
            // any upward velocity gives 0.
            st.FallSpeed = Fix.Max(Fix.Zero, -anchor.body.velocity.y);
            if (st.Supports.Count > 0)
            {
                st.FallDistance = Fix.Zero;
            }
            else if (lastOffset.y > st.Offset.y)
            {
                st.FallDistance += lastOffset.y - st.Offset.y;
            }
            // Segments that have their own body are re-pinned after the new pose is stored, so
            // they follow this tick's offset and rotation.
            foreach (PenManager.Seg seg in st.Segs)
            {
                if (seg.Body != null)
                {
                    PinSeg(seg);
                }
            }
            // Crushing needs green ink falling faster than CrushSpeed after dropping at least
            // CrushFall. Planes and shurikens never crush, and a boomerang crushes only once its
            // SpecialTime is zero or below.
            if (st.Color == Ink.Green && st.FallSpeed > PenTuning.CrushSpeed && st.FallDistance >= PenTuning.CrushFall && st.Special != Special.Plane && st.Special != Special.Shuriken)
            {
                if (st.Special != Special.Boomerang || !(st.SpecialTime > Fix.Zero))
                {
                    Crush(st);
                }
            }
            // TickThrow runs for every stroke. An arrow takes its own path, while a plane or any
            // other special may return true to stop the rest of this tick.
            TickThrow(st, dt);
            if (st.Special == Special.Arrow)
            {
                TickArrow(st, dt);
            }
            else
            {
                if (st.Special == Special.Plane && TickPlane(st, dt))
                {
                    return;
                }
                if (st.Special != Special.None && TickSpecialBody(st, dt))
                {
                    return;
                }
            }
            // && binds tighter than ||, so a stroke counts as supported when it touches a support,
            // or when it is older than 0.3 and moving vertically slower than 0.3 either way, which
            // covers resting without a recorded contact.
            bool supported = st.Supports.Count > 0 || st.Age > (Fix)0.3 && Fix.Abs(anchor.body.velocity.y) < (Fix)0.3;
            if (supported)
            {
                st.FallDistance = Fix.Zero;
            }
            // SupportTime is a 0.15 grace window: it refills while supported and counts down by dt
            // otherwise. With dt 0.05, three unsupported ticks pass before it reaches zero, so
            // brief contact losses don't count as falling.
            st.SupportTime = supported ? (Fix)0.15 : Fix.Max(Fix.Zero, st.SupportTime - dt);
            bool landed = st.SupportTime > Fix.Zero && Fix.Abs(anchor.body.velocity.y) < (Fix)2;
            // Landing effects fire only on the Falling to Landed transition, so once per landing
            // rather than every resting tick.
            if (landed && st.State == PenManager.State.Falling)
            {
                DebugLandings++;
                st.Look?.OnLand((float)st.FallSpeed);
                PenSounds.Land((float)st.FallSpeed);
            }
            st.State = landed ? PenManager.State.Landed : PenManager.State.Falling;
            // Each support becomes a grab at most once, and only if it is live, is not itself ink,
            // and carries an AnimateVelocity whose home is movable. Grabs are never removed here.
            foreach (StickyRoundedRectangle platform in st.Supports)
            {
                if (platform == null || platform.IsDestroyed || IsInk(platform.rr.GetPhysicsParent().instanceId))
                {
                    continue;
                }
                if (st.Grabs.Exists(g => g.Platform == platform))
                {
                    continue;
                }
                AnimateVelocity av = platform.GetComponent<AnimateVelocity>();
                if (av != null && av.HomeIsMovable)
                {
                    st.Grabs.Add(new PenManager.Grab { Platform = platform, Av = av });
                    DebugGrabs++;
                }
            }
            foreach (PenManager.Grab grab in st.Grabs)
            {
                // A platform still under the stroke is pushed down by mass times 0.1, capped at
                // MaxSink; a mass of 3 gives 0.3 if MaxSink is larger. A platform no longer under
                // the stroke gets a target of zero, so it drifts back up.
                Fix sink = st.Supports.Contains(grab.Platform) ? Fix.Min(PenTuning.MaxSink, st.Mass * (Fix)0.1) : Fix.Zero;
                if (sink > Fix.Zero && HasWater && grab.Av != null)
                {
                    // Room is the distance from the platform's current shifted home height down to
                    // the water line plus SinkWaterGap. The sink is clamped to between zero and
                    // room, so a platform never sinks past that line.
                    Fix room = grab.Av.HomePosition.y - grab.Shift.y - (SceneBounds.WaterHeight + PenTuning.SinkWaterGap);
                    sink = Fix.Clamp(sink, Fix.Zero, Fix.Max(Fix.Zero, room));
                }
                // The shift moves toward its target by at most 4 units per second. With dt 0.02
                // the step is 0.08, so a remaining gap of 0.3 closes by 0.08 along its direction,
                // and a gap of 0.05 closes at once.
                Vec2 delta = Vec2.down * sink - grab.Shift;
                Fix distance = Vec2.Magnitude(delta);
                Fix step = (Fix)4 * dt;
                MoveGrab(grab, distance <= step ? delta : delta / distance * step);
            }
            // If any segment that is not erased has an endpoint below the water line, the whole
            // stroke melts at once and the tick ends.
            if (HasWater)
            {
                foreach (PenManager.Seg seg in st.Segs)
                {
                    if (!seg.Erased && Fix.Min(seg.WA.y, seg.WB.y) < SceneBounds.WaterHeight)
                    {
                        DebugWaterMelts++;
                        StartMelt(st, true);
                        return;
                    }
                }
            }
            // A stroke that has fallen more than 200 units below where it was drawn also melts.
            if (st.Offset.y < (Fix)(-200))
            {
                StartMelt(st, true);
            }
        }

        /// <summary>
        /// Undoes StartRigidBody. The composite is found while the anchor hitbox is still alive,
        /// each mass box is unlinked from the composite and destroyed, every remaining box and
        /// circle id in the composite is unlinked, attached objects are dropped, and the anchor is
        /// unregistered and destroyed. Anchor is set to null at the end, so a second call returns
        /// at once.
        /// </summary>
        private static void StopRigidBody(PenManager.Stroke st)
        {
            Boulder anchor = st.Anchor;
            if (anchor == null)
            {
                return;
            }
            DetPhysics physics = DetPhysics.Get();
            CompositeBody composite = null;
            if (PhysicsUtil.IsAlive(anchor.hitbox))
            {
                // The composite is reached through the anchor's rounded-rect physics entry. It is
                // only looked up when the hitbox is still alive.
                composite = physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(anchor.hitbox.GetPhysicsParent().instanceId)].compositeParent;
            }
            if (composite != null)
            {
                InkComposites.Remove(composite);
            }
            // Mass boxes are removed from bodies and their compositeParent is cleared before they
            // are destroyed.
            foreach (DPhysicsBox box in st.PhysicsBoxes)
            {
                if (box == null || box.IsDestroyed)
                {
                    continue;
                }
                int id = box.GetPhysicsParent().instanceId;
                bodies.Remove(id);
                if (physics.boxes.ContainsParent(id))
                {
                    physics.boxes.physicsBodies[physics.boxes.ColliderIndex(id)].compositeParent = null;
                }
                Updater.DestroyFix(box.gameObject);
            }
            if (composite != null)
            {
                // This pass also clears compositeParent on any box or circle the composite still
                // lists that is not in st.PhysicsBoxes.
                foreach (int id in composite.boxIds)
                {
                    if (physics.boxes.ContainsParent(id))
                    {
                        physics.boxes.physicsBodies[physics.boxes.ColliderIndex(id)].compositeParent = null;
                    }
                }
                foreach (int id in composite.circleIds)
                {
                    if (physics.circles.ContainsParent(id))
                    {
                        physics.circles.physicsBodies[physics.circles.ColliderIndex(id)].compositeParent = null;
                    }
                }
            }
            DropAttached(st);
            int anchorId = anchor.hitbox.GetPhysicsParent().instanceId;
            bodies.Remove(anchorId);
            if (physics.roundedRects.ContainsParent(anchorId))
            {
                physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(anchorId)].compositeParent = null;
            }
            // The composite is reset only after every member's parent link has been cleared.
            composite?.Reset();
            if (!anchor.IsDestroyed)
            {
                Updater.DestroyFix(anchor.gameObject);
            }
            st.PhysicsBoxes.Clear();
            st.Anchor = null;
        }

        internal static PenManager.Stroke SpikeStroke;
        internal static bool SuppressInkForce;
        private const int RasterMaxCells = 220000;
        /// <summary>
        /// Event counters. Within this file, DebugLandings, DebugGrabs, DebugWaterMelts,
        /// DebugIgnites, DebugControls and DebugHoverTicks are raised at the points where those
        /// events happen.
        /// </summary>
        internal static int DebugItemRejects;
        internal static int DebugItemsPlaced;
        internal static int DebugEngineMelts;
        private static int tick;
        internal static int DebugSessions;
        internal static int DebugSegments;
        internal static int DebugBlocked;
        internal static int DebugInside;
        internal static int DebugCycles;
        internal static int DebugCancels;
        internal static int DebugRedKills;
        internal static int DebugRedTouches;
        internal static int DebugCrushes;
        internal static int DebugCrushTouches;
        internal static int DebugLandings;
        internal static int DebugGrabs;
        internal static int DebugMelts;
        internal static int DebugPuddles;
        internal static int DebugAbsorbed;
        internal static int DebugBeamErases;
        internal static int DebugBoltErases;
        internal static int DebugUnderside;
        internal static int DebugSlips;
        internal static int DebugWaterMelts;
        internal static int DebugHops;
        internal static int DebugDrops;
        internal static int DebugDropHits;
        internal static int DebugEscapes;
        internal static int DebugFills;
        internal static int DebugMerges;
        internal static int DebugThrowKills;
        internal static bool DebugInfiniteInk;
        internal const int InkCount = 4;
        internal static int DebugCovered;
        internal static int DebugBudgetBlocked;
        internal static int DebugBudgetMelts;
        internal static PenManager.ShapeInfo DebugLastShape;
        internal static bool DebugNoSpecials;
        internal static int DebugSticks;
        internal static int DebugBlocks;
        internal static int DebugMagnetHolds;
        internal static int DebugThrows;
        internal static int DebugThrowTouches;
        internal static int DebugBounces;
        internal static int DebugErased;
        internal static int DebugRebuilds;
        internal static int DebugArrows;
        internal static int DebugPlanes;
        internal static int DebugBombArms;
        internal static int DebugBombs;
        internal static int DebugBombKills;
        internal static int DebugPushes;
        internal static int DebugSigns;
        internal static int DebugCrumples;
        internal static int DebugLiftOuts;
        internal static BoplFixedMath.Fix DebugLastBombRadius;
        private static bool bombJoin;
        internal static int DebugLifts;
        internal static int DebugBubbles;
        internal static int DebugCaptures;
        internal static int DebugPops;
        internal static int DebugPortals;
        internal static int DebugTeleports;
        internal static int DebugWaves;
        internal static int DebugWavePushes;
        internal static int DebugSnowflakes;
        internal static int DebugFreezes;
        internal static int DebugBowlings;
        internal static int DebugStrikes;
        internal static int DebugTornadoes;
        internal static int DebugTornadoLifts;
        internal static int DebugShurikens;
        internal static int DebugShurikenKills;
        internal static int DebugSpikeBalls;
        internal static int DebugRedArrows;
        internal static int DebugLightnings;
        internal static int DebugLightningKills;
        internal static int DebugVortexes;
        internal static int DebugVortexKills;
        internal static int DebugLaunches;
        internal static int DebugBouncyBalls;
        internal static int DebugBallHits;
        internal static int DebugHypnos;
        internal static int DebugHypnotized;
        internal static int DebugSuperBounces;
        internal static int DebugPowerStars;
        internal static int DebugPowerUps;
        internal static int DebugIgnites;
        internal static int DebugControls;
        internal static int DebugHoverTicks;
        internal static int DebugVortexPulls;
        internal static int DebugInkPushes;
        internal static int DebugTornadoCatches;
        internal static int DebugTornadoFlings;
        internal static int DebugPowerBumps;
        internal static int DebugHangovers;
        internal static int DebugBoomerangs;
        internal static int DebugBoomerangHits;
        internal static int DebugBoomerangReturns;
        internal static int DebugTurrets;
        internal static int DebugTurretShots;
        internal static int DebugFireKills;
        internal static int DebugCoasters;
        internal static int DebugCoasterRides;
        internal static int DebugCoasterLaunches;
        internal static int DebugHoleBites;
        internal static int DebugInkFreezes;
        internal static BoplFixedMath.Fix DebugRefunded;
        internal static BoplFixedMath.Fix DebugPowerTime;
        internal static int DebugFormDeaths;
        internal static int DebugShieldCalls;
        internal static BoplFixedMath.Fix DebugHoleFed;
        internal static Vec2 DebugLastLaunch;
        internal static Vec2 DebugLastBoost;
        internal static int DebugItemBounces;
        internal static int DebugRockBounces;
        internal static int DebugCoasterItems;
        internal static int DebugCoasterItemLaunches;
        internal static int DebugSnakes;
        internal static int DebugSnakeLunges;
        internal static int DebugSnakeBites;
        internal static Vec2 DebugLastItemBounce;
        internal static int DebugInkBoulders;
        internal static int DebugInkBoulderHovers;
        internal static int DebugInkBoulderMelts;
        internal static int DebugGouges;
        internal static int DebugArrowDeflects;
        internal static int DebugBlizzards;
        internal static int DebugBlizzardChills;
        internal static int DebugBlizzardFreezes;
        internal static int DebugIceCracks;
        internal static int DebugIceBreaks;
        internal static int DebugSlicks;
        internal static int DebugSlickAbsorbs;
        internal static int DebugSlickBeams;
        internal static int DebugSlickBolts;
        internal static int DebugSlickFreezes;

        /// <summary>
        /// Starts a burn on a live, settled stroke. Calls are ignored for null strokes, strokes
        /// already burning, strokes that are melting or still being drawn, and strokes not in the
        /// active list.
        /// </summary>
        internal static void Ignite(PenManager.Stroke st, Vec2 at)
        {
            if (st == null || st.Burning || st.State == PenManager.State.Melting || st.State == PenManager.State.Drawing || !strokes.Contains(st))
            {
                return;
            }
            st.Burning = true;
            st.BurnT = Fix.Zero;
            // The burn origin is stored in the stroke's drawn frame through Local, so it stays on
            // the same spot of ink while the stroke moves or rotates.
            st.BurnFrom = Local(st, at);
            DebugIgnites++;
            st.Look?.OnBurn((Vector2)at);
            PenFx.Ignite((Vector2)at, st.Color);
        }

        /// <summary>
        /// Steers a stroke with the player's stick. Input below DEADZONE gives zero, and longer
        /// input is normalised. For example, (0.6, 0.8) maps to ControlSpeed in that direction, and
        /// (2, 0) is halved to (1, 0) times ControlSpeed. ControlVel then moves toward that target
        /// by at most ControlAccel times dt per call.
        /// </summary>
        internal static void ControlInk(PenManager.Stroke st, Player player, BoplFixedMath.Fix dt)
        {
            Vec2 input = player.InputVector();
            Fix strength = Vec2.Magnitude(input);
            Vec2 target = strength < Constants.DEADZONE ? Vec2.zero : input / Fix.Max(Fix.One, strength) * PenTuning.ControlSpeed;
            Vec2 change = target - st.ControlVel;
            Fix maxStep = PenTuning.ControlAccel * dt;
            Fix changeSize = Vec2.Magnitude(change);
            st.ControlVel = changeSize <= maxStep ? target : st.ControlVel + change / changeSize * maxStep;
            st.Controlled = true;
            DebugControls++;
            // A dynamic stroke is driven through its composite: velocity is set directly, gravity
            // is switched off, and spin loses 20 percent per call. Without a composite, nothing
            // moves.
            if (Dynamic(st))
            {
                CompositeBody composite = Composite(st);
                if (composite == null)
                {
                    return;
                }
                composite.combinedBody.velocity = st.ControlVel;
                composite.combinedBody.gravityScale = Fix.Zero;
                composite.combinedBody.angularVelocity *= (Fix)0.8;
                return;
            }
            // A static stroke moves its Offset instead. The resulting pivot position is clamped to
            // 5 units inside the camera's sides and top and at least 2 above the water, and the
            // correction is folded back into the offset.
            Vec2 offset = st.Offset + st.ControlVel * dt;
            Vec2 position = st.Pivot + offset;
            Fix margin = (Fix)5;
            Vec2 clamped = new Vec2(
                Fix.Clamp(position.x, SceneBounds.Camera_XMin + margin, SceneBounds.Camera_XMax - margin),
                Fix.Clamp(position.y, SceneBounds.WaterHeight + (Fix)2, SceneBounds.Camera_YMax - margin));
            st.Offset = offset + (clamped - position);
        }

        /// <summary>
        /// Any session whose slime exists and is off the ground is marked as hovering. Its external
        /// velocity is multiplied by 0.85 each tick, so 10 becomes 8.5 and then 7.225.
        /// </summary>
        private static void TickHover()
        {
            foreach (PenManager.Session session in sessions)
            {
                PlayerPhysics physics = session.Slime != null && !session.Slime.IsDestroyed ? session.Slime.playerPhysics : null;
                session.Hovering = physics != null && !physics.IsGrounded();
                if (session.Hovering)
                {
                    DebugHoverTicks++;
                    session.Slime.body.externalVelocity *= (Fix)0.85;
                }
            }
        }

        internal const int SlickLayer = -77;
        internal static int RayGunDepth;

        /// <summary>
        /// Only anchors carry a Boulder, and StartRigidBody registers each anchor's hitbox id in
        /// bodies, so this recognises ink anchors. With no strokes, it returns false without any
        /// lookup.
        /// </summary>
        internal static bool IsInkBody(BoplBody body)
        {
            if (body == null || strokes.Count == 0)
            {
                return false;
            }
            Boulder boulder = body.GetComponent<Boulder>();
            return boulder != null && boulder.hitbox != null && bodies.ContainsKey(boulder.hitbox.GetPhysicsParent().instanceId);
        }

        /// <summary>
        /// The first pass finds the area-weighted centre of the segments that are neither erased
        /// nor grabbed. Each weight is length times thickness times 2, with a floor of 0.02, so a
        /// segment from (0,0) to (2,0) with thickness 0.1 weighs 0.4 at (1,0). With no weight at
        /// all, the method returns before any anchor is made.
        /// </summary>
        private static void StartRigidBody(PenManager.Stroke st)
        {
            Vec2 weighted = Vec2.zero;
            Fix area = Fix.Zero;
            foreach (PenManager.Seg seg in st.Segs)
            {
                if (seg.Erased || seg.Grab != null)
                {
                    continue;
                }
                Fix weight = Fix.Max((Fix)0.02, Vec2.Distance(seg.A, seg.B) * seg.Thickness * (Fix)2);
                weighted += (seg.A + seg.B) * (Fix)0.5 * weight;
                area += weight;
            }
            if (area <= Fix.Zero)
            {
                return;
            }
            st.Pivot = weighted / area;
            st.Mass = Fix.Max((Fix)0.5, area * PenTuning.GreenDensity);
            // The anchor is a tiny hidden boulder at the pivot, and its shape is shrunk before the
            // bounds and physics positions are refreshed.
            Boulder anchor = FixTransform.InstantiateFixed<Boulder>(GamePrefabs.Boulder, st.Pivot);
            anchor.gameObject.name = "MitarelMod_InkRigidBody";
            anchor.GetComponent<SpriteRenderer>().enabled = false;
            anchor.hitbox.ManualInit();
            SetShape(anchor.hitbox, (Fix)0.03, (Fix)0.03, (Fix)0.02);
            anchor.GetComponent<StickyRoundedRectangle>().UpdateBounds();
            anchor.body.rotation = Fix.Zero;
            anchor.hitbox.UpdatePhysicsPositions();
            anchor.Hold();
            st.Anchor = anchor;
            // The anchor id maps to the first segment. Segs is non-empty here because the area was
            // positive.
            bodies[anchor.hitbox.GetPhysicsParent().instanceId] = st.Segs[0];
            PhysicsUtil.EditBody(anchor.hitbox, EditAnchorBody);
            // The second pass sums the moment of inertia about the pivot. Each segment adds mass
            // times squared distance plus (L² + 4t²)/12, where the mass uses a factor of 4 instead
            // of the first pass's 2. The same loop groups consecutive segments into runs, and an
            // erased or grabbed segment closes the current run.
            Fix inertia = Fix.Zero;
            List<PenManager.Seg> run = new List<PenManager.Seg>();
            foreach (PenManager.Seg seg in st.Segs)
            {
                if (seg.Erased || seg.Grab != null)
                {
                    AddMassBox(st, anchor, run);
                    continue;
                }
                Vec2 mid = (seg.A + seg.B) * (Fix)0.5;
                Fix length = Vec2.Distance(seg.A, seg.B);
                Fix mass = Fix.Max((Fix)0.02, length * seg.Thickness * (Fix)4);
                inertia += mass * (Vec2.SqrMagnitude(mid - st.Pivot) + (length * length + seg.Thickness * seg.Thickness * (Fix)4) / (Fix)12);
                if (run.Count > 0 && !Continues(run, seg))
                {
                    AddMassBox(st, anchor, run);
                }
                run.Add(seg);
            }
            AddMassBox(st, anchor, run);
            PhysicsBodyList<RoundedRect> rects = DetPhysics.Get().roundedRects;
            CompositeBody composite = rects.physicsBodies[rects.ColliderIndex(anchor.hitbox.GetPhysicsParent().instanceId)].compositeParent;
            // The composite exists only once boxes have been attached to the anchor's rounded
            // rect. Green ink that is not frozen gets real mass, inertia and gravity; every other
            // stroke is pinned with no gravity. Purple ink is highly bouncy.
            if (composite != null)
            {
                InkComposites.Add(composite);
                st.Inertia = Fix.Max((Fix)0.05, inertia * PenTuning.GreenDensity / (Fix)2);
                bool free = st.Color == Ink.Green && !st.Frozen;
                composite.combinedBody.inverseMass = free ? Fix.One / st.Mass : PhysicsUtil.PinnedInverseMass;
                composite.combinedBody.inverseMomentOfInertia = free ? Fix.One / st.Inertia : PhysicsUtil.PinnedInverseMass;
                composite.combinedBody.gravityScale = free ? Fix.One : Fix.Zero;
                composite.combinedBody.bounciness = st.Color == Ink.Purple ? (Fix)0.95 : (Fix)0.12;
            }
        }

        /// <summary>
        /// Decides whether seg extends a run as one straight box. It must have the same fill and
        /// thickness as the run, start within 0.01 of the run's end, stay within 2 of the run's
        /// start, and point forward. Its end and every earlier endpoint must lie within 0.06 of the
        /// run's line: with a run from (0,0) to (1,0), an end at (1.5, 0.03) joins and an end at
        /// (1.5, 0.1) does not.
        /// </summary>
        private static bool Continues(List<PenManager.Seg> run, PenManager.Seg seg)
        {
            PenManager.Seg first = run[0];
            PenManager.Seg last = run[run.Count - 1];
            if (seg.Fill != first.Fill || seg.Thickness != first.Thickness || Vec2.Distance(last.B, seg.A) > (Fix)0.01)
            {
                return false;
            }
            Vec2 start = first.A;
            Vec2 direction = Vec2.NormalizedSafe(last.B - start);
            if (direction == Vec2.zero || Vec2.Distance(start, seg.B) > (Fix)2)
            {
                return false;
            }
            if (Fix.Abs(Vec2.Cross(direction, seg.B - start)) > (Fix)0.06)
            {
                return false;
            }
            foreach (PenManager.Seg other in run)
            {
                if (Fix.Abs(Vec2.Cross(Vec2.NormalizedSafe(seg.B - start), other.B - start)) > (Fix)0.06)
                {
                    return false;
                }
            }
            return Vec2.Dot(direction, seg.B - seg.A) > Fix.Zero;
        }

        /// <summary>
        /// Builds one physics box spanning the run from the first segment's start to the last
        /// segment's end. Its half-length has a floor of 0.02, its mass is summed per segment as in
        /// StartRigidBody, and its moment uses the rod formula with a floor of 0.1. The run is
        /// cleared so the caller can start a new one.
        /// </summary>
        private static void AddMassBox(PenManager.Stroke st, Boulder anchor, List<PenManager.Seg> run)
        {
            if (run.Count == 0)
            {
                return;
            }
            PenManager.Seg first = run[0];
            Vec2 start = first.A;
            Vec2 end = run[run.Count - 1].B;
            Vec2 center = (start + end) * (Fix)0.5;
            Fix length = Vec2.Distance(start, end);
            Fix mass = Fix.Zero;
            foreach (PenManager.Seg seg in run)
            {
                mass += Fix.Max((Fix)0.02, Vec2.Distance(seg.A, seg.B) * seg.Thickness * (Fix)4);
            }
            run.Clear();
            // The object stays inactive while components are added, and initialisation is deferred
            // until ManualInit runs after position and direction are set.
            GameObject go = new GameObject("MitarelMod_InkMass");
            go.SetActive(false);
            go.layer = MassLayer();
            FixTransform fixTransform = go.AddComponent<FixTransform>();
            DPhysicsBox box = go.AddComponent<DPhysicsBox>();
            box.manuallyCallInit = true;
            box.SetExtents(new Vec2(Fix.Max((Fix)0.02, length * (Fix)0.5), first.Thickness));
            BoplBody body = go.AddComponent<BoplBody>();
            body.momentOfInertia = Fix.Max((Fix)0.1, mass * length * length / (Fix)12);
            go.SetActive(true);
            body.InverseMass = Fix.One / mass;
            fixTransform.position = center;
            fixTransform.right = length > Fix.Zero ? Vec2.NormalizedSafe(end - start) : Vec2.right;
            box.ManualInit();
            // A PenWeightContact tied to the stroke receives this box's collisions.
            PenWeightContact contact = go.AddComponent<PenWeightContact>();
            contact.Stroke = st;
            contact.HierarchyNumber = box.HierarchyNumber;
            box.RegisterCollisionCallback(contact);
            st.PhysicsBoxes.Add(box);
            bodies[box.GetPhysicsParent().instanceId] = first;
            // The box is mapped to the run's first segment in bodies and joined to the anchor's
            // composite.
            DetPhysics.Get().AddBoxToRR(box.GetPhysicsParent().instanceId, anchor.hitbox.GetPhysicsParent().instanceId);
        }

        /// <summary>
        /// The result is cached after the first call. The search runs from layer 31 down to 8 for
        /// an unnamed layer. If none is found, the wall layer is used and the collision matrix is
        /// left unchanged. Otherwise the new layer ignores every layer except the wall layer and
        /// itself.
        /// </summary>
        internal static int MassLayer()
        {
            if (massLayer >= 0)
            {
                return massLayer;
            }
            GameLayers.Init();
            int wall = GameLayers.Wall;
            for (int layer = 31; layer >= 8 && massLayer < 0; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    massLayer = layer;
                }
            }
            if (massLayer < 0)
            {
                massLayer = wall;
                return massLayer;
            }
            for (int layer = 0; layer < 32; layer++)
            {
                Physics2D.IgnoreLayerCollision(massLayer, layer, layer != wall && layer != massLayer);
            }
            Plugin.Log.LogInfo(string.Format("Magic Pen: kutle katmani {0} (sadece platformlar ile carpisir)", massLayer));
            return massLayer;
        }

        /// <summary>
        /// Maps a point from the stroke's drawn frame to its current place: it rotates the point
        /// about the pivot by Rotation through complex multiplication, then adds Offset.
        /// </summary>
        internal static Vec2 World(PenManager.Stroke st, Vec2 p)
        {
            return st.Pivot + st.Offset + Vec2.ComplexMul(p - st.Pivot, new Vec2(st.Rotation));
        }

        /// <summary>
        /// Inverse of World: it removes Offset and rotates by -Rotation about the pivot, so
        /// Local(st, World(st, p)) gives back p.
        /// </summary>
        internal static Vec2 Local(PenManager.Stroke st, Vec2 p)
        {
            return st.Pivot + Vec2.ComplexMul(p - st.Pivot - st.Offset, new Vec2(-st.Rotation));
        }

        /// <summary>
        /// Optionally joins nearby strokes and bridges ends first, then rasterises the line
        /// segments and floods from outside. Every cell not reached from outside counts as inside.
        /// The result list always starts with st, followed by any strokes split off from it.
        /// </summary>
        private static List<PenManager.Stroke> BuildShape(PenManager.Stroke st, bool join = true)
        {
            List<PenManager.Stroke> result = new List<PenManager.Stroke> { st };
            if (join)
            {
                JoinStrokes(st);
                BridgeEnds(st);
            }
            List<PenManager.Seg> lines = new List<PenManager.Seg>();
            foreach (PenManager.Seg seg in st.Segs)
            {
                if (!seg.Erased && !seg.Fill && seg.Grab == null)
                {
                    lines.Add(seg);
                }
            }
            if (lines.Count == 0)
            {
                return result;
            }
            PenManager.ShapeMask mask = Raster(lines, out bool[] walls);
            int cellCount = mask.W * mask.H;
            bool[] outside = FloodOutside(walls, mask.W, mask.H);
            bool[] inside = new bool[cellCount];
            for (int i = 0; i < cellCount; i++)
            {
                inside[i] = !outside[i];
            }
            int[] labels = new int[cellCount];
            // Index 0 stands for "no label", so both lists are seeded with a 0 entry and labels
            // run from 1 to labelCount.
            List<int> sizes = new List<int> { 0 };
            List<int> areas = new List<int> { 0 };
            int labelCount = Label(inside, walls, mask.W, mask.H, labels, sizes, areas);
            if (labelCount == 0)
            {
                return result;
            }
            // The largest region by cell count stays with st, and ties keep the lower label.
            int main = 1;
            for (int label = 2; label <= labelCount; label++)
            {
                if (sizes[label] > sizes[main])
                {
                    main = label;
                }
            }
            Dictionary<int, List<PenManager.Seg>> groups = new Dictionary<int, List<PenManager.Seg>>();
            foreach (PenManager.Seg seg in lines)
            {
                // Each segment goes to the region under its midpoint. Segments that land on no
                // region go to the main one, so no segment is lost.
                int label = LabelAt(mask, labels, (seg.A + seg.B) * (Fix)0.5);
                if (label == 0)
                {
                    label = main;
                }
                if (!groups.TryGetValue(label, out List<PenManager.Seg> group))
                {
                    groups[label] = group = new List<PenManager.Seg>();
                }
                group.Add(seg);
            }
            // Each other region that owns segments becomes a new stroke with the same owner,
            // colour, state and life. Regions that own no segments are dropped.
            for (int label = 1; label <= labelCount; label++)
            {
                if (label == main || !groups.TryGetValue(label, out List<PenManager.Seg> group))
                {
                    continue;
                }
                PenManager.Stroke part = new PenManager.Stroke { Id = nextId++, Owner = st.Owner, Color = st.Color, State = st.State, Life = st.Life };
                foreach (PenManager.Seg seg in group)
                {
                    st.Segs.Remove(seg);
                    seg.Stroke = part;
                    part.Segs.Add(seg);
                }
                strokes.Add(part);
                part.Look = StrokeLook.Create(part);
                result.Add(part);
                // A region counts as closed when its area in world units, cell count times cell
                // size squared, reaches MinFillArea. Split-off parts also need a non-zero area.
                ApplyMask(part, Region(mask, labels, label), areas[label] > 0 && (Fix)areas[label] * mask.Cell * mask.Cell >= MinFillArea);
            }
            ApplyMask(st, Region(mask, labels, main), (Fix)areas[main] * mask.Cell * mask.Cell >= MinFillArea);
            return result;
        }

        private static IEnumerable<Player> ShadowCombatants()
        {
            return Possession.ShadowClones.Combatants();
        }

        /// <summary>
        /// Rebuilds a stroke's geometry from a region mask. Outline, triangles and paths are
        /// cleared first, and bounds are taken from the traced outline. Fewer than 3 outline points
        /// leave the stroke open and skip the rest, including the player reattachment.
        /// </summary>
        private static void ApplyMask(PenManager.Stroke st, PenManager.ShapeMask mask, bool closed)
        {
            st.Mask = mask;
            st.Closed = closed;
            st.Outline.Clear();
            st.Triangles.Clear();
            st.Paths.Clear();
            List<Vec2> outline = TraceRegion(mask, Fix.Zero, mask.Cell * (Fix)1.4, 1);
            if (outline == null || outline.Count < 3)
            {
                st.Closed = false;
                return;
            }
            st.Outline.AddRange(outline);
            st.BoundMin = st.BoundMax = outline[0];
            foreach (Vec2 point in outline)
            {
                st.BoundMin = new Vec2(Fix.Min(st.BoundMin.x, point.x), Fix.Min(st.BoundMin.y, point.y));
                st.BoundMax = new Vec2(Fix.Max(st.BoundMax.x, point.x), Fix.Max(st.BoundMax.y, point.y));
            }
            // Only closed shapes are triangulated and filled.
            if (st.Closed)
            {
                Triangulate(st);
                FillShape(st);
            }
            // Players grounded on this stroke are re-attached at their current position, with
            // groundedSpeed saved and restored around AttachToGround, so the rebuilt geometry
            // keeps them in place without changing their speed.
            foreach (Player player in ShadowCombatants())
            {
                SlimeController slime = Shared.PlayerKill.SlimeOf(player);
                if (slime == null || !slime.playerPhysics.IsGrounded())
                {
                    continue;
                }
                if (SegOf(slime.playerPhysics.getAttachedGround())?.Stroke != st)
                {
                    continue;
                }
                Fix groundedSpeed = slime.playerPhysics.groundedSpeed;
                slime.playerPhysics.AttachToGround(slime.playerPhysics.getAttachedGround(), slime.body.position);
                slime.playerPhysics.groundedSpeed = groundedSpeed;
            }
        }
    }
}
