using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalnoNor.PBR;
using JalnoNor.PBR.Mpbr;
using UnityEngine;

/// <summary>
/// File extensions recognised as 3D model files.
/// </summary>
public static class ModelFileExtensions
{
    public static readonly string[] All = {
        "fbx", "obj", "lwo", "lxo", "3dm", "dxf", "dwg", "gltf", "glb", "dae",
        "stl", "ply", "3mf", "usd", "usda", "usdc", "usdz", "blend",
    };

    /// <summary>
    /// Accepts a bare extension or a full path. Both go through ImageFileExtensions.Normalize
    /// before the exact, case-sensitive compare against All.
    /// </summary>
    public static bool Matches(string pathOrExtension)
    {
        if (string.IsNullOrEmpty(pathOrExtension)) return false;

        var e = ImageFileExtensions.Normalize(pathOrExtension);
        for (int i = 0; i < All.Length; i++)
            if (All[i] == e) return true;

        return false;
    }
}

/// <summary>
/// Recognises which map a Megascans-style texture file holds from its file name alone.
/// </summary>
public class MegascansSuffixMap : MonoBehaviour
{
    private bool built;

    public Dictionary<string, PaintChannel> channelBySuffix = new Dictionary<string, PaintChannel>();
    public List<string> glossSuffixes = new List<string>();
    public List<string> normalDxSuffixes = new List<string>();
    public List<string> packedSuffixes = new List<string>();
    public Dictionary<string, string> unusableBySuffix = new Dictionary<string, string>();
    public Dictionary<string, PaintChannel> shortEndings = new Dictionary<string, PaintChannel>();

    void Awake()
    {
        EnsureBuilt();
    }

