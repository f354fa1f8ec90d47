using System.IO;
using UnityEngine;

/// <summary>
/// Starts a painting from an image when the scene has no model yet: a pasted clipboard image or
/// an image file becomes a paintable plane sized to the image, with the image as its base.
/// </summary>
public class ClipboardStarterController : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;

    public bool SceneHasModel()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        return modelImporter != null && modelImporter.currentModel != null;
    }

    /// <summary>Puts the clipboard's image on a new plane; false when there is none or it cannot be read.</summary>
    public bool TryStartFromClipboard()
    {
        if (!CWClipboardBridge.HasImage()) return false;
        byte[] png;
        if (!CWClipboardBridge.TryGetImagePng(out png) || png == null) return false;
        return StartFromBytes(png, "Clipboard Image", null);
    }

    /// <summary>Puts an image file on a new plane; false when it cannot be read.</summary>
    public bool RouteImage(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException e)
        {
            Debug.LogWarning("[ClipboardStarterController] Could not read " + path + ": " + e.Message);
            return false;
        }
        return StartFromBytes(bytes, Path.GetFileNameWithoutExtension(path), path);
    }

    bool StartFromBytes(byte[] bytes, string name, string sourcePath)
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
        if (appManager == null) return false;
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(bytes))
        {
            Destroy(tex);
            Debug.LogWarning("[ClipboardStarterController] The image could not be decoded: " + name);
            return false;
        }
        tex.name = name;
        appManager.LoadImagePlane(tex, name, sourcePath);
        return true;
    }
}
