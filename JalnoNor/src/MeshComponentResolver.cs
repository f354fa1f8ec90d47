using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a raycast hit into the mesh piece it landed on: the triangles edge-connected to the hit
/// triangle, with coincident vertices welded so the piece crosses UV seams and submeshes.
/// </summary>
public class MeshComponentResolver : MonoBehaviour
{
    /// <summary>A piece as triangle-list vertex indices, one list per submesh.</summary>
    public class HitComponent
    {
        public Renderer renderer;
        public Mesh mesh;
        public Transform transform;
        public int submeshCount;
        public List<int>[] triangleIndicesPerSubmesh;

        public int TriangleCount
        {
            get
            {
                if (triangleIndicesPerSubmesh == null) return 0;
                int n = 0;
                for (int i = 0; i < triangleIndicesPerSubmesh.Length; i++)
                    if (triangleIndicesPerSubmesh[i] != null) n += triangleIndicesPerSubmesh[i].Count;
                return n / 3;
            }
        }
    }

    /// <summary>Shared adjacency builds when set; otherwise built here and kept per mesh.</summary>
    public MeshAdjacencyCache adjacencyCache;

    private readonly Dictionary<Mesh, MeshAdjacency> ownCache = new Dictionary<Mesh, MeshAdjacency>();

    /// <summary>The whole connected piece under the hit, or null.</summary>
    public HitComponent Resolve(RaycastHit hit)
    {
        return Flood(hit, -2f, false);
    }

    /// <summary>The connected piece, stopping at faces steeper than the limit: against the seed
    /// face's normal, or with <paramref name="followCurves"/> against each neighbour's, so a
    /// gentle curve is followed while a crease stops it.</summary>
    public HitComponent ResolveWithinAngle(RaycastHit hit, float maxAngleCos, bool followCurves)
    {
        return Flood(hit, maxAngleCos, followCurves);
    }

    public void Clear()
    {
        ownCache.Clear();
    }

    private HitComponent Flood(RaycastHit hit, float maxAngleCos, bool followCurves)
    {
        if (hit.collider == null) return null;
        Renderer rend = hit.collider.GetComponent<Renderer>();
        Mesh mesh = HitMesh(hit.collider);
        if (rend == null || mesh == null || !mesh.isReadable) return null;
        MeshAdjacency adj = Adjacency(mesh);
        int seed = hit.triangleIndex;
        if (adj == null || seed < 0 || seed >= adj.triangleCount) return null;

        var visited = new bool[adj.triangleCount];
        var stack = new Stack<int>();
        var picked = new List<int>();
        visited[seed] = true;
        stack.Push(seed);
        Vector3 seedNormal = adj.faceNormals[seed];
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            picked.Add(t);
            for (int i = 0; i < adj.neighborCount[t]; i++)
            {
                int n = adj.GetNeighbor(t, i);
                if (n < 0 || visited[n]) continue;
                if (maxAngleCos > -1f)
                {
                    Vector3 against = followCurves ? adj.faceNormals[t] : seedNormal;
                    if (Vector3.Dot(against, adj.faceNormals[n]) < maxAngleCos) continue;
                }
                visited[n] = true;
                stack.Push(n);
            }
        }

        int subCount = Mathf.Max(1, mesh.subMeshCount);
        var hc = new HitComponent();
        hc.renderer = rend;
        hc.mesh = mesh;
        hc.transform = rend.transform;
        hc.submeshCount = subCount;
        hc.triangleIndicesPerSubmesh = new List<int>[subCount];
        for (int s = 0; s < subCount; s++) hc.triangleIndicesPerSubmesh[s] = new List<int>();
        picked.Sort();
        for (int i = 0; i < picked.Count; i++)
        {
            int t = picked[i];
            int s = adj.triangleSubmesh != null ? Mathf.Clamp(adj.triangleSubmesh[t], 0, subCount - 1) : 0;
            List<int> list = hc.triangleIndicesPerSubmesh[s];
            list.Add(adj.triangles[t * 3]);
            list.Add(adj.triangles[t * 3 + 1]);
            list.Add(adj.triangles[t * 3 + 2]);
        }
        return hc;
    }

    private static Mesh HitMesh(Collider collider)
    {
        var meshCollider = collider as MeshCollider;
        if (meshCollider != null && meshCollider.sharedMesh != null) return meshCollider.sharedMesh;
        var filter = collider.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null) return filter.sharedMesh;
        var skinned = collider.GetComponent<SkinnedMeshRenderer>();
        return skinned != null ? skinned.sharedMesh : null;
    }

    private MeshAdjacency Adjacency(Mesh mesh)
    {
        if (adjacencyCache != null) return adjacencyCache.GetNow(mesh);
        MeshAdjacency adj;
        if (ownCache.TryGetValue(mesh, out adj)) return adj;
        adj = new MeshAdjacency();
        if (!adj.Build(mesh)) adj = null;
        ownCache[mesh] = adj;
        return adj;
    }
}