    /// <summary>
    /// Fills the tables at most once per instance. Match calls this itself, so lookups work even
    /// before Awake has run. The built flag is set before filling, so a throw partway through
    /// leaves the tables part-filled for good.
    /// </summary>
    public void EnsureBuilt()
    {
        if (built) return;
        built = true;

        // Colour.
        channelBySuffix["albedo"]    = PaintChannel.Albedo;
        // Repeated keys overwrite with the same value, so the repeats are harmless.
        channelBySuffix["basecolor"] = PaintChannel.Albedo;
        channelBySuffix["basecolor"] = PaintChannel.Albedo;
        channelBySuffix["diffuse"]   = PaintChannel.Albedo;
        channelBySuffix["color"]     = PaintChannel.Albedo;
        channelBySuffix["color"]     = PaintChannel.Albedo;
        channelBySuffix["col"]       = PaintChannel.Albedo;
        channelBySuffix["diff"]      = PaintChannel.Albedo;

        // Normal. The DirectX form is the same picture with green flipped, and it has
        // to be flipped or every valley comes out as a ridge.
        channelBySuffix["normal"]      = PaintChannel.Normal;
        channelBySuffix["normalgl"]    = PaintChannel.Normal;
        channelBySuffix["normalopengl"]= PaintChannel.Normal;
        channelBySuffix["nor"]         = PaintChannel.Normal;
        channelBySuffix["norgl"]       = PaintChannel.Normal;
        channelBySuffix["nrm"]         = PaintChannel.Normal;
        channelBySuffix["normaldx"]      = PaintChannel.Normal;
        channelBySuffix["normaldirectx"] = PaintChannel.Normal;
        channelBySuffix["nordx"]         = PaintChannel.Normal;

        // Roughness. Glossiness is the same picture made dark instead of white.
        channelBySuffix["roughness"] = PaintChannel.Rough;
        channelBySuffix["rough"]     = PaintChannel.Rough;
        channelBySuffix["rgh"]       = PaintChannel.Rough;
        channelBySuffix["gloss"]     = PaintChannel.Rough;   // invert
        channelBySuffix["glossiness"]= PaintChannel.Rough;   // invert
        channelBySuffix["glossy"]    = PaintChannel.Rough;   // invert
        channelBySuffix["smoothness"]= PaintChannel.Rough;   // invert

        // AO, height, emission.
        channelBySuffix["ao"]                = PaintChannel.AO;
        channelBySuffix["occlusion"]         = PaintChannel.AO;
        channelBySuffix["ambientocclusion"]  = PaintChannel.AO;
        channelBySuffix["displacement"]      = PaintChannel.Height;
        channelBySuffix["disp"]              = PaintChannel.Height;
        channelBySuffix["height"]            = PaintChannel.Height;
        channelBySuffix["emissive"]          = PaintChannel.Emissive;
        channelBySuffix["emission"]          = PaintChannel.Emissive;
        channelBySuffix["emit"]              = PaintChannel.Emissive;
        channelBySuffix["glow"]              = PaintChannel.Emissive;
        // "bump" is read as height, not as a normal map.
        channelBySuffix["bump"]              = PaintChannel.Height;

        channelBySuffix["metalness"] = PaintChannel.Metallic;
        channelBySuffix["metallic"]  = PaintChannel.Metallic;
        channelBySuffix["metal"]     = PaintChannel.Metallic;

        // Short forms only ever close a name, so these are looked up at the last token.
        shortEndings["n"]   = PaintChannel.Normal;
        shortEndings["nm"]  = PaintChannel.Normal;
        shortEndings["nml"] = PaintChannel.Normal;
        shortEndings["nrml"] = PaintChannel.Normal;
        shortEndings["m"]   = PaintChannel.Metallic;
        shortEndings["mt"]  = PaintChannel.Metallic;
        shortEndings["mtl"] = PaintChannel.Metallic;
        shortEndings["met"] = PaintChannel.Metallic;
        shortEndings["r"]   = PaintChannel.Rough;
        shortEndings["rg"]  = PaintChannel.Rough;
        shortEndings["h"]   = PaintChannel.Height;
        shortEndings["e"]   = PaintChannel.Emissive;
        shortEndings["em"]  = PaintChannel.Emissive;
        shortEndings["d"]   = PaintChannel.Albedo;
        shortEndings["bc"]  = PaintChannel.Albedo;
        shortEndings["c"]   = PaintChannel.Albedo;
        shortEndings["dif"] = PaintChannel.Albedo;
        shortEndings["occ"] = PaintChannel.AO;

        glossSuffixes.Add("gloss");
        glossSuffixes.Add("glossiness");
        glossSuffixes.Add("glossy");
        glossSuffixes.Add("smoothness");

        normalDxSuffixes.Add("normaldx");
        normalDxSuffixes.Add("normaldirectx");
        normalDxSuffixes.Add("nordx");

        packedSuffixes.Add("orm");
        packedSuffixes.Add("arm");
        packedSuffixes.Add("occlusionroughnessmetallic");

        // Endings that are not a usable map, each with the reason.
        unusableBySuffix["specular"] = "specular color, which a metalness workflow has no slot for";
        unusableBySuffix["spec"]     = "specular color, which a metalness workflow has no slot for";
        unusableBySuffix["opacity"]  = "opacity, which JalnoNor has no paint channel for yet";
        unusableBySuffix["alpha"]    = "opacity, which JalnoNor has no paint channel for yet";
        unusableBySuffix["translucency"] = "translucency, which JalnoNor has no paint channel for yet";
        unusableBySuffix["transmission"] = "translucency, which JalnoNor has no paint channel for yet";
        unusableBySuffix["cavity"]       = "a cavity map, which JalnoNor has no paint channel for";
        unusableBySuffix["curvature"]    = "a curvature map, which JalnoNor has no paint channel for";
        unusableBySuffix["fuzz"]         = "a fuzz map, which JalnoNor has no paint channel for";
        unusableBySuffix["preview"]      = "a preview render, not a map";
        unusableBySuffix["thumb"]        = "a preview render, not a map";
        unusableBySuffix["thumbnail"]    = "a preview render, not a map";
    }

