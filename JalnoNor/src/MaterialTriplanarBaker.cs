using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes a material map onto a part's own UV layout by projecting it onto the surface in
/// world space, so the material follows the surface rather than the UV seams: triplanar (three
/// axis projections blended by the surface normal), directional (from above) or cylindrical
/// (round the vertical axis). One tile of the map covers tileSize world units.
/// </summary>
public class MaterialTriplanarBaker : MonoBehaviour
{
    public MeshBakeRasterizer rasterizer;
    /// <summary>Sharpness of the triplanar blend; higher gives narrower transitions.</summary>
    public float blendSharpness = 4f;
    public string lastFailure = "";

    /// <summary>A tile size that shows the material at a sensible scale on this part: a
    /// quarter of its largest side.</summary>
    public static float SuggestTileSizeFor(PaintManager pm)
    {
        Renderer r = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
        if (r == null) return 0.25f;
        Vector3 s = r.bounds.size;
        return Mathf.Max(0.005f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)) * 0.25f);
    }

    public Texture2D Bake(Texture source, PaintChannel ch, PaintManager pm, int width, int height, float tileSize,
        LayerManager.TextureFillMode mode)
    {
        lastFailure = "";
        if (source == null || pm == null || pm.ObjectForPainting == null) { lastFailure = "no map or no part"; return null; }
        if (width <= 0 || height <= 0) { lastFailure = "no canvas size"; return null; }
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null || !mesh.isReadable) { lastFailure = "the part's mesh cannot be read"; return null; }
        if (rasterizer == null) rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();

        Texture2D map = PbrMapRepacker.BuildFromMap(source, ch, Mathf.Max(1, source.width), Mathf.Max(1, source.height), 1f);
        if (map == null || !map.isReadable) { lastFailure = "the map could not be read"; return null; }
        int res = Mathf.Max(width, height);
        rasterizer.resolution = res;
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        if (!rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, sub))
        {
            Destroy(map);
            lastFailure = "the part has no UV layout to bake onto";
            return null;
        }

        float tile = Mathf.Max(1e-5f, tileSize);
        Color fallback = map.GetPixelBilinear(0.5f, 0.5f);
        var px = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            int ry = Mathf.Min(res - 1, y * res / height);
            for (int x = 0; x < width; x++)
            {
                int rx = Mathf.Min(res - 1, x * res / width);
                int k = ry * res + rx;
                if (!rasterizer.texelMapped[k]) { px[y * width + x] = fallback; continue; }
                Vector3 p = rasterizer.texelWorldPos[k] / tile;
                Vector3 n = rasterizer.texelWorldNormal[k];
                px[y * width + x] = Sample(map, p, n, mode);
            }
        }
        Destroy(map);
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false, ch != PaintChannel.Albedo && ch != PaintChannel.Emissive);
        tex.name = source.name + "_" + ch + "_projected";
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    Color Sample(Texture2D map, Vector3 p, Vector3 n, LayerManager.TextureFillMode mode)
    {
        switch (mode)
        {
            case LayerManager.TextureFillMode.Directional:
                return Wrap(map, p.x, p.z);
            case LayerManager.TextureFillMode.Cylindrical:
                float angle = Mathf.Atan2(p.x, p.z) / (2f * Mathf.PI) + 0.5f;
                float around = new Vector2(p.x, p.z).magnitude * 2f * Mathf.PI;
                return Wrap(map, angle * Mathf.Max(1f, Mathf.Round(around)), p.y);
            default:
                Vector3 w = new Vector3(Mathf.Pow(Mathf.Abs(n.x), blendSharpness), Mathf.Pow(Mathf.Abs(n.y), blendSharpness), Mathf.Pow(Mathf.Abs(n.z), blendSharpness));
                float sum = w.x + w.y + w.z;
                if (sum < 1e-6f) w = new Vector3(0f, 1f, 0f); else w /= sum;
                return Wrap(map, p.z, p.y) * w.x + Wrap(map, p.x, p.z) * w.y + Wrap(map, p.x, p.y) * w.z;
        }
    }

    static Color Wrap(Texture2D map, float u, float v)
    {
        return map.GetPixelBilinear(u - Mathf.Floor(u), v - Mathf.Floor(v));
    }
}
