/*
 * Provides raster helpers for leaf masks stored as flat row-major arrays indexed y * w + x. The
 * helpers pick an automatic threshold from a value histogram, apply a 3x3 box blur, label
 * connected components, keep the largest one, fill enclosed holes and build a chamfer distance
 * field. None of them changes its input array: each returns a new array or list. Largest is built
 * on Label.
 */
namespace JalnoNor.Leaf
{
    using System.Collections.Generic;
    using UnityEngine;
    public static class LeafMask
    {
        /// <summary>
        /// Square root of two, the step cost for a diagonal neighbour in DistanceTo.
        /// </summary>
        public const float Diagonal = 1.4142135f;
        /// <summary>
        /// Otsu threshold: values are binned into 256 bins scaled by the maximum, and the cut that
        /// maximises the between-class variance w0*w1*(m0-m1)^2 is returned in the input's units.
        /// Values at or below zero share bin 0.
        /// </summary>
        public static float Otsu(float[] d, out float max)
        {
            max = 0;
            for (int i = 0; i < d.Length; i++) if (d[i] > max) max = d[i];
            // An empty, all-zero or all-negative array has no range to split, so 0 is returned.
            if (max <= 1e-6f) return 0;
            var h = new double[256];
            for (int i = 0; i < d.Length; i++)
            {
                int b = (int)(d[i] / max * 255);
                if (b > 255) b = 255; else if (b < 0) b = 0;
                h[b]++;
            }
            double total = d.Length, all = 0;
            for (int b = 0; b < 256; b++) all += b * h[b];
            double w0 = 0, s0 = 0, best = -1;
            int cut = 0;
            for (int b = 0; b < 256; b++)
            {
                w0 += h[b];
                if (w0 <= 0) continue;
                double w1 = total - w0;
                // Once every sample is in the lower class, the upper class is empty and no later
                // cut can split anything.
                if (w1 <= 0) break;
                s0 += b * h[b];
                double m0 = s0 / w0, m1 = (all - s0) / w1;
                double v = w0 * w1 * (m0 - m1) * (m0 - m1);
                if (v > best) { best = v; cut = b; }
            }
            // Maps the centre of the cut bin back to input units: cut 127 with max 10 gives 127.5
            // / 255 * 10 = 5.
            return (cut + 0.5f) / 255 * max;
        }
        /// <summary>
        /// Averages each pixel with its eight neighbours; coordinates clamp to the edge, so a
        /// corner pixel is counted four times in its own average.
        /// </summary>
        public static float[] Blur3(float[] src, int w, int h)
        {
            var o = new float[src.Length];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float s = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = Mathf.Clamp(y + dy, 0, h - 1);
                    for (int dx = -1; dx <= 1; dx++)
                        s += src[yy * w + Mathf.Clamp(x + dx, 0, w - 1)];
                }
                o[y * w + x] = s / 9f;
            }
            return o;
        }
        /// <summary>
        /// Flood-fills each unvisited true pixel into a component, writes its index to labels (-1
        /// for false pixels) and returns pixel counts indexed by label. A pixel is labelled when
        /// pushed, so each one is pushed once and the stack of m.Length cannot overflow.
        /// </summary>
        public static List<int> Label(bool[] m, int w, int h, bool eight, out int[] labels)
        {
            labels = new int[m.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = -1;
            var sizes = new List<int>();
            var stack = new int[m.Length];
            for (int i = 0; i < m.Length; i++)
            {
                if (!m[i] || labels[i] >= 0) continue;
                int L = sizes.Count, n = 0, top = 0;
                stack[top++] = i; labels[i] = L;
                while (top > 0)
                {
                    int p = stack[--top];
                    int px = p % w, py = p / w;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int yy = py + dy;
                        // The unsigned cast rejects negative and too-large rows in one comparison.
                        if ((uint)yy >= (uint)h) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            if (!eight && dx != 0 && dy != 0) continue;
                            int xx = px + dx;
                            if ((uint)xx >= (uint)w) continue;
                            int j = yy * w + xx;
                            if (!m[j] || labels[j] >= 0) continue;
                            labels[j] = L; stack[top++] = j;
                        }
                    }
                    // Counted once per pop, so n ends as the component's pixel count.
                    n++;
                }
                sizes.Add(n);
            }
            return sizes;
        }
        /// <summary>
        /// Keeps only the largest 8-connected component and returns its size in count. On a tie the
        /// lowest label, the component reached first in row-major order, wins; an empty mask yields
        /// all false with count 0.
        /// </summary>
        public static bool[] Largest(bool[] m, int w, int h, out int count)
        {
            int[] lab;
            var sizes = Label(m, w, h, true, out lab);
            var o = new bool[m.Length];
            count = 0;
            if (sizes.Count == 0) return o;
            int best = 0;
            for (int i = 1; i < sizes.Count; i++) if (sizes[i] > sizes[best]) best = i;
            for (int i = 0; i < m.Length; i++) if (lab[i] == best) { o[i] = true; count++; }
            return o;
        }
        /// <summary>
        /// Flood-fills false pixels 4-connected from the border; everything not reached, the mask
        /// plus any background it encloses, becomes true. The fill never steps diagonally, so a gap
        /// that opens outward only at a corner still counts as a hole.
        /// </summary>
        public static bool[] FillHoles(bool[] m, int w, int h)
        {
            var outside = new bool[m.Length];
            var stack = new int[m.Length];
            int top = 0;
            for (int x = 0; x < w; x++) { Seed(m, outside, stack, ref top, x); Seed(m, outside, stack, ref top, (h - 1) * w + x); }
            for (int y = 0; y < h; y++) { Seed(m, outside, stack, ref top, y * w); Seed(m, outside, stack, ref top, y * w + w - 1); }
            while (top > 0)
            {
                int p = stack[--top];
                int x = p % w, y = p / w;
                if (x > 0) Seed(m, outside, stack, ref top, p - 1);
                if (x < w - 1) Seed(m, outside, stack, ref top, p + 1);
                if (y > 0) Seed(m, outside, stack, ref top, p - w);
                if (y < h - 1) Seed(m, outside, stack, ref top, p + w);
            }
            var o = new bool[m.Length];
            for (int i = 0; i < m.Length; i++) o[i] = !outside[i];
            return o;
        }
        /// <summary>
        /// Marking before pushing keeps every pixel to one push.
        /// </summary>
        private static void Seed(bool[] m, bool[] outside, int[] stack, ref int top, int i)
        {
            if (m[i] || outside[i]) return;
            outside[i] = true; stack[top++] = i;
        }
        /// <summary>
        /// Two-pass chamfer transform giving each pixel an approximate Euclidean distance to the
        /// nearest true pixel, with cost 1 per straight step and Diagonal per diagonal step. The
        /// forward pass reads left and upper neighbours, the backward pass right and lower. A
        /// diagonal neighbour of a true pixel gets 1.4142; with no true pixels every value stays
        /// 1e9.
        /// </summary>
        public static float[] DistanceTo(bool[] src, int w, int h)
        {
            var d = new float[src.Length];
            for (int i = 0; i < d.Length; i++) d[i] = src[i] ? 0 : 1e9f;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                float v = d[i];
                if (v == 0) continue;
                if (x > 0) v = Mathf.Min(v, d[i - 1] + 1);
                if (y > 0)
                {
                    v = Mathf.Min(v, d[i - w] + 1);
                    if (x > 0) v = Mathf.Min(v, d[i - w - 1] + Diagonal);
                    if (x < w - 1) v = Mathf.Min(v, d[i - w + 1] + Diagonal);
                }
                d[i] = v;
            }
            for (int y = h - 1; y >= 0; y--) for (int x = w - 1; x >= 0; x--)
            {
                int i = y * w + x;
                float v = d[i];
                if (v == 0) continue;
                if (x < w - 1) v = Mathf.Min(v, d[i + 1] + 1);
                if (y < h - 1)
                {
                    v = Mathf.Min(v, d[i + w] + 1);
                    if (x < w - 1) v = Mathf.Min(v, d[i + w + 1] + Diagonal);
                    if (x > 0) v = Mathf.Min(v, d[i + w - 1] + Diagonal);
                }
                d[i] = v;
            }
            return d;
        }
        public static bool[] Not(bool[] m)
        {
            var o = new bool[m.Length];
            for (int i = 0; i < m.Length; i++) o[i] = !m[i];
            return o;
        }
        public static int Count(bool[] m)
        {
            int n = 0;
            for (int i = 0; i < m.Length; i++) if (m[i]) n++;
            return n;
        }
    }
}
