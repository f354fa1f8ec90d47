using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// The images of a project's generated PBR decals, kept beside the project: one subfolder per
/// decal holding a PNG per map, named so PbrSetNaming reads each back into its slot, and a
/// decal.txt with the decal's name and look settings. Reading goes through PbrDecalLoader, the
/// same path as a decal folder the user picks.
/// </summary>
public static class PbrDecalImageFolder
{
    static readonly PbrSetSlot[] Slots =
    {
        PbrSetSlot.Color, PbrSetSlot.Normal, PbrSetSlot.Metallic, PbrSetSlot.Roughness,
        PbrSetSlot.AO, PbrSetSlot.Height, PbrSetSlot.Mask, PbrSetSlot.Emissive
    };
    static readonly string[] Suffix = { "basecolor", "normalgl", "metallic", "roughness", "ao", "height", "mask", "emissive" };

    /// <summary>Rewrites the folder with these decals (stale subfolders removed); returns the number of images written.</summary>
    public static int Write(string folder, List<PbrDecal> decals)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        int written = 0;
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PbrDecal d in decals)
        {
            if (d == null) continue;
            string baseName = SafeName(d.decalName);
            string dirName = baseName;
            for (int n = 2; !used.Add(dirName); n++) dirName = baseName + "_" + n;
            string dir = Path.Combine(folder, dirName);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < Slots.Length; i++)
            {
                Texture2D tex = d.Tex(Slots[i]);
                // A normal built from the height is rebuilt on load, so only the height is kept.
                if (tex == null || (Slots[i] == PbrSetSlot.Normal && d.normalGenerated)) continue;
                byte[] png = Encode(tex);
                if (png == null) continue;
                File.WriteAllBytes(Path.Combine(dir, "map_" + Suffix[i] + ".png"), png);
                written++;
            }
            File.WriteAllText(Path.Combine(dir, "decal.txt"), Settings(d));
        }
        return written;
    }

    /// <summary>Loads every decal subfolder as a new decal under parent; note lists the folders that held nothing usable.</summary>
    public static List<PbrDecal> Read(string folder, Transform parent, out string note)
    {
        List<PbrDecal> list = new List<PbrDecal>();
        List<string> failed = new List<string>();
        string[] dirs = Directory.GetDirectories(folder);
        Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
        foreach (string dir in dirs)
        {
            PbrDecal d = PbrDecalLoader.LoadFolder(dir, parent);
            if (d == null) { failed.Add(Path.GetFileName(dir)); continue; }
            d.builtIn = false;
            list.Add(d);
        }
        note = failed.Count > 0 ? "no images read for " + string.Join(", ", failed.ToArray()) : "";
        return list;
    }

    static byte[] Encode(Texture2D tex)
    {
        if (tex.isReadable) return tex.EncodeToPNG();
        // An unreadable texture is copied through a render texture first.
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        Texture2D copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        byte[] png = copy.EncodeToPNG();
        UnityEngine.Object.Destroy(copy);
        return png;
    }

    static string Settings(PbrDecal d)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("name=").Append(d.decalName).Append('\n');
        Line(sb, "size", d.defaultSize);
        Line(sb, "softness", d.edgeSoftness);
        Line(sb, "aspect", d.lockAspect ? 1f : 0f);
        Line(sb, "slice", d.sliceBorder);
        Line(sb, "color", d.colorAmount);
        Line(sb, "normal", d.normalAmount);
        Line(sb, "metal", d.metalAmount);
        Line(sb, "rough", d.roughAmount);
        Line(sb, "ao", d.aoAmount);
        Line(sb, "height", d.heightAmount);
        Line(sb, "normalstrength", d.normalFromHeightStrength);
        return sb.ToString();
    }

    static void Line(StringBuilder sb, string key, float v)
    {
        sb.Append(key).Append('=').Append(v.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
    }

    // A file-system-safe folder name; the files inside carry only their map suffix, so a decal name cannot be misread as a map.
    static string SafeName(string name)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in string.IsNullOrEmpty(name) ? "decal" : name)
        {
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        }
        return sb.ToString();
    }
}
