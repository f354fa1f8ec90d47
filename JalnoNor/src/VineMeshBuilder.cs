using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds one vine's mesh on its own GameObject: a bark tube per strand, swept along computed
/// axis samples. The mesh lives in the vine root's local space; one vine is one mesh.
/// </summary>
public class VineMeshBuilder : MonoBehaviour
{
    public VinePathData data;
    public VineLook look;

    public Mesh mesh;
    public Material barkMaterial;
    public MeshRenderer meshRenderer;

    /// <summary>Counts from the last build.</summary>
    public int vertexCount;
    public int triangleCount;
    public int stemTriangles;
    public int leafTriangles;
    public int strandsBuilt;
    public int buildMs;
    public int rebuilds;

    /// <summary>Bounds of the last built mesh, in local space.</summary>
    public UnityEngine.Bounds localBounds;

    /// <summary>The bark submesh.</summary>
    public const int SubStems = 0;

    /// <summary>The leaf submesh; nothing is built into it.</summary>
    public const int SubLeaves = 1;

    /// <summary>Whether the mesh should render once it has triangles.</summary>
    public bool showMesh = true;

    /// <summary>Bark texture tile length, in multiples of the strand thickness.</summary>
    public float tileLengths = 4f;

    /// <summary>Revision of the path data the mesh was last built from; -1 when none.</summary>
    public int builtRevision = -1;

    /// <summary>
    /// Shared scratch lists for all builders: Build is not reentrant and must run on one thread.
    /// </summary>
    static readonly List<Vector3> axisPos = new List<Vector3>();
    static readonly List<float> axisRad = new List<float>();
    static readonly List<Vector3> axisNrm = new List<Vector3>();

