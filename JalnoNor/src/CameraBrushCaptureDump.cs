using UnityEngine;

/// <summary>
/// Debug helper for the camera brush: writes the source crop read back from the layer's render
/// target over a UV rect, the raw capture and the tile as PNG files, plus an info text, into a
/// scratch folder. Runs in the editor only and only while dumpOn is set.
/// </summary>
public class CameraBrushCaptureDump : MonoBehaviour
{
    public bool dumpOn = true;
    public string lastFolder = "";
    public string lastInfo = "";

    /// <summary>
    /// Resolved against the project folder, one level above the Assets data path, so the dump stays
    /// out of the imported assets.
    /// </summary>
    public string Folder()
    {
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../_claude_scratch/CameraBrushDump"));
    }

    public void Dump(Texture2D rawCapture, Texture2D tile, RenderTexture layer, Rect uvRect, string info)
    {
        // Returns before touching the disk, so builds and disabled dumps never create the folder.
        if (!dumpOn || !Application.isEditor) return;
        try
        {
            string dir = Folder();
            System.IO.Directory.CreateDirectory(dir);
            lastFolder = dir;

            // 1. The source crop, read from the layer texture itself.
            if (layer != null && uvRect.width > 0f && uvRect.height > 0f)
            {
                Texture2D crop = ReadCrop(layer, uvRect);
                if (crop != null)
                {
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "1_source_crop.png"), crop.EncodeToPNG());
                    // The crop size is reported in layer pixels after clamping, so it can differ
                    // from the UV rect times the layer size at the edges.
                    info += "\nsource crop: " + crop.width + " x " + crop.height + " layer px";
                    Object.Destroy(crop);
                }
            }

            // 2. The raw capture.
            if (rawCapture != null)
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "2_capture_raw.png"), rawCapture.EncodeToPNG());

            // 3. The tile.
            if (tile != null)
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "3_tile.png"), tile.EncodeToPNG());

            lastInfo = info;
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "info.txt"), info + "\n");
            Debug.Log("[CameraBrushDump] wrote " + dir);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[CameraBrushDump] failed: " + ex.Message);
        }
    }

    Texture2D ReadCrop(RenderTexture layer, Rect uv)
    {
        // Start is floored and end is ceiled so the crop covers every texel the rect touches; each
        // axis is kept at least one pixel wide. Example: xMin 0.1, xMax 0.3 on a 1024 layer gives
        // x 102, x2 308, w 206.
        int x = Mathf.Clamp(Mathf.FloorToInt(uv.xMin * layer.width), 0, layer.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(uv.yMin * layer.height), 0, layer.height - 1);
        int x2 = Mathf.Clamp(Mathf.CeilToInt(uv.xMax * layer.width), x + 1, layer.width);
        int y2 = Mathf.Clamp(Mathf.CeilToInt(uv.yMax * layer.height), y + 1, layer.height);
        int w = x2 - x, h = y2 - y;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = layer;
        // Marked linear when the layer is not sRGB, so the read-back bytes are not
        // colour-converted a second time.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, !layer.sRGB);
        tex.ReadPixels(new Rect(x, y, w, h), 0, 0, false);
        tex.Apply(false);
        // Puts the previous render target back so the caller's rendering state is unchanged.
        RenderTexture.active = prev;
        return tex;
    }
}
