using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core.Layers;
using XDPaint.States;

/// <summary>
/// KEEPS THE CHANNEL STACKS IN STEP WITH THE PIXEL LAYER STACK.
///
/// Each part's channel layers are re-seated under their pixel layers (LayerChannelLink.AlignStackNow), and their visibility and
/// opacity follow the pixel layers'.
///
/// Cheap signature first, full alignment pass only when something moved, and NEVER while a stroke is in flight
/// (PointerInput.IsPressed) or the document is being loaded (ProjectManager.busy, AppState.Loading).
/// </summary>
public class LayerStackSync : MonoBehaviour
{
    public bool enableSync = true;
    /// <summary>
    /// When Normal/Height channel content changes, blended tool layers are re-baked so their overlays match the current channels,
    /// and the stacks are synced once more.
    /// </summary>
    public bool rebakeBlendedTools = true;
    public PaintEngine          paintEngine;
    public LayerManager         layerManager;
    public ChannelLayerManager  channelLayers;
    public LayerChannelLink     channelLink;
    public ToolLayerRegistry    toolLayers;
    public ToolLayerRebaker     rebaker;
    public ChannelLayerAmounts  amounts;
    public ProjectManager       projectManager;
    public AppManager           appManager;

    public int syncs;
    public int lastMoves;
    public int lastVisFixes;
    public int lastOpacityFixes;
    public int lastRebakes;
    public float lastMs;

    public long lastSignature;
    public long lastBlendSignature;
    bool haveSignature;
    float nextWireTry;

    void LateUpdate()
    {
        if (!enableSync || !IsWired()) { return; }
        // Reseating layers under a live stroke could move the layer being painted.
        if (PointerInput.HasDevice() && PointerInput.IsPressed()) { return; }       // never mid-stroke
        // The signature is dropped so the first frame after loading runs a full sync.
        if (IsLoading()) { haveSignature = false; return; }                         // a reseat is about to change everything anyway

        long sig = Signature();
        // Only a changed signature triggers the full alignment pass.
        if (haveSignature && sig == lastSignature) { return; }

        long blendPrev = lastBlendSignature;
        bool firstLook  = !haveSignature;
        SyncNow();
        long blend = BlendSignature();
        // No rebake on the first look: there is no earlier blend signature to compare with.
        if (rebakeBlendedTools && rebaker != null && !firstLook && blend != blendPrev)
        {
            lastRebakes = rebaker.RebakeBlended();
            if (lastRebakes > 0) { SyncNow(); }
            blend = BlendSignature();
        }
        lastBlendSignature = blend;
        // Alignment itself moves layers; storing the pre-sync value would trigger another sync
        // next frame.
        lastSignature = Signature();                    // re-read: alignment moved layers and therefore the signature
        haveSignature = true;
    }

    public bool IsWired()
    {
        return paintEngine != null && layerManager != null && channelLayers != null && channelLink != null && channelLink.IsWired();
    }

    /// <summary>True while a document is being loaded: the stacks are not watched then.</summary>
    public bool IsLoading()
    {
        if (projectManager == null || appManager == null)
        {
            if (Time.unscaledTime >= nextWireTry)
            {
                nextWireTry = Time.unscaledTime + 1f;
                if (projectManager == null) { projectManager = FindObjectOfType<ProjectManager>(true); }
                if (appManager == null)     { appManager = FindObjectOfType<AppManager>(true); }
            }
        }
        if (projectManager != null && projectManager.busy) { return true; }
        if (appManager != null && appManager.currentState == AppManager.AppState.Loading) { return true; }
        return false;
    }

    public void Invalidate() { haveSignature = false; }

