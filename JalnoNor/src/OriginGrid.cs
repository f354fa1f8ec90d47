/*
 * Draws a flat grid at this object's position by building an XZ quad on a child object and shading
 * it with a material created at runtime from the Custom/OriginGrid shader. OnEnable creates the
 * quad and material once, then Update copies every inspector field into the material each frame,
 * so colour and spacing edits show immediately. The mesh size comes from gridExtent only when it
 * is built. OnDisable and OnDestroy tear down the mesh, child object and material, so a later
 * enable rebuilds everything.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Renders an XZ plane grid at the world origin.
/// Drawn by a MeshRenderer on a child quad — visible in Game view.
///
/// Grid is rendered on an XZ plane quad (Y=0) reaching gridExtent in each direction.
/// * minorSpacing — world units between minor lines
/// * majorEvery   — major line every N minor lines
/// </summary>
public class OriginGrid : MonoBehaviour
{
    // ── Inspector ──────────────────────────────────────────────────

    [Header("Grid")]
    public float minorSpacing = 1.0f;
    public int   majorEvery   = 5;
    /// <summary>
    /// Read only when BuildXZQuad runs, so a change takes effect only after the grid is rebuilt by
    /// a disable and enable.
    /// </summary>
    public float gridExtent   = 100f;

    [Header("Appearance")]
    public Color minorColor   = new Color(1.00f, 1.00f, 1.00f, 0.04f);
    public Color majorColor   = new Color(1.00f, 1.00f, 1.00f, 0.08f);
    public Color xAxisColor   = new Color(0.80f, 0.20f, 0.20f, 0.35f);
    public Color zAxisColor   = new Color(0.30f, 0.40f, 0.90f, 0.35f);
    public float lineWidth    = 1.0f;
    public float axisWidth    = 1.5f;
    public float fadeStart    = 0.3f;
    public float fadeEnd      = 1.2f;
    public float minFadeDistance = 2.0f;

    // ── Internals ──────────────────────────────────────────────────

    private GameObject   gridQuad;
    private MeshRenderer gridRenderer;
    private Material     gridMaterial;

    // ── MonoBehaviour ──────────────────────────────────────────────

    private void OnEnable()
    {
        CreateGrid();
        PushProperties();
    }

    private void OnDisable()
    {
        DestroyGrid();
    }

    private void Update()
    {
        PushProperties();
    }

    // ── Creation ────────────────────────────────────────────────────

    private void CreateGrid()
    {
        // Prevents a second quad and material when OnEnable runs without an earlier teardown.
        if (gridQuad != null)
            return;

        Shader shader = Shader.Find("Custom/OriginGrid");
        // With no shader nothing is created; gridMaterial stays null, so PushProperties quietly
        // returns every frame.
        if (shader == null)
        {
            Debug.LogError("[OriginGrid] Could not find Custom/OriginGrid shader.");
            return;
        }

        gridMaterial          = new Material(shader);
        // HideAndDontSave keeps the material out of saved scenes and out of automatic cleanup, so
        // DestroyGrid must destroy it explicitly.
        gridMaterial.hideFlags = HideFlags.HideAndDontSave;

        // Child quad
        gridQuad = new GameObject("OriginGrid_Quad");
        // Passing false keeps the local placement, so the quad sits at and moves with the parent
        // rather than a fixed world point.
        gridQuad.transform.SetParent(transform, false);
        gridQuad.transform.localPosition = Vector3.zero;
        gridQuad.transform.localRotation = Quaternion.identity;

        // Mesh lying in XZ plane (Y=0)
        var mf = gridQuad.AddComponent<MeshFilter>();
        mf.sharedMesh = BuildXZQuad();

        gridRenderer       = gridQuad.AddComponent<MeshRenderer>();
        gridRenderer.sharedMaterial = gridMaterial;
        gridRenderer.shadowCastingMode = ShadowCastingMode.Off;
        gridRenderer.receiveShadows    = false;
    }

    private Mesh BuildXZQuad()
    {
        var mesh = new Mesh();
        mesh.name = "OriginGrid_XZQuad";

        float e = gridExtent;

        mesh.vertices = new[]
        {
            new Vector3(-e, 0, -e),
            new Vector3(-e, 0,  e),
            new Vector3( e, 0,  e),
            new Vector3( e, 0, -e)
        };

        // Seen from above, both triangles wind clockwise, which Unity renders as the front face,
        // matching the upward normals.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.normals    = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        // A size of 4e spans ±2e, twice the quad's reach; with e = 100 the bounds run from -200 to
        // 200 on each axis.
        mesh.bounds     = new Bounds(Vector3.zero, Vector3.one * e * 4f);

        return mesh;
    }

    // ── Property push ───────────────────────────────────────────────

    private void PushProperties()
    {
        if (gridMaterial == null)
            return;

        gridMaterial.SetFloat("_MinorSpacing", minorSpacing);
        // The int is sent as a float because the shader property is set with SetFloat.
        gridMaterial.SetFloat("_MajorEvery",   (float)majorEvery);
        gridMaterial.SetColor("_MinorColor",   minorColor);
        gridMaterial.SetColor("_MajorColor",   majorColor);
        gridMaterial.SetColor("_XAxisColor",   xAxisColor);
        gridMaterial.SetColor("_ZAxisColor",   zAxisColor);
        gridMaterial.SetFloat("_LineWidth",    lineWidth);
        gridMaterial.SetFloat("_AxisWidth",    axisWidth);
        gridMaterial.SetFloat("_FadeStart",    fadeStart);
        gridMaterial.SetFloat("_FadeEnd",      fadeEnd);
        gridMaterial.SetFloat("_MinFadeDist",  minFadeDistance);
    }

    // ── Cleanup ─────────────────────────────────────────────────────

    private void DestroyGrid()
    {
        if (gridQuad != null)
        {
            // The mesh was made with new Mesh and is not freed with its GameObject, so it is
            // destroyed first.
            var mf = gridQuad.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
                DestroyImmediate(mf.sharedMesh);

            DestroyImmediate(gridQuad);
            gridQuad     = null;
            gridRenderer = null;
        }

        if (gridMaterial != null)
        {
            DestroyImmediate(gridMaterial);
            gridMaterial = null;
        }
    }

    /// <summary>
    /// After OnDisable has run the fields are null, so this second teardown does nothing.
    /// </summary>
    private void OnDestroy()
    {
        DestroyGrid();
    }
}