    /// <summary>Create the mesh object under <paramref name="root"/>, tagged with the vine's
    /// data. It starts inactive until a build produces triangles.</summary>
    public static VineMeshBuilder Create(Transform root, VinePathData d, VineLook look, string name)
    {
        if (root == null || d == null) return null;
        var go = new GameObject(string.IsNullOrEmpty(name) ? "Vine" : name);
        // Identity local transform keeps the mesh in the vine root's local space, as the axis
        // samples are.
        go.transform.SetParent(root, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<VineMeshTag>().data = d;
        // The vine's own mesh is marked so painting does not land on it.
        go.AddComponent<PaintSurfaceExclude>();
        var b = go.AddComponent<VineMeshBuilder>();
        b.data = d;
        b.look = look;
        b.mesh = new Mesh { name = go.name };
        b.mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = b.mesh;
        b.meshRenderer = go.AddComponent<MeshRenderer>();
        b.barkMaterial = look != null ? look.BarkMaterial(d.stemColor) : null;
        // Two slots match the two submeshes so the unused leaf submesh still has a material.
        b.meshRenderer.sharedMaterials = new Material[] { b.barkMaterial, b.barkMaterial };   // submesh 1 unused - harmless
        b.meshRenderer.shadowCastingMode = ShadowCastingMode.On;
        b.meshRenderer.receiveShadows = true;
        go.SetActive(false);   // hidden until a build produces triangles
        return b;
    }

    /// <summary>True when a mesh with triangles exists and is shown.</summary>
    public bool HasGeometry()
    {
        // An inactive object counts as no geometry even when triangles exist.
        return mesh != null && triangleCount > 0 && gameObject.activeSelf;
    }

    /// <summary>Show, or hide while keeping the vine. The object is active only when shown and
    /// the mesh has triangles.</summary>
    public void SetShow(bool on)
    {
        showMesh = on;
        gameObject.SetActive(on && triangleCount > 0);
    }

    /// <summary>Match the vine's display name. No-op when unchanged.</summary>
    public void Rename(string name)
    {
        if (string.IsNullOrEmpty(name) || gameObject.name == name) return;
        gameObject.name = name;
        if (mesh != null) mesh.name = name;
    }

    /// <summary>The bark instance carries its vine's own stem colour.</summary>
    public void SetStemColor(Color c)
    {
        VineLook.SetTint(barkMaterial, c);
    }

    /// <summary>
    /// Rebuild from the vine's geometry: each strand's computed axis is swept into a tube.
    /// </summary>
    public void Build(VineGrowth g, VinePathData d, Transform root)
    {
        data = d;
        var sw = Stopwatch.StartNew();

        strandsBuilt = 0;
        stemTriangles = 0;
        leafTriangles = 0;   // retired field; stays reported as zero

        // The single tube mesh: one piece per vine.
        var buf = new TubeMeshBuffer(2);
        if (g != null && d != null && g.strands.Count > 0)
        {
            // Floor of 1e-6 keeps the radius and tile length positive when thickness or modelSize
            // is zero.
            float fallback = Mathf.Max(1e-6f, d.thickness * g.modelSize);
            float coverR = VineStemCenter.Radius(fallback, d.meshGirth);
            float lengthWorld = Mathf.Max(1e-6f, fallback * tileLengths);
            // World-space distances are converted into the child's frame by the mean root scale.
            var rsc = root != null ? root.lossyScale : Vector3.one;
            // Mean absolute scale approximates a non-uniform root scale; negative axes count by
            // magnitude.
            float toChild = (Mathf.Abs(rsc.x) + Mathf.Abs(rsc.y) + Mathf.Abs(rsc.z)) / 3f;
            if (toChild > 1e-9f) lengthWorld /= toChild;
            for (int si = 0; si < g.strands.Count; si++)
            {
                var s = g.strands[si];
                // Null or single-point strands cannot form a tube and are skipped without
                // counting.
                if (s == null || s.Count < 2) continue;
                VineStemCenter.Build(s, d.meshGirth, d.meshLift, root, axisPos, axisRad, axisNrm);
                // The axis builder can drop samples, so the count is checked again after it runs.
                if (axisPos.Count < 2) continue;
                float maxR = 0f;
                for (int k = 0; k < axisRad.Count; k++) maxR = Mathf.Max(maxR, axisRad[k]);
                // The cover radius is in world units; dividing by the scale moves it into the
                // child frame like the tile length.
                float clampR = toChild > 1e-9f ? coverR / toChild : coverR;
                int sides = TubeSides.For(maxR, clampR, d.meshSides);
                int added = TubeSweep.Sweep(buf, 0, axisPos, axisRad, axisNrm, sides, lengthWorld, true, null);
                // Only strands that actually add triangles are counted as built.
                if (added > 0) { stemTriangles += added; strandsBuilt++; }
            }
        }

        // Upload the buffer into the one mesh.
        if (mesh == null) { mesh = new Mesh { name = gameObject.name }; mesh.MarkDynamic(); }
        // An empty buffer still uploads, clearing the previous mesh.
        buf.ToMesh(mesh);
        vertexCount = buf.VertexCount;
        triangleCount = buf.TriangleCount();

        localBounds = mesh.bounds;
        if (d != null) SetStemColor(d.stemColor);
        // Hidden when empty even if shown is requested; SetShow applies the same rule.
        gameObject.SetActive(showMesh && triangleCount > 0);
        builtRevision = d != null ? d.revision : -1;
        buildMs = (int)sw.ElapsedMilliseconds;
        rebuilds++;
    }

    /// <summary>Every mesh vertex inside the given bounds.</summary>
    public bool VerticesWithin(UnityEngine.Bounds b)
    {
        // No mesh counts as in bounds, so an audit treats a vine without mesh as passing.
        if (mesh == null) return true;
        var v = mesh.vertices;          // allocates: audit-time only
        for (int i = 0; i < v.Length; i++)
            if (!b.Contains(v[i])) return false;
        return true;
    }

    /// <summary>NaN/Infinite in the mesh.</summary>
    public bool HasBadVertex()
    {
        if (mesh == null) return false;
        var v = mesh.vertices;          // allocates: audit-time only
        for (int i = 0; i < v.Length; i++)
        {
            if (float.IsNaN(v[i].x) || float.IsNaN(v[i].y) || float.IsNaN(v[i].z)) return true;
            if (float.IsInfinity(v[i].x) || float.IsInfinity(v[i].y) || float.IsInfinity(v[i].z)) return true;
        }
        return false;
    }

    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        // The builder owns its bark material copy; the shared look textures are left to VineLook.
        if (barkMaterial != null) Destroy(barkMaterial);
    }
}
