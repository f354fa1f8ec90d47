using System.Collections.Generic;
using UnityEngine;

// Catches whatever PBR maps an import brought along, and saves a little
// block of data for every material slot found, so the PBR view can build its
// own copy of each channel later on.
//
// Each map has to be SAVED as it comes off the model; the sets are keyed by
// renderer and material slot.
//
// Two layouts are told apart (see PbrMapLayout): Unity's own and glTF's,
// picked from the file extension of the current import.
public class ImportedPbrMapCapture : MonoBehaviour
{
    public ModelImporter modelImporter;
    // Separately saved roughness / glossiness maps (and height maps), looked up
    // per renderer and slot. Optional: without one only the maps on the
    // material itself are captured.
    public ImportedRoughnessMapCapture roughnessSources;
    // Height maps read straight from a GLB file. Only used for glTF imports.
    public GlbHeightMapReader glbHeightReader;
    // Separate-file PBRs (megascans, PolyHaven-style downloads): picks up
    // floating map files beside the model's color files. Optional: without it
    // separate-file PBRs only get what the import itself supplied.
    public ImportedSiblingMapFinder siblingFinder;
    public bool captureEnabled = true;
    public bool logCaptures;
    public List<ImportedPbrMapSet> captured = new List<ImportedPbrMapSet>();

    public void ProcessModel(GameObject model)
    {
        // Cleared before the early return, so a disabled capture or a null model never leaves the
        // previous model's sets to be found by Lookup.
        captured.Clear();
        if (!captureEnabled || model == null) return;
        PbrMapLayout layout = LayoutForCurrentImport();
        // Inactive children are included, so parts hidden at import time still get their maps
        // captured.
        Renderer[] rends = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < rends.Length; r++)
        {
            Renderer rend = rends[r];
            if (rend == null) continue;
            Material[] mats = rend.sharedMaterials;
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null) continue;
                // The slot index m is the material's position in sharedMaterials, and Lookup
                // matches on that same index.
                ImportedPbrMapSet set = Capture(rend, m, mat, layout, roughnessSources);
                if (set != null)
                {
                    captured.Add(set);
                    if (logCaptures) Debug.Log("[ImportedPbrMapCapture] " + set);
                }
            }
        }
        // Sibling files run after every slot is captured, so they only fill channels the import
        // itself left empty.
        if (siblingFinder != null) siblingFinder.FillFromSiblings(captured);
        // The name->map resolutions this import made must not be handed to a
        // later model naming the same file.
        ModelTextureMapper.ClearResolved();
        // GLB height maps run last and only for glTF layouts, over the sets the sibling pass may
        // already have filled.
        if (glbHeightReader != null && layout == PbrMapLayout.Gltf && modelImporter != null)
            glbHeightReader.Apply(modelImporter.currentFilePath, captured);
        if (logCaptures) Debug.Log("[ImportedPbrMapCapture] captured " + captured.Count + " material(s) with PBR maps, layout " + layout + ".");
    }
    // The set captured for a given renderer's material slot, or null if that
    // material has no usable maps.
    public ImportedPbrMapSet Lookup(Renderer renderer, int subMesh)
    {
        if (renderer == null) return null;
        // Linear scan; the first set matching both renderer and slot wins.
        for (int i = 0; i < captured.Count; i++)
        {
            ImportedPbrMapSet s = captured[i];
            if (s != null && s.renderer == renderer && s.subMesh == subMesh) return s;
        }
        return null;
    }
    public void Clear()
    {
        captured.Clear();
        // Textures owned by the helpers are released here; captured sets still pointing at them
        // must not be used after this.
        if (glbHeightReader != null) glbHeightReader.ReleaseTextures();
        if (siblingFinder != null) siblingFinder.ReleaseOwned();
    }
    // The file extension picks the texture layout.
    public PbrMapLayout LayoutForCurrentImport()
    {
        string path = modelImporter != null ? modelImporter.currentFilePath : null;
        // No path or no extension falls back to the Unity layout, as does any extension other than
        // .glb or .gltf, compared case-insensitively.
        if (string.IsNullOrEmpty(path)) return PbrMapLayout.Unity;
        string ext = System.IO.Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return PbrMapLayout.Unity;
        ext = ext.ToLowerInvariant();
        if (ext == ".glb" || ext == ".gltf") return PbrMapLayout.Gltf;
        return PbrMapLayout.Unity;
    }
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int SpecGlossMapId = Shader.PropertyToID("_SpecGlossMap");
    private static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");
    private static readonly int OcclusionMapId = Shader.PropertyToID("_OcclusionMap");
    private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
    private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    private static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");
    private static readonly int BumpScaleId = Shader.PropertyToID("_BumpScale");

    // Reads one material slot's maps and factors; null when it has neither
    // PBR maps nor a base color map.
    private static ImportedPbrMapSet Capture(Renderer rend, int subMesh, Material mat,
        PbrMapLayout layout, ImportedRoughnessMapCapture roughnessSources)
    {
        ImportedPbrMapSet set = new ImportedPbrMapSet();
        set.renderer = rend;
        set.subMesh = subMesh;
        set.material = mat;
        set.layout = layout;

        if (mat.HasProperty(MetallicGlossMapId)) set.metallicRoughnessMap = mat.GetTexture(MetallicGlossMapId);
        // The specular-gloss map is only a fallback, read when no metallic-gloss map was found.
        if (set.metallicRoughnessMap == null && mat.HasProperty(SpecGlossMapId)) set.metallicRoughnessMap = mat.GetTexture(SpecGlossMapId);

        if (mat.HasProperty(BumpMapId)) set.normalMap = mat.GetTexture(BumpMapId);
        if (mat.HasProperty(OcclusionMapId)) set.occlusionMap = mat.GetTexture(OcclusionMapId);
        if (mat.HasProperty(EmissionMapId)) set.emissiveMap = mat.GetTexture(EmissionMapId);

        if (roughnessSources != null)
        {
            ImportedRoughnessSource s = roughnessSources.Lookup(rend, subMesh);
            if (s != null)
            {
                // A roughness source can carry only a height map; its texture field is then null
                // and the set gets no separate roughness map.
                set.heightMap = s.height;
                set.roughnessMap = s.texture;
                set.roughnessMapIsGloss = s.isGloss;
            }
        }

        // The URP base map is preferred; the built-in main texture is only a fallback.
        if (mat.HasProperty(BaseMapId)) set.baseColorMap = mat.GetTexture(BaseMapId);
        if (set.baseColorMap == null && mat.HasProperty(MainTexId)) set.baseColorMap = mat.GetTexture(MainTexId);

        // A slot with only a base color map is still kept, so the sibling finder can use its color
        // file to find loose maps.
        if (!set.HasAnyMap() && set.baseColorMap == null) return null;

        if (mat.HasProperty(MetallicId)) set.metallicFactor = Mathf.Clamp01(mat.GetFloat(MetallicId));
        // Smoothness is flipped into roughness: smoothness 0.3 gives roughnessFactor 0.7. Values
        // outside 0..1 are clamped.
        if (mat.HasProperty(SmoothnessId)) set.roughnessFactor = Mathf.Clamp01(1f - mat.GetFloat(SmoothnessId));
        else if (mat.HasProperty(GlossinessId)) set.roughnessFactor = Mathf.Clamp01(1f - mat.GetFloat(GlossinessId));
        // Normal scale is not clamped, unlike the metallic and roughness factors.
        if (mat.HasProperty(BumpScaleId)) set.normalScale = mat.GetFloat(BumpScaleId);

        return set;
    }
}

