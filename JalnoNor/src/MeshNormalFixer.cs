using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rebuilds vertex normals when an imported mesh is missing or zeroed ones.
/// </summary>
public class MeshNormalFixer : MonoBehaviour
{
    public bool fixEnabled = true;


    /// <summary>A mesh is treated as normal-less when at least this fraction of the sampled normals are near zero.</summary>
    public float zeroNormalFraction = 0.5f;

    /// <summary>Cap the per-mesh scan so a million-vertex model cannot stall an import frame.</summary>
    public int maxSamples = 1024;

    /// <summary>Recalculate tangents too, after rebuilding the normals.</summary>
    public bool recalcTangents = true;

    public bool logChanges = true;

    /// <summary>
    /// Fix every mesh under the imported model: the shared meshes of its MeshFilters and
    /// SkinnedMeshRenderers.
    /// </summary>
    public void ProcessModel(GameObject model)
    {
        if (!fixEnabled || model == null) return;

        // Instances share one Mesh; fix each asset once.
        HashSet<Mesh> done = new HashSet<Mesh>();
        // Counts distinct meshes rebuilt, not renderers; three filters sharing one bad mesh count
        // once.
        int fixedCount = 0;

        // Passing true includes inactive children, so hidden parts are fixed too.
        MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null) continue;
            if (EnsureNormals(filters[i].sharedMesh, done)) fixedCount++;
        }

        SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] == null) continue;
            if (EnsureNormals(skinned[i].sharedMesh, done)) fixedCount++;
        }

        if (logChanges && fixedCount > 0)
            Debug.Log("[MeshNormalFixer] rebuilt normals on " + fixedCount + " mesh(es).");
    }

    /// <summary>
    /// Recalculate normals on one mesh if they look bad. Returns true when it changed anything.
    /// </summary>
    public bool EnsureNormals(Mesh mesh, HashSet<Mesh> done)
    {
        if (mesh == null) return false;
        // With a null set every call rescans; HashSet.Add returns false for a mesh already
        // processed by either loop.
        if (done != null && !done.Add(mesh)) return false; // already handled
        if (!NeedsNormals(mesh)) return false;

        // Recalculating needs CPU-side vertex data, so a non-readable mesh is reported and left as
        // is, and still counts as handled in the set.
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[MeshNormalFixer] '" + mesh.name +
                "' has bad normals but is NOT readable; cannot rebuild (import with Read/Write enabled).");
            return false;
        }

        // Tangents depend on normals, so they are rebuilt after; bounds are refreshed last.
        mesh.RecalculateNormals();
        if (recalcTangents) mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        if (logChanges)
            Debug.Log("[MeshNormalFixer] rebuilt normals on '" + mesh.name + "' (" + mesh.vertexCount + " verts).");
        return true;
    }

    /// <summary>True when the normals are missing or mostly zeroed.</summary>
    public bool NeedsNormals(Mesh mesh)
    {
        if (mesh == null) return false;

        Vector3[] normals = mesh.normals;
        if (normals == null || normals.Length == 0) return true;
        // A normal stream whose length differs from the vertex count is treated as broken and
        // rebuilt.
        if (normals.Length != mesh.vertexCount) return true; // mismatched: cannot be a valid stream

        // Sample at an even stride so at most about maxSamples normals are checked.
        int stride = 1;
        // Example: 10000 normals with maxSamples 1024 gives stride 9, sampling indices 0, 9, 18
        // and so on, 1112 samples. A maxSamples of zero or less checks every normal.
        if (maxSamples > 0 && normals.Length > maxSamples)
            stride = Mathf.Max(1, normals.Length / maxSamples);

        int sampled = 0;
        int zero = 0;
        for (int i = 0; i < normals.Length; i += stride)
        {
            sampled++;
            // Near zero counts as zero: a length below 0.1.
            if (normals[i].sqrMagnitude < 0.01f) zero++;
        }

        if (sampled == 0) return false;
        // Example: 600 zero among 1000 sampled is 0.6, above the default 0.5, so normals are
        // rebuilt. The threshold is clamped to 0..1.
        return (zero / (float)sampled) >= Mathf.Clamp01(zeroNormalFraction);
    }
}
