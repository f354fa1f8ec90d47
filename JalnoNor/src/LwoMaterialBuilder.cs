using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
/// Builds Unity materials from LightWave surfaces.
public static class LwoMaterialBuilder
{
    const string LogPrefix = "[LwoMaterialBuilder]";

    /// Appended to a texture asset's name once its green channel has been
    /// flipped, so a shared texture flips at most once.
    const string FlippedMark = " [lwo-flipY]";

    /// One material per surface name. With importTextures set, the colour,
    /// metallic and normal maps are bound; roughness and height images are
    /// handed to the optional roughnessCapture.
    public static Material[] Build(
        LwoDocument doc,
        List<string> surfaceNames,
        string lwoPath,
        bool importTextures,
        Dictionary<string, Texture2D> textureCache,
        Renderer renderer,
        ImportedRoughnessMapCapture roughnessCapture)
    {
        // Lets a surface with no clip of its own use the file's only clip.
        bool allowSingleClip = importTextures && SingleClipFallbackAllowed(doc);
        Material[] materials = new Material[surfaceNames.Count];
        // The list is static and shared, so it is cleared at the start and end of every Build.
        unreadableTextures.Clear();
        for (int i = 0; i < surfaceNames.Count; i++)
        {
            Material m = CreateDefaultMaterial();
            m.name = surfaceNames[i];
            materials[i] = m;

            if (!importTextures)
                continue;

            LwoSurface surf = doc.FindSurface(surfaceNames[i]);
            int cidx = surf != null ? surf.clipIndex : -1;
            // The fallback takes clips[0], which exists because the fallback requires exactly one
            // clip.
            if (cidx < 0 && allowSingleClip)
                cidx = doc.clips[0].index;

            if (cidx >= 0)
            {
                // The colour map loads as sRGB; data maps below load as linear and are cached
                // under a separate key.
                Texture2D tex = CachedClipTexture(doc, cidx, lwoPath, false, textureCache);
                ImportedMaterialFactory.ApplyColorTexture(m, tex);
            }

            // A surface name not found in the document gets only the colour map, if any.
            if (surf == null)
                continue;

            // Metallic drives _MetallicGlossMap.
            if (surf.metallicClipIndex >= 0)
            {
                Texture2D tex = CachedClipTexture(doc, surf.metallicClipIndex, lwoPath, true, textureCache);
                if (tex != null && m.HasProperty("_MetallicGlossMap"))
                {
                    m.SetTexture("_MetallicGlossMap", tex);
                    NoteScalarOutput(surf.name, "Metallic", surf.metallicOutput);
                }
            }

            if (surf.normalClipIndex >= 0)
            {
                Texture2D tex = CachedClipTexture(
                    doc, surf.normalClipIndex, lwoPath, true, textureCache);
                if (tex != null && m.HasProperty("_BumpMap"))
                {
                    // The green channel flips once - guarded by the name
                    // mark, since the same cached texture can serve several
                    // surfaces.
                    if (surf.normalInvertY && !IsFlipped(tex))
                    {
                        tex = MapPixelCorrections.FlipGreen(tex);
                        MarkFlipped(tex);
                        // The flipped copy replaces the cache entry, so later surfaces see the
                        // mark and skip flipping.
                        textureCache[TextureCacheKey(surf.normalClipIndex, true)] = tex;
                    }
                    m.SetTexture("_BumpMap", tex);
                }
            }

            // Roughness and height have no slot of their own - they go to
            // the roughness capture.
            Texture2D roughness = surf.roughnessClipIndex >= 0
                ? CachedClipTexture(doc, surf.roughnessClipIndex, lwoPath, true, textureCache) : null;
            Texture2D height = surf.heightClipIndex >= 0
                ? CachedClipTexture(doc, surf.heightClipIndex, lwoPath, true, textureCache) : null;
            if (roughness != null)
                NoteScalarOutput(surf.name, "Roughness", surf.roughnessOutput);
            // The source is added only when a capture and a renderer are supplied; the shorter
            // overload passes neither.
            if ((roughness != null || height != null)
                 && roughnessCapture != null && renderer != null)
                roughnessCapture.AddSource(renderer, i, roughness, height, false, surf.name);
        }

        ImageLoadAlert.Summary("Some textures in this model could not be read",
            unreadableTextures);
        unreadableTextures.Clear();

        return materials;
    }

