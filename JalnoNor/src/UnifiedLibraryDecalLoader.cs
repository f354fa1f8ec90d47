// The unified library's "place as decal or alpha" action.
//
// A 2D decal can't be painted as a solid image: the renderer needs a single-channel mask it can
// tile, soften and tint. JalnoNor already owns the conversion that turns an image into a usable
// brush. This file only routes the click into it and adds the result to Brushes.

using System;
using System.IO;
using UnityEngine;

public class UnifiedLibraryDecalLoader : MonoBehaviour
{
    public StampManager stampManager;
    public StampsPanel stampsPanel;

    // Counters rather than flags, so a caller can tell a fresh placement from a reused one.
    public int loaded;
    public int reused;

    public string lastPath = "";
    public string lastError = "";

    // The same file placed twice is usually an accident. Match only while the mask is still in
    // the brush list; if the user has cleared Brushes since, the stamp is really gone and a fresh
    // copy is the right call.
    private readonly System.Collections.Generic.Dictionary<string, Texture2D> added =
        new System.Collections.Generic.Dictionary<string, Texture2D>();

    // Returns the Brushes index the decal now lives at, or -1 when it couldn't be placed (and
    // lastError says why). Selects it, so the click leaves the user holding the brush they asked
    // for instead of making them hunt for it.
    public int EnsureStamp(string path, string title)
    {
        lastError = "";
        lastPath = path;
        // Found on demand, inactive objects included, so the loader works even when nothing was
        // assigned in the inspector.
        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        if (stampsPanel == null) stampsPanel = FindObjectOfType<StampsPanel>(true);
        if (stampManager == null)
        {
            lastError = "Brushes are not available in this build.";
            return -1;
        }
        if (string.IsNullOrEmpty(path))
        {
            lastError = "That decal has no file.";
            return -1;
        }

        // The cache holds the stored Brushes texture, not the mask built here, so IndexOf can find
        // it; a destroyed texture compares equal to null and falls through to a fresh load.
        if (added.TryGetValue(path, out Texture2D existing) && existing != null)
        {
            int already = stampManager.stampTextures.IndexOf(existing);
            if (already >= 0)
            {
                reused++;
                if (stampsPanel != null) stampsPanel.ApplyStampSelection(already);
                else stampManager.SelectStamp(already);
                return already;
            }
            // The cached texture is no longer in Brushes, so the entry is stale and the file is
            // loaded again.
            added.Remove(path);
        }

        Texture2D image = null;
        Texture2D mask = null;
        try
        {
            if (!File.Exists(path))
            {
                lastError = "The decal file is missing: " + path;
                return -1;
            }
            byte[] bytes = File.ReadAllBytes(path);
            image = ImageFileLoader.LoadFromBytes(bytes, path, false, false);
            if (image == null)
            {
                lastError = "JalnoNor could not read " + Path.GetFileName(path) + ".";
                return -1;
            }

            mask = LuminanceAlpha.BuildMask(image, false, title);
            if (mask == null)
            {
                lastError = "JalnoNor could not turn " + title + " into a brush.";
                return -1;
            }
            int index = stampManager.AddImageStampFromTexture(mask, title, false);
            if (index < 0)
            {
                lastError = "JalnoNor could not add " + title + " to Brushes.";
                return -1;
            }
            // Caches the texture Brushes actually holds at that index, which is what the reuse
            // check above looks up.
            added[path] = stampManager.stampTextures[index];
            loaded++;

            // RefreshAndSelect rather than ApplyStampSelection, because the panel has to rebuild
            // to show the new slot before selecting it.
            if (stampsPanel != null) stampsPanel.RefreshAndSelect(index);
            else stampManager.SelectStamp(index);
            return index;
        }
        catch (Exception e)
        {
            lastError = "Loading " + title + " failed: " + e.Message;
            Debug.LogError("[UnifiedLibrary] " + lastError);
            return -1;
        }
        finally
        {
            // The image and mask are working copies, destroyed on every exit path, success
            // included; the reuse check relies on Brushes holding its own texture.
            if (image != null) Destroy(image);
            if (mask != null) Destroy(mask);
        }
    }
}
