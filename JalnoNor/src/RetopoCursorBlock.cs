using System.Collections.Generic;
using UnityEngine;

// Explains WHY the retopo cursor is blocked, in plain words: a hit on
// something outside the model, a hit on a mesh with no UVs, or - on a
// miss - the reference mesh, or a visible part of the model that has no
// collider, so a raycast passes straight through it.
public class RetopoCursorBlock : MonoBehaviour
{
    // Whether a hit on a collider whose mesh has no UVs blocks the cursor.
    // Off by default.
    public bool blockOnMissingUVs;

    public string lastReason;
    string lastMissReason;

    // Called once per frame from the tool's reason logic.
    //
    //   cam, modelRoot, screenPos - as RetopoToolController has them;
    //   toolHit / hit            - whether the tool's own raycast hit, and
    //                              its RaycastHit.
    //
    // Returns the reason, or null when the tool IS over editable mesh.
    public string Evaluate(Camera cam, Transform modelRoot, Vector2 screenPos, bool toolHit, RaycastHit hit)
    {
        lastReason = Compute(cam, modelRoot, screenPos, toolHit, hit);
        return lastReason;
    }

    string Compute(Camera cam, Transform modelRoot, Vector2 screenPos, bool toolHit, RaycastHit hit)
    {
        // Null is also the "not blocked" answer, so missing inputs never block the cursor here.
        if (cam == null || modelRoot == null) return null;   // controller's job to say so

        if (toolHit)
        {
            // A hit with no collider is not reported as outside the model.
            if (hit.collider != null && !hit.collider.transform.IsChildOf(modelRoot))
                return "Not part of the model: " + hit.collider.name;
            if (blockOnMissingUVs && !HasUVs(hit.collider))
                return "No UVs on " + hit.collider.name;
            // Clearing it makes the next miss show a fresh reason, not one left from before the
            // hit.
            lastMissReason = null;        // a hit ends the "why is this a miss" story
            return null;
        }

        // Throttled: this path walks meshes and runs a ray-vs-mesh test.
        if (Time.unscaledTime - lastMissScan < missScanInterval) return lastMissReason;
        lastMissScan = Time.unscaledTime;
        lastMissReason = ScanMiss(cam, modelRoot, screenPos);
        return lastMissReason;
    }

    // Checks, in order:
    //
    //   1. A raycast against the reference mesh's layer: the reference mesh
    //      is never editable.
    //
    //   2. Every enabled MeshFilter-backed renderer without a collider,
    //      ray-vs-mesh, keeping the NEAREST hit.
    //
    //   3. Every enabled SkinnedMeshRenderer without a collider whose bounds
    //      the ray crosses.
    string ScanMiss(Camera cam, Transform modelRoot, Vector2 screenPos)
    {
        Ray ray = cam.ScreenPointToRay(screenPos);

        int refLayer = OrientationGizmo.ReferenceMeshLayer();
        // The reference mesh wins over any model part, since it is tested before them.
        if (refLayer >= 0 && Physics.Raycast(ray, out RaycastHit refHit, Mathf.Infinity, 1 << refLayer))
            return "Reference mesh - not editable";

        float best = float.MaxValue;
        string bestName = null;

        foreach (MeshFilter mf in modelRoot.GetComponentsInChildren<MeshFilter>(false))
        {
            Renderer r = mf.GetComponent<Renderer>();
            if (r == null || !r.enabled) continue;
            Mesh m = mf.sharedMesh;
            if (m == null) continue;
            // Parts with a collider would have been hit by the tool's own raycast, so they are not
            // the cause of a miss.
            if (mf.GetComponent<Collider>() != null) continue;   // has a solid - not a cursor-block case

            // The cheap bounds test skips the per-triangle test for parts the ray cannot reach.
            if (!r.bounds.IntersectRay(ray)) continue;
            float d;
            if (!RayHitsMesh(ray, mf, out d)) continue;
            if (d < best) { best = d; bestName = mf.name; }
        }

        // Skinned renderers are not MeshFilters, so they are checked on their
        // own, by bounds alone.
        foreach (SkinnedMeshRenderer smr in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (!smr.enabled) continue;
            if (smr.GetComponent<Collider>() != null) continue;
            // Bounds alone can over-report: a ray through the box but past the mesh still names
            // this part.
            if (smr.bounds.IntersectRay(ray))
                return "Skinned part " + smr.name + " has no collider";
        }

        if (bestName != null) return bestName + " has no collider - it cannot be picked";
        return null;
    }

