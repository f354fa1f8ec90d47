using System;
using System.Collections.Generic;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using JalnoNor.PBR;
using UnityEngine;

// Owns the layer STACK of each per-channel PaintManager (one stack per channel,
// the channel is the atomic unit). Layers ride on PaintManager.LayersController,
// which composites its layers into the result texture every Render().
//
// This is the stack CONTROL surface. The UI reads it via the accessors here:
// layer count, order, name, visibility, opacity.
public class ChannelLayerManager : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    public const string ImportedLayerName = "Imported";

    // The non-albedo channels.
    public static readonly PaintChannel[] AllChannels = new PaintChannel[]
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive,
    };

    // Fires when a channel's layer stack changes (add / remove / reorder), so
    // UI (the layer panel) can refresh.
    public event Action<int, PaintChannel> OnChannelLayersChanged;

    // ----- manager resolution -----

    public PaintManager AlbedoManagerFor(int positional)
    {
        // A negative positional is refused here, so callers can pass -1 for "no model selected"
        // and get null instead of an engine lookup.
        if (paintEngine == null || positional < 0) return null;
        return paintEngine.GetPaintManagerByIndex(positional);
    }

    // The manager owning a channel's layer stack (albedo for channel 0,
    // the channel's sibling manager for Normal/Metallic/Rough/AO/Height/Emissive).
    public PaintManager ManagerFor(int positional, PaintChannel ch)
    {
        PaintManager albedo = AlbedoManagerFor(positional);
        // An uninitialised albedo manager yields null for every channel, since its sibling channel
        // managers are resolved through it.
        if (albedo == null || !albedo.Initialized) return null;
        if (ch == PaintChannel.Albedo) return albedo;
        return paintEngine.ChannelManagerFor(albedo, ch);
    }

    ILayersController ControllerFor(int positional, PaintChannel ch)
    {
        PaintManager pm = ManagerFor(positional, ch);
        if (pm == null || !pm.Initialized) return null;
        return pm.LayersController;
    }

    // ----- query (UI accessors) -----

    public bool HasStack(int positional, PaintChannel ch)
    {
        ILayersController c = ControllerFor(positional, ch);
        // True only when the stack has at least one layer; a live controller with an empty stack
        // counts as no stack.
        return c != null && c.Layers != null && c.Layers.Count > 0;
    }

    public int GetLayerCount(int positional, PaintChannel ch)
    {
        ILayersController c = ControllerFor(positional, ch);
        return (c != null && c.Layers != null) ? c.Layers.Count : 0;
    }

    public int GetActiveLayerIndex(int positional, PaintChannel ch)
    {
        ILayersController c = ControllerFor(positional, ch);
        return c != null ? c.ActiveLayerIndex : -1;
    }

    public string GetLayerName(int positional, PaintChannel ch, int index)
    {
        // Out-of-range reads return neutral defaults (empty name, hidden, opacity 1) rather than
        // throwing, so a stale UI row index is harmless.
        if (!IsValidIndex(positional, ch, index)) return "";
        return ControllerFor(positional, ch).Layers[index].Name;
    }

    public bool IsLayerVisible(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        return ControllerFor(positional, ch).Layers[index].Enabled;
    }

    public float GetLayerOpacity(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return 1f;
        return ControllerFor(positional, ch).Layers[index].Opacity;
    }

    // When set, the base layer holding the imported map cannot be removed.
    public bool protectImportedBaseLayer = true;

    public bool IsImportedBaseLayer(int positional, PaintChannel ch, int index)
    {
        // Only index 0 can be the imported base layer; a layer named "Imported" higher in the
        // stack is not protected.
        if (index != 0) return false;
        if (!IsValidIndex(positional, ch, index)) return false;
        return ControllerFor(positional, ch).Layers[0].Name == ImportedLayerName;
    }

    public bool CanRemoveLayer(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        // The controller's own refusal (e.g. on its last layer) is checked before the
        // imported-base rule, so both must allow removal.
        if (!ControllerFor(positional, ch).CanRemoveLayer) return false;
        if (protectImportedBaseLayer && IsImportedBaseLayer(positional, ch, index)) return false;
        return true;
    }

    // The live ILayer handle for an index (null if OOB). Used by the UI to
    // re-resolve a cached row index to a handle across a reorder/remove between
    // refresh ticks.
    public object GetLayerHandle(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return null;
        return ControllerFor(positional, ch).Layers[index];
    }

    // Current index of a layer by handle (-1 if missing). Companion to GetLayerHandle.
    public int IndexOfLayer(int positional, PaintChannel ch, object handle)
    {
        ILayersController c = ControllerFor(positional, ch);
        // Handles are compared by reference, so a layer removed and re-added is a different handle
        // and yields -1.
        if (handle == null || c == null || c.Layers == null) return -1;
        for (int i = 0; i < c.Layers.Count; i++)
            if ((object)c.Layers[i] == handle) return i;
        return -1;
    }

    public bool IsValidIndex(int positional, PaintChannel ch, int index)
    {
        ILayersController c = ControllerFor(positional, ch);
        return c != null && c.Layers != null
            && index >= 0 && index < c.Layers.Count;
    }

    // ----- mutate -----

    // Adds a fresh paint layer above the current stack and returns the new
    // active layer index (-1 when refused).
    public int AddLayer(int positional, PaintChannel ch)
    {
        ILayersController c = ControllerFor(positional, ch);
        if (c == null || c.Layers == null) return -1;
        // Gate on the engine's shared layer budget.
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(positional, "a new " + DisplayName(ch) + " layer"))
            return -1;
        // The default name uses the count before the add, e.g. a stack of 2 gives "Normal 2" for
        // the third layer.
        c.AddNewLayer(DisplayName(ch) + " " + c.Layers.Count);
        Recomposite(positional, ch);
        Raise(positional, ch);
        return c.ActiveLayerIndex;
    }

    public int AddImageLayerUndoable(int positional, PaintChannel ch, string name, Texture texture)
    {
        return AddImageLayerUndoable(positional, ch, name, texture, false);
    }

    // With honorTape, the texture is first passed through the tape mask.
    public int AddImageLayerUndoable(int positional, PaintChannel ch, string name, Texture texture, bool honorTape)
    {
        if (texture == null) return -1;
        // Non-destructive mask: when this channel has tape, composite its ORIGINAL
        // content onto a temp first, so taped call sites honour the mask.
        // The original `texture` is untouched.
        RenderTexture taped = honorTape ? TapedCopy(positional, texture) : null;
        if (taped != null) texture = taped;
        try { return AddImageLayerCore(positional, ch, name, texture); }
        finally
        {
            if (taped != null) RenderTexture.ReleaseTemporary(taped);
        }
    }

    int AddImageLayerCore(int positional, PaintChannel ch, string name, Texture texture)
    {
        ILayersController c = ControllerFor(positional, ch);
        if (c == null || c.Layers == null) return -1;
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(positional, "a new " + DisplayName(ch) + " layer"))
            return -1;

        // Group the add and the reorder into one undo step.
        PaintManager pm = ManagerFor(positional, ch);
        // Grouping must be closed on every path after being opened; AddNewLayer and SetLayerOrder
        // sit between Enable and Disable so one undo reverts both.
        if (pm != null && pm.StatesController != null) pm.StatesController.EnableGrouping(true);
        ILayer added = c.AddNewLayer(name, texture);
        // Moves the new layer to the top (last index), since the stack composites bottom-up from
        // index 0.
        if (added != null) c.SetLayerOrder(added, c.Layers.Count - 1);
        if (pm != null && pm.StatesController != null) pm.StatesController.DisableGrouping(true);
        Recomposite(positional, ch);
        Raise(positional, ch);
        // The index is re-resolved by handle because the reorder may have moved the layer away
        // from where AddNewLayer put it.
        return added != null ? IndexOfLayer(positional, ch, added) : -1;
    }

    // Returns the live LayerManager (caching the scene lookup) for tape queries, or
    // null when no scene LayerManager is present.
    LayerManager TapeLayerManager()
    {
        // FindObjectOfType runs again on every call while no LayerManager exists in the scene,
        // since only a found one is cached.
        if (layerManager == null) layerManager = UnityEngine.Object.FindObjectOfType<LayerManager>();
        return layerManager;
    }

    // If tape is active, returns a temp RenderTexture holding `texture` with the
    // masked areas reverted to a blank baseline. Caller must ReleaseTemporary.
    // Null when there's no tape.
    RenderTexture TapedCopy(int positional, Texture texture)
    {
        LayerManager lm = TapeLayerManager();
        PaintMask mask = lm != null ? lm.paintMask : null;
        if (mask == null || !mask.HasAnyMask) return null;

        // Sized to the source texture, so the masked copy keeps the original resolution whatever
        // the channel RT size is.
        RenderTexture clone = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(texture, clone); // texture -> clone (any type; ARGB32 has full alpha)
        RenderTexture undoSnap = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        // RenderTexture.active is saved and restored around the clear so the caller's active
        // target is unchanged.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = undoSnap;
        // Masked areas are reverted to this transparent black baseline, not to the layer's
        // previous content.
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f)); // baseline undo state = blank
        RenderTexture.active = prev;
        mask.RestoreMaskedLayerByIndex(positional, undoSnap, clone); // clone = mask-reverted
        RenderTexture.ReleaseTemporary(undoSnap); // clone keeps the final result
        return clone;
    }

    public bool RemoveLayer(int positional, PaintChannel ch, int index)
    {
        if (!CanRemoveLayer(positional, ch, index)) return false;
        ControllerFor(positional, ch).RemoveLayer(index);
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    public void SetActiveLayer(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        ControllerFor(positional, ch).SetActiveLayer(index);
        Raise(positional, ch);
    }

    public void ToggleVisibility(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        ILayersController c = ControllerFor(positional, ch);
        ILayer l = c.Layers[index];
        // Only hiding is guarded; showing a hidden layer is always allowed, so the controller can
        // keep a minimum number of visible layers.
        if (l.Enabled && !c.CanDisableLayer) return; // min-visible guard
        // Optionally keep visibility toggles out of the undo history.
        System.Collections.Generic.List<XDPaint.States.StatesController> pausedHandles = null;
        if (paintEngine != null && paintEngine.undoSettings != null &&
            paintEngine.undoSettings.layerVisibilityOutOfUndo)
            pausedHandles = paintEngine.PauseUndoRecording();
        // Resume runs in finally so a throwing setter cannot leave undo recording paused; a null
        // handle list is passed through when nothing was paused.
        try { l.Enabled = !l.Enabled; }
        finally
        {
            if (paintEngine != null) paintEngine.ResumeUndoRecording(pausedHandles);
        }
        Recomposite(positional, ch);
        Raise(positional, ch);
    }

    public void RenameLayer(int positional, PaintChannel ch, int index, string newName)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        if (string.IsNullOrEmpty(newName)) return;
        ControllerFor(positional, ch).Layers[index].Name = newName;
        Raise(positional, ch);
    }

    public void MoveLayer(int positional, PaintChannel ch, int fromIndex, int toIndex)
    {
        if (!IsValidIndex(positional, ch, fromIndex)) return;
        if (!IsValidIndex(positional, ch, toIndex)) return;
        // Equal indices are a no-op, which also keeps MoveUp at the top and MoveDown at the bottom
        // from recompositing, since the out-of-range target fails validation first.
        if (fromIndex == toIndex) return;
        ILayersController c = ControllerFor(positional, ch);
        c.SetLayerOrder(c.Layers[fromIndex], toIndex);
        Recomposite(positional, ch);
        Raise(positional, ch);
    }

    public void MoveUp(int positional, PaintChannel ch, int index) { MoveLayer(positional, ch, index, index + 1); }
    public void MoveDown(int positional, PaintChannel ch, int index) { MoveLayer(positional, ch, index, index - 1); }

    public void SetLayerOpacity(int positional, PaintChannel ch, int index, float value)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        // Opacity is clamped to 0..1, e.g. 1.3 becomes 1. No Raise here, so a slider drag does not
        // rebuild the layer panel every frame.
        ControllerFor(positional, ch).Layers[index].Opacity = Mathf.Clamp01(value);
        Recomposite(positional, ch);
    }

    // Slider-drag undo grouping: the whole drag folds into ONE undo step.
    // EndUndoGroup ends a STILL-OPEN step at drag start, then Begin/End re-bound the drag.
    public void BeginOpacityDrag()
    {
        if (paintEngine == null) return;
        // Closing first means a drag never merges into an undo step that was left open before it.
        paintEngine.EndUndoGroup(false);
        paintEngine.BeginUndoGroup(false);
    }
    public void EndOpacityDrag()
    {
        if (paintEngine == null) return;
        paintEngine.EndUndoGroup(false);
    }

    // Erases a layer: clears its RenderTexture to the channel's blank colour
    // and recomposites. Only clears the given layer's RT.
    public bool ClearLayer(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        RenderTexture rt = ControllerFor(positional, ch).Layers[index].RenderTexture;
        if (rt == null) return false;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Only colour is cleared (depth untouched) and the blank colour differs per channel, so a
        // cleared normal layer is not plain black.
        GL.Clear(false, true, PaintEngine.GetChannelBlankColor(ch));
        RenderTexture.active = prev;
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    // The live RenderTexture backing a layer (null if OOB).
    public RenderTexture GetLayerRenderTexture(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return null;
        return ControllerFor(positional, ch).Layers[index].RenderTexture;
    }

    // Sets `texture` on a layer and RECOMPOSITES so the result is not stale.
    // Returns false if OOB/null.
    public bool SetLayerTexture(int positional, PaintChannel ch, int index, Texture texture)
    {
        if (texture == null || !IsValidIndex(positional, ch, index)) return false;
        // The layer texture is replaced directly; unlike OverwriteLayerUndoable no undo state is
        // saved and no change event is raised.
        ControllerFor(positional, ch).SetLayerTexture(index, texture);
        Recomposite(positional, ch);
        return true;
    }

    // Index of the layer whose Name matches, or -1. Used for name-keyed multi-slot
    // save/load.
    public int FindLayerByName(int positional, PaintChannel ch, string name)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        ILayersController c = ControllerFor(positional, ch);
        if (c == null || c.Layers == null) return -1;
        for (int i = 0; i < c.Layers.Count; i++)
            if (c.Layers[i] != null && c.Layers[i].Name == name) return i;
        return -1;
    }

    // Undoable OVERWRITE of an existing layer's RT -- the single-texture counterpart
    // of AddImageLayerUndoable for load-from-disk replacement: no new layer, no
    // count change. Tape-aware like AddImageLayerUndoable. Returns false on a bad slot.
    public bool OverwriteLayerUndoable(int positional, PaintChannel ch, int index, Texture texture)
    {
        return OverwriteLayerUndoable(positional, ch, index, texture, false);
    }

    public bool OverwriteLayerUndoable(int positional, PaintChannel ch, int index, Texture texture, bool honorTape)
    {
        if (texture == null || !IsValidIndex(positional, ch, index)) return false;
        ILayer target = ControllerFor(positional, ch).Layers[index];
        if (target == null || target.RenderTexture == null) return false;

        LayerManager lm = honorTape ? TapeLayerManager() : null;
        // The guard snapshot is taken before the blit so the masked areas can be restored from
        // pre-overwrite content afterwards.
        RenderTexture maskedRT = lm != null ? lm.BeginTapeGuard(target.RenderTexture) : null;
        Graphics.Blit(texture, target.RenderTexture);
        if (lm != null) lm.EndTapeGuardByIndex(positional, maskedRT, target.RenderTexture);

        // Record the new content as an undo state.
        target.SaveState();
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    // Adds blank layers until the stack reaches `depth`. Returns false if the
    // stack could not reach `depth`. Used by the multi-slot load.
    public bool EnsureStackDepth(int positional, PaintChannel ch, int depth)
    {
        ILayersController c = ControllerFor(positional, ch);
        if (c == null || c.Layers == null) return false;
        int guard = 0;
        while (c.Layers.Count < depth && guard++ < 256) c.AddNewLayer(DisplayName(ch) + " " + c.Layers.Count);
        return c.Layers.Count >= depth;
    }

    // ----- composite -----

    // Re-composites one channel stack into its result RenderTexture and (for the
    // non-albedo channels) re-binds that result on the albedo manager's material.
    public void Recomposite(int positional, PaintChannel ch)
    {
        PaintManager pm = ManagerFor(positional, ch);
        if (pm == null || !pm.Initialized) return;
        // Render composites the layers first; the bind below must come after so the material sees
        // the updated result.
        pm.Render(); // composite layers -> result texture
        if (ch == PaintChannel.Albedo) return;
        PaintManager albedo = AlbedoManagerFor(positional);
        if (albedo != null) paintEngine.BindChannelTexture(albedo, ch);
    }

    public void RecompositeAll(int positional)
    {
        // Albedo is not in AllChannels, so this never recomposites the albedo stack.
        foreach (PaintChannel ch in AllChannels) Recomposite(positional, ch);
    }

    void Raise(int positional, PaintChannel ch)
    {
        if (OnChannelLayersChanged != null) OnChannelLayersChanged(positional, ch);
    }

    // ----- canonical channel naming -----

    // The token scheme for per-channel data. Lowercase, stable forever.
    public static string ChannelToken(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "albedo";
            case PaintChannel.Normal:   return "normal";
            case PaintChannel.Metallic: return "metallic";
            case PaintChannel.Rough:    return "rough";
            case PaintChannel.AO:       return "ao";
            case PaintChannel.Height:   return "height";
            case PaintChannel.Emissive: return "emissive";
        }
        // Tokens are stored data; changing one breaks loading of anything saved with the old
        // token.
        return "unknown";
    }

    // Inverse of ChannelToken. Returns false on an unknown token so an
    // unknown slot can be skipped rather than crash.
    public static bool TryParseChannelToken(string token, out PaintChannel ch)
    {
        foreach (PaintChannel c in AllChannels)
            if (ChannelToken(c) == token) { ch = c; return true; }
        ch = PaintChannel.Albedo;
        return token == "albedo";
    }

    public static string DisplayName(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "Albedo";
            case PaintChannel.Normal:   return "Normal";
            case PaintChannel.Metallic: return "Metallic";
            case PaintChannel.Rough:    return "Roughness";
            case PaintChannel.AO:       return "AO";
            case PaintChannel.Height:   return "Height";
            case PaintChannel.Emissive: return "Emissive";
        }
        return ch.ToString();
    }
}
