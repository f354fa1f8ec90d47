/*
 * Turns a boolean pixel mask into a leaf outline. Trace walks the mask's boundary; Smooth softens
 * the point list and Simplify chooses which points to keep; ToShape builds a closed StrataShape
 * with sharp corners flagged. Oval builds the same kind of shape from an ellipse. Traced points
 * are in pixel units, each at the centre of its pixel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Leaf
{
    public static class LeafContour
    {
        /// <summary>
        /// The eight neighbour offsets in rotating order, starting with the left neighbour; the
        /// trace scans them by index, starting after the backtrack direction.
        /// </summary>
        static readonly int[] OX = { -1, -1, 0, 1, 1, 1, 0, -1 };
        static readonly int[] OY = { 0, 1, 1, 1, 0, -1, -1, -1 };

        /// <summary>
        /// The mask is row-major, w by h. Only the outer boundary of the region holding the first
        /// set pixel in scan order is traced; an empty mask gives an empty list, and a lone pixel
        /// gives one point.
        /// </summary>
        public static List<Vector2> Trace(bool[] m, int w, int h)
        {
            var outline = new List<Vector2>();
            int sx = -1, sy = -1;
            for (int i = 0; i < m.Length; i++)
                if (m[i])
                {
                    sx = i % w;
                    sy = i / w;
                    break;
                }
            if (sx < 0) return outline;

            int cx = sx, cy = sy;
            // The first pixel's left neighbour is off, being outside the mask or earlier in the
            // scan, so it serves as the first backtrack.
            int bx = sx - 1, by = sy;
            int firstX = int.MinValue, firstY = int.MinValue;
            outline.Add(new Vector2(cx + 0.5f, cy + 0.5f));
            // The step cap ends the walk if the stop test below never fires.
            int limit = m.Length * 4;
            for (int step = 0; step < limit; step++)
            {
                int start = Dir(bx - cx, by - cy);
                if (start < 0) break;
                bool found = false;
                int nx = 0, ny = 0, pbx = 0, pby = 0;
                for (int k = 1; k <= 8; k++)
                {
                    int d = (start + k) % 8;
                    int xx = cx + OX[d], yy = cy + OY[d];
                    if (On(m, w, h, xx, yy))
                    {
                        // The cell checked just before the hit is off, so it becomes the next
                        // backtrack.
                        int p = (start + k - 1) % 8;
                        pbx = cx + OX[p];
                        pby = cy + OY[p];
                        nx = xx;
                        ny = yy;
                        found = true;
                        break;
                    }
                }
                if (!found) break;
                // Stops only when the walk is back on the start pixel and about to repeat its
                // first move, so a boundary that passes through the start more than once is not
                // cut short.
                if (cx == sx && cy == sy && nx == firstX && ny == firstY) break;
                if (outline.Count == 1)
                {
                    firstX = nx;
                    firstY = ny;
                }
                bx = pbx;
                by = pby;
                cx = nx;
                cy = ny;
                outline.Add(new Vector2(cx + 0.5f, cy + 0.5f));
            }
            // The walk adds the start pixel again on its return, so that duplicate is dropped.
            if (outline.Count > 1 && outline[outline.Count - 1] == outline[0])
                outline.RemoveAt(outline.Count - 1);
            return outline;
        }

        static int Dir(int dx, int dy)
        {
            for (int d = 0; d < 8; d++)
                if (OX[d] == dx && OY[d] == dy) return d;
            return -1;
        }

        static bool On(bool[] m, int w, int h, int x, int y) =>
            x >= 0 && y >= 0 && x < w && y < h && m[y * w + x];

        /// <summary>
        /// Each pass replaces every point with (previous + 2 x current + next) / 4 around the
        /// closed loop. Fewer than 3 points returns a copy; zero passes returns the input list
        /// itself.
        /// </summary>
        public static List<Vector2> Smooth(List<Vector2> p, int passes)
        {
            var r = p;
            int n = p.Count;
            if (n < 3) return new List<Vector2>(p);
            for (int pass = 0; pass < passes; pass++)
            {
                var next = new List<Vector2>(n);
                for (int i = 0; i < n; i++)
                    next.Add((r[(i - 1 + n) % n] + r[i] * 2f + r[(i + 1) % n]) * 0.25f);
                r = next;
            }
            return r;
        }

        /// <summary>
        /// Douglas–Peucker simplification on a closed loop, returning the indices of kept points in
        /// ascending order. The loop is split at point 0 and the point farthest from it, and index
        /// n stands for point 0 again, so mark has n + 1 slots and points are read modulo n.
        /// </summary>
        public static List<int> Simplify(List<Vector2> p, float eps)
        {
            var kept = new List<int>();
            int n = p.Count;
            if (n <= 4)
            {
                for (int i = 0; i < n; i++) kept.Add(i);
                return kept;
            }
            int far = 0;
            float farD = -1f;
            for (int i = 1; i < n; i++)
            {
                float dd = (p[i] - p[0]).sqrMagnitude;
                if (dd > farD)
                {
                    farD = dd;
                    far = i;
                }
            }
            var mark = new bool[n + 1];
            mark[0] = true;
            mark[far] = true;
            mark[n] = true;
            // Spans are pushed as lo then hi and popped in reverse; a span is split at its point
            // farthest from the chord while that distance exceeds eps.
            var stack = new Stack<int>();
            stack.Push(0);
            stack.Push(far);
            stack.Push(far);
            stack.Push(n);
            while (stack.Count > 0)
            {
                int hi = stack.Pop();
                int lo = stack.Pop();
                if (hi - lo < 2) continue;
                Vector2 a = p[lo % n], b = p[hi % n];
                float worst = -1f;
                int at = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    float dev = (StrataCurve.ClosestOnSegment(a, b, p[i % n]) - p[i % n]).magnitude;
                    if (dev > worst)
                    {
                        worst = dev;
                        at = i;
                    }
                }
                if (worst > eps && at > 0)
                {
                    mark[at] = true;
                    stack.Push(lo);
                    stack.Push(at);
                    stack.Push(at);
                    stack.Push(hi);
                }
            }
            for (int i = 0; i < n; i++)
                if (mark[i]) kept.Add(i);
            return kept;
        }

        /// <summary>
        /// Shoelace formula: the area is positive when the points run counter-clockwise with y up.
        /// </summary>
        public static float SignedArea(List<Vector2> p)
        {
            float s = 0f;
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % n];
                s += a.x * b.y - b.x * a.y;
            }
            return s * 0.5f;
        }

        public static StrataShape ToShape(List<Vector2> dots, float hardDegrees, out int hardCount)
        {
            hardCount = 0;
            var work = new List<Vector2>(dots);
            // Reversing gives every shape the same winding, whichever direction the input ran.
            if (SignedArea(work) < 0f) work.Reverse();
            var shape = new StrataShape();
            int n = work.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = work[i] - work[(i - 1 + n) % n];
                Vector2 next = work[(i + 1) % n] - work[i];
                bool hard = false;
                // A dot is hard when the turn between its incoming and outgoing edges exceeds
                // hardDegrees; a square corner turns 90 degrees. A dot with a zero-length edge is
                // never hard.
                if (prev.sqrMagnitude > 1e-12f && next.sqrMagnitude > 1e-12f)
                    hard = Vector2.Angle(prev, next) > hardDegrees;
                if (hard) hardCount++;
                shape.AddDot(work[i], hard);
            }
            // Fewer than three dots leaves the shape open.
            shape.closed = n >= 3;
            shape.Touch();
            return shape;
        }

        public static StrataShape Oval(Vector2 center, Vector2 radius, int dots)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i < dots; i++)
            {
                float a = i * Mathf.PI * 2f / dots;
                pts.Add(center + new Vector2(Mathf.Cos(a) * radius.x, Mathf.Sin(a) * radius.y));
            }
            int hard;
            // At 179 degrees no dot of an ellipse with three or more dots and nonzero radii is
            // hard, since each turn is 360 / dots degrees.
            return ToShape(pts, 179f, out hard);
        }
    }
}
