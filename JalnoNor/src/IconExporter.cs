/*
 * Renders the current icon and writes it as one PNG whose name ends in its export size. It prefers
 * TextureExporter and falls back to a direct file write. The status bar reports success or
 * failure, and the rendered texture is destroyed afterwards.
 */
using System.IO;
using UnityEngine;

/// <summary>Writes the Icon Builder's one transparent PNG: stem_SIZE.png in the chosen folder.</summary>
public class IconExporter : MonoBehaviour
{
    public IconBuilderController icon;
    public TextureExporter textureExporter;
    public StatusBarController statusBar;

    public string PlannedFileName(string stem)
    {
        // An empty stem falls back to the icon object's name; a size of 64 with stem "logo" gives
        // "logo_64.png".
        string s = string.IsNullOrEmpty(stem) ? IconBuilderController.IconObjectName : stem;
        // Without a controller the name assumes 256.
        int size = icon != null ? icon.exportSize : 256;
        return s + "_" + size + ".png";
    }

    public bool ExportTo(string folder, string stem)
    {
        if (icon == null || string.IsNullOrEmpty(folder)) return false;
        Texture2D tex = icon.RenderIcon();
        if (tex == null)
        {
            if (statusBar != null) statusBar.SetWarning("Icon export: no icon is loaded.");
            return false;
        }
        string path = Path.Combine(folder, PlannedFileName(stem));
        bool ok;
        if (textureExporter != null) ok = textureExporter.WriteTextureToPath(tex, path);
        else
        {
            // Write errors are logged and reported as failure, not thrown.
            try { File.WriteAllBytes(path, tex.EncodeToPNG()); ok = true; }
            catch (System.Exception e) { Debug.LogWarning("[IconExporter] " + e.Message); ok = false; }
        }
        // The rendered texture is destroyed on both paths, success or failure.
        Destroy(tex);
        if (statusBar != null)
        {
            if (ok) statusBar.SetStatus("Icon exported: " + path);
            else statusBar.SetWarning("Icon export failed: " + path);
        }
        return ok;
    }
}
