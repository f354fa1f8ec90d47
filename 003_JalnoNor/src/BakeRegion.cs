// The project's bake region test and layer read-back, shared by the bakes that can keep a layer's paint outside a region.
using UnityEngine;

public static class BakeRegion
{
    /// <summary>True when the point lies in the camera's view and its normal faces the camera.</summary>
    public static bool InView(Camera cam, Vector3 p, Vector3 n)
    {
        Vector3 v = cam.WorldToViewportPoint(p);
        if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) return false;
        return Vector3.Dot(n, cam.transform.position - p) > 0f;
    }

    /// <summary>The layer's pixels resampled to res x res, or null without a layer.</summary>
    public static Color[] ReadLayer(RenderTexture rt, int res)
    {
        if (rt == null) return null;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        var full = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        full.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        full.Apply();
        RenderTexture.active = prev;
        var px = new Color[res * res];
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
                px[y * res + x] = full.GetPixelBilinear((x + 0.5f) / res, (y + 0.5f) / res);
        Object.Destroy(full);
        return px;
    }
}