    public static Material[] Build(
        LwoDocument doc,
        List<string> surfaceNames,
        string lwoPath,
        bool importTextures,
        Dictionary<string, Texture2D> textureCache)
    {
        return Build(doc, surfaceNames, lwoPath, importTextures, textureCache, null, null);
    }

    // A clip read as linear and as sRGB is cached under two keys.
    public static string TextureCacheKey(int clipIndex, bool linear)
    {
        // E.g. clip 3 gives "3:srgb" or "3:linear".
        return clipIndex + (linear ? ":linear" : ":srgb");
    }

    static Texture2D CachedClipTexture(
        LwoDocument doc, int clipIndex, string lwoPath,
        bool linear, Dictionary<string, Texture2D> textureCache)
    {
        string key = TextureCacheKey(clipIndex, linear);
        Texture2D tex;
        if (!textureCache.TryGetValue(key, out tex))
        {
            tex = LoadClipTexture(doc, clipIndex, lwoPath, linear);
            // Failed loads are cached as null, so one bad clip is tried only once per cache.
            textureCache[key] = tex;
        }
        return tex;
    }

    // A scalar input wired from an output other than colour, luma or red
    // stays a warning, never a refusal.
    static void NoteScalarOutput(string surfaceName, string input, string output)
    {
        if (string.IsNullOrEmpty(output) || output == "Color" || output == "Luma" || output == "Red")
            return;
        Debug.LogWarning(LogPrefix + " Surface '" + surfaceName + "': " +
            input + " is wired from the image's " + output +
            " output; JalnoNor reads the red channel instead.");
    }

    static bool IsFlipped(Texture2D tex)
    {
        // The mark lives in the asset name; renaming the texture drops it.
        return tex != null && tex.name != null && tex.name.EndsWith(FlippedMark);
    }

    static void MarkFlipped(Texture2D tex)
    {
        if (tex != null && !IsFlipped(tex))
            tex.name = tex.name + FlippedMark;
    }

    /// True when the file declares exactly one CLIP, no surface names a clip
    /// of its own, and at most one surface could use it.
    public static bool SingleClipFallbackAllowed(LwoDocument doc)
    {
        if (doc == null || doc.clips.Count != 1)
            return false;
        for (int i = 0; i < doc.surfaces.Count; i++)
            if (doc.surfaces[i].clipIndex >= 0)
                return false;
        if (doc.surfaces.Count > 1)
            return false;
        // With no surfaces, more than one tag means several polygon groups could claim the clip.
        if (doc.surfaces.Count == 0 && doc.tags.Count > 1)
            return false;
        return true;
    }

    public static Material CreateDefaultMaterial()
    {
        return ImportedMaterialFactory.CreateWhite("Default");
    }

