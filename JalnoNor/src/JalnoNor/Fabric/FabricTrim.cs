/*
 * Builds the edge trim meshes for a fabric piece: a header strip and metal grommets for flags, and
 * thread fringe for rugs. GrommetHoles is the shared source of hole positions. BuildHeader hands
 * those positions to the grid builder, and BuildGrommets places one eight-ring annulus on each.
 * Each Build method returns null when its trim does not apply; otherwise it returns a
 * FabricPosable made from flat 2D vertices plus per-vertex offsets, with its own color and
 * smoothness. Fringe strands vary in length, lean and sway through FabricPose.Hash, keyed on the
 * settings seed and a running strand index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Edge trim: header, grommets, fringe.
    /// </summary>
    public static class FabricTrim
    {
        /// <summary>
        /// Half the grommet thickness: front rings are offset by plus this value and back rings by
        /// minus this value.
        /// </summary>
        public const float GrommetHalfThickness = 0.0016f;
        /// <summary>
        /// The offset given to every fringe vertex.
        /// </summary>
        public const float FringeLift = 0.0018f;

        /// <summary>
        /// Returns grommet centers as (x, y) with the hole radius packed into z. The list is empty
        /// unless the fabric is a Flag with a positive grommet count.
        /// </summary>
        public static List<Vector3> GrommetHoles(FabricSettings s)
        {
            List<Vector3> holes = new List<Vector3>();
            int n = s.GrommetN();
            if (s.kind != FabricKind.Flag || n <= 0) return holes;
            float H = s.H;
            float holeR = s.GrommetHoleRadius();
            float outerR = s.GrommetOuterRadius();
            float header = s.HeaderWidth();
            // With a header, the holes sit on its center line, since the header spans x from
            // -header to 0. Without one, they sit just inside the fabric edge, 10 mm beyond the
            // grommet's outer radius.
            float hx = header > 0f ? -header * 0.5f : outerR + 0.010f;
            // Keeps the end holes clear of the top and bottom edges by at least 30 mm, or by 15 mm
            // past the outer radius if that is larger.
            float margin = Mathf.Max(outerR + 0.015f, 0.030f);
            for (int i = 0; i < n; i++)
            {
                // A single hole is centered, which also avoids dividing by n - 1 = 0. Otherwise
                // holes are spread evenly from margin to H - margin; e.g. H = 1, n = 3 and margin
                // = 0.03 give y = 0.03, 0.5 and 0.97.
                float y = n == 1 ? H * 0.5f : Mathf.Lerp(margin, H - margin, i / (float)(n - 1));
                holes.Add(new Vector3(hx, y, holeR));
            }
            return holes;
        }

        /// <summary>
        /// Builds the header strip to the left of the fabric (x from -hw to 0, y from 0 to H), or
        /// returns null when the header width is zero or negative.
        /// </summary>
        public static FabricPosable BuildHeader(FabricSettings s)
        {
            float hw = s.HeaderWidth();
            if (hw <= 0f) return null;
            float H = s.H;
            List<Vector2> verts = new List<Vector2>();
            List<byte> smooth = new List<byte>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            // The grid aims for cells of about 3 mm across and 4 mm along, with at least 6 columns
            // and 8 rows; e.g. hw = 0.04 gives ceil(13.3) = 14 columns.
            int nx = Mathf.Max(6, Mathf.CeilToInt(hw / 0.003f));
            int ny = Mathf.Max(8, Mathf.CeilToInt(H / 0.004f));
            // The grommet hole list goes to the grid builder together with the strip bounds.
            FabricGeometry.AddGrid(verts, smooth, uv, tris,
                -hw, 0f, 0f, H, nx, ny, 0, 1f, 1f, GrommetHoles(s));
            FabricPosable p = FabricPosable.Create("Header",
                verts.ToArray(), null, smooth.ToArray(), uv.ToArray(), tris.ToArray());
            p.color = new Color(0.93f, 0.92f, 0.88f);
            p.smoothness = 0.12f;
            return p;
        }

        /// <summary>
        /// Builds one mesh that holds every grommet, or returns null when GrommetHoles yields none.
        /// </summary>
        public static FabricPosable BuildGrommets(FabricSettings s)
        {
            List<Vector3> holes = GrommetHoles(s);
            if (holes.Count == 0) return null;
            float holeR = s.GrommetHoleRadius();
            float outerR = s.GrommetOuterRadius();
            float h = GrommetHalfThickness;
            const int seg = 28;
            List<Vector2> verts = new List<Vector2>();
            List<float> offsets = new List<float>();
            List<int> tris = new List<int>();

            for (int g = 0; g < holes.Count; g++)
            {
                Vector2 c = new Vector2(holes[g].x, holes[g].y);
                int baseIdx = verts.Count;
                // Each grommet has eight rings of seg vertices: rings 0-1 form the front face, 2-3
                // the back face, 4-5 the inner wall and 6-7 the outer wall. Rings with the same
                // radius and side are repeated so each surface has its own vertices, giving 8 * 28
                // = 224 vertices per grommet.
                float[] rings = { holeR, outerR, holeR, outerR, holeR, holeR, outerR, outerR };
                float[] offs = { h, h, -h, -h, h, -h, h, -h };
                for (int ri = 0; ri < 8; ri++)
                    for (int si = 0; si < seg; si++)
                    {
                        float ang = Mathf.PI * 2f * si / seg;
                        Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        verts.Add(c + dir * rings[ri]);
                        offsets.Add(offs[ri]);
                    }
                // Index of the first vertex of ring earIndex within the current grommet.
                int Gr(int earIndex) => baseIdx + earIndex * seg;
                // The back face and inner wall are stitched flipped, so their triangles wind the
                // opposite way from the front face and outer wall.
                Band(tris, Gr(0), Gr(1), seg, false);
                Band(tris, Gr(2), Gr(3), seg, true);
                Band(tris, Gr(4), Gr(5), seg, true);
                Band(tris, Gr(6), Gr(7), seg, false);
            }

            byte[] smooth = new byte[verts.Count];
            FabricPosable p = FabricPosable.Create("Grommets",
                verts.ToArray(), offsets.ToArray(), smooth, null, tris.ToArray());
            // The index is clamped only for the color lookup. The finish below tests the raw
            // grommetMetal value, and 2 gets a duller, mostly non-metallic look.
            int m = Mathf.Clamp(s.grommetMetal, 0, FabricSettings.MetalColors.Length - 1);
            p.color = FabricSettings.MetalColors[m];
            p.smoothness = s.grommetMetal == 2 ? 0.35f : 0.72f;
            p.metallic = s.grommetMetal == 2 ? 0.2f : 1.0f;
            return p;
        }

        /// <summary>
        /// Stitches two rings of segs vertices, starting at indices a and b, into a closed band of
        /// 2 * segs triangles; flip reverses the winding of every triangle.
        /// </summary>
        private static void Band(List<int> tris, int a, int b, int segs, bool flip)
        {
            for (int i = 0; i < segs; i++)
            {
                // Wraps so the last quad joins back to the first vertex of each ring.
                int i2 = (i + 1) % segs;
                int wA = a + i, wA2 = a + i2, wB = b + i, wB2 = b + i2;
                if (!flip)
                {
                    tris.Add(wA); tris.Add(wA2); tris.Add(wB2);
                    tris.Add(wA); tris.Add(wB2); tris.Add(wB);
                }
                else
                {
                    tris.Add(wA); tris.Add(wB2); tris.Add(wA2);
                    tris.Add(wA); tris.Add(wB); tris.Add(wB2);
                }
            }
        }

        /// <summary>
        /// Builds fringe strands along rug edges. Returns null when fringeMode is zero or negative,
        /// when the kind is neither Rug nor RoundRug, or when no strands were made.
        /// </summary>
        public static FabricPosable BuildFringe(FabricSettings s)
        {
            if (s.fringeMode <= 0) return null;
            if (s.kind != FabricKind.Rug && s.kind != FabricKind.RoundRug) return null;
            float W = s.W, H = s.H;
            // Settings are in millimeters and are converted to meters, with floors of 3 mm spacing
            // and 5 mm length. Strand width is 55% of spacing, which leaves a gap between
            // neighbors.
            float spacing = Mathf.Max(0.003f, s.fringeSpacingMm * 0.001f);
            float length = Mathf.Max(0.005f, s.fringeLengthMm * 0.001f);
            float width = spacing * 0.55f;
            List<Vector2> xy = new List<Vector2>();
            List<int> tris = new List<int>();
            // A running strand index across all edges, so each strand gets its own hash inputs.
            int index = 0;

            if (s.kind == FabricKind.RoundRug)
            {
                // The round rug is treated as a circle of diameter W centered at (R, R).
                float R = W * 0.5f;
                // One strand per spacing along the circumference, with at least 12; e.g. W = 1 and
                // spacing = 0.01 give round(3.14 / 0.01) = 314 strands.
                int count = Mathf.Max(12, Mathf.RoundToInt(2f * Mathf.PI * R / spacing));
                for (int i = 0; i < count; i++)
                {
                    float a = 2f * Mathf.PI * i / count;
                    Vector2 outward = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    // Roots sit 4 mm inside the rim, the same inset the straight edges use.
                    Vector2 root = new Vector2(R, R) + outward * (R - 0.004f);
                    AddStrand(xy, tris, root, outward, length, width, s.seed, index++);
                }
            }
            else
            {
                // True when the bottom and top edges (length W) are the shorter pair; a square
                // counts as true.
                bool horizontalEdges = W <= H;
                bool drawShorts = false, drawLongs = false;
                // Mode 1 fringes the shorter pair of edges, mode 2 the longer pair, and any higher
                // mode all four. drawShorts covers the bottom and top edges, and drawLongs covers
                // the left and right ones.
                if (s.fringeMode == 1) { drawShorts = horizontalEdges; drawLongs = !horizontalEdges; }
                else if (s.fringeMode == 2) { drawShorts = !horizontalEdges; drawLongs = horizontalEdges; }
                else { drawShorts = true; drawLongs = true; }

                if (drawShorts)
                {
                    // Strands are centered in n equal cells, with at least 2; e.g. W = 0.6 and
                    // spacing = 0.01 give 60 strands per edge at x = 0.005, 0.015, ... 0.595.
                    int n = Mathf.Max(2, Mathf.RoundToInt(W / spacing));
                    for (int i = 0; i < n; i++)
                    {
                        float x = (i + 0.5f) * W / n;
                        AddStrand(xy, tris, new Vector2(x, 0.004f), Vector2.down, length, width, s.seed, index++);
                        AddStrand(xy, tris, new Vector2(x, H - 0.004f), Vector2.up, length, width, s.seed, index++);
                    }
                }
                if (drawLongs)
                {
                    int n = Mathf.Max(2, Mathf.RoundToInt(H / spacing));
                    for (int i = 0; i < n; i++)
                    {
                        float y = (i + 0.5f) * H / n;
                        AddStrand(xy, tris, new Vector2(0.004f, y), Vector2.left, length, width, s.seed, index++);
                        AddStrand(xy, tris, new Vector2(W - 0.004f, y), Vector2.right, length, width, s.seed, index++);
                    }
                }
            }

            if (xy.Count == 0) return null;
            float[] offsets = new float[xy.Count];
            // Every fringe vertex gets the same lift.
            for (int i = 0; i < offsets.Length; i++) offsets[i] = FringeLift;
            byte[] smooth = new byte[xy.Count];
            FabricPosable p = FabricPosable.Create("Fringe",
                xy.ToArray(), offsets, smooth, null, tris.ToArray());
            // A color index out of range falls back to the nearest palette entry.
            int c = Mathf.Clamp(s.fringeColor, 0, FabricSettings.FringeColors.Length - 1);
            p.color = FabricSettings.FringeColors[c];
            p.smoothness = 0.10f;
            return p;
        }

        /// <summary>
        /// Appends one tapered ribbon of 7 vertex pairs and 12 triangles, running from root in
        /// direction dir.
        /// </summary>
        private static void AddStrand(List<Vector2> xy, List<int> tris,
                                      Vector2 root, Vector2 dir, float L, float width,
                                      int seed, int index)
        {
            // Subtracting 0.5 centers each hash around zero. Jitter scales the length by 1 + 0.22
            // * jitter, lean is a rotation angle in radians, and phase, scaled by about 2 pi,
            // offsets the sway wave.
            float jitter = FabricPose.Hash(seed + 17, index) - 0.5f;
            float lean = (FabricPose.Hash(seed + 31, index) - 0.5f) * 0.18f;
            float phase = FabricPose.Hash(seed + 53, index) * 6.283f;
            float lengthHere = L * (1f + 0.22f * jitter);
            float cs = Mathf.Cos(lean), sn = Mathf.Sin(lean);
            // Rotates dir by the lean angle; perp is that direction turned a quarter turn
            // clockwise.
            Vector2 tip = new Vector2(dir.x * cs - dir.y * sn, dir.x * sn + dir.y * cs);
            Vector2 perp = new Vector2(tip.y, -tip.x);
            int start = xy.Count;
            const int segs = 6;
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                // Sway is multiplied by t, so the root stays fixed and the sideways drift reaches
                // at most 2.5 mm at the tip.
                float sway = Mathf.Sin(t * 5f + phase) * 0.0025f * t;
                // Width tapers linearly to 65% of full width at the tip.
                float halfWidth = width * 0.5f * (1f - 0.35f * t);
                Vector2 center = root + tip * (lengthHere * t) + perp * sway;
                xy.Add(center - perp * halfWidth);
                xy.Add(center + perp * halfWidth);
            }
            for (int i = 0; i < segs; i++)
            {
                // Vertices 2i and 2i+1 are the two sides of row i; each row and the next form a
                // quad of two triangles.
                int v = start + i * 2;
                tris.Add(v); tris.Add(v + 2); tris.Add(v + 3);
                tris.Add(v); tris.Add(v + 3); tris.Add(v + 1);
            }
        }
    }
}
