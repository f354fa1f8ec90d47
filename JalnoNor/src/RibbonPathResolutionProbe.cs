/*
 * Measures how finely the selected track can be painted and writes the findings as text. Report
 * finds the track's curve and its mirror and puts a box around each. It checks every initialized
 * paint manager whose part reaches either box. For each such part it moves the posed mesh into
 * world space and gathers the triangles lying near each curve into one Side per curve. SideLine,
 * AngleLine and Raster then read those Sides to report texel density, curve direction in UV and
 * shared UV area, next to the canvas formats, layer stacks and display material. Every exit goes
 * through Done, which keeps the text in lastReport.
 */
using System.Text;
using UnityEngine;
using XDPaint;

// READ-ONLY measurement of how finely the selected track can be painted. No strokes, no
// layer edits, no mesh edits - it reads the posed mesh, the layer stacks, the render
// textures' format and the display material.
//
// It reports for the selected track:
//   1. texel density - how many texels the ribbon's width spans, measured from the
//      triangles that actually lie under it
//   2. overlap - whether path and mirror hold the same UV area
//   3. the angle the curve runs at in UV, relative to the texel axes
//   4. what is on the paint layers and how the display material is set up
public class RibbonPathResolutionProbe : MonoBehaviour {
    /// <summary>
    /// Supplies the model root, paint engine, curve, mirror baker and brush; Report stops with "no
    /// track selected" if it or its baker is null.
    /// </summary>
    public RibbonPathTool tool;
    /// <summary>
    /// Reach around the curve in ribbon widths: a triangle counts if its centre or any corner is
    /// within w * nearWidths of a curve segment; with w = 0.02 and 1.5 that is 0.03 world units.
    /// </summary>
    public float nearWidths = 1.5f;
    /// <summary>
    /// Text of the most recent Report, set only through Done.
    /// </summary>
    public string lastReport = "";
    /// <summary>
    /// Cells per side of the square UV grid used for the overlap test; clamped to 64..2048 before
    /// use.
    /// </summary>
    public int overlapGrid = 512;

