/*
 * Keeps the layer stacks of all active paint managers in step. Reads and the panel's view come
 * from the first initialized controller. Structural, property and content changes are applied to
 * each controller that holds the given index. Paint-engine ready and cleared events attach to or
 * detach from that first controller, and its events are forwarded as OnLayersChanged. Fills and
 * clears write each visible part's layer texture directly between FillWrite Touch and CommitLayer
 * calls. Merges are bracketed by mask snapshots so masked-out pixels can be restored.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core.Layers;
using XDPaint.States;

/// Manipulates the paint layer stack of every loaded model part through
/// the XDPaint ILayersController API.
///
/// Every active submesh PaintManager owns its own layer stack. The panel
/// operates on the primary (first active) controller directly for
/// thumbnails and reads; structural and content changes are mirrored to
/// every controller so all parts keep the same valid layer count.
public partial class LayerManager : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ProjectManager projectManager;
    public PaintMask paintMask;
    public LayerWrite fillWrite;
    public ChannelGroupTargeting channelTargeting;
    public LayerGroups layerGroups;
    public ChannelLayerManager channelLayers;
    public Shader triplanarFillShader;
    public Shader materialStencilFillShader;
    public bool anchorTilesToModelBounds;
    public bool tileAnchorOverrideOn;
    public Vector3 tileAnchorOverride;
    /// <summary>
    /// Controller whose events are subscribed; it is set only by AttachPrimary and nulled by
    /// DetachPrimary.
    /// </summary>
    private ILayersController primary;
    /// <summary>
    /// True only while the three handlers are subscribed on primary, so DetachPrimary never
    /// unsubscribes from a controller it did not attach to.
    /// </summary>
    private bool attached;
    /// <summary>
    /// While true, active-layer switches and per-layer changes from primary do not raise
    /// OnLayersChanged; collection changes still do.
    /// </summary>
    public bool suppressLayerChangedEvent;
    public Shader solidColorFillShader;
    private Material solidColorFillMaterial;
    public Shader gradientFillShader;
    private Material gradientFillMaterial;
    public Shader regionFillShader;
    private Material regionFillMaterial;
    public Shader regionFillMaskShader;
    private Material regionMaskMaterial;
    public Shader regionFillMaskGradientShader;
    private Material regionMaskGradientMaterial;
    public Shader regionFillMaskTriplanarShader;
    private Material regionMaskTriplanarMaterial;
    public Shader regionFillMaskStencilShader;
    private Material regionMaskStencilMaterial;
    public Shader regionFillOverlayShader;
    private Material regionFillOverlayMaterial;
    public Shader regionFillGradientShader;
    private Material regionFillGradientMaterial;
    public Shader regionFillTriplanarShader;
    private Material regionFillTriplanarMaterial;
    public Shader regionDepthShader;
    private Material regionDepthMaterial;
    private RenderTexture regionDepthRT;
    private float regionDepthBias;
    public bool regionOcclusionFlipY;
    public const int RegionMaxPolyPoints = 256;
    private Material triplanarFillMaterial;
    private Material materialStencilFillMaterial;
    private Mesh componentMaskMesh;
    /// <summary>
    /// Cleared together with componentMaskMesh in OnDisable, so the cached mesh and its source are
    /// dropped as a pair.
    /// </summary>
    private Mesh componentMaskSource;
    public int lastChannelDropParts;
    private Material channelGradientFillMaterial;
    private Material channelMaskGradientMaterial;
    public Shader regionEraseShader;
    private Material regionEraseMaterial;
    private bool regionEraseActive;
    public ChannelWriteMask regionEraseChannelMask;
    public bool regionEraseObeysChannels;
    public bool regionEraseAllChannels;
    private bool regionEraseMaskSearched;
    public TransparencyMask transparencyMask;
    public bool maskFillTouched;
    public Shader layerViewCaptureShader;
    private Material layerViewCaptureMaterial;
    public Rect lastViewCaptureRect;

    /// Invoked after any structural or metadata change so the panel UI
    /// refreshes.
    public event System.Action OnLayersChanged;

    // ------------------------------------------------------------------
    // Mode transition
    // ------------------------------------------------------------------

    public LayerWrite FillWrite()
    {
        // Lazily creates the writer on first use.
        if (fillWrite == null)
            fillWrite = new LayerWrite();
        // Reassigned on every call, so an instance assigned from outside still points back to this
        // manager.
        fillWrite.layerManager = this;
        return fillWrite;
    }

    private void OnEnable()
    {
        // Only subscribes when an engine is already assigned; otherwise Initialize does the
        // subscribing.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void OnDisable()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        // Detaching first stops primary's events from reaching this disabled component.
        DetachPrimary();
        // Release the materials and meshes cached in private fields;
        // everything re-creates lazily.
        if (triplanarFillMaterial != null) { Destroy(triplanarFillMaterial); triplanarFillMaterial = null; }
        if (regionFillMaterial != null) { Destroy(regionFillMaterial); regionFillMaterial = null; }
        if (regionFillOverlayMaterial != null) { Destroy(regionFillOverlayMaterial); regionFillOverlayMaterial = null; }
        if (regionFillGradientMaterial != null) { Destroy(regionFillGradientMaterial); regionFillGradientMaterial = null; }
        if (regionFillTriplanarMaterial != null) { Destroy(regionFillTriplanarMaterial); regionFillTriplanarMaterial = null; }
        if (regionMaskTriplanarMaterial != null) { Destroy(regionMaskTriplanarMaterial); regionMaskTriplanarMaterial = null; }
        if (regionMaskStencilMaterial != null) { Destroy(regionMaskStencilMaterial); regionMaskStencilMaterial = null; }
        if (regionDepthMaterial != null) { Destroy(regionDepthMaterial); regionDepthMaterial = null; }
        ReleaseRegionDepthMap();
        ReleaseRegionEraseResources();
        if (componentMaskMesh != null) { Destroy(componentMaskMesh); componentMaskMesh = null; componentMaskSource = null; }
    }

    /// <summary>
    /// The engine must be non-null, because the subscription below dereferences it unconditionally.
    /// </summary>
    public void Initialize(PaintEngine engine)
    {
        // Unsubscribing from the previous engine, which may be the same one, keeps each handler
        // subscribed once even after OnEnable already subscribed.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        paintEngine = engine;
        paintEngine.OnPaintReady += HandlePaintReady;
        paintEngine.OnPaintCleared += HandlePaintCleared;
        // Covers controllers that already hold layers when Initialize runs, since the ready
        // handler only runs on a later event.
        if (HasLayers()) AttachPrimary();
    }

    private void HandlePaintReady()
    {
        // Attach first so primary is the current first controller before setup and the change
        // notification.
        AttachPrimary();
        SetupInitialLayers();
        RaiseChanged();
    }

    /// <summary>Brings every active part's layer controller to the same
    /// stack as the primary: adds missing layers and copies properties
    /// (name/opacity/blend/enabled) by position. Returns true if any
    /// controller changed.</summary>
    private bool SyncLatePartStacks()
    {
        // Local variable shadowing the field; it uses the same first-initialized-controller rule
        // as GetControllers.
        XDPaint.Core.Layers.ILayersController primary = null;
        foreach (var p in paintEngine.activePaintManagers)
        {
            if (p != null && p.Initialized && p.LayersController != null)
            { primary = p.LayersController; break; }
        }
        if (primary == null || primary.Layers == null) return false;
        int baseCount = primary.Layers.Count;
        bool changed = false;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.LayersController == null
                || pm.LayersController == primary) continue;
            var ctl = pm.LayersController;
            // Only stacks shorter than primary's are touched; a stack with equal or more layers is
            // skipped entirely, including the property copy below.
            if (ctl.Layers == null || ctl.Layers.Count >= baseCount) continue;
            while (ctl.Layers.Count < baseCount)
                ctl.AddNewLayer(primary.Layers[ctl.Layers.Count].Name);
            for (int j = 0; j < baseCount && j < ctl.Layers.Count; j++)
            {
                var src = primary.Layers[j];
                var dst = ctl.Layers[j];
                // Name first, then the content-affecting properties;
                // Enabled goes last.
                if (dst.Name != src.Name) dst.Name = src.Name;
                dst.Opacity = src.Opacity;
                dst.BlendingMode = src.BlendingMode;
                // A layer is enabled whenever the source is enabled, but disabled only if it
                // allows disabling; a layer that cannot be disabled stays on.
                if (dst.Enabled != src.Enabled && (src.Enabled || dst.CanBeDisabled))
                    dst.Enabled = src.Enabled;
            }
            // Mirrors primary's active index only when it exists in this stack; -1 or an
            // out-of-range index is left alone.
            int active = primary.ActiveLayerIndex;
            if (active >= 0 && active < ctl.Layers.Count)
                ctl.SetActiveLayer(active);
            // Reported for every padded controller, even if its properties already matched.
            changed = true;
        }
        return changed;
    }

    private void SetupInitialLayers()
    {
        if (paintEngine == null) return;
        // Initial-layer creation is setup, NOT a user action: keep it out
        // of the undo history.
        paintEngine.SetUndoRecordingEnabled(false);
        try
        {
            bool filled = false;
            foreach (var pm in paintEngine.activePaintManagers)
            {
                if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
                var ctl = pm.LayersController;
                // Only fresh stacks with exactly one layer are set up, so a repeated ready event
                // does not add layers again. A set-up stack ends as "base" at 0 and "Layer 1" at
                // 1.
                if (ctl.Layers == null || ctl.Layers.Count != 1) continue;

                // Name the initial layer BEFORE adding more.
                var baseLayer = ctl.Layers[0];
                baseLayer.Name = "base";
                ctl.AddNewLayer("Layer 1");
                // Parts without a source texture get their base filled with the engine's captured
                // color.
                if (paintEngine.HasNoSourceTexture(pm))
                {
                    Color baseColor = paintEngine.GetCapturedBaseColor(pm);
                    // Fill base with captured color so it's visible
                    if (baseLayer.RenderTexture != null)
                        FillRenderTexture(baseLayer.RenderTexture, baseColor);
                    filled = true;
                }
            }
            // A part activating later must reach the same layer count as
            // the others.
            if (paintEngine.activatingPart && SyncLatePartStacks())
                filled = true;
            // Renders only when a base fill or a sync actually wrote something.
            if (filled)
                RenderAll();
        }
        finally
        {
            // In a finally block so an exception during setup cannot leave undo recording switched
            // off.
            paintEngine.SetUndoRecordingEnabled(true);
        }
    }

    /// Fills a render texture with a solid color.
    private void FillRenderTexture(RenderTexture rt, Color color)
    {
        if (rt == null) return;
        // Saves and restores the active target so the caller's current render texture is
        // unchanged.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        // Clears color only, leaving depth untouched.
        GL.Clear(false, true, color);
        RenderTexture.active = previous;
    }

    private void HandlePaintCleared()
    {
        DetachPrimary();
        RaiseChanged();
    }

    private void AttachPrimary()
    {
        // Detaching first prevents double subscription and releases the previous controller.
        DetachPrimary();
        var ctls = GetControllers();
        // With no initialized controller, the manager stays detached and primary stays null.
        if (ctls.Count == 0) return;
        primary = ctls[0];
        primary.OnLayersCollectionChanged += HandleCollectionChanged;
        primary.OnActiveLayerSwitched += HandleActiveLayerSwitched;
        primary.OnLayerChanged += HandleLayerChanged;
        attached = true;
    }

    private void DetachPrimary()
    {
        if (attached && primary != null)
        {
            primary.OnLayersCollectionChanged -= HandleCollectionChanged;
            primary.OnActiveLayerSwitched -= HandleActiveLayerSwitched;
            primary.OnLayerChanged -= HandleLayerChanged;
        }
        primary = null;
        attached = false;
    }

    private void HandleCollectionChanged(
        System.Collections.ObjectModel.ObservableCollection<ILayer> collection,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // Not gated by the suppress flag, so adds, removes and reorders always notify.
        RaiseChanged();
    }

    private void HandleActiveLayerSwitched(ILayer layer)
    {
        if (suppressLayerChangedEvent) return;
        RaiseChanged();
    }

    private void HandleLayerChanged(ILayer layer)
    {
        if (suppressLayerChangedEvent) return;
        RaiseChanged();
    }

    private void RaiseChanged() { OnLayersChanged?.Invoke(); }

    /// <summary>Every part controller, primary first.</summary>
    private List<ILayersController> GetControllers()
    {
        // Builds a new list on each call. Order follows activePaintManagers with null or
        // uninitialized entries dropped, so a list index can differ from a part's positional
        // index.
        var all = new List<ILayersController>();
        if (paintEngine == null) return all;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.LayersController != null)
                all.Add(pm.LayersController);
        }
        return all;
    }

    /// Runs <paramref name="action"/> on every controller that has the
    /// layer, so all layer stacks stay in lockstep.
    private void ForEachControllerWithLayer(int index, System.Action<ILayersController> action)
    {
        foreach (var c in GetControllers())
        {
            // Stacks too short for the index are skipped silently instead of throwing.
            if (c.Layers == null || index < 0 || index >= c.Layers.Count) continue;
            action(c);
        }
    }

    /// Whether the submesh at this position is hidden via the panel.
    public bool IsPositionalSubmeshHidden(int positional)
    {
        var sv = paintEngine != null ? paintEngine.submeshVisibility : null;
        // False when there is no engine or no visibility tracker.
        return sv != null && sv.IsSubmeshHidden(positional);
    }

    /// As ForEachControllerWithLayer but over visible parts only.
    private void ForEachVisibleControllerWithLayer(int index, System.Action<int, ILayersController> action)
    {
        if (paintEngine == null) return;
        // Iterates by position so the action receives the part's index in activePaintManagers, not
        // its index in GetControllers.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (IsPositionalSubmeshHidden(i)) continue;
            var c = pm.LayersController;
            if (c.Layers == null || index < 0 || index >= c.Layers.Count) continue;
            action(i, c);
        }
    }

    // ------------------------------------------------------------------
    // Queries
    // ------------------------------------------------------------------

    public bool HasLayers()
    {
        // Every query reads controller 0, which is the primary; other parts are assumed to match
        // it.
        var cs = GetControllers();
        return cs.Count > 0 && cs[0].Layers != null && cs[0].Layers.Count > 0;
    }

    public int GetLayerCount()
    {
        if (!HasLayers()) return 0;
        return GetControllers()[0].Layers.Count;
    }

    public int GetActiveLayerIndex()
    {
        if (!HasLayers()) return -1;
        return GetControllers()[0].ActiveLayerIndex;
    }

    public string GetLayerName(int index)
    {
        if (!IsValidIndex(index)) return "";
        return GetControllers()[0].Layers[index].Name;
    }

    public bool IsLayerVisible(int index)
    {
        if (!IsValidIndex(index)) return false;
        return GetControllers()[0].Layers[index].Enabled;
    }

    public bool CanRemoveLayer()
    {
        if (!HasLayers()) return false;
        return GetControllers()[0].CanRemoveLayer;
    }

    public bool CanMergeDown(int index)
    {
        // Index 0 has nothing below it. Both the layer and the one beneath must be enabled,
        // checked on the primary only.
        if (!IsValidIndex(index) || index == 0) return false;
        var ctl = GetControllers()[0];
        return ctl.Layers[index].Enabled && ctl.Layers[index - 1].Enabled;
    }

    // ------------------------------------------------------------------
    // Layer Actions
    // ------------------------------------------------------------------

    private bool IsValidIndex(int index)
    {
        // Bounds are checked against the primary only; per-part calls re-check their own stack
        // length.
        return HasLayers() && index >= 0 && index < GetLayerCount();
    }

    public float GetLayerOpacity(int index)
    {
        // An invalid index reads as fully opaque.
        if (!IsValidIndex(index)) return 1f;
        return GetControllers()[0].Layers[index].Opacity;
    }

    /// <summary>
    /// Returns an XDPaint layer object for use as a tag or opacity key.
    /// Returned value is an ILayer instance.
    /// </summary>
    public object GetLayerHandle(int index)
    {
        if (!IsValidIndex(index)) return null;
        return GetControllers()[0].Layers[index];
    }

    /// <summary>Whether the controller belongs to one of the active
    /// paint managers.</summary>
    public bool IsColorStackController(XDPaint.Core.Layers.ILayersController c)
    {
        // Compares by reference against the controller of each initialized active manager.
        if (c == null || paintEngine == null) return false;
        foreach (var p in paintEngine.activePaintManagers)
            if (p != null && p.Initialized && p.LayersController == c) return true;
        return false;
    }

    public object GetLayerHandleFast(int index)
    {
        if (paintEngine == null || index < 0) return null;
        // Avoids building a list: the loop returns at the first initialized manager, which is the
        // same primary GetControllers would pick.
        foreach (var p in paintEngine.activePaintManagers)
        {
            if (p == null || !p.Initialized || p.LayersController == null) continue;
            var layers = p.LayersController.Layers;
            return layers == null || index >= layers.Count ? null : (object)layers[index];
        }
        return null;
    }

    public int IndexOfLayer(object handle)
    {
        if (handle == null || !HasLayers()) return -1;
        var ctl = GetControllers()[0];
        for (int i = 0; i < ctl.Layers.Count; i++)
        {
            // Reference comparison, so a layer object from a non-primary part's controller yields
            // -1.
            if (ReferenceEquals(ctl.Layers[i], handle)) return i;
        }
        return -1;
    }

    /// <summary>Render texture of the given paint manager's active layer.</summary>
    public RenderTexture GetActiveLayerRenderTexture(XDPaint.PaintManager pm)
    {
        var layer = GetActiveLayer(pm);
        return layer == null ? null : layer.RenderTexture;
    }

    public object GetActiveLayerHandle(XDPaint.PaintManager pm)
    {
        return GetActiveLayer(pm);
    }

    private ILayer GetActiveLayer(XDPaint.PaintManager pm)
    {
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;
        var ctl = pm.LayersController;
        if (ctl.Layers == null) return null;
        int index = ctl.ActiveLayerIndex;
        // Covers an active index of -1 as well as one past the end.
        if (index < 0 || index >= ctl.Layers.Count) return null;
        return ctl.Layers[index];
    }

    public void AddLayer()
    {
        if (!HasLayers()) return;
        // Aborts before any controller changes when the engine reports no room.
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(-1, "a new layer")) return;
        // The name uses the count before adding. Example: with base and Layer 1, the new layer is
        // "Layer 2".
        string name = "Layer " + GetLayerCount();
        // Added on every controller regardless of visibility, so all stacks grow together.
        foreach (var c in GetControllers()) c.AddNewLayer(name);
        RaiseChanged();
    }

    public void RemoveLayer(int index)
    {
        // Whether removal is allowed is asked of the primary only.
        if (!IsValidIndex(index) || !CanRemoveLayer()) return;
        ForEachControllerWithLayer(index, c => c.RemoveLayer(index));
        RaiseChanged();
    }

    /// Makes a layer active on every controller so all pms keep the same
    /// active layer.
    public void SetActiveLayer(int index)
    {
        if (!IsValidIndex(index)) return;
        ForEachControllerWithLayer(index, c => c.SetActiveLayer(index));
        RaiseChanged();
    }

    /// <summary>Active layer switch without raising OnLayersChanged.</summary>
    public void SetActiveLayerNoEvent(int index)
    {
        if (!IsValidIndex(index)) return;
        // Only primary's switch and layer-changed handlers honor the flag, so this call raises no
        // OnLayersChanged.
        suppressLayerChangedEvent = true;
        ForEachControllerWithLayer(index, c => c.SetActiveLayer(index));
        suppressLayerChangedEvent = false;
    }

    public void ToggleVisibility(int index)
    {
        if (!IsValidIndex(index)) return;
        ToggleVisibilityNoEvent(index);
        RaiseChanged();
    }

    /// <summary>
    /// Toggles without notifying listeners. Returns the state now in effect.
    /// </summary>
    public bool ToggleVisibilityNoEvent(int index)
    {
        // An invalid index changes nothing and reports false through IsLayerVisible.
        if (!IsValidIndex(index)) return IsLayerVisible(index);
        bool newState = !IsLayerVisible(index);

        // The previous flag value is kept so a caller that already suppressed events stays
        // suppressed.
        bool wasSuppressed = suppressLayerChangedEvent;
        suppressLayerChangedEvent = true;
        // Optionally keep visibility changes out of the undo history.
        System.Collections.Generic.List<StatesController> pausedUntilFinish = null;
        // Pausing happens only when undo settings ask for it; otherwise pausedUntilFinish stays
        // null and is passed to Resume unchanged.
        if (paintEngine != null && paintEngine.undoSettings != null
            && paintEngine.undoSettings.layerVisibilityOutOfUndo)
            pausedUntilFinish = paintEngine.PauseUndoRecording();
        try
        {
            // The new state comes from the primary's value and is applied to every part, so any
            // part that differed is forced to match.
            ForEachControllerWithLayer(index, c => c.Layers[index].Enabled = newState);
        }
        finally
        {
            suppressLayerChangedEvent = wasSuppressed;
            if (paintEngine != null)
                paintEngine.ResumeUndoRecording(pausedUntilFinish);
        }

        // Marks project layer state dirty and re-renders even though listeners were not notified.
        NoteVisibilityChanged();
        RenderAll();
        return newState;
    }


    public void NoteVisibilityChanged()
    {
        if (projectManager != null)
            projectManager.MarkLayerStateDirty();
    }

    public void RenameLayer(int index, string newName)
    {
        // Null or empty names are ignored.
        if (!IsValidIndex(index) || string.IsNullOrEmpty(newName)) return;
        ForEachControllerWithLayer(index, c => c.Layers[index].Name = newName);
        RaiseChanged();
    }

    public void DuplicateLayer(int index)
    {
        if (!IsValidIndex(index)) return;
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(-1, "a layer copy")) return;
        // The copy's name comes from the primary's layer name.
        string copyName = GetLayerName(index) + " copy";
        // Groups all parts' copies into one undo step.
        if (paintEngine != null)
            paintEngine.BeginUndoGroup(true);
        ForEachControllerWithLayer(index, c =>
        {
            var source = c.Layers[index];
            // The source is made active on each controller before the copy is added from its
            // texture. Opacity and blend mode are copied, but enabled state is not.
            c.SetActiveLayer(index);
            var copy = c.AddNewLayer(copyName, source.RenderTexture);
            copy.Opacity = source.Opacity;
            copy.BlendingMode = source.BlendingMode;
        });
        if (paintEngine != null)
            paintEngine.EndUndoGroup(true);
        RaiseChanged();
    }

    public void MergeDown(int index)
    {
        if (!CanMergeDown(index) || paintEngine == null) return;
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            var pm = paintEngine.activePaintManagers[pmIdx];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            var ctl = pm.LayersController;
            if (ctl.Layers == null || index < 0 || index >= ctl.Layers.Count) continue;
            // Layer directly beneath the one being merged; its texture is the one guarded by the
            // mask snapshot.
            var lowerLayer = (index >= 1 && index - 1 < ctl.Layers.Count)
                ? ctl.Layers[index - 1] : null;
            if (lowerLayer == null) continue;
            var lowerRT = lowerLayer.RenderTexture;
            // Guard the lower layer's paint mask around the merge so it
            // can't bleed painted pixels outside the paintable area.
            var maskSnap = BeginTapeGuard(lowerRT);
            bool hadSnap = maskSnap != null;
            // The upper layer is made active first, because MergeLayers is called on the
            // controller without an index.
            ctl.SetActiveLayer(index);
            ctl.MergeLayers();
            // Restores masked pixels by the part's position in activePaintManagers and releases
            // the snapshot.
            EndTapeGuardByIndex(pmIdx, maskSnap, lowerRT);
            // After a restore, the lower layer's state is saved and the part re-rendered so the
            // restored pixels are recorded.
            if (hadSnap)
            {
                lowerLayer.SaveState();
                pm.Render();
            }
        }
        RaiseChanged();
    }

    /// <summary>
    /// Moves a layer one position up in the stack.
    /// </summary>
    public void MoveUp(int index)
    {
        // The top layer cannot move up. Example: with 3 layers, index 2 is rejected and index 1
        // moves to 2.
        if (!IsValidIndex(index) || index >= GetLayerCount() - 1) return;
        ForEachControllerWithLayer(index, c => c.SetLayerOrder(c.Layers[index], index + 1));
        RaiseChanged();
    }

    /// <summary>
    /// Moves a layer one position down in the stack.
    /// </summary>
    public void MoveDown(int index)
    {
        // The bottom layer cannot move down.
        if (!IsValidIndex(index) || index <= 0) return;
        ForEachControllerWithLayer(index, c => c.SetLayerOrder(c.Layers[index], index - 1));
        RaiseChanged();
    }

    /// <summary>
    /// Moves a layer directly to the requested visible stack index. Drag-and-
    /// drop rows use this instead of repeatedly hitting MoveUp/MoveDown.
    /// </summary>
    public void MoveLayer(int fromIndex, int toIndex)
    {
        if (!IsValidIndex(fromIndex)) return;
        // Clamps the target to the primary's range. Example: with 4 layers, toIndex 9 becomes 3
        // and -2 becomes 0.
        toIndex = Mathf.Clamp(toIndex, 0, GetLayerCount() - 1);
        if (fromIndex == toIndex) return;
        // Clamped again per controller so a shorter stack still gets a valid position.
        ForEachControllerWithLayer(fromIndex, c => c.SetLayerOrder(c.Layers[fromIndex],
            Mathf.Clamp(toIndex, 0, c.Layers.Count - 1)));
        RaiseChanged();
    }

    private RenderTexture SnapshotForMask(RenderTexture rt)
    {
        // Without an active mask, no snapshot is taken and null is returned, which turns the
        // matching end call into a no-op.
        if (paintMask == null || !paintMask.HasAnyMask || rt == null) return null;
        // A temporary texture with the layer's descriptor; the end call must release it.
        var snap = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.Blit(rt, snap);
        return snap;
    }

    private void RestoreFillMask(XDPaint.PaintManager pm, RenderTexture snap, RenderTexture rt)
    {
        if (snap == null) return;
        // The snapshot is released even when no mask component is assigned.
        if (paintMask != null) paintMask.RestoreMaskedLayer(pm, snap, rt);
        RenderTexture.ReleaseTemporary(snap);
    }

    /// <summary>Guard a stroke or clear: snapshot the layer now, so any
    /// pixel the active mask excludes can be restored afterwards. Pair with
    /// EndTapeGuard.</summary>
    public RenderTexture BeginTapeGuard(RenderTexture rt)
    {
        return SnapshotForMask(rt);
    }

    public void EndTapeGuard(XDPaint.PaintManager pm, RenderTexture snap, RenderTexture rt)
    {
        RestoreFillMask(pm, snap, rt);
    }

    /// <summary>Guard bracket that resolves the part by its controller
    /// index instead of the paint manager.</summary>
    public void EndTapeGuardByIndex(int positional, RenderTexture snap, RenderTexture rt)
    {
        if (snap == null) return;
        // Resolves the part by its position instead of its paint manager, then always releases the
        // temporary snapshot.
        if (paintMask != null) paintMask.RestoreMaskedLayerByIndex(positional, snap, rt);
        RenderTexture.ReleaseTemporary(snap);
    }

    // ------------------------------------------------------------------
    // Fills
    // ------------------------------------------------------------------

    /// <summary>
    /// Fills every visible part's copy of a layer with one color.
    /// Transparent parts get the transparent alpha, unless the fill is
    /// routed to the mask.
    /// </summary>
    public void FillLayer(int index, Color rgb, ModelOpacityController opacity, float transparentAlpha)
    {
        if (paintEngine == null || !IsValidIndex(index)) return;
        // Example: transparentAlpha 1.4 becomes 1 and -0.2 becomes 0.
        float alpha = Mathf.Clamp01(transparentAlpha);
        // Paired with EndMaskFill after the loop, so every part's fill is written between them.
        BeginMaskFill();
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            var pm = paintEngine.activePaintManagers[pmIdx];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // Hidden parts and parts the engine blocks from painting keep their content.
            if (IsPositionalSubmeshHidden(pmIdx) || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            var ctl = pm.LayersController;
            // Parts whose stack lacks this index are skipped.
            if (ctl.Layers == null || index >= ctl.Layers.Count) continue;
            var layer = ctl.Layers[index];
            if (layer == null || layer.RenderTexture == null) continue;
            bool transparent = opacity != null && opacity.IsSubmeshTransparent(pmIdx);
            bool toMask = FillRoutesToMask(pmIdx, transparent, alpha);
            // Example: rgb (1,0,0) with alpha 0.3 gives (1,0,0,0.3) on a transparent part that is
            // not routed to the mask. Opaque parts and mask-routed parts get alpha 1.
            var color = new Color(rgb.r, rgb.g, rgb.b, transparent && !toMask ? alpha : 1f);
            var rt = layer.RenderTexture;
            // Touch before the write and CommitLayer after it bracket the direct texture clear.
            FillWrite().Touch(pm, rt);
            FillRenderTexture(rt, color);
            FillWrite().CommitLayer(pm, layer, null, 0);
            // When routed to the mask, the layer stays fully opaque and the alpha is written to
            // the mask instead.
            if (toMask)
                WriteFullFillToMask(pmIdx, alpha);
        }
        EndMaskFill();
        RenderAll();
        RaiseChanged();
    }

    /// <summary>Clears the active layer of one part.</summary>
    public void ClearActiveLayerForSubmesh(int positional)
    {
        if (paintEngine == null) return;
        if (IsPositionalSubmeshHidden(positional)) return;
        // Resolves the part by position and clears that part's own active layer, not the primary's
        // active index.
        var pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return;
        var layer = pm.LayersController.ActiveLayer;
        if (layer == null || layer.RenderTexture == null) return;
        // Only visibility is checked here, not paint blocking. The state is saved directly rather
        // than through FillWrite.
        FillRenderTexture(layer.RenderTexture, Color.clear);
        layer.SaveState();
        pm.Render();
        RenderAll();
        RaiseChanged();
    }

    public void ClearActiveLayerAllSubmeshes()
    {
        // The parameterless form also clears channel members.
        ClearActiveLayerAllSubmeshes(true);
    }

    /// <summary>Clears the active layer on every visible, paintable part.</summary>
    public void ClearActiveLayerAllSubmeshes(bool withChannelMembers)
    {
        if (paintEngine == null) return;
        // The primary's active index is applied to every part, even if a part's own active layer
        // differs.
        int active = GetActiveLayerIndex();
        if (!IsValidIndex(active)) return;
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            var pm = paintEngine.activePaintManagers[pmIdx];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // Hidden or paint-blocked parts keep their content.
            if (IsPositionalSubmeshHidden(pmIdx) || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            var ctl = pm.LayersController;
            if (ctl.Layers == null || active >= ctl.Layers.Count) continue;
            var layer = ctl.Layers[active];
            if (layer == null || layer.RenderTexture == null) continue;
            var rt = layer.RenderTexture;
            FillWrite().Touch(pm, rt);
            FillRenderTexture(rt, Color.clear);
            FillWrite().CommitLayer(pm, layer, null, 0);
            // When requested, the channel member layers tied to this layer are cleared for the
            // same part as well.
            if (withChannelMembers)
                ClearChannelMembersOfLayer(pm, pmIdx, active);
        }
        RenderAll();
        RaiseChanged();
    }
}
