using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Leaf
{
    /// <summary>
    /// Finds a leaf on a plain background: the pixels that differ from the border colour
    /// (Otsu threshold scaled by the sensitivity), the largest such region with its holes
    /// filled, and its stem - the longest thin part left when the body is opened by a fraction
    /// of its own thickness. All results are in photo pixels, origin bottom left.
    /// </summary>
    public class LeafDetection
    {
        /// <summary>Long side of the working grid for each Detail choice.</summary>
        public static readonly int[] WorkSides = { 160, 256, 384 };
        /// <summary>Outline simplification tolerance, in working pixels, per Detail choice.</summary>
        public static readonly float[] SimplifyPx = { 1.6f, 1f, 0.6f };

        public bool found;
        public string report = "";
        /// <summary>The outline, counterclockwise or not, in photo pixels.</summary>
        public List<Vector2> dots = new List<Vector2>();
        /// <summary>The stem's centre line from where it joins the leaf out to its end; empty when none.</summary>
        public List<Vector2> stem = new List<Vector2>();
        public float stemWidthPx;
        /// <summary>Where the stem joins the leaf, or the bottom of the leaf.</summary>
        public Vector2 basePx;
        public Color stemColor = new Color(0.36f, 0.42f, 0.2f, 1f);
        /// <summary>Bounds of the leaf and its stem with a margin, in photo pixels.</summary>
        public int cropX, cropY, cropW, cropH;
        /// <summary>Share of the photo the leaf covers.</summary>
        public float coverage;

        public static LeafDetection Run(Color32[] px, int w, int h, float sensitivity, int detail, bool removeStem)
        {
            var r = new LeafDetection();
            detail = Mathf.Clamp(detail, 0, WorkSides.Length - 1);
            float scale = Mathf.Max(1f, Mathf.Max(w, h) / (float)WorkSides[detail]);
            int ww = Mathf.Max(8, Mathf.RoundToInt(w / scale)), wh = Mathf.Max(8, Mathf.RoundToInt(h / scale));
            float sx = (float)w / ww, sy = (float)h / wh;
            int n = ww * wh;
            var col = new Vector3[n];
            for (int y = 0; y < wh; y++)
                for (int x = 0; x < ww; x++)
                {
                    Vector3 sum = Vector3.zero;
                    for (int k = 0; k < 4; k++)
                    {
                        int X = Mathf.Clamp((int)((x + 0.25f + 0.5f * (k & 1)) * sx), 0, w - 1);
                        int Y = Mathf.Clamp((int)((y + 0.25f + 0.5f * (k >> 1)) * sy), 0, h - 1);
                        Color32 c = px[Y * w + X];
                        sum += new Vector3(c.r, c.g, c.b) / 255f;
                    }
                    col[y * ww + x] = sum * 0.25f;
                }

            Vector3 bg = BorderMedian(col, ww, wh);
            var d = new float[n];
            for (int i = 0; i < n; i++) d[i] = (col[i] - bg).magnitude;
            d = LeafMask.Blur3(d, ww, wh);
            float max;
            float cut = LeafMask.Otsu(d, out max) * Mathf.Clamp(sensitivity, 0.5f, 1.6f);
            if (max <= 1e-6f)
            {
                r.report = "The photo is one flat colour: no leaf to outline.";
                return r;
            }
            var mask = new bool[n];
            for (int i = 0; i < n; i++) mask[i] = d[i] > cut;
            int count;
            mask = LeafMask.FillHoles(LeafMask.Largest(mask, ww, wh, out count), ww, wh);
            if (count < n * 0.002f || count > n * 0.97f)
            {
                r.report = "Nothing stood out from the background. Try a photo of one leaf on a plain, even background, or change Sensitivity.";
                return r;
            }

            // Opening by a share of the leaf's own thickness keeps the blade and drops thin parts.
            float[] inside = LeafMask.DistanceTo(LeafMask.Not(mask), ww, wh);
            float thick = 0f;
            for (int i = 0; i < n; i++) if (mask[i] && inside[i] > thick) thick = inside[i];
            float open = Mathf.Max(1.5f, thick * 0.22f);
            var core = new bool[n];
            for (int i = 0; i < n; i++) core[i] = mask[i] && inside[i] >= open;
            int coreCount;
            core = LeafMask.Largest(core, ww, wh, out coreCount);
            float[] toCore = LeafMask.DistanceTo(core, ww, wh);
            var body = new bool[n];
            var thin = new bool[n];
            for (int i = 0; i < n; i++)
            {
                body[i] = mask[i] && toCore[i] <= open + 1.5f;
                thin[i] = mask[i] && !body[i];
            }
            int[] labels;
            List<int> sizes = LeafMask.Label(thin, ww, wh, true, out labels);
            int best = -1;
            float bestScore = 3f, bestLen = 0f, bestWidth = 0f;
            for (int l = 0; l < sizes.Count; l++)
            {
                if (sizes[l] < 3) continue;
                float lo = float.MaxValue, hi = 0f;
                for (int i = 0; i < n; i++)
                    if (labels[i] == l) { lo = Mathf.Min(lo, toCore[i]); hi = Mathf.Max(hi, toCore[i]); }
                float len = hi - lo + 1f + open;
                float width = sizes[l] / len;
                if (len < 4f || len / width < bestScore) continue;
                bestScore = len / width;
                best = l;
                bestLen = len;
                bestWidth = width;
            }

            var leaf = mask;
            if (best >= 0)
            {
                r.stem = StemLine(labels, best, toCore, ww, wh, sx, sy, out r.stemColor, col);
                r.stemWidthPx = bestWidth * (sx + sy) * 0.5f;
                if (removeStem)
                {
                    int bodyCount;
                    leaf = LeafMask.FillHoles(LeafMask.Largest(body, ww, wh, out bodyCount), ww, wh);
                }
            }

            List<Vector2> ring = LeafContour.Smooth(LeafContour.Trace(leaf, ww, wh), 2);
            List<int> keep = LeafContour.Simplify(ring, SimplifyPx[detail]);
            for (int i = 0; i < keep.Count; i++)
                r.dots.Add(new Vector2(ring[keep[i]].x * sx, ring[keep[i]].y * sy));
            if (r.dots.Count < 3)
            {
                r.dots.Clear();
                r.report = "The leaf found was too small to outline.";
                return r;
            }

            int minX = ww, minY = wh, maxX = -1, maxY = -1, leafCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (!mask[i]) continue;
                int x = i % ww, y = i / ww;
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                if (leaf[i]) leafCount++;
            }
            int margin = Mathf.RoundToInt(Mathf.Max(w, h) * 0.04f);
            r.cropX = Mathf.Clamp(Mathf.FloorToInt(minX * sx) - margin, 0, w - 1);
            r.cropY = Mathf.Clamp(Mathf.FloorToInt(minY * sy) - margin, 0, h - 1);
            r.cropW = Mathf.Clamp(Mathf.CeilToInt((maxX + 1) * sx) + margin, r.cropX + 1, w) - r.cropX;
            r.cropH = Mathf.Clamp(Mathf.CeilToInt((maxY + 1) * sy) + margin, r.cropY + 1, h) - r.cropY;
            r.coverage = (float)leafCount / n;

            if (r.stem.Count >= 2) r.basePx = r.stem[0];
            else
            {
                r.basePx = r.dots[0];
                for (int i = 1; i < r.dots.Count; i++) if (r.dots[i].y < r.basePx.y) r.basePx = r.dots[i];
            }
            r.found = true;
            r.report = "Auto outline: the leaf covers " + Mathf.RoundToInt(r.coverage * 100f) + "% of the photo, "
                + r.dots.Count + " dots. " + (r.stem.Count >= 2
                    ? (removeStem ? "Its stem was cut off; the twig takes its place." : "Its stem is part of the outline.")
                    : "No stem found.");
            return r;
        }

        /// <summary>Median of each channel over the two outermost rings of the grid.</summary>
        static Vector3 BorderMedian(Vector3[] col, int w, int h)
        {
            var rs = new List<float>();
            var gs = new List<float>();
            var bs = new List<float>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (x > 1 && y > 1 && x < w - 2 && y < h - 2) continue;
                    Vector3 c = col[y * w + x];
                    rs.Add(c.x); gs.Add(c.y); bs.Add(c.z);
                }
            rs.Sort(); gs.Sort(); bs.Sort();
            int m = rs.Count / 2;
            return new Vector3(rs[m], gs[m], bs[m]);
        }

        /// <summary>
        /// The stem's centre line: its pixels binned by distance from the blade, each bin's
        /// average position, from the blade outward; also its mean colour.
        /// </summary>
        static List<Vector2> StemLine(int[] labels, int label, float[] toCore, int w, int h, float sx, float sy,
            out Color color, Vector3[] col)
        {
            float lo = float.MaxValue, hi = 0f;
            for (int i = 0; i < labels.Length; i++)
                if (labels[i] == label) { lo = Mathf.Min(lo, toCore[i]); hi = Mathf.Max(hi, toCore[i]); }
            int bins = Mathf.Clamp(Mathf.RoundToInt((hi - lo) / 2f), 2, 12);
            var sum = new Vector2[bins];
            var cnt = new int[bins];
            Vector3 c = Vector3.zero;
            int all = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] != label) continue;
                int b = Mathf.Min(bins - 1, (int)((toCore[i] - lo) / Mathf.Max(1e-4f, hi - lo) * bins));
                sum[b] += new Vector2(i % w + 0.5f, i / w + 0.5f);
                cnt[b]++;
                c += col[i];
                all++;
            }
            color = all > 0 ? new Color(c.x / all, c.y / all, c.z / all, 1f) : new Color(0.36f, 0.42f, 0.2f, 1f);
            var line = new List<Vector2>();
            for (int b = 0; b < bins; b++)
                if (cnt[b] > 0) line.Add(new Vector2(sum[b].x / cnt[b] * sx, sum[b].y / cnt[b] * sy));
            return line;
        }
    }
}
