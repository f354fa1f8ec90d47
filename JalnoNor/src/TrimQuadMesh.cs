/*
 * Binds a trim-room mesh with four vertices per cell to a list of quads, whose trim-sheet
 * assignments drive the mesh's UVs. Bind checks the vertex count against the room layout, caches
 * the vertices and UVs, and creates one quad per cell with its surface index and UVs. AssignAll
 * and Restore change assignments, recompute them through ApplyQuad and push the UV array to the
 * mesh; Restore also refreshes the painter's raycast UVs. The cached arrays and the per-quad
 * surface list stay index-aligned with the quads until Detach clears them, and Raycast and the
 * corner and normal helpers read the same data.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The trim room's cells bound to its rendered mesh: one TrimQuad per four vertices, in the
/// order TrimRoomBuilder laid them. Assigning a quad recomputes its four UVs on the sheet
/// (TrimUvMapper); PushUvs writes them to the mesh and RefreshPaintUvs hands them to the
/// painter's raycast data. Picking, corners and undo snapshots work on the bound quads.
/// </summary>
public class TrimQuadMesh : MonoBehaviour
{
    public TrimSheet sheet;
    public MeshFilter filter;
    public Mesh mesh;
    public float cellSize = 1f;
    public readonly List<TrimQuad> quads = new List<TrimQuad>();
    public string lastProblem = "";
    /// <summary>
    /// Counts each UV push to the mesh and each refresh of the painter's UVs.
    /// </summary>
    public int uvPushes;
    public int paintRefreshes;

    List<TrimSurface> surfaces = new List<TrimSurface>();
    /// <summary>
    /// Surface index for each quad, parallel to quads, pointing into surfaces.
    /// </summary>
    readonly List<int> quadSurface = new List<int>();
    Vector3[] vertices;
    Vector2[] uvs;
    /// <summary>
    /// A reused four-entry buffer that the UV mapper fills, so ApplyQuad allocates nothing.
    /// </summary>
    readonly Vector2[] scratch = new Vector2[4];

    /// <summary>
    /// Region, mode, rotation, flipU and flipV, in that order.
    /// </summary>
    const int SnapshotInts = 5;

    public bool Bind(MeshFilter meshFilter, TrimRoomBuilder.Result built)
    {
        // Clears any earlier binding first, so a failed bind leaves the component detached rather
        // than half bound to the old mesh.
        Detach();
        if (meshFilter == null || meshFilter.sharedMesh == null) { lastProblem = "no mesh"; return false; }
        if (built == null || built.QuadCount == 0) { lastProblem = "no room layout"; return false; }
        Mesh m = meshFilter.sharedMesh;
        // Each cell needs exactly four vertices, so 12 cells need 48; any other count is rejected,
        // and both numbers go into lastProblem.
        if (m.vertexCount != built.QuadCount * 4) { lastProblem = "the mesh has " + m.vertexCount + " vertices for " + built.QuadCount + " cells"; return false; }
        filter = meshFilter;
        mesh = m;
        cellSize = built.cellSize;
        surfaces = built.surfaces;
        vertices = m.vertices;
        uvs = m.uv;
        // A mesh without matching UVs gets a fresh zeroed array, which ApplyQuad fills below.
        if (uvs == null || uvs.Length != vertices.Length) uvs = new Vector2[vertices.Length];
        for (int i = 0; i < built.QuadCount; i++)
        {
            // Each quad is added before ApplyQuad runs, because ApplyQuad rejects any index not
            // yet in the list.
            quads.Add(new TrimQuad { index = i, cellX = built.quadCellX[i], cellY = built.quadCellY[i] });
            quadSurface.Add(built.quadSurface[i]);
            ApplyQuad(quads[i]);
        }
        PushUvs();
        lastProblem = "";
        return true;
    }

    public bool IsAttached()
    {
        // Also fails when the filter's mesh was swapped after binding.
        return filter != null && mesh != null && filter.sharedMesh == mesh && quads.Count > 0;
    }

    public void Detach()
    {
        quads.Clear();
        quadSurface.Clear();
        filter = null;
        mesh = null;
        vertices = null;
        uvs = null;
    }

    /// <summary>Recomputes one quad's UVs from its assignment (region 0 keeps the cell's own 0..1 square).</summary>
    public void ApplyQuad(TrimQuad q)
    {
        if (q == null || uvs == null || q.index < 0 || q.index >= quads.Count) return;
        // Quad 3 owns vertices 12 to 15.
        int v = q.index * 4;
        // A region id that the sheet does not have, or a missing sheet, falls back to the unit
        // square just like region 0.
        TrimRegion r = q.regionId != 0 && sheet != null ? sheet.Find(q.regionId) : null;
        if (r == null)
        {
            uvs[v] = new Vector2(0f, 0f); uvs[v + 1] = new Vector2(1f, 0f);
            uvs[v + 2] = new Vector2(1f, 1f); uvs[v + 3] = new Vector2(0f, 1f);
            return;
        }
        int si = quadSurface[q.index];
        // A surface index out of range passes a null surface to the mapper.
        TrimUvMapper.Compute(q, si >= 0 && si < surfaces.Count ? surfaces[si] : null, r, scratch);
        for (int c = 0; c < 4; c++) uvs[v + c] = scratch[c];
    }

    /// <summary>Gives every quad the same assignment; returns how many changed (their UVs are pushed).</summary>
    public int AssignAll(int regionId, int mode, int rotation, bool flipU, bool flipV)
    {
        int changed = 0;
        foreach (TrimQuad q in quads)
        {
            if (q.SameAssignment(regionId, mode, rotation, flipU, flipV)) continue;
            // Rotation is masked to 0..3, so 5 becomes 1 and -1 becomes 3.
            q.regionId = regionId; q.mode = mode; q.rotation = rotation & 3; q.flipU = flipU; q.flipV = flipV;
            ApplyQuad(q);
            changed++;
        }
        // The mesh is written only when at least one quad changed; the painter's UVs are not
        // refreshed here.
        if (changed > 0) PushUvs();
        return changed;
    }

    public void PushUvs()
    {
        if (mesh == null || uvs == null) return;
        mesh.uv = uvs;
        uvPushes++;
    }

    /// <summary>Hands the mesh's current UVs to the painter, so strokes land on the new mapping.</summary>
    public void RefreshPaintUvs()
    {
        if (filter == null || mesh == null) return;
        var rc = XDPaint.Utils.Singleton<XDPaint.Controllers.RaycastController>.Instance;
        if (rc != null) rc.JalnoNorRefreshUVs(filter.transform, mesh);
        paintRefreshes++;
    }

    /// <summary>Every quad's assignment, five numbers each, for undo.</summary>
    public int[] Snapshot()
    {
        var s = new int[quads.Count * SnapshotInts];
        for (int i = 0; i < quads.Count; i++)
        {
            TrimQuad q = quads[i];
            int o = i * SnapshotInts;
            s[o] = q.regionId; s[o + 1] = q.mode; s[o + 2] = q.rotation;
            s[o + 3] = q.flipU ? 1 : 0; s[o + 4] = q.flipV ? 1 : 0;
        }
        return s;
    }

    public void Restore(int[] s)
    {
        // A snapshot whose length is not five ints per current quad is ignored as a whole.
        if (s == null || s.Length != quads.Count * SnapshotInts) return;
        for (int i = 0; i < quads.Count; i++)
        {
            TrimQuad q = quads[i];
            int o = i * SnapshotInts;
            q.regionId = s[o]; q.mode = s[o + 1]; q.rotation = s[o + 2] & 3;
            q.flipU = s[o + 3] != 0; q.flipV = s[o + 4] != 0;
            ApplyQuad(q);
        }
        PushUvs();
        RefreshPaintUvs();
    }

    public void WorldCorners(TrimQuad q, Vector3[] corners)
    {
        if (q == null || vertices == null || filter == null || corners == null || corners.Length < 4) return;
        for (int c = 0; c < 4; c++) corners[c] = filter.transform.TransformPoint(vertices[q.index * 4 + c]);
    }

    public Vector3 WorldNormal(TrimQuad q)
    {
        if (q == null || filter == null) return Vector3.up;
        int si = quadSurface[q.index];
        Vector3 n = si >= 0 && si < surfaces.Count ? surfaces[si].normal : Vector3.up;
        return filter.transform.TransformDirection(n).normalized;
    }

    /// <summary>The nearest quad the ray meets (from either side), and where.</summary>
    public TrimQuad Raycast(Ray ray, out Vector3 hitPoint)
    {
        hitPoint = Vector3.zero;
        if (!IsAttached()) return null;
        TrimQuad best = null;
        float bestT = float.MaxValue;
        var c = new Vector3[4];
        foreach (TrimQuad q in quads)
        {
            WorldCorners(q, c);
            float t;
            // Each quad is split into triangles 0-1-2 and 0-2-3, and the nearest positive distance
            // over all quads wins.
            if ((Triangle(ray, c[0], c[1], c[2], out t) || Triangle(ray, c[0], c[2], c[3], out t)) && t < bestT)
            {
                bestT = t;
                best = q;
            }
        }
        if (best != null) hitPoint = ray.GetPoint(bestT);
        return best;
    }

    // Möller-Trumbore, both faces
    static bool Triangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
        float det = Vector3.Dot(e1, p);
        // Testing the absolute determinant accepts hits on either face; a value near zero means
        // the ray runs parallel to the plane.
        if (Mathf.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        Vector3 s = ray.origin - a;
        float u = Vector3.Dot(s, p) * inv;
        // u and v are the barycentric weights of b and c; the point is inside only when both are
        // non-negative and their sum is at most 1.
        if (u < 0f || u > 1f) return false;
        Vector3 q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(ray.direction, q) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = Vector3.Dot(e2, q) * inv;
        // Only hits in front of the ray origin count.
        return t > 0f;
    }
}
