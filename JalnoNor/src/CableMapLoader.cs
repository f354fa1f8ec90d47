using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using JalnoNor.PBR;
using TriLibCore.SFB;

/// <summary>
/// Loading texture maps onto the tube. Two ways in, both used by the panel:
///
///   LOAD (per channel) pick ONE image and it plays the role of that channel's
///                      button — a picked Base Color becomes the tube's color
///                      map, a picked Normal becomes its normal map, and so on.
///
///   LOAD A PBR SET...  pick one member of a set and the tool finds its `_Color`
///                      / `_Normal` / `_Roughness` / `_Metallic` / `_Height`
///                      siblings beside it in the same folder.
///
/// This file does not parse names; it asks PbrSetNaming and gets a slot plus,
/// for a picked DirectX or gloss map, the flags it decoded the name into.
///
/// The picked FILES are only read, never written to.
/// </summary>
public class CableMapLoader : MonoBehaviour
{
    public const string ChColor  = "color";
    public const string ChNormal = "normal";
    public const string ChRough  = "rough";
    public const string ChMetal  = "metal";
    public const string ChHeight = "height";
    public const string ChPacked = "packed";

    public CableTool tool;
    public CableLook look;
    public int setsLoaded;

    /// <summary>
    /// Maps a channel name to its stored path, never returning null: an unknown channel, a missing
    /// data object or an unset path all give an empty string.
    /// </summary>
    public static string PathOf(CableData d, string ch)
    {
        if (d == null) return "";
        switch (ch)
        {
            case ChColor:  return d.customTile ?? "";
            case ChNormal: return d.normalImage ?? "";
            case ChRough:  return d.roughImage ?? "";
            case ChMetal:  return d.metalImage ?? "";
            case ChHeight: return d.heightImage ?? "";
            case ChPacked: return d.packedImage ?? "";
            default:       return "";
        }
    }

    /// <summary>
    /// An unknown channel label falls back to the channel string itself.
    /// </summary>
    public static string Label(string ch)
    {
        switch (ch)
        {
            case ChColor:  return "Color";
            case ChNormal: return "Normal";
            case ChRough:  return "Roughness";
            case ChMetal:  return "Metallic";
            case ChHeight: return "Height";
            case ChPacked: return "Packed";
            default: return ch;
        }
    }

    /// <summary>
    /// An unknown channel is ignored and nothing is written.
    /// </summary>
    static void SetPath(CableData d, string ch, string path)
    {
        switch (ch)
        {
            case ChColor:  d.customTile  = path; break;
            case ChNormal: d.normalImage = path; break;
            case ChRough:  d.roughImage  = path; break;
            case ChMetal:  d.metalImage  = path; break;
            case ChHeight: d.heightImage = path; break;
            case ChPacked: d.packedImage = path; break;
        }
    }

    /// <summary>True when the image is readable now or decodable — the same test
    /// the rest of the app uses, so a map that would paint also loads here.</summary>
    bool Readable(string path, bool linear)
    {
        // The look is borrowed from the tool on first use; with neither set the check passes
        // everything through.
        if (look == null && tool != null) look = tool.look;
        return look == null || look.Image(path, linear) != null;
    }

