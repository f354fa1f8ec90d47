// Bakes a diagnosis map of the normal channel.

using System;
using System.Collections;
using UnityEngine;
using XDPaint;

/// <summary>
/// Three per-texel views of the normal channel, painted into the Diagnosis layer:
/// Faults decodes every texel of the imported normal map and marks blue where it is not normal
/// data at all (its length is far from one) and purple where it points into the surface;
/// Directions colours each texel by which way its normal points once the map has had its say -
/// green up, yellow level, red down; SurfaceDirections does the same from the geometry alone.
/// </summary>
public class NormalMapDiagnosisBaker : MeshMapBaker
{
    public enum Mode { Faults, Directions, SurfaceDirections }

    public static readonly Color NotNormal = new Color(0.1f, 0.3f, 1f);
    public static readonly Color Inward = new Color(0.6f, 0.1f, 0.8f);
    public static readonly Color Up = new Color(0.15f, 0.8f, 0.2f);
    public static readonly Color Level = new Color(1f, 0.9f, 0.1f);
    public static readonly Color Down = new Color(0.95f, 0.15f, 0.1f);

    public Mode mode;
    /// <summary>How far a decoded length may stray from one before the texel is not normal data.</summary>
    public float lengthTolerance = 0.25f;
    public string lastReport = "";
    public int texels, notNormal, inward, up, level, down, partsWithMap;

    public override string MapName { get { return mode == Mode.Faults ? "Paint Normal Map Faults" : mode == Mode.Directions ? "Paint Normal Directions" : "Paint Surface Directions"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        texels = notNormal = inward = up = level = down = partsWithMap = 0;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        Color[] map = mode == Mode.SurfaceDirections ? null : ReadNormalMap(appManager, target.pm, res);
        if (map != null) partsWithMap++;
        if (mode == Mode.Faults && map == null) { result(false); yield break; }
        MeshBakeRasterizer r = rasterizer;
        for (int i = 0; i < pixels.Length && i < r.texelMapped.Length; i++)
        {
            if (!r.texelMapped[i]) continue;
            texels++;
            written[i] = true;
            if (mode == Mode.Faults) { pixels[i] = Fault(map[i]); continue; }
            Vector3 n = r.texelWorldNormal[i];
            if (map != null)
            {
                Vector3 ts = Decode(map[i]);
                Vector3 bitangent = Vector3.Cross(n, r.texelWorldTangent[i]) * r.texelTangentSign[i];
                Vector3 world = r.texelWorldTangent[i] * ts.x + bitangent * ts.y + n * ts.z;
                if (world.sqrMagnitude > 1e-12f) n = world.normalized;
            }
            pixels[i] = Direction(n.y);
        }
        result(true);
    }

    protected override void OnAfterBake()
    {
        if (mode == Mode.Faults)
        {
            lastReport = partsWithMap == 0 ? "Paint Normal Map Faults: the model has no imported normal map to check."
                : "Paint Normal Map Faults: " + texels + " texels decoded on " + partsWithMap + " part(s): " + notNormal
                  + " not normal data (blue), " + inward + " point into the surface (purple).";
            return;
        }
        string source = mode == Mode.SurfaceDirections ? "from the geometry alone"
            : partsWithMap > 0 ? "with the normal map on " + partsWithMap + " part(s)" : "from the geometry (no normal map imported)";
        lastReport = MapName + " " + source + ": " + texels + " texels, " + up + " facing up (green), " + level
            + " level (yellow), " + down + " facing down (red).";
    }

    /// <summary>White for a sound normal texel, blue when it is no normal at all, purple when it points inward.</summary>
    public Color Fault(Color texel)
    {
        Vector3 n = Decode(texel);
        if (Mathf.Abs(n.magnitude - 1f) > lengthTolerance) { notNormal++; return NotNormal; }
        if (n.z < 0f) { inward++; return Inward; }
        return PaintDiagnosisController.Clean;
    }

    /// <summary>Green for straight up (1), yellow for level (0), red for straight down (-1).</summary>
    public Color Direction(float upness)
    {
        if (upness > 0.5f) up++;
        else if (upness < -0.5f) down++;
        else level++;
        return upness >= 0f ? Color.Lerp(Level, Up, upness) : Color.Lerp(Level, Down, -upness);
    }

    public static Vector3 Decode(Color c)
    {
        return new Vector3(c.r * 2f - 1f, c.g * 2f - 1f, c.b * 2f - 1f);
    }

    /// <summary>
    /// The part's imported normal map resampled to res x res (row 0 at v = 0), or null when the
    /// import brought none. The map captured at import wins over the material's own slot.
    /// </summary>
    public static Color[] ReadNormalMap(AppManager app, PaintManager pm, int res)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
        Texture map = null;
        if (app != null && app.importedPbrMapCapture != null)
        {
            ImportedPbrMapSet set = app.importedPbrMapCapture.Lookup(rend, pm.SubMesh);
            if (set != null) map = set.normalMap;
        }
        if (map == null && rend != null && pm.SubMesh >= 0 && pm.SubMesh < rend.sharedMaterials.Length)
        {
            Material mat = rend.sharedMaterials[pm.SubMesh];
            if (mat != null && mat.HasProperty("_BumpMap")) map = mat.GetTexture("_BumpMap");
        }
        if (map == null) return null;
        RenderTexture tmp = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(map, tmp);
        RenderTexture saved = RenderTexture.active;
        RenderTexture.active = tmp;
        var read = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        read.ReadPixels(new Rect(0f, 0f, res, res), 0, 0);
        read.Apply(false);
        RenderTexture.active = saved;
        RenderTexture.ReleaseTemporary(tmp);
        Color[] pixels = read.GetPixels();
        Destroy(read);
        return pixels;
    }
}