    public string Report(RibbonPathData d) {
        var r = new StringBuilder();
        r.Append("  RESOLUTION (selected track):\n");
        if (d == null || tool == null || tool.baker == null)
        { r.Append("    no track selected\n"); return Done(r); }

        Transform modelRoot = tool.ModelRoot();
        PaintEngine engine = tool.paintEngine;
        RibbonPathCurve path = tool.GetCurve(d);
        if (modelRoot == null || engine == null || path == null || !path.Usable)
        { r.Append("    no usable curve\n"); return Done(r); }

        RibbonPathCurve mir = tool.baker.MirrorCurve(d, modelRoot);
        float w = RibbonPathBaker.WidthWorld(d, path);
        RibbonBrush brush = tool.CurrentBrush();
        r.Append("    brush " + d.brushName + (brush != null && brush.pbrControls ? " (PBR Controls: Width = bevel)" : "")
                 + ", width " + w.ToString("0.0000") + " world (" + (d.width * 100f).ToString("0.0")
                 + "% of model), symmetry mirror " + (mir != null ? "ON" : "off") + ", edge " + d.edgeProfile + "\n");

        // The area around each side, wide enough to take its whole footprint.
        float near = w * nearWidths + w;
        Bounds bPath = CurveBounds(path, near);
        // With no mirror this default box is never tested, because seesMir is false.
        Bounds bMir = mir != null ? CurveBounds(mir, near) : new Bounds();

        for (int i = 0; i < engine.activePaintManagers.Count; i++)
        {
            PaintManager pm = engine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            bool seesPath = RibbonPathBaker.PartReaches(pm, bPath);
            bool seesMir = mir != null && RibbonPathBaker.PartReaches(pm, bMir);
            if (!seesPath && !seesMir) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            // Keeps the submesh index valid; with zero submeshes it becomes 0.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 m = pm.gameObject.transform.localToWorldMatrix;
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            // Each vertex needs a UV because triangle indices are used to read both arrays.
            if (uv == null || uv.Length != v.Length) { r.Append("    part " + i + ": no UV0\n"); continue; }
            int[] tris = mesh.GetTriangles(sub);
            Vector3[] wld = new Vector3[v.Length];
            // Vertices go into world space so they can be compared with the curve points and the
            // bounding boxes.
            for (int k = 0; k < v.Length; k++) wld[k] = m.MultiplyPoint3x4(v[k]);

            Side sPath = new Side();
            Side sMir = new Side();
            // The reach is squared so it can be compared directly with SegDist2, which needs no
            // square root.
            float near2 = w * nearWidths * (w * nearWidths);

            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 a = wld[tris[t]], b = wld[tris[t + 1]], c = wld[tris[t + 2]];
                Vector3 ctr = (a + b + c) / 3f;
                // The cheap box test runs before the per-segment distance loop; one triangle can
                // count for both path and mirror.
                bool takePath = seesPath && bPath.Contains(ctr) && NearCurve(path, ctr, near2, a, b, c);
                bool takeMir = seesMir && bMir.Contains(ctr) && NearCurve(mir, ctr, near2, a, b, c);
                if (!takePath && !takeMir) continue;
                Vector2 ua = uv[tris[t]], ub = uv[tris[t + 1]], uc = uv[tris[t + 2]];
                // Half the absolute 2D cross product gives the triangle's area in UV units; the
                // next line gives the same area in world units.
                float uvA = Mathf.Abs((ub.x - ua.x) * (uc.y - ua.y) - (uc.x - ua.x) * (ub.y - ua.y)) * 0.5f;
                float wA = Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                if (takePath) { sPath.Add(ua, ub, uc, uvA, wA); sPath.wTris.Add(a); sPath.wTris.Add(b); sPath.wTris.Add(c); }
                if (takeMir) { sMir.Add(ua, ub, uc, uvA, wA); sMir.wTris.Add(a); sMir.wTris.Add(b); sMir.wTris.Add(c); }
            }

            // The texel count is the canvas's, not the mesh's.
            RenderTexture colour = pm.GetResultRenderTexture();
            // The colour texture's width is taken as texels per UV unit; with no texture it is 0,
            // and densities then show as 0.
            int canvas = colour != null ? colour.width : 0;

            r.Append("    part " + i + " (" + pm.gameObject.name + "):\n");
            r.Append("      canvas: Color " + RtInfo(colour)
                     + ", Normal " + RtInfo(ChRt(engine, pm, JalnoNor.PBR.PaintChannel.Normal))
                     + ", Height " + RtInfo(ChRt(engine, pm, JalnoNor.PBR.PaintChannel.Height)) + "\n");
            LayerLines(r, engine, pm, d);
            DisplayLine(r, engine, pm);
            SideLine(r, "path  ", sPath, canvas, w);
            AngleLine(r, "path  ", sPath, path);
            if (mir != null) { SideLine(r, "mirror", sMir, canvas, w); AngleLine(r, "mirror", sMir, mir); }

            // Overlap is measured only when both sides have triangles on this part.
            if (sPath.tris > 0 && sMir.tris > 0)
            {
                int g = Mathf.Clamp(overlapGrid, 64, 2048);
                bool[] a1 = Raster(sPath.uvTris, g), a2 = Raster(sMir.uvTris, g);
                int c1 = 0, c2 = 0, both = 0;
                for (int q = 0; q < a1.Length; q++) { if (a1[q]) c1++; if (a2[q]) c2++; if (a1[q] && a2[q]) both++; }
                // Shared cells as a share of the smaller side: c1 = 400, c2 = 300, both = 240
                // gives 240 / 300 = 80%.
                float pct = Mathf.Min(c1, c2) > 0 ? 100f * both / Mathf.Min(c1, c2) : 0f;
                r.Append("      UV SHARED: " + pct.ToString("0.0") + "% of the smaller side's UV area (" + both + " of " + c1 + " / " + c2 + " cells at " + g + "x" + g + ")"
                         + (pct > 50f ? "  <-- MIRRORED UVs: both sides paint the same texels, the side drawn last wins"
                            : pct > 5f ? "  <-- partly shared" : "  (separate - not the cause)") + "\n");
            }
        }
        return Done(r);
    }

    /// <summary>
    /// Keeps a copy of the finished text in lastReport before returning it.
    /// </summary>
    string Done(StringBuilder r) { lastReport = r.ToString(); return lastReport; }

    /// <summary>
    /// Per-side totals; uvTris and wTris grow together, three entries per triangle, so index t
    /// refers to the same triangle in both lists.
    /// </summary>
    class Side {
        public float uvArea, worldArea; public int tris;
        public Vector2 uvMin = new Vector2(float.MaxValue, float.MaxValue), uvMax = new Vector2(float.MinValue, float.MinValue);
        public System.Collections.Generic.List<Vector2> uvTris = new System.Collections.Generic.List<Vector2>();
        public System.Collections.Generic.List<Vector3> wTris = new System.Collections.Generic.List<Vector3>();
        public void Add(Vector2 a, Vector2 b, Vector2 c, float uvA, float wA) { uvArea += uvA; worldArea += wA; tris++; uvTris.Add(a); uvTris.Add(b); uvTris.Add(c); uvMin = Vector2.Min(uvMin, Vector2.Min(a, Vector2.Min(b, c))); uvMax = Vector2.Max(uvMax, Vector2.Max(a, Vector2.Max(b, c))); }
    }

    static void SideLine(StringBuilder r, string label, Side s, int canvas, float w)
    {
        if (s.tris == 0) { r.Append("      " + label + ": not on this part\n"); return; }
        // sqrt(UV area / world area) is UV length per world length; e.g. 0.0004 / 0.01 gives 0.2,
        // times a 2048 canvas gives 409.6 texels per unit, so a 0.02 width spans about 8.2 texels.
        float px = s.worldArea > 1e-12f ? Mathf.Sqrt(s.uvArea / s.worldArea) * canvas : 0f; // texels per world unit
        r.Append("      " + label + ": " + s.tris + " tris, " + px.ToString("0.0") + " texels per world unit, WIDTH = "
                 + (w * px).ToString("0.0") + " texels" + (w * px < 8f ? "  <-- under 8: blocky by necessity" : "")
                 + ", UV box (" + s.uvMin.x.ToString("0.000") + "," + s.uvMin.y.ToString("0.000") + ")-(" + s.uvMax.x.ToString("0.000") + "," + s.uvMax.y.ToString("0.000") + ")\n");
    }

    // Sums the curve's length by how far each segment's direction in UV is from the
    // nearest texel axis, using the triangle closest to the segment's middle.
    static void AngleLine(StringBuilder r, string label, Side s, RibbonPathCurve c)
    {
        if (s.tris == 0 || c == null) return;
        float fine = 0f, mid = 0f, steep = 0f, axis = 0f;
        // Each consecutive pair of curve points forms a segment, weighted by its world length.
        for (int k = 0; k + 1 < c.Count; k++)
        {
            Vector3 p0 = c.pos[k], p1 = c.pos[k + 1];
            Vector3 mid0 = (p0 + p1) * 0.5f;
            int best = -1; float bd = float.MaxValue;
            // Brute-force search for the gathered triangle whose centroid lies closest to the
            // segment's midpoint.
            for (int t = 0; t + 2 < s.wTris.Count; t += 3)
            {
                float d = ((s.wTris[t] + s.wTris[t + 1] + s.wTris[t + 2]) / 3f - mid0).sqrMagnitude;
                if (d < bd) { bd = d; best = t; }
            }
            if (best < 0) continue;
            Vector2 dir = MapDir(s, best, p1 - p0);
            float len = (p1 - p0).magnitude;
            if (dir.sqrMagnitude < 1e-14f) continue;
            // Folds the UV angle into 0..90; e.g. dir (1, 0.2) is about 11.3 degrees, and -100
            // degrees becomes 10 after the absolute value and modulo.
            float deg = Mathf.Abs(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg) % 90f;
            float off = Mathf.Min(deg, 90f - deg); // 0 = on a texel axis, 45 = diagonal
            if (off < 1f) axis += len;
            else if (off < 15f) fine += len;
            else if (off < 30f) mid += len;
            else steep += len;
        }
        float tot = axis + fine + mid + steep;
        if (tot <= 0f) return;
        r.Append("      " + label + " in UV: on-axis " + Pc(axis, tot) + ", 1-15 deg off (LONG stair steps) " + Pc(fine, tot)
                 + ", 15-30 deg " + Pc(mid, tot) + ", 30-45 deg (short even steps) " + Pc(steep, tot) + "\n");
    }

    /// <summary>
    /// Rounds each share on its own, so the four shares may not add up to exactly 100; the caller
    /// ensures t is positive.
    /// </summary>
    static string Pc(float a, float t) { return Mathf.RoundToInt(100f * a / t) + "%"; }

    // A world direction carried into UV by the triangle it lies in: the direction is
    // projected onto the triangle's plane and mapped through the triangle's linear UV map.
    static Vector2 MapDir(Side s, int t, Vector3 dir)
    {
        Vector3 wa = s.wTris[t], wb = s.wTris[t + 1], wc = s.wTris[t + 2];
        Vector2 ua = s.uvTris[t], ub = s.uvTris[t + 1], uc = s.uvTris[t + 2];
        Vector3 e1 = wb - wa, e2 = wc - wa;
        Vector3 n = Vector3.Cross(e1, e2);
        float nn = n.sqrMagnitude;
        if (nn < 1e-20f) return Vector2.zero;
        // Removes the part of the direction along the face normal, leaving a direction that lies
        // in the triangle's plane.
        dir -= n * (Vector3.Dot(dir, n) / nn); // stay in the surface
        float g00 = Vector3.Dot(e1, e1), g01 = Vector3.Dot(e1, e2), g11 = Vector3.Dot(e2, e2);
        float da = Vector3.Dot(dir, e1), db = Vector3.Dot(dir, e2);
        float det = g00 * g11 - g01 * g01;
        if (Mathf.Abs(det) < 1e-20f) return Vector2.zero;
        // Solves the 2x2 normal equations for dir = p*e1 + qq*e2, then applies the same weights to
        // the UV edges; if dir equals e1, p = 1, qq = 0 and the result is ub - ua.
        float p = (da * g11 - db * g01) / det, qq = (db * g00 - da * g01) / det;
        return (ub - ua) * p + (uc - ua) * qq;
    }

    // Marks the grid cells covered by the UV triangles. UVs outside 0..1 are clamped to
    // the texture's edge.
    static bool[] Raster(System.Collections.Generic.List<Vector2> tris, int g)
    {
        bool[] grid = new bool[g * g];
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            // Corners are clamped to 0..1 before scaling to grid units, so UVs outside the texture
            // pile up on its border cells.
            Vector2 r0 = Wrap(tris[t]) * g, r1 = Wrap(tris[t + 1]) * g, r2 = Wrap(tris[t + 2]) * g;
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(r0.x, Mathf.Min(r1.x, r2.x))));
            int maxX = Mathf.Min(g - 1, Mathf.CeilToInt(Mathf.Max(r0.x, Mathf.Max(r1.x, r2.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(r0.y, Mathf.Min(r1.y, r2.y))));
            int maxY = Mathf.Min(g - 1, Mathf.CeilToInt(Mathf.Max(r0.y, Mathf.Max(r1.y, r2.y))));
            // Twice the signed area gives the winding; triangles with near-zero area are skipped.
            float area = (r1.x - r0.x) * (r2.y - r0.y) - (r2.x - r0.x) * (r1.y - r0.y);
            if (Mathf.Abs(area) < 1e-9f) continue;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    // A cell is marked when its centre lies inside the triangle: all three edge
                    // functions match the area's sign, so either winding works and points on an
                    // edge count.
                    Vector2 q = new Vector2(x + 0.5f, y + 0.5f);
                    float w0 = (r1.x - q.x) * (r2.y - q.y) - (r2.x - q.x) * (r1.y - q.y);
                    float w1 = (r2.x - q.x) * (r0.y - q.y) - (r0.x - q.x) * (r2.y - q.y);
                    float w2 = (r0.x - q.x) * (r1.y - q.y) - (r1.x - q.x) * (r0.y - q.y);
                    if (area > 0f ? (w0 >= 0f && w1 >= 0f && w2 >= 0f) : (w0 <= 0f && w1 <= 0f && w2 <= 0f))
                        grid[y * g + x] = true;
                }
        }
        return grid;
    }

    static Vector2 Wrap(Vector2 v) { return new Vector2(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y)); }

    // Everything on each channel's layers, marking this track's layer and any other
    // track layer.
    static void LayerLines(StringBuilder r, PaintEngine pe, PaintManager pm, RibbonPathData d)
    {
        JalnoNor.PBR.PaintChannel[] channels = {
            JalnoNor.PBR.PaintChannel.Albedo, JalnoNor.PBR.PaintChannel.Normal,
            JalnoNor.PBR.PaintChannel.Height, JalnoNor.PBR.PaintChannel.AO };
        string[] names = { "Color", "Normal", "Height", "AO" };
        for (int c = 0; c < channels.Length; c++)
        {
            // Colour layers live on pm itself; the other channels come from their own managers.
            PaintManager chm = channels[c] == JalnoNor.PBR.PaintChannel.Albedo ? pm : pe.ChannelManagerFor(pm, channels[c]);
            if (chm == null || !chm.Initialized || chm.LayersController == null || chm.LayersController.Layers == null) continue;
            var layers = chm.LayersController.Layers;
            var sb = new StringBuilder();
            for (int i = 0; i < layers.Count; i++)
            {
                // Entries the shim cannot read are left out of the list.
                RibbonPathLayerShim l = new RibbonPathLayerShim(layers[i]);
                if (!l.ok) continue;
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append(i + ":" + l.name + (l.enabled ? "" : " (OFF)") + (l.opacity < 0.999f ? " op" + l.opacity.ToString("0.00") : "")
                          + (l.size.Length > 0 ? " " + l.size : "")
                          + (!string.IsNullOrEmpty(d.layerName) && l.name == d.layerName ? " <-THIS TRACK" : "")
                          + (l.name.StartsWith("Ribbon") || l.name.StartsWith("Track") ? (l.name == d.layerName ? "" : " <-OTHER TRACK LAYER") : ""));
            }
            r.Append("      layers " + names[c] + ": " + sb + "\n");
        }
    }

    // The display material's parallax and displacement settings, which change how the
    // painted height shows on screen.
    static void DisplayLine(StringBuilder r, PaintEngine pe, PaintManager pm)
    {
        Material mat = pe.GetDisplayMaterial(pm);
        if (mat == null) { r.Append("      display: no material\n"); return; }
        // F returns 0 for a missing property, so a material without these properties reports them
        // as 0 and POM as off.
        float pom = F(mat, "_POMDepth"), steps = F(mat, "_POMSteps"), dis = F(mat, "_DisplaceScale"), par = F(mat, "_ParallaxScale");
        r.Append("      display: shader " + (mat.shader != null ? mat.shader.name : "?") + ", POM depth " + pom.ToString("0.####")
                 + " steps " + steps.ToString("0") + ", displace " + dis.ToString("0.####") + ", parallax " + par.ToString("0.####")
                 + (pom > 0f ? "  <-- POM ON: the sawtooth on height drops is likely POM layering" : "") + "\n");
    }

    static float F(Material m, string p) { return m.HasProperty(p) ? m.GetFloat(p) : 0f; }

    static RenderTexture ChRt(PaintEngine pe, PaintManager pm, JalnoNor.PBR.PaintChannel ch)
    {
        PaintManager chm = pe.ChannelManagerFor(pm, ch);
        // Returns null when the channel has no manager or it is not initialized, and RtInfo then
        // prints "none".
        return chm != null && chm.Initialized ? chm.GetResultRenderTexture() : null;
    }

    static string RtInfo(RenderTexture rt)
    {
        if (rt == null) return "none";
        return rt.width + "x" + rt.height + " " + rt.filterMode + (rt.useMipMap ? " mips" : "");
    }

    static Bounds CurveBounds(RibbonPathCurve c, float grow)
    {
        // Starts from the first point, so the curve must have at least one.
        Bounds b = new Bounds(c.pos[0], Vector3.zero);
        for (int i = 1; i < c.Count; i++) b.Encapsulate(c.pos[i]);
        // Expand grows the total size, so doubling makes the box reach grow past the curve on
        // every side.
        b.Expand(grow * 2f);
        return b;
    }

    static bool NearCurve(RibbonPathCurve c, Vector3 ctr, float near2, Vector3 a, Vector3 b, Vector3 cc)
    {
        for (int i = 0; i + 1 < c.Count; i++)
        {
            Vector3 p0 = c.pos[i], p1 = c.pos[i + 1];
            // Checks the centroid and all three corners, so a large triangle whose centroid is far
            // from the curve still counts if one of its corners is close.
            if (SegDist2(ctr, p0, p1) < near2 || SegDist2(a, p0, p1) < near2 || SegDist2(b, p0, p1) < near2 || SegDist2(cc, p0, p1) < near2) return true;
        }
        return false;
    }

    static float SegDist2(Vector3 q, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // Projects q onto the segment and clamps it between the endpoints; the floored denominator
        // keeps a zero-length segment from dividing by zero and gives the distance to a.
        float t = Mathf.Clamp01(Vector3.Dot(q - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-12f));
        return (a + ab * t - q).sqrMagnitude;
    }
}