    IList<ItemWithStream> Pick(string title, bool many)
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters("Images");
        return NativeDialogs.OpenFilePanel(title,
            FolderRouter.Start(FolderPurpose.ImportTexture), filters, many);
    }

    /// <summary>Load exactly one map onto one channel — the per-channel
    /// LOAD buttons. Nothing else is guessed for the picked file, and any OTHER
    /// channel that was loaded stays loaded.</summary>
    public void LoadChannel(string ch)
    {
        if (tool == null) return;
        IList<ItemWithStream> items = Pick("Choose the " + Label(ch) + " map", false);
        // A cancelled dialog, an item with no data or no name ends the load silently with no
        // message.
        if (items == null || items.Count == 0 || items[0] == null || !items[0].HasData
            || string.IsNullOrEmpty(items[0].Name)) return;

        string path = items[0].Name;
        // Color is read as sRGB and every other channel as linear data, so the same file can pass
        // or fail per channel.
        if (!Readable(path, ch != ChColor))
        {
            tool.Say("Cable & Pipe: could not read that image (" + (look != null ? look.lastTileProblem : "") + ").");
            return;
        }
        // The folder is only remembered once the image proved readable, so a bad pick does not
        // move the next dialog's start.
        FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);

        // The picked file's own name still supplies its convention — a green-flipped
        // normal and a gloss roughness map come back the way their `_NormalDX` /
        // `_Gloss` names asked for, without another panel.
        PbrSetMatch m = PbrSetNaming.Classify(path);
        // A packed pick whose name did not decode as packed falls back to the ORM layout; every
        // other channel stores layout 0.
        int layout = ch == ChPacked
            ? (m.slot == PbrSetSlot.Packed ? (int)m.layout : (int)PbrPackedLayout.ORM)
            : 0;

        tool.ApplyLook(delegate(CableData d)
        {
            SetPath(d, ch, path);
            // These flags are overwritten on every load, so loading a plain-named map clears a
            // DirectX or gloss flag left by an earlier file.
            if (ch == ChNormal) d.normalDirectX = m.normalIsDirectX;
            if (ch == ChRough)  d.roughIsGloss = m.invertToRoughness;
            if (ch == ChPacked) d.packedLayout = layout;
        });

        string note = "";
        if (ch == ChNormal && m.normalIsDirectX) note = " Read as DirectX (green flipped) from its name; Normal Green switches it.";
        if (ch == ChRough && m.invertToRoughness) note = " Read as a GLOSS map (inverted) from its name; Map Is switches it.";
        if (ch == ChPacked) note = " Packed as " + ((PbrPackedLayout)layout) + "; its roughness and metal are used where no separate map is loaded.";
        tool.Say("Cable & Pipe: " + Path.GetFileName(path) + " is the " + Label(ch) + " map." + note);
    }

    /// <summary>Unset one channel back to procedural / solid paint.</summary>
    public void Clear(string ch)
    {
        if (tool == null) return;
        tool.ApplyLook(delegate(CableData d)
        {
            SetPath(d, ch, "");
            // Clearing the packed map also resets its layout so a later load does not inherit it.
            if (ch == ChPacked) d.packedLayout = 0;
        });
        tool.Say("Cable & Pipe: " + Label(ch) + " map cleared - that channel comes from the " +
            (ch == ChColor ? "pattern" : "pattern / color tile") + " again.");
    }

    /// <summary>Forget every external map — back to a procedural tube.</summary>
    public void ClearAll()
    {
        if (tool == null) return;
        tool.ApplyLook(delegate(CableData d) { d.ClearAllMaps(); });
        tool.Say("Cable & Pipe: all maps cleared - back to the drawn pattern.");
    }

    public void LoadSet()
    {
        if (tool == null) return;
        // Start in the folder remembered for texture imports, the same place
        // Add Texture starts.
        IList<ItemWithStream> items = Pick("Choose a PBR set (one file finds the rest beside it)", true);
        // Multi-select is on here; each entry is filtered separately, and a pick where none
        // qualify ends with no message.
        if (items == null || items.Count == 0) return;

        List<string> files = new List<string>();
        for (int i = 0; i < items.Count; i++)
        {
            ItemWithStream it = items[i];
            if (it != null && it.HasData && !string.IsNullOrEmpty(it.Name)) files.Add(it.Name);
        }
        if (files.Count == 0) return;
        FolderRouter.RecordUse(FolderPurpose.ImportTexture, files[0]);

        // One pick is enough: the rest of the set is the other files in its folder
        // that carry the same prefix. A multi-select of the whole set works too —
        // it is the same list.
        if (files.Count == 1) files = Siblings(files[0]);

        ApplySet(files);
    }

    // -----------------------------------------------------------------
    //  Folder sweep
    // -----------------------------------------------------------------

    /// <summary>The picked file plus every sibling that names the same set.</summary>
    public static List<string> Siblings(string path)
    {
        List<string> output = new List<string>();
        output.Add(path);
        string folder = Path.GetDirectoryName(path);
        // With no usable folder the result is just the picked file, so the caller still gets one
        // entry.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return output;
        string prefix = SetPrefix(path);
        string[] all;
        try { all = Directory.GetFiles(folder); }
        catch (Exception) { return output; }
        for (int i = 0; i < all.Length; i++)
        {
            string file = all[i];
            // The picked file is already first in the list; skipping it by case-insensitive path
            // stops it appearing twice.
            if (string.Equals(file, path, StringComparison.OrdinalIgnoreCase)) continue;
            if (!PbrSetNaming.IsImageFile(file)) continue;
            // Unrecognised images are skipped before prefix comparison, since an unrecognised
            // name's prefix is its whole stem and could match by accident.
            if (!PbrSetNaming.Classify(file).Recognized) continue;
            if (SetPrefix(file) == prefix) output.Add(file);
        }
        return output;
    }

    /// <summary>The shared name part of a set file — back up to the start of the
    /// recognised token so `Bay_Pipe_Rust_BaseColor` and `Bay_Pipe_Rust_Normal`
    /// both give `Bay_Pipe_Rust`.</summary>
    public static string SetPrefix(string path)
    {
        PbrSetMatch m = PbrSetNaming.Classify(path);
        string stem = m.stem ?? "";
        // Unrecognised names return their whole stem.
        if (!m.Recognized || string.IsNullOrEmpty(m.token)) return stem;
        int at = stem.LastIndexOf(m.token, StringComparison.Ordinal);
        // A token at position 0 (or not found) leaves no prefix before it, so the whole stem is
        // kept rather than an empty string that would match every file.
        if (at <= 0) return stem;
        // Separators before the token are trimmed, e.g. "Bay_Pipe_Rust_" becomes "Bay_Pipe_Rust".
        return stem.Substring(0, at).TrimEnd('_', '-', ' ', '.');
    }

    public void ApplySet(List<string> files)
    {
        string color = "", normal = "", rough = "", metal = "", height = "", packed = "";
        bool dx = false, gloss = false;
        int layout = 0;
        // Labels of slots that took a file, in pick order, for the status message.
        List<string> used = new List<string>();
        List<string> ignored = new List<string>();
        // Rebuilt from scratch on every call, one line per file.
        lastReport = "";

        // Each file takes the first free slot its name names; a file that cannot
        // be read is reported as not used.
        for (int i = 0; i < files.Count; i++)
        {
            string f = files[i];
            PbrSetMatch m = PbrSetNaming.Classify(f);
            lastReport += Path.GetFileName(f) + " -> " + m + "\n";
            bool keep = false;
            switch (m.slot)
            {
                case PbrSetSlot.Color:
                    if (color == "" && Readable(f, false)) { color = f; keep = true; }
                    break;
                case PbrSetSlot.Normal:
                    if (normal == "" && Readable(f, true)) { normal = f; dx = m.normalIsDirectX; keep = true; }
                    break;
                case PbrSetSlot.Roughness:
                    if (rough == "" && Readable(f, true)) { rough = f; gloss = m.invertToRoughness; keep = true; }
                    break;
                case PbrSetSlot.Metallic:
                    if (metal == "" && Readable(f, true)) { metal = f; keep = true; }
                    break;
                case PbrSetSlot.Height:
                    if (height == "" && Readable(f, true)) { height = f; keep = true; }
                    break;
                case PbrSetSlot.Packed:
                    if (packed == "" && Readable(f, true)) { packed = f; layout = (int)m.layout; keep = true; }
                    break;
            }
            // An unreadable file never takes its slot, so a readable duplicate later in the pick
            // can still fill it.
            if (keep) used.Add(PbrSetNaming.Label(m.slot));
            else ignored.Add(Path.GetFileName(f));
        }

        // If nothing qualified, the tube is left untouched rather than cleared.
        if (used.Count == 0)
        {
            tool.Say("Cable & Pipe: no PBR maps found in that pick (names need a channel word: _BaseColor, _Normal, _Roughness, _Metallic, _Height, _ORM...).");
            return;
        }

        tool.ApplyLook(delegate(CableData d)
        {
            // A set replaces every channel: maps from an earlier load that the new set lacks are
            // cleared, not kept.
            d.ClearAllMaps();
            d.customTile  = color;
            d.normalImage = normal; d.normalDirectX = dx;
            d.roughImage  = rough;  d.roughIsGloss  = gloss;
            d.metalImage  = metal;
            d.heightImage = height;
            d.packedImage = packed;  d.packedLayout = layout;
            // A set's finish is its own: drop any slider value left over from
            // the procedural behind it so the two ends agree.
            d.roughness = -1f; d.metallic = -1f;
        });

        setsLoaded++;
        tool.Say("Cable & Pipe: PBR set on the " + CableData.KindName(tool.Current.kind) + " - " +
                 string.Join(", ", used.ToArray()) +
                 (ignored.Count > 0 ? ". Not used: " + string.Join(", ", ignored.ToArray()) + " (no AO / emission on tubes)." : ".") +
                 (color == "" ? " No color map: the pattern's color stays." : ""));
    }

    /// <summary>Diagnostic: what every file in the pick was read as.</summary>
    public string lastReport = "";
}
