using System;
using System.Collections.Generic;
using UnityEngine;

// What one DXF block yields. Each INSERT's transform is applied once, in the
// converter, rather than copied into every polygon a block holds.
public class DxfBlock
{
    /// <summary>
    /// Subtracted in PlaceInsert, so the block's base point lands on the insertion point.
    /// </summary>
    public Vector3 basePoint;
    public string name = "";
    public List<DxfMesh> meshes = new List<DxfMesh>();
    public List<DxfInsert> inserts = new List<DxfInsert>();
    // LINE/ARC/CIRCLE/LWPOLYLINE/SPLINE/ELLIPSE, which is where every drawing's
    // title block, dimensions, and section callouts live.
    public List<DxfCurve> curves = new List<DxfCurve>();
}

/// <summary>
/// A 2D open or closed curve: a LINE is two points, a CIRCLE is one whole turn,
/// an LWPOLYLINE is whatever vertices it has. The drawing's own Z is kept on every
/// point (a level at -63000 in a section stays at -63000; dropping it would pile
/// the whole plan's callouts right on top of the plan).
/// </summary>
public class DxfCurve
{
    public string layer = "0";
    public string entity = "";
    public bool closed;
    public List<Vector3> points = new List<Vector3>();

    /// <summary>One LWPOLYLINE vertex bulge, as a circular arc between two points.
    /// Adds the arc's points after <paramref name="a"/>, ending at
    /// <paramref name="b"/>; a zero bulge adds just <paramref name="b"/>.</summary>
    public static void AddBulgeArc(List<Vector3> into, Vector3 a, Vector3 b, float bulge, int maxSteps)
    {
        // A bulge this close to zero is a straight segment.
        if (Mathf.Abs(bulge) < 1e-6f) { into.Add(b); return; }
        // The bulge is the tangent of a quarter of the included angle. Example: bulge 1 gives
        // theta = π, a half circle.
        float theta = 4f * Mathf.Atan(bulge);
        Vector2 p1 = new Vector2(a.x, a.y), p2 = new Vector2(b.x, b.y);
        float chord = Vector2.Distance(p1, p2);
        if (chord < 1e-9f) { into.Add(b); return; }
        // Example: chord 2 with bulge 1 gives radius 1 and h = 0, so the center is the chord's
        // midpoint.
        float radius = chord / (2f * Mathf.Sin(Mathf.Abs(theta) / 2f));
        Vector2 mid = (p1 + p2) * 0.5f;
        Vector2 dir = (p2 - p1) / chord;
        Vector2 left = new Vector2(-dir.y, dir.x);
        // Clamped at zero, so rounding cannot put a negative value into Sqrt.
        float h = Mathf.Sqrt(Mathf.Max(0f, radius * radius - chord * chord / 4f));
        // Positive bulge bows to the left of the direction of travel; negative, to
        // the right. Past a half circle the center lies on the far side of the chord.
        if (bulge < 0f) h = -h;
        if (Mathf.Abs(theta) > Mathf.PI) h = -h;
        Vector2 c = mid + left * h;
        float start = Mathf.Atan2(p1.y - c.y, p1.x - c.x);
        // One step per 10 degrees, between 2 and maxSteps. Example: a half circle takes 18 steps.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(theta) / (Mathf.PI / 18f)), 2, maxSteps);
        for (int s = 1; s <= steps; s++)
        {
            float t = start + theta * s / steps;
            // Z runs linearly from a to b, so a sloped vertex pair keeps its levels.
            float z = Mathf.Lerp(a.z, b.z, (float)s / steps);
            into.Add(new Vector3(c.x + radius * Mathf.Cos(t), c.y + radius * Mathf.Sin(t), z));
        }
    }
}

/// <summary>
/// Everything a .dxf holds: loose 3DFACE meshes, curves, block definitions, and
/// the placements that use them. Kept structured, rather than being flattened to
/// points, so reconstruction can set each piece of a building's layers apart
/// instead of merging walls, floors, and glass into one anonymous shell.
/// </summary>
public class DxfDocument
{
    public string name = "";
    public string version = "";

