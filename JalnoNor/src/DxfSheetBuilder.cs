/*
 * Turns a parsed 2-D drawing into one textured quad. Build flattens top-level curves and block
 * inserts into polylines through AddCurve and PlaceInsert, which apply the accumulated insert
 * transforms. It then fits a bounding box with a margin, rasterises every segment into a pixel
 * buffer with DrawLine and Ink, and saves that buffer as a PNG under the temporary cache. Last, it
 * appends four points, a UV map, a polygon, a tag, a clip and a surface to the given document and
 * layer. The static last* fields are written only by a Build that gets past both early returns.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// 2-D drawing support. The drawing's lines / circles / arcs / polylines become ONE
// quad in the object, with the drawing rasterised black-on-white into a PNG and
// mapped across it.
//
// Units: 1 drawing unit becomes 1 m at scale = 1.
public static class DxfSheetBuilder
{
    const string LogPrefix = "[DxfSheet]";

    // The PNG's LONG side. The aspect ratio is preserved, so the short side is smaller.
    public const int LongSidePixels = 4096;

    // Clear margin around the geometry, as a share of the larger bound side.
    public const float MarginShare = 0.02f;      // 2%

    // Stroke width in pixels.
    public const int LineWidthPixels = 2;

    // Guard against a recursive block reference.
    const int MaxBlockDepth = 16;

    /// <summary>
    /// Shared static results of the most recent Build; a call that returns false leaves the
    /// previous values in place.
    /// </summary>
    public static int lastSegments;
    public static Vector2 lastSheetSizeMeters;
    public static string lastPngPath = "";

    // dxf         : the parsed drawing.
    // doc / layer : the document and layer the sheet is added to.
    // scale       : drawing units to metres.
    public static bool Build(DxfDocument dxf, LwoDocument doc, LwoLayer layer,
                             float scale, string sourcePath)
    {
        List<Vector2[]> strokes = new List<Vector2[]>();

        for (int i = 0; i < dxf.curves.Count; i++)
            AddCurve(dxf.curves[i], Matrix4x4.identity, strokes);
        for (int i = 0; i < dxf.inserts.Count; i++)
            PlaceInsert(dxf, dxf.inserts[i], Matrix4x4.identity, 0, strokes);

        // False when no curve or insert produced a polyline of at least two points.
        if (strokes.Count == 0) return false;

        // Bounding box of everything, model units.
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        int segments = 0;
        for (int p = 0; p < strokes.Count; p++)
        {
            Vector2[] st = strokes[p];
            // Each polyline of n points contributes n - 1 segments to the count used in the log
            // and the file name.
            segments += Mathf.Max(0, st.Length - 1);
            for (int i = 0; i < st.Length; i++)
            {
                min = Vector2.Min(min, st[i]);
                max = Vector2.Max(max, st[i]);
            }
        }
        Vector2 size = max - min;
        // Only zero extent on both axes is rejected; a lone horizontal line (size.y 0) passes,
        // because the margin below gives both axes a positive size.
        if (size.x <= 0f && size.y <= 0f) return false;

        // The margin is taken from the larger side and added on both axes, e.g. bounds 100 x 50
        // get 2 on each side, giving 104 x 54.
        float margin = Mathf.Max(size.x, size.y) * MarginShare;
        min -= new Vector2(margin, margin);
        max += new Vector2(margin, margin);
        size = max - min;

        // Raster size.
        int w, h;
        // Continuing the example, 104 x 54 gives w = 4096 and h = round(4096 * 54 / 104) = 2127.
        if (size.x >= size.y)
        {
            w = LongSidePixels;
            h = Mathf.Max(16, Mathf.RoundToInt(LongSidePixels * size.y / size.x));
        }
        else
        {
            h = LongSidePixels;
            w = Mathf.Max(16, Mathf.RoundToInt(LongSidePixels * size.x / size.y));
        }

        // White page, black ink.
        Color32[] px = new Color32[w * h];
        Color32 paper = new Color32(245, 245, 242, 255);
        for (int i = 0; i < px.Length; i++) px[i] = paper;

        // Maps min to pixel 0 and max to pixel w-1 / h-1. Unity stores row 0 at the bottom of a
        // texture, so drawing y-up needs no flip.
        float qx = (w - 1) / size.x;
        float qy = (h - 1) / size.y;
        for (int p = 0; p < strokes.Count; p++)
        {
            Vector2[] st = strokes[p];
            for (int i = 1; i < st.Length; i++)
            {
                Vector2 a = new Vector2((st[i - 1].x - min.x) * qx, (st[i - 1].y - min.y) * qy);
                Vector2 b = new Vector2((st[i].x - min.x) * qx,     (st[i].y - min.y) * qy);
                DrawLine(px, w, h, a, b);
            }
        }

        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply(false, false);
        byte[] png = tex.EncodeToPNG();
        // The texture exists only to encode the PNG; just the bytes are kept.
        Object.Destroy(tex);

        string dir = Path.Combine(Application.temporaryCachePath, "DxfSheets");
        Directory.CreateDirectory(dir);
        // The name is the FNV-1a hash of the source path, segment count and raster size, so the
        // same inputs map to the same file and overwrite it.
        string pngPath = Path.Combine(dir, Hash(sourcePath + "|" + segments + "|" + w + "x" + h) + ".png");
        File.WriteAllBytes(pngPath, png);
        lastPngPath = pngPath;
        lastSegments = segments;

        // One quad spanning the drawing's bounds.
        Vector2[] corner = new Vector2[4];
        corner[0] = new Vector2(min.x, min.y);
        corner[1] = new Vector2(max.x, min.y);
        corner[2] = new Vector2(max.x, max.y);
        corner[3] = new Vector2(min.x, max.y);

        LwoUvMap uv = new LwoUvMap();
        uv.name = "Sheet";
        for (int i = 0; i < 4; i++)
        {
            Vector3 v = BlendAxis.ToUnity(corner[i].x, corner[i].y, 0.0) * scale;
            layer.points.Add(v);
            // Each corner minus min over size is exactly 0 or 1, so the quad shows the whole
            // texture.
            uv.perPoint[i] = new Vector2((corner[i].x - min.x) / size.x,
                                         (corner[i].y - min.y) / size.y);
        }
        layer.uvMaps.Add(uv);

        // Corners were added counter-clockwise in the drawing plane; the polygon lists them in
        // reverse winding.
        layer.polygons.Add(new[] { 3, 2, 1, 0 });
        // Takes the index the "Drawing" tag will have once it is added below, so this must run
        // before doc.tags.Add.
        layer.polygonSurfaceTag.Add(doc.tags.Count);
        layer.polygonIsSubpatch.Add(false);
        doc.tags.Add("Drawing");

        LwoClip clip = new LwoClip();
        // Clip index 1 is what surf.clipIndex below refers to.
        clip.index = 1;
        clip.fileName = pngPath;
        clip.resolvedPath = pngPath;
        doc.clips.Add(clip);

        LwoSurface surf = new LwoSurface();
        surf.name = "Drawing";
        surf.sourceName = "Drawing";
        surf.clipIndex = 1;
        surf.uvMapName = "Sheet";
        surf.projectionMode = 5;               // UV map
        doc.surfaces.Add(surf);

        // Includes the margin, so it matches the quad rather than the raw geometry.
        lastSheetSizeMeters = size * scale;
        Debug.Log(LogPrefix + " 2D drawing -> sheet " + (size.x * scale).ToString("0.###") + " x "
                  + (size.y * scale).ToString("0.###") + " m, " + strokes.Count + " polyline(s), "
                  + segments + " segment(s), texture " + w + "x" + h + " -> " + pngPath);
        return true;
    }

    // ------------------------------------------------------------------- strokes

    static void AddCurve(DxfCurve curve, Matrix4x4 transform, List<Vector2[]> into)
    {
        // Single points and empty curves yield no stroke.
        if (curve.points.Count < 2) return;
        Vector2[] st = new Vector2[curve.points.Count];
        for (int i = 0; i < st.Length; i++)
        {
            Vector3 p = transform.MultiplyPoint3x4(curve.points[i]);
            st[i] = new Vector2(p.x, p.y);     // drawing plane, z ignored
        }
        into.Add(st);
    }

    // Block reference: the block's curves are placed with the insert's transform,
    // recursing into nested inserts.
    static void PlaceInsert(DxfDocument dxf, DxfInsert ins, Matrix4x4 parent,
                            int depth, List<Vector2[]> into)
    {
        // Top-level inserts start at depth 0, so nesting up to depth 16 is drawn and anything
        // deeper is dropped.
        if (depth > MaxBlockDepth) return;
        DxfBlock block;
        // Inserts naming an unknown block are silently skipped.
        if (!dxf.blocks.TryGetValue(ins.blockName, out block)) return;

        // Moves the block's base point to the origin, then scales, rotates about Z and places it.
        // For example, with base (10,0), position (100,50) and 90° rotation, block point (11,0)
        // becomes (1,0), then (0,1), then (100,51).
        Matrix4x4 local = Matrix4x4.TRS(
            ins.position,
            Quaternion.AngleAxis(ins.rotationDegrees, Vector3.forward),
            ins.scale)
            * Matrix4x4.Translate(-block.basePoint);
        // The parent is applied last, so nested blocks inherit every outer transform.
        Matrix4x4 m = parent * local;

        for (int i = 0; i < block.curves.Count; i++) AddCurve(block.curves[i], m, into);
        for (int i = 0; i < block.inserts.Count; i++) PlaceInsert(dxf, block.inserts[i], m, depth + 1, into);
    }

    // ------------------------------------------------------------------- raster

    // One line: a solid core plus a translucent halo.
    static void DrawLine(Color32[] px, int w, int h, Vector2 a, Vector2 b)
    {
        float dx = b.x - a.x, dy = b.y - a.y;
        // Samples steps + 1 points along the longer axis. For example, (0,0) to (3.2,1) gives 4
        // steps at t = 0.25 and x pixels 0, 1, 2, 2, 3.
        int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
        // A zero-length segment becomes one dot, with no halo.
        if (steps <= 0) { Ink(px, w, h, Mathf.RoundToInt(a.x), Mathf.RoundToInt(a.y), 255); return; }
        for (int s = 0; s <= steps; s++)
        {
            float t = (float)s / steps;
            int cx = Mathf.RoundToInt(a.x + dx * t);
            int cy = Mathf.RoundToInt(a.y + dy * t);
            Ink(px, w, h, cx, cy, 255);
            // A halo on the four neighbours at strength 110 thickens the core toward
            // LineWidthPixels.
            Ink(px, w, h, cx + 1, cy, 110);
            Ink(px, w, h, cx - 1, cy, 110);
            Ink(px, w, h, cx, cy + 1, 110);
            Ink(px, w, h, cx, cy - 1, 110);
        }
    }

    static void Ink(Color32[] px, int w, int h, int x, int y, int strength)
    {
        // Halo pixels past the edges are dropped here.
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        int i = y * w + x;
        Color32 c = px[i];
        // Blend towards near-black ink.
        int r = c.r - (c.r - 28) * strength / 255;
        int g = c.g - (c.g - 30) * strength / 255;
        int b = c.b - (c.b - 34) * strength / 255;
        px[i] = new Color32((byte)r, (byte)g, (byte)b, 255);
    }

    static string Hash(string key)
    {
        unchecked
        {
            // 32-bit FNV-1a over the string's UTF-16 chars, returned as 8 lowercase hex digits.
            uint h = 2166136261u;
            for (int i = 0; i < key.Length; i++) { h ^= key[i]; h *= 16777619u; }
            return h.ToString("x8");
        }
    }
}
