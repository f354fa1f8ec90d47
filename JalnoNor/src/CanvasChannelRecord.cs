using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// One channel image on one submesh, with the opacity and visibility it is
/// composited at.
/// </summary>
public class CanvasChannelRecord
{
    public int submesh;
    public PaintChannel channel;
    public int layerIndex;
    public string name = "";
    public int activeIndex;
    public float opacity = 1f;
    public bool visible = true;
    public Texture2D image;

    /// <summary>Destroys this channel's pixels and clears the image.</summary>
    public void Release()
    {
        // The texture is a Unity object, so dropping the reference alone does not free its pixels;
        // Destroy does.
        if (image != null) Object.Destroy(image);
        image = null;
    }
}
