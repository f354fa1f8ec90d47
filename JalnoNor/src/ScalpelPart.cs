using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One sculptable part for the Scalpel per-triangle cut: a MeshFilter + shared Mesh, its world-space
/// positions and triangle centroids, plus the per-triangle marks the current gesture has accumulated.
/// </summary>
public class ScalpelPart
{
    public MeshFilter filter;
    public Mesh mesh;
    public bool valid;
    public string invalidReason = "";

    // One-time build (correct only while the object's world matrix is unchanged).
    public int[] tris;                 // 3 per triangle, sub-mesh order
    public int triCount;
    public Vector3[] world;            // world-space positions (per vertex index)
    public Vector3[] centroid;         // per-triangle world centroid
    public bool[] marked;              // per-triangle mark flags (current gesture)
    public List<int> markedList = new List<int>(); // who is set, so commit/undo touch only those
    public float buildMs;

    public ScalpelPart(MeshFilter mf)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        filter = mf;
        mesh = mf != null ? mf.sharedMesh : null;
        // Each early return leaves valid false, so Mark returns 0 and the reason can be shown.
        if (mesh == null) { invalidReason = "no mesh"; return; }
        if (!mesh.isReadable) { invalidReason = "the mesh is not readable"; return; }
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            // Non-triangle topology would make the 3-per-triangle walk below read the wrong index
            // groups.
            if (mesh.GetTopology(s) != MeshTopology.Triangles) { invalidReason = "submesh " + s + " is not triangles"; return; }
        }
        Vector3[] verts = mesh.vertices;
        Matrix4x4 l2w = mf.transform.localToWorldMatrix;
        world = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) world[i] = l2w.MultiplyPoint3x4(verts[i]);
        var all = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++) all.AddRange(mesh.GetTriangles(s));
        tris = all.ToArray();
        triCount = tris.Length / 3;
        // An empty index list also leaves marked null, which Clear already tolerates.
        if (triCount == 0) { invalidReason = "the mesh has no triangles"; return; }
        centroid = new Vector3[triCount];
        for (int t = 0; t < triCount; t++)
            centroid[t] = (world[tris[t * 3]] + world[tris[t * 3 + 1]] + world[tris[t * 3 + 2]]) / 3f;
        marked = new bool[triCount];
        valid = true;
        buildMs = (float)sw.Elapsed.TotalMilliseconds;
    }

    public int MarkedCount { get { return markedList.Count; } }

    /// <summary>Mark every triangle whose CENTROID is within r of center (and within maxCam of camPos;
    /// 0 = no limit) - plus, when hitTriangle is in range, that exact triangle - that was not already
    /// marked this gesture. Degenerate triangles are skipped. Returns how many were newly marked.</summary>
    public int Mark(Vector3 center, float r, Vector3 camPos, float maxCam, int hitTriangle)
    {
        if (!valid) return 0;
        int newly = 0;
        float r2 = r * r;
        // maxCam of 0 or less turns the camera limit off (cam2 stays 0).
        float cam2 = maxCam > 0f ? maxCam * maxCam : 0f;
        for (int t = 0; t < triCount; t++)
        {
            if (marked[t]) continue;
            var c = centroid[t];
            // Strictly less than r: a centroid exactly r away is not marked, and r = 0 marks
            // nothing by radius.
            if ((c - center).sqrMagnitude >= r2) continue;
            if (cam2 > 0f && (c - camPos).sqrMagnitude > cam2) continue;
            if (Degenerate(t)) continue;
            marked[t] = true;
            markedList.Add(t);
            newly++;
        }
        // The hit triangle is added even when its centroid lies outside r, so a small brush over a
        // large face still cuts that face.
        if (hitTriangle >= 0 && hitTriangle < triCount && !marked[hitTriangle] && !Degenerate(hitTriangle))
        {
            marked[hitTriangle] = true;
            markedList.Add(hitTriangle);
            newly++;
        }
        return newly;
    }

    bool Degenerate(int t)
    {
        var a = world[tris[t * 3]];
        var b = world[tris[t * 3 + 1]];
        var c = world[tris[t * 3 + 2]];
        // Exact equality only; near-zero-area slivers with distinct corners still count as valid.
        return a == b || b == c || a == c;
    }

    public void Clear()
    {
        // Clearing by array instead of markedList keeps it correct even if the two ever disagree.
        if (marked != null) System.Array.Clear(marked, 0, marked.Length);
        markedList.Clear();
    }
}
