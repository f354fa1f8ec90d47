using System.Collections.Generic;
using System.IO;
using UnityEngine;
using JalnoNor.PBR;

// Picks up PBR maps stored as their own files beside the model - the
// megascans / polyhaven download layout - filling only channels the import
// itself left empty.
//
// File names are read through MegascansSuffixMap: "_Roughness" belongs to the
// roughness layer, never to normal (an image is not opened until its file
// name has proven it addresses a layer this part still lacks). Every file
// read here is a full-resolution image: they stay alive as long as their set,
// and are released on the next load through the owned list.
public class ImportedSiblingMapFinder : MonoBehaviour
{
    public MegascansSuffixMap suffixMap;
    // Designer switch: search for sibling PBR map files beside the model's
    // color files.
    public bool searchSiblings = true;

    public ModelImporter modelImporter;

    // How many extra folder levels to look in, on top of the model's own
    // folder. 0 = the model's folder only; 2 handles textures/ and
    // textures/4k/ layouts while keeping the search bounded.
    public int folderSearchDepth = 2;

    public bool logFinds = true;
    public string lastReport = "";
    public int lastFilledMaps;
    public int lastFilledParts;

    private readonly List<Texture2D> owned = new List<Texture2D>();

    // Returns the number of maps filled in; the report says where they came
    // from.
    public int FillFromSiblings(List<ImportedPbrMapSet> sets)
    {
        // The previous load's textures are destroyed first, even if this call then returns early.
        ReleaseOwned();
        lastFilledMaps = 0;
        lastFilledParts = 0;
        lastReport = "";
        if (!searchSiblings || sets == null || sets.Count == 0) return 0;
        // Inactive objects are searched too, so a disabled suffix map is still found.
        if (suffixMap == null) suffixMap = Object.FindObjectOfType<MegascansSuffixMap>(true);
        if (suffixMap == null) return 0;

        string modelPath = modelImporter != null ? modelImporter.currentFilePath : null;
        string modelDir = string.IsNullOrEmpty(modelPath) ? null : Path.GetDirectoryName(modelPath);

        // Many parts can share one color file; the scan runs once per
        // distinct color file rather than once per part, and each image is
        // loaded once.
        Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Dictionary<PaintChannel, MapPick>> collections = new Dictionary<string, Dictionary<PaintChannel, MapPick>>(System.StringComparer.OrdinalIgnoreCase);
        System.Text.StringBuilder detail = new System.Text.StringBuilder();

        for (int i = 0; i < sets.Count; i++)
        {
            ImportedPbrMapSet set = sets[i];
            // Only parts with a base color map can anchor the search, since the color file's name
            // sets the stem.
            if (set == null || set.baseColorMap == null) continue;
            string color = FindColorFile(set.baseColorMap.name, modelDir);
            if (string.IsNullOrEmpty(color)) continue;

            Dictionary<PaintChannel, MapPick> found;
            if (!collections.TryGetValue(color, out found))
            {
                found = CollectSiblings(color);
                collections[color] = found;
            }
            // An empty result is cached too, so a color file with no siblings is not scanned
            // again.
            if (found.Count == 0) continue;

            int added = 0;
            foreach (KeyValuePair<PaintChannel, MapPick> kv in found)
            {
                // Never splice a sibling map over a channel the part already
                // has (embedded maps and imports outrank loose files).
                if (HasChannel(set, kv.Key)) continue;
                // Loading happens only after HasChannel, so an image is opened only for a channel
                // this part still lacks.
                Texture2D tex = LoadOnce(kv.Value.path, loaded);
                // The same texture object can go to several parts that share a color file; it is
                // destroyed only once, through the owned list.
                if (tex != null && Assign(set, kv.Key, tex, kv.Value.invert)) added++;
            }
            if (added > 0)
            {
                lastFilledMaps += added;
                lastFilledParts++;
                detail.Append(" | ").Append(set.renderer != null ? set.renderer.name : "?")
                      .Append(" sub ").Append(set.subMesh).Append(" <- ").Append(Path.GetFileName(color))
                      .Append(": +").Append(added);
            }
        }

        lastReport = "[SiblingMaps] " + lastFilledMaps + " map(s) found beside the color files, on "
            + lastFilledParts + " part(s)." + detail;
        // Logged when any color file was scanned, even if nothing was filled.
        if (logFinds && (lastFilledMaps > 0 || collections.Count > 0)) Debug.Log(lastReport);
        return lastFilledMaps;
    }