public class ImportedPbrMapSet
{
    public Renderer renderer;
    public int subMesh;
    public Material material;
    public PbrMapLayout layout;

    public Texture baseColorMap;
    public Texture metallicRoughnessMap;  // channel meaning depends on layout
    public Texture metallicMap;           // a separate metallic map
    public Texture normalMap;
    public Texture emissiveMap;
    public Texture roughnessMap;          // a separate roughness or glossiness map
    public bool roughnessMapIsGloss;      // set if that separate map is a GLOSSINESS map
    public Texture occlusionMap;
    public Texture heightMap;

    public float metallicFactor = 1f;
    public float roughnessFactor = 1f;
    public float normalScale = 1f;

    /// <summary>
    /// Base color is not counted here; Capture checks it separately.
    /// </summary>
    public bool HasAnyMap()
    {
        return metallicRoughnessMap != null || metallicMap != null || normalMap != null
            || occlusionMap != null || roughnessMap != null || heightMap != null || emissiveMap != null;
    }

    public override string ToString()
    {
        return "[" + (renderer != null ? renderer.gameObject.name : "null") + " sub " + subMesh
            + " layout=" + layout
            + " mr=" + (metallicRoughnessMap != null ? metallicRoughnessMap.width + "x" + metallicRoughnessMap.height : "-")
            + " n=" + (normalMap != null ? normalMap.width + "x" + normalMap.height : "-")
            + " rough=" + (roughnessMap != null ? roughnessMap.width + "x" + roughnessMap.height + (roughnessMapIsGloss ? "(gloss)" : "") : "-")
            + " ao=" + (occlusionMap != null ? occlusionMap.width + "x" + occlusionMap.height : "-")
            + " metallicFactor=" + metallicFactor + " roughnessFactor=" + roughnessFactor + "]";
    }
}
