using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

// Bakes one map into a paint layer, submesh by submesh.
//
// For every active submesh the rasterizer (MeshBakeRasterizer) lays out that
// submesh's real UVs. A subclass then decides a colour for every covered
// texel (BakeSubmeshRoutine). The finished image overwrites that submesh's
// part of the layer.
//
// When the bake ends, the layer is switched to the map's blend mode, made
// visible and repainted.
public abstract class MeshMapBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;
    public TextureExporter textureExporter;

    // Bake resolution; 0 or less uses the resolution of the target layer.
    public int resolution;

    public bool isBaking;
    public float progress;
    public bool lastBakeCanceled;
    public int lastSubmeshesBaked;
    public Texture2D lastBaked;

    bool cancelRequested;
    bool runSynchronous;
    object layerHandle;

    // Texels to pad past the edge of each UV island before the map is written.
    public int seamPadPixels = 4;

    // Name of the layer this map bakes into; MapName when empty.
    public string layerNameOverride = "";

    // On by default: submeshes hidden in the layer manager are not baked.
    public bool skipHiddenSubmeshes = true;

    public float frameBudgetMs = 20f;

    public List<int> lastBakedPositional = new List<int>();
    public List<Texture2D> lastBakedTextures = new List<Texture2D>();

    // The sampling of ONE submesh, called after MeshBakeRasterizer has laid out
    // its UVs. Fills 'pixels' and marks every texel it wrote in 'written',
    // reports progress through 'onProgress' and hands its success to 'result'.
    protected abstract IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target,
                                                    int res,
                                                    Color[] pixels, bool[] written,
                                                    Action<float, string> onProgress,
                                                    Action<bool> result);

    public abstract string MapName { get; }

    // Only the sampling passes that ray-cast the model need colliders.
    public virtual bool NeedsModelColliders { get { return false; } }

    // The blend mode the layer is switched to once the map is baked.
    public virtual BlendingMode LayerBlend { get { return BlendingMode.Normal; } }

    // Whether the baked texture is created in linear colour space.
    public virtual bool LinearTexture { get { return false; } }

    // Subclasses that need the prepared model while their passes run override
    // these two. The default bake does nothing here.
    protected virtual void OnBeforeBake(GameObject model)
    {
    }

    protected virtual void OnAfterBake()
    {
    }

    // The running bake's cancel flag, for subclasses.
    protected bool Canceled() { return cancelRequested; }

    // True while the bake runs synchronously, without yielding frames.
    protected bool Synchronous() { return runSynchronous; }

    // The name a layer is created under and found by.
    public string LayerName()
    {
        return !string.IsNullOrEmpty(layerNameOverride) ? layerNameOverride
                                                        : MapName;
    }

    // Make sure this map has a layer to live on. The layer of the last bake is
    // reused, then a layer of the same name, and only then a new one is added.
    public int EnsureLayer()
    {
        if (layerManager == null || !layerManager.HasLayers())
        {
            return -1;
        }
        // The remembered handle is tried first, so a layer that was renamed or moved is still
        // found.
        int index = layerManager.IndexOfLayer(layerHandle);
        if (index < 0)
        {
            index = layerManager.FindLayerByName(LayerName());
        }
        if (index < 0)
        {
            index = layerManager.AddLayerWithTexture(LayerName(),
                                                    Texture2D.blackTexture,
                                                    false);
            if (index < 0)
            {
                Debug.LogWarning("[" + MapName + "] Could not create the layer.");
                return -1;
            }
            Debug.Log("[" + MapName + "] Created layer '" + LayerName() +
                      "' at index " + index + ".");
        }
        // The found or created layer also becomes the active one.
        layerManager.SetActiveLayer(index);
        layerHandle = layerManager.GetLayerHandle(index);
        return index;
    }

    // Synchronous bake into THIS map's own layer.
    [ContextMenu("Bake Into Own Layer")]
    public bool BakeIntoOwnLayer()
    {
        int layerIndex = EnsureLayer();
        return layerIndex >= 0 && BakeIntoLayer(layerIndex);
    }

    // Asynchronous bake into THIS map's own layer.
    public void StartBakeIntoOwnLayer(Action<float, string> onProgress,
                                      Action<bool> onDone)
    {
        int layerIndex = EnsureLayer();
        if (layerIndex < 0)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartBakeIntoLayer(layerIndex, onProgress, onDone);
    }

    public bool BakeIntoLayer(int layerIndex)
    {
        if (isBaking)
        {
            Debug.LogWarning("[" + MapName + "] A bake is already running.");
            return false;
        }
        // Run the coroutine synchronously; it never yields in this mode.
        IEnumerator r = BakeRoutine(layerIndex, null, null, true);
        while (r.MoveNext()) { }
        // Success needs at least one submesh written and no cancel; a bake where every submesh
        // failed returns false.
        return lastSubmeshesBaked > 0 && !lastBakeCanceled;
    }

    public void StartBakeIntoLayer(int layerIndex, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking)
        {
            Debug.LogWarning("[" + MapName + "] A bake is already running.");
            if (onDone != null) onDone(false);
            return;
        }
        if (layerManager == null || !layerManager.HasLayers() || paintEngine == null)
        {
            Debug.LogWarning("[" + MapName + "] No paint layers available.");
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(layerIndex, onProgress, onDone, false));
    }

    // Ask a running bake to stop. The layer keeps whatever was baked before
    // the request.
    public void RequestCancel()
    {
        if (isBaking)
        {
            cancelRequested = true;
        }
    }

    IEnumerator BakeRoutine(int layerIndex, Action<float, string> onProgress,
                            Action<bool> onDone, bool synchronous)
    {
        isBaking = true;
        runSynchronous = synchronous;
        cancelRequested = false;
        lastBakeCanceled = false;
        lastSubmeshesBaked = 0;
        progress = 0f;
        if (onProgress != null) onProgress(0f, "Preparing...");

        GameObject model = FindCurrentModel();
        if (model == null || layerManager == null || !layerManager.HasLayers() ||
            paintEngine == null)
        {
            isBaking = false;
            if (onDone != null) onDone(false);
            yield break;
        }

        EnsureRasterizer();
        List<MeshMapBakeTarget> targets = CollectTargets(layerIndex);
        if (targets.Count == 0)
        {
            Debug.LogWarning("[" + MapName + "] No active submeshes to bake " +
                            "(all hidden?).");
            isBaking = false;
            if (onDone != null) onDone(false);
            yield break;
        }

        // The previous bake's textures are destroyed only once this bake is sure to run, so an
        // early return leaves the last result in place.
        DestroyOwnedTextures();
        // Only passes that ray-cast the model get colliders built for it.
        if (NeedsModelColliders)
        {
            SetupColliders(model);
        }
        OnBeforeBake(model);

        float startTime = Time.realtimeSinceStartup;
        int baked = 0;
        // Cancel is checked before each submesh and again after each stage; submeshes already
        // written to the layer stay written.
        for (int i = 0; i < targets.Count && !cancelRequested; i++)
        {
            MeshMapBakeTarget t = targets[i];
            // A fixed bake resolution wins over the layer's own size; a layer with no render
            // texture reports 0, which falls back to 1024.
            int res = resolution > 0 ? resolution : t.layerResolution;
            if (res <= 0) res = 1024;

            // Each submesh owns an equal slice of the overall progress: with 4 targets, submesh 2
            // reports from 0.25 up to 0.5.
            float baseP = (float)i / (float)targets.Count;
            float span = 1f / (float)targets.Count;
            string label = "Submesh " + (i + 1) + " of " + targets.Count;

            Report(onProgress, baseP, label + " - mapping UVs");

            rasterizer.resolution = res;
            if (!rasterizer.Rasterize(t.mesh, t.transform, t.submesh))
            {
                // A submesh whose UVs cannot be laid out is skipped without counting as baked; the
                // rest of the bake goes on.
                continue;
            }
            if (!synchronous) yield return null;
            if (cancelRequested) break;

            // One colour and one written flag per texel, row-major over a square map: 1024 gives
            // 1,048,576 entries each.
            int n = res * res;
            Color[] pixels = new Color[n];
            bool[] written = new bool[n];

            bool ok = false;
            IEnumerator sub = BakeSubmeshRoutine(t, res, pixels, written,
                (f, msg) => Report(onProgress, baseP + span * Mathf.Clamp01(f),
                                   label + " - " + msg),
                r => ok = r);
            while (sub.MoveNext())
            {
                // In synchronous mode the sub-routine is drained without yielding, so its own
                // yields cost no frames.
                if (!synchronous) yield return sub.Current;
            }
            if (cancelRequested) break;
            // A failed submesh is skipped without touching its part of the layer.
            if (!ok) continue;

            Texture2D tex = BuildTexture(pixels, written, res);
            // Only the part of the layer owned by this positional index is overwritten; other
            // submeshes keep their pixels.
            layerManager.OverwriteLayerWithImage(layerIndex, tex, t.positional);
            lastBaked = tex;
            lastBakedPositional.Add(t.positional);
            lastBakedTextures.Add(tex);
            baked++;
        }

        // Runs after the loop even on cancel, so subclasses can release what OnBeforeBake set up.
        OnAfterBake();

        if (NeedsModelColliders)
        {
            CleanupColliders();
        }

        // Switch the layer to the map's blend mode, show it and repaint.
        if (baked > 0)
        {
            layerManager.SetLayerBlendingMode(layerIndex, LayerBlend);
            layerManager.SetLayerVisible(layerIndex, true);
            layerManager.RenderAll();
            // The handle is refreshed so the next EnsureLayer finds this layer again by handle
            // before falling back to its name.
            layerHandle = layerManager.GetLayerHandle(layerIndex);
        }

        lastSubmeshesBaked = baked;
        lastBakeCanceled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[" + MapName + "] Baked " + baked + " submesh(es) into layer " +
                  "'" + layerManager.GetLayerName(layerIndex) + "' in " +
                  (Time.realtimeSinceStartup - startTime).ToString("F2") + "s" +
                  (lastBakeCanceled ? " (CANCELED)." : "."));
        // onDone reports the same success rule as the synchronous BakeIntoLayer.
        if (onDone != null) onDone(baked > 0 && !lastBakeCanceled);
    }

    void Report(Action<float, string> onProgress, float f, string msg)
    {
        progress = Mathf.Clamp01(f);
        if (onProgress != null) onProgress(progress, msg);
    }

    // Every active, managed submesh with its positional index, posed mesh and
    // the resolution of the layer the result is written into.
    public List<MeshMapBakeTarget> CollectTargets(int layerIndex)
    {
        List<MeshMapBakeTarget> list = new List<MeshMapBakeTarget>();
        if (paintEngine == null)
        {
            return list;
        }
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null)
            {
                continue;
            }
            // p is the positional index of the paint manager; the same index is used for hidden
            // checks and for writing into the layer.
            if (skipHiddenSubmeshes && layerManager != null &&
                layerManager.IsPositionalSubmeshHidden(p))
            {
                continue;
            }
            if (pm.ObjectForPainting == null)
            {
                continue;
            }
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null)
            {
                continue;
            }

            MeshMapBakeTarget t = default(MeshMapBakeTarget);
            t.pm = pm;
            t.positional = p;
            t.mesh = mesh;
            t.transform = pm.ObjectForPainting.transform;
            // A paint manager's submesh index is clamped into the mesh's range, 0 when the mesh
            // has a single submesh.
            t.submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            t.layerResolution = 0;
            IList<ILayer> layers = pm.LayersController.Layers;
            if (layers != null && layerIndex >= 0 && layerIndex < layers.Count &&
                layers[layerIndex] != null && layers[layerIndex].RenderTexture != null)
            {
                // The layer's width alone is taken as its resolution; baked maps are square.
                t.layerResolution = layers[layerIndex].RenderTexture.width;
            }
            list.Add(t);
        }
        return list;
    }

    public GameObject FindCurrentModel()
    {
        if (appManager == null)
        {
            appManager = FindObjectOfType<AppManager>();
        }
        if (appManager == null || appManager.modelImporter == null)
        {
            Debug.LogError("[" + MapName + "] No AppManager found.");
            return null;
        }
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null)
        {
            Debug.LogError("[" + MapName + "] No model loaded.");
        }
        return model;
    }

    public static Bounds ModelBounds(GameObject model)
    {
        // With no active renderer the result stays a zero-sized box at the origin.
        Bounds b = new Bounds();
        bool first = true;
        if (model == null)
        {
            return b;
        }
        Renderer[] rs = model.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            if (!rs[i].gameObject.activeInHierarchy)
            {
                continue;
            }
            // The first active renderer seeds the box so the origin is not pulled into it.
            if (first)
            {
                b = rs[i].bounds;
                first = false;
            }
            else
            {
                b.Encapsulate(rs[i].bounds);
            }
        }
        return b;
    }

    void EnsureRasterizer()
    {
        // Lookup order: an assigned rasterizer, one on this object, any in the scene, and only
        // then a new component.
        if (rasterizer != null) return;
        rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
    }

    List<MeshCollider> addedColliders = new List<MeshCollider>();

    void SetupColliders(GameObject model)
    {
        addedColliders.Clear();
        MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (!filters[i].gameObject.activeInHierarchy)
            {
                continue;
            }
            if (!MeshBakeRasterizer.MeshHasTriangles(filters[i].sharedMesh))
            {
                continue;
            }
            // An existing collider is reused but not recorded, so cleanup only destroys colliders
            // this component added.
            MeshCollider existing = filters[i].GetComponent<MeshCollider>();
            if (existing == null)
            {
                existing = filters[i].gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(existing);
            }
            existing.sharedMesh = filters[i].sharedMesh;
        }

        // Skinned renderers stay in place; each gets a collider over a posed
        // snapshot of its mesh (see SkinnedMeshSnapshot).
        SkinnedMeshRenderer[] skins =
            model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skins.Length; i++)
        {
            if (!skins[i].gameObject.activeInHierarchy)
            {
                continue;
            }
            if (!MeshBakeRasterizer.MeshHasTriangles(skins[i].sharedMesh))
            {
                continue;
            }
            MeshCollider existing = skins[i].GetComponent<MeshCollider>();
            if (existing == null)
            {
                existing = skins[i].gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(existing);
            }
            SkinnedMeshSnapshot.PointColliderAtPosed(skins[i], existing);
        }
    }

    void CleanupColliders()
    {
        for (int i = 0; i < addedColliders.Count; i++)
        {
            if (addedColliders[i] != null)
            {
                Destroy(addedColliders[i]);
            }
        }
        addedColliders.Clear();
    }

    void OnDestroy()
    {
        CleanupColliders();
        DestroyOwnedTextures();
    }

    // The last bake's textures belong to this component; never let a rebake or
    // a component teardown leak them.
    void DestroyOwnedTextures()
    {
        for (int i = 0; i < lastBakedTextures.Count; i++)
        {
            if (lastBakedTextures[i] != null)
            {
                Destroy(lastBakedTextures[i]);
            }
        }
        lastBakedTextures.Clear();
        lastBakedPositional.Clear();
        lastBaked = null;
    }

    public Texture2D BuildTexture(Color[] pixels, bool[] written, int res)
    {
        if (seamPadPixels > 0)
        {
            // Dilation reads a copy of the written mask, so the caller's mask is left as the
            // sampler produced it.
            AOSeamDilator.Dilate(pixels, (bool[])written.Clone(), res, res, seamPadPixels, true);
        }
        // RGBA32 with no mip chain; the last argument picks a linear texture when the map holds
        // data, not colour.
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, LinearTexture);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply(false);
        return tex;
    }

    [ContextMenu("Export Last Map To PNG")]
    public void ExportLast()
    {
        if (lastBaked == null)
        {
            Debug.LogWarning("[" + MapName + "] Nothing baked yet.");
            return;
        }
        // Spaces are removed from the map name, so a map named "Ambient Occlusion" for model "Cup"
        // saves as "Cup_AmbientOcclusion.png".
        string name = (appManager != null ? appManager.currentModelName : "Model") +
                      "_" + MapName.Replace(" ", "") + ".png";
        if (textureExporter != null)
        {
            textureExporter.ExportSingleTexture(lastBaked, name);
            return;
        }
        // Without an exporter the PNG goes straight to the persistent data folder, overwriting a
        // file of the same name.
        string path = Path.Combine(Application.persistentDataPath, name);
        File.WriteAllBytes(path, lastBaked.EncodeToPNG());
        Debug.Log("[" + MapName + "] Saved " + path);
    }
}
