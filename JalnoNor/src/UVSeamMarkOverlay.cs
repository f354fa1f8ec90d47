using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows which edges carry a UV seam marking, so the mark is visible rather than remembered.
///
/// Drawn as its own line mesh rather than by computing edges from triangles every frame.
/// The mesh is rebuilt only when the mark set changes.
/// </summary>
public class UVSeamMarkOverlay : MonoBehaviour
{
    public Color markColor = new Color(0.20f, 1.00f, 0.60f, 1f);
    public Color ineffectiveColor = new Color(1.00f, 0.25f, 0.20f, 1f);

    // Pushed off the surface along the average of the two faces' normals, as a fraction of
    // the object's size, so the line never fights the model for depth.
    public float normalOffsetFraction = 0.0035f;

    public int drawnMarkCount;
    public int drawnIneffectiveCount;
    public int skippedStaleCount;
    public int builtAtRevision = -1;
    public bool isVisible;

    GameObject markObject;
    GameObject ineffectiveObject;
    Material markMaterial;
    Material ineffectiveMaterial;

    void OnDestroy()
    {
        Clear();
        if (markMaterial != null) Destroy(markMaterial);
        if (ineffectiveMaterial != null) Destroy(ineffectiveMaterial);
    }

    public void Clear()
    {
        if (markObject != null)
        {
            if (markObject.GetComponent<MeshFilter>() != null)
                Destroy(markObject.GetComponent<MeshFilter>().sharedMesh);
            Destroy(markObject);
            markObject = null;
        }
        if (ineffectiveObject != null)
        {
            if (ineffectiveObject.GetComponent<MeshFilter>() != null)
                Destroy(ineffectiveObject.GetComponent<MeshFilter>().sharedMesh);
            Destroy(ineffectiveObject);
            ineffectiveObject = null;
        }
        drawnMarkCount = 0;
        drawnIneffectiveCount = 0;
        skippedStaleCount = 0;
        builtAtRevision = -1;
    }

    public void SetVisible(bool on)
    {
        isVisible = on;
        if (markObject != null) markObject.SetActive(on);
        if (ineffectiveObject != null) ineffectiveObject.SetActive(on);
    }

    /// <summary>
    /// Rebuild only when the set changed, because rebuilding allocates a mesh and every
    /// frame would turn this overlay into a small GC source while the tool is open.
    /// </summary>
    public void RebuildIfStale(Transform owner, MeshAdjacency adj, UVSeamMarks marks,
                               List<int> ineffectiveFaces)
    {
        if (marks == null) { Clear(); return; }
        // The revision alone is not enough: after Clear there is nothing drawn even when the
        // revision matches.
        if (builtAtRevision == marks.revision && markObject != null) return;
        Rebuild(owner, adj, marks, ineffectiveFaces);
    }

    public void Rebuild(Transform owner, MeshAdjacency adj, UVSeamMarks marks,
                        List<int> ineffectiveFaces)
    {
        Clear();
        // Clear runs first, so an empty mark set leaves no stale lines on screen.
        if (owner == null || adj == null || marks == null || !marks.HasAny()) return;
        if (adj.vertices == null || adj.triangles == null) return;

        float scale = adj.capturedBounds.extents.magnitude;
        float weld = UVSeamEdgePicker.SuggestWeldTolerance(adj.capturedBounds);
        float lift = scale * normalOffsetFraction;

        var ineffective = new HashSet<long>();
        if (ineffectiveFaces != null)
            for (int i = 0; i + 1 < ineffectiveFaces.Count; i += 2)
                ineffective.Add(UVSeamMarks.PairKey(ineffectiveFaces[i], ineffectiveFaces[i + 1]));

        var normalVerts = new List<Vector3>();
        var normalIdx = new List<int>();
        var warnVerts = new List<Vector3>();
        var warnIdx = new List<int>();

        // Each mark key is split back into its two faces. Lines are recomputed from the current
        // mesh so they follow its present geometry.
        long[] keys = marks.ToArray();
        for (int i = 0; i < keys.Length; i++)
        {
            UVSeamMarks.SplitKey(keys[i], out int a, out int b);
            if (!UVSeamEdgePicker.TryGetSharedEdge(adj, a, b, weld, out var p0, out var p1))
            {
                // The mark survived a mesh change - keep the record, but do not draw a line
                // where none exists now.
                skippedStaleCount++;
                continue;
            }

            // Average of the two faces so the line lifts cleanly off a crease between them.
            Vector3 n = Vector3.zero;
            // With no usable normals the lift direction stays zero, and the line sits exactly on
            // the edge.
            if (adj.faceNormals != null && a < adj.faceNormals.Length && b < adj.faceNormals.Length)
                n = (adj.faceNormals[a] + adj.faceNormals[b]).normalized;
            p0 += n * lift;
            p1 += n * lift;

            // Edges reported as ineffective are drawn in the warning colour.
            bool w = ineffective.Contains(keys[i]);
            var verts = w ? warnVerts : normalVerts;
            var indices = w ? warnIdx : normalIdx;
            int baseIndex = verts.Count;
            verts.Add(p0);
            verts.Add(p1);
            indices.Add(baseIndex);
            indices.Add(baseIndex + 1);
            if (w) drawnIneffectiveCount++; else drawnMarkCount++;
        }

        if (normalIdx.Count > 0)
        {
            markObject = MakeLineObject(owner, "UVSeamMarks", normalVerts, normalIdx,
                                        adj.capturedBounds, ref markMaterial, markColor);
        }
        if (warnIdx.Count > 0)
        {
            ineffectiveObject = MakeLineObject(owner, "UVSeamMarksIneffective", warnVerts,
                                               warnIdx, adj.capturedBounds,
                                               ref ineffectiveMaterial, ineffectiveColor);
        }

        builtAtRevision = marks.revision;
        // A rebuild keeps the visibility already chosen, since new objects start active.
        SetVisible(isVisible);
    }

    GameObject MakeLineObject(Transform owner, string name, List<Vector3> verts,
                              List<int> indices, Bounds bounds, ref Material material,
                              Color color)
    {
        var mesh = new Mesh
        {
            name = name,
            indexFormat = verts.Count > 65535
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16,
        };
        mesh.SetVertices(verts);
        mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
        // The captured bounds are used for culling so the lines are culled along with the model.
        mesh.bounds = bounds;

        var go = new GameObject(name);
        go.transform.SetParent(owner, false);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetMaterial(ref material, color);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }

    Material GetMaterial(ref Material material, Color color)
    {
        // One material per colour is created lazily and reused across rebuilds, and it is
        // destroyed only in OnDestroy.
        if (material != null) return material;
        // Unlit so the line keeps its colour under any lighting.
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        material = new Material(shader);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        // Transparent queue plus 2, so the lines draw after opaque and most transparent geometry.
        material.renderQueue = 3002;
        return material;
    }
}
