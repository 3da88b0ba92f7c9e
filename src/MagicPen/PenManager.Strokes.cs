/*
 * Runs the pen ability: a per-player session turns aim input into a cursor, and while the ability
 * button is held the cursor path is cut into fixed-length segments that spend tank ink and, except
 * for green, get pinned physics bodies at once. Begin opens a session, and Tick drives every
 * session, then every stroke, then the other ink subsystems, and finally ResolvePlayers. Finishing
 * a stroke rebuilds its shape, makes non-green parts solid and green parts fall; strokes then age,
 * may burn, and melt into drops until Remove takes them out of the shared strokes list. Segment
 * bodies are counted against ink budgets and are mapped back to their segment in bodies, so they
 * are created through MakeBody and torn down through DestroyBody.
 */
namespace MiraVia.Abilities.MagicPen
{
    using System;
    using System.Collections.Generic;
    using BoplFixedMath;
    using HarmonyLib;
    using MiraVia.Abilities.FreezeRay;
    using MiraVia.Abilities.Possession;
    using MiraVia.Abilities.SelfStab;
    using MiraVia.Core;
    using MiraVia.Shared;
    using UnityEngine;

    internal static partial class PenManager
    {
        /// <summary>
        /// Linear search over open sessions; Begin refuses a second session for the same player, so
        /// the first match is the only one, and null means the player is not drawing.
        /// </summary>
        public static Session FindSession(int playerId)
        {
            for (int i = 0; i < sessions.Count; i++)
            {
                if (sessions[i].PlayerId == playerId)
                {
                    return sessions[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Either an open pen session or IsFrozen is enough to count the body as locked.
        /// </summary>
        public static bool IsBodyLocked(int playerId) { return FindSession(playerId) != null || IsFrozen(playerId); }

        /// <summary>
        /// Every ink costs the same, so Place takes exactly one Step of tank per segment it adds.
        /// </summary>
        public static Fix Cost(Ink c) { return Fix.One; }

        /// <summary>
        /// True only when no tank holds a positive amount; an empty Tanks collection also counts as
        /// all empty, which ends the session in TickSession.
        /// </summary>
        internal static bool AllEmpty(Session s)
        {
            foreach (Fix t in s.Tanks)
            {
                if (t > Fix.Zero)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Refills the slots for Ink values 0 through 3 to their tuned capacity; runs at Begin and
        /// on every tick while ink is infinite.
        /// </summary>
        internal static void FillTanks(Session s)
        {
            for (int i = 0; i < 4; i++)
            {
                s.Tanks[i] = PenTuning.TankOf((Ink)i);
            }
        }

        /// <summary>
        /// Lifetime before a finished stroke starts melting; any colour that is not red, purple or
        /// green gets blue's value.
        /// </summary>
        private static Fix LifeOf(Ink c)
        {
            return c == Ink.Red ? PenTuning.RedLife
                 : c == Ink.Purple ? PenTuning.PurpleLife
                 : c == Ink.Green ? PenTuning.GreenLife
                 : PenTuning.BlueLife;
        }

        public static bool SameSide(int a, int b) { return ShadowClones.SameSide(a, b); }

        /// <summary>
        /// Opens one session per player; a destroyed slime or an already drawing player makes this
        /// a no-op.
        /// </summary>
        public static void Begin(SlimeController slime, InstantAbility ability, int button)
        {
            if (slime == null || slime.IsDestroyed)
            {
                return;
            }

            int id = slime.GetPlayerId();
            if (FindSession(id) != null)
            {
                return;
            }

            if (ability != null)
            {
                // The very long cooldown keeps the ability from firing again while the session is
                // open; End replaces it through StartCooldown.
                ability.SetCoolDown((Fix)10000L);
            }

            Player player = PlayerHandler.Get().GetPlayer(id);
            Player.InputProfile inputs = player != null ? InputsRef(player) : null;
            Session s = new Session();
            s.PlayerId = id;
            s.Slime = slime;
            s.Ability = ability;
            s.Button = button;
            // The cursor starts above the body at PenStart scaled by player size, but the scale
            // never shrinks it: scale 0.5 uses 1, scale 2 doubles the distance.
            s.Cursor = slime.body.position + Vec2.up * PenTuning.PenStart * Fix.Max(Fix.One, player != null ? player.Scale : Fix.One);
            Ink liked;
            // Reuses the colour from this player's previous session, defaulting to blue.
            s.Color = lastColor.TryGetValue(id, out liked) ? liked : Ink.Blue;
            // A jump or start button already held when the session opens is not armed, so the
            // press that is still down cannot cancel at once; TickSession arms it after the first
            // release.
            s.JumpArmed = inputs == null || !inputs.jumpButton_IS_DOWN;
            s.StartArmed = inputs == null || !inputs.startButton_IS_DOWN;
            // Previous-state flags are seeded with the current keys so a key held at start is not
            // seen as a new press by the edge checks in TickSession.
            s.AWas = inputs != null && inputs.a_IS_DOWN;
            s.DWas = inputs != null && inputs.d_IS_DOWN;
            s.OtherWas = inputs != null && OtherAbilityDown(inputs, button);
            FillTanks(s);
            sessions.Add(s);
            ++DebugSessions;
            s.Look = PenLook.Create(s);
            PenSounds.Open();
        }

        /// <summary>
        /// Closes a session; alive is false when the player died or the slime is gone, and then the
        /// close sound is skipped.
        /// </summary>
        private static void End(Session s, bool alive)
        {
            // The unfinished stroke is ended first, while the session's cursor, tank and colour
            // are still valid for the final segment.
            EndStroke(s);
            sessions.Remove(s);
            endedAt[s.PlayerId] = Time.unscaledTime;
            // Storing the colour here lets the next Begin for this player pick it up.
            lastColor[s.PlayerId] = s.Color;
            StartCooldown(s);
            if (s.Look != null)
            {
                s.Look.End(alive);
            }

            if (alive)
            {
                PenSounds.Close();
            }
        }

        /// <summary>
        /// Puts the ability on its real cooldown and restarts the slime's matching timer slot from
        /// zero.
        /// </summary>
        private static void StartCooldown(Session s)
        {
            if (s.Ability != null)
            {
                s.Ability.SetCoolDown(PenTuning.Cooldown);
            }

            if (s.Slime == null || s.Slime.IsDestroyed)
            {
                return;
            }

            // Timers and abilities are parallel lists on the slime indexed alike, hence the loop
            // stops at the shorter of the two; if either cannot be fetched the timer reset is
            // skipped.
            Fix[] timers = timersRef(s.Slime);
            List<AbilityMonoBehaviour> abilities = abilitiesRef(s.Slime);
            if (timers == null || abilities == null)
            {
                return;
            }

            // Değişmiş cooldown bazı varyantlar kuyruğun saymasını bırakıyor, kendin başlat.
            for (int i = 0; i < abilities.Count && i < timers.Length; i++)
            {
                // Only slots holding this session's ability are reset; null entries are skipped.
                if (abilities[i] != null && abilities[i] == s.Ability)
                {
                    timers[i] = Fix.Zero;
                }
            }
        }

        /// <summary>
        /// Per-frame driver; nothing runs when Any is false, and while time is stopped only the
        /// tick counter advances.
        /// </summary>
        public static void Tick(Fix dt)
        {
            if (!Any) { return; }
            ++tick;
            if (GameTime.IsTimeStopped()) { return; }

            // Iterates backwards because End and Remove delete entries; the bound check skips an
            // index when one tick removed more than a single entry.
            for (int i = sessions.Count - 1; i >= 0; --i)
            {
                if (i < sessions.Count) { TickSession(sessions[i], dt); }
            }

            for (int i = strokes.Count - 1; i >= 0; --i)
            {
                if (i < strokes.Count) { TickStroke(strokes[i], dt); }
            }

            TickBlackHoles(dt);
            TickFireballs(dt);
            TickRebuilds();
            TickReturning(dt);
            TickDrops(dt);
            TickPuddles(dt);
            TickSlicks(dt);
            TickBounces();
            TickPurpleItems();
            TickInkBoulders(dt);
            TickFrozenInk(dt);
            TickSigns(dt);
            TickStatuses(dt);
            TickHover();
            EraseByBeams();

            // Runs after every stroke and subsystem has moved for this frame.
            ResolvePlayers();
        }

        /// <summary>
        /// Per-frame session logic in order: validity, freeze pause, infinite ink, cancel buttons,
        /// colour cycling, cursor movement and clamp, eraser, then drawing and the end conditions.
        /// </summary>
        private static void TickSession(Session s, Fix dt)
        {
            // A missing or dead player or a destroyed slime ends the session without the close
            // sound.
            Player player = PlayerHandler.Get()?.GetPlayer(s.PlayerId);
            if (player == null || !player.IsAlive || s.Slime == null || s.Slime.IsDestroyed)
            {
                End(s, false);
                return;
            }

            // While frozen the session is fully paused: its timer does not advance and input is
            // ignored.
            if (FreezeBridge.IsPlayerFrozen(s.PlayerId))
            {
                return;
            }

            Player.InputProfile inputs = InputsRef(player);
            s.Time += dt;
            // Recomputed every tick, so infinite ink can switch on or off mid-session; while on,
            // tanks refill and the session time limit is ignored.
            s.Infinite = DebugInfiniteInk || SelfStabManager.IsBerserk(s.PlayerId);
            if (s.Infinite)
            {
                FillTanks(s);
            }

            // Jump cancels only when armed; releasing jump re-arms it, so a press held since Begin
            // never cancels.
            if (inputs != null && inputs.jumpButton_IS_DOWN)
            {
                if (s.JumpArmed)
                {
                    ++DebugCancels;
                    End(s, true);
                    return;
                }
            }
            else
            {
                s.JumpArmed = true;
            }

            // Start works the same way and is also counted as an escape.
            if (inputs != null && inputs.startButton_IS_DOWN)
            {
                if (s.StartArmed)
                {
                    ++DebugCancels;
                    ++DebugEscapes;
                    End(s, true);
                    return;
                }
            }
            else
            {
                s.StartArmed = true;
            }

            // Colour changes fire on a press, not while held: mouse users step back with A and
            // forward with D, other users step forward by pressing any ability button other than
            // the pen's.
            if (inputs != null)
            {
                bool a = inputs.UsesMouse && inputs.a_IS_DOWN;
                bool d = inputs.UsesMouse && inputs.d_IS_DOWN;
                bool other = !inputs.UsesMouse && OtherAbilityDown(inputs, s.Button);
                if (a && !s.AWas) { Cycle(s, -1); }
                if (d && !s.DWas) { Cycle(s, 1); }
                if (other && !s.OtherWas) { Cycle(s, 1); }
                s.AWas = a;
                s.DWas = d;
                s.OtherWas = other;
            }

            // The cursor moves only when joystickAngleByte is nonzero, by the normalised aim times
            // speed times dt; speed 5 at dt 0.02 moves it 0.1.
            if (inputs != null && inputs.joystickAngleByte != 0)
            {
                s.Cursor += Vec2.NormalizedSafe(inputs.AimVector) * SpeedOf(inputs) * dt;
            }

            Vec2 o = s.Slime.body.position;
            Vec2 off = s.Cursor - o;
            Fix len = Vec2.Magnitude(off);
            // Clamps the cursor onto a circle around the body: with PenRange 6 and an offset of
            // length 8, the offset is scaled by 6/8.
            if (len > PenTuning.PenRange)
            {
                s.Cursor = o + off / len * PenTuning.PenRange;
            }

            bool erase = inputs != null && inputs.selectButton_IS_DOWN;
            // Entering eraser mode ends any stroke in progress, and the look is told only when the
            // mode actually changes.
            if (erase != s.Erasing)
            {
                s.Erasing = erase;
                if (erase)
                {
                    EndStroke(s);
                }

                if (s.Look != null)
                {
                    s.Look.OnEraser(erase);
                }
            }

            // Rubbing is true only while erasing and EraseAt reports it touched something at the
            // cursor.
            s.Rubbing = erase && EraseAt(s, s.Cursor);

            bool down = player.AbilityButtonIsDown(s.Button);
            // While WaitRelease is set, drawing stays off until the button has been seen released
            // once.
            if (s.WaitRelease)
            {
                if (!down)
                {
                    s.WaitRelease = false;
                }

                down = false;
            }

            if (s.Erasing)
            {
                down = false;
            }

            s.Drawing = down;
            if (!down)
            {
                EndStroke(s);
            }
            else
            {
                // A fresh stroke starts at the current cursor, so the first segments begin where
                // the pen is now.
                if (s.Current == null)
                {
                    s.Current = NewStroke(s);
                    s.Last = s.Cursor;
                }

                // Catches up with the cursor in straight Step-length segments, at most 8 per tick,
                // stopping when less than one Step remains or the tank is empty; with Step 0.25
                // and a 1.1 gap it places 4 segments and carries 0.1 over. Last advances even when
                // Place rejects a segment, so a blocked stretch is skipped rather than retried.
                for (int n = 0; n < 8 && s.Tank > Fix.Zero; ++n)
                {
                    Vec2 dv = s.Cursor - s.Last;
                    Fix lenv = Vec2.Magnitude(dv);
                    if (lenv < PenTuning.Step)
                    {
                        break;
                    }

                    Vec2 next = s.Last + dv / lenv * PenTuning.Step;
                    Place(s, s.Last, next);
                    s.Last = next;
                }
            }

            // Ends when every tank is empty, or when the session time runs out unless ink is
            // infinite.
            if (AllEmpty(s) || (!s.Infinite && s.Time >= PenTuning.SessionTime))
            {
                End(s, true);
            }
        }

        /// <summary>
        /// Controller users move at one fixed speed; mouse users pick a speed with W and S: both
        /// held gives SpeedTiny, W alone SpeedFar, S alone SpeedNear, neither SpeedMouse.
        /// </summary>
        public static Fix SpeedOf(Player.InputProfile inputs)
        {
            if (!inputs.UsesMouse)
            {
                return PenTuning.PenSpeed;
            }

            return inputs.w_IS_DOWN ? (inputs.s_IS_DOWN ? PenTuning.SpeedTiny : PenTuning.SpeedFar)
                                    : (inputs.s_IS_DOWN ? PenTuning.SpeedNear : PenTuning.SpeedMouse);
        }

        /// <summary>
        /// True when any of the three ability buttons other than the pen's own index is down; an
        /// index outside 0 to 2 lets all three count.
        /// </summary>
        private static bool OtherAbilityDown(Player.InputProfile inputs, int button)
        {
            return button != 0 && inputs.firstAbilityButton_IS_DOWN
                || button != 1 && inputs.secondAbilityButton_IS_DOWN
                || button != 2 && inputs.thirdAbilityButton_IS_DOWN;
        }

        /// <summary>
        /// Ends the current stroke first so each stroke keeps one colour.
        /// </summary>
        private static void Cycle(Session s, int step)
        {
            EndStroke(s);
            // Adding 4 keeps the value nonnegative before wrapping: value 0 with step -1 gives (0
            // - 1 + 4) % 4 = 3.
            s.Color = (Ink)(((int)s.Color + step + 4) % 4);
            lastColor[s.PlayerId] = s.Color;
            ++DebugCycles;
            if (s.Look != null)
            {
                s.Look.OnColor();
            }

            PenSounds.Color(s.Color);
        }

        /// <summary>
        /// Ids come from the shared nextId counter, which drops also draw from; the stroke is in
        /// the strokes list before its look is created.
        /// </summary>
        private static Stroke NewStroke(Session s)
        {
            Stroke st = new Stroke();
            st.Id = nextId++;
            st.Owner = s.PlayerId;
            st.Color = s.Color;
            st.State = State.Drawing;
            st.Life = LifeOf(s.Color);
            strokes.Add(st);
            st.Look = StrokeLook.Create(st);
            return st;
        }

        /// <summary>
        /// Closes the gap to the cursor with one last segment when ink is left and the cursor is at
        /// least 0.25 from the last placed point; that segment can be shorter than Step, or longer
        /// when the 8-per-tick cap left a larger gap.
        /// </summary>
        private static void EndStroke(Session s)
        {
            if (s.Current == null)
            {
                return;
            }

            if (s.Tank > Fix.Zero && Vec2.Distance(s.Cursor, s.Last) >= (Fix)0.25)
            {
                Vec2 hold = s.Cursor;
                Place(s, s.Last, hold);
                s.Last = hold;
            }

            Finish(s.Current);
            s.Current = null;
        }

        /// <summary>
        /// Turns a drawn stroke into its finished parts; a stroke not in Drawing is left alone, and
        /// one with no segments is removed outright.
        /// </summary>
        private static void Finish(Stroke st)
        {
            if (st.State != State.Drawing)
            {
                return;
            }

            if (st.Segs.Count == 0)
            {
                Remove(st);
                return;
            }

            st.Age = Fix.Zero;
            bool turnGreen = false;
            // merges and bombJoin are shared scratch that BuildShape fills, so they are cleared
            // first; reshaped is true when anything merged or the stroke split into more than one
            // part.
            merges.Clear();
            bombJoin = false;
            // Path points are taken before BuildShape runs and handed to Recognize with the
            // original stroke after all parts are set up.
            List<Vec2> centers = PathPoints(st);
            List<Stroke> comps = BuildShape(st, true);
            bool reshaped = merges.Count > 0 || comps.Count > 1;
            foreach (Vec2 p in merges)
            {
                PenFx.Merge((Vector2)p, st.Color);
            }

            foreach (Stroke part in comps)
            {
                part.Age = Fix.Zero;
                if (part.Closed)
                {
                    ++DebugFills;
                    if (part.Look != null)
                    {
                        part.Look.OnFilled(merges.Count > 0);
                    }
                }

                // Non-green parts become pinned solids with a rigid body.
                if (part.Color != Ink.Green)
                {
                    StartRigidBody(part);
                    part.State = State.Solid;
                    if (part.Look != null)
                    {
                        part.Look.OnFinish();
                    }

                    continue;
                }

                // Tank bitip yarıda kalan yolun parçası da dalsın diye yeşil düşünce bütün hepsi cisim alır.
                foreach (Seg x in part.Segs)
                {
                    // Gives a body to every green segment that has none, is not erased and has no
                    // Grab, since Place skipped bodies for green.
                    if (x.Body == null && x.Grab == null && !x.Erased)
                    {
                        x.Body = MakeBody(x);
                    }
                }

                // Older green strokes of this owner may melt here before the new one starts
                // falling.
                LimitGreen(part);
                StartRigidBody(part);
                part.State = State.Falling;
                if (part.Look != null)
                {
                    part.Look.OnFinish();
                }

                turnGreen = true;
            }

            Recognize(st, centers, reshaped);
            if (turnGreen)
            {
                PenSounds.Solidify();
            }
        }

        /// <summary>
        /// Adds one segment from a to b after a chain of checks: segment cap, distance to players,
        /// platform overlap, coverage and ink budget; ink is spent only when all pass.
        /// </summary>
        private static void Place(Session s, Vec2 a, Vec2 b)
        {
            Stroke st = s.Current;
            // At the segment cap the tank is emptied unless ink is infinite, which stops the
            // catch-up loop and, with all tanks empty, ends the session.
            if (st.Segs.Count >= PenTuning.MaxSegments)
            {
                if (!s.Infinite)
                {
                    s.Tank = Fix.Zero;
                }

                return;
            }

            Ink color = s.Color;
            foreach (Player pl in ShadowClones.Combatants())
            {
                if (pl == null || !pl.IsAlive)
                {
                    continue;
                }

                // Clearance around each living combatant scales with size: BodyRadius 1 at scale
                // 1.5 with Half 0.1 and BoplClearance 0.2 gives 1.8, and red adds RedClearance on
                // top; squared distances avoid a square root.
                Fix rad = PenTuning.BodyRadius * pl.Scale + PenTuning.Half + PenTuning.BoplClearance;
                if (color == Ink.Red)
                {
                    rad += PenTuning.RedClearance;
                }

                if (SegDistSq(pl.Position, a, b) < rad * rad)
                {
                    s.Blocked = true;
                    ++DebugBlocked;
                    if (s.Look != null)
                    {
                        s.Look.Sputter((a + b) * (Fix)0.5, true);
                    }

                    return;
                }
            }

            CachePlatforms();
            StickyRoundedRectangle grab = null;
            // Takes the first platform the segment touches, using a margin of 80 percent of Half.
            for (int i = 0; i < plats.Count && grab == null; ++i)
            {
                if (SegTouches(plats[i].Col, a, b, PenTuning.Half * (Fix)0.8))
                {
                    grab = plats[i].S;
                }
            }

            // Only green ink may be drawn into a platform; the platform is kept as the segment's
            // Grab.
            if (grab != null && color != Ink.Green)
            {
                s.Blocked = true;
                ++DebugInside;
                if (s.Look != null)
                {
                    s.Look.Sputter((a + b) * (Fix)0.5, false);
                }

                return;
            }

            s.Blocked = false;
            // Drawn records the raw path, including segments that turn out to be covered; its
            // start point is added only once.
            if (st.Drawn.Count == 0)
            {
                st.Drawn.Add(a);
            }

            st.Drawn.Add(b);
            // A covered segment adds no body and costs no ink, but its point is already in Drawn.
            if (Covered(st, a, b))
            {
                ++DebugCovered;
                return;
            }

            // MakeRoom may melt an older stroke of this owner to free budget before giving up.
            if (!MakeRoom(st))
            {
                s.Blocked = true;
                ++DebugBudgetBlocked;
                if (s.Look != null)
                {
                    s.Look.Sputter((a + b) * (Fix)0.5, false);
                }

                return;
            }

            Seg seg = new Seg();
            seg.Stroke = st;
            seg.A = a;
            seg.B = b;
            seg.Grab = grab;
            // Green segments get their bodies only when the stroke finishes.
            if (color != Ink.Green)
            {
                seg.Body = MakeBody(seg);
            }

            st.Segs.Add(seg);
            if (!s.Infinite)
            {
                s.Tank -= Cost(color) * PenTuning.Step;
            }

            ++DebugSegments;
            if (st.Look != null)
            {
                st.Look.Dirty();
            }
        }

        /// <summary>
        /// A segment is covered when its start, end and midpoint each lie within CoverReach of some
        /// segment, possibly different ones, from strokes of the same colour and owner that are not
        /// ghosts or specials.
        /// </summary>
        private static bool Covered(Stroke st, Vec2 a, Vec2 b)
        {
            Fix reach = PenTuning.CoverReach * PenTuning.CoverReach;
            Vec2 mid = (a + b) * (Fix)0.5;
            bool ha = false;
            bool hb = false;
            bool hm = false;
            foreach (Stroke o in strokes)
            {
                if (o.Color != st.Color || o.Owner != st.Owner || o.Ghost || o.Special != Special.None)
                {
                    continue;
                }

                // Other strokes count only once settled as Solid, Falling or Landed; the stroke
                // being drawn always counts.
                if (o != st && o.State != State.Solid && o.State != State.Falling && o.State != State.Landed)
                {
                    continue;
                }

                // The newest three segments of the stroke itself are skipped so a segment is not
                // covered by its own neighbours; with fewer than four segments none of its own are
                // checked.
                int count = o == st ? o.Segs.Count - 3 : o.Segs.Count;
                for (int i = 0; i < count; ++i)
                {
                    Seg x = o.Segs[i];
                    // Erased and fill segments never cover.
                    if (x.Erased || x.Fill)
                    {
                        continue;
                    }

                    Vec2 xa = x.WA;
                    Vec2 xb = x.WB;
                    if (!ha && SegDistSq(a, xa, xb) <= reach)
                    {
                        ha = true;
                    }

                    if (!hb && SegDistSq(b, xa, xb) <= reach)
                    {
                        hb = true;
                    }

                    if (!hm && SegDistSq(mid, xa, xb) <= reach)
                    {
                        hm = true;
                    }

                    if (ha && hb && hm)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Green strokes count all their segments as pending bodies, since Finish will give each
        /// one a body.
        /// </summary>
        private static bool MakeRoom(Stroke st)
        {
            int add = st.Color == Ink.Green ? st.Segs.Count : 0;
            // Passes when both the total and this owner's body counts stay under their budgets.
            if (SegBodies(-1) + add < PenTuning.InkBudgetTotal && SegBodies(st.Owner) + add < PenTuning.InkBudgetPlayer)
            {
                return true;
            }

            // Otherwise melts at most one finished stroke of the same owner that still has a body;
            // StartMelt destroys its bodies at once, so the recount sees the freed room.
            foreach (Stroke o in strokes)
            {
                if (o != st && o.Owner == st.Owner && o.State != State.Drawing && o.State != State.Melting
                    && o.Segs.Exists(delegate(Seg x) { return x.Body != null; }))
                {
                    StartMelt(o, false);
                    ++DebugBudgetMelts;
                    break;
                }
            }

            // The final check looks at the total budget only.
            return SegBodies(-1) + add < PenTuning.InkBudgetTotal;
        }

        /// <summary>
        /// Yeşil birikince bitenler eriyor, bu yüzden sahne donmuyor.
        /// </summary>
        private static void LimitGreen(Stroke fresh)
        {
            // Counts this owner's other plain green strokes that are Falling or Landed, then melts
            // them in strokes-list order until the count drops below GreenMaxStrokes; with a limit
            // of 3 and 4 found, two melt and three remain with the new one.
            int count = 0;
            foreach (Stroke o in strokes)
            {
                if (o != fresh && o.Owner == fresh.Owner && o.Color == Ink.Green && o.Special == Special.None
                    && (o.State == State.Falling || o.State == State.Landed))
                {
                    ++count;
                }
            }

            for (int i = 0; i < strokes.Count && count >= PenTuning.GreenMaxStrokes; ++i)
            {
                Stroke o = strokes[i];
                if (o != fresh && o.Owner == fresh.Owner && o.Color == Ink.Green && o.Special == Special.None
                    && (o.State == State.Falling || o.State == State.Landed))
                {
                    StartMelt(o, false);
                    ++DebugBudgetMelts;
                    --count;
                }
            }
        }

        /// <summary>
        /// Counts live segment bodies; a negative owner counts bodies of all players.
        /// </summary>
        internal static int SegBodies(int owner)
        {
            int n = 0;
            foreach (Stroke st in strokes)
            {
                if (owner >= 0 && st.Owner != owner)
                {
                    continue;
                }

                foreach (Seg x in st.Segs)
                {
                    if (x.Body != null && !x.Body.IsDestroyed)
                    {
                        ++n;
                    }
                }
            }

            return n;
        }

        /// <summary>
        /// Spawns a pinned boulder for one segment; with no prefab or at the hard limit it returns
        /// null and the segment simply has no body.
        /// </summary>
        private static Boulder MakeBody(Seg seg)
        {
            Boulder prefab = GamePrefabs.Boulder;
            if (prefab == null)
            {
                return null;
            }

            if (SegBodies(-1) >= PenTuning.InkHardLimit)
            {
                ++DebugBudgetBlocked;
                return null;
            }

            // Spawned at the segment midpoint with its sprite hidden, since the stroke look draws
            // the ink.
            Boulder body = FixTransform.InstantiateFixed(prefab, (seg.WA + seg.WB) * (Fix)0.5);
            body.gameObject.name = "MitarelMod_InkSegment";
            body.gameObject.AddComponent<InkMark>();
            SpriteRenderer sr = body.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                sr.sprite = IceArt.Pixel;
                sr.enabled = false;
            }

            StickyRoundedRectangle sticky = body.GetComponent<StickyRoundedRectangle>();
            if (sticky != null)
            {
                // Frozen strokes get a different platform type, and pickupPlayerFrames is set to
                // zero.
                sticky.platformType = seg.Stroke != null && seg.Stroke.Frozen ? (PlatformType)2 : (PlatformType)5;
                sticky.pickupPlayerFrames = 0;
            }

            BoplBody bb = body.GetComponent<BoplBody>();
            if (bb != null)
            {
                bb.velocity = Vec2.zero;
            }

            body.hitbox.ManualInit();
            body.hitbox.inverseMass = -PhysicsUtil.PinnedInverseMass;
            body.hitbox.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;
            Fix len = Vec2.Magnitude(seg.B - seg.A);
            // Half width extends past each end by Half so neighbouring segments overlap: a 0.25
            // long segment with Half and Thickness of 0.1 gives half extents 0.225 by 0.1 and a
            // corner of 0.095.
            SetShape(body.hitbox, len * (Fix)0.5 + PenTuning.Half, seg.Thickness, Fix.Min(PenTuning.Half, seg.Thickness) * (Fix)0.95);
            if (sticky != null)
            {
                sticky.UpdateBounds();
            }

            // The map from the physics parent id back to the segment is how collisions are traced
            // to ink; DestroyBody removes the entry.
            bodies[body.hitbox.GetPhysicsParent().instanceId] = seg;
            seg.Body = body;
            PinSeg(seg);
            return body;
        }

        /// <summary>
        /// Clamps the corner to 95 percent of the smaller half extent so the straight extents stay
        /// positive; the 0.225 by 0.1 example with corner 0.095 gives extents 0.13 by 0.005.
        /// </summary>
        private static void SetShape(DPhysicsRoundedRect rr, Fix halfWidth, Fix halfHeight, Fix corner)
        {
            corner = Fix.Min(corner, Fix.Min(halfWidth, halfHeight) * (Fix)0.95);
            rr.radius = corner;
            rr.SetExtents(new Vec2(halfWidth - corner, halfHeight - corner));
        }

        /// <summary>
        /// Puts the body at the segment midpoint with its up vector perpendicular to the segment,
        /// so the rectangle's width runs along it; a zero-length segment falls back to a horizontal
        /// axis.
        /// </summary>
        private static void PinSeg(Seg seg)
        {
            Boulder b = seg.Body;
            if (b == null || b.IsDestroyed || b.hitbox == null)
            {
                return;
            }

            Vec2 wa = seg.WA;
            Vec2 wb = seg.WB;
            Vec2 axis = Vec2.NormalizedSafe(wb - wa);
            if (axis == Vec2.zero)
            {
                axis = Vec2.right;
            }

            b.body.position = (wa + wb) * (Fix)0.5;
            b.body.up = Vec2.MulByI(axis);
            // Pinning, syncing physics positions and Hold run after the move so the new pose
            // sticks.
            PhysicsUtil.Pin(b.hitbox);
            b.hitbox.UpdatePhysicsPositions();
            b.Hold();
        }

        /// <summary>
        /// Reapplies every stroke's pose: clears Supports, holds each anchor, snaps non-dynamic
        /// anchors to Pivot plus Offset and Rotation, and re-pins every segment body.
        /// </summary>
        public static void PinAll()
        {
            for (int i = 0; i < strokes.Count; ++i)
            {
                Stroke s = strokes[i];
                s.Supports.Clear();
                if (s.Anchor != null && !s.Anchor.IsDestroyed)
                {
                    s.Anchor.Hold();
                    if (!Dynamic(s))
                    {
                        s.Anchor.body.position = s.Pivot + s.Offset;
                        s.Anchor.body.rotation = s.Rotation;
                        s.Anchor.hitbox.UpdatePhysicsPositions();
                        PhysicsBodyList<RoundedRect> ar = DetPhysics.Get().roundedRects;
                        // The anchor's composite is found through the rounded-rect list by
                        // instance id; its motion and gravity are zeroed so the static stroke does
                        // not drift.
                        CompositeBody comp = ar.physicsBodies[ar.ColliderIndex(s.Anchor.hitbox.GetPhysicsParent().instanceId)].compositeParent;
                        if (comp != null)
                        {
                            comp.combinedBody.velocity = Vec2.zero;
                            comp.combinedBody.angularVelocity = Fix.Zero;
                            comp.combinedBody.force = Vec2.zero;
                            comp.combinedBody.gravityScale = Fix.Zero;
                        }
                    }
                }

                for (int j = 0; j < s.Segs.Count; ++j)
                {
                    if (s.Segs[j].Body != null)
                    {
                        PinSeg(s.Segs[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Clears seg.Body before destroying, so the segment stops counting against budgets right
        /// away even if destruction is deferred; already destroyed bodies are only detached.
        /// </summary>
        private static void DestroyBody(Seg seg)
        {
            Boulder b = seg.Body;
            seg.Body = null;
            if (b == null)
            {
                return;
            }

            if (!b.IsDestroyed)
            {
                if (b.hitbox != null)
                {
                    bodies.Remove(b.hitbox.GetPhysicsParent().instanceId);
                }

                Updater.DestroyFix(b.gameObject);
            }
        }

        /// <summary>
        /// Per-stroke frame step: segment ages always advance, then control latch, burning, state
        /// behaviour and lifetime.
        /// </summary>
        private static void TickStroke(Stroke st, Fix dt)
        {
            for (int i = 0; i < st.Segs.Count; ++i)
            {
                st.Segs[i].Age += dt;
            }

            // Controlled works as a one-tick latch; on the first tick it is no longer set, the
            // stored velocity is cleared and a dynamic stroke gets its normal gravity back.
            if (st.Controlled)
            {
                st.Controlled = false;
                st.WasControlled = true;
            }
            else if (st.WasControlled)
            {
                st.WasControlled = false;
                st.ControlVel = Vec2.zero;
                CompositeBody comp = Dynamic(st) ? Composite(st) : null;
                if (comp != null)
                {
                    comp.combinedBody.gravityScale = GravityOf(st);
                }
            }

            // Burning applies only to finished strokes: bombs explode on the first burning tick,
            // others melt after BurnTime.
            if (st.Burning && st.State != State.Melting && st.State != State.Drawing)
            {
                st.BurnT += dt;
                if (st.Special == Special.Bomb)
                {
                    Explode(st);
                    return;
                }

                if (st.BurnT >= PenTuning.BurnTime)
                {
                    StartMelt(st, false);
                    return;
                }
            }

            switch (st.State)
            {
                // A stroke being drawn does not age and never hits the lifetime check, but red ink
                // already kills.
                case State.Drawing:
                    if (st.Color == Ink.Red)
                    {
                        RedTouch(st);
                    }

                    return;
                case State.Solid:
                    st.Age += dt;
                    if (st.Color == Ink.Red)
                    {
                        RedTouch(st);
                    }

                    if (st.Special == Special.Bomb && TickBomb(st, dt))
                    {
                        return;
                    }

                    if (st.Special != Special.None && TickSpecialStatic(st, dt))
                    {
                        return;
                    }

                    break;
                case State.Falling:
                case State.Landed:
                    st.Age += dt;
                    // The rigid body step can melt or remove the stroke, so it is checked before
                    // touching it further.
                    TickRigidBody(st, dt);
                    if (st.State == State.Melting || !strokes.Contains(st))
                    {
                        return;
                    }

                    if (st.Color == Ink.Red)
                    {
                        RedTouch(st);
                    }

                    break;
                case State.Melting:
                    // A melting stroke drips unless it melted in water and is removed once
                    // MeltTime has passed.
                    st.MeltT += dt;
                    if (!st.InWater)
                    {
                        SpawnDrops(st);
                    }

                    if (st.MeltT >= PenTuning.MeltTime)
                    {
                        Remove(st);
                    }

                    return;
            }

            // Lifetime runs out only for Solid, Falling and Landed strokes, whose Age advanced
            // above.
            if (st.Age >= st.Life)
            {
                StartMelt(st, false);
            }
        }

        /// <summary>
        /// Frozen red ink does not kill.
        /// </summary>
        private static void RedTouch(Stroke st)
        {
            if (st.Frozen)
            {
                return;
            }

            foreach (Player pl in ShadowClones.Combatants())
            {
                if (pl == null || !pl.IsAlive)
                {
                    continue;
                }

                // Kill radius is Half plus the player's physics radius, or the scaled BodyRadius
                // when that is missing, plus 0.08.
                Fix rad = PenTuning.Half + (PlayerKill.SlimeOf(pl)?.playerPhysics?.radius ?? PenTuning.BodyRadius * pl.Scale) + (Fix)0.08;
                for (int i = 0; i < st.Segs.Count; ++i)
                {
                    Seg x = st.Segs[i];
                    // Segments younger than RedArm are harmless, so freshly drawn ink does not
                    // kill instantly.
                    if (x.Body == null || x.Erased || x.Age < PenTuning.RedArm)
                    {
                        continue;
                    }

                    // Thicker segments reach further: radius 0.6, thickness 0.15 and Half 0.1 give
                    // 0.65.
                    Fix w = rad + x.Thickness - PenTuning.Half;
                    if (SegDistSq(pl.Position, x.WA, x.WB) > w * w)
                    {
                        continue;
                    }

                    ++DebugRedTouches;
                    if (Kill(pl, st.Owner))
                    {
                        ++DebugRedKills;
                        st.Killed = true;
                        PenFx.RedKill((Vector2)pl.Position);
                    }

                    // At most one kill attempt per player per tick, from the first segment that
                    // touches.
                    break;
                }
            }
        }

        /// <summary>
        /// Kills grounded players who have a segment of this stroke at or above their centre within
        /// reach; the owner is spared while still drawing, as is anyone standing on this stroke.
        /// </summary>
        private static void Crush(Stroke st)
        {
            foreach (Player pl in ShadowClones.Combatants())
            {
                if (pl == null || !pl.IsAlive)
                {
                    continue;
                }

                if (pl.Id == st.Owner && FindSession(st.Owner) != null)
                {
                    continue;
                }

                SlimeController slime = PlayerKill.SlimeOf(pl);
                PlayerPhysics ph = slime != null ? slime.playerPhysics : null;
                if (ph == null || !ph.IsGrounded())
                {
                    continue;
                }

                if (SegOf(ph.getAttachedGround())?.Stroke == st)
                {
                    continue;
                }

                Fix rad = PenTuning.Half + ph.radius * (Fix)0.8;
                for (int i = 0; i < st.Segs.Count; ++i)
                {
                    Seg x = st.Segs[i];
                    if (x.Body == null || x.Erased)
                    {
                        continue;
                    }

                    Vec2 a = x.WA;
                    Vec2 b = x.WB;
                    if ((a.y + b.y) * (Fix)0.5 < pl.Position.y || SegDistSq(pl.Position, a, b) > rad * rad)
                    {
                        continue;
                    }

                    ++DebugCrushTouches;
                    if (Kill(pl, st.Owner))
                    {
                        ++DebugCrushes;
                        PenFx.Crush((Vector2)pl.Position);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Shifts the platform's HomePosition and accumulates the total in Shift so TickReturning
        /// can undo it later.
        /// </summary>
        private static void MoveGrab(Grab g, Vec2 delta)
        {
            if (g.Av == null || g.Platform == null || g.Platform.IsDestroyed || !g.Av.HomeIsMovable)
            {
                return;
            }

            g.Av.HomePosition += delta;
            g.Shift += delta;
        }

        /// <summary>
        /// Platform çiziminin üstünden kalktıktan sonra eski yerine azar azar dönüyor.
        /// </summary>
        private static void TickReturning(Fix dt)
        {
            // Each grab moves back by at most GrabReturnSpeed times dt: Shift (0.3, 0.4) with a
            // step of 0.2 moves by (-0.12, -0.16), and the last move uses the exact remainder so
            // Shift reaches zero before the grab is dropped.
            Fix step = PenTuning.GrabReturnSpeed * dt;
            for (int i = returning.Count - 1; i >= 0; --i)
            {
                Grab g = returning[i];
                // Grabs whose platform or HomeIsMovable check fails are dropped without moving.
                if (g.Av == null || g.Platform == null || g.Platform.IsDestroyed || !g.Av.HomeIsMovable)
                {
                    returning.RemoveAt(i);
                    continue;
                }

                Vec2 want = -g.Shift;
                Fix len = Vec2.Magnitude(want);
                Vec2 delta = len <= step ? want : want / len * step;
                g.Av.HomePosition += delta;
                g.Shift += delta;
                if (len <= step)
                {
                    returning.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Idempotent; melting in water leaves a slick, and TickStroke then skips drops.
        /// </summary>
        private static void StartMelt(Stroke st, bool inWater)
        {
            if (st.State == State.Melting)
            {
                return;
            }

            st.State = State.Melting;
            st.MeltT = Fix.Zero;
            st.InWater = inWater;
            if (inWater)
            {
                SlickFromStroke(st);
            }

            // Stopping the rigid body and destroying every segment body means a melting stroke no
            // longer collides and frees its budget at once.
            StopRigidBody(st);
            foreach (Seg seg in st.Segs)
            {
                DestroyBody(seg);
            }

            ++DebugMelts;
            if (st.Look != null)
            {
                st.Look.OnMelt(inWater);
            }

            PenSounds.Melt(inWater);
        }

        /// <summary>
        /// Works from any state; grabs that moved a platform are queued so the platform drifts
        /// home.
        /// </summary>
        private static void Remove(Stroke st)
        {
            StopRigidBody(st);
            foreach (Seg seg in st.Segs)
            {
                DestroyBody(seg);
            }

            foreach (Grab g in st.Grabs)
            {
                if (g.Shift != Vec2.zero)
                {
                    returning.Add(g);
                }
            }

            st.Grabs.Clear();
            strokes.Remove(st);
            if (st.Look != null)
            {
                st.Look.End();
            }
        }

        /// <summary>
        /// Each segment drips once, except erased or grabbed ones; timing, start point and velocity
        /// come from Hash01 keyed by stroke id, segment index and a salt.
        /// </summary>
        private static void SpawnDrops(Stroke st)
        {
            for (int i = 0; i < st.Segs.Count; ++i)
            {
                Seg seg = st.Segs[i];
                if (seg.Dripped || seg.Erased || seg.Grab != null)
                {
                    continue;
                }

                // A hash of 0.5 with MeltTime 2 drips once MeltT reaches 2 × 0.85 × 0.5 = 0.85.
                if (st.MeltT < PenTuning.MeltTime * (Fix)0.85 * Hash01(st.Id, i, 0))
                {
                    continue;
                }

                seg.Dripped = true;
                Vec2 start = seg.WA + (seg.WB - seg.WA) * Hash01(st.Id, i, 1);
                drops.Add(new Drop
                {
                    Id = nextId++,
                    Pos = start,
                    Color = st.Color,
                    Vel = new Vec2((Hash01(st.Id, i, 2) - (Fix)0.5) * (Fix)2.4, -(Hash01(st.Id, i, 3) * (Fix)1.5))
                });
                ++DebugDrops;
                DropLook.Ensure();
            }
        }
    }
}
