/*
 * Merges a player's newly drawn stroke with nearby strokes of the same owner and colour, and turns
 * drawn capsules into closed outlines. The outline path runs through a row-major cell grid (index
 * y * w + x): capsules are rasterised, flood-filled and labelled into regions, then one region's
 * boundary is traced into a polygon and simplified and smoothed. The finished outline drives
 * ear-clipping triangulation, scanline fill bodies, point-in-shape tests and ray entry and exit
 * distances. The static stroke list and merge bookkeeping are shared with the rest of the partial
 * class, and a public API reports whether any pen state is active.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

internal static partial class PenManager
{
    /// <summary>When a new stroke touches existing ones, absorb them into one body.</summary>
    private static void JoinStrokes(Stroke st)
    {
        // Green ink and empty strokes never merge; the empty check also guards the Segs[^1] read
        // below.
        if (st.Color == Ink.Green || st.Segs.Count == 0) return;
        // Two half-thicknesses plus 0.12. Touches compares squared centreline distances against
        // reach * reach, so with a Half of 0.2 strokes merge when their segments come within 0.52.
        Fix reach = PenTuning.Half * (Fix)2L + (Fix)0.12;
        // Each pass absorbs at most one stroke, then rescans because the joined stroke's end and
        // shape have changed; eight passes cap the merges per call.
        for (int pass = 0; pass < 8; pass++)
        {
            Stroke? other = null; bool reversed = false; bool crossed = false;
            // Re-read on every pass: after an end-to-end join the pen end becomes the absorbed
            // stroke's tail.
            Vec2 atEnd = st.Segs[^1].B;
            foreach (var o in strokes)
            {
                if (o == st || o.Owner != st.Owner || o.Color != st.Color || o.State != State.Solid || o.Segs.Count == 0) continue;
                // Strokes with any erased segment, ghosts, and specials other than Bomb stay
                // separate.
                if (o.Segs.Exists(s => s.Erased) || o.Ghost || (o.Special != Special.None && o.Special != Special.Bomb)) continue;

                var oTail = o.Segs[^1];
                // End-to-start join: our pen end lies within 0.6 of the other open stroke's first
                // point, and that first segment is not a fill.
                if (!o.Closed && !o.Segs[0].Fill && Vec2.Distance(atEnd, o.Segs[0].A) < (Fix)0.6)
                { other = o; break; }
                // End-to-tail join: the other stroke must be reversed before its segments are
                // appended.
                if (!o.Closed && !oTail.Fill && Vec2.Distance(atEnd, oTail.B) < (Fix)0.6)
                { other = o; reversed = true; break; }
                // Otherwise any close approach counts as a crossing. For each candidate, start
                // beats tail beats touch, and the first matching stroke in the list wins.
                if (Touches(st, o, reach)) { other = o; crossed = true; break; }
            }
            if (other == null) break;
            // A crossing is recorded at the middle of the closest gap, and an end join at the pen
            // end.
            merges.Add(crossed ? TouchPoint(st, other) : atEnd);
            DebugMerges++;
            // Only red ink sets bombJoin: fusing onto a bomb, or crossing a closed stroke while
            // more than half of the new stroke lies inside it.
            if (st.Color == Ink.Red && (other.Special == Special.Bomb || (crossed && other.Closed && MostlyInside(st, other))))
                bombJoin = true;   // fused onto a bomb, or the new fuse is drawn round a closed one
            // The other stroke's body is stopped before its segments are moved into st.
            StopRigidBody(other);
            // Fill segments of the absorbed stroke are destroyed and dropped, not carried into st.
            // ToList copies the selection so Remove does not disturb that enumeration.
            foreach (var f in other.Segs.Where(s => s.Fill).ToList()) { DestroyBody(f); other.Segs.Remove(f); }
            if (!crossed)
            {
                if (reversed)
                {
                    // Reversing the list and swapping each segment's ends makes the old tail the
                    // new start. For example, (p→q),(q→r) becomes (r→q),(q→p).
                    other.Segs.Reverse();
                    foreach (var s in other.Segs) (s.A, s.B) = (s.B, s.A);
                }
                // A connecting segment is added only when the gap exceeds 0.01, so end joins leave
                // no visible break.
                if (Vec2.Distance(atEnd, other.Segs[0].A) > (Fix)0.01)
                    AddSolidSegment(st, atEnd, other.Segs[0].A, PenTuning.Half, false);
            }
            // The back-reference is updated so each moved segment points to its new owner.
            foreach (var s in other.Segs) { s.Stroke = st; st.Segs.Add(s); }
            other.Segs.Clear();
            other.Look?.End();
            // The foreach over strokes has already ended with break, so removing here does not
            // disturb that enumeration.
            strokes.Remove(other);
        }
    }

    /// <summary>
    /// At least five line segments, and more than half of them lie inside the closed shape.
    /// </summary>
    private static bool MostlyInside(Stroke fresh, Stroke filled)
    {
        // Only live line segments count; erased, fill and grabbed ones are ignored.
        int n = 0, inside = 0;
        foreach (var s in fresh.Segs)
            if (!s.Erased && !s.Fill && s.Grab == null)
            {
                n++;
                // The segment midpoint is mapped to world space, and Inside maps it into the
                // filled stroke's frame.
                if (Inside(filled, World(fresh, (s.A + s.B) * (Fix)0.5))) inside++;
            }
        // Needs at least five counted segments and a strict majority. Seven with four inside gives
        // 8 > 7, true; six with three inside gives 6 > 6, false.
        return n >= 5 && inside * 2 > n;
    }

    /// <summary>Where two strokes run closest, the middle of the gap between them.</summary>
    private static Vec2 TouchPoint(Stroke a, Stroke b)
    {
        // Pairs are compared by squared distance, so no square root is needed.
        Fix best = Fix.MaxValue;
        Vec2 at = Vec2.zero;
        foreach (var s1 in a.Segs)
            if (!s1.Erased && !s1.Fill && s1.Grab == null)
                foreach (var s2 in b.Segs)
                    if (!s2.Erased && !s2.Fill && s2.Grab == null)
                    {
                        Fix d = SegSegDistSq(s1.A, s1.B, s2.A, s2.B);
                        // Strict < keeps the first closest pair on ties. The point is the mean of
                        // the pair's four endpoints, and Vec2.zero when no eligible pairs exist.
                        if (d < best) { best = d; at = (s1.A + s1.B + s2.A + s2.B) * (Fix)0.25; }
                    }
        return at;
    }

    // -------------------- shapes --------------------

    private static bool Touches(Stroke a, Stroke b, Fix reach)
    {
        // Squared reach, to match SegSegDistSq; returns on the first close pair.
        Fix d = reach * reach;
        foreach (var s1 in a.Segs)
        {
            if (s1.Erased || s1.Fill || s1.Grab != null) continue;
            foreach (var s2 in b.Segs)
            {
                if (s2.Erased || s2.Fill || s2.Grab != null) continue;
                if (SegSegDistSq(s1.A, s1.B, s2.A, s2.B) < d) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Links each loose end of a stroke to the nearest point on a part of the same stroke that is
    /// not right beside it, when that point is within reach but not already touching.
    /// </summary>
    private static void BridgeEnds(Stroke st)
    {
        // A snapshot of live line segments in drawing order, so bridges added below are not seen
        // by the second side.
        var ss = st.Segs.Where(s => !s.Erased && !s.Fill && s.Grab == null).ToList();
        // Fewer than six segments leaves nothing far enough along the stroke to bridge to.
        if (ss.Count < 6) return;
        for (int side = 0; side < 2; side++)
        {
            Vec2 end = side == 0 ? ss[0].A : ss[^1].B;
            // skip is the index of the segment the end belongs to.
            int skip = side == 0 ? 0 : ss.Count - 1;
            // Starting best at BridgeReach squared means only points within reach can be found.
            Fix best = BridgeReach * BridgeReach;
            Vec2 near = end;
            bool found = false;
            for (int i = 0; i < ss.Count; i++)
            {
                // Segments within three indices of the end's own are ignored. With ten segments,
                // the tail side (skip 9) skips 6 to 9 and tests 0 to 5.
                if (Math.Abs(i - skip) < 4) continue;
                Vec2 sa = ss[i].A, d = ss[i].B - sa;
                Fix l = Vec2.SqrMagnitude(d);
                // The end is projected onto the segment with t clamped to [0,1]; a zero-length
                // segment uses its start point.
                Fix t = l > Fix.Zero ? Fix.Clamp01(Vec2.Dot(end - sa, d) / l) : Fix.Zero;
                Vec2 p = sa + d * t;
                Fix dist = Vec2.SqrMagnitude(p - end);
                if (dist < best) { best = dist; near = p; found = true; }
            }
            // Bridged only if the squared gap exceeds 3 * Half², that is a distance above about
            // 1.73 Half; nearer points already overlap the drawn thickness.
            if (found && best > PenTuning.Half * PenTuning.Half * (Fix)3L) AddSolidSegment(st, end, near, PenTuning.Half, false);
        }
    }

    /// <summary>
    /// Rasterises the capsules into a grid of cells, marking every cell the line covers. The cell
    /// size doubles until the grid fits the cell budget.
    /// </summary>
    private static ShapeMask Raster(List<Seg> caps, out bool[] line)
    {
        // Every capsule is rasterised with the pen's Half as radius, not with each segment's own
        // Thickness.
        Fix radius = PenTuning.Half;
        Fix minX = Fix.MaxValue, minY = Fix.MaxValue, maxX = Fix.MinValue, maxY = Fix.MinValue;
        foreach (var c in caps)
        {
            minX = Fix.Min(minX, Fix.Min(c.A.x, c.B.x)); maxX = Fix.Max(maxX, Fix.Max(c.A.x, c.B.x));
            minY = Fix.Min(minY, Fix.Min(c.A.y, c.B.y)); maxY = Fix.Max(maxY, Fix.Max(c.A.y, c.B.y));
        }
        // Padding by the radius plus three cells keeps every capsule and an empty border inside
        // the grid.
        Fix pad = radius + RasterCell * (Fix)3L; minX -= pad; minY -= pad; maxX += pad; maxY += pad;
        Fix cell = RasterCell;
        int w, h;
        // The cell size doubles until the cell count fits the budget; the long cast keeps w * h
        // from overflowing int.
        while (true)
        {
            w = 1 + (int)((maxX - minX) / cell);
            h = 1 + (int)((maxY - minY) / cell);
            if ((long)w * h <= RasterMaxCells) break;
            cell = cell * (Fix)2L;
        }
        // Solid is not set here; the returned mask carries only geometry, and the covered cells
        // come back in line.
        var m = new ShapeMask { Origin = new Vec2(minX, minY), Cell = cell, W = w, H = h };
        line = new bool[w * h];
        Fix reach = radius * radius;
        foreach (var c in caps)
        {
            // Each capsule visits only its bounding box widened by one cell on every side, clamped
            // to the grid.
            int x0 = Clamp((int)((Fix.Min(c.A.x, c.B.x) - radius - minX) / cell) - 1, w);
            int x1 = Clamp((int)((Fix.Max(c.A.x, c.B.x) + radius - minX) / cell) + 1, w);
            int y0 = Clamp((int)((Fix.Min(c.A.y, c.B.y) - radius - minY) / cell) - 1, h);
            int y1 = Clamp((int)((Fix.Max(c.A.y, c.B.y) + radius - minY) / cell) + 1, h);
            for (int cy = y0; cy <= y1; cy++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    if (line[cy * w + cx]) continue;
                    Vec2 p = m.Center(cx, cy);
                    // A cell is marked when its centre lies within the radius of the segment.
                    if (SegDistSq(p, c.A, c.B) <= reach) line[cy * w + cx] = true;
                }
        }
        return m;
    }

    /// <summary>
    /// Clamps a cell index into [0, size - 1].
    /// </summary>
    private static int Clamp(int v, int size) => v < 0 ? 0 : Math.Min(v, size - 1);

    /// <summary>Cells reachable from the grid border without crossing a blocked cell.</summary>
    private static bool[] FloodOutside(bool[] block, int w, int h)
    {
        var outside = new bool[w * h];
        // Cells are marked on push, so each enters the stack at most once and w * h slots always
        // suffice.
        var stack = new int[w * h]; int top = 0;
        void Push(int k) { if (!block[k] && !outside[k]) { outside[k] = true; stack[top++] = k; } }
        // Seeds from all four borders; corners pushed twice are caught by the outside check.
        for (int x = 0; x < w; x++) { Push(x); Push((h - 1) * w + x); }
        for (int y = 0; y < h; y++) { Push(y * w); Push(y * w + w - 1); }
        while (top > 0)
        {
            int k = stack[--top], x = k % w, y = k / w;
            // Four-neighbour spread only, so two blocked cells touching at a corner still seal the
            // gap between them.
            if (x > 0) Push(k - 1); if (x < w - 1) Push(k + 1);
            if (y > 0) Push(k - w); if (y < h - 1) Push(k + w);
        }
        return outside;
    }

    // No recursion: a drawing of size n is n cells long, and the default thread stack does not hold
    // tens of thousands of frames.
    private static int Label(bool[] solid, bool[] line, int w, int h, int[] label,
                             List<int> cells, List<int> enclosed)
    {
        // Same push-once marking as FloodOutside, so a w * h stack is enough. label must arrive
        // zero-filled, and 0 means unlabelled.
        var stack = new int[w * h];
        int regions = 0;
        for (int i = 0; i < w * h; i++)
        {
            if (!solid[i] || label[i] != 0) continue;
            // Labels are 1-based; region r's sizes go to cells[r - 1] and enclosed[r - 1].
            regions++;
            int n = 0; int e = 0; int top = 0;
            label[i] = regions; stack[top++] = i;
            while (top > 0)
            {
                int k = stack[--top]; n++;
                // enclosed counts the region's cells that are not part of the drawn line, its
                // interior area.
                if (!line[k]) e++;
                int x = k % w, y = k / w;
                if (x > 0 && solid[k - 1] && label[k - 1] == 0) { label[k - 1] = regions; stack[top++] = k - 1; }
                if (x < w - 1 && solid[k + 1] && label[k + 1] == 0) { label[k + 1] = regions; stack[top++] = k + 1; }
                if (y > 0 && solid[k - w] && label[k - w] == 0) { label[k - w] = regions; stack[top++] = k - w; }
                if (y < h - 1 && solid[k + w] && label[k + w] == 0) { label[k + w] = regions; stack[top++] = k + w; }
            }
            cells.Add(n); enclosed.Add(e);
        }
        return regions;
    }

    private static int LabelAt(ShapeMask m, int[] label, Vec2 p)
    {
        // The point maps to a cell by truncation.
        int cx = (int)((p.x - m.Origin.x) / m.Cell), cy = (int)((p.y - m.Origin.y) / m.Cell);
        // Search outward up to two cells for a labelled one.
        for (int r = 0; r <= 2; r++)
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int x = cx + dx, y = cy + dy;
                    // Each radius rescans the whole square, row by row, so the first labelled cell
                    // found is returned rather than strictly the nearest. Returns 0 when none lies
                    // within two cells.
                    if (x >= 0 && y >= 0 && x < m.W && y < m.H && label[y * m.W + x] != 0) return label[y * m.W + x];
                }
        return 0;
    }

    private static ShapeMask Region(ShapeMask m, int[] label, int c)
    {
        // A new mask on the same grid, solid exactly where the label equals c.
        var r = new ShapeMask { Origin = m.Origin, Cell = m.Cell, W = m.W, H = m.H, Solid = new bool[m.W * m.H] };
        for (int i = 0; i < r.Solid.Length; i++) r.Solid[i] = label[i] == c;
        return r;
    }

    /// <summary>
    /// Outer boundary of a solid mask as a polygon, optionally grown, then simplified and smoothed.
    /// </summary>
    internal static List<Vec2>? TraceRegion(ShapeMask m, Fix grow, Fix tolerance, int smooth)
    {
        // Returns null when there is no mask or no solid data.
        if (m == null || m.Solid == null) return null;
        // One empty cell always surrounds the shape so boundary edges exist, plus room to grow.
        // Grow 0.5 with cell 0.2 gives pad 1 + 1 + 2 = 4.
        int pad = 1 + (grow > Fix.Zero ? 1 + (int)(grow / m.Cell) : 0);
        int w = m.W + pad * 2, h = m.H + pad * 2;
        var solid = new bool[w * h];
        for (int y = 0; y < m.H; y++)
            for (int x = 0; x < m.W; x++)
                if (m.Solid[y * m.W + x]) solid[(y + pad) * w + x + pad] = true;
        if (grow > Fix.Zero) solid = Grow(solid, w, h, m.Cell, grow);

        // Vertices sit on cell corners, so the vertex grid is one larger in each direction.
        int vw = w + 1, vh = h + 1;
        // Directed boundary edges. Each vertex leaves one or two.
        var out1 = new int[vw * vh]; var out2 = new int[vw * vh];
        // Records a directed edge; a second edge from the same vertex goes to the second slot.
        static void Edge(int[] o1, int[] o2, int from, int to)
        {
            if (o1[from] < 0) o1[from] = to; else o2[from] = to;
        }
        for (int i = 0; i < vw * vh; i++) { out1[i] = out2[i] = -1; }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!solid[y * w + x]) continue;
                // Top, right, bottom and left edges run in one rotational order around every solid
                // cell, so outer boundaries and holes each form closed directed rings.
                if (y == 0 || !solid[(y - 1) * w + x]) Edge(out1, out2, y * vw + x, y * vw + x + 1);
                if (x == w - 1 || !solid[y * w + x + 1]) Edge(out1, out2, y * vw + x + 1, (y + 1) * vw + x + 1);
                if (y == h - 1 || !solid[(y + 1) * w + x]) Edge(out1, out2, (y + 1) * vw + x + 1, (y + 1) * vw + x);
                if (x == 0 || !solid[y * w + x - 1]) Edge(out1, out2, (y + 1) * vw + x, y * vw + x);
            }
        // Trace each ring, keeping the one with the biggest area and dropping the rest.
        List<int>? best = null; long bestArea = 0;
        var ring = new List<int>();
        for (int start = 0; start < vw * vh; start++)
        {
            // One vertex can start two rings where regions touch at a corner, so this loops until
            // its edges are used up.
            while (out1[start] >= 0)
            {
                ring.Clear();
                int v = start, prev = -1;
                // TakeEdge consumes each edge it returns; a dead end or the vertex-count guard
                // stops a malformed ring.
                do { int next = TakeEdge(v, prev, out1, out2, vw); if (next < 0) break; ring.Add(v); prev = v; v = next; }
                while (v != start && ring.Count < vw * vh);
                // A single cell already has four corners, so shorter rings are discarded.
                if (ring.Count < 4) continue;
                long area = 0;
                for (int i = 0; i < ring.Count; i++)
                {
                    int px = ring[i] % vw, py = ring[i] / vw, nx = ring[(i + 1) % ring.Count] % vw, ny = ring[(i + 1) % ring.Count] / vw;
                    // Shoelace sum, giving twice the signed area in vertex units; the absolute
                    // value ranks rings regardless of direction.
                    area += (long)px * ny - (long)nx * py;
                }
                // The largest ring, normally the outer boundary, wins over holes and smaller
                // pieces.
                if (Math.Abs(area) > bestArea) { bestArea = Math.Abs(area); best = new List<int>(ring); }
            }
        }
        if (best == null) return null;
        // The padding is undone so the polygon lands back in world coordinates.
        Vec2 origin = m.Origin - new Vec2(m.Cell * (Fix)pad, m.Cell * (Fix)pad);
        // Keep only the vertices where the boundary turns.
        var corners = new List<Vec2>();
        for (int i = 0; i < best.Count; i++)
        {
            int a = best[(i + best.Count - 1) % best.Count], b = best[i], c = best[(i + 1) % best.Count];
            int d1x = b % vw - a % vw, d1y = b / vw - a / vw, d2x = c % vw - b % vw, d2y = c / vw - b / vw;
            // A vertex is kept only where the step direction changes, so straight runs collapse to
            // their ends.
            if (d1x != d2x || d1y != d2y)
                corners.Add(origin + new Vec2(m.Cell * (Fix)(b % vw), m.Cell * (Fix)(b / vw)));
        }
        var pts = Douglas(corners, tolerance);
        // If simplification leaves under three points or a self-crossing polygon, it retries at
        // half the tolerance and falls back to the raw corners.
        if (pts.Count < 3 || !Simple(pts)) { pts = Douglas(corners, tolerance * (Fix)0.5); if (pts.Count < 3 || !Simple(pts)) pts = corners; }
        // Each Chaikin pass doubles the count: 8 corners with smooth 2 give 32 points.
        for (int s = 0; s < smooth; s++) pts = Chaikin(pts);
        if (Area(pts) > Fix.Zero) pts.Reverse();   // negative signed area, the winding Triangulate expects
        return pts;
    }

    /// <summary>Corner cutting: each edge becomes two points, at one quarter and three quarters along it.</summary>
    private static List<Vec2> Chaikin(List<Vec2> p)
    {
        // Indices wrap, so the closing edge from the last point to the first is cut too.
        var o = new List<Vec2>(p.Count * 2);
        Fix a = (Fix)0.25, b = (Fix)0.75;
        for (int i = 0; i < p.Count; i++)
        {
            Vec2 p0 = p[i], p1 = p[(i + 1) % p.Count];
            o.Add(p0 * b + p1 * a);
            o.Add(p0 * a + p1 * b);
        }
        return o;
    }

    private static int TakeEdge(int cur, int prev, int[] out1, int[] out2, int vw)
    {
        int a = out1[cur], b = out2[cur];
        if (a < 0 && b < 0) return -1;
        int next;
        // With one exit, or no incoming direction yet, the only available edge is taken.
        if (a < 0 || b < 0 || prev < 0) next = a >= 0 ? a : b;
        else
        {
            int ux = cur % vw - prev % vw, uy = cur / vw - prev / vw;
            int vx = a % vw - cur % vw, vy = a / vw - cur / vw;
            next = ux * vy - uy * vx > 0 ? a : b;   // 2d cross, left turn first
        }
        // Remove the edge just taken from the map so it is never walked twice.
        if (next == a) { out1[cur] = out2[cur]; out2[cur] = -1; }
        else out2[cur] = -1;
        return next;
    }

    private static bool[] Grow(bool[] solid, int w, int h, Fix cell, Fix grow)
    {
        // Dilation reads the original and writes a copy, so newly set cells never spread further.
        var o = (bool[])solid.Clone();
        // Stamp radius in cells. TraceRegion pads one cell more than this, so stamps from original
        // cells stay inside the grid.
        int r = 1 + (int)(grow / cell);
        var ring = new List<int>();
        Fix reach = grow * grow;
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                if ((Fix)(dx * dx + dy * dy) * cell * cell <= reach) ring.Add(dy * w + dx);
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int k = y * w + x;
                if (!solid[k]) continue;
                // Cells whose four neighbours are all solid are skipped; stamping only boundary
                // cells covers the same area.
                if (solid[k - 1] && solid[k + 1] && solid[k - w] && solid[k + w]) continue;
                foreach (int d in ring)
                {
                    int j = k + d;
                    if (j >= 0 && j < o.Length) o[j] = true;
                }
            }
        return o;
    }

    /// <summary>
    /// Keeps a corner wherever dropping it would move the outline more than the tolerance.
    /// </summary>
    private static List<Vec2> Douglas(List<Vec2> pts, Fix tolerance)
    {
        int n = pts.Count;
        // Fewer than four points are returned as a copy, unsimplified.
        if (n < 4) return new List<Vec2>(pts);
        int far = 0;
        Fix best = Fix.Zero;
        // The point farthest from the first splits the closed ring into two chains.
        for (int i = 1; i < n; i++)
        {
            Fix d = Vec2.SqrMagnitude(pts[i] - pts[0]);
            if (d > best) { best = d; far = i; }
        }
        var keep = new bool[n];
        keep[0] = keep[far] = true;
        Fix tol2 = tolerance * tolerance;
        Reduce(pts, 0, far, tol2, keep);
        // The second chain ends at index n, which Reduce wraps to pts[0] to close the ring.
        Reduce(pts, far, n, tol2, keep);
        var o = new List<Vec2>();
        for (int i = 0; i < n; i++) if (keep[i]) o.Add(pts[i]);
        return o;
    }

    private static void Reduce(List<Vec2> pts, int from, int to, Fix tol2, bool[] keep)
    {
        // An explicit stack replaces recursion.
        var stack = new Stack<(int, int)>();
        stack.Push((from, to));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            if (b - a < 2) continue;
            Vec2 pa = pts[a], pb = pts[b % pts.Count];
            // d starts at the tolerance, so only points farther than it from the chord are kept.
            int worst = -1; Fix d = tol2;
            for (int i = a + 1; i < b; i++)
            {
                Fix dd = SegDistSq(pts[i], pa, pb);
                if (dd > d) { d = dd; worst = i; }
            }
            if (worst >= 0) { keep[worst] = true; stack.Push((a, worst)); stack.Push((worst, b)); }
        }
    }

    private static Fix Area(List<Vec2> p)
    {
        Fix a = Fix.Zero;
        // Shoelace signed area; its sign follows the winding.
        for (int i = 0; i < p.Count; i++) a += Vec2.Cross(p[i], p[(i + 1) % p.Count]);
        return a * (Fix)0.5;
    }

    private static bool Simple(List<Vec2> p)
    {
        if (p.Count < 3) return false;
        for (int i = 0; i < p.Count; i++)
            for (int j = i + 2; j < p.Count; j++)
            {
                // The first and last edges share a vertex across the wrap, so that pair is skipped
                // like other neighbours.
                if (i == 0 && j == p.Count - 1) continue;
                // Any non-neighbouring edges closer than the tiny threshold count as a crossing.
                // Every pair is checked.
                if (SegSegDistSq(p[i], p[(i + 1) % p.Count], p[j], p[(j + 1) % p.Count]) < (Fix)0.00001) return false;
            }
        return true;
    }

    private static bool InTriangle(Vec2 p, Vec2 a, Vec2 b, Vec2 c)
    {
        // Points on an edge count as inside, matching the negative winding Triangulate works with,
        // so a vertex touching a candidate ear rejects it.
        Fix cr1 = Vec2.Cross(b - a, p - a), cr2 = Vec2.Cross(c - b, p - b), cr3 = Vec2.Cross(a - c, p - c);
        return cr1 <= Fix.Zero && cr2 <= Fix.Zero && cr3 <= Fix.Zero;
    }

    /// <summary>Ear clipping on the real outline, so the physics body follows every indentation.</summary>
    private static void Triangulate(Stroke st)
    {
        // idx holds the outline vertices not yet clipped.
        var idx = new List<int>();
        for (int i = 0; i < st.Outline.Count; i++) idx.Add(i);
        // Each pass clips one ear; the guard caps the passes at 4096.
        for (int guard = 0; idx.Count > 2 && guard < 4096; guard++)
        {
            bool cut = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int prev = idx[(i + idx.Count - 1) % idx.Count], a = idx[i], next = idx[(i + 1) % idx.Count];
                if (Vec2.Cross(st.Outline[a] - st.Outline[prev], st.Outline[next] - st.Outline[a]) >= Fix.Zero) continue;   // reflex, wouldn't make sense as an ear
                bool ear = true;
                foreach (int j in idx)
                    if (j != prev && j != a && j != next && InTriangle(st.Outline[j], st.Outline[prev], st.Outline[a], st.Outline[next]))
                    { ear = false; break; }
                if (!ear) continue;
                // Triangles stores outline indices, three per triangle.
                st.Triangles.Add(prev); st.Triangles.Add(a); st.Triangles.Add(next);
                idx.RemoveAt(i); cut = true; break;
            }
            if (!cut) { st.Triangles.Clear(); break; }      // degenerate outline
        }
    }

    internal static bool Inside(Stroke st, Vec2 world)
    {
        // Open strokes never contain points. The outline is in the stroke's local frame, so the
        // point is converted first.
        if (!st.Closed) return false;
        Vec2 p = Local(st, world);
        bool inside = false;
        for (int i = 0, j = st.Outline.Count - 1; i < st.Outline.Count; j = i++)
        {
            Vec2 a = st.Outline[i], b = st.Outline[j];
            // Even-odd crossing test. Horizontal edges fail the opposite-side check, so the
            // division never sees a zero height.
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
        }
        return inside;
    }

    // -------------------- physical bodies --------------------

    private static void AddSolidSegment(Stroke st, Vec2 a, Vec2 b, Fix thickness, bool fill)
    {
        var s = new Seg { Stroke = st, A = a, B = b, Thickness = thickness, Fill = fill };
        st.Segs.Add(s);
        // Green ink segments get no physics body.
        if (st.Color != Ink.Green) s.Body = MakeBody(s);
    }

    /// <summary>Scanline fill: thin horizontal capsules across the outline make a solid region.</summary>
    private static void FillShape(Stroke st)
    {
        // Expects a non-empty outline.
        Fix minY = st.Outline[0].y, maxY = minY;
        foreach (var o in st.Outline) { minY = Fix.Min(minY, o.y); maxY = Fix.Max(maxY, o.y); }
        // Row spacing is height / 100 but never under 0.35, so a 50-high shape uses 0.5 and gives
        // about 100 rows.
        Fix step = Fix.Max((Fix)0.35, (maxY - minY) / (Fix)100L);
        var xs = new List<Fix>();
        for (Fix y = minY + step * (Fix)0.5; y < maxY; y += step)
        {
            xs.Clear();
            for (int i = 0; i < st.Outline.Count; i++)
            {
                Vec2 a = st.Outline[i], b = st.Outline[(i + 1) % st.Outline.Count];
                // The x where this edge crosses the scanline; the opposite-side test excludes
                // horizontal edges.
                if ((a.y > y) != (b.y > y)) xs.Add(a.x + (y - a.y) * (b.x - a.x) / (b.y - a.y));
            }
            // Sorted crossings pair up as enter and exit spans, even-odd style.
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                if (st.Segs.Count > 700 || SegBodies(-1) >= PenTuning.InkBudgetTotal) return;   // body budget
                // Both ends are pulled in by Half so the capsule's rounded ends stay inside the
                // outline.
                Vec2 a = new Vec2(xs[i] + PenTuning.Half, y), b = new Vec2(xs[i + 1] - PenTuning.Half, y);
                // Spans that shrink below 0.05 after the inset are skipped.
                if (b.x - a.x < (Fix)0.05) continue;
                AddSolidSegment(st, a, b, step * (Fix)0.55, true);
            }
        }
    }

    /// <summary>The sticky surface of a closed stroke's boulder, while that boulder is alive.</summary>
    internal static StickyRoundedRectangle? ItemGround(Stroke? st)
    {
        // Open, melting and still-drawing strokes have no ground.
        if (st == null || !st.Closed || st.State == State.Melting || st.State == State.Drawing) return null;
        var anchor = st.Anchor;
        // No ground unless the anchor exists, is not destroyed and its hitbox is still alive.
        if (anchor == null || anchor.IsDestroyed || !PhysicsUtil.IsAlive(anchor.hitbox)) return null;
        return anchor.GetComponent<StickyRoundedRectangle>();
    }

    /// <summary>Adds an object to the stroke's attached list once, after dropping destroyed ones.</summary>
    internal static void Attach(Stroke st, GameObject? item)
    {
        if (st == null || item == null) return;
        // Unity's overloaded == reports destroyed objects as null, so this prunes them.
        st.Attached.RemoveAll(g => g == null);
        if (!st.Attached.Contains(item)) st.Attached.Add(item);
        // The counter rises even when the item was already attached.
        DebugItemsPlaced++;
    }

    private static void DropAttached(Stroke st)
    {
        foreach (var g in st.Attached)
        {
            // Destroyed or inactive objects are skipped.
            if (g == null || !g.activeInHierarchy) continue;
            var t = g.GetComponent<FixTransform>();
            if (t == null || !t.IsDestroyed)
                PenFx.ItemPop(g, Vector2.up * 5f);
        }
        // The list is cleared whether or not each item popped.
        st.Attached.Clear();
    }

    /// <summary>Whether the composite body belongs to one of the strokes.</summary>
    internal static bool OwnsComposite(CompositeBody? composite)
    {
        if (composite is null) return false;
        foreach (var s in strokes)
            if (s.Anchor != null && ReferenceEquals(Composite(s), composite)) return true;
        return false;
    }

    /// <summary>Distances along a ray where it enters and leaves the stroke's outline.</summary>
    internal static bool RayThrough(Stroke st, Vec2 origin, Vec2 dir, out Fix near, out Fix far)
    {
        near = far = Fix.Zero;
        var o = st.Outline;
        if (o.Count < 3) return false;
        // The ray is moved into the outline's local frame: origin through Local and direction
        // turned by the stroke's negated rotation.
        Vec2 p0 = Local(st, origin), d = Vec2.ComplexMul(dir, new Vec2(-st.Rotation));
        Fix t0 = Fix.MaxValue, t1 = Fix.MaxValue;
        for (int i = 0, j = o.Count - 1; i < o.Count; j = i++)
        {
            Vec2 e = o[j], edge = o[i] - e;
            Fix den = Vec2.Cross(d, edge);
            // Edges parallel to the ray are skipped.
            if (den == Fix.Zero) continue;
            Vec2 r = e - p0;
            // t is the hit distance in units of dir's length; u locates the hit along the edge,
            // kept only within [0,1].
            Fix t = Vec2.Cross(r, edge) / den, u = Vec2.Cross(r, d) / den;
            if (t < Fix.Zero || u < Fix.Zero || u > Fix.One) continue;
            // Keeps the two smallest forward hits.
            if (t < t0) { t1 = t0; t0 = t; } else if (t < t1) { t1 = t; }
        }
        if (t0 == Fix.MaxValue) return false;
        // From inside, the ray enters at 0 and leaves at the first hit.
        if (Inside(st, origin)) { far = t0; return true; }   // the ray starts inside
        // With a single hit, near and far coincide.
        near = t0; far = t1 == Fix.MaxValue ? t0 : t1; return true;
    }

    // -------------------- public api (other mods) --------------------

    /// <summary>True when any pen state is active.</summary>
    public static bool Any => sessions.Count > 0 || strokes.Count > 0 || puddles.Count > 0 || returning.Count > 0 || drops.Count > 0 || slicks.Count > 0 || statuses.Count > 0 || fireballs.Count > 0 || inkBoulders.Count > 0;

    /// <summary>
    /// Read-only views over the live collections.
    /// </summary>
    internal static IReadOnlyList<Session> Sessions => sessions;
    internal static IReadOnlyList<Stroke> Strokes => strokes;
    internal static int DebugBodyCount => bodies.Count;
    internal static IReadOnlyList<Puddle> Puddles => puddles;
    internal static IReadOnlyList<Drop> Drops => drops;

    /// <summary>True while the player has a pen session, or for a short time after it ended.</summary>
    internal static bool HoldsEscape(int playerId)
        => FindSession(playerId) != null || (endedAt.TryGetValue(playerId, out var t) && UnityEngine.Time.unscaledTime - t < 0.35f);

    /// <summary>Whether the current level type has water.</summary>
    private static bool HasWater => Constants.leveltype != LevelType.space;
}