    public void ReleaseOwned()
    {
        for (int i = 0; i < owned.Count; i++)
            if (owned[i] != null) Destroy(owned[i]);
        owned.Clear();
    }

    // Which file is this part's color map: the path the texture name was
    // resolved to during the import, or else a file with the same name in
    // the model folder or a few folders down.
    public string FindColorFile(string textureName, string modelDir)
    {
        if (string.IsNullOrEmpty(textureName)) return null;
        string resolved = ModelTextureMapper.ResolvedPathFor(textureName);
        if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved)) return resolved;
        if (string.IsNullOrEmpty(modelDir) || !Directory.Exists(modelDir)) return null;
        string stem = StripExtension(textureName);
        // A negative depth is treated as 0, which searches the model folder only.
        return SearchByStem(modelDir, stem, Mathf.Max(0, folderSearchDepth));
    }

    private string SearchByStem(string folder, string stem, int depth)
    {
        List<string> files = ImageFileExtensions.FilesIn(folder);
        if (files != null)
            for (int i = 0; i < files.Count; i++)
                if (string.Equals(Path.GetFileNameWithoutExtension(files[i]), stem, System.StringComparison.OrdinalIgnoreCase))
                    return files[i];
        // The current folder is checked before its subfolders, so a shallower match wins over a
        // deeper one.
        if (depth <= 0) return null;
        string[] subs;
        try { subs = Directory.GetDirectories(folder); }
        catch { return null; }
        for (int i = 0; i < subs.Length; i++)
        {
            string hit = SearchByStem(subs[i], stem, depth - 1);
            if (hit != null) return hit;
        }
        return null;
    }

    // Scans the color file's folder, strips each file's set suffix to get its
    // set stem, and keeps the files whose stem is the color file's own. Among
    // competing variants of one channel, the sharpest wins - with one
    // exception: an OpenGL normal map always replaces a DirectX-flavoured one,
    // so an OpenGL set stays consistent.
    public Dictionary<PaintChannel, MapPick> CollectSiblings(string albedoPath)
    {
        Dictionary<PaintChannel, MapPick> result = new Dictionary<PaintChannel, MapPick>();
        string dir = Path.GetDirectoryName(albedoPath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
        string setStem = SetStemOf(albedoPath);
        if (string.IsNullOrEmpty(setStem)) return result;

        List<string> files = ImageFileExtensions.FilesIn(dir);
        if (files == null) return result;
        for (int i = 0; i < files.Count; i++)
        {
            string f = files[i];
            if (string.Equals(f, albedoPath, System.StringComparison.OrdinalIgnoreCase)) continue;
            MegascansMapMatch m = suffixMap.Match(f);
            // Base color files are skipped: the color file itself anchors the set.
            if (m == null || !m.matched || m.channel == PaintChannel.Albedo) continue;
            string otherStem;
            if (!TryStripSuffix(f, m, out otherStem)) continue;
            // Only files with exactly the color file's stem belong to the set; for example,
            // "wood_dark_8k_Normal" matches "wood_dark_8k".
            if (!string.Equals(otherStem, setStem, System.StringComparison.OrdinalIgnoreCase)) continue;

            // Packed maps (ORM/ARM) are not handled here. Say so instead of
            // quietly loading them.
            if (m.packed)
            {
                if (logFinds) Debug.Log("[SiblingMaps] skipped " + Path.GetFileName(f)
                    + " - a packed ORM/ARM map; use Import Material Folder to unpack it.");
                continue;
            }

            MapPick existing;
            if (result.TryGetValue(m.channel, out existing))
            {
                bool better = m.resolution > existing.resolution;
                // A later OpenGL normal (flipGreen false) beats a DirectX-suffixed one even at a
                // lower resolution; equal resolutions otherwise keep the first file found.
                if (m.channel == PaintChannel.Normal && !m.flipGreen
                    && suffixMap.normalDxSuffixes.Contains(SuffixOf(existing.path)))
                    better = true; // OpenGL replaces DirectX
                if (!better) continue;
            }
            result[m.channel] = new MapPick { path = f, invert = m.invert, resolution = m.resolution };
        }
        return result;
    }

    // The set's own stem: the file name with its set suffix removed
    // ("wood_dark_8k_Albedo.png" -> "wood_dark_8k"). Without a recognised set
    // suffix, the file name without its extension.
    public string SetStemOf(string path)
    {
        MegascansMapMatch m = suffixMap.Match(path);
        string stem;
        if (m != null && m.matched && TryStripSuffix(path, m, out stem)) return stem;
        return Path.GetFileNameWithoutExtension(path);
    }

    private static bool TryStripSuffix(string path, MegascansMapMatch m, out string stem)
    {
        stem = "";
        if (m == null || string.IsNullOrEmpty(m.suffix)) return false;
        string name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(name)) return false;
        int at = name.ToLowerInvariant().LastIndexOf(m.suffix.ToLowerInvariant());
        // at must be above 0, so a name that is only the suffix, or begins with it, gives no stem.
        if (at <= 0) return false;
        // Separators before the suffix are trimmed: "wood_dark_8k_Albedo" gives "wood_dark_8k".
        stem = name.Substring(0, at).TrimEnd('_', '-', '.', ' ');
        return stem.Length > 0;
    }

    private string SuffixOf(string path)
    {
        MegascansMapMatch m = suffixMap.Match(path);
        return m != null ? (m.suffix ?? "") : "";
    }

    private Texture2D LoadOnce(string path, Dictionary<string, Texture2D> loaded)
    {
        Texture2D t;
        if (loaded.TryGetValue(path, out t)) return t;
        t = ImageFileLoader.Load(path, true, false);
        // A failed load is cached as null, so a bad file is tried and warned about only once.
        loaded[path] = t;
        if (t == null)
        {
            Debug.LogWarning("[SiblingMaps] could not read " + Path.GetFileName(path) + ": " + ImageFileLoader.LastError);
            return null;
        }
        t.name = Path.GetFileName(path);
        // Megascans maps are meant to be tiled, so they keep repeat wrapping.
        t.wrapMode = TextureWrapMode.Repeat;
        // The second argument makes the texture non-readable, freeing its CPU copy once it is
        // uploaded.
        t.Apply(false, true);
        // Only textures that loaded are owned, and ReleaseOwned destroys them on the next fill or
        // on Clear.
        owned.Add(t);
        return t;
    }

    private static bool HasChannel(ImportedPbrMapSet set, PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Normal:   return set.normalMap != null;
            // A packed metallic-roughness map counts as both metallic and roughness, so neither is
            // filled from loose files.
            case PaintChannel.Metallic: return set.metallicMap != null || set.metallicRoughnessMap != null;
            case PaintChannel.Rough:    return set.roughnessMap != null || set.metallicRoughnessMap != null;
            case PaintChannel.AO:       return set.occlusionMap != null;
            case PaintChannel.Height:   return set.heightMap != null;
            case PaintChannel.Emissive: return set.emissiveMap != null;
        }
        return true; // BaseColor: the color file anchored the collection
    }

    // False for a channel with no map slot in the set.
    private static bool Assign(ImportedPbrMapSet set, PaintChannel ch, Texture2D tex, bool invert)
    {
        switch (ch)
        {
            case PaintChannel.Normal:   set.normalMap = tex; return true;
            case PaintChannel.Metallic: set.metallicMap = tex; return true;
            // Normal rough maps hold roughness; glossiness maps hold SMOOTH,
            // and the flag decides which way the texture is read.
            case PaintChannel.Rough:    set.roughnessMap = tex; set.roughnessMapIsGloss = invert; return true;
            case PaintChannel.AO:       set.occlusionMap = tex; return true;
            case PaintChannel.Height:   set.heightMap = tex; return true;
            case PaintChannel.Emissive: set.emissiveMap = tex; return true;
        }
        return false;
    }

    private static string StripExtension(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        // Only known image extensions are removed, so a dot inside a plain texture name is kept.
        if (!ImageFileExtensions.Matches(name)) return name;
        return Path.GetFileNameWithoutExtension(name);
    }

    public class MapPick
    {
        public string path;
        public bool invert;
        public int resolution;
    }
}
