using UnityEngine;

/// <summary>
/// A single piece of copied selection. It lives in memory until it is
/// copied over.
/// </summary>
public class SelectionClipboard : MonoBehaviour
{
    public Texture2D image;
    public Vector2 sizePx;
    public string sourceName;

    public bool HasImage { get { return image != null; } }

    public void Set(Texture2D tex, Vector2 size, string name)
    {
        // The clipboard owns its image. The previous one is destroyed unless the same texture is
        // being set again.
        if (image != null && image != tex) { Destroy(image); }
        image = tex;
        sizePx = size;
        sourceName = name;
    }
}
