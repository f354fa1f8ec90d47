using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>The tools that carry their own stroke loop share one seam onto the masking tape: the brush gate.</summary>
public interface IPaintGateTool
{
    string GateToolName { get; }

    /// <summary>True while the tool is the one armed, the one whose gate question should be asked.</summary>
    bool GateToolActive { get; }

    Camera GateCamera { get; }

    int GateTapeRefusals { get; }

    void GateTestBegin();
    void GateTestEnd();

    /// <summary>The gated stroke's press / continue / end.</summary>
    void GateStrokeBegin(Vector2 at);
    void GateStrokeTo(Vector2 to);
    void GateStrokeEnd();

    string GateMapName { get; }

    PaintManager GateTargetFor(PaintManager albedoPm);

    bool GateAuthorsTape { get; }

    string GateExtraName { get; }
    RenderTexture GateExtraTarget(PaintManager albedoPm);

    string GateNotReady();

    /// <summary>
    /// True for every tool but those that write no mirrored stroke.
    /// </summary>
    bool GateMirrors { get; }
}

/// <summary>One per plugin: the masking tape's write guard, shared by every tool that composites pixels onto an image.
///          While the tape's edit mode is open, tools write to the mask's own render texture; each touched layer is snapshotted
///          through the layer manager's tape guard and committed (or reverted) when the stroke ends.</summary>
public class LayerWrite
{
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    /// <summary>The active part's mask; when null the tape paths read layerManager.paintMask.</summary>
    public PaintMask paintMask;
    public StatusBarController statusBar;
    /// <summary>
    /// Counts only snapshots that were non-null; Begin resets it.
    /// </summary>
    public int guardedTargets;
    /// <summary>
    /// Counts every refusal, including those whose notice is throttled.
    /// </summary>
    public int refusals;

    /// <summary>The mask to consult: the held reference, falling back to LayerManager's.</summary>
    public PaintMask Mask()
    {
        if (paintMask != null) return paintMask;
        return layerManager != null ? layerManager.paintMask : null;
    }

    /// <summary>True while the mask's edit mode is open.</summary>
    public bool TapeAuthoring()
    {
        PaintMask mask = Mask();
        return mask != null && mask.maskEditMode;
    }

    /// <summary>
    /// Starting at -10 means the first refusal always shows its notice.
    /// </summary>
    float lastNoteTime = -10f;
    /// <summary>Refusal notice, at most once per two seconds, naming the refused tool.</summary>
    public void NoteRefusal(string toolName)
    {
        refusals++;
        if (Time.unscaledTime - lastNoteTime < 2f) return;
        lastNoteTime = Time.unscaledTime;
        // The status bar is looked up lazily and kept once found.
        if (statusBar == null) statusBar = Object.FindAnyObjectByType<StatusBarController>();
        if (statusBar != null)
            statusBar.SetWarning(toolName + " does not paint while the masking tape window is open. Close it to use " + toolName + ".");
    }

    /// <summary>The active layer's render texture for a manager, or null.</summary>
    public RenderTexture ActiveLayerRT(PaintManager pm)
    {
        if (layerManager == null || pm == null) return null;
        return layerManager.GetActiveLayerRenderTexture(pm);
    }

    /// <summary>The write target for a tool on an image: the mask's own render when the tape is open, else the image's.</summary>
    public RenderTexture Rt(PaintManager pm)
    {
        PaintMask mask = Mask();
        if (mask != null && mask.maskEditMode) return mask.GetMaskRT(pm);
        return ActiveLayerRT(pm);
    }

    /// <summary>
    /// One snapshot per manager: temporary render textures that must end in ReleaseTemporary or be
    /// handed to the layer manager.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> snaps = new Dictionary<PaintManager, RenderTexture>();

    public void Begin()
    {
        // Frees snapshots left over from a stroke that never ended.
        Release();
        guardedTargets = 0;
    }

