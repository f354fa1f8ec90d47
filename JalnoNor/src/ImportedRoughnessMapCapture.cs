using UnityEngine;
using System.Collections.Generic;
using TriLibCore;
using TriLibCore.General;
using TriLibCore.Interfaces;

// When a model brings its own roughness (or glossiness) map, or a height map,
// the texture is captured HERE, keyed by the renderer and material slot that
// received it, so the PBR capture can pick it up later.
//
// Filled either from a TriLib load (Capture) or slot by slot by a native
// import (BeginNativeCapture / AddSource). Nothing here survives the next
// capture.
public class ImportedRoughnessMapCapture : MonoBehaviour
{
    // Designer switch: false = never capture.
    public bool captureEnabled = true;

    // Designer switch: print whether each capture brought a separate roughness map.
    public bool logCaptures = true;

    public List<ImportedRoughnessSource> sources = new List<ImportedRoughnessSource>();

    // Drops everything from the previous model.
    public void Clear()
    {
        sources.Clear();
    }

    // Called once per loaded model with TriLib's loader context.
    public void Capture(AssetLoaderContext context)
    {
        // Each load replaces the previous sources, even when capture is disabled or the context is
        // empty.
        sources.Clear();
        if (!captureEnabled || context == null || context.MaterialRenderers == null) return;

        foreach (KeyValuePair<IMaterial, List<MaterialRendererContext>> entry in context.MaterialRenderers)
        {
            IMaterial material = entry.Key;
            List<MaterialRendererContext> contexts = entry.Value;
            if (material == null || contexts == null) continue;

            Texture roughness;
            context.TryGetMaterialTexture(material, TextureType.Roughness, out roughness);
            Texture height;
            context.TryGetMaterialTexture(material, TextureType.Height, out height);
            // A material is kept when it has either a roughness map or a height map; a height-only
            // entry leaves texture null.
            if (roughness == null && height == null) continue;

            // A material that does not use the roughness setup carries a
            // glossiness map (0 rough .. 1 smooth) instead.
            bool isGloss = !material.UsesRoughnessSetup;

            // One source per renderer and slot that uses this material, all sharing the same
            // textures.
            for (int i = 0; i < contexts.Count; i++)
            {
                MaterialRendererContext mrc = contexts[i];
                if (mrc == null || mrc.Renderer == null) continue;
                ImportedRoughnessSource s = new ImportedRoughnessSource();
                s.renderer = mrc.Renderer;
                // The geometry index is stored as the slot; it has to match the material slot
                // index that ImportedPbrMapCapture looks up.
                s.slot = mrc.GeometryIndex;
                s.texture = roughness;
                s.height = height;
                s.isGloss = isGloss;
                s.materialName = material.Name ?? "";
                sources.Add(s);
            }

            if (logCaptures && roughness != null)
                Debug.Log("[ImportedRoughnessMapCapture] " + material.Name + ": separate "
                    + (isGloss ? "glossiness" : "roughness") + " map " + roughness.name + " ("
                    + roughness.width + "x" + roughness.height + ") on " + contexts.Count + " slot(s).");
        }
    }

    // Begin a native import - same role as Clear.
    public void BeginNativeCapture()
    {
        sources.Clear();
    }

    public void AddSource(Renderer renderer, int slot, Texture roughness, Texture height, bool isGloss, string materialName)
    {
        // Unlike Capture, this does not clear first; BeginNativeCapture must be called before a
        // native import adds its slots.
        if (!captureEnabled || renderer == null) return;
        if (roughness == null && height == null) return;

        ImportedRoughnessSource s = new ImportedRoughnessSource();
        s.renderer = renderer;
        s.slot = slot;
        s.texture = roughness;
        s.height = height;
        s.isGloss = isGloss;
        s.materialName = materialName ?? "";
        sources.Add(s);

        if (logCaptures)
            Debug.Log("[ImportedRoughnessMapCapture] " + s.materialName + ": "
                + (roughness != null ? "separate " + (isGloss ? "glossiness" : "roughness") + " map "
                    + roughness.name + " (" + roughness.width + "x" + roughness.height + ")" : "no roughness map")
                + (height != null ? ", height map " + height.name + " (" + height.width + "x" + height.height + ")" : "")
                + " on slot " + slot + ".");
    }

    /// <summary>
    /// First match wins, so duplicate entries for one renderer and slot never override an earlier
    /// one.
    /// </summary>
    public ImportedRoughnessSource Lookup(Renderer renderer, int slot)
    {
        if (renderer == null) return null;
        for (int i = 0; i < sources.Count; i++)
        {
            ImportedRoughnessSource s = sources[i];
            if (s != null && s.renderer == renderer && s.slot == slot) return s;
        }
        return null;
    }
}

public class ImportedRoughnessSource
{
    public Renderer renderer;
    public int slot;
    public Texture texture;
    public Texture height;
    public bool isGloss;
    public string materialName = "";
}
