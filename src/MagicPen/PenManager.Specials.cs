/*
 * Marks rivals who stand on ink, picks the special effect for each ink color and drawn shape, and
 * runs the specials that stay in place. TickSigns first marks every grounded combatant whose
 * ground belongs to a live, unfrozen stroke, then counts down and drops the shared signs list.
 * SetupSpecial sets a finished stroke's timers, radii, directions and body mode through MakeGhost,
 * MakeDynamic or GrowShape. TickSpecialStatic and its per-special handlers then read and advance
 * those fields each tick, and a true result means the stroke was removed. The shared strokes,
 * signs and returning lists and the Debug counters are static state of the class.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        // ======================= işaretler (mürekkeple işaretlenen rakipler) =======================

        /// <summary>Kırmızı olmayan bir çizgiye basan rakibi işaretler. İşaret zaten varsa süresi tazelenir; sahibi/rengi değiştiyse yeniden çizilir.</summary>
        internal static void SignPlayer(Player p, Stroke by)
        {
            // Red ink never marks, and a stroke does not mark a player when SameSide puts that
            // player on the stroke owner's side.
            if (p == null || by == null || by.Color == Ink.Red || SameSide(p.Id, by.Owner)) return;
            // The search runs before any add, so each player has at most one sign; an existing
            // sign is refreshed in place and the method returns without adding.
            foreach (var s in signs)
            {
                if (s.PlayerId != p.Id) continue;
                s.Time = PenTuning.SignTime;
                // A plain refresh only resets the timer; the look is redrawn only when a different
                // owner or color now marks the player.
                if (s.Owner != by.Owner || s.Color != by.Color)
                {
                    s.Owner = by.Owner; s.Color = by.Color;
                    s.Look?.Resign();
                }
                return;
            }
            // The sign is added to the list before its look is created, and a new sign starts with
            // the full SignTime.
            var sign = new Sign { Player = p, PlayerId = p.Id, Owner = by.Owner, Color = by.Color, Time = PenTuning.SignTime };
            signs.Add(sign);
            DebugSigns++;
            sign.Look = SignLook.Create(sign);
        }

        private static void TickSigns(Fix dt)
        {
            // The marking pass runs only while any stroke exists, and it needs a live player with
            // an active slime standing on ground that SegOf maps to a stroke.
            if (strokes.Count > 0)
                foreach (var p in MiraVia.Abilities.Possession.ShadowClones.Combatants())
                {
                    if (p == null || !p.IsAlive) continue;
                    SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(p);
                    if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy) continue;
                    PlayerPhysics phys = slime.playerPhysics;
                    if (phys == null || !phys.IsGrounded()) continue;
                    Stroke underfoot = SegOf(phys.getAttachedGround())?.Stroke;
                    // Melting or frozen strokes do not mark anyone standing on them.
                    if (underfoot != null && underfoot.State != State.Melting && !underfoot.Frozen)
                        SignPlayer(p, underfoot);
                }

            // The loop walks backwards so RemoveAt does not skip the next entry. Marking runs
            // before the countdown, so a player who stays on ink ends each tick with SignTime
            // minus dt left.
            for (int i = signs.Count - 1; i >= 0; i--)
            {
                var s = signs[i];
                s.Time -= dt;
                // A sign is also dropped as soon as its player is null or dead, even if its time
                // remains.
                if (s.Time <= Fix.Zero || s.Player == null || !s.Player.IsAlive) { signs.RemoveAt(i); s.Look?.End(); }
            }
        }

        internal static bool IsSigned(int playerId)
        {
            // This is a linear scan; an entry whose time has reached zero counts as not signed
            // even before TickSigns removes it.
            foreach (var s in signs)
                if (s.PlayerId == playerId && s.Time > Fix.Zero) return true;
            return false;
        }

        // ======================= renk × şekil =======================

        internal static Special SpecialFor(Ink color, InkShape shape)
        {
            // Blue, green and red have their own tables, and the default branch covers every other
            // color. Pairs that are not listed fall through to None, for example red circle, red
            // triangle and blue triangle.
            switch (color)
            {
                case Ink.Blue:
                    switch (shape)
                    {
                        case InkShape.Infinity: return Special.Blizzard;
                        case InkShape.Star:     return Special.Snowflake;
                        case InkShape.Zigzag:   return Special.Wave;
                        case InkShape.Spiral:   return Special.Portal;
                        case InkShape.Circle:   return Special.Bubble;
                        case InkShape.Arrow:    return Special.Lift;
                    }
                    break;
                case Ink.Green:
                    switch (shape)
                    {
                        case InkShape.Infinity: return Special.Boomerang;
                        case InkShape.Star:     return Special.Shuriken;
                        case InkShape.Zigzag:   return Special.Snake;
                        case InkShape.Spiral:   return Special.Tornado;
                        case InkShape.Circle:   return Special.Bowling;
                        case InkShape.Triangle: return Special.Plane;
                        case InkShape.Arrow:    return Special.Arrow;
                    }
                    break;
                case Ink.Red:
                    switch (shape)
                    {
                        case InkShape.Infinity: return Special.FireTurret;
                        case InkShape.Star:     return Special.SpikeBall;
                        case InkShape.Zigzag:   return Special.Lightning;
                        case InkShape.Spiral:   return Special.Vortex;
                        case InkShape.Arrow:    return Special.RedArrow;
                    }
                    break;
                default:
                    switch (shape)
                    {
                        case InkShape.Infinity: return Special.Coaster;
                        case InkShape.Star:     return Special.PowerStar;
                        case InkShape.Zigzag:   return Special.SuperSpring;
                        case InkShape.Spiral:   return Special.Hypno;
                        case InkShape.Circle:   return Special.BouncyBall;
                        case InkShape.Arrow:    return Special.Launcher;
                    }
                    break;
            }
            return Special.None;
        }

        // ======================= gövdeler =======================

        /// <summary>Donmamış yeşil çizgiler, dikenli top, kırmızı ok ve zıplayan top rigidbody'li, serbestçe hareket eder.</summary>
        internal static bool Dynamic(Stroke st) =>
            !st.Frozen && (st.Color == Ink.Green || st.Special == Special.SpikeBall || st.Special == Special.RedArrow || st.Special == Special.BouncyBall);

        /// <summary>Dinamik olmayanlar yerçekimsiz; uçanlar uçuş süresince hafif ya da hiç yerçekimi olmadan gider.</summary>
        internal static Fix GravityOf(Stroke st)
        {
            // A frozen green stroke is not dynamic and so has zero gravity. A shuriken or
            // boomerang flies with zero gravity while SpecialTime is above zero, and after that it
            // falls back to 1.
            if (!Dynamic(st)) return Fix.Zero;
            // The bouncy ball always uses 0.7 and the plane always uses 0.12, whatever their
            // timers hold. The arrow uses 0.35 and the red arrow 0.15 only while their flight time
            // lasts.
            if (st.Special == Special.BouncyBall) return (Fix)0.7;
            if (st.Special == Special.Plane) return (Fix)0.12;
            if ((st.Special == Special.Shuriken || st.Special == Special.RedArrow || st.Special == Special.Boomerang) && st.SpecialTime > Fix.Zero)
                return st.Special == Special.RedArrow ? (Fix)0.15 : Fix.Zero;
            if (st.Special == Special.Arrow && st.SpecialTime > Fix.Zero)
                return (Fix)0.35;
            return Fix.One;
        }

        // ======================= özel efekt geçişleri =======================

        private static void SetupSpecial(Stroke st, ShapeInfo shape, List<Vec2> drawn)
        {
            // Launcher and SuperSpring need no setup here. Bomb only arms its fuse.
            switch (st.Special)
            {
                case Special.Bomb:
                    st.SpecialTime = PenTuning.BombFuse;
                    DebugBombArms++;
                    break;
                case Special.Arrow:
                    st.SpecialTime = PenTuning.ArrowTime;
                    DebugArrows++;
                    break;
                case Special.Plane:
                    st.SpecialTime = PenTuning.PlaneTime;
                    DebugPlanes++;
                    // Velocity is set only when a combined body exists. Its direction comes from a
                    // complex multiply of SpecialDir with a vector built from the stroke's
                    // Rotation, and gravity 0.12 matches what GravityOf returns for planes.
                    if (Composite(st) is { } plane)
                    {
                        plane.combinedBody.velocity = Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation)) * PenTuning.PlaneSpeed;
                        plane.combinedBody.gravityScale = (Fix)0.12;
                        plane.combinedBody.angularVelocity = Fix.Zero;
                    }
                    break;
                case Special.Lift:
                    // The lift's travel is six times the shape radius, clamped to 8..16. For
                    // example, radius 1 gives 6, which is raised to 8; radius 2 gives 12; radius 3
                    // gives 18, which is cut to 16.
                    st.SpecialRange = Fix.Clamp(shape.Radius * (Fix)6, (Fix)8, (Fix)16);
                    DebugLifts++;
                    break;
                case Special.Bubble:
                {
                    // The stroke becomes a ghost before capturing, so its segments lose their
                    // bodies. The radius is never below 0.9, and everyone already inside that
                    // radius of SpecialCenter is captured at once.
                    MakeGhost(st);
                    st.SpecialRadius = Fix.Max((Fix)0.9, shape.Radius);
                    st.SpecialTime = PenTuning.BubbleTime;
                    foreach (Player p in Everyone())
                        if (Vec2.Distance(p.Position, st.SpecialCenter) < st.SpecialRadius)
                            Capture(st, p);
                    DebugBubbles++;
                    break;
                }
                case Special.Portal:
                {
                    // Kapı çizginin en üst noktasının üstünde durur; aynı sahibin üçüncü portalı en eskisini eritir.
                    var top = Fix.MinValue;
                    // This collects the highest y of the live, non-fill
                    // segments. Fix.MinValue marks that no such segment was found.
                    foreach (var seg in st.Segs) if (!seg.Erased && !seg.Fill) top = Fix.Max(top, Fix.Max(seg.WA.y, seg.WB.y));
                    // When no live non-fill segment was found, the top of the shape's bounding
                    // circle is used instead.
                    if (top == Fix.MinValue) top = shape.Center.y + shape.Radius;
                    // The door sits Half plus PortalDoorLift above the top. It is stored minus
                    // Offset, so PortalDoor(st, 0) adds Offset back and the door follows the
                    // stroke when it moves.
                    st.SpecialCenter = new Vec2(shape.Center.x, top + PenTuning.Half + PenTuning.PortalDoorLift) - st.Offset;
                    st.SpecialRadius = PenTuning.PortalDoorHalfW;
                    st.Life = PenTuning.PortalLife;
                    // Only this owner's other portals that are not melting are counted, and the
                    // one with the smallest Id is kept as the oldest.
                    Stroke older = null; int count = 0;
                    foreach (var s in strokes)
                        if (!ReferenceEquals(s, st) && s.Special == Special.Portal && s.Owner == st.Owner && s.State != State.Melting)
                        {
                            count++;
                            if (older == null || s.Id < older.Id) older = s;
                        }
                    // A count of two means this is the owner's third portal. For example, with
                    // portals Id 4 and 9 alive, drawing a new one starts melting Id 4.
                    if (count >= 2 && older != null) StartMelt(older, false);
                    // This must come after SpecialCenter is set, because PlacePortalExit reads the
                    // entry door position from it.
                    PlacePortalExit(st);
                    DebugPortals++;
                    break;
                }
                case Special.Wave:
                {
                    MakeGhost(st);
                    var d = shape.Dir;
                    // A direction with horizontal size of at least 0.3 snaps to pure left or
                    // right; a steeper one is kept as is, and a zero direction becomes right. For
                    // example, (0.5, 0.8) gives (1, 0), while (0.1, -0.99) stays unchanged.
                    st.SpecialDir = Fix.Abs(d.x) >= (Fix)0.3 ? new Vec2((Fix)Fix.Sign(d.x), Fix.Zero) : (d == Vec2.zero ? Vec2.right : d);
                    st.SpecialTime = PenTuning.WaveTime;
                    DebugWaves++;
                    break;
                }
                case Special.Snowflake:
                    st.Life = PenTuning.SnowflakeLife;
                    // Zeroing Drift makes the snowflake start without drift.
                    st.Drift = Vec2.zero;
                    DebugSnowflakes++;
                    break;
                case Special.Bowling:
                {
                    Fix endX = shape.EndDir.x;
                    // If the end direction clearly points sideways, its x sign picks the roll
                    // direction. Otherwise the shape's winding decides. For example, EndDir.x of
                    // -0.6 gives -1, and EndDir.x of 0.1 with Sign 1 gives -1.
                    st.SpecialSign = Fix.Abs(endX) >= (Fix)0.3 ? (endX > Fix.Zero ? 1 : -1) : (shape.Sign > 0 ? -1 : 1);
                    st.SpecialTime = PenTuning.BowlingTime;
                    DebugBowlings++;
                    break;
                }
                case Special.Tornado:
                    MakeGhost(st);
                    // The tornado radius is 1.15 times the shape radius, clamped to 1.2..2.6;
                    // radius 2 gives 2.3. Caught is cleared so no one from an earlier use stays
                    // held.
                    st.SpecialRadius = Fix.Clamp(shape.Radius * (Fix)1.15, (Fix)1.2, (Fix)2.6);
                    st.SpecialTime = PenTuning.TornadoTime;
                    st.Caught.Clear();
                    DebugTornadoes++;
                    break;
                case Special.Shuriken:
                {
                    st.SpecialTime = PenTuning.ShurikenTime;
                    // The aim starts from the world pivot (Pivot plus Offset), and right is passed
                    // as the fallback direction. The spin sign comes from SpecialSign, which is
                    // not set here.
                    st.SpecialDir = AimAtEnemy(st.Owner, st.Pivot + st.Offset, Vec2.right);
                    if (Composite(st) is { } sh)
                    {
                        sh.combinedBody.velocity = st.SpecialDir * PenTuning.ShurikenSpeed;
                        sh.combinedBody.gravityScale = Fix.Zero;
                        sh.combinedBody.angularVelocity = (Fix)24 * (Fix)st.SpecialSign;
                    }
                    DebugShurikens++;
                    break;
                }
                case Special.SpikeBall:
                    // The shape is grown before MakeDynamic, so the mass and gravity settings
                    // apply to the rebuilt body. Life is counted from the current Age.
                    GrowShape(st, shape.Center, PenTuning.SpikeBallScale);
                    MakeDynamic(st);
                    st.Life = st.Age + PenTuning.SpikeBallLife;
                    DebugSpikeBalls++;
                    break;
                case Special.RedArrow:
                {
                    st.SpecialTime = PenTuning.RedArrowTime;
                    // MakeDynamic zeroes velocity, so the launch velocity has to be set after it.
                    // The same order holds for the bouncy ball below.
                    MakeDynamic(st);
                    if (Composite(st) is { } ar)
                        ar.combinedBody.velocity = Vec2.ComplexMul(st.SpecialDir, new Vec2(st.Rotation)) * PenTuning.RedArrowSpeed;
                    DebugRedArrows++;
                    break;
                }
                case Special.Lightning:
                    MakeGhost(st);
                    st.SpecialTime = PenTuning.LightningCharge;
                    // BuildStrike runs once at setup, and SpecialTime holds the charge time before
                    // the strike.
                    BuildStrike(st);
                    DebugLightnings++;
                    break;
                case Special.Vortex:
                    MakeGhost(st);
                    // The vortex radius is the shape radius clamped to 1..2.5.
                    st.SpecialRadius = Fix.Clamp(shape.Radius, Fix.One, (Fix)2.5);
                    st.SpecialTime = PenTuning.VortexTime;
                    DebugVortexes++;
                    break;
                case Special.BouncyBall:
                {
                    MakeDynamic(st);
                    if (Composite(st) is { } b)
                    {
                        // The aim falls back to a horizontal direction opposite to the shape's
                        // winding sign. An upward push of 6 is added to the launch velocity.
                        var toward = AimAtOther(st.Owner, st.Pivot + st.Offset, new Vec2((Fix)(shape.Sign > 0 ? -1 : 1), Fix.Zero));
                        b.combinedBody.velocity = toward * PenTuning.BallSpeed + Vec2.up * (Fix)6;
                    }
                    DebugBouncyBalls++;
                    break;
                }
                case Special.Hypno:
                    MakeGhost(st);
                    st.SpecialRadius = Fix.Clamp(shape.Radius, Fix.One, (Fix)2.5);
                    DebugHypnos++;
                    break;
                case Special.PowerStar:
                    MakeGhost(st);
                    st.SpecialRadius = Fix.Clamp(shape.Radius, (Fix)0.8, (Fix)1.6);
                    st.Life = PenTuning.PowerStarLife;
                    DebugPowerStars++;
                    break;
                case Special.Blizzard:
                    SetupBlizzard(st, drawn, shape);
                    break;
                case Special.Snake:
                    SetupSnake(st);
                    break;
                case Special.Boomerang:
                {
                    // Hedefe doğru fırlar, dönüp fırlatıldığı yere geri gelir.
                    var bPivot = st.Pivot + st.Offset;
                    // The boomerang flies toward another player, falling back to the drawn end
                    // direction or to right. SpecialCenter keeps the launch point it returns to,
                    // and the spin sign is taken from the y of MulByI of that direction.
                    var bToward = AimAtOther(st.Owner, bPivot, shape.EndDir != Vec2.zero ? shape.EndDir : Vec2.right);
                    st.SpecialDir = bToward;              // ilk yön
                    st.SpecialCenter = bPivot;            // geri döneceği nokta (fırlatıldığı yer)
                    st.SpecialSign = (Vec2.MulByI(bToward)).y >= Fix.Zero ? 1 : -1;   // dönüş yönü
                    st.SpecialTime = PenTuning.BoomerangTime;
                    if (Composite(st) is { } br)
                    {
                        // This stroke does not go through MakeDynamic, so gravity and spin are set
                        // directly on the combined body.
                        br.combinedBody.gravityScale = Fix.Zero;
                        br.combinedBody.angularVelocity = (Fix)18 * (Fix)st.SpecialSign;
                    }
                    DebugBoomerangs++;
                    break;
                }
                case Special.FireTurret:
                    MakeGhost(st);
                    // The turret and the coaster both keep the drawn points as a track.
                    // SpecialValue starts at zero, and the turret also resets its phase.
                    SetTrack(st, drawn);
                    st.SpecialValue = Fix.Zero;
                    st.SpecialPhase = 0;
                    st.Life = PenTuning.TurretLife;
                    DebugTurrets++;
                    break;
                case Special.Coaster:
                    MakeGhost(st);
                    SetTrack(st, drawn);
                    st.SpecialValue = Fix.Zero;
                    st.Life = PenTuning.CoasterLife;
                    DebugCoasters++;
                    break;
                case Special.Launcher:
                case Special.SuperSpring:
                    break;
            }
        }

        // ======================= iz üstünde yürüyen özeller: taret, tur tahtası =======================

        /// <summary>Çizilen noktalar yerel iz olarak saklanır; dünyaya Offset/Rotation ile taşınır, çizgi hareket edince iz de onunla gider.</summary>
        private static void SetTrack(Stroke st, List<Vec2> drawn)
        {
            // The track is cleared first, so fewer than two points leaves an empty track with zero
            // length; TrackAt then falls back to the special center.
            st.Track.Clear();
            st.TrackLength = Fix.Zero;
            if (drawn == null || drawn.Count < 2) return;

            foreach (var p in drawn) st.Track.Add(p);
            // Ends more than half a Step apart get a closing piece back to the first point. For
            // example, (0,0), (3,0), (3,4) becomes a loop of length 3 + 4 + 5 = 12.
            if (Vec2.Distance(drawn[0], drawn[drawn.Count - 1]) > PenTuning.Step * (Fix)0.5) st.Track.Add(drawn[0]);    // uçlar ayrıksa başa dönen dilimi de ekle
            for (int i = 1; i < st.Track.Count; i++) st.TrackLength += Vec2.Distance(st.Track[i - 1], st.Track[i]);
        }

        /// <summary>İz üstündeki s uzaklığındaki nokta (dünya koordinatı) ve o noktadaki tanjant.</summary>
        internal static Vec2 TrackAt(Stroke st, Fix s, out Vec2 tangent)
        {
            tangent = Vec2.right;
            // With no usable track, the position is the special center and the tangent is right.
            if (st.Track.Count < 2 || st.TrackLength <= Fix.Zero) return st.SpecialCenter + st.Offset;

            // The distance wraps into 0..TrackLength; the modulo keeps the sign, so negatives are
            // shifted up. With length 12, -2 becomes 10 and 14 becomes 2.
            s %= st.TrackLength;
            if (s < Fix.Zero) s += st.TrackLength;
            for (int i = 1; i < st.Track.Count; i++)
            {
                Vec2 a = st.Track[i - 1], b = st.Track[i];
                Fix d = Vec2.Distance(a, b);
                // Whole pieces are skipped by subtracting their length, and the last piece takes
                // any remainder. For example, s = 5 on the loop above skips the 3-long piece and
                // lands 2/4 of the way along (3,0) to (3,4), at local (3,2).
                if (s > d && i < st.Track.Count - 1) { s -= d; continue; }

                // Track points are local, so both ends are moved into world space before the
                // tangent and the point are computed.
                Vec2 wa = World(st, a), wb = World(st, b);
                tangent = Vec2.NormalizedSafe(wb - wa);
                if (tangent == Vec2.zero) tangent = Vec2.right;
                return d > Fix.Zero ? wa + (wb - wa) * Fix.Min(Fix.One, s / d) : wa;
            }
            return World(st, st.Track[st.Track.Count - 1]);
        }

        private static Fix TrackNearest(Stroke st, Vec2 world, out Fix dist)
        {
            // Each world-space piece is projected onto the query point, with t clamped to the
            // piece. The result is the distance along the track to the nearest point, and dist is
            // how far away that point is. An empty track leaves dist at MaxValue and returns 0,
            // and a zero-length piece uses t = 0.
            dist = Fix.MaxValue;
            Fix best = Fix.Zero, walked = Fix.Zero;
            for (int i = 1; i < st.Track.Count; i++)
            {
                Vec2 wa = World(st, st.Track[i - 1]);
                Vec2 seg = World(st, st.Track[i]) - wa;
                Fix d2 = Vec2.SqrMagnitude(seg);
                Fix d = Fix.Sqrt(d2);
                Fix t = d2 > Fix.Zero ? Fix.Clamp01(Vec2.Dot(world - wa, seg) / d2) : Fix.Zero;
                Fix dd = Vec2.Distance(wa + seg * t, world);
                if (dd < dist) { dist = dd; best = walked + d * t; }
                walked += d;
            }
            return best;
        }

        // ======================= gövde dönüşümleri =======================

        /// <summary>Çizgiyi gövdesiz hale getirir: fizik gövdeleri silinir, dolgu ve silinmiş parçalar atılır, tutuşlar geri bırakılır.</summary>
        private static void MakeGhost(Stroke st)
        {
            // The rigid body is stopped, then every segment's body is destroyed. Fill and erased
            // segments are dropped from the list, and the loop goes backwards so removal is safe.
            StopRigidBody(st);
            for (int i = st.Segs.Count - 1; i >= 0; i--)
            {
                var seg = st.Segs[i];
                DestroyBody(seg);
                if (seg.Fill || seg.Erased) st.Segs.RemoveAt(i);
            }
            // Only grabs whose Shift is not zero go to the returning list; grabs with a zero shift
            // are dropped with the cleared list.
            foreach (var g in st.Grabs)
                if (g.Shift != Vec2.zero) returning.Add(g);
            st.Grabs.Clear();
            st.Ghost = true;
            st.Closed = false;
            st.Outline.Clear();
            st.Triangles.Clear();
            st.Paths.Clear();
            st.Mask = null;
            // The outline, triangles, paths and mask are cleared, and the stroke counts as Solid
            // but has no bodies.
            st.State = State.Solid;
            st.Look?.Dirty();
        }

        private static void MakeDynamic(Stroke st)
        {
            // Without a combined body nothing changes, and the state stays as it was.
            if (!(Composite(st) is { } body)) return;
            // Mass is floored at 0.5 and inertia at 0.05, so inverse mass is at most 2 and inverse
            // inertia at most 20. For example, a mass of 0.2 gives inverse mass 2.
            body.combinedBody.inverseMass = Fix.One / Fix.Max((Fix)0.5, st.Mass);
            body.combinedBody.inverseMomentOfInertia = Fix.One / Fix.Max((Fix)0.05, st.Inertia);
            // GravityOf reads st.Special, so the special must already be set when this runs.
            body.combinedBody.gravityScale = GravityOf(st);
            body.combinedBody.velocity = Vec2.zero;
            body.combinedBody.angularVelocity = Fix.Zero;
            // The bouncy ball gets full bounce and no friction. Every other dynamic stroke gets
            // 0.35 for the spike ball or 0.12.
            if (st.Special == Special.BouncyBall)
            {
                body.combinedBody.bounciness = Fix.One;
                body.combinedBody.staticFriction = Fix.Zero;
                body.combinedBody.dynamicFriction = Fix.Zero;
            }
            else
                body.combinedBody.bounciness = st.Special == Special.SpikeBall ? (Fix)0.35 : (Fix)0.12;
            // FallDistance is reset for the new Falling state.
            st.State = State.Falling;
            st.FallDistance = Fix.Zero;
        }

        /// <summary>Çizgiyi c etrafında k katı büyütüp gövdelerini yeniden kurar.</summary>
        private static void GrowShape(Stroke st, Vec2 c, Fix k)
        {
            // Points are moved into world space and then scaled about c. With c at (0,0) and k =
            // 2, a world point (1,3) becomes (2,6). Fill and erased segments are dropped.
            StopRigidBody(st);
            for (int i = st.Segs.Count - 1; i >= 0; i--)
            {
                var seg = st.Segs[i];
                DestroyBody(seg);
                if (seg.Fill || seg.Erased)
                    st.Segs.RemoveAt(i);
                else
                {
                    seg.A = c + (World(st, seg.A) - c) * k;
                    seg.B = c + (World(st, seg.B) - c) * k;
                    seg.Age = Fix.Zero;
                }
            }
            // The scaled points already include the old offset and rotation, so both are reset to
            // zero.
            st.Offset = Vec2.zero;
            st.Rotation = Fix.Zero;
            // Each part BuildShape returns gets bodies for its free segments and a started rigid
            // body. It also takes the stroke's current Age, Life and Owner.
            foreach (var part in BuildShape(st, false))
            {
                foreach (var seg in part.Segs)
                    if (seg.Body == null && seg.Grab == null && !seg.Erased)
                        seg.Body = MakeBody(seg);
                StartRigidBody(part);
                part.State = State.Solid;
                part.Age = st.Age;
                part.Life = st.Life;
                part.Owner = st.Owner;
                part.Look?.OnFinish();
            }
            st.Look?.OnGrow((float)k);
        }

        private static void EndSpecial(Stroke st)
        {
            // Everyone carried or riding is let go by clearing both lists.
            st.Passengers.Clear();
            st.Riders.Clear();
        }

        // ======================= olduğu yerde çalışan özeller =======================

        /// <summary>true dönerse çizgi kaldırılmıştır.</summary>
        private static bool TickSpecialStatic(Stroke st, Fix dt)
        {
            // A bomb returns at once, so its SpecialAge never advances here.
            if (st.Special == Special.Bomb) return false;
            // SpecialAge advances before dispatch, so each handler sees the updated age. A true
            // result means the stroke was removed, and Lift, Portal, Snowflake, Hypno, Blizzard
            // and Coaster always report false.
            st.SpecialAge += dt;
            switch (st.Special)
            {
                case Special.Lift:       TickLift(st, dt); return false;
                case Special.Bubble:     return TickBubble(st, dt);
                case Special.Portal:     TickPortal(st); return false;
                case Special.Wave:       return TickWave(st, dt);
                case Special.Snowflake:  TickSnowflake(st, dt); return false;
                case Special.Tornado:    return TickTornado(st, dt);
                case Special.Lightning:  return TickLightning(st, dt);
                case Special.Vortex:     return TickVortex(st, dt);
                case Special.Hypno:      TickHypno(st); return false;
                case Special.PowerStar:  return TickPowerStar(st);
                case Special.Blizzard:   TickBlizzard(st, dt); return false;
                case Special.FireTurret: return TickTurret(st, dt);
                case Special.Coaster:    TickCoaster(st, dt); return false;
                default:                 return false;
            }
        }

        /// <summary>Asansör: çık (0), bekle (1), in (2), bekle (3), tekrar.</summary>
        private static void TickLift(Stroke st, Fix dt)
        {
            Fix before = st.SpecialValue;
            Fix step = PenTuning.LiftSpeed * dt;
            // Phase 0 rises to SpecialRange and phase 2 falls to zero. The default case covers the
            // pauses, phases 1 and 3, which wait LiftPause before moving on; the modulo takes
            // phase 3 back to 0.
            switch (st.SpecialPhase)
            {
                case 0:
                    // The value is clamped, so an overshoot stops exactly at the range. For
                    // example, a range of 8, a value of 7.9 and a step of 0.5 give 8.
                    st.SpecialValue = Fix.Min(st.SpecialRange, st.SpecialValue + step);
                    if (st.SpecialValue >= st.SpecialRange) { st.SpecialPhase = 1; st.SpecialTime = Fix.Zero; }
                    break;
                case 2:
                    st.SpecialValue = Fix.Max(Fix.Zero, st.SpecialValue - step);
                    if (st.SpecialValue <= Fix.Zero) { st.SpecialPhase = 3; st.SpecialTime = Fix.Zero; }
                    break;
                default:
                    st.SpecialTime += dt;
                    if (st.SpecialTime >= PenTuning.LiftPause) st.SpecialPhase = (st.SpecialPhase + 1) % 4;
                    break;
            }
            // The offset moves only by this tick's change along SpecialDir. In the example above
            // that is 0.1, so the offset always stays in step with SpecialValue.
            st.Offset += st.SpecialDir * (st.SpecialValue - before);
        }

        /// <summary>Baloncuk sallanarak yükselir, içindekileri taşır; süre dolunca, tavana değince ya da içindeki 6 kez zıplayınca patlar.</summary>
        private static bool TickBubble(Stroke st, Fix dt)
        {
            st.SpecialTime -= dt;
            // The sideways sway is a sine of the bubble's age, while the rise speed stays
            // constant.
            Fix sway = Fix.Sin(st.SpecialAge * (Fix)1.8) * (Fix)0.9;
            st.Offset += new Vec2(sway, PenTuning.BubbleRise) * dt;
            Vec2 center = st.SpecialCenter + st.Offset;
            Fix radius = st.SpecialRadius;
            // Only players who are not already passengers are captured, and the reach extends 0.6
            // of the player's radius past the bubble's edge.
            foreach (Player p in Affected(st))
                if (!st.Passengers.Exists(x => x.PlayerId == p.Id) && Vec2.Distance(p.Position, center) < radius + PlayerRadius(p) * (Fix)0.6)
                    Capture(st, p);

            // The bubble pops when its time runs out or when its top comes within 1 of the
            // camera's top edge.
            bool pop = st.SpecialTime <= Fix.Zero || center.y + radius > SceneBounds.Camera_YMax - Fix.One;
            for (int i = st.Passengers.Count - 1; i >= 0; i--)
            {
                var passenger = st.Passengers[i];
                Player player = PlayerHandler.Get()?.GetPlayer(passenger.PlayerId);
                SlimeController slime = player != null && player.IsAlive ? MiraVia.Shared.PlayerKill.SlimeOf(player) : null;
                // A passenger is let go when they have no live, active slime or drift more than
                // three radii from the center.
                if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy || slime.playerPhysics == null
                    || Vec2.Distance(slime.body.position, center) > radius * (Fix)3)
                {
                    st.Passengers.RemoveAt(i);
                    continue;
                }

                Player.InputProfile inputs = InputsRef(player);
                bool jump = inputs != null && inputs.jumpButton_IS_DOWN;
                // Presses count on the press edge only. Capture sets JumpWas to true, so a jump
                // already held counts only after it is released.
                if (jump && !passenger.JumpWas) passenger.Presses++;
                passenger.JumpWas = jump;
                if (passenger.Presses >= PenTuning.BubbleEscapePresses) pop = true;
                // The offset shrinks by 0.92 each tick, not each second, pulling the passenger
                // toward the center.
                passenger.Offset *= (Fix)0.92;
                // The slime is ungrounded, pinned to the bubble, and has both velocities zeroed.
                // The player position is then synced to it.
                if (slime.playerPhysics.IsGrounded()) slime.playerPhysics.UnGround(true, false);
                slime.body.position = center + passenger.Offset;
                slime.body.selfImposedVelocity = Vec2.zero;
                slime.body.externalVelocity = Vec2.zero;
                player.Position = slime.body.position;
            }

            // On pop, the passengers and riders are released, the effect plays, and the stroke is
            // removed before true is returned.
            if (!pop) return false;
            DebugPops++;
            EndSpecial(st);
            PenFx.BubblePop((Vector2)center, (float)radius);
            Remove(st);
            return true;
        }

        private static void Capture(Stroke st, Player p)
        {
            Vec2 center = st.SpecialCenter + st.Offset;
            Vec2 rel = p.Position - center;
            Fix len = Vec2.Magnitude(rel);
            Fix max = st.SpecialRadius * (Fix)0.5;
            // The starting offset is capped at half the bubble radius. For example, radius 2 with
            // a player 3 units to the right gives an offset of (1,0). A zero distance never
            // divides, because it is not greater than max.
            if (len > max) rel = rel / len * max;
            // JumpWas starts true so a jump held at capture does not count as an escape press.
            st.Passengers.Add(new Passenger { PlayerId = p.Id, Offset = rel, JumpWas = true });
            DebugCaptures++;
            PenFx.Capture((Vector2)p.Position, Ink.Blue);
        }

        // ======================= portal =======================

        /// <summary>0: giriş kapısı; diğerleri: çıkış (bir platforma bağlıysa onunla birlikte hareket eder).</summary>
        internal static Vec2 PortalDoor(Stroke st, int door)
        {
            // The entry door follows the stroke's Offset. An exit rides with its platform while
            // that platform exists, and otherwise uses the fixed ExitAbs.
            if (door == 0) return st.SpecialCenter + st.Offset;
            if (st.ExitPlatform != null && !st.ExitPlatform.IsDestroyed && st.ExitPlatform.rr != null)
                return st.ExitPlatform.rr.position + st.ExitRel;
            return st.ExitAbs;
        }

        internal static bool InDoor(Vec2 door, Vec2 at, Fix radius)
        {
            Vec2 d = at - door;
            // This is a box test around the door, widened on each axis by half the given radius.
            return Fix.Abs(d.x) < PenTuning.PortalDoorHalfW + radius * (Fix)0.5 && Fix.Abs(d.y) < PenTuning.PortalDoorHalfH + radius * (Fix)0.5;
        }

        /// <summary>Çıkışı girişten uzakta, üstü düz bir zeminin üstüne koyar; bulunamazsa girişin karşı yanına, aynı yüksekliğe.</summary>
        private static void PlacePortalExit(Stroke st)
        {
            Vec2 entry = PortalDoor(st, 0);
            Fix left = SceneBounds.Camera_XMin + (Fix)4;
            Fix right = SceneBounds.Camera_XMax - (Fix)4;
            Fix top = SceneBounds.Camera_YMax - (Fix)3;
            // The search floor is 2 above the water when there is water; otherwise it is 60 below
            // the camera top.
            Fix floor = HasWater ? SceneBounds.WaterHeight + (Fix)2 : SceneBounds.Camera_YMax - (Fix)60;
            st.ExitPlatform = null;
            // Up to 48 positions are tried, each x taken from Hash01 of the stroke Id and the
            // attempt index.
            for (int i = 0; i < 48; i++)
            {
                Fix x = left + (right - left) * Hash01(st.Id, i, 41);
                // The first 40 tries reject spots closer than PortalExitMinGap to the entry, and
                // the last 8 accept any spot.
                if (Fix.Abs(x - entry.x) < PenTuning.PortalExitMinGap && i < 40) continue;
                // A spot needs ground below within the search height and a surface whose normal
                // has y of at least 0.5, so steep walls are skipped.
                if (!GroundBelow(new Vec2(x, top), top - floor, out Vec2 hit, out StickyRoundedRectangle ground)
                    || ground == null || ground.rr == null || ground.currentNormal(hit).y < (Fix)0.5) continue;
                Vec2 exit = hit + Vec2.up * PenTuning.PortalExitLift;
                st.ExitPlatform = ground;
                // The exit is stored both relative to the platform and as an absolute position.
                st.ExitRel = exit - ground.rr.position;
                st.ExitAbs = exit;
                return;
            }
            // The fallback moves the exit by the minimum gap toward the wider half of the screen
            // and keeps the entry's height. ExitPlatform stays null, so PortalDoor uses ExitAbs.
            Fix fallback = entry.x + (entry.x < (left + right) * (Fix)0.5 ? PenTuning.PortalExitMinGap : -PenTuning.PortalExitMinGap);
            st.ExitAbs = new Vec2(Fix.Clamp(fallback, left, right), entry.y);
        }
    }
}