    /// <summary>
    /// Returns the match for a path or file name. Only image files can match.
    /// </summary>
    public MegascansMapMatch Match(string pathOrName)
    {
        EnsureBuilt();

        var m = new MegascansMapMatch();
        if (string.IsNullOrEmpty(pathOrName)) return m;

        // Folder names can carry map-like words, so only the file name is tokenised.
        var name = FileNameOf(pathOrName);
        // A file name with no image extension never matches, even when its name says "Normal".
        // Checking this before any tokenising keeps model files and other data out.
        if (!ImageFileExtensions.Matches(name)) return m;

        var dot = name.LastIndexOf('.');
        // A leading dot at index 0 is kept as part of the stem, so ".png" gives the stem ".png"
        // rather than an empty one.
        var stem = dot > 0 ? name.Substring(0, dot) : name;
        m.resolution = ResolutionOfName(name);

        var tokens = Tokenize(stem);

        // Read from the end of the name: a combined two-token name first
        // ("AmbientOcclusion", "DiffuseColor"), then the token alone.
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (i > 0)
            {
                // Joined tokens have no separator, so "ambient"+"occlusion" becomes
                // "ambientocclusion" and hits the same key as the single-token spelling. The pair
                // is tried before the single token, so "Normal_DX" resolves as "normaldx" with
                // flipGreen set rather than as plain "normal".
                var pair = tokens[i - 1] + tokens[i];
                if (Resolve(pair, m)) return m;
            }

            if (Resolve(tokens[i], m)) return m;

            // The short forms close names with something on the left of them
            // ("MachineryParts_NM", "Patina_R"), so they are only tried on the last token.
            if (i == tokens.Count - 1 && tokens.Count >= 2 && ResolveShort(tokens[i], m)) return m;
        }

        return m;
    }

    bool ResolveShort(string token, MegascansMapMatch m)
    {
        if (string.IsNullOrEmpty(token)) return false;

        PaintChannel ch;
        if (!shortEndings.TryGetValue(token, out ch)) return false;

        m.matched = true;
        m.channel = ch;
        m.suffix  = token;
        // These are reset explicitly because an earlier pair or token could have set them on the
        // same match object before being overridden.
        m.invert  = false;
        m.flipGreen = false;
        return true;
    }

    bool Resolve(string token, MegascansMapMatch m)
    {
        if (string.IsNullOrEmpty(token)) return false;

        // An unusable ending is a definite miss, not a reason to keep looking.
        string why;
        // This returns true with matched left false. Resolve returning true means "stop reading",
        // not "found a map". The caller then returns a match carrying only the suffix and the
        // reason.
        if (unusableBySuffix.TryGetValue(token, out why))
        {
            m.matched = false;
            m.suffix  = token;
            m.note    = why;
            return true;             // an ending — stop reading further left
        }

        // Packed maps set no channel, so channel keeps its default value. Callers should check
        // packed before reading channel.
        if (packedSuffixes.Contains(token))
        {
            m.matched = true;
            m.packed  = true;
            m.suffix  = token;
            return true;
        }

        PaintChannel ch;
        if (channelBySuffix.TryGetValue(token, out ch))
        {
            m.matched    = true;
            m.channel    = ch;
            m.suffix     = token;
            // Lists checked here must agree with the keys in channelBySuffix. A gloss spelling
            // added only to channelBySuffix would be mapped to Rough without the invert flag.
            m.invert     = glossSuffixes.Contains(token);
            m.flipGreen  = normalDxSuffixes.Contains(token);
            return true;
        }

        return false;
    }

    public static string FileNameOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";

        var p = path.Replace('\\', '/');
        var slash = p.LastIndexOf('/');
        return slash < 0 ? p : p.Substring(slash + 1);
    }

    /// <summary>
    /// Splits the stem into lower-cased runs of letters and digits; every other character
    /// separates. Resolution and LOD tokens are dropped.
    /// </summary>
    public static List<string> Tokenize(string stem)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(stem)) return tokens;

        var sb = new StringBuilder();
        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Length = 0; }
        }
        if (sb.Length > 0) tokens.Add(sb.ToString());

        // Resolution and LOD go regardless of position.
        for (int i = tokens.Count - 1; i >= 0; i--)
            if (IsResolutionToken(tokens[i]) || IsLodToken(tokens[i]))
                tokens.RemoveAt(i);

        return tokens;
    }

    /// <summary>Highest of the resolutions a name states, or 0 when it states none.</summary>
    public static int ResolutionOfName(string pathOrName)
    {
        var name = FileNameOf(pathOrName);
        var dot = name.LastIndexOf('.');
        var stem = dot > 0 ? name.Substring(0, dot) : name;

        var sb = new StringBuilder();
        var toks = new List<string>();
        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0) { toks.Add(sb.ToString()); sb.Length = 0; }
        }
        if (sb.Length > 0) toks.Add(sb.ToString());

        int best = 0;
        for (int i = 0; i < toks.Count; i++)
        {
            int v = ResolutionValue(toks[i]);
            if (v > best) best = v;
        }
        return best;
    }

    /// <summary>
    /// "2k"/"4k" (up to 32k) and bare pixel counts from 256 to 32768.
    /// </summary>
    static int ResolutionValue(string token)
    {
        if (string.IsNullOrEmpty(token)) return 0;

        // Only a lower-case "k" is tested. That is enough because callers pass tokens that are
        // already lower-cased. For example, "8k" gives 8 * 1024 = 8192, while "64k" and "0k" give
        // 0.
        if (token.Length >= 2 && token[token.Length - 1] == 'k')
        {
            int k;
            if (int.TryParse(token.Substring(0, token.Length - 1), out k) && k > 0 && k <= 32)
                return k * 1024;
            return 0;
        }

        int px;
        // A number such as "02" or "100" falls below 256, so a variant index stays a normal token
        // and is not dropped.
        if (int.TryParse(token, out px) && px >= 256 && px <= 32768) return px;
        return 0;
    }

    static bool IsResolutionToken(string token)
    {
        return ResolutionValue(token) > 0;
    }

    /// <summary>
    /// "LOD", "LOD0", "LOD2". A geometry tier, not a map.
    /// </summary>
    static bool IsLodToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        if (!token.StartsWith("lod", StringComparison.Ordinal)) return false;
        if (token.Length == 3) return true;
        // "lodx" or "lod1a" is not an LOD token and stays in the name. "lod" alone and "lod"
        // followed only by digits are dropped.
        for (int i = 3; i < token.Length; i++) if (!char.IsDigit(token[i])) return false;
        return true;
    }
}

