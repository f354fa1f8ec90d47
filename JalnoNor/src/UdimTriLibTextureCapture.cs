using System;
using System.Collections.Generic;
using TriLibCore;
using TriLibCore.General;
using TriLibCore.Interfaces;
using UnityEngine;

/// <summary>
/// Copies the texture references out of TriLib's load context into the
/// side table the tiler reads.
///
/// TriLib records, for every texture it loads, the reference it was
/// given and the file it resolved it to. They are read after the load
/// finishes, whichever loader assigned a texture to which slot.
/// </summary>
public static class UdimTriLibTextureCapture
{
    /// <summary>How many textures TriLib handed over last time.</summary>
    public static int lastRegistered;

    /// <summary>Reads the context the converter loaded with.</summary>
    public static void Capture(AssetLoaderContext context)
    {
        // Reset first so a failed or empty capture reports 0 rather than the previous count.
        lastRegistered = 0;
        if (context == null || UdimTextureSourceTable.Instance == null)
        {
            return;
        }

        // BasePath is recorded as each source's model directory, used later to resolve relative
        // references.
        string basePath = context.BasePath ?? "";

        // One failure while enumerating abandons the rest of the lists; what was registered before
        // it stays.
        try
        {
            foreach (KeyValuePair<ITexture, TextureLoadingContext> pair in context.LoadedTextures)
            {
                RegisterOne(pair.Value, basePath);
            }

            foreach (KeyValuePair<CompoundTextureKey, TextureLoadingContext> pair in context.LoadedCompoundTextures)
            {
                RegisterOne(pair.Value, basePath);
            }

            foreach (KeyValuePair<CompoundMaterialKey, TextureLoadingContext> pair in context.MaterialTextures)
            {
                RegisterOne(pair.Value, basePath);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[UdimTriLibTextureCapture] Could not read the loaded texture list: " + ex.Message);
        }
    }

    private static void RegisterOne(TextureLoadingContext tlc, string modelDirectory)
    {
        if (tlc == null || tlc.Texture == null)
        {
            return;
        }

        // Filename is the reference as written in the model; ResolvedFilename is the file TriLib
        // found for it.
        string filename = tlc.Texture.Filename;
        string resolved = tlc.Texture.ResolvedFilename;
        if (string.IsNullOrEmpty(filename) && string.IsNullOrEmpty(resolved))
        {
            return;
        }

        Texture managed = null;
        Texture original = null;
        try
        {
            // Each getter is guarded on its own so one failing does not lose the other.
            managed = tlc.UnityTexture;
        }
        catch (Exception)
        {
        }

        try
        {
            original = tlc.OriginalUnityTexture;
        }
        catch (Exception)
        {
        }

        if (managed != null)
        {
            UdimTextureSourceTable.Instance.Register(managed, filename, resolved, modelDirectory, "TriLib");
            lastRegistered++;
        }

        // Both the processed and the original texture are registered, since either may end up on a
        // material; the same object is not registered twice.
        if (original != null && original != managed)
        {
            UdimTextureSourceTable.Instance.Register(original, filename, resolved, modelDirectory, "TriLib");
            lastRegistered++;
        }
    }
}
