/*
 * Copies either one paint layer's render texture or a submesh's painted result to the OS
 * clipboard. Both entry points default to the submesh selected in the UV preview panel, or 0
 * without one. CopyRenderTexture reads the GPU texture into a temporary RGBA32 Texture2D and
 * restores the previously active render texture. It then lets the trial watermark stamp that copy,
 * hands it to the clipboard bridge and destroys it. Every failure is reported on the status bar
 * and returns false.
 */
using System;
using UnityEngine;

/// <summary>
/// Copy a paint layer, or the projected result, to the OS clipboard through the native
/// clipboard plugin (CWClipboardBridge).
/// </summary>
public class CopyImageController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public UVPreviewController uvPreview;     // for the active material
    public StatusBarController statusBar;
    public TrialWatermark trialWatermark;

    bool loggedVersion;

    public int CurrentSubmesh()
    {
        if (uvPreview != null && uvPreview.previewPanel != null)
            return uvPreview.previewPanel.currentSubmeshIndex;
        return 0;
    }

    /// <summary>Copies layer N of the current material's stack, exactly as painted.</summary>
    public bool CopyLayerToClipboard(int layerIndex) { return CopyLayerToClipboard(layerIndex, CurrentSubmesh()); }
    public bool CopyLayerToClipboard(int layerIndex, int submeshPositional)
    {
        if (layerManager == null) { SetStatus("Copy failed: no layer backend."); return false; }
        // Arguments go as submesh first, then layer index.
        var rt = layerManager.GetSubmeshLayerRenderTexture(submeshPositional, layerIndex);
        if (rt == null) { SetStatus("Copy failed: layer has no texture."); return false; }
        string layerName = layerManager.GetLayerName(layerIndex);
        return CopyRenderTexture(rt, $"Layer '{layerName}'");
    }

    public bool CopyResultToClipboard() { return CopyResultToClipboard(CurrentSubmesh()); }
    public bool CopyResultToClipboard(int submeshPositional)
    {
        if (paintEngine == null) { SetStatus("Copy failed: no paint engine."); return false; }
        var pm = paintEngine.GetPaintManagerByIndex(submeshPositional);
        // A paint manager that is not yet initialised is treated as having nothing to copy.
        if (pm == null || !pm.Initialized) { SetStatus("Copy failed: nothing to copy."); return false; }
        var rt = pm.GetResultRenderTexture();
        if (rt == null) { SetStatus("Copy failed: no result texture."); return false; }
        return CopyRenderTexture(rt, "Texture");
    }

    bool CopyRenderTexture(RenderTexture rt, string what)
    {
        Texture2D copy = null;
        // ReadPixels reads from RenderTexture.active, so the target is made active and the
        // previous one is restored in finally, even when reading throws.
        var prev = RenderTexture.active;
        try
        {
            RenderTexture.active = rt;
            copy = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            // Uploads the pixels without generating mipmaps, matching the mipmap-less texture.
            copy.Apply(false);
        }
        catch (Exception e)
        {
            Debug.LogError($"[CopyImageController] Failed to read the texture: {e.Message}");
            SetStatus("Copy failed. Check console.");
            // The temporary texture is destroyed on the error path so it does not leak.
            if (copy != null) Destroy(copy);
            return false;
        }
        finally { RenderTexture.active = prev; }

        // Trial builds stamp the watermark onto this copy; the render texture itself is untouched.
        if (trialWatermark != null) trialWatermark.ApplyIfTrial(copy);

        bool ok = CWClipboardBridge.TrySetImage(copy);
        // The temporary texture is destroyed whether or not the clipboard accepted it.
        Destroy(copy);
        if (ok)
        {
            // The backend version is logged once per component, after its first successful copy.
            if (!loggedVersion)
            {
                loggedVersion = true;
                Debug.Log("[CopyImageController] Clipboard backend: " + CWClipboardBridge.GetVersion());
            }
            SetStatus($"{what} copied to the clipboard.");
            return true;
        }

        SetStatus("Copy failed (native clipboard plugin missing?).");
        Debug.Log("[CopyImageController] TrySetImage returned false (native plugin missing, or the OS rejected the image).");
        return false;
    }

    void SetStatus(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
