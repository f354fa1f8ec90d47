using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CW.Common;
using JalnoNor.PBR;
using PaintCore;
using PaintIn3D;
using UnityEngine;
using UnityEngine.Events;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.States;

/// <summary>Front-end for XDPaint's paint managers; exposes layer ops used by the UI.</summary>
public partial class LayerManager : MonoBehaviour
{
    /// <summary>World AABB of the whole mesh: the union of every initialized paint manager's posed mesh bounds.
    /// Empty when nothing has been imported yet.</summary>
    private Bounds ComputeModelWorldBounds()
    {
        // The first corner seeds the bounds; starting from a zero box at the origin would always
        // pull the origin into the result.
        bool any = false;
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            Mesh m = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (m == null) continue;
            Matrix4x4 lToW = pm.gameObject.transform.localToWorldMatrix;
            // Transform the 8 local-AABB corners to world space and fold them in.
            Bounds mb = m.bounds;
            Vector3 c = mb.center, ext = mb.extents;
            // sx, sy and sz each take -1 and +1, which gives the 8 corners. Transforming the
            // corners rather than the center and extents keeps the box correct under rotation.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 p = c + new Vector3(ext.x * sx, ext.y * sy, ext.z * sz);
                        Vector3 wp = lToW.MultiplyPoint3x4(p);
                        if (!any) { b = new Bounds(wp, Vector3.zero); any = true; }
                        else b.Encapsulate(wp);
                    }
        }
        // With no initialized manager this is a zero-size box at the origin.
        return b;
    }

    public void SetLayerOpacity(int index, float value)
    {
        if (!IsValidIndex(index)) return;
        value = Mathf.Clamp01(value);
        // Opacity changes come in many times during a slider drag, so the layers-changed event is
        // muted and only a re-render follows; the UI is not notified here.
        suppressLayerChangedEvent = true;
        ForEachControllerWithLayer(index, c => c.Layers[index].Opacity = value);
        suppressLayerChangedEvent = false;
        RenderAll();
    }

    /// <summary>Opens an undo group for a live slider drag.</summary>
    public void BeginOpacityDrag()
    {
        if (paintEngine == null) return;
        // Close any previous group passively, then open the drag group.
        paintEngine.EndUndoGroup(false);
        paintEngine.BeginUndoGroup(false);
    }

    /// <summary>Closes the drag group so the whole drag undoes as one entry.</summary>
    public void EndOpacityDrag()
    {
        if (paintEngine == null) return;
        paintEngine.EndUndoGroup(false);
    }

    public BlendingMode GetLayerBlendingMode(int index)
    {
        // Blend mode is read from the first controller only; every controller is taken to hold the
        // same layer stack.
        return IsValidIndex(index) ? GetControllers()[0].Layers[index].BlendingMode : BlendingMode.Normal;
    }

    public void SetLayerBlendingMode(int index, BlendingMode mode)
    {
        if (!IsValidIndex(index)) return;
        ForEachControllerWithLayer(index, c => c.Layers[index].BlendingMode = mode);
        RenderAll();
        RaiseChanged();
    }

    /// <summary>Switches the blend mode for a live preview with undo recording paused and without
    /// raising the layers-changed event.</summary>
    public void PreviewLayerBlendingMode(int index, BlendingMode mode)
    {
        if (!IsValidIndex(index) || paintEngine == null) return;
        // Recording is paused until EndLayerBlendingPreview, so preview switches never create undo
        // entries. A preview that is never ended leaves recording off on every manager.
        SetUndoRecording(false);
        suppressLayerChangedEvent = true;
        ForEachControllerWithLayer(index, c => c.Layers[index].BlendingMode = mode);
        suppressLayerChangedEvent = false;
        RenderAll();
    }

    /// <summary>Ends a blend mode preview: restores `restoreMode` on the layer and resumes undo recording.</summary>
    public void EndLayerBlendingPreview(int index, BlendingMode restoreMode)
    {
        if (paintEngine == null) return;
        if (IsValidIndex(index))
        {
            suppressLayerChangedEvent = true;
            ForEachControllerWithLayer(index, c => c.Layers[index].BlendingMode = restoreMode);
            suppressLayerChangedEvent = false;
            RenderAll();
        }
        // Recording resumes even when the index has gone out of range meanwhile, so a preview can
        // always be closed.
        SetUndoRecording(true);
    }

    /// <summary>Enables or disables the states controller on every initialized manager.</summary>
    private void SetUndoRecording(bool enabled)
    {
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
            if (enabled) pm.StatesController.Enable();
            else pm.StatesController.Disable();
        }
    }

    public RenderTexture GetLayerRenderTexture(int index)
    {
        if (!HasLayers() || !IsValidIndex(index)) return null;
        ILayersController c0 = GetControllers()[0];
        return index < c0.Layers.Count ? c0.Layers[index].RenderTexture : null;
    }

    /// <summary>Finds the generator layer named `name`, or -1. `prefer` is returned when that index holds a
    /// matching name; otherwise the last matching layer wins.</summary>
    public int FindGeneratorLayer(string name, int prefer)
    {
        if (!HasLayers() || string.IsNullOrEmpty(name)) return -1;
        string want = name.Trim();
        int count = GetLayerCount();
        // The preferred index wins only when it still holds a matching name; otherwise the search
        // runs from the top so the newest duplicate is found.
        if (prefer >= 0 && prefer < count && NameMatches(GetLayerName(prefer), want)) return prefer;
        for (int i = count - 1; i >= 0; i--)
            if (NameMatches(GetLayerName(i), want)) return i;
        return -1;
    }

    /// <summary>Case-insensitive match after trimming the layer name; a null name never matches.</summary>
    private static bool NameMatches(string have, string want)
        => have != null && string.Equals(have.Trim(), want, StringComparison.OrdinalIgnoreCase);

    /// <summary>Finds the index of the first layer with the given exact name, or -1.</summary>
    public int FindLayerByName(string name)
    {
        if (!HasLayers()) return -1;
        ILayersController c = GetControllers()[0];
        for (int i = 0; i < c.Layers.Count; i++)
            if (c.Layers[i].Name == name) return i;
        return -1;
    }

    /// <summary>Adds a new layer filled with `texture` to EVERY initialized paint manager, without grouping
    /// it into one undo entry, and makes it active. Returns the new layer's index, or -1 on failure.</summary>
    public int AddLayerWithTexture(string name, Texture texture, bool multiplyBlend)
    {
        if (!HasLayers() || texture == null || paintEngine == null) return -1;

        // Refuse to create a new layer when there is no room for it; nothing is added yet.
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(-1, "a new layer")) return -1;

        int added = -1;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            ILayersController ctrl = pm.LayersController;
            ILayer l = ctrl.AddNewLayer(name);
            if (multiplyBlend) l.BlendingMode = BlendingMode.Multiply;
            if (l.RenderTexture != null)
            {
                // The tape guard wraps each blit so taped areas keep their old pixels; Begin and
                // End must stay paired around the write.
                RenderTexture prev = BeginTapeGuard(l.RenderTexture);
                Graphics.Blit(texture, l.RenderTexture);
                EndTapeGuardByIndex(p, prev, l.RenderTexture);
            }
            // Moving the new layer to the last slot puts it on top, so its index is the same on
            // every controller.
            ctrl.SetLayerOrder(l, ctrl.Layers.Count - 1);
            if (added < 0) added = ctrl.Layers.Count - 1;
        }

        // The index is the new layer's top slot, so a layer that already had this name is never
        // returned in place of the new one.
        if (added >= 0) SetActiveLayer(added);
        RenderAll();
        RaiseChanged();
        return added;
    }

    /// <summary>Adds an image layer to every visible submesh, each add wrapped in its manager's undo grouping
    /// so undo removes the whole layer as one step. Returns the new layer's index, or -1 on refusal.</summary>
    public int AddImageLayerUndoable(string name, Texture texture, bool multiplyBlend)
    {
        if (!HasLayers() || texture == null || paintEngine == null) return -1;
        // Refuse to create a new layer when there is no room for it.
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(-1, "a new layer")) return -1;

        int added = -1;
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            PaintManager pm = paintEngine.activePaintManagers[pmIdx];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // Hidden submeshes get no layer here, so their stacks can become shorter than the
            // others; index lookups elsewhere therefore check Layers.Count for each controller.
            if (IsPositionalSubmeshHidden(pmIdx)) continue;
            ILayersController ctrl = pm.LayersController;
            IStatesController states = pm.StatesController;
            // Grouping on and off around one add turns the layer creation into a single undo step
            // for this manager.
            if (states != null) states.EnableGrouping(true);
            ILayer l = ctrl.AddNewLayer(name, texture);
            if (multiplyBlend && l != null) l.BlendingMode = BlendingMode.Multiply;
            if (l != null) ctrl.SetLayerOrder(l, ctrl.Layers.Count - 1);
            if (l != null && added < 0) added = ctrl.Layers.Count - 1;
            if (states != null) states.DisableGrouping(true);
        }
        RenderAll();
        RaiseChanged();
        return added;
    }

    /// <summary>PER-SUBMESH content: like <see cref="AddImageLayerUndoable"/> but composition i gets
    /// textures[i]. Null or missing entries add a blank layer.</summary>
    public int AddImageLayerUndoablePerSubmesh(string name, IList<Texture> textures)
    {
        if (!HasLayers() || paintEngine == null || textures == null) return -1;
        if (paintEngine != null && !paintEngine.HasRoomForNewLayer(-1, "a new layer")) return -1;
        int added = -1;
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            PaintManager pm = paintEngine.activePaintManagers[pmIdx];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (IsPositionalSubmeshHidden(pmIdx)) continue;
            ILayersController ctrl = pm.LayersController;
            IStatesController states = pm.StatesController;
            if (states != null) states.EnableGrouping(true);
            // A textures list shorter than the manager list gives blank layers for the remaining
            // parts rather than an error.
            Texture tex = pmIdx < textures.Count ? textures[pmIdx] : null;
            ILayer l = tex != null ? ctrl.AddNewLayer(name, tex) : ctrl.AddNewLayer(name);
            if (l != null) ctrl.SetLayerOrder(l, ctrl.Layers.Count - 1);
            if (l != null && added < 0) added = ctrl.Layers.Count - 1;
            if (states != null) states.DisableGrouping(true);
        }
        RenderAll();
        RaiseChanged();
        return added;
    }

    /// <summary>Blits `texture` into a layer's RenderTexture on every visible controller.</summary>
    public void SetLayerTexture(int index, Texture texture)
    {
        if (!IsValidIndex(index) || texture == null) return;

        ForEachVisibleControllerWithLayer(index, (p, c) =>
        {
            ILayer layer = c.Layers[index];
            if (layer.RenderTexture == null) return;
            RenderTexture prev = BeginTapeGuard(layer.RenderTexture);
            Graphics.Blit(texture, layer.RenderTexture);
            EndTapeGuardByIndex(p, prev, layer.RenderTexture);
        });

        RenderAll();
        RaiseChanged();
    }
    /// <summary>PER-SUBMESH fill: like SetLayerTexture but composition p gets textures[p]; null or missing
    /// entries leave that composition untouched.</summary>
    public void SetLayerTexturePerSubmesh(int index, IList<Texture> textures)
    {
        if (!IsValidIndex(index) || textures == null) return;
        ForEachVisibleControllerWithLayer(index, (p, c) =>
        {
            // Null or missing entries skip that composition and keep its current pixels.
            if (p < 0 || p >= textures.Count || textures[p] == null) return;
            ILayer layer = c.Layers[index];
            if (layer.RenderTexture == null) return;
            RenderTexture prev = BeginTapeGuard(layer.RenderTexture);
            Graphics.Blit(textures[p], layer.RenderTexture);
            EndTapeGuardByIndex(p, prev, layer.RenderTexture);
        });
        RenderAll();
        RaiseChanged();
    }

    /// <summary>Blits `texture` into layer N on all visible controllers and saves each layer's state.
    /// submeshPositional < 0 writes every visible composition; submeshPositional >= 0 overwrites only that
    /// positional submesh's layer N.</summary>
    public void OverwriteLayerWithImage(int index, Texture texture) { OverwriteLayerWithImage(index, texture, -1); }

    public void OverwriteLayerWithImage(int index, Texture texture, int submeshPositional)
        => OverwriteLayerWithImage(index, texture, submeshPositional, true);
    /// <summary>honorTape gates the tape guard on this write; false blits without it.</summary>
    public void OverwriteLayerWithImage(int index, Texture texture, int submeshPositional, bool honorTape)
    {
        if (!IsValidIndex(index) || texture == null) return;
        if (submeshPositional >= 0)
        {
            // A hidden submesh never receives an overwrite.
            if (IsPositionalSubmeshHidden(submeshPositional)) return;
            ILayersController c = GetControllerByPositional(submeshPositional);
            if (c != null && c.Layers != null && index >= 0 && index < c.Layers.Count)
                BlitImageToLayer(c.Layers[index], texture, submeshPositional, honorTape);
        }
        else
        {
            ForEachVisibleControllerWithLayer(index, (p, c) => BlitImageToLayer(c.Layers[index], texture, p, honorTape));
        }
        RenderAll();
        RaiseChanged();
    }

    private void BlitImageToLayer(ILayer layer, Texture texture, int positional, bool honorTape)
    {
        if (layer == null || layer.RenderTexture == null) return;
        // With honorTape false, prev is null; EndTapeGuardByIndex still runs and gets that null.
        RenderTexture prev = honorTape ? BeginTapeGuard(layer.RenderTexture) : null;
        Graphics.Blit(texture, layer.RenderTexture);
        EndTapeGuardByIndex(positional, prev, layer.RenderTexture);
        // SaveState records the written pixels so undo can return to them.
        layer.SaveState();
    }

    /// <summary>Resolves the controller owning positional submesh `submeshPositional`, or null.</summary>
    private XDPaint.Core.Layers.ILayersController GetControllerByPositional(int submeshPositional)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshPositional);
        if (pm == null || !pm.Initialized) return null;
        return pm.LayersController;
    }

    /// <summary>Reads a submesh layer's RenderTexture back to a new width x height RGBA32 Texture2D, or null.</summary>
    public Texture2D ReadLayerTexture(int index, int submeshPositional, int width, int height)
    {
        if (!IsValidIndex(index)) return null;
        ILayersController c = GetControllerByPositional(submeshPositional);
        if (c == null || c.Layers == null || index < 0 || index >= c.Layers.Count) return null;
        ILayer layer = c.Layers[index];
        if (layer == null || layer.RenderTexture == null) return null;
        // The temporary copy turns the layer into the requested size and ARGB32 format so
        // ReadPixels reads a fixed width x height RGBA block.
        RenderTexture tmp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(layer.RenderTexture, tmp);
        RenderTexture saved = RenderTexture.active;
        RenderTexture.active = tmp;
        Texture2D r = new Texture2D(width, height, TextureFormat.RGBA32, false);
        r.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        r.Apply(false);
        // The previous active target is restored before the temporary is released, so a released
        // texture is never left bound.
        RenderTexture.active = saved;
        RenderTexture.ReleaseTemporary(tmp);
        return r;
    }

    public void SetLayerVisible(int index, bool visible)
    {
        if (!IsValidIndex(index)) return;
        ForEachControllerWithLayer(index, c => c.Layers[index].Enabled = visible);
        RaiseChanged();
    }

    /// <summary>Shows or hides layer `index` only when its visibility differs, via ToggleVisibility.
    /// Returns the resulting visibility (true when the layer is shown).</summary>
    public bool SetLayerVisibleGuarded(int index, bool visible)
    {
        if (!IsValidIndex(index)) return false;
        // Returning early avoids a toggle, which would flip an already correct state.
        if (IsLayerVisible(index) == visible) return visible;
        ToggleVisibility(index);
        return IsLayerVisible(index);
    }

    /// <summary>Dilates the active layer on the seams, across EVERY paint manager (every submesh).</summary>
    public int DilateActiveLayer(int steps = 0)
    {
        if (paintEngine == null) return 0;
        int count = 0;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            ILayer active = GetActiveLayer(pm);
            if (active == null || active.RenderTexture == null) continue;
            // Seams are found on the manager's dilate mesh, while DilateAllLayers uses the plain
            // paint mesh.
            Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
            if (mesh == null) continue;
            RenderTexture prev = BeginTapeGuard(active.RenderTexture);
            // A steps value of zero or less falls back to the user's seam-fix size.
            CwDilate.Dilate(active.RenderTexture, mesh, 0, steps > 0 ? steps : UserPreferences.GetSeamFixSize(), pm.SubMesh);
            EndTapeGuard(pm, prev, active.RenderTexture);
            active.SaveState();
            pm.Render();
            count++;
        }
        if (count > 0) RaiseChanged();
        return count;
    }

    /// <summary>Dilates layer `index` on the seams across every paint manager (every submesh).</summary>
    public int DilateLayer(int index, int steps = 0)
    {
        if (paintEngine == null || !IsValidIndex(index)) return 0;
        int count = 0;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            ILayersController ctrl = pm.LayersController;
            if (ctrl.Layers == null || index >= ctrl.Layers.Count) continue;
            ILayer layer = ctrl.Layers[index];
            if (layer == null || layer.RenderTexture == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
            if (mesh == null) continue;
            RenderTexture prev = BeginTapeGuard(layer.RenderTexture);
            CwDilate.Dilate(layer.RenderTexture, mesh, 0, steps > 0 ? steps : UserPreferences.GetSeamFixSize(), pm.SubMesh);
            EndTapeGuard(pm, prev, layer.RenderTexture);
            layer.SaveState();
            pm.Render();
            count++;
        }
        if (count > 0) RaiseChanged();
        return count;
    }

    /// <summary>Dilates EVERY layer on the seams across every paint manager; returns how many layers were dilated.</summary>
    public int DilateAllLayers(int steps = 0)
    {
        if (paintEngine == null) return 0;
        int count = 0;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            ILayersController ctrl = pm.LayersController;
            if (ctrl.Layers == null) continue;
            bool any = false;
            foreach (ILayer layer in ctrl.Layers)
            {
                if (layer == null || layer.RenderTexture == null) continue;
                RenderTexture prev = BeginTapeGuard(layer.RenderTexture);
                CwDilate.Dilate(layer.RenderTexture, mesh, 0, steps > 0 ? steps : UserPreferences.GetSeamFixSize(), pm.SubMesh);
                EndTapeGuard(pm, prev, layer.RenderTexture);
                layer.SaveState();
                any = true;
                count++;
            }
            // Each manager renders once after all its layers are dilated, not once per layer.
            if (any) pm.Render();
        }
        if (count > 0) RaiseChanged();
        return count;
    }

    /// <summary>Saves the active layer's state and re-renders, without seam fix.</summary>
    public void CommitActiveLayer(PaintManager pm) => CommitActiveLayer(pm, false);
    /// <summary>Commits the active layer; seamFix dilates it on the seams first.</summary>
    public void CommitActiveLayer(PaintManager pm, bool seamFix)
        => CommitActiveLayerMasked(pm, seamFix, null, null);

    /// <summary>Commits the active layer, restoring a pre-fill snapshot so a mask confines the result
    /// (<c>snap</c> = the snapshot, <c>rt</c> = the target RenderTexture, defaulting to the layer's). Pass nulls
    /// for a plain commit.</summary>
    public void CommitActiveLayerMasked(PaintManager pm, bool seamFix, RenderTexture snap, RenderTexture rt)
    {
        ILayer layer = GetActiveLayer(pm);
        // The snapshot is a temporary that this method owns; it is released even on the early
        // return so it is not leaked.
        if (layer == null) { if (snap != null) RenderTexture.ReleaseTemporary(snap); return; }
        if (seamFix && layer.RenderTexture != null)
        {
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh != null) CwDilate.Dilate(layer.RenderTexture, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
        }
        // The target defaults to the layer's texture when rt is null; the restore runs after
        // dilation so the mask also trims the dilated border.
        RestoreFillMask(pm, snap, rt != null ? rt : layer.RenderTexture);
        layer.SaveState();
        if (pm != null && pm.Initialized) pm.Render();
    }

    /// <summary>Copies each manager's composited result onto its active layer.</summary>
    public bool FlattenVisibleToActiveLayer()
    {
        if (paintEngine == null) return false;
        bool any = false;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            ILayer active = GetActiveLayer(pm);
            if (active == null || active.RenderTexture == null) continue;
            Texture2D result = pm.GetResultTexture(true);
            if (result == null) continue;
            RenderTexture prev = BeginTapeGuard(active.RenderTexture);
            Graphics.Blit(result, active.RenderTexture);
            EndTapeGuard(pm, prev, active.RenderTexture);
            // GetResultTexture returns a new Texture2D each call, so it is destroyed once copied.
            Destroy(result);
            active.SaveState();
            if (pm.Initialized) pm.Render();
            any = true;
        }
        if (any) RaiseChanged();
        return any;
    }

    /// <summary>Layer count of a submesh by positional index; unresolvable submeshes return 0.</summary>
    public int GetSubmeshLayerCount(int submeshPositional)
    {
        if (paintEngine == null) return 0;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshPositional);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return 0;
        ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
        return layers != null ? layers.Count : 0;
    }

    /// <summary>A submesh layer's RenderTexture, or null when it can not be resolved.</summary>
    public RenderTexture GetSubmeshLayerRenderTexture(int submeshPositional, int layerIndex)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshPositional);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;
        ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
        if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) return null;
        return layers[layerIndex].RenderTexture;
    }

    /// <summary>Blits `texture` onto a submesh's layer RenderTexture and re-renders that PaintManager.
    /// Silently ignores out-of-range or unresolvable targets.</summary>
    public void SetSubmeshLayerTexture(int submeshPositional, int layerIndex, Texture texture)
    {
        if (paintEngine == null || texture == null) return;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshPositional);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return;
        ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
        if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) return;
        RenderTexture layerTexture = layers[layerIndex].RenderTexture;
        if (layerTexture == null) return;
        // This blit has no tape guard and no SaveState, so it writes straight over taped areas and
        // records no undo state.
        Graphics.Blit(texture, layerTexture);
        pm.Render();
    }

    public void RenderAll()
    {
        if (paintEngine == null) return;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
            if (pm != null && pm.Initialized) pm.Render();
    }

    /// <summary>CHANNEL-ALIGNED region fill: draws `image` through a screen polygon onto every visible part overlapping
    /// the polygon's screen box, writing into the active layer of that part's own `channel` manager instead of BaseColor,
    /// then recomposites that channel. The whole fill is one undo group. Returns parts filled.</summary>
    public int FillScreenRegionOverlayChannel(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect, Vector3 camForward,
        PaintChannel channel, Texture image, Vector2 imageCenter, Vector2 imageSize, bool seamFix)
    {
        // Reset first so a refused or empty fill reports zero parts, not the count of an earlier
        // drop.
        lastChannelDropParts = 0;
        if (channel == PaintChannel.None) return 0;
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3 || image == null) return 0;
        if (!EnsureRegionFillOverlayMaterial()) return 0;
        // The shader takes at most RegionMaxPolyPoints vertices; extra points are dropped, so a
        // longer polygon is cut short rather than rejected. Entries past n keep values from
        // earlier fills and are ignored through _PolyCount.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < n; i++) regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);
        // The screen box is built from every point, not only the first n, so the overlap test can
        // accept parts that the truncated polygon no longer covers.
        Rect box = ScreenBox(polyScreen);
        Material mat = regionFillOverlayMaterial;
        mat.SetTexture("_MainTex", image);
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_ImageCenter", new Vector4(imageCenter.x, imageCenter.y, 0f, 0f));
        // Size is clamped to at least one pixel on each axis so the shader never divides by zero.
        mat.SetVector("_ImageSize", new Vector4(Mathf.Max(1f, imageSize.x), Mathf.Max(1f, imageSize.y), 0f, 0f));
        mat.SetFloat("_ImageRot", 0f);
        mat.SetFloat("_Tiled", 0f);
        mat.SetFloat("_Opacity", 1f);
        mat.SetFloat("_DetailMode", 0f);
        mat.SetFloat("_DetailThreshold", 0.5f);
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        mat.SetFloat("_MaxAngleCos", 0f);
        mat.SetInt("_PolyCount", n);
        mat.SetVectorArray("_Poly", regionPolyBuffer);
        mat.SetFloat("_Feather", 0f);
        mat.SetFloat("_Invert", 0f);
        // Region depth occlusion: build the depth map for this camera and bind it to the fill material.
        bool depthMapped = BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, depthMapped);

        int filled = 0;
        // One undo group covers every part's fill and its channel recomposite, so a single undo
        // reverts the whole drop; EndUndoGroup below must run on every path once this is opened,
        // which is why no early return sits inside the loop.
        paintEngine.BeginUndoGroup(true); // ONE entry for the whole per-channel fill + per-channel recomposite
        for (int pmIdx = 0; pmIdx < paintEngine.activePaintManagers.Count; pmIdx++)
        {
            PaintManager pmT = paintEngine.activePaintManagers[pmIdx];
            if (pmT == null || !pmT.Initialized || pmT.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pmT)) continue;
            if (IsPositionalSubmeshHidden(pmIdx)) continue;
            if (!PartOverlapsScreenBox(pmT, camVP, viewportRect, box)) continue;
            Mesh posedT = PaintEngine.GetPaintManagerPosedMesh(pmT);
            if (posedT == null) continue;
            // Target the part's own `channel` manager (created on first use), then draw the fill
            // straight into its ACTIVE layer.
            PaintManager tgt = paintEngine.ChannelManagerFor(pmT, channel);
            if (tgt == null) tgt = paintEngine.EnsureChannelManager(pmT, channel);
            // A channel manager that resolves to the part itself would write the fill into
            // BaseColor, so that case is skipped along with uninitialized targets.
            if (tgt == null || tgt == pmT || !tgt.Initialized || tgt.LayersController == null) continue;
            if (channelTargeting != null) channelTargeting.TargetChannel(pmT, channel);
            ILayer dstLayer = GetActiveLayer(tgt);
            if (dstLayer == null || dstLayer.RenderTexture == null) continue;
            RenderTexture dst = dstLayer.RenderTexture;
            // Clamped to a valid submesh of the posed mesh; for example SubMesh 5 on a 3-submesh
            // mesh draws submesh 2, and a mesh with no submeshes still gives 0.
            int sub = Mathf.Clamp(pmT.SubMesh, 0, Mathf.Max(0, posedT.subMeshCount - 1));
            Matrix4x4 l2w = pmT.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(tgt, dst);
            // DrawMeshNow renders into RenderTexture.active, so the target is bound for the draw
            // and the previous target is put back right away.
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = dst;
            mat.SetPass(0);
            Graphics.DrawMeshNow(posedT, l2w, sub);
            RenderTexture.active = saved;
            FillWrite().CommitLayer(tgt, dstLayer, seamFix ? MeshGhoster.DilateMeshFor(posedT) : null, UserPreferences.GetSeamFixSize());
            // Recomposite the part's channel stack.
            if (channelLayers != null) channelLayers.Recomposite(pmIdx, channel);
            filled++;
        }
        paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        lastChannelDropParts = filled;
        if (filled > 0) RaiseChanged();
        return filled;
    }
}
