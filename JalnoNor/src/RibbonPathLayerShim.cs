// The ribbon-path diagnostics' read of one paint layer: its name, switch, opacity and texture size, taken safely.
using UnityEngine;
using XDPaint.Core.Layers;

/// <summary>
/// Copies what the resolution probe prints about a layer. ok is false for a missing layer or
/// one whose properties can't be read (a layer torn down mid-rebuild), so the probe skips it.
/// </summary>
public class RibbonPathLayerShim
{
    public bool ok;
    public string name = "";
    public bool enabled;
    public float opacity = 1f;
    /// <summary>"W x H" of the layer's render texture, or empty without one.</summary>
    public string size = "";

    public RibbonPathLayerShim(ILayer layer)
    {
        if (layer == null) return;
        try
        {
            name = layer.Name ?? "";
            enabled = layer.Enabled;
            opacity = layer.Opacity;
            RenderTexture rt = layer.RenderTexture;
            if (rt != null) size = rt.width + "x" + rt.height;
            ok = true;
        }
        catch (System.Exception)
        {
            ok = false;
        }
    }
}
