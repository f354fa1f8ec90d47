/*
 * Keeps effect settings for each layer and plugs Filter into the XDPaint layer-stack hook, so each
 * color-stack layer with active effects is drawn through LayerEffectRenderer into its own scratch
 * texture. Settings are keyed by the layer handle from layerManager, while scratch textures are
 * keyed by the controller's layer object, so the two maps prune separately. Index-based edits
 * resolve a handle and usually call NotifyChanged to invalidate the stack cache, re-render and
 * mark the project dirty. Prune runs whenever the layers change, and ClearAll runs when the paint
 * is cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Core.Layers;

/// <summary>
/// Registry of per-layer effects plus the XDPaint layer-stack hook.
///
/// The render hook only does work while at least one layer has active effects. Settings are keyed by
/// the layer handle, so they follow the layer wherever it moves.
/// </summary>
public class LayerEffectsRegistry : MonoBehaviour
{
    /// <summary>
    /// Awake sets this to the newest registry, and only that same instance nulls it again.
    /// </summary>
    public static LayerEffectsRegistry Instance;

    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public LayerEffectRenderer effectRenderer;
    public ProjectManager projectManager;

    // Kill switch: when off, the layer-stack hook passes every layer through unchanged. Starts ON.
    public bool effectsEnabled = true;

    /// <summary>
    /// byHandle holds settings per layer handle and scratch holds one output texture per layer
    /// object; deadKeys is a reused buffer for removals.
    /// </summary>
    private readonly Dictionary<object, LayerEffectSettings> byHandle = new Dictionary<object, LayerEffectSettings>();
    private readonly Dictionary<object, RenderTexture> scratch = new Dictionary<object, RenderTexture>();
    private readonly List<object> deadKeys = new List<object>();

    /// <summary>
    /// Mirrored from the two maps every Update for inspection.
    /// </summary>
    public int layersWithEffects = 0; // debug aid
    public int scratchTextures = 0;

    /// <summary>Raised on structural effect changes and when all effects are cleared.</summary>
    public event Action OnEffectsChanged;

    void Awake()
    {
        Instance = this;
        // The hook is installed in Awake, before Start subscribes to the layer and paint events.
        XDPaint.JalnoNorHooks.LayerEffectFilter = Filter;
    }

    void Start()
    {
        if (layerManager != null) layerManager.OnLayersChanged += Prune;
        if (paintEngine != null) paintEngine.OnPaintCleared += ClearAll;
    }

    void OnDestroy()
    {
        if (layerManager != null) layerManager.OnLayersChanged -= Prune;
        if (paintEngine != null) paintEngine.OnPaintCleared -= ClearAll;
        ReleaseScratch();
        if (Instance == this)
        {
            Instance = null;
            // Delegate equality compares target and method, so the hook is cleared only while it
            // still points at this instance's Filter.
            if (XDPaint.JalnoNorHooks.LayerEffectFilter == new Func<ILayersController, int, Texture, Texture>(Filter))
                XDPaint.JalnoNorHooks.LayerEffectFilter = null;
        }
    }

    void Update()
    {
        layersWithEffects = byHandle.Count;
        scratchTextures = scratch.Count;
    }

    // --- the hook ---

    private Texture Filter(ILayersController controller, int index, Texture source)
    {
        // Every early return hands the layer's own texture back unchanged.
        if (!effectsEnabled) return source;
        if (byHandle.Count == 0 || layerManager == null || effectRenderer == null) return source;
        if (!layerManager.IsColorStackController(controller)) return source;
        object handle = layerManager.GetLayerHandleFast(index);
        if (handle == null) return source;
        LayerEffectSettings s;
        if (!byHandle.TryGetValue(handle, out s) || s == null || !s.IsActive()) return source;
        // The index comes from the layer stack, so it is checked against the controller's current
        // layer list before indexing.
        if (controller.Layers == null || index >= controller.Layers.Count) return source;
        object layer = controller.Layers[index];
        RenderTexture existing;
        // A missing entry leaves existing null, and EnsureTarget then creates a texture.
        scratch.TryGetValue(layer, out existing);
        RenderTexture rt = effectRenderer.EnsureTarget(source, existing);
        // The map is written only when EnsureTarget replaced the texture, which has already
        // destroyed the old one.
        if (rt != existing) scratch[layer] = rt;
        // Effects are redrawn on every call, and the stack then uses the scratch texture instead
        // of the source.
        effectRenderer.Apply(source, s, rt);
        return rt;
    }

    // --- settings storage ---

    public LayerEffectSettings Get(int index)
    {
        if (layerManager == null) return null;
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null) return null;
        LayerEffectSettings s;
        return byHandle.TryGetValue(handle, out s) ? s : null;
    }

    /// <summary>
    /// Adds default settings with every effect off and does not notify, so nothing redraws until a
    /// later change.
    /// </summary>
    public LayerEffectSettings GetOrCreate(int index)
    {
        if (layerManager == null) return null;
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null) return null;
        LayerEffectSettings s;
        if (!byHandle.TryGetValue(handle, out s) || s == null)
        {
            s = new LayerEffectSettings();
            byHandle[handle] = s;
        }
        return s;
    }

    public bool HasEffects(int index)
    {
        LayerEffectSettings s = Get(index);
        return s != null && s.HasAnyEffect();
    }

    public bool IsActive(int index)
    {
        LayerEffectSettings s = Get(index);
        return s != null && s.IsActive();
    }

    /// <summary>
    /// An unchanged value returns early, avoiding a full re-render.
    /// </summary>
    public void SetEnabled(int index, bool on)
    {
        LayerEffectSettings s = GetOrCreate(index);
        if (s == null || s.enabled == on) return;
        s.enabled = on;
        NotifyChanged(true);
    }

    public void Clear(int index)
    {
        if (layerManager == null) return;
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null || !byHandle.ContainsKey(handle)) return;
        byHandle.Remove(handle);
        NotifyChanged(true);
    }

    /// <summary>
    /// Clone round-trips through text, so the copy is independent but floats keep three decimals
    /// and colors lose alpha; the destination's settings are overwritten.
    /// </summary>
    public void Copy(int from, int to)
    {
        LayerEffectSettings s = Get(from);
        if (s == null || layerManager == null) return;
        object handle = layerManager.GetLayerHandle(to);
        if (handle == null) return;
        byHandle[handle] = s.Clone();
        NotifyChanged(true);
    }

    /// <summary>
    /// The structural flag gates only the event; the cache reset and re-render always happen.
    /// </summary>
    public void NotifyChanged(bool structural)
    {
        LayerStackCache.Invalidate();
        if (layerManager != null) layerManager.RenderAll();
        if (projectManager != null) projectManager.MarkLayerStateDirty();
        if (structural && OnEffectsChanged != null) OnEffectsChanged();
    }

    // --- persistence (keyed by layer index) ---

    public string Serialize(int index)
    {
        LayerEffectSettings s = Get(index);
        // Layers whose settings have every effect off serialize as empty, and Restore then removes
        // them.
        return s == null || !s.HasAnyEffect() ? "" : s.ToText();
    }

    public void Restore(int index, string text)
    {
        if (layerManager == null) return;
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null) return;
        // Storage is replaced without calling NotifyChanged.
        if (string.IsNullOrEmpty(text)) byHandle.Remove(handle);
        else byHandle[handle] = LayerEffectSettings.FromText(text);
    }

    // --- project lifecycle ---

    public void ClearAll()
    {
        byHandle.Clear();
        ReleaseScratch();
        // The event fires even when nothing was stored.
        if (OnEffectsChanged != null) OnEffectsChanged();
    }

    /// <summary>
    /// Drops settings whose layer is gone and scratch textures for retired layer objects.
    /// </summary>
    public void Prune()
    {
        if (layerManager == null) return;
        deadKeys.Clear();
        foreach (KeyValuePair<object, LayerEffectSettings> kv in byHandle)
        {
            // A handle the layer manager can no longer index marks a removed layer.
            if (layerManager.IndexOfLayer(kv.Key) < 0) deadKeys.Add(kv.Key);
        }
        // Removal waits until after enumeration because a dictionary cannot change during foreach.
        for (int i = 0; i < deadKeys.Count; i++) byHandle.Remove(deadKeys[i]);

        if (scratch.Count > 0 && paintEngine != null)
        {
            // Live layers come from every initialized paint manager, and any scratch texture whose
            // layer is not among them is destroyed.
            HashSet<object> live = new HashSet<object>();
            foreach (XDPaint.PaintManager pm in paintEngine.activePaintManagers)
            {
                if (pm == null || !pm.Initialized || pm.LayersController == null || pm.LayersController.Layers == null) continue;
                foreach (XDPaint.Core.Layers.ILayer layer in pm.LayersController.Layers) live.Add(layer);
            }
            deadKeys.Clear();
            foreach (KeyValuePair<object, RenderTexture> kv in scratch)
            {
                if (!live.Contains(kv.Key)) deadKeys.Add(kv.Key);
            }
            for (int i = 0; i < deadKeys.Count; i++)
            {
                RenderTexture rt = scratch[deadKeys[i]];
                // Released and destroyed here because these textures are created directly, not
                // taken from the temporary pool.
                if (rt != null) { rt.Release(); Destroy(rt); }
                scratch.Remove(deadKeys[i]);
            }
        }
    }

    private void ReleaseScratch()
    {
        foreach (KeyValuePair<object, RenderTexture> kv in scratch)
        {
            if (kv.Value != null) { kv.Value.Release(); Destroy(kv.Value); }
        }
        // Only this registry's own textures are destroyed here; the settings are left in place.
        scratch.Clear();
    }
}
