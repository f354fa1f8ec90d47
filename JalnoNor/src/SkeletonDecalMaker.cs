using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Turns a swept volume into one PbrDecal: fits a plane to the selected faces, lays the volume's vertices out on a pixel grid,
/// and hands the image to the ordinary PbrDecal machinery, so the four channels, tiling and every other brush feature are reused untouched.
/// </summary>
public static class SkeletonDecalMaker {
    public class Frame {
        public Vector3 planePoint; public Vector3 normal; public Vector3 right; public Vector3 up;
        public float uMin, uMax, vMin, vMax;
        public float pixel; public int pad;
        public int w, h;
        public float depthWorld;     // the silhouette's depth in world units, for PbrDecalData.depthFactor
        public bool[] mask;          // closed footprint
        public int triangles;
    }

    /// <summary>
    /// Fits the plane to the selected faces and maps their vertices onto a pixel grid. Fails when nothing is selected or the selection is a sliver,
    /// rather than producing a degenerate image.
    /// </summary>
    public static Frame Fit(List<Vector3> tris, SkeletonSettings s, Vector3 fallbackNormal, out string problem) {
        problem = "";
        // The list holds three points per triangle; a trailing partial triangle is ignored.
        int triCount = tris == null ? 0 : tris.Count / 3;
        if (triCount == 0) { problem = "nothing selected"; return null; }
        Vector3 normal = Vector3.zero;
        Vector3 centroid = Vector3.zero;
        float area = 0f;
        for (int i = 0; i < triCount; i++) {
            Vector3 a = tris[i * 3], b = tris[i * 3 + 1], c = tris[i * 3 + 2];
            // Half the cross product is a vector whose length is the triangle's area, so summing
            // these weights the normal by area.
            Vector3 n = Vector3.Cross(b - a, c - a) * 0.5f;
            float triArea = n.magnitude;
            normal += n;
            centroid += (a + b + c) / 3f * triArea;
            area += triArea;
        }
        if (area < 1e-20f) { problem = "the selected faces have no area"; return null; }
        // The area-weighted average normal is used unless the faces cancel each other out, as on a strongly curved surface.
        Vector3 n0 = normal.sqrMagnitude > 1e-24f ? normal.normalized : (-fallbackNormal).normalized;
        // If the summed normal is shorter than 5% of the total area, for example faces of area 10
        // summing to length 0.4, the faces mostly cancel and the fallback is used.
        if (normal.magnitude < area * 0.05f) n0 = (-fallbackNormal).normalized;
        Vector3 centre = centroid / area;
        Vector3 u = PbrDecalData.AnyPerpendicular(n0);
        Vector3 v = Vector3.Cross(n0, u).normalized;
        List<Vector2> flat = new List<Vector2>(tris.Count);
        for (int i = 0; i < tris.Count; i++) {
            Vector3 d = tris[i] - centre;
            flat.Add(new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v)));
        }
        // The frame axis from SkeletonFrameAxis is turned by the user's turnDeg.
        float frameAngle = SkeletonFrameAxis.Choose(flat, n0, u, v) + s.turnDeg * Mathf.Deg2Rad;
        Vector3 right = (u * Mathf.Cos(frameAngle) + v * Mathf.Sin(frameAngle)).normalized;
        Vector3 up = Vector3.Cross(n0, right).normalized;
        float uMin = float.PositiveInfinity, uMax = float.NegativeInfinity, vMin = float.PositiveInfinity, vMax = float.NegativeInfinity, dMax = 0f;
        for (int i = 0; i < tris.Count; i++) {
            Vector3 d = tris[i] - centre;
            // Depth is the absolute distance from the plane, so points on either side count the
            // same.
            float pu = Vector3.Dot(d, right), pv = Vector3.Dot(d, up), depth = Mathf.Abs(Vector3.Dot(d, n0));
            if (pu < uMin) uMin = pu;
            if (pu > uMax) uMax = pu;
            if (pv < vMin) vMin = pv;
            if (pv > vMax) vMax = pv;
            if (depth > dMax) dMax = depth;
        }
        float w0 = uMax - uMin, h0 = vMax - vMin;
        if (w0 < 1e-7f || h0 < 1e-7f) { problem = "the selection is a sliver seen along its average normal"; return null; }
        var f = new Frame();
        f.planePoint = centre; f.normal = n0; f.right = right; f.up = up;
        f.uMin = uMin; f.uMax = uMax; f.vMin = vMin; f.vMax = vMax;
        f.pad = 4;
        // The longer side gets about detail minus twice the padding pixels, never fewer than 16;
        // with detail 256 and a 2-unit side that is 2 / 248 units per pixel.
        f.pixel = Mathf.Max(w0, h0) / Mathf.Max(16, s.detail - 2 * f.pad);
        // Each side keeps the padding on both ends and is at least 8 pixels.
        f.w = Mathf.Max(8, Mathf.CeilToInt(w0 / f.pixel) + 2 * f.pad);
        f.h = Mathf.Max(8, Mathf.CeilToInt(h0 / f.pixel) + 2 * f.pad);
        f.depthWorld = dMax * 1.15f + f.pixel * 3f;   // a little slack so the deepest point of the silhouette is not clipped
        f.triangles = triCount;
        bool[] raw = new bool[f.w * f.h];
        for (int i = 0; i < triCount; i++) {
            Vector2 a = ToPixel(f, tris[i * 3]), b = ToPixel(f, tris[i * 3 + 1]), c = ToPixel(f, tris[i * 3 + 2]);
            FillTriangle(raw, f.w, f.h, a, b, c);
        }
        // One pixel of closing pinches the seams between neighbouring triangles shut without moving the silhouette.
        f.mask = Close(raw, f.w, f.h);
        return f;
    }

    /// <summary>Maps a world point onto the decal image's pixel grid.</summary>
    public static Vector2 ToPixel(Frame f, Vector3 world) {
        Vector3 d = world - f.planePoint;
        // Shifted by uMin and vMin so the selection starts at pixel pad, leaving a pad-wide empty
        // border.
        return new Vector2((Vector3.Dot(d, f.right) - f.uMin) / f.pixel + f.pad, (Vector3.Dot(d, f.up) - f.vMin) / f.pixel + f.pad);
    }

    /// <summary>Marks every pixel centre a triangle's outline or interior covers.</summary>
    private static void FillTriangle(bool[] m, int w, int h, Vector2 a, Vector2 b, Vector2 c) {
        // Always mark the vertices themselves, so a triangle thinner than a pixel can still leave a mark.
        Mark(m, w, h, a); Mark(m, w, h, b); Mark(m, w, h, c);
        Mark(m, w, h, (a + b) * 0.5f); Mark(m, w, h, (b + c) * 0.5f); Mark(m, w, h, (c + a) * 0.5f);
        float area2 = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        // A degenerate triangle gets only its vertex and midpoint marks.
        if (Mathf.Abs(area2) < 1e-6f) return;
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
        int maxX = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
        int maxY = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
        // Flips the edge tests so clockwise and anticlockwise triangles both fill.
        float sign = area2 > 0 ? 1f : -1f;
        for (int py = minY; py <= maxY; py++) {
            float cy = py + 0.5f;
            for (int px = minX; px <= maxX; px++) {
                float cx = px + 0.5f;
                float e0 = ((b.x - a.x) * (cy - a.y) - (b.y - a.y) * (cx - a.x)) * sign;
                float e1 = ((c.x - b.x) * (cy - b.y) - (c.y - b.y) * (cx - b.x)) * sign;
                float e2 = ((a.x - c.x) * (cy - c.y) - (a.y - c.y) * (cx - c.x)) * sign;
                // The small tolerance lets pixel centres on a shared edge count for both
                // triangles, so no gap opens along it.
                if (e0 >= -1e-4f && e1 >= -1e-4f && e2 >= -1e-4f) m[py * w + px] = true;
            }
        }
    }

    /// <summary>Marks one pixel when a projected point falls inside the image.</summary>
    private static void Mark(bool[] m, int w, int h, Vector2 p) {
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
        if (x >= 0 && y >= 0 && x < w && y < h) m[y * w + x] = true;
    }

    /// <summary>Dilate then erode the mask by one pixel: closes sub-pixel seams between triangles without growing the silhouette.</summary>
    private static bool[] Close(bool[] m, int w, int h) {
        bool[] dil = new bool[m.Length];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
            bool any = false;
            for (int dy = -1; dy <= 1 && !any; dy++) for (int dx = -1; dx <= 1 && !any; dx++) {
                int nx = x + dx, ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                if (m[ny * w + nx]) any = true;
            }
            dil[y * w + x] = any;
        }
        var ero = new bool[m.Length];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
            bool all = true;
            for (int dy = -1; dy <= 1 && all; dy++) for (int dx = -1; dx <= 1 && all; dx++) {
                int nx = x + dx, ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h || !dil[ny * w + nx]) all = false;
            }
            // Pixels lost at the image edge by erosion are kept if the original mask had them.
            ero[y * w + x] = all || m[y * w + x];   // the original mask always survives
        }
        return ero;
    }

    /// <summary>
    /// Builds the PbrDecal component and its textures from a fitted frame and its pattern. Colour is written whenever a colour mode is chosen;
    /// metal, roughness and AO only when their flags are set.
    /// </summary>
    public static PbrDecal MakeDecal(Frame f, SkeletonPattern.Result r, string name,
                                     Transform parent, int colorMode, Color color, float metal, float rough, float ao,
                                     bool doMetal, bool doRough, bool doAO) {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        var d = go.AddComponent<PbrDecal>();
        d.decalName = name;
        d.builtIn = true;
        d.sourceFolder = "";
        d.lockAspect = true;
        d.edgeSoftness = 0.001f;
        d.heightAmount = 0.5f;
        d.normalAmount = 1f;

        int w = f.w, h = f.h, n = w * h;
        Color32[] heightPx = new Color32[n], maskPx = new Color32[n], normalPx = new Color32[n];
        float[] heightF = new float[n];
        for (int i = 0; i < n; i++) {
            float depth = r.depth[i];
            // Depth sinks the surface: positive depth gives negative height, scaled by the
            // pattern's relief in pixels.
            heightF[i] = -depth * r.reliefPx;
            // Grey encodes depth 0 as mid-grey, depth 1 as black and depth -1 as white; values
            // beyond are clamped.
            byte g = (byte)Mathf.Clamp(Mathf.RoundToInt((0.5f - 0.5f * depth) * 255f), 0, 255);
            heightPx[i] = new Color32(g, g, g, 255);
            byte coverage = f.mask[i] ? (byte)255 : (byte)0;
            maskPx[i] = new Color32(coverage, coverage, coverage, coverage);
        }
        // Tangent-space normal baked from the height, so the surface actually reads as embossed in the normal channel as well.
        for (int y = 0; y < h; y++) {
            // Neighbours are clamped at the border and the difference divided by the real step,
            // one-sided at the edges.
            int ym = Mathf.Max(0, y - 1), yp = Mathf.Min(h - 1, y + 1);
            for (int x = 0; x < w; x++) {
                int xm = Mathf.Max(0, x - 1), xp = Mathf.Min(w - 1, x + 1);
                float dhx = (heightF[y * w + xp] - heightF[y * w + xm]) / Mathf.Max(1, xp - xm);
                float dhy = (heightF[yp * w + x] - heightF[ym * w + x]) / Mathf.Max(1, yp - ym);
                var nrm = new Vector3(-dhx, -dhy, 1f).normalized;
                normalPx[y * w + x] = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f), 0, 255),
                                                  (byte)Mathf.Clamp(Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f), 0, 255),
                                                  (byte)Mathf.Clamp(Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f), 0, 255),
                                                  255);
            }
        }
        d.heightTex = PbrDecal.MakeTexture(w, h, heightPx, true, name + "_height");
        d.maskTex = PbrDecal.MakeTexture(w, h, maskPx, true, name + "_mask");
        d.normalTex = PbrDecal.MakeTexture(w, h, normalPx, true, name + "_normal");
        d.normalGenerated = true;

        // Colour, metal, roughness and AO share one selection and are only built when a colour
        // mode is set and the pattern has a cut map.
        if (colorMode != 0 && r.cut != null) {
            bool[] sel = new bool[n];
            for (int i = 0; i < n; i++) {
                bool hit = f.mask[i];
                if      (colorMode == 1) hit &= r.cut[i];          // only where the pattern cuts
                else if (colorMode == 3) hit &= r.floor != null && r.floor[i];   // only the floor
                else                     hit &= !r.cut[i];         // frame and floor: everything that is not the hole
                sel[i] = hit;
            }
            // The tint is the same everywhere; coverage lives only in alpha.
            Color32 tint = color;
            var colorPx = new Color32[n];
            for (int i = 0; i < n; i++)
                colorPx[i] = new Color32(tint.r, tint.g, tint.b, sel[i] ? (byte)255 : (byte)0);
            d.colorTex = PbrDecal.MakeTexture(w, h, colorPx, false, name + "_color");
            d.colorAlphaIsCoverage = true;
            d.colorAmount = 1f;
            if (doMetal) { d.metalTex = ScalarTexture(w, h, sel, metal, name + "_metal"); d.metalAmount = 1f; }
            if (doRough) { d.roughTex = ScalarTexture(w, h, sel, rough, name + "_rough"); d.roughAmount = 1f; }
            if (doAO)    { d.aoTex    = ScalarTexture(w, h, sel, ao,    name + "_ao");    d.aoAmount = 1f; }
        }
        // Channels the pattern did not produce stay off, so the decal composites only what is actually there.
        d.defaultSize = 0.1f;
        return d;
    }

    /// <summary>A single-channel scalar texture: the value in every RGB, the coverage in alpha.</summary>
    public static Texture2D ScalarTexture(int w, int h, bool[] cover, float value, string name) {
        // The value is clamped to 0–1 before it becomes one byte.
        byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(value) * 255f), 0, 255);
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(v, v, v, cover[i] ? (byte)255 : (byte)0);
        return PbrDecal.MakeTexture(w, h, px, true, name);
    }

    /// <summary>
    /// PbrDecalData for a saved pattern, positioned against the model so it stays where the sweep left it. Colour, metal, roughness and AO
    /// are switched on only when the settings paint colour; height and normal take the settings' amounts.
    /// </summary>
    public static PbrDecalData MakeData(Frame f, Transform root, SkeletonSettings s, string decalName,
                                        bool doColor, bool doMetal, bool doRough, bool doAO) {
        // Sizes are stored relative to the model's size, so the decal scales with the model; the
        // floor avoids dividing by zero.
        float size = Mathf.Max(1e-4f, HairFlowSnapshot.ModelSize(root));
        float hW = f.w * 0.5f * f.pixel, hH = f.h * 0.5f * f.pixel;
        // Centre of the padded image in plane coordinates: the image starts pad pixels before
        // uMin.
        float u = f.uMin - f.pad * f.pixel + hW;
        float v = f.vMin - f.pad * f.pixel + hH;
        Vector3 world = f.planePoint + f.right * u + f.up * v;
        var d = new PbrDecalData { decalName = decalName };
        d.localPos = root != null ? root.InverseTransformPoint(world) : world;
        d.localNormal = (root != null ? root.InverseTransformDirection(f.normal) : f.normal).normalized;
        d.localRight = (root != null ? root.InverseTransformDirection(f.right) : f.right).normalized;
        d.rotationDeg = 0f;
        d.width = 2f * hW / size;
        d.height = 2f * hH / size;
        // Depth as a fraction of the larger half-extent, kept within 0.01 to 3.
        d.depthFactor = Mathf.Clamp(f.depthWorld / Mathf.Max(hW, hH), 0.01f, 3f);
        d.maxAngleDeg = s.maxAngleDeg;
        d.opacity = 1f;
        // With colour mode 0 every colour-type channel stays off, whatever the flags say.
        bool touch = s.colorMode != 0;
        d.SetChannelOn(PaintChannel.Albedo,   touch && doColor);
        d.SetChannelOn(PaintChannel.Metallic, touch && doMetal);
        d.SetChannelOn(PaintChannel.Rough,    touch && doRough);
        d.SetChannelOn(PaintChannel.AO,       touch && doAO);
        d.SetChannelAmount(PaintChannel.Height, s.heightAmount);
        d.SetChannelAmount(PaintChannel.Normal, s.normalAmount);
        return d;
    }
}