public class MegascansMapMatch
{
    public bool matched;
    public PaintChannel channel;
    public bool invert;
    public bool flipGreen;
    public bool packed;
    /// <summary>
    /// Set from the file name only, never from the image.
    /// </summary>
    public int resolution;      // 0 when the name states none
    public string note = "";
    public string suffix = "";
}

/// <summary>
/// What a material drop did. Nothing writes a file; <see cref="Text"/> is the whole of it.
/// </summary>
public class MaterialFolderReport
{
    public string headline = "";
    public List<string> lines = new List<string>();
    public string sourcePath = "";
    public string materialName = "";
    public int mapCount;

    /// <summary>False when nothing was installed.</summary>
    public bool ok;

    /// <summary>Files in the folder that were dropped but not used as a texture map.</summary>
    public List<string> unrecognized = new List<string>();

    /// <summary>Files whose name looks like a map but whose content could not be read.</summary>
    public List<string> unreadable = new List<string>();

    /// <summary>
    /// Empty or null lines are skipped, so Text never prints blank bullets.
    /// </summary>
    public void Add(string line)
    {
        if (!string.IsNullOrEmpty(line)) lines.Add(line);
    }

    /// <summary>
    /// Only unrecognized is listed here. Entries in unreadable, and the values of ok and mapCount,
    /// do not appear in the text.
    /// </summary>
    public string Text()
    {
        var sb = new StringBuilder();
        sb.Append("[MaterialFolderImporter] ").Append(headline).Append("\n");

        if (!string.IsNullOrEmpty(sourcePath)) sb.Append("  from: ").Append(sourcePath).Append("\n");

        for (int i = 0; i < lines.Count; i++) sb.Append("  ").Append(lines[i]).Append("\n");

        if (unrecognized.Count > 0)
        {
            sb.Append("  Not recognized as any map (rename these to end in the map name, e.g. _Albedo, _Normal, _Roughness):\n");
            for (int i = 0; i < unrecognized.Count; i++) sb.Append("    ").Append(unrecognized[i]).Append("\n");
        }

        return sb.ToString();
    }
}