    /// <summary>Called once per write target when the tool is about to stroke it; the first touch snapshots.</summary>
    public void Touch(PaintManager pm, RenderTexture rt)
    {
        // Only the first touch snapshots. A null snapshot is still stored, so a failed guard is
        // not retried within the stroke.
        if (pm == null || rt == null || layerManager == null || snaps.ContainsKey(pm)) return;
        RenderTexture snap = layerManager.BeginTapeGuard(rt);
        snaps[pm] = snap;
        if (snap != null) guardedTargets++;
    }

    /// <summary>Restores the masked part of the live layer from the snapshot taken at the first touch. No-op without a snapshot or a mask.</summary>
    public void RestoreLive(PaintManager pm)
    {
        RenderTexture snap;
        if (pm == null || !snaps.TryGetValue(pm, out snap) || snap == null) return;
        PaintMask mask = Mask();
        if (mask == null || layerManager == null) return;
        RenderTexture live = layerManager.GetActiveLayerRenderTexture(pm);
        if (live != null) mask.RestoreMaskedLayer(pm, snap, live);
    }

    /// <summary>Write each touched RT back to its model RT and release it.</summary>
    public void Commit(PaintManager pm) { Commit(pm, false); }

    public void Commit(PaintManager pm, bool seamFix)
    {
        if (layerManager == null || pm == null) return;
        RenderTexture target = null;
        // An untouched manager commits with a null target.
        snaps.TryGetValue(pm, out target);
        // Removed so Release does not free a snapshot that Commit has handed on.
        snaps.Remove(pm);
        layerManager.CommitActiveLayerMasked(pm, seamFix, target, layerManager.GetActiveLayerRenderTexture(pm));
    }

    /// <summary>Commits a touched target straight into a given layer: the optional dilation over the mesh, the tape guard's end,
    ///          the layer's saved state and a render.</summary>
    public void CommitLayer(PaintManager pm, ILayer layer, Mesh dilateMesh, int dilateSize)
    {
        // The snapshot leaves the map before the checks; on an early return it is freed here.
        RenderTexture target = null;
        if (pm != null)
        {
            snaps.TryGetValue(pm, out target);
            snaps.Remove(pm);
        }
        if (layerManager == null || pm == null || layer == null || layer.RenderTexture == null)
        {
            if (target != null) RenderTexture.ReleaseTemporary(target);
            return;
        }
        RenderTexture layerRt = layer.RenderTexture;
        // Dilation runs before the guard ends, so the guard's end sees the dilated texels.
        // SaveState then records the final content.
        if (dilateMesh != null) PaintIn3D.CwDilate.Dilate(layerRt, dilateMesh, 0, dilateSize, pm.SubMesh);
        layerManager.EndTapeGuard(pm, target, layerRt);
        layer.SaveState();
        if (pm.Initialized) pm.Render();
    }

    /// <summary>Restores the image's pre stroke content on a tool's write target without committing.</summary>
    public void Revert(PaintManager pm, RenderTexture rt)
    {
        if (pm == null) return;
        RenderTexture target;
        snaps.TryGetValue(pm, out target);
        snaps.Remove(pm);
        // Without a snapshot there is nothing to restore.
        if (target == null) return;
        // Without a write target the snapshot is only freed and the layer is left as it is.
        if (layerManager != null && rt != null)
        {
            layerManager.EndTapeGuard(pm, target, rt);
        }
        else
        {
            RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>Commits all touched targets, then releases.</summary>
    public void End(List<PaintManager> pms, bool seamFix)
    {
        // A write fanned out to several managers is undone as one group.
        var undo = paintEngine != null && pms != null && pms.Count > 1;
        if (undo) paintEngine.BeginUndoGroup(true);
        try
        {
            // Uninitialized managers are skipped; Release frees their snapshots.
            if (pms != null) for (int i = 0; i < pms.Count; i++) { if (pms[i] != null && pms[i].Initialized) Commit(pms[i], seamFix); }
        }
        finally
        {
            // In finally so the undo group closes even if a commit throws.
            if (undo) paintEngine.EndUndoGroup(true);
        }
        Release();
    }

    public void Release()
    {
        foreach (RenderTexture rt in snaps.Values)
        {
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
        snaps.Clear();
    }
}
