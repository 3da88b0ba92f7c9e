using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // While the button is held the player draws a stroke. Each stroke is flown to first,
    // then followed point by point. Strokes started while another one is still running
    // wait in a queue and are followed in order.
    internal static class PenAim
    {
        private sealed class State
        {
            public readonly List<Vector2> Trail = new List<Vector2>();
            public readonly List<List<Vector2>> Queue = new List<List<Vector2>>(); // strokes waiting to be followed
            public List<Vector2> Growing;   // stroke being drawn this hold
            public bool Pressed;
            public bool Drawing;            // following a stroke
            public bool Travel;             // flying to the first point
            public int Ticks;               // ticks spent travelling or following
            public int LastTick = -1;
            /// <summary>
            /// Far in the past, so the two-tick wait never delays the first stroke.
            /// </summary>
            public int UpAt = -1000;        // tick the last stroke was finished
        }

        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        internal static int DebugTrailStrokes;
        internal static int DebugQueued;
        internal static int DebugHoldTicks;

        private static float StepOf(int level)
        {
            Fix speed = level == 2 ? PenTuning.SpeedNear
                : level == 1 ? PenTuning.SpeedMouse
                : level == 0 ? PenTuning.SpeedFar
                : PenTuning.SpeedTiny;
            return (float)(speed * GameTime.FixedTimeStep);
        }

        internal static void Forget(int playerId) { states.Remove(playerId); }
        internal static void Clear() { states.Clear(); }

        // Record the stroke while the button is held. A press starts a new stroke; a point is only
        // added once the cursor has moved far enough from the last one.
        internal static void Sample(int playerId, bool left, bool erase, Vector2 mouse)
        {
            if (!states.TryGetValue(playerId, out State st))
            {
                // The first sample only records the button state. A button already down at that
                // point does not start a stroke until it is pressed again.
                states[playerId] = st = new State { Pressed = left };
            }
            else if (erase)
            {
                st.Trail.Clear();
                st.Queue.Clear();
                st.Growing = null;
                st.Drawing = st.Travel = false;
                // Keeps Pressed in step during an erase, so a button held through it is not taken
                // as a new press.
                st.Pressed = left;
            }
            else
            {
                if (left && !st.Pressed)
                {
                    var g = new List<Vector2> { mouse };
                    if (st.Drawing || st.Travel || st.Trail.Count > 0)
                    {
                        // Another stroke is still running: this one waits behind it.
                        st.Queue.Add(g);
                        DebugQueued++;
                    }
                    else
                    {
                        st.Trail.AddRange(g);
                        // Growing is set to Trail itself, not a copy, so the ReferenceEquals check
                        // in Aim can tell that this stroke is still being drawn.
                        g = st.Trail;
                        st.Travel = true;
                        st.Ticks = 0;
                    }
                    st.Growing = g;
                }
                else if (!left && st.Pressed)
                {
                    st.Growing = null;
                }
                st.Pressed = left;
                if (left && st.Growing != null)
                {
                    List<Vector2> g = st.Growing;
                    // 0.0025 is 0.05 squared, so kept points are at least 0.05 apart.
                    if (g.Count == 0 || (mouse - g[g.Count - 1]).sqrMagnitude >= 0.0025f)
                        g.Add(mouse);
                }
            }
        }

        /// <summary>Turn the stroke being followed into joystick tics.</summary>
        internal static void Aim(int playerId, Vector2 cursor, Vector2 mouse,
            out byte angle, out bool w, out bool down, out bool draw)
        {
            draw = false;
            if (!states.TryGetValue(playerId, out State st) || (st.Trail.Count == 0 && st.Queue.Count == 0))
            {
                Straight(cursor, mouse, out angle, out w, out down);
                return;
            }
            // Count simulation ticks so the tick counters advance only once per tick.
            int now = Updater.SimulationTicks;
            bool newTick = now != st.LastTick;
            st.LastTick = now;

            // Up to three passes; every pass returns, and the next queued stroke is taken on the
            // call after the one that let go.
            for (int i = 0; i < 3; i++)
            {
                if (st.Trail.Count == 0)
                {
                    if (st.Queue.Count == 0) break;
                    st.Trail.AddRange(st.Queue[0]);
                    // The queued stroke may still be drawn while the button is held. Its points
                    // were copied into Trail, so Growing must point at Trail or new samples would
                    // go to the removed list.
                    if (ReferenceEquals(st.Growing, st.Queue[0])) st.Growing = st.Trail;
                    st.Queue.RemoveAt(0);
                    // What joins is its own stroke: fly to its start before following it.
                    st.Travel = true;
                    st.Ticks = 0;
                }

                if (st.Travel)
                {
                    Vector2 start = st.Trail[0];
                    float miss = (start - cursor).magnitude;
                    if (miss >= 0.12f && st.Ticks < 90)
                    {
                        if (newTick) st.Ticks++;
                        Straight(cursor, start, out angle, out w, out down);
                        return;
                    }
                    // Wait two ticks after the previous stroke ended before following this one.
                    if (now < st.UpAt + 2)
                    {
                        Straight(cursor, start, out angle, out w, out down);
                        return;
                    }
                    st.Travel = false;
                    st.Drawing = true;
                    st.Ticks = 0;
                    // Travel can stop up to 0.12 short, or give up after 90 ticks. Starting the
                    // stroke from the real cursor position keeps the first segment joined to it.
                    st.Trail[0] = cursor;
                    DebugTrailStrokes++;
                    // The pen stands still on the tick it starts drawing: the stroke starts where
                    // the cursor is, and a move now would go uninked. It follows from the next tick.
                    draw = true;
                    Encode(-1, Vector2.zero, out angle, out w, out down);
                    return;
                }

                int lvl = Follow(st.Trail, cursor, out Vector2 dir, out float remain);
                // While the button still holds this stroke, it is never let go, however close the
                // end or however many ticks have passed.
                bool holding = ReferenceEquals(st.Growing, st.Trail);
                if (!holding && newTick)
                {
                    st.Ticks++;
                    DebugHoldTicks++;
                }
                if (!holding && (remain <= 0.15f || st.Ticks > 120))
                {
                    // Let go at the end of the stroke instead of going past it endlessly.
                    st.Trail.Clear();
                    st.Drawing = false;
                    st.UpAt = now;
                    // The pen stands still on the tick it lets go: the stroke's last piece runs to
                    // where the cursor is then, so a move now would draw a line to the next target.
                    Encode(-1, Vector2.zero, out angle, out w, out down);
                    return;
                }
                draw = true;
                Encode(lvl, dir, out angle, out w, out down);
                return;
            }
            Straight(cursor, mouse, out angle, out w, out down);
        }

        private static void Straight(Vector2 cursor, Vector2 target, out byte angle, out bool w, out bool down)
        {
            Vector2 d = target - cursor;
            float dist = d.magnitude;
            // For example, 2.0 away gives level 1, 0.5 gives level 2, and anything under 0.12
            // stands still.
            int level = dist < 0.12f ? -1
                : dist >= 3f ? 0
                : dist >= 1f ? 1
                : dist >= 0.35f ? 2 : 3;
            Encode(level, dist > 0f ? d / dist : Vector2.zero, out angle, out w, out down);
        }

        // Level -1 stands still; 0 sets w, 1 sets neither, 2 sets down, 3 sets both.
        private static void Encode(int level, Vector2 dir, out byte angle, out bool w, out bool down)
        {
            if (level < 0 || dir == Vector2.zero)
            {
                angle = 0;
                w = down = false;
                return;
            }
            angle = (byte)Player.InputProfile.JoyStickAngleByteFromVector((Vec2)dir);
            w = level == 0 || level == 3;
            down = level == 2 || level == 3;
        }

        /// <summary>
        /// Drops the part of the stroke already passed, measures what is left, and returns the
        /// speed level and direction toward the next aim point, which stops at a sharp corner.
        /// </summary>
        internal static int Follow(List<Vector2> tr, Vector2 cursor, out Vector2 dir, out float remain)
        {
            dir = Vector2.zero;

            int hit = -1;
            float best = float.MaxValue;
            float hitT = 0f;
            float drawn = 0f;
            float step = StepOf(0);
            // Only segments within the first step + 0.6 of stroke length are searched. A later
            // part of the stroke that passes near the cursor is not taken as the closest point.
            for (int i = 0; i + 1 < tr.Count && drawn <= step + 0.6f; i++)
            {
                Vector2 a = tr[i];
                Vector2 ab = tr[i + 1] - a;
                float l2 = ab.sqrMagnitude;
                // A zero-length segment projects onto its start, which avoids dividing by zero.
                float t = l2 > 1e-10f ? Mathf.Clamp01(Vector2.Dot(cursor - a, ab) / l2) : 0f;
                float gap = (a + ab * t - cursor).magnitude;
                if (gap < best)
                {
                    best = gap;
                    hit = i;
                    hitT = t;
                }
                drawn += Mathf.Sqrt(l2);
            }
            if (hit >= 0)
            {
                Vector2 onEdge = tr[hit] + (tr[hit + 1] - tr[hit]) * hitT;
                // Points already passed are dropped, and the projection onto the nearest segment
                // becomes the new first point.
                tr.RemoveRange(0, hit + 1);
                tr.Insert(0, onEdge);
            }

            remain = (tr[0] - cursor).magnitude;
            for (int i = 1; i < tr.Count; i++)
                remain += (tr[i] - tr[i - 1]).magnitude;
            if (remain < 0.12f) return -1;

            float alongStep = step;
            // 0.6981317 rad is 40°. Where the direction turns by more than that (dot below about
            // 0.766), the aim stops at the corner.
            float cos = Mathf.Cos(0.6981317f);
            Vector2 aim = tr[tr.Count - 1];
            for (int retry = 0; retry < 3; retry++)
            {
                float walked = 0f;
                Vector2 prev = Vector2.zero;
                bool bent = false;
                int from = -1;
                aim = tr[tr.Count - 1];
                for (int i = 1; i < tr.Count; i++)
                {
                    Vector2 seg = tr[i] - tr[i - 1];
                    float l = seg.magnitude;
                    if (l < 1e-6f) continue;
                    Vector2 sd = seg / l;
                    if (prev == Vector2.zero) prev = sd;
                    else if (Vector2.Dot(prev, sd) < cos)
                    {
                        aim = tr[i - 1];
                        bent = true;
                        from = i - 1;
                        break;
                    }
                    if (walked + l >= alongStep)
                    {
                        aim = tr[i - 1] + sd * (alongStep - walked);
                        break;
                    }
                    walked += l;
                }

                if (!bent) break;
                // The corner is within 0.12 of the cursor, so it counts as reached. Points before
                // it are cut and the search runs again, for up to three corners per call.
                if (!((aim - cursor).magnitude < 0.12f)) break;
                tr.RemoveRange(0, from);
                tr[0] = cursor;
            }

            Vector2 d = aim - cursor;
            float dist = d.magnitude;
            if (dist < 1e-6f) return -1;

            // The aim lies at most one far step along the path, so a nearer aim, from a corner or
            // the stroke's end, gives a slower level.
            int level = dist >= StepOf(0) ? 0 : dist >= StepOf(1) ? 1
                : dist >= StepOf(2) ? 2 : 3;
            dir = d / dist;
            return level;
        }
    }
}
