using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A translucent teal tint over the triangles the Ghost/De-ghost MARK brush has
/// selected but the ghost has not been applied to yet. The overlay is a copy of
/// each selected triangle, pushed slightly out along the vertex normals and drawn
/// in the mark colour as a child of the source renderer. Once the ghost is
/// applied, or with no marks, the overlay is hidden.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GhostOverlayMarker))]
public class GhostMarkOverlay : MonoBehaviour
{
    /// <summary>The shared tint — translucent selection teal.</summary>
    public Color tintColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 0.38f);

    /// <summary>Tint-shell offset as a fraction of the mesh bounds' extents,
    /// applied along the per-vertex normal when the mesh has normals.</summary>
    public float normalOffsetFraction = 0.002f;

    public MeshGhoster ghoster;
    private bool toolActive;
    private bool needsRebuild;
    private Material tintMaterial;
    private readonly System.Collections.Generic.List<GameObject> overlayObjects =
        new System.Collections.Generic.List<GameObject>();

    /// <summary>Set while a render capture is running so the tint is not baked
    /// into the captured image.</summary>
    public bool captureHidden;

    public void Initialize(MeshGhoster meshGhoster)
    {
        ghoster = meshGhoster;
        if (ghoster != null)
        {
            ghoster.OnMarkedChanged += HandleMarkedChanged;
        }
    }

    private void OnDestroy()
    {
        if (ghoster != null)
        {
            ghoster.OnMarkedChanged -= HandleMarkedChanged;
        }
        ClearOverlays();
        if (tintMaterial != null)
        {
            Destroy(tintMaterial);
        }
    }

    /// <summary>Entering the Ghost/De-ghost mode shows the marks; leaving it
    /// hides them. Entering also schedules a rebuild so marks made earlier show.</summary>
    public void SetToolActive(bool on)
    {
        toolActive = on;
        if (on)
        {
            // Marks may have changed while the tool was off, when no rebuild is scheduled, so
            // entering forces a rebuild.
            needsRebuild = true;
        }
        ApplyVisibility();
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        ApplyVisibility();
    }

    private void HandleMarkedChanged()
    {
        needsRebuild = true;
    }

    private void Update()
    {
        if (!needsRebuild)
        {
            return;
        }
        // Cleared before rebuilding, so a mark change raised during the rebuild schedules another
        // pass.
        needsRebuild = false;
        Rebuild();
    }

    private void Rebuild()
    {
        // Old overlays and their meshes are destroyed first, so repeated rebuilds do not pile up
        // objects.
        ClearOverlays();
        if (ghoster == null)
        {
            ApplyVisibility();
            return;
        }
        // Once the ghost is applied no overlay is built, even though marks may remain.
        if (!ghoster.IsApplied)
        {
            foreach (MeshGhoster.MarkedGeometry mg in ghoster.GetMarkedGeometry())
            {
                // Disabled or incomplete sources are skipped, so hidden parts get no tint.
                if (mg.renderer == null || mg.sourceMesh == null || !mg.renderer.enabled)
                {
                    continue;
                }
                BuildOverlayFor(mg);
            }
        }
        ApplyVisibility();
    }

    private void BuildOverlayFor(MeshGhoster.MarkedGeometry mg)
    {
        Mesh tint = BuildTintMesh(mg.sourceMesh, mg.triangleVertexIndices);
        if (tint == null)
        {
            return;
        }

        GameObject go = new GameObject("GhostMarkOverlay");
        // Tags the overlay with the marker component so it can be told apart from real geometry.
        go.AddComponent<GhostOverlayMarker>();
        // Parented with local position kept, so the copy follows the source renderer's transform.
        go.transform.SetParent(mg.renderer.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = tint;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetTintMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        overlayObjects.Add(go);
    }

    /// <summary>The copied triangles (same vertex indices as the marked ones),
    /// pushed out along the per-vertex normal; without matching normals the
    /// vertices are copied unchanged.</summary>
    private Mesh BuildTintMesh(Mesh source, System.Collections.Generic.List<int> triangleVertexIndices)
    {
        // Fewer than three indices cannot form a triangle, so no overlay is made.
        if (triangleVertexIndices == null || triangleVertexIndices.Count < 3)
        {
            return null;
        }
        Vector3[] verts = source.vertices;
        if (verts.Length == 0)
        {
            return null;
        }
        Vector3[] normals = source.normals;
        // Normals are used only when there is one per vertex, since indexing is shared with the
        // vertex array.
        bool hasNormals = normals != null && normals.Length == verts.Length;
        // The shell offset scales with mesh size; e.g. extents magnitude 2 × 0.002 gives a 0.004
        // push, enough to clear depth fighting.
        float offset = source.bounds.extents.magnitude * normalOffsetFraction;
        // Every source vertex is copied, so the marked triangle indices stay valid without
        // remapping.
        Vector3[] outVerts = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            outVerts[i] = hasNormals ? verts[i] + normals[i] * offset : verts[i];
        }

        Mesh tint = new Mesh();
        tint.name = "GhostMarkTint";
        // Past 65535 vertices the indices need 32 bits, or SetTriangles would be refused.
        if (outVerts.Length > 65535)
        {
            tint.indexFormat = IndexFormat.UInt32;
        }
        tint.vertices = outVerts;
        tint.SetTriangles(triangleVertexIndices, 0);
        // Bounds are copied from the source rather than recalculated, so culling matches the
        // source mesh.
        tint.bounds = source.bounds;
        return tint;
    }

    /// <summary>The FaceWash shader in the mark tint; if it is missing, a
    /// transparent unlit material is set up by hand as a fallback.</summary>
    private Material GetTintMaterial()
    {
        if (tintMaterial != null)
        {
            return tintMaterial;
        }

        Shader ghost = Resources.Load<Shader>("Shaders/FaceWash");
        if (ghost == null)
        {
            ghost = Shader.Find("SMP/FaceWash");
        }
        if (ghost != null)
        {
            tintMaterial = new Material(ghost);
            tintMaterial.SetColor("_Color", tintColor);
            // Transparent queue.
            tintMaterial.renderQueue = 3000;
            return tintMaterial;
        }

        Shader lit = Shader.Find("Universal Render Pipeline/Unlit");
        if (lit == null)
        {
            lit = Shader.Find("Unlit/Color");
        }
        if (lit == null)
        {
            lit = Shader.Find("Sprites/Default");
        }
        tintMaterial = new Material(lit);
        if (tintMaterial.HasProperty("_Surface"))
        {
            tintMaterial.SetFloat("_Surface", 1.0f);
        }
        if (tintMaterial.HasProperty("_Blend"))
        {
            tintMaterial.SetFloat("_Blend", 0.0f);
        }
        if (tintMaterial.HasProperty("_SrcBlend"))
        {
            // Source alpha times one minus source alpha: standard alpha blending with blend
            // factors 5 and 10.
            tintMaterial.SetFloat("_SrcBlend", 5.0f);
        }
        if (tintMaterial.HasProperty("_DstBlend"))
        {
            tintMaterial.SetFloat("_DstBlend", 10.0f);
        }
        // No depth writes, so the translucent shell does not hide geometry drawn after it.
        if (tintMaterial.HasProperty("_ZWrite"))
        {
            tintMaterial.SetFloat("_ZWrite", 0.0f);
        }
        if (tintMaterial.HasProperty("_Cull"))
        {
            // Culling is off, so the tint shows from both sides of a triangle.
            tintMaterial.SetFloat("_Cull", 0.0f);
        }
        tintMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        tintMaterial.DisableKeyword("_ALPHATEST_ON");
        tintMaterial.renderQueue = 3000;

        if (tintMaterial.HasProperty("_BaseColor"))
        {
            tintMaterial.SetColor("_BaseColor", tintColor);
        }
        if (tintMaterial.HasProperty("_Color"))
        {
            tintMaterial.SetColor("_Color", tintColor);
        }
        return tintMaterial;
    }

    private void ApplyVisibility()
    {
        // Visible only in tool mode, outside a capture, before the ghost is applied, and while
        // there are marks.
        bool active = toolActive && !captureHidden && ghoster != null
                      && !ghoster.IsApplied && ghoster.HasMarks;
        foreach (GameObject go in overlayObjects)
        {
            if (go != null)
            {
                go.SetActive(active);
            }
        }
    }

    private void ClearOverlays()
    {
        foreach (GameObject go in overlayObjects)
        {
            if (go == null)
            {
                continue;
            }
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                // Each tint mesh belongs to its overlay object, so it is destroyed with it.
                Destroy(mf.sharedMesh);
            }
            Destroy(go);
        }
        overlayObjects.Clear();
    }
}

/// <summary>Marks ghost-tint overlay objects (see GhostMarkOverlay.BuildOverlayFor).</summary>
public class GhostOverlayMarker : MonoBehaviour
{
}
