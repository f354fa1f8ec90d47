/*
 * While the selection tool is active and painting is on, highlights the selected areas by drawing
 * each painted mesh part again with an overlay material that samples that part's selection
 * texture. Graphics.DrawMesh queues a draw for the current frame only, so LateUpdate issues the
 * draws again every frame. SetCaptureHidden suppresses the overlay, and lastDrawn counts the parts
 * queued this frame.
 */
using UnityEngine;

public class SelectionPickOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SelectionMask selectionMask;
    public SelectionTool tool;

    public Camera viewCamera;

    public Shader overlayShader;

    public bool showHighlight = true;

    public Color tint = new Color(0.45f, 0.95f, 0.5f, 1f);

    [Range(0f, 1f)]
    public float strength = 0.38f;

    public bool captureHidden;

    public int lastDrawn;

    /// <summary>
    /// Created lazily by EnsureMaterial, destroyed in OnDisable, and rebuilt on the next LateUpdate
    /// after the component is enabled again.
    /// </summary>
    Material overlayMaterial;
    MaterialPropertyBlock props;

    void Awake()
    {
        props = new MaterialPropertyBlock();
    }

    void OnDisable()
    {
        if (overlayMaterial != null)
        {
            Destroy(overlayMaterial);
            overlayMaterial = null;
        }
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    void LateUpdate()
    {
        // Reset first so that it reads zero on every early return.
        lastDrawn = 0;
        if (!showHighlight || captureHidden) return;
        if (paintEngine == null || selectionMask == null || tool == null) return;
        if (!tool.toolActive || !paintEngine.isPainting) return;
        if (!selectionMask.HasSelection || !selectionMask.baked) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!EnsureMaterial()) return;
        if (props == null) props = new MaterialPropertyBlock();

        tint = ToolGroupTints.Get().paintLine;
        // Alpha is forced to 1; the strength value sets how strongly the overlay shows.
        Color baked = new Color(tint.r, tint.g, tint.b, 1f);

        LayerManager lm = selectionMask.layerManager;
        int count = paintEngine.activePaintManagers.Count;
        int linked = selectionMask.insideRTs.Count;
        // Bounded by both lists, so parts beyond insideRTs get no highlight at all.
        for (int i = 0; i < count && i < linked; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            if (lm != null && lm.IsPositionalSubmeshHidden(i)) continue;
            RenderTexture rt = selectionMask.insideRTs[i];
            if (rt == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 m = pm.ObjectForPainting.transform.localToWorldMatrix;

            // One property block is shared by all parts, so it is cleared before each part's
            // values are set.
            props.Clear();
            props.SetTexture("_Mask", rt);
            props.SetColor("_TapeColor", baked);
            props.SetFloat("_Strength", strength);

            // The trailing arguments turn off shadow casting, shadow receiving and light probes;
            // the draw uses the part's own layer and only this camera.
            Graphics.DrawMesh(mesh, m, overlayMaterial, pm.ObjectForPainting.layer,
                viewCamera, sub, props, false, false, false);
            lastDrawn++;
        }
    }

    bool EnsureMaterial()
    {
        if (overlayMaterial != null) return true;
        // An assigned overlayShader takes precedence; otherwise the shader is looked up in
        // Resources, then by name.
        Shader shader = overlayShader != null ? overlayShader : Resources.Load<Shader>("Shaders/MaskOverlay");
        if (shader == null) shader = Shader.Find("Hidden/SMP/MaskOverlay");
        if (shader == null) return false;
        overlayMaterial = new Material(shader);
        overlayMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
