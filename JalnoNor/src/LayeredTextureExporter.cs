using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Tools.Image;
using CW.Common;

/// <summary>
/// Exports the painted submeshes as images: one composite per submesh, one image per layer, or one
/// merged image per group of submeshes sharing a UV map.
/// </summary>
public class LayeredTextureExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public TextureExporter textureExporter;
    public AppManager appManager;
    public UVPreviewController uvPreview;
    public TextureExportLink exportLink;
    public ExportDirtyTracker exportDirty;

    /// <summary>Builds the merged image set for submeshes that share a UV map; may be unset.</summary>
    public JalnoNor.Export.SharedTextureMerger sharedMerger;

    /// <summary>Export every submesh or just the previewed one, as composites or one image per layer.</summary>
    public void Export(bool allSubmeshes, bool merge)
    {
        Export(allSubmeshes, merge, false);
    }

    /// <summary>Export every submesh or just the previewed one, as composites or one image per layer.</summary>
    public void Export(bool allSubmeshes, bool merge, bool keepLink)
    {
        Export(allSubmeshes, merge, keepLink, false);
    }

    /// <summary>
    /// keepLink remembers the destination and settings so a later export to the link repeats it silently into
    /// the same folder. An export without it clears any earlier link. shared asks for one merged image per
    /// group of submeshes sharing a UV map.
    /// </summary>
    public void Export(bool allSubmeshes, bool merge, bool keepLink, bool shared)
    {
        // The exported images are left in these lists. Nothing here destroys them after writing.
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string modelName, firstSubmeshName;
        bool usedShared;
        if (!GatherMaybeShared(shared, allSubmeshes, merge, textures, suffixes,
                               out modelName, out firstSubmeshName, out usedShared)) return;

        string folder, baseName;
        TextureFileFormat format;
        if (!textureExporter.ExportNamedTexturesAsk(textures, suffixes, modelName, firstSubmeshName, true,
                                                    out folder, out baseName, out format)) return;

        // The path marked is only the base name with the extension. With suffixes the written
        // files may be named differently.
        if (exportDirty != null) exportDirty.MarkExported(Path.Combine(folder, baseName + "." + TextureFileFormats.Extension(format)));

        if (exportLink == null) return;
        // A link is kept only when locations can be remembered and the folder is not temporary. In
        // every other case any earlier link is cleared, so a silent re-export never targets a
        // folder that may disappear.
        if (keepLink && FileSaver.CanRememberLocations && !FileSaver.IsTemporary(folder))
        {
            exportLink.Arm(folder, baseName, allSubmeshes, merge, format);
            // The flag records whether sharing actually happened, not whether it was requested. A
            // re-export therefore repeats the fallback path when sharing failed.
            exportLink.shared = usedShared;
        }
        else
        {
            exportLink.Clear();
        }
    }

    /// <summary>Whether "Share UVs between submeshes" can give this content something to merge.</summary>
    public bool CanShare()
    {
        return sharedMerger != null && sharedMerger.CanMerge();
    }

    /// <summary>
    /// Shared set when asked for and possible, the plain path behind that otherwise. A sharing
    /// build that comes up empty falls back to the ordinary paths rather than failing the export
    /// with nothing written at all.
    /// </summary>
    private bool GatherMaybeShared(bool shared, bool allSubmeshes, bool merge,
        List<Texture2D> textures, List<string> suffixes,
        out string modelName, out string firstSubmeshName, out bool usedShared)
    {
        usedShared = false;
        // The note is cleared on every call, so a note left from an earlier export never shows up
        // after this one.
        lastSharedNote = "";
        if (shared && CanShare())
        {
            modelName = appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
                ? appManager.currentModelName : "Texture";
            // Sharing folds every surface into one set, so the model's name names the whole file.
            firstSubmeshName = modelName;
            if (GatherShared(textures, suffixes))
            {
                usedShared = true;
                return true;
            }
            // If sharing fails, the plain gather below runs again and overwrites the model name
            // and first submesh name set above.
            Debug.LogWarning("[LayeredTextureExporter] Shared image set failed (" + lastSharedNote
                             + ") - writing one set per surface instead.");
        }
        return Gather(allSubmeshes, merge, textures, suffixes, out modelName, out firstSubmeshName);
    }

    /// <summary>
    /// One merged image per shared UV group rather than per surface. On failure the reason is
    /// left in lastSharedNote.
    /// </summary>
    private bool GatherShared(List<Texture2D> textures, List<string> suffixes)
    {
        textures.Clear();
        suffixes.Clear();

        string overlap;
        if (sharedMerger.UvsOverlap(out overlap))
        {
            // Overlapping UVs still produce the image; the user is only warned.
            Debug.LogWarning("[LayeredTextureExporter] " + overlap + ". Those surfaces share pixels in the one image.");
        }

        List<int> letters = sharedMerger.LettersToBuild();
        // The merger's selected group is changed for each build. The finally block puts it back
        // even if a build throws.
        int activeSave = sharedMerger.activeGroup;
        try
        {
            for (int i = 0; i < letters.Count; i++)
            {
                sharedMerger.activeGroup = letters[i];
                Texture2D merged = sharedMerger.BuildSharedComposite();
                if (merged == null)
                {
                    lastSharedNote = sharedMerger.lastError;
                    // One failed group throws away every image already built, destroying each one,
                    // so the export never contains a partial shared set.
                    for (int t = 0; t < textures.Count; t++)
                        if (textures[t] != null) Destroy(textures[t]);
                    textures.Clear();
                    suffixes.Clear();
                    return false;
                }
                textures.Add(merged);
                suffixes.Add(sharedMerger.ActiveSub());
            }
        }
        finally
        {
            sharedMerger.activeGroup = activeSave;  // restore the merger's selected group
        }

        // An empty letter list also counts as failure, so the caller falls back to the plain
        // paths.
        if (textures.Count == 0) { lastSharedNote = "no surfaces share a UV map"; return false; }

        lastSharedNote = sharedMerger.DescribeMerge();
        return true;
    }

    /// <summary>
    /// Export straight to the remembered destination in the remembered format (silent - no prompt). Returns
    /// true on success; false when there is no armed target. The destination, format, submesh set, merging
    /// and shared/separate are all restored from last time.
    /// </summary>
    public bool ExportToLink()
    {
        if (exportLink == null || !exportLink.HasTarget()) return false;

        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string modelName, firstSubmeshName;
        bool usedShared;
        if (!GatherMaybeShared(exportLink.shared, exportLink.allSubmeshes, exportLink.merge, textures, suffixes,
                               out modelName, out firstSubmeshName, out usedShared)) return false;

        // Suffixes are recomputed from the current submeshes, so file names can change if
        // submeshes were added or renamed since the link was armed.
        bool ok = textureExporter.ExportNamedTexturesToFolder(textures, suffixes, exportLink.stem,
                    exportLink.folder, true, firstSubmeshName, exportLink.format);
        if (ok && exportDirty != null) exportDirty.MarkExported(exportLink.TargetFullPath());
        return ok;
    }

    /// <summary>Exports the composite of the previewed submesh after asking for a destination.</summary>
    public bool ExportVisibleSubmeshOnce()
    {
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string modelName, firstSubmeshName;
        if (!Gather(false, true, textures, suffixes, out modelName, out firstSubmeshName)) return false;

        string folder, baseName;
        // Both the model name and the base name come from the first submesh name, not from the
        // model.
        return textureExporter.ExportNamedTexturesAsk(textures, suffixes, firstSubmeshName, firstSubmeshName, true,
                                                      out folder, out baseName);
    }

    /// <summary>Collects the images to export and their filename suffixes.</summary>
    private bool Gather(bool allSubmeshes, bool merge,
        List<Texture2D> textures, List<string> suffixes, out string modelName, out string firstSubmeshName)
    {
        return Gather(allSubmeshes, merge, textures, suffixes, out modelName, out firstSubmeshName, false);
    }

    private bool Gather(bool allSubmeshes, bool merge,
        List<Texture2D> textures, List<string> suffixes, out string modelName, out string firstSubmeshName, bool planOnly)
    {
        modelName = "Texture";
        firstSubmeshName = "Texture";

        if (paintEngine == null || textureExporter == null || !paintEngine.isPainting)
        {
            Debug.LogWarning("[LayeredTextureExporter] Not painting / not wired - nothing to export.");
            return false;
        }

        modelName = appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
            ? appManager.currentModelName : "Texture";

        List<int> indices = new List<int>();
        List<PaintManager> managers = ResolveSubmeshes(allSubmeshes, indices);
        if (managers.Count == 0)
        {
            Debug.LogWarning("[LayeredTextureExporter] No paintable submeshes found.");
            return false;
        }
        bool multiple = managers.Count > 1;
        List<string> names = ResolveSubmeshNames(indices);
        firstSubmeshName = names.Count > 0 ? UdimExportNaming.StripMarker(names[0]) : modelName;

        // Undo recording is off while composites render, because CompositeSubmesh may toggle
        // layers and re-render. The finally block turns it back on even if rendering throws.
        bool undoOff = paintEngine != null;
        if (undoOff) paintEngine.SetUndoRecordingEnabled(false);
        try
        {
            if (merge)
            {
                for (int i = 0; i < managers.Count; i++)
                {
                    // A lone submesh gets no suffix unless its name carries a UDIM tile marker,
                    // which must always reach the file name.
                    string suffix = (multiple || IsTileName(names[i])) ? "_" + names[i] : "";
                    // Plan mode only fills suffixes; textures may be null there. A plan can list
                    // more entries than a real export, because real reads that return null are
                    // skipped.
                    if (planOnly) { suffixes.Add(suffix); continue; }
                    Texture2D tex = CompositeSubmesh(managers[i], false);
                    if (tex == null) continue;
                    textures.Add(tex);
                    suffixes.Add(suffix);
                }
            }
            else
            {
                int bigCount = 0;
                List<List<int>> layerIndexPerManager = new List<List<int>>();
                for (int m = 0; m < managers.Count; m++)
                {
                    List<int> included = IncludedLayerIndices(managers[m], false);
                    layerIndexPerManager.Add(included);
                    if (included.Count > bigCount) bigCount = included.Count;
                }
                // Layer numbers appear on every file once any submesh has more than one visible
                // layer. For example, with counts 1 and 3, the single layer is still named with
                // _L1.
                bool showLayerNumber = bigCount > 1;

                for (int m = 0; m < managers.Count; m++)
                {
                    List<int> included = layerIndexPerManager[m];
                    for (int k = 0; k < included.Count; k++)
                    {
                        string suffix = (multiple || IsTileName(names[m]) ? "_" + names[m] : "")
                                        + (showLayerNumber ? "_L" + (k + 1) : "");
                        if (planOnly) { suffixes.Add(suffix); continue; }
                        Texture2D tex = ReadLayer(managers[m], included[k]);
                        if (tex == null) continue;
                        textures.Add(tex);
                        suffixes.Add(suffix);
                    }
                }
            }
        }
        finally
        {
            if (undoOff) paintEngine.SetUndoRecordingEnabled(true);
        }

        // An export in which every read failed counts as a failure.
        return planOnly ? suffixes.Count > 0 : textures.Count > 0;
    }

    /// <summary>
    /// What an export WOULD be named, without rendering or saving anything: each texture's filename suffix,
    /// in the same order the export produces them, plus firstSubmeshName.
    /// </summary>
    public bool PlanSuffixes(bool allSubmeshes, bool merge, List<string> suffixes, out string modelName, out string firstSubmeshName)
    {
        return Gather(allSubmeshes, merge, null, suffixes, out modelName, out firstSubmeshName, true);
    }

    /// <summary>
    /// The filename suffix each submesh's composite gets when every submesh is exported, keyed by
    /// positional submesh index, plus firstSubmeshName.
    /// </summary>
    public bool PlanCompositeSuffixByPositional(Dictionary<int, string> suffixOf, out string firstSubmeshName)
    {
        suffixOf.Clear();
        firstSubmeshName = appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
            ? appManager.currentModelName : "Texture";
        if (paintEngine == null || !paintEngine.isPainting) return false;

        List<int> indices = new List<int>();
        List<PaintManager> managers = ResolveSubmeshes(true, indices);
        if (managers.Count == 0) return false;

        bool multiple = managers.Count > 1;
        List<string> names = ResolveSubmeshNames(indices);
        if (names.Count > 0) firstSubmeshName = UdimExportNaming.StripMarker(names[0]);

        for (int i = 0; i < indices.Count; i++)
        {
            // Keys are positional indices, so uninitialised submeshes are simply absent from the
            // map.
            suffixOf[indices[i]] = (multiple || IsTileName(names[i])) ? "_" + names[i] : "";
        }
        return true;
    }

    /// <summary>Exports without asking into folder under stem in format; extraSuffix is appended to every filename.</summary>
    public bool ExportToFolder(bool allSubmeshes, bool merge, string folder, string stem, TextureFileFormat format, string extraSuffix)
    {
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string modelName, firstSubmeshName;
        if (!Gather(allSubmeshes, merge, textures, suffixes, out modelName, out firstSubmeshName)) return false;

        if (!string.IsNullOrEmpty(extraSuffix))
        {
            for (int i = 0; i < suffixes.Count; i++) suffixes[i] = suffixes[i] + extraSuffix;
        }

        if (string.IsNullOrEmpty(stem)) stem = modelName;

        bool ok = textureExporter.ExportNamedTexturesToFolder(textures, suffixes, stem, folder, true, firstSubmeshName, format);
        if (!ok) return false;
        // Only the first file's path is marked. When there are no suffixes, the stem alone is
        // used.
        if (exportDirty != null) exportDirty.MarkExported(Path.Combine(folder, stem + (suffixes.Count > 0 ? suffixes[0] : "") + "." + TextureFileFormats.Extension(format)));
        return true;
    }

    private List<PaintManager> ResolveSubmeshes(bool allSubmeshes, List<int> indices)
    {
        List<PaintManager> managers = new List<PaintManager>();
        if (allSubmeshes)
        {
            for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            {
                PaintManager pm = paintEngine.activePaintManagers[i];
                if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
                managers.Add(pm);
                if (indices != null) indices.Add(i);
            }
            return managers;
        }

        int positional = 0;
        if (uvPreview != null && uvPreview.previewPanel != null)
            positional = uvPreview.previewPanel.currentSubmeshIndex;

        // Exporting only the previewed submesh also pulls in its UDIM siblings, so every tile of a
        // set is exported together.
        var siblings = UdimExportNaming.SiblingPositionals(paintEngine, positional);
        for (int i = 0; i < siblings.Count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(siblings[i]);
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            managers.Add(pm);
            if (indices != null) indices.Add(siblings[i]);
        }
        return managers;
    }

    /// <summary>True for a name that already carries a UDIM tile marker ('@').</summary>
    private static bool IsTileName(string name)
    {
        return !string.IsNullOrEmpty(name) && name.IndexOf('@') >= 0;
    }

    /// <summary>
    /// Filename part per resolved submesh, same order as the managers: the tile marker when the
    /// submesh has one, else its unique mesh name, else its 1-based position.
    /// </summary>
    private List<string> ResolveSubmeshNames(List<int> indices)
    {
        var names = new List<string>();
        var taken = new HashSet<string>();
        for (int i = 0; i < indices.Count; i++)
        {
            int positional = indices[i];
            string marked = UdimExportNaming.TileSuffix(paintEngine, positional);
            // The leading underscore is trimmed because Gather adds its own separator.
            if (marked != null) { names.Add(marked.TrimStart('_')); continue; }
            string part = ExportFileNamer.MeshNamePart(paintEngine.GetProperSubmeshName(positional));
            // The fallback is the 1-based position. For example, positional 0 is named "1".
            if (part == null) part = (positional + 1).ToString();
            // Duplicate mesh names are made unique through the shared set, so two files never
            // collide.
            names.Add(ExportFileNamer.Uniquify(part, taken));
        }
        return names;
    }

    /// <summary>
    /// Indices of the layers that have a render texture; hidden layers are included only when
    /// allLayers is set.
    /// </summary>
    private List<int> IncludedLayerIndices(PaintManager pm, bool allLayers)
    {
        var included = new List<int>();
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return included;

        for (int i = 0; i < lc.Layers.Count; i++)
        {
            ILayer l = lc.Layers[i];
            if (l == null) continue;
            if (l.RenderTexture == null) continue;
            if (!allLayers && !l.Enabled) continue;
            included.Add(i);
        }
        return included;
    }

    /// <summary>
    /// The composited result of one positional submesh; allLayers shows hidden layers for the
    /// duration of the render.
    /// </summary>
    public Texture2D GetSubmeshComposite(int positional, bool allLayers)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null) return null;
        return CompositeSubmesh(pm, allLayers);
    }

    private Texture2D CompositeSubmesh(PaintManager pm, bool allLayers)
    {
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null || lc.Layers.Count == 0) return null;

        bool[] enabledStates = null;
        // Enabling all layers needs a render before reading and another render after restoring,
        // otherwise the visible result keeps the hidden layers.
        if (allLayers)
        {
            enabledStates = new bool[lc.Layers.Count];
            for (int i = 0; i < lc.Layers.Count; i++)
            {
                enabledStates[i] = lc.Layers[i].Enabled;
                lc.Layers[i].Enabled = true;
            }
            pm.Render();
        }

        Texture2D result = pm.GetResultTexture(true);

        if (allLayers)
        {
            // The length guard covers layers added to the list while the render was running.
            for (int i = 0; i < lc.Layers.Count && i < enabledStates.Length; i++)
                lc.Layers[i].Enabled = enabledStates[i];
            pm.Render();
        }
        return result;
    }

    /// <summary>Reads one layer, with its layer effects applied, back into a new texture. Returns null on failure.</summary>
    private Texture2D ReadLayer(PaintManager pm, int layerIndex)
    {
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return null;
        if (layerIndex < 0 || layerIndex >= lc.Layers.Count) return null;
        RenderTexture layerRt = lc.Layers[layerIndex].RenderTexture;
        if (layerRt == null) return null;

        // If the effect hook gives back no render texture, the raw layer is read instead.
        RenderTexture tinted = XDPaint.JalnoNorHooks.ApplyLayerEffects(lc, layerIndex, layerRt) as RenderTexture;
        if (tinted == null) tinted = layerRt;

        // Pixels are read at the untinted layer's size. A tinted texture with a different size
        // would be read only up to that size.
        Texture2D shot = new Texture2D(layerRt.width, layerRt.height, TextureFormat.ARGB32, false);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = tinted;
        shot.ReadPixels(new Rect(0, 0, layerRt.width, layerRt.height), 0, 0, false);
        shot.Apply();
        RenderTexture.active = prev;
        return shot;
    }

    /// <summary>Why the last shared build failed, or what it merged.</summary>
    public string lastSharedNote = "";
}