    // The HEADER units code: it says what the drawing's numbers MEAN, so
    // trusting the number and ignoring this turns a 400 ft tower into a 400 m one.
    public int unitsCode;

    public List<DxfMesh> meshes = new List<DxfMesh>();
    public List<DxfInsert> inserts = new List<DxfInsert>();
    public List<DxfCurve> curves = new List<DxfCurve>();
    public Dictionary<string, DxfBlock> blocks = new Dictionary<string, DxfBlock>();
    public Dictionary<string, int> skipped = new Dictionary<string, int>();

    public void Skip(string entityType)
    {
        // TryGetValue leaves n at 0 for an entity type not seen yet.
        int n; skipped.TryGetValue(entityType, out n);
        skipped[entityType] = n + 1;
    }

    /// <summary>Meters in one drawing unit, per the HEADER code. Code 0 has no
    /// meaning, and is taken as meters.</summary>
    public double MetersPerUnit()
    {
        // Code 0 and any code not listed return 1, i.e. meters.
        switch (unitsCode)
        {
            case 1: return 0.0254;
            case 2: return 0.3048;
            case 3: return 1609.344;
            case 4: return 0.001;
            case 5: return 0.01;
            case 6: return 1.0;
            case 7: return 1000.0;
            case 8: return 2.54e-8;
            case 9: return 2.54e-5;
            case 10: return 0.9144;
            case 11: return 1.0e-10;
            case 12: return 1.0e-9;
            case 13: return 1.0e-6;
            case 14: return 0.1;
            case 15: return 10.0;
            case 16: return 100.0;
            case 17: return 1.0e9;
            default: return 1.0;
        }
    }

    public string UnitsName()
    {
        switch (unitsCode)
        {
            case 0: return "unitless (taken as meters)";
            case 1: return "inches";
            case 2: return "feet";
            case 4: return "millimeters";
            case 5: return "centimeters";
            case 6: return "meters";
            case 7: return "kilometers";
            case 10: return "yards";
            case 14: return "decimeters";
            default: return "units code " + unitsCode;
        }
    }
}

/// <summary>
/// Turns a parsed DXF into the .lwo document every further step already takes,
/// scaling the drawing's units to meters.
/// </summary>
public static class DxfDocumentConverter
{
    private const string LogPrefix = "[DxfDocumentConverter]";
    private const int MaxBlockDepth = 16;

    public static LwoDocument Convert(DxfDocument dxf) { return Convert(dxf, ""); }

