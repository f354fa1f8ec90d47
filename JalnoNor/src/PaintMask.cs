// The project's masking tape: one mask render texture per part; taped texels are put back after every stroke, fill and adjustment.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Masking tape. Each part (positional index of the paint managers) has a mask render texture,
/// red = 1 where taped. While <see cref="maskEditMode"/> is on, tools paint into the mask
/// instead of the layer (<see cref="GetMaskRT"/>). Otherwise callers snapshot a layer before
/// they write and call RestoreMasked*, which puts the snapshot back wherever the mask is set.
/// Tape edits are kept in a <see cref="MaskHistory"/>; saved tapes ("slots") are kept as
/// texture arrays, one texture per part.
/// </summary>
public class PaintMask : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MaskHistory history;
    /// <summary>The Edit Selection: while it is enforcing, restores also keep the snapshot outside it.</summary>
    public SelectionMask selectionMask;
    public Shader maskRestoreShader;
    /// <summary>Mask size for a part whose layer size is unknown.</summary>
    public int fallbackResolution = 2048;
    /// <summary>0..1: how strongly the tape holds (1 = fully protected).</summary>
    public float tapeStrength = 1f;

    public bool maskEditMode;
    /// <summary>Some texel of some mask is taped.</summary>
    public bool hasTape;
    /// <summary>While true the tape is ignored by restores (the masks are kept).</summary>
    public bool suspended;
    public int tapeVersion;

    /// <summary>One mask per part, in the paint engine's positional order.</summary>
    public List<RenderTexture> maskRTs = new List<RenderTexture>();

    private readonly List<Texture2D[]> slots = new List<Texture2D[]>();

    public bool HasAnyMask { get { return (hasTape && !suspended) || (selectionMask != null && selectionMask.Enforcing); } }
    public int SubmeshCount { get { EnsureMasks(); return maskRTs.Count; } }
    public int MaskSlotCount { get { return slots.Count; } }

    private PaintEngine Engine()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        return paintEngine;
    }

    /// <summary>Makes one cleared mask per part, sized like the part's active layer; masks of a changed size are remade.</summary>
    public void EnsureMasks()
    {
        PartMaskTextures.Ensure(maskRTs, Engine(), layerManager, fallbackResolution, "PaintMask_", new Color(0f, 0f, 0f, 0f));
    }

    public RenderTexture GetMaskRTByIndex(int index)
    {
        EnsureMasks();
        return index >= 0 && index < maskRTs.Count ? maskRTs[index] : null;
    }

    public RenderTexture GetMaskRT(XDPaint.PaintManager pm)
    {
        return GetMaskRTByIndex(IndexOf(pm));
    }

    private int IndexOf(XDPaint.PaintManager pm)
    {
        PaintEngine pe = Engine();
        return pe != null && pm != null && pe.activePaintManagers != null ? pe.activePaintManagers.IndexOf(pm) : -1;
    }

    public void SetMaskEditMode(bool on)
    {
        if (maskEditMode == on) return;
        maskEditMode = on;
        if (on)
        {
            EnsureMasks();
            if (history != null) history.CaptureBaselineIfEmpty();
        }
        else CommitTapeEdit();
    }

    /// <summary>Ends an edit of the tape: re-reads whether any texel is taped and records the state for undo.</summary>
    public void CommitTapeEdit()
    {
        hasTape = ScanForTape();
        tapeVersion++;
        PushTapeHistory();
    }

    public void MarkTapeChanged()
    {
        hasTape = true;
        tapeVersion++;
    }

    public void PushTapeHistory()
    {
        if (history == null) history = GetComponent<MaskHistory>();
        if (history == null) return;
        if (history.paintMask == null) history.paintMask = this;
        history.PushState();
    }

    /// <summary>Undoes a tape edit, only while the tape is being edited (else the paint undo runs).</summary>
    public bool TryUndo()
    {
        if (!maskEditMode || history == null || !history.Undo()) return false;
        hasTape = ScanForTape();
        tapeVersion++;
        return true;
    }

    public bool TryRedo()
    {
        if (!maskEditMode || history == null || !history.Redo()) return false;
        hasTape = ScanForTape();
        tapeVersion++;
        return true;
    }

    public void ClearAllTape()
    {
        EnsureMasks();
        for (int i = 0; i < maskRTs.Count; i++) PartMaskTextures.Fill(maskRTs[i], new Color(0f, 0f, 0f, 0f));
        hasTape = false;
        tapeVersion++;
        PushTapeHistory();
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
        tapeVersion++;
    }

    public void ResetSlots()
    {
        for (int i = 0; i < slots.Count; i++) DestroyAll(slots[i]);
        slots.Clear();
    }

    public Texture2D[] GetSlotTextures(int slot)
    {
        return slot >= 0 && slot < slots.Count ? slots[slot] : null;
    }

    /// <summary>Adds a saved tape; the mask owns the textures from now on.</summary>
    public void AddSlotFromTextures(Texture2D[] textures)
    {
        if (textures != null) slots.Add(textures);
    }

    public void RestoreMasked(XDPaint.PaintManager pm, RenderTexture snapshot, RenderTexture target)
    {
        RestoreMaskedLayerByIndex(IndexOf(pm), snapshot, target);
    }

    public void RestoreMaskedLayer(XDPaint.PaintManager pm, RenderTexture snapshot, RenderTexture target)
    {
        RestoreMaskedLayerByIndex(IndexOf(pm), snapshot, target);
    }

    /// <summary>The selection keeps the snapshot outside it; then target = lerp(target, snapshot, mask * tapeStrength), texel by texel (mask sampled to the target's size).</summary>
    public void RestoreMaskedLayerByIndex(int index, RenderTexture snapshot, RenderTexture target)
    {
        if (selectionMask != null) selectionMask.Restore(index, snapshot, target);
        if (!hasTape || suspended || snapshot == null || target == null) return;
        RenderTexture maskRT = GetMaskRTByIndex(index);
        if (maskRT == null) return;
        Texture2D mask = PartMaskTextures.Read(maskRT);
        Texture2D snap = PartMaskTextures.Read(snapshot);
        Texture2D live = PartMaskTextures.Read(target);
        int w = live.width, h = live.height;
        Color[] px = live.GetPixels();
        bool sameSnap = snap.width == w && snap.height == h;
        Color[] sp = sameSnap ? snap.GetPixels() : null;
        float strength = Mathf.Clamp01(tapeStrength);
        for (int y = 0; y < h; y++)
        {
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float m = mask.GetPixelBilinear(u, v).r * strength;
                if (m <= 0f) continue;
                int i = y * w + x;
                Color s = sameSnap ? sp[i] : snap.GetPixelBilinear(u, v);
                px[i] = Color.Lerp(px[i], s, m);
            }
        }
        live.SetPixels(px);
        live.Apply(false);
        Graphics.Blit(live, target);
        Destroy(mask);
        Destroy(snap);
        Destroy(live);
    }

    private bool ScanForTape()
    {
        return PartMaskTextures.AnyTexel(maskRTs, px => px.r > 0);
    }

    private static void DestroyAll(Texture2D[] textures)
    {
        if (textures == null) return;
        for (int i = 0; i < textures.Length; i++) if (textures[i] != null) Destroy(textures[i]);
    }

    private void OnDestroy()
    {
        PartMaskTextures.ReleaseAll(maskRTs);
        ResetSlots();
    }
}
