using System;
using System.Collections.Generic;
using BoplFixedMath;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>Classifies a stroke into a shape. Deterministic: all arithmetic is
        /// fixed-point.</summary>
        private static ShapeInfo Classify(List<Vec2> pts, Ink color, int depth)
        {
            var info = new ShapeInfo { Kind = InkShape.None };
            // Fewer than 6 samples always yields None.
            if (pts == null || pts.Count < 6) return info;

            // The copy keeps the caller's list untouched by the trimming and RemoveAt below.
            var p = new List<Vec2>(pts);   // the stroke, possibly trimmed below; the tests read this
            int n0 = p.Count;
            Fix len = Fix.Zero;
            for (int i = 1; i < n0; i++) len += Vec2.Distance(p[i - 1], p[i]);
            Fix endGap = Vec2.Distance(p[0], p[n0 - 1]);

            // An overshoot past the start: look for a pair of points near the two ends
            // (within a short reach of path) that lie closer together than the ends do,
            // and cut the stroke there.
            if (n0 >= 10)
            {
                // For example, a stroke of length 30 may give up 3.6 of path, and one of length 10
                // the floor of 2.
                Fix backReach = Fix.Max((Fix)2, len * (Fix)0.12);
                Fix[] cum = new Fix[n0];
                for (int i = 1; i < n0; i++)
                    cum[i] = cum[i - 1] + Vec2.Distance(p[i - 1], p[i]);
                // The search covers only the first and last fifth. For example, with n0 = 50 it
                // uses i0 <= 10 and j0 >= 39.
                int best0 = 0, best1 = n0 - 1, maxK = n0 / 5, minJ = n0 - 1 - n0 / 5;
                Fix bestGap = endGap;
                for (int i0 = 0; i0 <= maxK && cum[i0] <= backReach; i0++)
                    for (int j0 = n0 - 1; j0 >= minJ; j0--)
                    {
                        // j0 only decreases, so the tail part of the reach only grows and j0 <= i0
                        // + 6 stays true. Breaking here is therefore final for this i0. The gap of
                        // more than 6 leaves any cut with at least 8 samples, which is the minimum
                        // the closed test needs.
                        if (j0 <= i0 + 6 || cum[i0] + cum[n0 - 1] - cum[j0] > backReach) break;
                        Fix g = Vec2.Distance(p[i0], p[j0]);
                        // The new pair must beat the best gap so far by at least 0.05 and lie
                        // within max(0.6, half the end gap). For example, an end gap of 2 allows a
                        // cut only at pairs within 1.
                        if (g < bestGap - (Fix)0.05 &&
                            g <= Fix.Max((Fix)0.6, endGap * (Fix)0.5))
                        { bestGap = g; best0 = i0; best1 = j0; }
                    }
                if (best0 > 0 || best1 < n0 - 1)
                {
                    // Cut only when the result would still pass the closed bound below, checked
                    // against the untrimmed length.
                    Fix maxSeg = Fix.Max(Fix.One, len * (Fix)0.15);
                    if (bestGap <= maxSeg)
                    {
                        p = p.GetRange(best0, best1 - best0 + 1);
                        n0 = p.Count;
                        endGap = bestGap;
                        len = Fix.Zero;
                        for (int i = 1; i < n0; i++) len += Vec2.Distance(p[i - 1], p[i]);
                    }
                }
            }

            // Closed = the stroke comes back around: its end lies within 1 or 15% of its
            // length from its start.
            bool closed = n0 >= 8 && endGap <= Fix.Max(Fix.One, len * (Fix)0.15);

            // The n0 > 8 guard keeps at least 8 samples after removal.
            if (closed && endGap < PenTuning.Step * (Fix)0.5 && n0 > 8)
            {
                p.RemoveAt(n0 - 1);   // exact closure repeats the first sample
                n0--;
            }
            info.Length = len;
            info.Closed = closed;
            // This reads the untrimmed stroke, over its last three segments at most.
            info.EndDir = Vec2.NormalizedSafe(pts[pts.Count - 1] - pts[Math.Max(0, pts.Count - 4)]);

            // Centroid, radial spread, total turning (plus the seam turn of closed
            // strokes).
            Vec2 c = Vec2.zero;
            foreach (Vec2 v in p) c += v;
            c /= (Fix)n0;
            var r = new Fix[n0];
            Fix rmin = Fix.MaxValue, rmax = Fix.Zero, rsum = Fix.Zero;
            for (int i = 0; i < n0; i++)
            {
                r[i] = Vec2.Distance(p[i], c);
                rmin = Fix.Min(rmin, r[i]);
                rmax = Fix.Max(rmax, r[i]);
                rsum += r[i];
            }
            Fix rmean = rsum / (Fix)n0;

            info.Center = c;

            Fix total = Fix.Zero, absTotal = Fix.Zero;
            for (int i = 1; i < n0 - 1; i++)
            {
                Fix t = Turn(p[i] - p[i - 1], p[i + 1] - p[i]);
                total += t;
                absTotal += Fix.Abs(t);
            }
            if (closed)
            {
                Vec2 seg0 = p[n0 - 1] - p[n0 - 2];
                Vec2 seg1 = p[1] - p[0];
                Vec2 gap = p[0] - p[n0 - 1];
                // 0.0025 is 0.05². A longer seam gap counts as its own segment with two turns. A
                // shorter one joins the last and first segments directly.
                Fix seam = Vec2.SqrMagnitude(gap) > (Fix)0.0025
                    ? Turn(seg0, gap) + Turn(gap, seg1)
                    : Turn(seg0, seg1);
                total += seam;
                absTotal += Fix.Abs(seam);
            }
            info.Turning = total;
            info.AbsTurning = absTotal;
            // Zero net turning counts as positive.
            info.Sign = total >= Fix.Zero ? 1 : -1;

            // Corners: vertices whose bend over ±2 samples is at least 60° and a
            // local peak.
            Fix bend = Fix.Abs(total);
            var bends = new Fix[n0];       // + left / − right
            var isBend = new bool[n0];
            for (int i = 0; i < n0; i++)
            {
                int a = i - 2, b = i + 2;
                // Open strokes leave the first and last two samples without a bend.
                if (closed) { a = (a + n0) % n0; b %= n0; }
                else if (a < 0 || b >= n0) continue;
                bends[i] = Turn(p[i] - p[a], p[b] - p[i]);
                isBend[i] = true;
            }
            var corners = new List<int>();
            for (int i = 0; i < n0; i++)
            {
                if (!isBend[i] || Fix.Abs(bends[i]) < Deg60) continue;
                // local peak over the ±2-vertex window
                bool peak = true;
                for (int d = -2; d <= 2 && peak; d++)
                {
                    if (d == 0) continue;
                    int j = i + d;
                    if (closed) j = (j + n0) % n0;
                    else if (j < 0 || j >= n0) continue;
                    if (!isBend[j]) continue;
                    Fix nb = Fix.Abs(bends[j]);
                    // Equal bends are settled by index, so a plateau of equal bends gives exactly
                    // one corner.
                    if (nb > Fix.Abs(bends[i]) || (nb == Fix.Abs(bends[i]) && j < i))
                        peak = false; // a bigger (or equal but earlier) vertex nearby: we are only the shoulder
                }
                if (peak) corners.Add(i);
            }
            int strong = 0;                // corners bending at least 75°
            int along = 0;                 // ... of which turning the stroke's own way
            int far = 0;                   // ... of which standing at least 45% of the max radius out
            foreach (int i in corners)
            {
                if (Fix.Abs(bends[i]) < Deg75) continue;
                strong++;
                if ((bends[i] > Fix.Zero) == (total > Fix.Zero)) along++;
                if (r[i] >= rmax * (Fix)0.45) far++;
            }
            info.Corners = strong;

            // Star tips: how often the radius rises above 62% of its range after
            // having dropped back below 38%.
            int tips = 0;
            if (closed && rmax > rmin)
            {
                // The gap between the two levels stops jitter around one level from counting extra
                // tips. For example, rmin 1 and rmax 3 give far2 2.24 and near 1.76.
                Fix far2 = rmin + (rmax - rmin) * (Fix)0.62;   // standing out
                Fix near = rmin + (rmax - rmin) * (Fix)0.38;   // back in
                int start = 0;
                // Starting from the innermost sample means the count begins "back in" (rmin <
                // near). A tip that straddles index 0 is then counted once, not twice. The loop
                // runs to k = n0 so that it wraps back onto the start.
                for (int i = 1; i < n0; i++) if (r[i] < r[start]) start = i;
                bool above = false;
                for (int k = 0; k <= n0; k++)
                {
                    Fix rk = r[(start + k) % n0];
                    if (!above && rk > far2) { tips++; above = true; }
                    else if (above && rk < near) above = false;
                }
            }
            info.Tips = tips;

            // Roundness: 4πA/P² (1 for a perfect circle), scaled up by the number of
            // full turns the stroke completes. Closed strokes only.
            Fix roundness = Fix.Zero;
            if (closed)
            {
                Fix area = Fix.Abs(Area(p));
                Fix peri = len + endGap;
                if (peri > Fix.Zero)
                    roundness = (Fix)12.566 * area / (peri * peri)
                         * Fix.Max(Fix.One, Fix.Round(bend / Fix.PiTimes2));
            }
            info.Roundness = roundness;

            // A stroke passing within 0.05 of its centroid gets 100 instead of a near-zero
            // division.
            Fix radialRatio = rmin > (Fix)0.05 ? rmax / rmin : (Fix)100;

            // Self-crossings. A closed stroke whose ends don't meet gets its first point
            // appended, so the seam counts too.
            var segPath = p;
            // A seam shorter than 0.05 adds no extra segment.
            if (closed && Vec2.Distance(p[n0 - 1], p[0]) >= (Fix)0.05)
            {
                segPath = new List<Vec2>(p);
                segPath.Add(p[0]);
            }
            int crossings = Crossings(segPath, closed, 8);
            info.Crossings = crossings;

            // The clean vertex chain and its bend statistics.
            var cleanBend = new List<Fix>();
            var clean = Vertices(p, closed, out cleanBend);
            int tipLike = 0, wideBends = 0, posTips = 0, negTips = 0, crumple = 0, rebound = 0;
            Fix posSum = Fix.Zero, negSum = Fix.Zero;
            for (int v = 0; v < clean.Count; v++)
            {
                Fix b = Fix.Abs(cleanBend[v]);
                if (b >= Deg168) wideBends++;
                if (b >= Deg100)
                {
                    tipLike++;
                    if (cleanBend[v] > Fix.Zero) { posTips++; posSum += b; }
                    else { negTips++; negSum += b; }
                }
                bool same = (cleanBend[v] > Fix.Zero) == (total > Fix.Zero);
                if (same && b >= Deg80) crumple++;
                else if (!same && b >= Deg30) rebound++;
            }

            // Aspect, winding and the layout of the tips around the centre.
            Spread(p, c, closed, clean, cleanBend, total, rmax,
                out info.Aspect, out info.Winding, out info.TipGap, out info.TipRatio, out info.TipPlaces);

            // Stars. Strokes without self-crossings (traced outlines) get the looser
            // tip-gap limit; self-crossing ones must show at least four tip places.
            bool looksLikeAStar = info.TipGap <= (crossings == 0 ? StarTipGapOutline : StarTipGap)
                                  && info.TipRatio >= StarTipRatio
                                  && info.Aspect <= StarAspect
                                  && Fix.Abs(info.Winding) <= StarWinding
                                  && (crossings == 0 || info.TipPlaces >= 4);
            if (looksLikeAStar && closed && tips >= 5 && radialRatio >= (Fix)1.35
                && rmax >= (Fix)0.8 && bend >= (Fix)4.5 && wideBends <= 1)
            {
                // && binds tighter than ||. This reads as along >= 4, or tips >= 6 with
                // radialRatio >= 1.5.
                if (along >= 4 || tips >= 6 && radialRatio >= (Fix)1.5)
                {
                    info.Kind = InkShape.Star;
                    info.Radius = rmax;
                    return Done(info);
                }
            }
            if (looksLikeAStar && closed && rmax >= (Fix)0.8)
            {
                // Two alternatives, grouped by && before ||: a self-crossing pentagram, or a
                // traced outline whose sharp bends alternate with counter-bends.
                if (crossings >= 3 && Pentagram(posTips, posSum, negTips, negSum)
                    || wideBends <= 1 && bend >= (Fix)4.5 && bend <= (Fix)8.5
                       && crumple >= 4 && crumple <= 9 && rebound >= 3 && Alternates(cleanBend, total))
                {
                    info.Kind = InkShape.Star;
                    info.Radius = rmax;
                    info.Tips = Math.Max(tips, tipLike >= 4 && crossings >= 3 ? tipLike : crumple);
                    return Done(info);
                }
            }

            // Spirals: lots of turning, mostly winding around the centre, and one end
            // much further out than the other.
            if (bend >= (Fix)8.4 && far <= 3 && Fix.Abs(info.Winding) >= bend * SpiralWinding
                && info.Aspect <= SpiralAspect)
            {
                int head = Math.Max(2, n0 / 4);
                Fix s0 = Fix.Zero, s1 = Fix.Zero;
                for (int i = 0; i < head; i++)
                {
                    s0 += r[i];
                    s1 += r[n0 - 1 - i];
                }
                // This compares the radius near one end with the other. For example, n0 = 40
                // averages the first and last 10 samples, and the 0.01 floor avoids division by
                // zero.
                Fix wind = Fix.Max(s0, s1) / Fix.Max((Fix)0.01, Fix.Min(s0, s1));
                bool isSpiral;
                // Round, closed, under about 2.3 turns and ends at similar radius is left to the
                // circle test.
                if (closed && roundness >= (Fix)0.7 && bend <= (Fix)14.5 && wind < (Fix)1.4)
                    isSpiral = false;  // circle territory
                else
                    isSpiral = wind >= (Fix)1.4 && radialRatio >= (Fix)1.6 || bend >= (Fix)16.3;
                if (isSpiral)
                {
                    info.Kind = InkShape.Spiral;
                    info.Radius = rmax;
                    return Done(info);
                }
            }

            // Circle: closed strokes by roundness and few corners; open arcs by how
            // evenly they keep their distance from a centre.
            if (bend >= (Fix)4 && bend <= (Fix)14.5 && rmean >= (Fix)0.5)
            {
                bool ringish;
                if (closed)
                {
                    int sharp = 0;
                    foreach (Fix t in cleanBend)
                        if (Fix.Abs(t) >= Deg85) sharp++;
                    ringish = roundness >= (Fix)0.66 && radialRatio <= (Fix)2.4 && strong <= 2
                        && corners.Count <= 2 && (sharp <= 2 || roundness >= (Fix)0.85);
                }
                else
                {
                    Vec2 center = bend >= (Fix)5.6 ? c : Circumcenter(p[0], p[n0 / 2], p[n0 - 1], c);
                    Fix sum = Fix.Zero;
                    for (int i = 0; i < n0; i++) sum += Vec2.Distance(p[i], center);
                    Fix radius = sum / (Fix)n0;
                    Fix dev = Fix.Zero;
                    for (int i = 0; i < n0; i++)
                        dev = Fix.Max(dev, Fix.Abs(Vec2.Distance(p[i], center) - radius));
                    ringish = bend >= (Fix)4.2 && radius >= (Fix)0.5 && dev <= radius * (Fix)0.35
                        && strong <= 1;
                    if (ringish)
                    {
                        c = center;
                        rmean = radius;
                    }
                }

                if (ringish)
                {
                    info.Kind = InkShape.Circle;
                    info.Center = c;
                    info.Radius = rmean;
                    return Done(info);
                }
            }

            // Infinity: two lobes crossing, with little net turning.
            if (n0 >= 12 && len >= (Fix)4 && crossings >= 1 && crossings <= 3
                && bend <= (Fix)3.5 && absTotal >= (Fix)8.5 && strong <= 3
                && TwoLobes(segPath, closed))
            {
                info.Kind = InkShape.Infinity;
                info.Radius = rmax;
                info.Dir = FarthestAxis(p);
                return Done(info);
            }
            // An open stroke that contains a loop: classify the loop on its own.
            if (!closed && depth == 0)
            {
                List<Vec2> loop = ExtractLoop(p, len);
                if (loop != null)
                {
                    // Recursion goes at most one level deep. The loop's result keeps the outer
                    // stroke's end direction.
                    ShapeInfo sub = Classify(loop, color, depth + 1);
                    if (sub.Kind == InkShape.Star || sub.Kind == InkShape.Circle)
                    {
                        sub.EndDir = info.EndDir;
                        return Done(sub);
                    }
                }
            }
            if (!closed && DetectArrow(p, out var arrow))
            {
                info.Kind = InkShape.Arrow;
                info.Dir = arrow;
                info.Radius = rmax;
                return Done(info);
            }
            // Only green ink is tested for a plane, which is reported as InkShape.Triangle.
            if (color == Ink.Green && DetectPlane(p, out var plane))
            {
                info.Kind = InkShape.Triangle;
                info.Dir = plane;
                info.Radius = rmax;
                return Done(info);
            }
            if (!closed && len >= (Fix)3 && crossings == 0 && bend <= (Fix)5)
            {
                // Zigzag: corners alternating in direction while the stroke progresses
                // along one axis.
                Vec2 a0 = pts[0];
                Vec2 a1 = pts[pts.Count - 1];
                Fix span = Vec2.Distance(a0, a1);
                Vec2 axis = span > Fix.Zero ? (a1 - a0) / span : Vec2.zero;
                if (corners.Count >= 3)
                {
                    Vec2 tail = (p[corners[0]] + p[corners[1]]) * (Fix)0.5;
                    Vec2 dir = Vec2.NormalizedSafe(
                        (p[corners[corners.Count - 2]] + p[corners[corners.Count - 1]]) * (Fix)0.5 - tail);
                    if (dir != Vec2.zero) axis = dir;
                }
                int alt = 0;
                for (int i = 1; i < corners.Count; i++)
                    if ((bends[corners[i]] > Fix.Zero) != (bends[corners[i - 1]] > Fix.Zero)) alt++;
                // Red ink needs only two corners.
                int need = color == Ink.Red ? 2 : 3;
                // For example, four corners need three alternations, while five or more may miss
                // one.
                if (corners.Count >= need && alt >= corners.Count - 1 - (corners.Count >= 5 ? 1 : 0)
                    && Progresses(p, corners, axis) && !Stairs(p, corners, bends))
                {
                    info.Kind = InkShape.Zigzag;
                    info.Dir = axis;
                    info.Corners = corners.Count;
                    info.Radius = span * (Fix)0.5;
                    return Done(info);
                }
                if (ZigzagByVertices(p, clean, cleanBend, color, out var vAxis, out int vCount))
                {
                    info.Kind = InkShape.Zigzag;
                    info.Dir = vAxis;
                    info.Corners = vCount;
                    info.Radius = span * (Fix)0.5;
                    return Done(info);
                }
            }
            return Done(info);
        }

        /// The stroke reduced to its vertices: Ramer–Douglas–Peucker with a tolerance
        /// scaled to the drawing's size, then neighbouring gentle (&lt;100°) same-way bends
        /// that sit close together are merged into one. Open strokes lose their two end
        /// vertices. <paramref name="turn"/> receives each kept vertex's bend.
        private static List<int> Vertices(List<Vec2> p, bool closed, out List<Fix> turn)
        {
            int n = p.Count;
            turn = new List<Fix>();
            var keep = new List<int>();
            if (n < 3) return keep;

            Fix minX = Fix.MaxValue, maxX = Fix.MinValue, minY = Fix.MaxValue, maxY = Fix.MinValue;
            foreach (Vec2 v in p)
            {
                minX = Fix.Min(minX, v.x); maxX = Fix.Max(maxX, v.x);
                minY = Fix.Min(minY, v.y); maxY = Fix.Max(maxY, v.y);
            }
            // 7% of the bounding-box diagonal, clamped into 0.18..0.45
            Fix tol = Fix.Clamp(
                Vec2.Magnitude(new Vec2(maxX - minX, maxY - minY)) * (Fix)0.07,
                (Fix)0.18, (Fix)0.45);

            // Ramer–Douglas–Peucker: keep the vertex farthest from the chord of a
            // subproblem if it lies beyond the tolerance, and recurse on both halves;
            // the two end-points are always kept.
            var alive = new bool[n];
            alive[0] = alive[n - 1] = true;
            var stack = new Stack<int>();
            stack.Push(0);
            stack.Push(n - 1);
            while (stack.Count > 0)
            {
                int b = stack.Pop();
                int a = stack.Pop();
                // The search starts at tol, so only samples strictly beyond the tolerance split a
                // span.
                Fix peak = tol;
                int peakAt = -1;
                for (int i = a + 1; i < b; i++)
                {
                    Fix dist = ShapeGap(p[i], p[a], p[b]);
                    if (dist > peak) { peak = dist; peakAt = i; }
                }
                if (peakAt >= 0)
                {
                    alive[peakAt] = true;
                    // The pairs are popped b first, then a, so each pair is pushed a first.
                    stack.Push(a);
                    stack.Push(peakAt);
                    stack.Push(peakAt);
                    stack.Push(b);
                }
            }
            for (int i = 0; i < n; i++) if (alive[i]) keep.Add(i);
            // a closed stroke's last vertex sitting on its first one is the same vertex
            if (closed && keep.Count > 3 && Vec2.Distance(p[keep[keep.Count - 1]], p[keep[0]]) < (Fix)0.6)
                keep.RemoveAt(keep.Count - 1);

            int m = keep.Count;
            turn = new List<Fix>();
            for (int i = 0; i < m; i++)
            {
                if (!closed)
                {
                    if (i == 0 || i == m - 1) { turn.Add(Fix.Zero); continue; }
                }
                Vec2 prev = p[keep[(i - 1 + m) % m]];
                Vec2 here = p[keep[i]];
                Vec2 next = p[keep[(i + 1) % m]];
                turn.Add(Turn(here - prev, next - here));
            }

            // Merge pairs of gentle same-way bends that lie closer together than blen.
            Fix blen = Fix.Max((Fix)0.7, tol * (Fix)2.5);
            for (int i = 0; i + 1 < keep.Count && keep.Count > 2;)
            {
                // For open strokes, pairs that include the first or last kept vertex are never
                // merged.
                if (!closed && (i == 0 || i + 2 == keep.Count)) { i++; continue; }
                // Comparison binds tighter than ==, so this compares the two signs. The zero check
                // keeps the zero-turn end vertices of open strokes out of any merge.
                if (turn[i] != Fix.Zero && turn[i + 1] != Fix.Zero
                    && turn[i] > Fix.Zero == turn[i + 1] > Fix.Zero
                    && Fix.Abs(turn[i]) < Deg100 && Fix.Abs(turn[i + 1]) < Deg100
                    && Vec2.Distance(p[keep[i]], p[keep[i + 1]]) < blen)
                {
                    turn[i] = turn[i] + turn[i + 1];
                    // The integer midpoint rounds down.
                    keep[i] = (keep[i] + keep[i + 1]) / 2;   // on the middle of the pair
                    keep.RemoveAt(i + 1);
                    turn.RemoveAt(i + 1);
                    // The index does not advance, so the merged bend may absorb the next one while
                    // the sum stays under 100°. For example, 40° + 50° can merge again, but 60° +
                    // 50° cannot.
                    continue;
                }
                i++;
            }
            if (!closed)
            {
                // the end-points of an open stroke are no vertices
                keep.RemoveAt(keep.Count - 1);
                turn.RemoveAt(turn.Count - 1);
                if (keep.Count > 0) { keep.RemoveAt(0); turn.RemoveAt(0); }
            }
            return keep;
        }

        /// Distance from `q` to the segment from `a` to `b`.
        private static Fix ShapeGap(Vec2 q, Vec2 a, Vec2 b)
        {
            Vec2 ab = b - a;
            Fix len2 = Vec2.SqrMagnitude(ab);
            // A chord shorter than 0.001 is treated as the point a.
            if (len2 <= (Fix)0.000001) return Vec2.Distance(q, a);
            // Clamping t measures the distance to the segment, not to the infinite line.
            Fix t = Fix.Clamp(Vec2.Dot(q - a, ab) / len2, Fix.Zero, Fix.One);
            return Vec2.Distance(q, a + ab * t);
        }

        /// True when the dominant bend direction has at least four tip-like bends summing
        /// to at least 8.5 radians, and the other direction has at most two.
        private static bool Pentagram(int posTips, Fix posSum, int negTips, Fix negSum)
        {
            bool posWins = posSum >= negSum;
            int tips = posWins ? posTips : negTips;
            int otherTips = posWins ? negTips : posTips;
            Fix sum = posWins ? posSum : negSum;
            // Ties go to the positive direction. For example, five pentagram tips of about 144°
            // (2.51 rad) sum to 12.6.
            return tips >= 4 && sum >= (Fix)8.5 && otherTips <= 2;
        }

        /// True when there are at least four sharp (≥80°) bends the stroke's own way and
        /// nearly all of them follow a counter-bend (≥30° the other way) — the
        /// alternation of a star's tips and valleys.
        private static bool Alternates(List<Fix> turn, Fix total)
        {
            int sharp = 0, followed = 0;
            bool over = false, lastOver = false;
            for (int i = 0; i < turn.Count; i++)
            {
                Fix b = Fix.Abs(turn[i]);
                bool same = (turn[i] > Fix.Zero) == (total > Fix.Zero);
                // lastOver is true after any counted bend, so followed counts own-way sharp bends
                // whose last counted bend was a counter-bend. Own-way bends between 30° and 80°
                // are ignored.
                if (same && b >= Deg80) { if (lastOver && !over) followed++; sharp++; over = true; lastOver = true; }
                else if (!same && b >= Deg30) { over = false; lastOver = true; }
            }
            // For example, five sharp tips need at least three of them to follow a counter-bend.
            return sharp >= 4 && followed >= sharp - 2;
        }

        /// Zigzag test on the clean vertex chain: the bends of at least 35° must
        /// alternate in direction and progress along one axis. `axis` comes back along
        /// the stroke, `count` is the number of such bends.
        private static bool ZigzagByVertices(List<Vec2> p, List<int> verts, List<Fix> turn,
            Ink color, out Vec2 axis, out int count)
        {
            axis = Vec2.zero;
            count = 0;
            var keep = new List<int>();
            var bend = new List<Fix>();
            for (int i = 0; i < verts.Count; i++)
                if (Fix.Abs(turn[i]) < Deg35) continue;
                else { keep.Add(verts[i]); bend.Add(turn[i]); }
            int need = color == Ink.Red ? 2 : 3;
            if (keep.Count < need) return false;
            int alt = 0;
            for (int i = 1; i < keep.Count; i++)
                if ((bend[i] > Fix.Zero) != (bend[i - 1] > Fix.Zero)) alt++;
            // For example, four bends need three alternations, while five or more may miss one.
            if (alt < keep.Count - 1 - (keep.Count >= 5 ? 1 : 0)) return false;
            Vec2 a = p[0];
            Vec2 b = p[p.Count - 1];
            Fix len = Vec2.Distance(a, b);
            axis = len > Fix.Zero ? (b - a) / len : Vec2.zero;
            // with three or more bends, the axis runs from the middle of the first pair
            // to the middle of the last pair
            if (keep.Count >= 3)
            {
                Vec2 tail = (p[keep[0]] + p[keep[1]]) * (Fix)0.5;
                Vec2 head = (p[keep[keep.Count - 2]] + p[keep[keep.Count - 1]]) * (Fix)0.5;
                Vec2 dir = Vec2.NormalizedSafe(head - tail);
                if (dir != Vec2.zero) axis = dir;
            }
            if (!Progresses(p, keep, axis)) return false;
            // segments all axis-aligned and alternating horizontal/vertical: a
            // staircase, not a zigzag
            int kind = -1;
            bool staircase = keep.Count >= 2;
            for (int i = 1; i < keep.Count && staircase; i++)
            {
                Vec2 d = p[keep[i]] - p[keep[i - 1]];
                Fix adx = Fix.Abs(d.x);
                Fix ady = Fix.Abs(d.y);
                // 0.36 is about tan 20°. Category 0 is near-horizontal, 1 is near-vertical and 2
                // is diagonal. Any diagonal segment, or two like segments in a row, rules out the
                // staircase.
                int k = ady <= adx * (Fix)0.36 ? 0 : adx <= ady * (Fix)0.36 ? 1 : 2;
                if (k == 2 || k == kind) staircase = false;
                kind = k;
            }
            if (staircase) return false;
            count = keep.Count;
            return true;
        }

        /// How the stroke spreads around its centre `c`: the aspect of its principal
        /// second moments, the winding around the centre, and for the tip-like vertices
        /// the largest angular gap between neighbours (full turn with fewer than three),
        /// the ratio of their nearest to their farthest distance, and how many separate
        /// places they occupy.
        private static void Spread(List<Vec2> p, Vec2 c, bool closed, List<int> verts,
            List<Fix> vturn, Fix total, Fix rmax,
            out Fix aspect, out Fix winding, out Fix tipGap, out Fix tipRatio, out int tipPlaces)
        {
            int n = p.Count;
            // Aspect: square root of the ratio of the principal second moments.
            Fix sxx = Fix.Zero, syy = Fix.Zero, sxy = Fix.Zero;
            foreach (Vec2 q in p)
            {
                Vec2 d = q - c;
                sxx += d.x * d.x;
                syy += d.y * d.y;
                sxy += d.x * d.y;
            }
            Fix h = (sxx - syy) * (Fix)0.5;
            Fix m2 = (sxx + syy) * (Fix)0.5;
            // lmax and lmin are the eigenvalues of the second-moment matrix [[sxx, sxy], [sxy,
            // syy]]: m2 ± sqrt(h² + sxy²).
            Fix root = Fix.Sqrt(h * h + sxy * sxy);
            Fix lmax = m2 + root;
            // The floor caps lmax/lmin just under 10000, so aspect stays below 100 and never
            // divides by zero. A stroke lying on one straight line has lmin = 0 and so lands on
            // this floor.
            Fix lmin = Fix.Max(m2 - root, (lmax + (Fix)0.0001) * (Fix)0.0001);
            aspect = lmax > Fix.Zero ? Fix.Sqrt(lmax / lmin) : Fix.One;

            // Winding: the angle swept around the centre, skipping samples too close
            // to it; closed strokes include the way back to the first sample.
            winding = Fix.Zero;
            Fix minGap = (Fix)0.15;
            int prev = -1;
            for (int k = 0; k <= (closed ? n : n - 1); k++)
            {
                int i = k % n;
                // Samples within 0.15 of the centre are skipped because their angle is unstable.
                // The closed case revisits sample 0 to close the sweep.
                if (Vec2.Magnitude(p[i] - c) < minGap) continue;
                if (prev >= 0)
                    winding = winding + Turn(p[prev] - c, p[i] - c);
                prev = i;
            }

            // Tip-like vertices: with clear net turning, sharp (≥80°) bends the stroke's
            // own way; otherwise any bend of at least 100°.
            var tipAngles = new List<Fix>();
            var likeTips = new List<Vec2>();
            Fix tipLow = Fix.MaxValue;   // nearest tip's distance from the centre
            Fix tipHigh = Fix.Zero;      // farthest tip's distance from the centre
            // tips closer together than this count as one place
            Fix apart = rmax * (Fix)0.3;

            for (int k = 0; k < verts.Count; k++)
            {
                // A stroke with at least one radian of net turning picks own-way bends of at least
                // 80°. An almost balanced one takes any bend of at least 100°.
                if (Fix.Abs(total) >= Fix.One
                    ? !((vturn[k] > Fix.Zero) == (total > Fix.Zero) && Fix.Abs(vturn[k]) >= Deg80)
                    : Fix.Abs(vturn[k]) < Deg100) continue;
                Vec2 tip = p[verts[k]];
                Vec2 o = tip - c;
                Fix dist = Vec2.Magnitude(o);
                tipLow = Fix.Min(tipLow, dist);
                tipHigh = Fix.Max(tipHigh, dist);
                tipAngles.Add(Angle(o.y, o.x));
                // Greedy grouping: a tip within 0.3·rmax of a tip already recorded adds no new
                // place.
                if (!likeTips.Exists(q => Vec2.Distance(q, tip) < apart))
                    likeTips.Add(tip);
            }
            tipPlaces = likeTips.Count;
            // With no tip-like vertex the ratio is 0.
            tipRatio = tipHigh > Fix.Zero && tipLow != Fix.MaxValue ? tipLow / tipHigh : Fix.Zero;

            // The largest angular hole between two adjacent tips, full turn if there are
            // fewer than three.
            tipGap = Fix.PiTimes2;
            if (tipAngles.Count >= 3)
            {
                tipAngles.Sort();
                // The wrap-around hole from the last angle back to the first. For example, five
                // evenly spaced tips give 2π/5 ≈ 1.257.
                Fix nmax = tipAngles[0] + Fix.PiTimes2 - tipAngles[tipAngles.Count - 1];
                for (int i = 1; i < tipAngles.Count; i++)
                    nmax = Fix.Max(nmax, tipAngles[i] - tipAngles[i - 1]);
                tipGap = nmax;
            }
        }

        private static ShapeInfo Done(ShapeInfo info)
        {
            // Every result passes through here, so DebugLastShape always holds the latest
            // classification.
            DebugLastShape = info;
            return info;
        }
    }
}
