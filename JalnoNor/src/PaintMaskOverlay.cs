// The project's masking-tape tint: shows the taped area on the model itself, drawn over each part with the mask overlay shader.
using UnityEngine;

/// <summary>
/// Draws every part's <see cref="PaintMask"/> render texture over the model in the tape colour
/// each frame while there is tape (stronger while the tape is being edited). The counterpart of
/// <see cref="SelectionPickOverlay"/>, with the same shader and the same capture switch.
/// </summary>
public class PaintMaskOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public PaintMask paintMask;
    public LayerManager layerManager;
    public Camera viewCamera;
    public Shader overlayShader;

    public bool showTape = true;
    public Color tapeColor = new Color(0.15f, 0.5f, 0.95f, 1f);
    [Range(0f, 1f)] public float strength = 0.35f;
    [Range(0f, 1f)] public float editStrength = 0.6f;

    public bool captureHidden;
    public int lastDrawn;

    private Material overlayMaterial;
    private MaterialPropertyBlock props;

    /// <summary>The tape's tint as shown (alpha 1).</summary>
    public Color CurrentTapeColor()
    {
        return new Color(tapeColor.r, tapeColor.g, tapeColor.b, 1f);
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    private void OnDisable()
    {
        if (overlayMaterial != null)
        {
            Destroy(overlayMaterial);
            overlayMaterial = null;
        }
    }

    private void LateUpdate()
    {
        lastDrawn = 0;
        if (!showTape || captureHidden) return;
        if (paintMask == null) paintMask = FindObjectOfType<PaintMask>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintMask == null || paintEngine == null || !paintEngine.isPainting) return;
        if (!paintMask.hasTape && !paintMask.maskEditMode) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !EnsureMaterial()) return;
        if (props == null) props = new MaterialPropertyBlock();

        float s = paintMask.maskEditMode ? editStrength : strength;
        int count = paintEngine.activePaintManagers.Count;
        for (int i = 0; i < count && i < paintMask.maskRTs.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            RenderTexture rt = paintMask.maskRTs[i];
            if (rt == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            props.Clear();
            props.SetTexture("_Mask", rt);
            props.SetColor("_TapeColor", CurrentTapeColor());
            props.SetFloat("_Strength", s);
            Graphics.DrawMesh(mesh, pm.ObjectForPainting.transform.localToWorldMatrix, overlayMaterial,
                pm.ObjectForPainting.layer, viewCamera, sub, props, false, false, false);
            lastDrawn++;
        }
    }

    private bool EnsureMaterial()
    {
        if (overlayMaterial != null) return true;
        Shader shader = overlayShader != null ? overlayShader : Resources.Load<Shader>("Shaders/MaskOverlay");
        if (shader == null) shader = Shader.Find("Hidden/SMP/MaskOverlay");
        if (shader == null) return false;
        overlayMaterial = new Material(shader);
        overlayMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
