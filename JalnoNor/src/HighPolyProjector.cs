using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Projects low-poly texels onto a high-poly source for baking. The source parts get exact
/// MeshColliders on a layer of their own (PrepareHighPolyColliders; the caller cooks them), each
/// texel casts one ray from its cage point back along its normal, and the hit reports the source's
/// smooth normal, UV and triangle. CleanupHighPolyColliders undoes the preparation.
/// </summary>
public class HighPolyProjector : MonoBehaviour
{
    /// <summary>What one texel's ray found on the high-poly source.</summary>
    public struct HitSample
    {
        public bool mapped;
        public Vector3 worldPoint;
        public Vector3 worldNormal;
        public Vector2 sourceUV;
        public int triangleIndex;
        public long colliderId;
    }

    /// <summary>A collider added to a source part and the mesh it should be cooked with.</summary>
    public struct PendingCollider
    {
        public MeshCollider collider;
        public Mesh mesh;
    }

    /// <summary>The layer the source parts are moved to while a bake runs, so rays see nothing else.</summary>
    public int highPolyLayer = 30;

    private readonly List<MeshCollider> added = new List<MeshCollider>();
    private readonly List<Mesh> bakedMeshes = new List<Mesh>();
    private readonly List<GameObject> moved = new List<GameObject>();
    private readonly List<int> movedLayers = new List<int>();

    public List<PendingCollider> PrepareHighPolyColliders(List<GameObject> sources)
    {
        CleanupHighPolyColliders();
        var pending = new List<PendingCollider>();
        if (sources == null) return pending;
        foreach (GameObject src in sources)
        {
            if (src == null) continue;
            foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                {
                    mesh = new Mesh { name = smr.sharedMesh.name + " (posed)" };
                    smr.BakeMesh(mesh);
                    bakedMeshes.Add(mesh);
                }
                else
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) continue;
                GameObject go = r.gameObject;
                moved.Add(go);
                movedLayers.Add(go.layer);
                go.layer = highPolyLayer;
                MeshCollider mc = go.AddComponent<MeshCollider>();
                added.Add(mc);
                pending.Add(new PendingCollider { collider = mc, mesh = mesh });
            }
        }
        return pending;
    }

    public void CleanupHighPolyColliders()
    {
        for (int i = 0; i < added.Count; i++) if (added[i] != null) Destroy(added[i]);
        for (int i = 0; i < moved.Count; i++) if (moved[i] != null) moved[i].layer = movedLayers[i];
        for (int i = 0; i < bakedMeshes.Count; i++) if (bakedMeshes[i] != null) Destroy(bakedMeshes[i]);
        added.Clear();
        moved.Clear();
        movedLayers.Clear();
        bakedMeshes.Clear();
    }

    /// <summary>A cage of 2% of the sources' combined bounds diagonal, at least 1 mm.</summary>
    public float AutoCageDistance(List<GameObject> sources)
    {
        bool any = false;
        Bounds b = new Bounds();
        if (sources != null)
        {
            foreach (GameObject src in sources)
            {
                if (src == null) continue;
                foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
            }
        }
        return any ? Mathf.Max(0.001f, b.size.magnitude * 0.02f) : 0.01f;
    }

    /// <summary>
    /// One ray from pos + normal * cage back along the normal, 2 * cage long, against the layers
    /// in mask. Unmapped when it finds nothing.
    /// </summary>
    public HitSample ProjectTexel(Vector3 pos, Vector3 normal, float cage, int mask)
    {
        HitSample s = new HitSample();
        Vector3 n = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        if (!Physics.Raycast(pos + n * cage, -n, out RaycastHit hit, cage * 2f, mask)) return s;
        s.mapped = true;
        s.worldPoint = hit.point;
        s.worldNormal = hit.normal;
        s.sourceUV = hit.textureCoord;
        s.triangleIndex = hit.triangleIndex;
        s.colliderId = UnityIds.Of(hit.collider);
        MeshCollider mc = hit.collider as MeshCollider;
        Mesh m = mc != null ? mc.sharedMesh : null;
        if (m != null && hit.triangleIndex >= 0)
        {
            Vector3[] normals = m.normals;
            int[] tris = m.triangles;
            int t = hit.triangleIndex * 3;
            if (normals != null && normals.Length == m.vertexCount && t + 2 < tris.Length)
            {
                Vector3 bc = hit.barycentricCoordinate;
                Vector3 local = normals[tris[t]] * bc.x + normals[tris[t + 1]] * bc.y + normals[tris[t + 2]] * bc.z;
                Vector3 world = mc.transform.TransformDirection(local);
                if (world.sqrMagnitude > 1e-12f) s.worldNormal = world.normalized;
            }
        }
        return s;
    }
}
