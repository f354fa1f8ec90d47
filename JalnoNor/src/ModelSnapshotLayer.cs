using XDPaint.Core;

/// <summary>
/// One albedo layer as captured before a canvas teardown: its name, opacity, blend mode and
/// visibility, and one image per submesh (null where the read failed).
/// </summary>
public class ModelSnapshotLayer
{
    public string name = "";
    public float opacity = 1f;
    public BlendingMode blendingMode;
    public bool visible = true;
    public UnityEngine.Texture2D[] images = new UnityEngine.Texture2D[0];

    /// <summary>Drop the pixel data held for every submesh.</summary>
    public void Release()
    {
        if (images == null) return;
        for (int i = 0; i < images.Length; i++)
        {
            if (images[i] == null) continue;
            UnityEngine.Object.Destroy(images[i]);
            images[i] = null;
        }
    }
}
