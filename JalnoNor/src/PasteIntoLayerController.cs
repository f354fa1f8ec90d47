// Pastes a clipboard image onto the mesh as a new paint layer, keeping its transparency.

using UnityEngine;

/// <summary>
/// Reads the clipboard's image (PNG, through the native clipboard bridge), and adds it as one new layer on
/// every visible submesh in a single undo step. The image is laid over the whole UV square as it is.
/// </summary>
public class PasteIntoLayerController : MonoBehaviour
{
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public string layerName = "Pasted Image";

    public int lastLayerIndex = -1;

    public void PasteAsNewLayer()
    {
        lastLayerIndex = -1;
        if (layerManager == null)
        {
            Report("Paste Image as Layer: there is no model with layers to paste onto.");
            return;
        }
        if (!CWClipboardBridge.HasImage())
        {
            Report("Paste Image as Layer: the clipboard holds no image.");
            return;
        }
        if (!CWClipboardBridge.TryGetImagePng(out byte[] png) || png == null || png.Length == 0)
        {
            Report("Paste Image as Layer: the clipboard image could not be read.");
            return;
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(png))
        {
            Destroy(tex);
            Report("Paste Image as Layer: the clipboard image could not be decoded.");
            return;
        }
        tex.name = layerName;
        tex.wrapMode = TextureWrapMode.Clamp;
        lastLayerIndex = layerManager.AddImageLayerUndoable(UniqueName(), tex, false);
        Report(lastLayerIndex >= 0
            ? "Pasted a " + tex.width + " x " + tex.height + " image as a new layer. Undo removes it."
            : "Paste Image as Layer: no room for another layer.");
    }

    private string UniqueName()
    {
        string name = layerName;
        for (int i = 2; layerManager.FindLayerByName(name) >= 0; i++) name = layerName + " " + i;
        return name;
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        else Debug.Log("[PasteIntoLayer] " + message);
    }
}
