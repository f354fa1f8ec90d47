/*
 * Builds the painted maps for one submesh index from a PbrExporter and saves each as a PNG in the
 * folder. Each saved path is recorded in part.files under a fixed key per map. Base colour is
 * always attempted; metallic, roughness, normal, height and emission are saved only when the
 * channel composite reports that channel painted for this index and a texture was built for it.
 * Every texture built for the call is destroyed in the finally block, even if a save throws.
 * EncodePng falls back to a GPU blit for textures it cannot encode directly.
 */
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// The PBR texture maps painted in JalnoNor, written out as PNGs for one
/// material of a .blend.
/// </summary>
public static class BlendMapWriter
{
    /// <summary>
    /// One png per painted map, named after the material.
    /// </summary>
    /// <returns>False when nothing was built or written.</returns>
    public static bool Write(PbrExporter pbr, int positional, string folder, BlendWriteBackPart part,
                             List<string> notes)
    {
        if (pbr == null)
            return false;

        Texture2D baseColor;
        Dictionary<PaintChannel, Texture2D> maps = new Dictionary<PaintChannel, Texture2D>();

        if (!pbr.BuildSubmeshMaps(positional, out baseColor, maps))
        {
            // On a failed build, only the base colour it may have produced is destroyed here.
            if (baseColor != null)
                UnityEngine.Object.Destroy(baseColor);
            return false;
        }

        PbrChannelComposite cc = pbr.channelComposite;
        // File names are prefixed with the cleaned material name, e.g. "Rusty Metal" gives
        // "Rusty_Metal_BaseColor.png".
        string slot = Safe(part.material);
        try
        {
            Save(baseColor, folder, slot + "_BaseColor.png", "base_color", part);

            Texture2D t;
            if (Painted(cc, positional, PaintChannel.Metallic) && maps.TryGetValue(PaintChannel.Metallic, out t) && t != null)
                Save(t, folder, slot + "_Metallic.png", "metallic", part);

            if (Painted(cc, positional, PaintChannel.Rough) && maps.TryGetValue(PaintChannel.Rough, out t) && t != null)
                Save(t, folder, slot + "_Roughness.png", "roughness", part);

            if (Painted(cc, positional, PaintChannel.Normal) && maps.TryGetValue(PaintChannel.Normal, out t) && t != null)
                Save(t, folder, slot + "_Normal.png", "normal", part);

            if (Painted(cc, positional, PaintChannel.Height) && maps.TryGetValue(PaintChannel.Height, out t) && t != null)
                Save(t, folder, slot + "_Height.png", "height", part);

            if (Painted(cc, positional, PaintChannel.Emissive) && maps.TryGetValue(PaintChannel.Emissive, out t) && t != null)
                Save(t, folder, slot + "_Emission.png", "emission", part);

            // Painted ambient occlusion is reported through notes instead of being saved as a
            // file.
            if (Painted(cc, positional, PaintChannel.AO))
                notes.Add("'" + part.material + "': ambient occlusion is painted but not written - "
                          + "Blender's Principled BSDF has no AO input.");
        }
        finally
        {
            foreach (KeyValuePair<PaintChannel, Texture2D> kv in maps)
                if (kv.Value != null && kv.Value != baseColor)
                    UnityEngine.Object.Destroy(kv.Value);
            if (baseColor != null)
                UnityEngine.Object.Destroy(baseColor);
        }

        // True when part.files holds any entry after the saves; a map that failed to encode adds
        // none.
        return part.files.Count > 0;
    }

    private static bool Painted(PbrChannelComposite cc, int positional, PaintChannel ch)
    {
        // With no composite, no channel counts as painted, so only base colour can be written.
        return cc != null && cc.HasPainted(positional, ch);
    }

    private static void Save(Texture2D t, string folder, string fileName, string key, BlendWriteBackPart part)
    {
        // An encoding failure skips the map silently, while a write error from File.WriteAllBytes
        // propagates out of Write after the finally block runs. The key assignment replaces any
        // earlier path for the same map.
        byte[] png = EncodePng(t);
        if (png == null)
            return;
        string path = Path.Combine(folder, fileName);
        File.WriteAllBytes(path, png);
        part.files[key] = path;
    }

    /// <summary>
    /// PNG bytes of a texture, read back through a blit when it cannot be
    /// encoded directly.
    /// </summary>
    public static byte[] EncodePng(Texture2D t)
    {
        if (t == null)
            return null;

        if (t.isReadable)
        {
            // EncodeToPNG can throw on some texture formats even when readable; the exception is
            // swallowed and the blit path runs instead.
            try { return t.EncodeToPNG(); }
            catch { /* falls back to the blit path below */ }
        }

        RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0,
                                                      RenderTextureFormat.ARGB32,
                                                      RenderTextureReadWrite.Linear);
        // ReadPixels reads from the active RenderTexture, so rt is made active for the read and
        // the previous target is restored afterwards.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(t, rt);
        RenderTexture.active = rt;
        // Created linear (last argument true) to match the linear render texture, so read-back
        // values are not converted again.
        Texture2D readable = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, true);
        readable.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
        readable.Apply(false, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        byte[] bytes = readable.EncodeToPNG();
        UnityEngine.Object.Destroy(readable);
        return bytes;
    }

    /// <summary>
    /// A name safe to use in a file name: invalid characters, spaces and
    /// non-ASCII characters become underscores.
    /// </summary>
    public static string Safe(string name)
    {
        // Null or empty gives "Material". Spaces, invalid file-name characters and anything above
        // '~' become '_', e.g. "Métal 1" gives "M_tal_1".
        if (string.IsNullOrEmpty(name))
            return "Material";
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (System.Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == ' ' || chars[i] > '~')
                chars[i] = '_';
        return new string(chars);
    }
}