    static Texture2D LoadClipTexture(LwoDocument doc, int clipIndex, string lwoPath, bool linear)
    {
        LwoClip clip = doc.FindClip(clipIndex);
        if (clip == null || string.IsNullOrEmpty(clip.fileName))
        {
            Debug.LogWarning(LogPrefix + " Surface references CLIP " + clipIndex +
                " which has no still-image file - painting starts blank.");
            return null;
        }
        string path = ResolveClipPath(clip.fileName, lwoPath);
        if (path == null)
        {
            Debug.LogWarning(LogPrefix + " Texture not found for CLIP " + clipIndex +
                " ('" + clip.fileName + "') - imported white.");
            return null;
        }
        // The resolved path is stored on the clip for later use.
        clip.resolvedPath = path;
        try
        {
            Texture2D loaded = ImageFileLoader.Load(path, linear, true);
            if (loaded == null)
            {
                Debug.LogWarning(LogPrefix + " Could not decode texture: " + path + " - " + ImageFileLoader.LastError);
                unreadableTextures.Add(Path.GetFileName(path) + " - " + ImageFileLoader.LastError);
                return null;
            }
            // Repeat wrapping lets UVs outside 0 to 1 tile.
            loaded.wrapMode = TextureWrapMode.Repeat;
            loaded.filterMode = FilterMode.Bilinear;
            Debug.Log(LogPrefix + " Loaded LWO texture (" + (linear ? "linear" : "sRGB") + "): " + path);
            return loaded;
        }
        catch (Exception ex)
        {
            Debug.LogWarning(LogPrefix + " Texture load failed (" + path + "): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Search order: the absolute volume-prefixed path, the rooted path, shorter tails relative to
    /// the .lwo folder, Images beside it, Images one level up, then a recursive scan. Returns null
    /// if nothing matches.
    /// </summary>
    public static string ResolveClipPath(string neutralName, string lwoPath)
    {
        if (string.IsNullOrEmpty(neutralName))
            return null;

        string lwoDir = "";
        try { lwoDir = Path.GetDirectoryName(lwoPath); }
        catch { }

        string forSegs = neutralName;
        string absoluteFromIso = null;
        // A colon at index 0 is not treated as a volume prefix.
        int colon = neutralName.IndexOf(':');
        if (colon > 0)
        {
            string index = neutralName.Substring(0, colon);
            string isoPath = neutralName.Substring(colon + 1).TrimStart('/');
            // E.g. "2:/tex/a.png" becomes "2:" + separator + "tex" + separator + "a.png".
            absoluteFromIso = index + ":" + Path.DirectorySeparatorChar +
                              isoPath.Replace('/', Path.DirectorySeparatorChar);
            // A leading "N:/" is the mount index, never a folder name -
            // only the tail joins relative to the file.
            forSegs = isoPath;
        }

        forSegs = forSegs.Replace('\\', Path.DirectorySeparatorChar)
                         .Replace('/', Path.DirectorySeparatorChar);

        if (absoluteFromIso != null && File.Exists(absoluteFromIso))
            return absoluteFromIso;

        string absolute = neutralName
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(absolute) && File.Exists(absolute))
            return absolute;

        if (string.IsNullOrEmpty(lwoDir))
            return null;

        // Try ever shorter tails of the stored path relative to the .lwo's folder.
        foreach (string suffix in RelativeSuffixes(forSegs))
        {
            string candidate = SafeCombine(lwoDir, suffix);
            if (candidate != null && File.Exists(candidate))
                return candidate;
        }

        string fileName = FileNameOf(forSegs);
        if (!string.IsNullOrEmpty(fileName))
        {
            string sibling = SafeCombine(SafeCombine(lwoDir, "Images"), fileName);
            if (sibling != null && File.Exists(sibling))
                return sibling;

            // Exports often live in <model>/Exports/ while textures sit in
            // <model>/Images/.
            string modelRoot = SafeCombine(lwoDir, ".." + Path.DirectorySeparatorChar + "Images");
            string above = modelRoot != null ? SafeCombine(modelRoot, fileName) : null;
            if (above != null && File.Exists(above))
                return above;

            // Deep scan: walk down from the .lwo's folder and take the first
            // file with that name.
            try
            {
                if (Directory.Exists(lwoDir))
                {
                    // Scans the whole subtree, which can be slow on large folders; any IO error
                    // simply ends the search.
                    string[] found = Directory.GetFiles(lwoDir, fileName, SearchOption.AllDirectories);
                    if (found.Length > 0)
                        return found[0];
                }
            }
            catch { }
        }

        return null;
    }

    // Progressively shorter relative paths, so "/CASE_PROJS/Foo/Mat.png"
    // still finds "Mat.png" beside an LWO that only kept its parent folder.
    static IEnumerable<string> RelativeSuffixes(string path)
    {
        // E.g. "a/b/c.png" yields "a/b/c.png", then "b/c.png", then "c.png".
        string current = path;
        while (!string.IsNullOrEmpty(current))
        {
            yield return current;
            int sep = current.IndexOf(Path.DirectorySeparatorChar);
            if (sep < 0)
                yield break;
            current = current.Substring(sep + 1);
        }
    }

    static string FileNameOf(string path)
    {
        try { return Path.GetFileName(path); }
        catch { return null; }
    }

    static string SafeCombine(string a, string b)
    {
        if (a == null || b == null)
            return null;
        // GetFullPath resolves the "..", and invalid paths return null instead of throwing.
        try { return Path.GetFullPath(Path.Combine(a, b)); }
        catch { return null; }
    }

    // Textures that failed to decode during one Build, reported together.
    static readonly List<string> unreadableTextures = new List<string>();
}