    public static LwoDocument Convert(DxfDocument dxf, string sourcePath)
    {
        LwoDocument d = new LwoDocument();
        d.isLwo2 = true;
        d.name = dxf.name;

        // LWO has no natural home for DXF layers: a polygon carries one surface, not
        // a list, so a layer is mapped to a tag-bearing surface.
        LwoLayer layer0 = new LwoLayer();
        layer0.number = 0;
        layer0.name = string.IsNullOrEmpty(dxf.name) ? "Model" : dxf.name;
        d.layers.Add(layer0);

        // One scale for everything: the whole drawing shares one HEADER unit.
        float scale = (float)dxf.MetersPerUnit();
        Dictionary<string, int> tagByLayer = new Dictionary<string, int>();

        // Exact duplicates are merged as points arrive; near ones are welded below.
        List<Vector3> raw = new List<Vector3>();
        // Keyed on exact float equality, so only bit-identical points merge here.
        Dictionary<Vector3, int> exact = new Dictionary<Vector3, int>();
        List<int[]> polys = new List<int[]>();
        List<int> polyTags = new List<int>();
        int inserted = 0, unmatchedInserts = 0;

        for (int m = 0; m < dxf.meshes.Count; m++)
            AddMesh(dxf.meshes[m], Matrix4x4.identity, scale, raw, exact, polys, polyTags, d, tagByLayer);

        for (int i = 0; i < dxf.inserts.Count; i++)
            PlaceInsert(dxf, dxf.inserts[i], Matrix4x4.identity, 0, scale,
                raw, exact, polys, polyTags, d, tagByLayer, ref inserted, ref unmatchedInserts);

        // A 2D drawing has no 3DFACEs at all, so its geometry is held aside as
        // curves and turned into a drawing sheet now.
        if (polys.Count == 0 && dxf.curves.Count + CurvesInBlocks(dxf) > 0)
        {
            if (DxfSheetBuilder.Build(dxf, d, layer0, scale, sourcePath))
            {
                UnityEngine.Debug.Log(LogPrefix + " no polygons; drawing sheet built from " + DxfSheetBuilder.lastSegments
                    + " segment(s), " + inserted + " block insert(s) placed.");
                return d;
            }
        }

        // A welding fraction of the drawing's OWN size, not a fixed grid, so a
        // drawing of any extent welds at the same relative tolerance.
        Bounds b = new Bounds();
        for (int i = 0; i < raw.Count; i++)
        {
            // The first point seeds the bounds, so the origin is never included unless a point
            // sits there.
            if (i == 0) { b = new Bounds(raw[0], Vector3.zero); continue; }
            b.Encapsulate(raw[i]);
        }
        float drawingSize = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // Example: a largest extent of 100 m gives a weld of 0.0001 m, i.e. 0.1 mm.
        float weld = drawingSize > 0f ? drawingSize * weldFraction : 0f;

        int[] map = new int[raw.Count];
        Dictionary<Vector3, int> rounded = new Dictionary<Vector3, int>();
        for (int i = 0; i < raw.Count; i++)
        {
            Vector3 p = raw[i];
            // Points snap to grid cells of size weld. The first raw point in a cell is kept, not
            // the cell center.
            if (weld > 0f) p = new Vector3(Mathf.Round(p.x / weld), Mathf.Round(p.y / weld), Mathf.Round(p.z / weld));
            int idx;
            if (!rounded.TryGetValue(p, out idx))
            {
                idx = layer0.points.Count;
                rounded.Add(p, idx);
                layer0.points.Add(raw[i]);
            }
            map[i] = idx;
        }

        int dropped = 0;
        for (int i = 0; i < polys.Count; i++)
        {
            int[] poly = polys[i];
            List<int> ring = new List<int>(poly.Length);
            for (int k = 0; k < poly.Length; k++)
            {
                int p = map[poly[k]];
                // Collapses repeated neighbors left over when welding merged adjacent corners.
                if (ring.Count == 0 || ring[ring.Count - 1] != p) ring.Add(p);
            }
            while (ring.Count >= 3 && ring[0] == ring[ring.Count - 1]) ring.RemoveAt(ring.Count - 1);
            // Fewer than three distinct corners has no area.
            if (ring.Count < 3) { dropped++; continue; }

            layer0.polygons.Add(ring.ToArray());
            layer0.polygonSurfaceTag.Add(polyTags[i]);
            layer0.polygonIsSubpatch.Add(false);
        }

        // One surface per tag, in tag order, so each polygon's tag index is also its surface
        // index.
        for (int t = 0; t < d.tags.Count; t++)
        {
            LwoSurface s = new LwoSurface();
            s.name = d.tags[t];
            s.sourceName = d.tags[t];
            d.surfaces.Add(s);
        }

        UnityEngine.Debug.Log(LogPrefix + " " + layer0.polygons.Count + " polygons on " + layer0.points.Count
            + " welded points (" + raw.Count + " before welding), " + d.tags.Count + " layer(s) -> surfaces, "
            + inserted + " block insert(s) placed"
            + (unmatchedInserts > 0 ? ", " + unmatchedInserts + " insert(s) named a missing block" : "")
            + (dropped > 0 ? ", " + dropped + " degenerate face(s) dropped" : "") + ".");
        return d;
    }

    private static int TagFor(string dxfLayer, LwoDocument doc, Dictionary<string, int> tagByLayer)
    {
        // An entity with no layer falls on layer "0", the DXF default layer.
        string layer = string.IsNullOrEmpty(dxfLayer) ? "0" : dxfLayer;
        int tag;
        if (tagByLayer.TryGetValue(layer, out tag)) return tag;
        tag = doc.tags.Count;
        doc.tags.Add(layer);
        tagByLayer.Add(layer, tag);
        return tag;
    }

