/*
 * Builds a whole material from one picked albedo. The albedo goes into the colour layer stack, and
 * every other image in the same folder whose name has the same stem is matched by its suffix to a
 * channel and added as a layer on the selected submesh. Names are compared after Normalize strips
 * case and separators: Suffix finds the map token at the end, Stem is what remains, and KindOf
 * turns the token into an index into Tokens, which ChannelOf maps to a channel. Gloss maps are
 * inverted and DirectX normals have their green flipped before they are added. Each success or
 * read error becomes one line of lastReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Loads a whole PBR texture set from its albedo: the files beside it with the same name and a
/// map suffix (normal, roughness or gloss, metallic, AO, height, emission, opacity) each become a
/// layer of their channel on the shown submesh, and the albedo a layer of the colour stack.
/// Gloss maps are inverted into roughness; DirectX normal maps (_dx) get their green flipped.
/// </summary>
public class ChannelMapSetLoader : MonoBehaviour
{
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public SubmeshSelectionController submeshSelection;
    public ChannelMapFileLoader fileLoader;
    public StatusBarController statusBar;

    public string lastReport = "";

    public event Action OnSetLoaded;

    /// <summary>
    /// Token groups indexed by kind, 0 to 8: colour, normal, roughness, gloss, metal, AO, height,
    /// emission, opacity. Where one token ends in another, the longer one comes first, so
    /// "basecolor" is cut whole rather than leaving "base" on the stem as "color" alone would.
    /// </summary>
    static readonly string[][] Tokens =
    {
        new[] { "basecolor", "albedo", "diffuse", "diff", "color", "colour", "col", "base" },
        new[] { "normalgl", "normaldx", "normal", "nrm", "nor", "norm" },
        new[] { "roughness", "rough", "rgh" },
        new[] { "glossiness", "gloss", "smoothness" },
        new[] { "metallic", "metalness", "metal", "met" },
        new[] { "ambientocclusion", "occlusion", "ao" },
        new[] { "height", "displacement", "disp", "bump" },
        new[] { "emissive", "emission", "emit" },
        new[] { "opacity", "alpha" }
    };

    public void ChooseAndLoadSet()
    {
        var items = NativeDialogs.OpenFilePanel("Load PBR Set (pick the albedo)", "",
            new[] { new TriLibCore.SFB.ExtensionFilter("Images", ChannelMapFileLoader.Extensions) }, false);
        if (items == null || items.Count == 0 || items[0] == null || string.IsNullOrEmpty(items[0].Name)) return;
        LoadSet(items[0].Name);
    }

    public int LoadSet(string albedoPath)
    {
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        int positional = submeshSelection != null ? Mathf.Max(0, submeshSelection.SelectedIndex) : 0;
        string dir = Path.GetDirectoryName(albedoPath);
        string stem = Stem(Path.GetFileNameWithoutExtension(albedoPath));
        List<string> report = new List<string>();
        int loaded = 0;

        string error;
        // The albedo is decoded as sRGB and goes to the colour layer stack rather than a channel
        // stack. It counts toward loaded only if that stack accepts it.
        Texture2D albedo = ChannelMapFileLoader.LoadTexture(albedoPath, false, out error);
        if (albedo != null && layerManager != null && layerManager.AddImageLayerUndoable(albedo.name, albedo, false) >= 0)
        {
            loaded++;
            report.Add("albedo: " + Path.GetFileName(albedoPath));
        }
        if (albedo != null) Destroy(albedo);

        // Kinds already loaded, so each channel receives at most one file from the folder. Gloss
        // is stored as kind 2, so a gloss map and a roughness map compete for the same slot and
        // whichever is met first wins.
        HashSet<int> filled = new HashSet<int>();
        foreach (string file in Directory.GetFiles(dir))
        {
            string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            // Skips files that are not a known image type, and skips the picked albedo itself.
            if (Array.IndexOf(ChannelMapFileLoader.Extensions, ext) < 0 || file == albedoPath) continue;
            string name = Path.GetFileNameWithoutExtension(file);
            if (Stem(name) != stem) continue;
            int kind = KindOf(Suffix(name));
            // Kind 0 (another colour map) and -1 (no known suffix) are skipped.
            if (kind <= 0 || !filled.Add(kind == 3 ? 2 : kind)) continue;
            PaintChannel channel = ChannelOf(kind);
            // Every channel map in the set is decoded as linear data.
            Texture2D tex = ChannelMapFileLoader.LoadTexture(file, true, out error);
            if (tex == null)
            {
                report.Add(error);
                continue;
            }
            string lower = name.ToLowerInvariant();
            if (kind == 3) Invert(tex);
            // A DirectX normal is recognised by a "normaldx" token or a name ending in "_dx"; its
            // green channel is flipped, so 64 becomes 191.
            if (kind == 1 && (lower.Contains("normaldx") || lower.EndsWith("_dx"))) FlipGreen(tex);
            // The channel is prepared against the submesh's albedo manager before its layer is
            // added.
            if (channelLayers != null && channelLayers.paintEngine != null)
                channelLayers.paintEngine.EnsureChannelManager(channelLayers.AlbedoManagerFor(positional), channel);
            if (channelLayers != null && channelLayers.AddImageLayerUndoable(positional, channel, name, tex) >= 0)
            {
                loaded++;
                report.Add(ChannelLayerManager.DisplayName(channel) + ": " + Path.GetFileName(file));
            }
            Destroy(tex);
        }
        // One line per loaded map or read error, joined with newlines.
        lastReport = string.Join("\n", report.ToArray());
        Say(loaded > 0 ? "Loaded " + loaded + " map(s) of the set '" + stem + "'." : "No maps of that set could be loaded.");
        if (loaded > 0 && OnSetLoaded != null) OnSetLoaded();
        return loaded;
    }

    /// <summary>The file name without its map suffix, lower case, separators removed.</summary>
    static string Stem(string name)
    {
        // For example, "Wood_BaseColor" normalises to "woodbasecolor" and loses the suffix
        // "basecolor", leaving "wood". "Wood_Normal" gives the same stem, so it belongs to the
        // set.
        string lower = Normalize(name);
        string suffix = Suffix(name);
        return suffix.Length > 0 ? lower.Substring(0, lower.Length - suffix.Length) : lower;
    }

    static string Suffix(string name)
    {
        string lower = Normalize(name);
        foreach (string[] group in Tokens)
        {
            foreach (string t in group)
            {
                // The length check keeps a name that is only a token, such as "normal", from being
                // cut to an empty stem; that name keeps "normal" as its stem.
                if (lower.EndsWith(t) && lower.Length > t.Length) return t;
            }
        }
        // A second pass handles a token followed by gl or dx. For example, "woodroughdx" returns
        // everything from the token onward, "roughdx", which KindOf maps to kind 2.
        foreach (string[] group in Tokens)
        {
            foreach (string t in group)
            {
                if (lower.EndsWith(t + "gl") || lower.EndsWith(t + "dx")) return lower.Substring(lower.LastIndexOf(t, StringComparison.Ordinal));
            }
        }
        return "";
    }

    static string Normalize(string name)
    {
        return name.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "").Replace(".", "");
    }

    static int KindOf(string suffix)
    {
        for (int k = 0; k < Tokens.Length; k++)
        {
            foreach (string t in Tokens[k])
            {
                // A suffix matches a token exactly or with a gl or dx ending, and the first group
                // that matches gives the kind.
                if (suffix == t || suffix == t + "gl" || suffix == t + "dx") return k;
            }
        }
        return -1;
    }

    static PaintChannel ChannelOf(int kind)
    {
        switch (kind)
        {
            case 1: return PaintChannel.Normal;
            case 2:
            case 3: return PaintChannel.Rough;
            case 4: return PaintChannel.Metallic;
            case 5: return PaintChannel.AO;
            case 6: return PaintChannel.Height;
            case 7: return PaintChannel.Emissive;
            case 8: return PaintChannel.Opacity;
            // Kind 0 and unknown kinds fall through to Albedo, although LoadSet never passes them
            // here.
            default: return PaintChannel.Albedo;
        }
    }

    static void Invert(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        // Each colour channel becomes 255 minus itself and alpha is kept, so a gloss of 200
        // becomes a roughness of 55.
        for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)(255 - px[i].r), (byte)(255 - px[i].g), (byte)(255 - px[i].b), px[i].a);
        tex.SetPixels32(px);
        tex.Apply();
    }

    static void FlipGreen(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i].g = (byte)(255 - px[i].g);
        tex.SetPixels32(px);
        tex.Apply();
    }

    void Say(string message)
    {
        Debug.Log("[ChannelMapSetLoader] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
