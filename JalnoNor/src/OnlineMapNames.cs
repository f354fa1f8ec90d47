using System;
using System.Collections.Generic;
using JalnoNor.PBR;

/// <summary>
/// Maps a downloaded texture to a paint channel by file-name convention, and fixes the order and
/// names channels are shown and saved under.
/// </summary>
public static class OnlineMapNames
{
    /// <summary>The channels an online material can carry, in their canonical order.</summary>
    public static readonly PaintChannel[] All = new PaintChannel[]
    {
        PaintChannel.Albedo, PaintChannel.Rough, PaintChannel.Metallic,
        PaintChannel.Normal, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive,
    };

    /// <summary>Every map that can be written as a channel layer - all but the color.</summary>
    public static readonly PaintChannel[] Seeded = new PaintChannel[]
    {
        PaintChannel.Rough, PaintChannel.Metallic, PaintChannel.Normal, PaintChannel.AO,
        PaintChannel.Height, PaintChannel.Emissive,
    };

    /// <summary>The file formats asked for, best first.</summary>
    public static readonly string[] FormatPreference = new string[] { "png", "jpg" };

    /// <summary>The name each channel is shown under.</summary>
    public static string Display(PaintChannel ch)
    {
        // Any channel outside the seven falls back to its enum name, so adding a channel never
        // throws here.
        switch (ch)
        {
            case PaintChannel.Albedo: return "Color";
            case PaintChannel.Rough: return "Roughness";
            case PaintChannel.Metallic: return "Metalness";
            case PaintChannel.Normal: return "Normal";
            case PaintChannel.AO: return "Ambient Occlusion";
            case PaintChannel.Height: return "Height";
            case PaintChannel.Emissive: return "Emission";
            default: return ch.ToString();
        }
    }