/// <summary>
/// Writes an .mpbr for a set of maps that came off disk: a preview, every map and the
/// material's name in one file.
///
/// A map whose file can be stored as it stands keeps that file's own bytes, so an 8-bit
/// JPEG or PNG goes in and comes back out unchanged.
/// </summary>
public static class MaterialSetPacker
{
    public static string lastError = "";

    /// <summary>A small sRGB preview of the colour map.</summary>
    public static Texture2D MakePreview(Texture2D color, int size)
    {
        if (color == null) return null;

        // The blit scales the colour map to size×size whatever its aspect. The previous active
        // target is saved and put back, so the caller's rendering state is unchanged.
        var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(color, rt);
        RenderTexture.active = rt;

        var preview = new Texture2D(size, size, TextureFormat.RGB24, false);
        preview.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        preview.Apply(false);

        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return preview;
    }

    /// <summary>
    /// The map's .mpbr tag, or null when the channel is not packed.
    /// </summary>
    public static string TagOf(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "color";
            case PaintChannel.Normal:   return "normal";
            case PaintChannel.Metallic: return "metal";
            case PaintChannel.Rough:    return "rough";
            case PaintChannel.AO:       return "ao";
            case PaintChannel.Height:   return "height";
            case PaintChannel.Emissive: return "emissive";
        }
        return null;
    }

    public static bool Pack(OnlineMaterialSet set,
        Dictionary<PaintChannel, string> chosen, Dictionary<PaintChannel, MegascansMapMatch> chosenMatch,
        string name, string outPath)
    {
        lastError = "";
        if (set == null || set.Count == 0) { lastError = "Nothing to pack."; return false; }

        var entries = new List<MpbrWriteEntry>();

        // The preview is optional. With no albedo map it is simply left out and packing continues.
        var previewTex = MakePreview(set.Map(PaintChannel.Albedo), 256);
        if (previewTex != null)
        {
            var e = new MpbrWriteEntry();
            e.tag = "preview";
            e.codec = "jpeg";
            e.colorSpace = 1;
            e.width = previewTex.width;
            e.height = previewTex.height;
            e.data = previewTex.EncodeToJPG(90);
            // Destroy is deferred until the end of the frame and is only meant for play mode. The
            // JPEG bytes are already taken before this call.
            UnityEngine.Object.Destroy(previewTex);
            entries.Add(e);
        }

        foreach (var kv in set.maps)
        {
            var ch = kv.Key;
            var tex = kv.Value;
            var tag = TagOf(ch);
            // Channels with no tag, or maps that are null, are skipped without an error.
            if (tag == null || tex == null) continue;

            var e = new MpbrWriteEntry();
            e.tag = tag;
            e.colorSpace = MpbrWriter.ColorSpaceOf(tag);
            e.width = tex.width;
            e.height = tex.height;

            // The folder's own bytes when the file can go in as it stands.
            string path;
            MegascansMapMatch bits;
            // Raw bytes are used only when no invert or green flip is needed. Otherwise the stored
            // file would differ from the corrected texture in memory.
            if (chosen != null && chosen.TryGetValue(ch, out path)
                && chosenMatch != null && chosenMatch.TryGetValue(ch, out bits)
                && !bits.invert && !bits.flipGreen && RawCodecOf(path) != null)
            {
                e.codec = RawCodecOf(path);
                // A read failure is not fatal. Data stays null and the texture is re-encoded
                // below.
                try { e.data = File.ReadAllBytes(path); } catch (Exception ex) { e.data = null; Debug.LogWarning("[MaterialSetPacker] " + ex.Message); }
            }

            if (e.data == null || e.data.Length == 0)
            {
                e.codec = "png";
                // 16 bits per channel survives; EncodeToJPG here would throw the
                // precision away for no size benefit.
                if (!tex.isReadable)
                {
                    lastError = "The " + tag + " map is not readable.";
                    return false;
                }
                e.data = tex.EncodeToPNG();
            }
            if (e.data == null || e.data.Length == 0)
            {
                lastError = "Could not encode the " + tag + " map.";
                return false;
            }

            entries.Add(e);
        }

        var meta = new List<KeyValuePair<string, string>>();
        meta.Add(new KeyValuePair<string, string>("name", string.IsNullOrEmpty(name) ? "Material" : name));
        meta.Add(new KeyValuePair<string, string>("origin", "dropped set"));
        meta.Add(new KeyValuePair<string, string>("tool", "JalnoNor"));

        // A bare file name has an empty directory part, and CreateDirectory throws on that. The
        // error goes to lastError.
        try { Directory.CreateDirectory(Path.GetDirectoryName(outPath)); }
        catch (Exception e) { lastError = e.Message; return false; }

        string err;
        if (!MpbrWriter.Write(outPath, meta, entries, out err))
        {
            lastError = err;
            return false;
        }
        return true;
    }

    public static string SafeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Material";
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Every other character becomes an underscore, so the length stays the same. For
            // example, "Rust & Dirt" becomes "Rust___Dirt".
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>"jpeg"/"png" when a file's extension says it can be stored as is; null otherwise.</summary>
    public static string RawCodecOf(string path)
    {
        // Only the extension is trusted. The file's contents are not checked against the codec.
        var ext = Path.GetExtension(path == null ? "" : path).ToLowerInvariant();
        if (ext == ".jpg" || ext == ".jpeg") return "jpeg";
        if (ext == ".png") return "png";
        return null;
    }

    /// <summary>
    /// A display name out of a file stem — "MachineryParts_1K_ao" reads as
    /// "MachineryParts", "Medieval_Tower_02_4K_ambientocclusion" as "Medieval Tower 02".
    /// Falls back to the given name when the stem yields nothing shorter than itself.
    ///
    /// Once a capitalised piece has been seen, lower-case pieces are file spelling and
    /// are left out.
    /// </summary>
    public static string FriendlyName(string fileStem, string fallback)
    {
        var direction = string.IsNullOrEmpty(fallback) ? "Material" : fallback.Replace('_', ' ').Trim();
        if (string.IsNullOrEmpty(fileStem)) return direction;

        // The name starts at the first capitalised piece.
        var parts = fileStem.Split(new[] { '_', '-', ' ' });
        var keep = new List<string>();

        bool seenPascal = false;
        int firstPascal = 0;
        // Leading pieces that start lower-case or are empty are skipped. With no capital anywhere,
        // firstPascal reaches parts.Length and the fallback is returned.
        while (firstPascal < parts.Length &&
               (parts[firstPascal].Length == 0 || !char.IsUpper(parts[firstPascal][0]))) firstPascal++;

        for (int i = firstPascal; i < parts.Length; i++)
        {
            var tok = parts[i];
            if (tok.Length == 0) continue;

            // A resolution marks the end of the name.
            if (IsResolution(tok)) break;

            // A piece counts as spelling only if it is all lower-case and starts with a letter, so
            // numbers like "02" are kept. For example, "Medieval_Tower_02_4K_ambientocclusion"
            // keeps "Medieval", "Tower" and "02", and stops at "4K".
            bool spelling = tok == tok.ToLowerInvariant() && char.IsLetter(tok[0]);
            if (seenPascal && spelling) continue;
            if (char.IsUpper(tok[0])) seenPascal = true;
            keep.Add(tok);
        }

        // Only a name that dropped something is used; otherwise the fallback.
        return seenPascal && keep.Count > 0 && keep.Count < parts.Length - firstPascal
            ? string.Join(" ", keep.ToArray())
            : direction;
    }

    static bool IsResolution(string t)
    {
        var l = t.ToLowerInvariant();
        if (l.Length >= 2 && l[l.Length - 1] == 'k')
        {
            for (int i = 0; i < l.Length - 1; i++) if (!char.IsDigit(l[i])) return false;
            return true;
        }
        // Bare pixel counts are only these five values. This is narrower than ResolutionValue, so
        // "256" or "16384" stays part of the name here.
        return l == "512" || l == "1024" || l == "2048" || l == "4096" || l == "8192";
    }
}
