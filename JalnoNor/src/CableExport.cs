using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Turns the baked cable/pipe meshes into export parts and writes their texture
/// maps next to an exported model.
/// </summary>
public static class CableExport
{
    /// <summary>Ready-to-write GlbExportParts: every run with geometry, its matrix taken
    /// relative to root (optionally prefixed), with a copy of its base map when
    /// withTexture is set, its mean roughness, and its normal map when withTexture is
    /// set. When owners is given, each part is mapped to the builder it came from.</summary>
    public static List<GlbExportPart> Parts(List<CableMeshBuilder> cables, Transform root, Matrix4x4 prefix, bool withTexture, Dictionary<GlbExportPart, CableMeshBuilder> owners)
    {
        var result = new List<GlbExportPart>();
        if (cables == null || root == null) return result;
        for (int i = 0; i < cables.Count; i++)
        {
            CableMeshBuilder c = cables[i];
            if (c == null || !c.HasGeometry()) continue;
            // Maps are built before reading baseMap, normalMap and averageRoughness below.
            c.EnsureMaps();
            // The part's matrix is relative to root, so the export does not depend on where root
            // sits in the scene.
            Matrix4x4 m = root.worldToLocalMatrix * c.transform.localToWorldMatrix;
            if (prefix != Matrix4x4.identity) m = prefix * m;
            // The base map goes out as a separate instance, so the exporter never holds the
            // builder's own texture.
            Texture2D baseMap = withTexture && c.baseMap != null ? Object.Instantiate(c.baseMap) : null;
            var part = GlbExportPart.FromSubmesh(c.gameObject.name, c.mesh, 0, m, baseMap);
            part.positional = -1;
            // Clamped because the glTF roughness factor must lie in 0 to 1.
            part.roughnessFactor = Mathf.Clamp01(c.averageRoughness); // the run's mean roughness
            if (withTexture) part.normalTexture = c.normalMap;
            result.Add(part);
            // Parts are used as dictionary keys, so each part stays matched to its own builder.
            if (owners != null) owners[part] = c;
        }
        return result;
    }

    public static int TriangleCount(List<CableMeshBuilder> cables)
    {
        int n = 0;
        if (cables != null) for (int i = 0; i < cables.Count; i++) if (cables[i] != null && cables[i].HasGeometry()) n += cables[i].triangleCount;
        return n;
    }

    public static int ShowingCount(List<CableMeshBuilder> cables)
    {
        int n = 0;
        if (cables != null) for (int i = 0; i < cables.Count; i++) if (cables[i] != null && cables[i].HasGeometry()) n++;
        return n;
    }

    public static string SafeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Cable";
        char[] ch = name.ToCharArray();
        // Anything other than letters, digits, '-' and '_' becomes '_', so "Pipe A/2" turns into
        // "Pipe_A_2".
        for (int i = 0; i < ch.Length; i++) if (!char.IsLetterOrDigit(ch[i]) && ch[i] != '-' && ch[i] != '_') ch[i] = '_';
        return new string(ch);
    }

    /// <summary>Writes a run's base colour, normal, roughness and metallic maps as PNGs into
    /// folder, named <stem>_<run>_<map>.png. Roughness (inverted smoothness from the alpha
    /// channel) and metallic (the red channel) are taken from the combined metal/smoothness
    /// map and written grayscale. Returns the file names written (empty string per absent
    /// or failed map).</summary>
    public static List<string> WriteMaps(CableMeshBuilder c, string folder, string stem)
    {
        var names = new List<string>();
        if (c == null || string.IsNullOrEmpty(folder)) return names;
        c.EnsureMaps();
        // Without a base map nothing is written and the list is empty, not padded.
        if (c.baseMap == null) return names;
        string stem2 = (string.IsNullOrEmpty(stem) ? "Model" : stem) + "_" + SafeName(c.gameObject.name);
        names.Add(Write(folder, stem2 + "_baseColor.png", c.baseMap.EncodeToPNG()));
        names.Add(c.normalMap != null ? Write(folder, stem2 + "_normal.png", c.normalMap.EncodeToPNG()) : "");
        if (c.metalSmoothMap != null)
        {
            Color32[] px = c.metalSmoothMap.GetPixels32();
            int w = c.metalSmoothMap.width, h = c.metalSmoothMap.height;
            var rough = new Color32[px.Length]; var metal = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // Smoothness sits in alpha; 255 minus it gives roughness, so alpha 200 becomes 55.
                byte rg = (byte)(255 - px[i].a);
                rough[i] = new Color32(rg, rg, rg, 255); // inverted smoothness
                metal[i] = new Color32(px[i].r, px[i].r, px[i].r, 255); // metallic plane
            }
            names.Add(Write(folder, stem2 + "_roughness.png", Encode(rough, w, h)));
            names.Add(Write(folder, stem2 + "_metallic.png", Encode(metal, w, h)));
        }
        else { names.Add(""); names.Add(""); }
        return names;
    }

    private static byte[] Encode(Color32[] px, int w, int h)
    {
        // Linear (last argument true) so the grayscale bytes are written as stored, not
        // sRGB-converted.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        t.SetPixels32(px);
        t.Apply(false, false);
        byte[] png = t.EncodeToPNG();
        // The temporary texture is destroyed once encoded so each export does not leave a texture
        // behind.
        Object.Destroy(t);
        return png;
    }

    private static string Write(string folder, string name, byte[] png)
    {
        // A failed write returns an empty name and a warning, so the other maps still get written.
        try { File.WriteAllBytes(Path.Combine(folder, name), png); return name; }
        catch (System.Exception ex) { Debug.LogWarning("[CableExport] Could not write " + name + ": " + ex.Message); return ""; }
    }
}