    /// <summary>The lowercase word a saved file carries for this channel.</summary>
    public static string FileTag(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return "color";
            case PaintChannel.Rough: return "roughness";
            case PaintChannel.Metallic: return "metalness";
            case PaintChannel.Normal: return "normal";
            case PaintChannel.AO: return "ao";
            case PaintChannel.Height: return "height";
            // Emissive has no case of its own and comes out as the lowercased enum name.
            default: return ch.ToString().ToLowerInvariant();
        }
    }

    /// <summary>Every map except the color is data, and data decodes linear.</summary>
    public static bool DecodesLinear(PaintChannel ch)
    {
        // Only the color is sRGB; decoding roughness or normals as sRGB would bend their values,
        // e.g. a stored 0.5 read back near 0.21.
        return ch != PaintChannel.Albedo;
    }

    /// <summary>The AmbientCG file-name suffixes and the channel each one stands for.</summary>
    private static readonly string[] AcgSuffixes = new string[] { "NormalGL", "AmbientOcclusion", "Displacement", "Roughness", "Metalness", "Color" };
    /// <summary>
    /// Parallel to AcgSuffixes: index i of one names the channel for index i of the other, so both
    /// must change together.
    /// </summary>
    private static readonly PaintChannel[] AcgChannels = new PaintChannel[]
    {
        PaintChannel.Normal, PaintChannel.AO, PaintChannel.Height, PaintChannel.Rough, PaintChannel.Metallic, PaintChannel.Albedo,
    };

    /// <summary>Which channel an AmbientCG archive entry is, from the suffix of its file name.</summary>
    public static bool AmbientCgChannelFor(string entryName, out PaintChannel channel)
    {
        channel = PaintChannel.Albedo;
        if (string.IsNullOrEmpty(entryName))
        {
            return false;
        }
        // Backslashes are turned into slashes first, so archives written on Windows lose their
        // folder part as well.
        string file = entryName.Replace('\\', '/');
        int slash = file.LastIndexOf('/');
        if (slash >= 0)
        {
            file = file.Substring(slash + 1);
        }
        if (!ImageFileExtensions.Matches(file))
        {
            return false;
        }
        int dot = file.LastIndexOf('.');
        // A dot at index 0 counts as no extension, so ".png" keeps its whole name as the stem.
        string stem = dot > 0 ? file.Substring(0, dot) : file;
        // DirectX normals are skipped; the GL ones are used.
        if (stem.EndsWith("NormalDX", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // First match wins, so the order of AcgSuffixes matters: "AmbientOcclusion" is checked
        // before any shorter suffix it could also end in.
        for (int i = 0; i < AcgSuffixes.Length; i++)
        {
            if (stem.EndsWith(AcgSuffixes[i], StringComparison.OrdinalIgnoreCase))
            {
                channel = AcgChannels[i];
                return true;
            }
        }
        return false;
    }

    /// <summary>The file-name words Poly Haven has used for each channel.</summary>
    private static readonly string[] PhColor = new string[] { "Diffuse", "diffuse", "albedo", "Color", "col" };
    private static readonly string[] PhRough = new string[] { "Rough", "rough", "Roughness", "roughness" };
    private static readonly string[] PhMetal = new string[] { "metal", "Metal", "Metalness", "metalness", "Metallic" };
    private static readonly string[] PhNormal = new string[] { "nor_gl", "nor_GL", "Nor_gl", "normal_gl" };
    private static readonly string[] PhAO = new string[] { "AO", "ao", "Occlusion" };
    /// <summary>
    /// Several spellings per channel because the same word has been cased or shortened differently
    /// across files.
    /// </summary>
    private static readonly string[] PhHeight = new string[] { "Displacement", "displacement", "Height", "height", "disp" };

    /// <summary>The file-name words Poly Haven has used for this channel, best first.</summary>
    public static string[] PolyHavenKeys(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return PhColor;
            case PaintChannel.Rough: return PhRough;
            case PaintChannel.Metallic: return PhMetal;
            case PaintChannel.Normal: return PhNormal;
            case PaintChannel.AO: return PhAO;
            case PaintChannel.Height: return PhHeight;
            // Callers get an empty array rather than null for a channel with no known words, e.g.
            // Emissive.
            default: return new string[0];
        }
    }

    /// <summary>
    /// Which channel an AmbientCG map word names.
    /// Normalized on the way in so "Base Color" and "baseColor" and "Base_Color" all find Color.
    /// </summary>
    public static bool AmbientCgMapWord(string word, out PaintChannel channel)
    {
        channel = PaintChannel.Albedo;
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }
        // Trim, lowercase, then drop spaces and underscores: "Base_Color " becomes "basecolor".
        // Hyphens and other separators are kept, so "base-color" does not match.
        string key = word.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
        switch (key)
        {
            case "color": case "colour": case "basecolor":
                channel = PaintChannel.Albedo;
                return true;
            case "roughness":
                channel = PaintChannel.Rough;
                return true;
            case "metalness": case "metallic":
                channel = PaintChannel.Metallic;
                return true;
            case "normal": case "normalgl":
                channel = PaintChannel.Normal;
                return true;
            case "occlusion": case "ambientocclusion": case "ao":
                channel = PaintChannel.AO;
                return true;
            case "height": case "displacement":
                channel = PaintChannel.Height;
                return true;
            case "emission": case "emissive":
                channel = PaintChannel.Emissive;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The found channels in the order of All, each once, whatever order a search found them in.</summary>
    public static List<PaintChannel> InCanonicalOrder(List<PaintChannel> found)
    {
        List<PaintChannel> ordered = new List<PaintChannel>();
        // A null list yields an empty result instead of throwing.
        if (found == null)
        {
            return ordered;
        }
        for (int i = 0; i < All.Length; i++)
        {
            // Channels outside All are dropped, and duplicates in found collapse to one entry.
            if (found.Contains(All[i]) && !ordered.Contains(All[i]))
            {
                ordered.Add(All[i]);
            }
        }
        return ordered;
    }
}
