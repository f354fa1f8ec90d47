// The project's transparency mask: one alpha render texture per part; alpha below 1 makes the part see-through there.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Painted transparency. Each part (positional index of the paint managers) has a mask render
/// texture that starts opaque white; tools write alpha into it where the part should be
/// see-through. Edits are kept in a <see cref="TransparencyMaskHistory"/> and the masks are
/// handed to the material by <see cref="TransparencyMaskApplier"/>.
/// </summary>
public class TransparencyMask : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ModelOpacityController opacityController;
    public TransparencyMaskHistory history;
    /// <summary>Mask size for a part whose layer size is unknown.</summary>
    public int fallbackResolution = 2048;

    /// <summary>Some texel of some mask has alpha below 1.</summary>
    public bool hasTransparency;
    public int version;

    /// <summary>One mask per part, in the paint engine's positional order.</summary>
    public List<RenderTexture> maskRTs = new List<RenderTexture>();

    public int SubmeshCount { get { EnsureMasks(); return maskRTs.Count; } }

    private void Awake()
    {
        Wire();
    }

    private void Wire()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>();
        if (opacityController == null) opacityController = FindObjectOfType<ModelOpacityController>(true);
        if (history == null) history = FindObjectOfType<TransparencyMaskHistory>(true);
        if (history != null && history.transparencyMask == null) history.transparencyMask = this;
    }

    /// <summary>Makes one opaque mask per part, sized like the part's active layer; masks of a changed size are remade.</summary>
    public void EnsureMasks()
    {
        Wire();
        PartMaskTextures.Ensure(maskRTs, paintEngine, layerManager, fallbackResolution, "TransparencyMask_", Color.white);
    }

    public int IndexOfManager(XDPaint.PaintManager pm)
    {
        Wire();
        return paintEngine != null && pm != null && paintEngine.activePaintManagers != null ? paintEngine.activePaintManagers.IndexOf(pm) : -1;
    }

    public RenderTexture GetMaskRTByIndex(int index)
    {
        EnsureMasks();
        return index >= 0 && index < maskRTs.Count ? maskRTs[index] : null;
    }

    public RenderTexture GetMaskRT(XDPaint.PaintManager pm)
    {
        return GetMaskRTByIndex(IndexOfManager(pm));
    }

    /// <summary>The part's material is in transparent mode, so its mask shows.</summary>
    public bool IsTransparentSubmesh(int index)
    {
        Wire();
        return index >= 0 && opacityController != null && opacityController.IsSubmeshTransparent(index);
    }

    /// <summary>A readable copy of a part's mask (the caller owns it), or null.</summary>
    public Texture2D ReadLiveMask(int index)
    {
        RenderTexture rt = GetMaskRTByIndex(index);
        return rt != null ? PartMaskTextures.Read(rt) : null;
    }

    public void SetLiveMask(int index, Texture2D tex)
    {
        RenderTexture rt = GetMaskRTByIndex(index);
        if (rt == null || tex == null) return;
        Graphics.Blit(tex, rt);
        version++;
    }

    /// <summary>Grows the mask's painted texels past the UV island edges so seams show no opaque line.</summary>
    public void DilateMask(int index)
    {
        RenderTexture rt = GetMaskRTByIndex(index);
        if (rt == null || paintEngine == null) return;
        XDPaint.PaintManager pm = paintEngine.activePaintManagers[index];
        Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
        if (mesh == null) return;
        PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
    }

    public void DilateMaskFor(XDPaint.PaintManager pm)
    {
        DilateMask(IndexOfManager(pm));
    }

    /// <summary>Ends an edit of the masks: re-reads whether any texel is see-through.</summary>
    public void MarkTransparencyChanged()
    {
        hasTransparency = PartMaskTextures.AnyTexel(maskRTs, px => px.a < 255);
        version++;
    }

    /// <summary>Puts every mask back to opaque and records the state for undo.</summary>
    public void ClearAll()
    {
        EnsureMasks();
        if (history != null) history.CaptureBaselineIfEmpty();
        for (int i = 0; i < maskRTs.Count; i++) PartMaskTextures.Fill(maskRTs[i], Color.white);
        hasTransparency = false;
        version++;
        if (history != null) history.PushState();
    }

    private void OnDestroy()
    {
        PartMaskTextures.ReleaseAll(maskRTs);
    }
}