    private static int CurvesInBlocks(DxfDocument dxf)
    {
        int n = 0;
        foreach (KeyValuePair<string, DxfBlock> pair in dxf.blocks) n += pair.Value.curves.Count;
        return n;
    }

    /// <summary>
    /// Adds one mesh, written out to its final coordinates through BlendAxis and
    /// scaled to meters, with each face reversed to face outward.
    /// </summary>
    private static void AddMesh(DxfMesh mesh, Matrix4x4 dxfTransform, float scale,
        List<Vector3> raw, Dictionary<Vector3, int> exact, List<int[]> polys, List<int> polyTags,
        LwoDocument doc, Dictionary<string, int> tagByLayer)
    {
        int tag = TagFor(mesh.layer, doc, tagByLayer);

        // 3DFACE corners run clockwise from outside, so the cells are wound
        // backwards on arrival.
        int[] map = new int[mesh.points.Count];
        for (int i = 0; i < mesh.points.Count; i++)
        {
            Vector3 t = dxfTransform.MultiplyPoint3x4(mesh.points[i]);
            Vector3 p = BlendAxis.ToUnity(t.x, t.y, t.z) * scale;
            int idx;
            if (!exact.TryGetValue(p, out idx)) { idx = raw.Count; exact.Add(p, idx); raw.Add(p); }
            map[i] = idx;
        }

        for (int f = 0; f < mesh.faces.Count; f++)
        {
            int[] face = mesh.faces[f];
            int[] ring = new int[face.Length];
            // Reversing the corner order flips clockwise to counter-clockwise.
            for (int i = 0; i < face.Length; i++) ring[i] = map[face[face.Length - 1 - i]];
            polys.Add(ring);
            polyTags.Add(tag);
        }
    }

    private static void PlaceInsert(DxfDocument dxf, DxfInsert ins, Matrix4x4 parent, int depth, float scale,
        List<Vector3> raw, Dictionary<Vector3, int> exact, List<int[]> polys, List<int> polyTags,
        LwoDocument doc, Dictionary<string, int> tagByLayer, ref int placed, ref int missing)
    {
        // The depth cap also ends a block that inserts itself, directly or through others.
        if (depth > MaxBlockDepth) return;

        DxfBlock block;
        if (!dxf.blocks.TryGetValue(ins.blockName, out block)) { missing++; return; }

        // Read right to left: move the base point to the origin, scale, rotate about Z, then move
        // to the insert position. The parent transform is applied last.
        Matrix4x4 trs = Matrix4x4.TRS(ins.position, Quaternion.AngleAxis(ins.rotationDegrees, Vector3.forward), ins.scale)
                      * Matrix4x4.Translate(-block.basePoint);
        Matrix4x4 t = parent * trs;
        placed++;

        for (int m = 0; m < block.meshes.Count; m++)
        {
            DxfMesh mesh = block.meshes[m];

            // AutoCAD: an entity drawn on layer 0 inside a block takes the layer of
            // the INSERT that places it.
            if (mesh.layer == "0" && !string.IsNullOrEmpty(ins.layer) && ins.layer != "0")
            {
                DxfMesh rebound = new DxfMesh();
                rebound.layer = ins.layer;
                rebound.entity = mesh.entity;
                // The lists are shared with the block, not copied. Only the layer differs.
                rebound.points = mesh.points;
                rebound.faces = mesh.faces;
                mesh = rebound;
            }

            AddMesh(mesh, t, scale, raw, exact, polys, polyTags, doc, tagByLayer);
        }

        for (int i = 0; i < block.inserts.Count; i++)
            PlaceInsert(dxf, block.inserts[i], t, depth + 1, scale,
                raw, exact, polys, polyTags, doc, tagByLayer, ref placed, ref missing);
    }

    // Weld tolerance, as a fraction of the drawing's largest extent.
    public static float weldFraction = 1e-6f;
}