    // Ray against the mesh's triangles, in the mesh's local space, nearest
    // hit. A mesh that is not CPU-readable counts as no hit. Vertices and
    // triangles are cached per mesh until ClearCache.
    readonly Dictionary<Mesh, Vector3[]> vertCache = new Dictionary<Mesh, Vector3[]>();
    readonly Dictionary<Mesh, int[]> triCache = new Dictionary<Mesh, int[]>();

    bool RayHitsMesh(Ray worldRay, MeshFilter mf, out float dist)
    {
        dist = float.MaxValue;
        Mesh m = mf.sharedMesh;
        // Reading vertices from a non-readable mesh would fail, so it is skipped.
        if (!m.isReadable) return false;

        if (!vertCache.TryGetValue(m, out Vector3[] verts))
        {
            verts = m.vertices;   // the one real allocation per mesh, cached
            vertCache[m] = verts;
        }
        if (!triCache.TryGetValue(m, out int[] tris))
        {
            tris = TrianglesOf(m);
            triCache[m] = tris;
        }
        if (tris.Length == 0) return false;

        Transform t = mf.transform;
        Vector3 lo = t.InverseTransformPoint(worldRay.origin);
        // The ray is moved into local space with scale kept, so d is measured along the world
        // ray and ranks parts by world distance.
        Vector3 ld = t.InverseTransformVector(worldRay.direction);

        bool hit = false;
        // Stops short of a trailing incomplete triple.
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            if (Tri(lo, ld, verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]], out float d) && d < dist)
            {
                dist = d;
                hit = true;
            }
        }
        return hit;
    }

    // Triangles from every triangle or quad submesh; each quad is split into
    // two triangles. Other topologies are skipped.
    static int[] TrianglesOf(Mesh m)
    {
        List<int> tris = new List<int>();
        for (int s = 0; s < m.subMeshCount; s++)
        {
            MeshTopology topology = m.GetTopology(s);
            if (topology == MeshTopology.Triangles)
            {
                tris.AddRange(m.GetTriangles(s));
            }
            else if (topology == MeshTopology.Quads)
            {
                int[] quads = m.GetIndices(s);
                for (int i = 0; i + 3 < quads.Length; i += 4)
                {
                    tris.Add(quads[i]); tris.Add(quads[i + 1]); tris.Add(quads[i + 2]);
                    // Each quad a,b,c,d becomes a,b,c and a,c,d.
                    tris.Add(quads[i]); tris.Add(quads[i + 2]); tris.Add(quads[i + 3]);
                }
            }
        }
        return tris.ToArray();
    }

    // Moller-Trumbore, double-sided (both windings tested).
    static bool Tri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        Vector3 e1 = b - a, e2 = c - a;
        Vector3 p = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, p);
        // A near-zero determinant means the ray lies in the triangle's plane.
        if (det > -1e-12f && det < 1e-12f) return false;
        float inv = 1f / det;
        Vector3 tv = o - a;
        float u = Vector3.Dot(tv, p) * inv;
        if (u < 0f || u > 1f) return false;
        Vector3 q = Vector3.Cross(tv, e1);
        float vv = Vector3.Dot(d, q) * inv;
        if (vv < 0f || u + vv > 1f) return false;
        t = Vector3.Dot(e2, q) * inv;
        // Only hits in front of the origin count.
        return t > 0f;
    }

    // The collider's mesh - its MeshFilter's, else its MeshCollider's - has
    // UVs. No collider, or no mesh to check, counts as having them.
    static bool HasUVs(Collider c)
    {
        if (c == null) return true;
        MeshFilter mf = c.GetComponent<MeshFilter>();
        Mesh m = mf != null ? mf.sharedMesh : null;
        if (m == null && c is MeshCollider mc) m = mc.sharedMesh;
        if (m == null) return true;
        // Reading uv copies the array each time, and it is read twice here.
        return m.uv != null && m.uv.Length > 0;
    }

    // Call whenever mesh data on the model changes (uvs rebuilt, normals
    // recomputed) so no cached per-mesh data goes stale.
    public void ClearCache()
    {
        vertCache.Clear();
        triCache.Clear();
    }

    public float missScanInterval = 0.1f;   // seconds between scans
    float lastMissScan = -1f;
}
