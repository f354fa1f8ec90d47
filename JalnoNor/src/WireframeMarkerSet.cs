using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Degenerate-face classification and marker-mesh construction for the wireframe
/// display mode.
///
/// A face with only 1 or 2 distinct corner positions collapses to a DOT or a LINE
/// (no area, so no fill). Such faces are collected here, deduped by position and
/// by edge, and drawn as small boxes built from the caller's draw vertices.
///
/// Plain class - no Unity object lifetime of its own; the caller keeps the built
/// mesh.
/// </summary>
public class WireframeMarkerSet
{
    /// <summary>
    /// Counts every contributing face, duplicates included, while dots and lineA/lineB hold only
    /// the deduped markers.
    /// </summary>
    public int pointFaces;       // contributing faces with <= 1 distinct corner
    public int lineFaces;        // contributing faces with exactly 2 distinct corners

    /// <summary>
    /// Indices into the verts array passed to AddFace/AddTriangle; BuildMesh reads them from
    /// drawVerts, so both arrays must share indexing.
    /// </summary>
    public readonly List<int> dots = new List<int>();
    public readonly List<int> lineA = new List<int>();
    public readonly List<int> lineB = new List<int>();
    private readonly HashSet<Vector3> dotSeen = new HashSet<Vector3>();
    private readonly HashSet<WireRevealEdgeKey> lineSeen = new HashSet<WireRevealEdgeKey>();
    private readonly List<int> scratch = new List<int>(8);

    public void Clear()
    {
        dots.Clear();
        lineA.Clear();
        lineB.Clear();
        dotSeen.Clear();
        lineSeen.Clear();
        pointFaces = 0;
        lineFaces = 0;
    }

    /// <summary>Exact position equality (-0 and 0 compare equal).</summary>
    public static bool Same(Vector3 a, Vector3 b)
    {
        // Uses exact float comparison with no tolerance, so corners differing by one ulp count as
        // distinct points.
        return a.x == b.x && a.y == b.y && a.z == b.z;
    }

    /// <summary>Number of distinct corner positions of the face.</summary>
    public static int DistinctPoints(Vector3[] verts, List<int> corners)
    {
        int n = 0;
        for (int i = 0; i < corners.Count; i++)
        {
            Vector3 p = verts[corners[i]];
            bool dup = false;
            for (int j = 0; j < i && !dup; j++)
            {
                dup = Same(verts[corners[j]], p);
            }
            if (!dup)
            {
                n++;
            }
        }
        return n;
    }

    public static int DistinctPoints(Vector3[] verts, int a, int b, int c)
    {
        Vector3 pa = verts[a];
        Vector3 pb = verts[b];
        Vector3 pc = verts[c];
        bool ab = Same(pa, pb);
        // ab && bc already implies ca by exact equality, so all three coincide and the result is
        // 1.
        bool bc = Same(pb, pc);
        bool ca = Same(pc, pa);
        if (ab && bc)
        {
            return 1;
        }
        if (ab || bc || ca)
        {
            return 2;
        }
        return 3;
    }

    /// <summary>Classify a degenerate quad/n-gon face into the dot/line marker
    /// sets (deduped by position + normalized edge). Non-degenerate faces are
    /// left to the line sets and this returns false.</summary>
    public bool AddFace(Vector3[] verts, List<int> corners)
    {
        if (DistinctPoints(verts, corners) >= 3)
        {
            return false;
        }
        // Keeps the first index of each distinct position in corner order, so a 2-point face
        // records its earliest two distinct corners.
        scratch.Clear();
        for (int i = 0; i < corners.Count; i++)
        {
            Vector3 p = verts[corners[i]];
            bool dup = false;
            for (int j = 0; j < scratch.Count && !dup; j++)
            {
                dup = Same(verts[scratch[j]], p);
            }
            if (!dup)
            {
                scratch.Add(corners[i]);
            }
        }
        Record(verts, scratch);
        return true;
    }

    /// <summary>Triangle variant (same rule on plain vertex indices).</summary>
    public bool AddTriangle(Vector3[] verts, int a, int b, int c)
    {
        if (DistinctPoints(verts, a, b, c) >= 3)
        {
            return false;
        }
        scratch.Clear();
        scratch.Add(a);
        // Only two collapse cases remain here, so index a is always kept and b or c is added only
        // when it is a new position.
        if (!Same(verts[b], verts[a]))
        {
            scratch.Add(b);
        }
        if (!Same(verts[c], verts[a]) && !Same(verts[c], verts[b]))
        {
            scratch.Add(c);
        }
        Record(verts, scratch);
        return true;
    }