    [ContextMenu("Sync Channel Stacks Now")]
    public void SyncNow()
    {
        if (!IsWired() || !layerManager.HasLayers()) { return; }

        var sw = Stopwatch.StartNew();
        lastMoves = 0; lastVisFixes = 0; lastOpacityFixes = 0;

        int n = layerManager.GetLayerCount();

        // What the LEADER (the pixel stack) says now - the followers are corrected TO this.
        var vis = new bool[n];
        var opa = new float[n];
        for (int i = 0; i < n; i++)
        {
            vis[i] = layerManager.IsLayerVisible(i);
            opa[i] = layerManager.GetLayerOpacity(i);
        }

        // Alignment and re-stamping are bookkeeping, not user edits, so they must not be recorded
        // as undo steps.
        var paused = paintEngine.PauseUndoRecording();
        try
        {
            int parts = channelLink.PartCount();
            for (int p = 0; p < parts; p++)
            {
                foreach (var ch in ChannelLayerManager.AllChannels)
                {
                    if (!channelLayers.HasStack(p, ch)) { continue; }

                    lastMoves += channelLink.AlignStackNow(p, ch);

                    // Position CORRECT, visibility/opacity can still differ: re-stamp once,
                    // and only when something actually differs, so the equality pass never dirties a manager for nothing.
                    bool restamp = false;
                    int fc = channelLayers.GetLayerCount(p, ch);
                    for (int i = 0; i < fc; i++)
                    {
                        int a = channelLink.AlbedoIndexFor(p, ch, i);
                        // Channel layers that map to no pixel layer are left as they are.
                        if (a < 0 || a >= n) { continue; }
                        ILayer l = channelLayers.GetLayerHandle(p, ch, i) as ILayer;
                        if (l == null) { continue; }
                        if (l.Enabled != vis[a]) { l.Enabled = vis[a]; lastVisFixes++; restamp = true; }
                        float want = amounts != null ? amounts.Resolve(l, opa[a]) : opa[a];
                        // The tolerance avoids re-stamping over float noise, which would composite
                        // every frame.
                        if (Mathf.Abs(l.Opacity - want) > 0.0005f) { l.Opacity = want; lastOpacityFixes++; restamp = true; }
                    }
                    if (restamp) { channelLayers.Recomposite(p, ch); }
                }
            }
        }
        finally
        {
            paintEngine.ResumeUndoRecording(paused);
        }

        syncs++;
        sw.Stop();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
    }

    // ---------- cheap signature: changes when the stacks' order, visibility, opacity or names change ----------

    public long Signature()
    {
        // Hash-style mixing: each field is folded in as h * 31 + value, so order and count changes
        // alter the result.
        long h = 1469598103L;

        // WHICH managers exist and how many layers each has - cheap, never a per-pixel content hash.
        var pms = paintEngine.activePaintManagers;
        int pmCount = pms != null ? pms.Count : 0;
        h = h * 31 + pmCount;
        h = StackSig(FirstInitialized(pms), h);
        foreach (var ch in ChannelLayerManager.AllChannels)
        {
            h = ChannelSig(ch, h);
        }
        h = h * 31 + (toolLayers != null ? toolLayers.Signature() : 0);
        return h;
    }

    /// <summary>Only the Normal and Height channels, whose content a blend bakes as a distortion source.</summary>
    public long BlendSignature()
    {
        long h = 7L;
        h = ChannelSig(JalnoNor.PBR.PaintChannel.Normal, h);
        h = ChannelSig(JalnoNor.PBR.PaintChannel.Height, h);
        return h;
    }

    long ChannelSig(JalnoNor.PBR.PaintChannel ch, long h)
    {
        var list = paintEngine.ChannelManagers(ch);
        // Distinct constants for a missing list, manager or layer keep those cases from hashing
        // like an empty stack.
        if (list == null) { return h * 31 + 3; }
        h = h * 31 + list.Count;
        for (int i = 0; i < list.Count; i++)
        {
            h = StackSig(list[i], h);
        }
        return h;
    }

    static PaintManager FirstInitialized(System.Collections.Generic.List<PaintManager> list)
    {
        if (list == null) { return null; }
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null && list[i].Initialized && list[i].LayersController != null) { return list[i]; }
        }
        return null;
    }

    static long StackSig(PaintManager pm, long h)
    {
        if (pm == null || !pm.Initialized || pm.LayersController == null || pm.LayersController.Layers == null) { return h * 31 + 5; }
        var layers = pm.LayersController.Layers;
        h = h * 31 + layers.Count;
        for (int i = 0; i < layers.Count; i++)
        {
            ILayer l = layers[i];
            if (l == null) { h = h * 31 + 11; continue; }
            // Identity hash tracks which layer object sits at each slot, so a reorder changes the
            // signature even when names match.
            h = h * 31 + RuntimeHelpers.GetHashCode(l);
            h = h * 31 + (l.Enabled ? 1 : 2);
            // Opacity is quantised to 1/2000 steps, so float noise below that leaves the signature
            // unchanged.
            h = h * 31 + Mathf.RoundToInt(l.Opacity * 2000f);
            h = h * 31 + (l.Name != null ? l.Name.GetHashCode() : 0);
        }
        return h;
    }
}
