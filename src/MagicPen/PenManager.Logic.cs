/*
 * Recognises drawn shapes from stroke point lists and handles the per-tick contact between ink and
 * players. The recognisers look for closed loops, figures of eight, progressing or stair-like
 * bends, arrows and triangles, and they share a handful of geometry helpers such as segment
 * crossing, farthest-point search and polygon overlap. The tick-side methods read the class's
 * strokes list, bodies map and per-player safe spots. ResolvePlayers records a safe spot while a
 * player stands on something and reads it back on a later tick. TickThrow kills players a thrown
 * stroke passes through, crediting the thrower, or the owner when no thrower is set.
 */
using System;
using System.Collections.Generic;
using MiraVia.Abilities.Possession;
using MiraVia.Core;
using MiraVia.Shared;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        // The longest closed loop in a stroke, or null.
        private static List<Vec2> ExtractLoop(List<Vec2> p, BoplFixedMath.Fix length)
        {
            // Three candidate kinds compete for the longest arc: the stroke ending back near an
            // earlier point, the stroke starting near a later point, and any crossing between two
            // non-adjacent segments. Each winner raises best, so later kinds must beat it. Strokes
            // of fewer than 10 points never yield a loop.
            int n = p.Count;
            if (n < 10)
            {
                return null;
            }

            // cum[i] is the arc length from p[0] to p[i]; cum[0] stays at the default zero.
            var cum = new BoplFixedMath.Fix[n];
            for (int i = 1; i < n; i++)
            {
                cum[i] = cum[i - 1] + Vec2.Distance(p[i - 1], p[i]);
            }

            // For length 20, close = max(0.9, 2.0) = 2.0, and a loop must be longer than best =
            // 11, i.e. 55% of the stroke.
            BoplFixedMath.Fix close = BoplFixedMath.Fix.Max((BoplFixedMath.Fix)0.9, length * (BoplFixedMath.Fix)0.10);
            BoplFixedMath.Fix best = length * (BoplFixedMath.Fix)0.55;
            int bi = -1;
            int bj = -1;
            var bx = Vec2.zero;
            // The arc from j to the end shrinks as j grows, so the first point near the end gives
            // the longest loop of this kind. The loop breaks either way after that point, and
            // stopping at n - 8 keeps such a loop at least eight points long.
            for (int j = 0; j < n - 8; j++)
            {
                if (Vec2.Distance(p[n - 1], p[j]) > close)
                {
                    continue;
                }

                if (cum[n - 1] - cum[j] <= best)
                {
                    break;
                }

                best = cum[n - 1] - cum[j];
                bi = j;
                bj = n - 1;
                bx = p[j];
                break;
            }

            // Mirrors the previous search from the other end: scanning down from the last point,
            // the first one near p[0] gives the largest cum[i].
            for (int i = n - 1; i >= 8; i--)
            {
                if (Vec2.Distance(p[0], p[i]) > close)
                {
                    continue;
                }

                if (cum[i] <= best)
                {
                    break;
                }

                best = cum[i];
                bi = 0;
                bj = i;
                bx = p[i];
                break;
            }

            // The arc test comes before SegsCross so that crossings which could not beat best skip
            // the intersection math. The loop then runs from p[i + 1] to p[j] and closes on the
            // crossing point x.
            for (int i = 0; i + 1 < n; i++)
            {
                for (int j = i + 2; j + 1 < n; j++)
                {
                    if (cum[j] - cum[i + 1] <= best)
                    {
                        continue;
                    }

                    if (!SegsCross(p[i], p[i + 1], p[j], p[j + 1], out Vec2 x))
                    {
                        continue;
                    }

                    best = cum[j] - cum[i + 1];
                    bi = i + 1;
                    bj = j;
                    bx = x;
                }
            }

            if (bi < 0)
            {
                return null;
            }

            // Starts and ends the loop at bx. When bx already equals p[bi], as in the end-returns
            // case, it is not prepended twice.
            var loop = new List<Vec2>();
            if (bx != p[bi])
            {
                loop.Add(bx);
            }

            for (int i = bi; i <= bj; i++)
            {
                loop.Add(p[i]);
            }

            loop.Add(bx);
            return loop;
        }

        // A figure of eight: the first self-crossing splits the stroke into two lobes of
        // opposite winding and comparable area.
        private static bool TwoLobes(List<Vec2> p, bool closed)
        {
            // size is the larger side of the bounding box and scales the open-stroke closure
            // tolerance below.
            int n = p.Count;
            var lo = BoplFixedMath.Fix.MaxValue;
            var hi = BoplFixedMath.Fix.MinValue;
            var lo2 = BoplFixedMath.Fix.MaxValue;
            var hi2 = BoplFixedMath.Fix.MinValue;
            foreach (Vec2 q in p)
            {
                lo = BoplFixedMath.Fix.Min(lo, q.x);
                hi = BoplFixedMath.Fix.Max(hi, q.x);
                lo2 = BoplFixedMath.Fix.Min(lo2, q.y);
                hi2 = BoplFixedMath.Fix.Max(hi2, q.y);
            }

            BoplFixedMath.Fix size = BoplFixedMath.Fix.Max(hi - lo, hi2 - lo2);
            // An open stroke counts only if its ends come back within max(1.5, 35% of size); for
            // size 10 that is 3.5.
            if (!closed && Vec2.Distance(p[0], p[n - 1]) > BoplFixedMath.Fix.Max((BoplFixedMath.Fix)1.5, size * (BoplFixedMath.Fix)0.35))
            {
                return false;
            }

            // Only the first crossing found is judged, because the loop returns from inside. On a
            // closed stroke, pairs that join the first segments to the last few are skipped, since
            // they meet at the seam rather than crossing.
            for (int i = 0; i + 1 < n; i++)
            {
                for (int j = i + 2; j + 1 < n; j++)
                {
                    if (closed && i < 2 && j > n - 4)
                    {
                        continue; // seam
                    }

                    if (!SegsCross(p[i], p[i + 1], p[j], p[j + 1], out Vec2 x))
                    {
                        continue;
                    }

                    // Lobe a is the crossing point plus the points between the two crossing
                    // segments. Lobe b is the crossing point plus the rest of the stroke, wrapping
                    // from the end back to p[i].
                    var a = new List<Vec2> { x };
                    for (int k = i + 1; k <= j; k++)
                    {
                        a.Add(p[k]);
                    }

                    var b = new List<Vec2> { x };
                    for (int k = j + 1; k < n; k++)
                    {
                        b.Add(p[k]);
                    }

                    for (int k = 0; k <= i; k++)
                    {
                        b.Add(p[k]);
                    }

                    BoplFixedMath.Fix ar = Area(a);
                    BoplFixedMath.Fix br = Area(b);
                    BoplFixedMath.Fix lesser = BoplFixedMath.Fix.Min(BoplFixedMath.Fix.Abs(ar), BoplFixedMath.Fix.Abs(br));
                    BoplFixedMath.Fix greater = BoplFixedMath.Fix.Max(BoplFixedMath.Fix.Abs(ar), BoplFixedMath.Fix.Abs(br));
                    // The signs of the two areas must differ, which is read as opposite winding.
                    // The smaller area must also be at least 15% of the larger and at least 0.3.
                    // For areas 4 and -1: signs differ, 1 >= 0.6 and 1 >= 0.3, so the result is
                    // true.
                    return ar > BoplFixedMath.Fix.Zero != br > BoplFixedMath.Fix.Zero
                           && lesser >= greater * (BoplFixedMath.Fix)0.15
                           && lesser >= (BoplFixedMath.Fix)0.3;
                }
            }

            return false;
        }

        internal static List<Vec2> OutlinePath(Stroke st)
        {
            // Resamples the closed outline, including the edge from the last corner back to the
            // first, at roughly PenTuning.Step spacing. Outlines of fewer than 3 corners give an
            // empty path.
            List<Vec2> c = st.Outline;
            var path = new List<Vec2>();
            if (c.Count < 3)
            {
                return path;
            }

            for (int i = 0; i < c.Count; i++)
            {
                Vec2 a = c[i];
                Vec2 b = c[(i + 1) % c.Count];
                // When an edge is four Steps long, steps = 5 and points are placed at 0, 0.2, 0.4,
                // 0.6 and 0.8 of the edge. The end point b is emitted as the start of the next
                // edge.
                int steps = 1 + (int)(Vec2.Distance(a, b) / PenTuning.Step);
                for (int s = 0; s < steps; s++)
                {
                    path.Add(a + (b - a) * (BoplFixedMath.Fix)s / (BoplFixedMath.Fix)steps);
                }
            }

            // Repeats the first corner so the path ends where it began.
            path.Add(c[0]);
            return path;
        }

        // Every bend leads one way.
        private static bool Progresses(List<Vec2> p, List<int> corners, Vec2 axis)
        {
            // Works on key points only: the start, each corner point and the end. A zero axis is
            // rejected outright.
            if (axis == Vec2.zero)
            {
                return false;
            }

            var kc = new List<Vec2> { p[0] };
            foreach (int i in corners)
            {
                kc.Add(p[i]);
            }

            kc.Add(p[p.Count - 1]);
            // step is the mean distance between consecutive key points; step * (count - 1) below
            // is their total length.
            BoplFixedMath.Fix step = BoplFixedMath.Fix.Zero;
            for (int i = 1; i < kc.Count; i++)
            {
                step += Vec2.Distance(kc[i], kc[i - 1]);
            }

            step /= (BoplFixedMath.Fix)(kc.Count - 1);
            // run is the farthest projection along axis reached so far. A key point may fall back
            // from it by at most 0.4 * step. With step 2, a point at 1.5 after one at 2 is
            // allowed, because 1.5 >= 1.2.
            BoplFixedMath.Fix run = BoplFixedMath.Fix.MinValue;
            foreach (Vec2 v in kc)
            {
                BoplFixedMath.Fix along = Vec2.Dot(v - kc[0], axis);
                if (run != BoplFixedMath.Fix.MinValue && along < run - step * (BoplFixedMath.Fix)0.4)
                {
                    return false;
                }

                run = BoplFixedMath.Fix.Max(run, along);
            }

            // The end must also sit ahead of the start by at least 13% of the total key-point
            // path, measured as a dot product with axis.
            return Vec2.Dot(kc[kc.Count - 1] - kc[0], axis)
                   >= step * (BoplFixedMath.Fix)(kc.Count - 1) * (BoplFixedMath.Fix)0.13;
        }

        private static bool Stairs(List<Vec2> p, List<int> corners, BoplFixedMath.Fix[] ca)
        {
            // Needs at least two corners. Every corner's turn, ca indexed by point index, must lie
            // between Deg65 and Deg115.
            if (corners.Count < 2)
            {
                return false;
            }

            foreach (int i in corners)
            {
                BoplFixedMath.Fix ang = BoplFixedMath.Fix.Abs(ca[i]);
                if (ang < Deg65 || ang > Deg115)
                {
                    return false;
                }
            }

            for (int k = 1; k < corners.Count; k++)
            {
                Vec2 d = p[corners[k]] - p[corners[k - 1]];
                BoplFixedMath.Fix mag = Vec2.Magnitude(d);
                if (mag <= BoplFixedMath.Fix.Zero)
                {
                    continue;
                }

                // Each run between corners must be nearly horizontal or vertical: its smaller
                // component may be at most 27% of its length. For d = (3, 0.5), 0.5 <= 0.82
                // passes; for (3, 1.5), 1.5 > 0.91 fails. Zero-length runs are skipped.
                if (BoplFixedMath.Fix.Min(BoplFixedMath.Fix.Abs(d.x), BoplFixedMath.Fix.Abs(d.y)) > mag * (BoplFixedMath.Fix)0.27)
                {
                    return false;
                }
            }

            return true;
        }

        // Distinct crossings, up to a limit.
        private static int Crossings(List<Vec2> p, bool closed, int max)
        {
            // Tests every pair of non-adjacent segments and stops as soon as max distinct points
            // are found, so the result never exceeds max when max is at least 1.
            int n = p.Count;
            var found = new List<Vec2>();
            for (int i = 0; i + 1 < n; i++)
            {
                for (int j = i + 2; j + 1 < n; j++)
                {
                    // Same seam skip as TwoLobes for a closed stroke's first and last segments.
                    if (closed && i < 2 && j > n - 4)
                    {
                        continue; // the seam
                    }

                    if (!SegsCross(p[i], p[i + 1], p[j], p[j + 1], out Vec2 x))
                    {
                        continue;
                    }

                    bool dup = false;
                    foreach (Vec2 f in found)
                    {
                        // 0.1225 is 0.35 squared, so crossings closer than 0.35 to a recorded one
                        // count as the same crossing.
                        if (Vec2.SqrMagnitude(f - x) < (BoplFixedMath.Fix)0.1225)
                        {
                            dup = true;
                            break;
                        }
                    }

                    if (dup)
                    {
                        continue;
                    }

                    found.Add(x);
                    if (found.Count >= max)
                    {
                        return found.Count;
                    }
                }
            }

            return found.Count;
        }

        private static bool SegsCross(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out Vec2 at)
        {
            // c1 and c2 give which side of line ab the points c and d lie on; c3 and c4 do the
            // same for a and b against line cd. at defaults to a whenever the result is false.
            at = a;
            BoplFixedMath.Fix c1 = Vec2.Cross(b - a, c - a);
            BoplFixedMath.Fix c2 = Vec2.Cross(b - a, d - a);
            BoplFixedMath.Fix c3 = Vec2.Cross(d - c, a - c);
            BoplFixedMath.Fix c4 = Vec2.Cross(d - c, b - c);
            int s1 = Sgn(c1), s2 = Sgn(c2), s3 = Sgn(c3), s4 = Sgn(c4);
            // If both ends of either segment lie on the other's line within Sgn's tolerance, the
            // segments are collinear and no crossing is reported.
            if ((s1 == 0 && s2 == 0) || (s3 == 0 && s4 == 0))
            {
                return false; // collinear overlap isn't a crossing
            }

            // A crossing needs each segment's ends on opposite sides of, or touching, the other's
            // line, so an end lying exactly on the other segment still counts.
            if (s1 * s2 > 0 || s3 * s4 > 0)
            {
                return false;
            }

            // c3 and c4 are proportional to the distances of a and b from line cd, so the crossing
            // lies at fraction c3 / (c3 - c4) along ab. For c3 = 2 and c4 = -6, that is 0.25.
            BoplFixedMath.Fix den = c3 - c4;
            at = den != BoplFixedMath.Fix.Zero ? a + (b - a) * (c3 / den) : a;
            return true;
        }

        private static int Sgn(BoplFixedMath.Fix v)
        {
            // Sign with a dead zone of 0.000001, so near-zero cross products count as collinear.
            return v > (BoplFixedMath.Fix)0.000001 ? 1 : v < -(BoplFixedMath.Fix)0.000001 ? -1 : 0;
        }

        // A straight shaft with a wider head at one end.
        internal static bool DetectArrow(List<Vec2> pts, out Vec2 dir)
        {
            // Needs at least six points. The two farthest-apart points define the baseline; dir
            // comes back as a unit vector toward the head end.
            dir = Vec2.zero;
            if (pts.Count < 6)
            {
                return false;
            }

            // Length is the farthest apart of all point pairs.
            int ta = 0;
            int tb = 0;
            BoplFixedMath.Fix sd = BoplFixedMath.Fix.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                for (int j = i + 1; j < pts.Count; j++)
                {
                    BoplFixedMath.Fix s = Vec2.SqrMagnitude(pts[j] - pts[i]);
                    if (s <= sd)
                    {
                        continue;
                    }

                    sd = s;
                    ta = i;
                    tb = j;
                }
            }

            BoplFixedMath.Fix total = BoplFixedMath.Fix.Sqrt(sd);
            // Arrows shorter than 2.2 between their farthest points are rejected.
            if (total < (BoplFixedMath.Fix)2.2)
            {
                return false;
            }

            BoplFixedMath.Fix path = BoplFixedMath.Fix.Zero;
            for (int i = 1; i < pts.Count; i++)
            {
                path += Vec2.Distance(pts[i - 1], pts[i]);
            }

            // A stroke whose drawn length exceeds 3.5 times its span wanders too much to be a
            // shaft.
            if (path > total * (BoplFixedMath.Fix)3.5)
            {
                return false; // a loop, or a ball scribble, or a ribbon
            }

            Vec2 a = pts[ta];
            // f is the unit baseline direction from pts[ta] toward pts[tb]. side, f multiplied by
            // i, serves as the sideways axis for offsets.
            Vec2 f = (pts[tb] - a) / total;
            Vec2 side = Vec2.MulByI(f);

            // Width of both ends, measured against the baseline.
            BoplFixedMath.Fix endPos = BoplFixedMath.Fix.Zero, endNeg = BoplFixedMath.Fix.Zero;
            BoplFixedMath.Fix forkPos = BoplFixedMath.Fix.Zero, forkNeg = BoplFixedMath.Fix.Zero;
            foreach (Vec2 q in pts)
            {
                BoplFixedMath.Fix along = Vec2.Dot(q - a, f);
                BoplFixedMath.Fix off = Vec2.Dot(q - a, side);
                // Points in the first 35% of the span measure the start end and points past 65%
                // measure the far end, i.e. the fork. The extremes start at zero, so each Pos is
                // at least 0 and each Neg at most 0.
                if (along < total * (BoplFixedMath.Fix)0.35)
                {
                    endPos = BoplFixedMath.Fix.Max(endPos, off);
                    endNeg = BoplFixedMath.Fix.Min(endNeg, off);
                }

                if (along > total * (BoplFixedMath.Fix)0.65)
                {
                    forkPos = BoplFixedMath.Fix.Max(forkPos, off);
                    forkNeg = BoplFixedMath.Fix.Min(forkNeg, off);
                }
            }

            // In the 25% to 55% band of the span, at least half the points must lie within
            // shaftSlack of the baseline. shaftSlack is max(0.45, 13% of total); for total 5 it is
            // 0.65.
            BoplFixedMath.Fix shaftSlack = BoplFixedMath.Fix.Max((BoplFixedMath.Fix)0.45, total * (BoplFixedMath.Fix)0.13);
            int n = 0;
            int on = 0;
            foreach (Vec2 q in pts)
            {
                BoplFixedMath.Fix along = Vec2.Dot(q - a, f);
                if (along < total * (BoplFixedMath.Fix)0.25 || along > total * (BoplFixedMath.Fix)0.55)
                {
                    continue;
                }

                n++;
                if (BoplFixedMath.Fix.Abs(Vec2.Dot(q - a, side)) <= shaftSlack)
                {
                    on++;
                }
            }

            if (n > 0 && on * 2 < n)
            {
                return false; // jars, braids, figures of eight
            }

            // Plus is the smaller of the two sideways reaches, so a head must spread to both
            // sides; Span is its full width.
            BoplFixedMath.Fix endPlus = BoplFixedMath.Fix.Min(endPos, -endNeg);
            BoplFixedMath.Fix forkPlus = BoplFixedMath.Fix.Min(forkPos, -forkNeg);
            BoplFixedMath.Fix forkSpan = forkPos - forkNeg;
            BoplFixedMath.Fix endSpan = endPos - endNeg;
            const double Split = 0.45;
            // For total 4, a fork reaching +0.6 and -0.5 gives plus 0.5 and span 1.1. If the start
            // end stays within ±0.2, its span 0.4 <= 0.495, and dir points toward the fork.
            if (forkPlus >= (BoplFixedMath.Fix)0.35 && forkSpan >= (BoplFixedMath.Fix)0.9 && endSpan <= forkSpan * (BoplFixedMath.Fix)Split)
            {
                dir = f;
                return true;
            }

            if (endPlus >= (BoplFixedMath.Fix)0.35 && endSpan >= (BoplFixedMath.Fix)0.9 && forkSpan <= endSpan * (BoplFixedMath.Fix)Split)
            {
                dir = -f;
                return true;
            }

            return false;
        }

        // A closed triangle. The nose points from its centre to its sharpest corner.
        internal static bool DetectPlane(List<Vec2> o, out Vec2 nose)
        {
            // The outline must have at least four points with its ends within 0.9, and an absolute
            // area between PenTuning.PlaneMinArea and PlaneMaxArea.
            nose = Vec2.zero;
            if (o.Count < 4 || Vec2.Distance(o[0], o[o.Count - 1]) > (BoplFixedMath.Fix)0.9)
            {
                return false;
            }

            BoplFixedMath.Fix area = BoplFixedMath.Fix.Abs(Area(o));
            if (area < PenTuning.PlaneMinArea || area > PenTuning.PlaneMaxArea)
            {
                return false;
            }

            var cen = Vec2.zero;
            foreach (Vec2 p in o)
            {
                cen += p;
            }

            cen /= (BoplFixedMath.Fix)o.Count;
            // a is the point farthest from the vertex average, b the point farthest from a, and c
            // the point farthest from line ab. The cross product there is twice the area of
            // triangle abc.
            int a = Farthest(o, cen);
            int b = Farthest(o, o[a]);
            int c = 0;
            BoplFixedMath.Fix wide = BoplFixedMath.Fix.Zero;
            for (int k = 0; k < o.Count; k++)
            {
                BoplFixedMath.Fix d = BoplFixedMath.Fix.Abs(Vec2.Cross(o[b] - o[a], o[k] - o[a]));
                if (d <= wide)
                {
                    continue;
                }

                wide = d;
                c = k;
            }

            // Triangle abc must cover at least 78% of the outline's area. For an outline area of
            // 10, the triangle needs an area of 7.8 or more.
            if (wide * (BoplFixedMath.Fix)0.5 < area * (BoplFixedMath.Fix)0.78)
            {
                return false;
            }

            Vec2 p0 = o[a];
            Vec2 p1 = o[b];
            Vec2 p2 = o[c];
            BoplFixedMath.Fix path = BoplFixedMath.Fix.Zero;
            for (int k = 1; k < o.Count; k++)
            {
                path += Vec2.Distance(o[k - 1], o[k]);
            }

            // The path sums only consecutive points, without the closing gap, and must stay within
            // 1.6 times the triangle's perimeter.
            if (path > (Vec2.Distance(p0, p1) + Vec2.Distance(p1, p2) + Vec2.Distance(p2, p0)) * (BoplFixedMath.Fix)1.6)
            {
                return false; // a stroke going around the triangle more than once
            }

            // These are the cosines of the angles at p0, p1 and p2; the largest cosine marks the
            // sharpest corner.
            BoplFixedMath.Fix ca = Vec2.Dot(Vec2.NormalizedSafe(p1 - p0), Vec2.NormalizedSafe(p2 - p0));
            BoplFixedMath.Fix cb = Vec2.Dot(Vec2.NormalizedSafe(p0 - p1), Vec2.NormalizedSafe(p2 - p1));
            BoplFixedMath.Fix cc = Vec2.Dot(Vec2.NormalizedSafe(p0 - p2), Vec2.NormalizedSafe(p1 - p2));
            Vec2 at = ca >= cb && ca >= cc ? p0 : cb >= cc ? p1 : p2;
            // The nose runs from the triangle's centroid, not the outline's vertex average, toward
            // the sharpest corner. It is false if that gives a zero vector.
            nose = Vec2.NormalizedSafe(at - (p0 + p1 + p2) / (BoplFixedMath.Fix)3);
            return nose != Vec2.zero;
        }

        private static int Farthest(List<Vec2> pts, Vec2 from)
        {
            // Returns the index of the point with the greatest squared distance from from, with
            // ties going to the earliest point. An empty list yields 0.
            int best = 0;
            BoplFixedMath.Fix bd = BoplFixedMath.Fix.MinValue;
            for (int i = 0; i < pts.Count; i++)
            {
                BoplFixedMath.Fix d = Vec2.SqrMagnitude(pts[i] - from);
                if (d <= bd)
                {
                    continue;
                }

                bd = d;
                best = i;
            }

            return best;
        }

        private static Vec2 Circumcenter(Vec2 a, Vec2 b, Vec2 c, Vec2 fallback)
        {
            // Uses the standard circumcentre formula relative to a. For a = (0,0), b = (2,0) and c
            // = (0,2): den = 8, db = dc = 4, and the result is (8, 8) / 8 = (1, 1).
            Vec2 d = b - a;
            Vec2 e = c - a;
            BoplFixedMath.Fix den = (BoplFixedMath.Fix)2 * Vec2.Cross(d, e);
            // Near-collinear triples give a den close to zero and return fallback instead.
            if (BoplFixedMath.Fix.Abs(den) < (BoplFixedMath.Fix)0.01)
            {
                return fallback;
            }

            BoplFixedMath.Fix db = Vec2.SqrMagnitude(d);
            BoplFixedMath.Fix dc = Vec2.SqrMagnitude(e);
            return a + new Vec2(e.y * db - d.y * dc, d.x * dc - e.x * db) / den;
        }

        private static Vec2 FarthestAxis(List<Vec2> pts)
        {
            // Same farthest-pair search as in DetectArrow. The direction between the two points is
            // flipped so x is never negative, which makes opposite draws of the same line give one
            // axis.
            int tip = 0;
            int baseP = 0;
            BoplFixedMath.Fix sd = BoplFixedMath.Fix.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                for (int j = i + 1; j < pts.Count; j++)
                {
                    BoplFixedMath.Fix s = Vec2.SqrMagnitude(pts[j] - pts[i]);
                    if (s <= sd)
                    {
                        continue;
                    }

                    sd = s;
                    tip = i;
                    baseP = j;
                }
            }

            Vec2 dir = Vec2.NormalizedSafe(pts[baseP] - pts[tip]);
            return dir.x < BoplFixedMath.Fix.Zero ? -dir : dir;
        }

        internal static void ClampSpeed(CompositeBody composite)
        {
            // Each component is first limited to ±1000 so the magnitude is taken on bounded
            // values. The vector is then scaled down to MaxPushSpeed if longer, keeping its
            // direction: a length-5 velocity is multiplied by MaxPushSpeed / 5.
            Vec2 v = composite.combinedBody.velocity;
            if (BoplFixedMath.Fix.Abs(v.x) > (BoplFixedMath.Fix)1000 || BoplFixedMath.Fix.Abs(v.y) > (BoplFixedMath.Fix)1000)
            {
                v = new Vec2(BoplFixedMath.Fix.Clamp(v.x, (BoplFixedMath.Fix)(-1000), (BoplFixedMath.Fix)1000), BoplFixedMath.Fix.Clamp(v.y, (BoplFixedMath.Fix)(-1000), (BoplFixedMath.Fix)1000));
            }

            BoplFixedMath.Fix d = Vec2.Magnitude(v);
            if (d > MaxPushSpeed)
            {
                v = v / d * MaxPushSpeed;
            }

            composite.combinedBody.velocity = v;
        }

        private static void ResolvePlayers()
        {
            // With no solid, non-melting stroke present, all saved safe spots are dropped and no
            // player is touched.
            bool any = false;
            foreach (Stroke st in strokes)
            {
                if (st.State != State.Melting && st.Outline.Count >= 3)
                {
                    any = true;
                    break;
                }
            }

            if (!any)
            {
                safe.Clear();
                return;
            }

            foreach (Player pl in ShadowClones.Combatants())
            {
                if (pl == null || !pl.IsAlive)
                {
                    continue;
                }

                SlimeController slime = PlayerKill.SlimeOf(pl);
                if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy)
                {
                    continue;
                }

                PlayerPhysics physics = slime.playerPhysics;
                PlayerBody body = slime.body;
                if (physics == null || body == null)
                {
                    continue;
                }

                // Ground that is already destroyed is treated as not grounded.
                StickyRoundedRectangle attached = physics.IsGrounded() ? physics.getAttachedGround() : null;
                if (attached != null && attached.IsDestroyed)
                {
                    attached = null;
                }

                // The stroke the player stands on is excluded below, so riding ink never counts as
                // being overlapped by it.
                Stroke carrying = SegOf(attached)?.Stroke;
                BoplFixedMath.Fix radius = physics.radius;
                Stroke drag = null;
                Vec2 surface = Vec2.zero;
                Vec2 normal = Vec2.zero;
                // Takes the first non-melting, unheld stroke whose outline comes within 90% of the
                // player's radius. surface and normal come from that overlap.
                foreach (Stroke st in strokes)
                {
                    if (st == carrying || st.State == State.Melting || st.Held)
                    {
                        continue;
                    }

                    if (st.Outline.Count < 3 || !Overlap(st, body.position, radius * (BoplFixedMath.Fix)0.9, out surface, out normal))
                    {
                        continue;
                    }

                    drag = st;
                    break;
                }

                // Without overlapping ink, a grounded player's ground and local position are saved
                // each tick as the safe spot. The spot of a player with no ground is dropped once
                // it is more than 6 ticks old.
                if (drag == null)
                {
                    if (attached != null)
                    {
                        // Each grounded tick overwrites the player's safe spot.
                        safe[pl.Id] = new SafeSpot { Ground = attached, Local = physics.LocalPlatformPos, Tick = tick };
                    }
                    else if (safe.TryGetValue(pl.Id, out SafeSpot held) && tick - held.Tick > 6)
                    {
                        // Airborne for a while: let go.
                        safe.Remove(pl.Id);
                    }

                    continue;
                }

                // An airborne player touching ink is stuck to the stroke's first live body, placed
                // one radius out along the normal from the surface.
                if (attached == null)
                {
                    // Not grounded: attach to the ink.
                    Seg seg = FirstBody(drag);
                    if (seg == null)
                    {
                        continue;
                    }

                    // If the player's last safe ground belonged to this same stroke, they are
                    // attached directly. Otherwise the landing goes through Land.
                    if (safe.TryGetValue(pl.Id, out SafeSpot back) && SegOf(back.Ground)?.Stroke == drag)
                    {
                        physics.AttachToGround(seg.Body.GetComponent<StickyRoundedRectangle>(), surface + normal * radius);
                    }
                    else
                    {
                        Land(physics, seg, surface, surface + normal * radius);
                    }

                    safe.Remove(pl.Id);
                    DebugSticks++;
                }
                else if (safe.TryGetValue(pl.Id, out SafeSpot ok) && ok.Ground == attached)
                {
                    // A grounded player overlapped by other ink is put back at the saved local
                    // platform position on the same ground, and their grounded speed is zeroed.
                    // Without a matching safe spot nothing is done.
                    setLocalPlatform.Invoke(physics, new object[] { ok.Local });
                    body.position = attached.PositionFromLocalPlayerPos(ok.Local, radius);
                    physics.groundedSpeed = BoplFixedMath.Fix.Zero;
                    DebugBlocks++;
                }
            }
        }

        private static void Land(PlayerPhysics physics, Seg seg, Vec2 surface, Vec2 location)
        {
            // GameLayers.Init runs before GameLayers.Wall is read for the raycast record.
            GameLayers.Init();
            var ri = new RaycastInformation
            {
                pp = seg.Body.hitbox.GetPhysicsParent(),
                layer = GameLayers.Wall,
                nearPos = surface,
                farPos = surface,
                nearDist = (BoplFixedMath.Fix)0.01,
                farDist = (BoplFixedMath.Fix)0.01,
            };

            // The landing is handed to collideWithGround when it is available, with a zero-length
            // raycast at the surface. Otherwise it falls back to a plain AttachToGround.
            if (collideWithGround != null)
            {
                collideWithGround.Invoke(physics, new object[] { ri, location });
            }
            else
            {
                physics.AttachToGround(seg.Body.GetComponent<StickyRoundedRectangle>(), location);
            }
        }

        private static Seg FirstBody(Stroke st)
        {
            // A live body that is not a fill first, then any live body.
            foreach (Seg s in st.Segs)
            {
                if (s.Body != null && !s.Body.IsDestroyed && !s.Erased && !s.Fill)
                {
                    return s;
                }
            }

            foreach (Seg s in st.Segs)
            {
                if (s.Body != null && !s.Body.IsDestroyed && !s.Erased)
                {
                    return s;
                }
            }

            // A stroke whose segments are all destroyed or erased gives null, and callers skip the
            // player.
            return null;
        }

        internal static bool Overlap(Stroke st, Vec2 world, BoplFixedMath.Fix r, out Vec2 surface, out Vec2 normal)
        {
            // Works in the stroke's local frame. It reports a hit when the point is inside the
            // outline or within r of an edge, returning the nearest edge point in world space and
            // a world-space normal.
            surface = normal = Vec2.zero;
            Vec2 p = Local(st, world);
            // Points farther than r outside the stroke's bounding box are rejected without walking
            // the outline.
            if (p.x < st.BoundMin.x - r || p.y < st.BoundMin.y - r || p.x > st.BoundMax.x + r || p.y > st.BoundMax.y + r)
            {
                return false;
            }

            List<Vec2> o = st.Outline;
            bool inside = false;
            BoplFixedMath.Fix best = BoplFixedMath.Fix.MaxValue;
            Vec2 at = p;
            Vec2 nrm = Vec2.up;
            for (int i = 0, j = o.Count - 1; i < o.Count; j = i++)
            {
                Vec2 a = o[i];
                Vec2 b = o[j];
                // Even-odd ray cast against edge (o[j], o[i]). The a.y/b.y test guarantees b.y !=
                // a.y, so the division never sees zero.
                if (a.y > p.y != b.y > p.y && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }

                Vec2 e = o[(i + 1) % o.Count] - a;
                BoplFixedMath.Fix lenSq = Vec2.SqrMagnitude(e);
                if (lenSq <= BoplFixedMath.Fix.Zero)
                {
                    continue;
                }

                // This is the nearest point on edge o[i] to o[i + 1], found by clamping the
                // projection to [0, 1]. The edge's normal is remembered along with the closest
                // edge.
                Vec2 q = a + e * BoplFixedMath.Fix.Clamp01(Vec2.Dot(p - a, e) / lenSq);
                BoplFixedMath.Fix d = Vec2.SqrMagnitude(p - q);
                if (d >= best)
                {
                    continue;
                }

                best = d;
                at = q;
                nrm = Vec2.MulByI(Vec2.NormalizedSafe(e));
            }

            // With r = 0.5, an outside point 0.3 from the outline has best = 0.09 < 0.25 and
            // counts as overlapping.
            if (!inside && best >= r * r)
            {
                return false;
            }

            BoplFixedMath.Fix dist = BoplFixedMath.Fix.Sqrt(best);
            // Inside, or practically on the edge, the nearest edge's normal is used. Otherwise the
            // normal points from the nearest edge point to p.
            Vec2 local = inside || dist <= (BoplFixedMath.Fix)0.001 ? nrm : (p - at) / dist;
            surface = World(st, at);
            // The local normal is rotated into world space by complex multiplication with the
            // stroke's Rotation.
            normal = Vec2.ComplexMul(local, new Vec2(st.Rotation));
            return true;
        }

        internal static Stroke GreenOf(BoplBody body)
        {
            // Maps a physics body through its Boulder hitbox's parent id to a registered segment.
            // It returns the stroke only for green ink that is anchored and not melting.
            if (body == null || strokes.Count == 0)
            {
                return null;
            }

            Boulder b = body.GetComponent<Boulder>();
            if (b == null || b.hitbox == null || !bodies.TryGetValue(b.hitbox.GetPhysicsParent().instanceId, out Seg s))
            {
                return null;
            }

            Stroke st = s.Stroke;
            return st != null && st.Color == Ink.Green && st.Anchor != null && st.State != State.Melting ? st : null;
        }

        internal static bool IsFixedInk(BoplBody body)
        {
            if (body == null || strokes.Count == 0)
            {
                return false;
            }

            Boulder b = body.GetComponent<Boulder>();
            // True for any registered ink body whose stroke is not green, melting or not.
            return b != null && b.hitbox != null && bodies.TryGetValue(b.hitbox.GetPhysicsParent().instanceId, out Seg s)
                   && s.Stroke != null && s.Stroke.Color != Ink.Green;
        }

        internal static CompositeBody Composite(Stroke st)
        {
            // Looks the anchor's hitbox parent up among the rounded-rect bodies. It returns that
            // body's composite parent, or null if the anchor is gone or unregistered.
            Boulder b = st.Anchor;
            if (b == null || b.IsDestroyed || !PhysicsUtil.IsAlive(b.hitbox))
            {
                return null;
            }

            PhysicsBodyList<RoundedRect> list = DetPhysics.Get().roundedRects;
            int id = b.hitbox.GetPhysicsParent().instanceId;
            return list.ContainsParent(id) ? list.physicsBodies[list.ColliderIndex(id)].compositeParent : null;
        }

        internal static void OnMagnetShoot(Stroke st, Vec2 dir, int thrower)
        {
            // Stores a velocity of ThrowSpeed along dir and who threw it.
            st.Throw = Vec2.NormalizedSafe(dir) * ThrowSpeed;
            st.Thrower = thrower;
        }

        private static void TickThrow(Stroke st, BoplFixedMath.Fix dt)
        {
            // Runs only while ThrowTime is positive. ThrowTime is reduced before the checks, so
            // the tick on which it runs out still hits players.
            if (st.ThrowTime <= BoplFixedMath.Fix.Zero)
            {
                return;
            }

            st.ThrowTime -= dt;
            st.ThrownAge += dt;
            CompositeBody c = Composite(st);
            BoplFixedMath.Fix speed = c != null ? Vec2.Magnitude(c.combinedBody.velocity) : BoplFixedMath.Fix.Zero;
            // After the first 0.1 of age, a stroke slowing below PenTuning.ThrowKillSpeed ends the
            // throw, as does being picked up.
            if (st.Held || (st.ThrownAge > (BoplFixedMath.Fix)0.1 && speed < PenTuning.ThrowKillSpeed))
            {
                st.ThrowTime = BoplFixedMath.Fix.Zero;
                return;
            }

            foreach (Player pl in ShadowClones.Combatants())
            {
                if (pl == null || !pl.IsAlive)
                {
                    continue;
                }

                // The thrower is immune until the stroke's age reaches PenTuning.ThrowOwnerSafe.
                if (pl.Id == st.Thrower && st.ThrownAge < PenTuning.ThrowOwnerSafe)
                {
                    continue;
                }

                // Riding it.
                SlimeController slime = PlayerKill.SlimeOf(pl);
                PlayerPhysics physics = slime != null ? slime.playerPhysics : null;
                // Players standing on this stroke are not hit by it.
                if (physics != null && physics.IsGrounded() && SegOf(physics.getAttachedGround())?.Stroke == st)
                {
                    continue;
                }

                // Falls back to PenTuning.BodyRadius scaled by the player's scale when no physics
                // component is found.
                BoplFixedMath.Fix r = physics != null ? physics.radius : PenTuning.BodyRadius * pl.Scale;
                if (Overlap(st, pl.Position, r * (BoplFixedMath.Fix)0.95, out _, out _))
                {
                    DebugThrowTouches++;
                    // The kill is credited to the thrower, or to the owner when Thrower is
                    // negative. The hit effect plays only if Kill reports success.
                    if (Kill(pl, st.Thrower >= 0 ? st.Thrower : st.Owner))
                    {
                        DebugThrowKills++;
                        PenFx.ThrowHit((UnityEngine.Vector2)pl.Position);
                    }
                }
            }
        }
    }
}