    private void Record(Vector3[] verts, List<int> distinct)
    {
        // An empty corner list yields a count of 0 and is recorded in neither set, though AddFace
        // still returns true.
        if (distinct.Count == 1)
        {
            pointFaces++;
            // Dedup is by position, so faces sharing one collapse point produce a single dot even
            // with different vertex indices.
            if (dotSeen.Add(verts[distinct[0]]))
            {
                dots.Add(distinct[0]);
            }
        }
        else if (distinct.Count == 2)
        {
            lineFaces++;
            // The key comes from positions with a 1e-07 tolerance, so the same edge from either
            // direction or from other indices is drawn once.
            WireRevealEdgeKey key = WireRevealEdgeKey.Of(verts[distinct[0]], verts[distinct[1]], 1e-07f);
            if (lineSeen.Add(key))
            {
                lineA.Add(distinct[0]);
                lineB.Add(distinct[1]);
            }
        }
    }

    public bool Empty
    {
        get { return dots.Count == 0 && lineA.Count == 0; }
    }

    /// <summary>Build the marker mesh from the given draw vertices: each dot
    /// becomes a small axis-aligned box and each 2-point face a thin box along
    /// its edge. null when there is nothing to draw.</summary>
    /// <param name="dotRadius">half extent of the dot box (object-local units)</param>
    /// <param name="lineHalfWidth">half of the line box's thin cross-section</param>
    public Mesh BuildMesh(Vector3[] drawVerts, float dotRadius, float lineHalfWidth)
    {
        if (Empty || drawVerts == null)
        {
            return null;
        }
        List<Vector3> verts = new List<Vector3>(dots.Count * 8 + lineA.Count * 8);
        List<int> quads = new List<int>(dots.Count * 48 + lineA.Count * 48);

        for (int i = 0; i < dots.Count; i++)
        {
            Vector3 p = drawVerts[dots[i]];
            AddBox(verts, quads, p,
                Vector3.right * dotRadius, Vector3.up * dotRadius, Vector3.forward * dotRadius);
        }

        for (int i = 0; i < lineA.Count; i++)
        {
            Vector3 a = drawVerts[lineA[i]];
            Vector3 b = drawVerts[lineB[i]];
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // Edges that collapse in the draw vertices produce no box, so BuildMesh can still
            // return null after this loop.
            if (len < 1e-12f)
            {
                continue;
            }
            dir /= len;
            // Falls back to right when dir is close to vertical, because crossing with a
            // near-parallel up would give an almost zero side vector.
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized * lineHalfWidth;
            Vector3 up = Vector3.Cross(dir, side).normalized * lineHalfWidth;
            // Adding lineHalfWidth extends each end so neighbouring line boxes overlap at shared
            // corners.
            float halfLength = len * 0.5f + lineHalfWidth;
            AddBox(verts, quads, (a + b) * 0.5f, dir * halfLength, side, up);
        }

        if (verts.Count == 0)
        {
            return null;
        }

        Mesh mesh = new Mesh();
        mesh.name = "WireframeMarkers";
        // 16-bit indices address at most 65535 vertices; above that the index format is switched
        // to 32 bit.
        if (verts.Count > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        mesh.SetVertices(verts);
        // Setting calculateBounds to true here is redundant with the RecalculateBounds call that
        // follows.
        mesh.SetIndices(quads, MeshTopology.Quads, 0, true, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    // MeshTopology.Lines is not drawn on WebGL, so every marker is a box made of
    // quads. Each face is added with both windings so the box draws in either
    // cull mode.

    private static void AddBox(List<Vector3> v, List<int> q,
        Vector3 c, Vector3 ax, Vector3 ay, Vector3 az)
    {
        // Each box adds 8 vertices and 6 faces × 8 indices = 48, matching the capacities reserved
        // in BuildMesh.
        int b = v.Count;
        v.Add(c - ax - ay - az);
        v.Add(c + ax - ay - az);
        v.Add(c + ax + ay - az);
        v.Add(c - ax + ay - az);
        v.Add(c - ax - ay + az);
        v.Add(c + ax - ay + az);
        v.Add(c + ax + ay + az);
        v.Add(c - ax + ay + az);
        AddFace(q, b, 0, 1, 2, 3);      // -az
        AddFace(q, b, 4, 5, 6, 7);      // +az
        AddFace(q, b, 0, 1, 5, 4);      // -ay
        AddFace(q, b, 1, 2, 6, 5);      // +ax
        AddFace(q, b, 2, 3, 7, 6);      // +ay
        AddFace(q, b, 3, 0, 4, 7);      // -ax
    }

    private static void AddFace(List<int> q, int b, int i0, int i1, int i2, int i3)
    {
        q.Add(b + i0); q.Add(b + i1); q.Add(b + i2); q.Add(b + i3);
        // The reversed copy adds the back-facing side, which doubles the index count per face.
        q.Add(b + i3); q.Add(b + i2); q.Add(b + i1); q.Add(b + i0);
    }
}
