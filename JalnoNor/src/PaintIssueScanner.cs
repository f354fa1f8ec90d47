// Scans the painted model for paint issues.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mesh Diagnostics painted onto the model: each triangle's fault goes into the Diagnosis layer -
/// bad (zero-area) geometry red, UV overlap orange, a face whose winding disagrees with its own
/// vertex normals cyan, a face on an edge not shared by exactly two faces yellow. A face without
/// UV area has no texel to show it, so it is marked magenta on the mesh instead. The report is
/// MeshDiagnostics' own summary followed by the painted counts.
/// </summary>
public class PaintIssueScanner : MeshMapBaker
{
    public static readonly Color BadGeometry = new Color(1f, 0.1f, 0.1f);
    public static readonly Color MissingUv = new Color(1f, 0f, 1f);
    public static readonly Color UvOverlap = new Color(1f, 0.55f, 0f);
    public static readonly Color Flipped = new Color(0f, 0.9f, 1f);
    public static readonly Color OpenEdge = new Color(1f, 0.95f, 0f);

    public MeshDiagnostics diagnostics;
    public PaintDiagnosisController diagnosis;
    public string lastReport = "";
    public int triangles, degenerate, missingUv, overlapping, flipped, openEdged, markedTexels;

    string summary = "";

    public override string MapName { get { return "Mesh Diagnostics"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = degenerate = missingUv = overlapping = flipped = openEdged = markedTexels = 0;
        // Read before any marking is laid on the model, so the marks are not counted as meshes.
        if (diagnostics == null) diagnostics = FindObjectOfType<MeshDiagnostics>(true);
        summary = diagnostics != null ? diagnostics.Run().TrimEnd('.') + ". " : "";
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        Color[] faults = Classify(target.mesh, target.submesh, res);
        int[] tris = target.mesh.GetTriangles(target.submesh);
        var noUv = new List<int>();
        for (int t = 0; t < faults.Length; t++)
            if (faults[t] == MissingUv) { noUv.Add(tris[t * 3]); noUv.Add(tris[t * 3 + 1]); noUv.Add(tris[t * 3 + 2]); }
        if (diagnosis != null) diagnosis.MarkOnMesh(target.transform, target.mesh, noUv, MissingUv);
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, faults, pixels, written);
        result(true);
        yield break;
    }

    protected override void OnAfterBake()
    {
        lastReport = "Mesh Diagnostics: " + summary + "Painted " + markedTexels + " texels over " + triangles + " triangles: "
            + degenerate + " zero-area (red), " + missingUv + " without UV area (magenta, on the mesh), "
            + overlapping + " UV overlap (orange), " + flipped + " flipped (cyan), " + openEdged + " on open edges (yellow).";
    }

    /// <summary>
    /// One colour per triangle of the submesh, by the first fault it shows in the order red,
    /// magenta, orange, cyan, yellow; no alpha where the triangle is clean.
    /// </summary>
    public Color[] Classify(Mesh mesh, int submesh, int res)
    {
        int[] tris = mesh.GetTriangles(submesh);
        Vector3[] v = mesh.vertices;
        Vector3[] n = mesh.normals;
        Vector2[] uv = mesh.uv;
        bool haveNormals = n != null && n.Length == v.Length;
        bool haveUv = uv != null && uv.Length == v.Length;
        int count = tris.Length / 3;
        var colors = new Color[count];
        // Open edges come from the whole mesh's adjacency, which numbers triangles across submeshes.
        var adjacency = new MeshAdjacency();
        bool haveAdjacency = adjacency.Build(mesh);
        int first = mesh.GetSubMesh(submesh).indexStart / 3;
        bool[] overlap = haveUv ? UvOverlaps(tris, uv, Mathf.Max(1, res)) : new bool[count];
        for (int t = 0; t < count; t++)
        {
            int i0 = tris[t * 3], i1 = tris[t * 3 + 1], i2 = tris[t * 3 + 2];
            Vector3 cross = Vector3.Cross(v[i1] - v[i0], v[i2] - v[i0]);
            float uvArea = haveUv ? Mathf.Abs((uv[i1].x - uv[i0].x) * (uv[i2].y - uv[i0].y) - (uv[i2].x - uv[i0].x) * (uv[i1].y - uv[i0].y)) : 0f;
            triangles++;
            if (cross.sqrMagnitude < 1e-20f) { colors[t] = BadGeometry; degenerate++; }
            else if (uvArea < 1e-12f) { colors[t] = MissingUv; missingUv++; }
            else if (overlap[t]) { colors[t] = UvOverlap; overlapping++; }
            else if (haveNormals && Vector3.Dot(cross, n[i0] + n[i1] + n[i2]) < 0f) { colors[t] = Flipped; flipped++; }
            else if (haveAdjacency && first + t < adjacency.triangleCount && adjacency.neighborCount[first + t] < 3)
            {
                colors[t] = OpenEdge;
                openEdged++;
            }
        }
        return colors;
    }

    /// <summary>
    /// Which triangles share texels with another: texel centres strictly inside each UV triangle
    /// are counted, so neighbours that only touch along an edge do not count as overlapping.
    /// </summary>
    static bool[] UvOverlaps(int[] tris, Vector2[] uv, int res)
    {
        int count = tris.Length / 3;
        var cover = new int[res * res];
        var overlap = new bool[count];
        for (int pass = 0; pass < 2; pass++)
        {
            for (int t = 0; t < count; t++)
            {
                Vector2 a = uv[tris[t * 3]], b = uv[tris[t * 3 + 1]], c = uv[tris[t * 3 + 2]];
                // The same UV tile folding as MeshBakeRasterizer.
                Vector2 tile = new Vector2(Mathf.Floor((a.x + b.x + c.x) / 3f), Mathf.Floor((a.y + b.y + c.y) / 3f));
                a = (a - tile) * res; b = (b - tile) * res; c = (c - tile) * res;
                float area = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
                if (Mathf.Abs(area) < 1e-12f) continue;
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                for (int y = minY; y <= maxY && !overlap[t]; y++)
                {
                    float py = y + 0.5f;
                    for (int x = minX; x <= maxX; x++)
                    {
                        float px = x + 0.5f;
                        float w0 = ((b.x - px) * (c.y - py) - (c.x - px) * (b.y - py)) / area;
                        float w1 = ((c.x - px) * (a.y - py) - (a.x - px) * (c.y - py)) / area;
                        if (w0 <= 1e-3f || w1 <= 1e-3f || 1f - w0 - w1 <= 1e-3f) continue;
                        int i = y * res + x;
                        if (pass == 0) cover[i]++;
                        else if (cover[i] > 1) { overlap[t] = true; break; }
                    }
                }
            }
        }
        return overlap;
    }
}
