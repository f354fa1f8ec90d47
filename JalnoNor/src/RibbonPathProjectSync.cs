/*
 * Keeps the drawn ribbons in a plain key=value text file that travels with a project, and reads
 * them back. The project manager's write-extras event calls Save into the extras folder with brush
 * packing on. Its result event either removes the older files beside the project after a confirmed
 * save, or picks a file and calls Load after an open. ToText and Parse are the two halves of the
 * format, and PackBrushes and RestoreBrushes add and read brushpack lines in the same text. Update
 * clears the strokes when the importer's model changes, and Load records the model so that this
 * check leaves freshly loaded strokes alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Saves the drawn ribbons inside a project, and puts them back when the project opens.
///
/// Strokes are written into the project's extra files as "tracks.txt" when the project is saved. User brushes the
/// strokes use are packed next to it, and unpacked into the user brush folder when the project is opened if the
/// library does not already know them. Projects from before that still keep a "<project>.ribbons" file beside the
/// project, which is read when no "tracks.txt" exists and removed after the next successful save.
///
/// Switching models wipes the strokes, because they were drawn on the previous model.
/// </summary>
public class RibbonPathProjectSync : MonoBehaviour
{
    /// <summary>
    /// Source of the save and open events. Update subscribes to them lazily, so this can be
    /// assigned after the component starts.
    /// </summary>
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    /// <summary>
    /// Holds the live strokes: Save reads its items and Load replaces all of them.
    /// </summary>
    public RibbonPathStore store;
    /// <summary>
    /// Told to forget everything whenever the strokes are cleared or replaced.
    /// </summary>
    public RibbonPathBaker baker;
    /// <summary>
    /// Resynced after every clear or replace, so it works from the new set of strokes.
    /// </summary>
    public RibbonPathUndo undo;
    /// <summary>
    /// Needed for packing and restoring brushes. When it is null, both steps are skipped and only
    /// the strokes are kept.
    /// </summary>
    public RibbonBrushLibrary library;

    /// <summary>
    /// Handed to ProjectExtraFiles both to find the file to read on open and to remove the file
    /// beside the project after a save.
    /// </summary>
    public const string SidecarExtension = ".tracks";
    // Extension used by projects saved before the rename.
    public const string OldSidecarExtension = ".ribbons";

    // ------------------------------------------------------------------
    public int lastSaved, lastLoaded, wipes;
    /// <summary>
    /// Counts from the last PackBrushes and RestoreBrushes runs. While packing, lastBrushesPacked
    /// is also the running index for prefixes and keys.
    /// </summary>
    public int lastBrushesPacked, lastBrushesRestored;
    /// <summary>
    /// Result of the last Save made for the project's extras. The files beside the project are
    /// removed only while this is true.
    /// </summary>
    public bool extrasWritten;
    /// <summary>
    /// Path of the last file written or read, kept for inspection.
    /// </summary>
    public string lastSidecarPath = "";
    /// <summary>
    /// Message of the last save or read failure, or empty when the last call succeeded.
    /// </summary>
    public string lastProblem = "";

    /// <summary>
    /// Model the current strokes belong to, compared each frame with the importer's current model.
    /// </summary>
    private GameObject seenModel;
    /// <summary>
    /// Set once both events are subscribed, so Update subscribes only once and OnDestroy removes
    /// only what was added.
    /// </summary>
    private bool hooked;

    /// <summary>
    /// Subscribes on the first frame a manager is present, then checks for a model change even in
    /// frames where no manager is set.
    /// </summary>
    private void Update()
    {
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }
        if (modelImporter == null || store == null)
        {
            return;
        }
        GameObject model = modelImporter.currentModel;
        if (model == seenModel)
        {
            return;
        }
        bool hadModel = seenModel != null;
        seenModel = model;
        // When a model first appears and there are no strokes, it is only recorded. If strokes
        // exist when a model first appears, or the model later changes (including to none), the
        // strokes are wiped.
        if (!hadModel && store.Count == 0)
        {
            return;
        }
        // A different model: the strokes belonged to the previous one.
        store.Clear();
        if (baker != null)
        {
            baker.ForgetAll();
        }
        if (undo != null)
        {
            undo.Resync();
        }
        wipes++;
    }

    /// <summary>
    /// Unsubscribes only when Update hooked the events, so destroying before the first hook does
    /// nothing.
    /// </summary>
    private void OnDestroy()
    {
        if (hooked && projectManager != null)
        {
            projectManager.OnResult -= OnProjectResult;
            projectManager.OnWriteExtras -= OnWriteExtras;
        }
    }

    /// <summary>
    /// Acts only on successful results with a non-empty message and a known project path. It tells
    /// a save from an open by the message prefix.
    /// </summary>
    void OnProjectResult(bool ok, string message)
    {
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null)
        {
            return;
        }
        string projectFile = projectManager.currentProjectFilePath;
        if (string.IsNullOrEmpty(projectFile))
        {
            return;
        }
        if (message.StartsWith("Saved"))
        {
            // The strokes now live in the project's extra files; drop the old sidecars beside the project.
            if (!extrasWritten || !projectManager.lastExtrasInstalled)
            {
                return;
            }
            // Reached only when this component's own extras write succeeded and the manager
            // reports the extras installed, so the older files go only once the strokes exist in
            // the extras.
            ProjectExtraFiles.RemoveLegacy(projectFile, SidecarExtension);
            ProjectExtraFiles.RemoveLegacy(projectFile, OldSidecarExtension);
            return;
        }
        if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
        {
            // Prefers the path ReadPath gives and falls back to the older extension only when that
            // path does not exist. Load still runs when neither file exists, which empties the
            // store for a project without strokes.
            string sidecar = ProjectExtraFiles.ReadPath(projectManager, "tracks.txt", SidecarExtension);
            if (!File.Exists(sidecar) && File.Exists(projectFile + OldSidecarExtension))
            {
                sidecar = projectFile + OldSidecarExtension;
            }
            Load(sidecar);
        }
    }

    /// <summary>
    /// Writes into the folder the manager supplies, with packing on because brush files are copied
    /// into that same folder.
    /// </summary>
    private void OnWriteExtras(string dir)
    {
        if (store == null)
        {
            return;
        }
        extrasWritten = Save(Path.Combine(dir, "tracks.txt"), true);
    }

    /// <summary>
    /// Writes the strokes without packing any brushes.
    /// </summary>
    public bool Save(string sidecar)
    {
        return Save(sidecar, false);
    }

    public bool Save(string sidecar, bool packBrushes)
    {
        lastProblem = "";
        try
        {
            // Ribbons with fewer than two points are left out, the same rule Parse applies when
            // reading.
            List<RibbonPathData> ribbons = new List<RibbonPathData>();
            for (int i = 0; i < store.items.Count; i++)
            {
                if (store.items[i] != null && store.items[i].Count >= 2)
                {
                    ribbons.Add(store.items[i]);
                }
            }
            // With nothing to write and no earlier file, no file is created and the call counts as
            // success. An existing file is still overwritten with a count of zero, so deleting
            // every stroke also clears the file.
            if (ribbons.Count == 0 && !File.Exists(sidecar))
            {
                return true;
            }
            string text = ToText(ribbons);
            // Reset so the count covers only this save; PackBrushes also uses it as its index
            // starting from zero.
            lastBrushesPacked = 0;
            if (packBrushes)
            {
                // Brush lines follow the ribbon lines in the same file. Parse only looks up ribbon
                // keys, so they do not disturb it.
                text += PackBrushes(ribbons, Path.GetDirectoryName(sidecar));
            }
            File.WriteAllText(sidecar, text);
            lastSidecarPath = sidecar;
            lastSaved = ribbons.Count;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[RibbonPath] Could not save " + sidecar + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// A missing file or a read error still replaces the store with an empty list, so earlier
    /// strokes never survive an open. Failures show only in lastProblem and the log; every path
    /// returns true.
    /// </summary>
    public bool Load(string sidecar)
    {
        lastProblem = "";
        List<RibbonPathData> ribbons = new List<RibbonPathData>();
        lastBrushesRestored = 0;
        try
        {
            if (File.Exists(sidecar))
            {
                string text = File.ReadAllText(sidecar);
                ribbons = Parse(text);
                // Runs before the store is replaced, so the packed brushes are already in the
                // library when the strokes come back.
                RestoreBrushes(text, Path.GetDirectoryName(sidecar));
            }
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[RibbonPath] Could not read " + sidecar + ": " + e.Message);
        }
        if (baker != null)
        {
            baker.ForgetAll();
        }
        store.ReplaceAll(ribbons);
        if (undo != null)
        {
            undo.Resync();
        }
        if (modelImporter != null)
        {
            // Records the model now shown, so the next Update does not take a model changed by the
            // open for a switch and wipe the strokes just loaded.
            seenModel = modelImporter.currentModel;
        }
        lastSidecarPath = sidecar;
        lastLoaded = ribbons.Count;
        return true;
    }

    // Copies the user brushes the ribbons use into the project folder and returns the lines that name them.
    private string PackBrushes(List<RibbonPathData> list, string dir)
    {
        // Without a library or a target folder, nothing is packed and no brush lines are added.
        if (library == null || string.IsNullOrEmpty(dir))
        {
            return "";
        }
        StringBuilder sb = new StringBuilder();
        // Names already handled, so a brush used by several ribbons is considered only once.
        List<string> seen = new List<string>();
        for (int i = 0; i < list.Count; i++)
        {
            string brushName = list[i].brushName;
            if (string.IsNullOrEmpty(brushName) || seen.Contains(brushName))
            {
                continue;
            }
            seen.Add(brushName);
            RibbonBrush brush = library.Find(brushName);
            // Only brushes with an existing source folder qualify; built-in brushes, kits and kit
            // parts are skipped.
            if (brush == null || brush.builtIn || brush.isKit || brush.kitPart || string.IsNullOrEmpty(brush.sourceFolder) || !Directory.Exists(brush.sourceFolder))
            {
                continue;
            }
            // The source folder must lie inside the user brush folder or the PBR decal user
            // folder.
            if (!Under(brush.sourceFolder, RibbonBrushLibrary.UserFolder()) && !Under(brush.sourceFolder, PbrDecalLibrary.UserFolder()))
            {
                continue;
            }
            // The index is the count packed so far, so prefixes and keys run 0, 1, 2 without gaps
            // even when brushes are skipped. For example, the second brush actually packed gets
            // tracks_brush_1_.
            string prefix = "tracks_brush_" + lastBrushesPacked.ToString() + "_";
            try
            {
                // A folder that yields no files is not recorded, and its index is reused by the
                // next brush.
                if (ProjectExtraFiles.FlattenInto(brush.sourceFolder, dir, prefix) == 0)
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[RibbonPath] Could not pack the brush " + brushName + " into the project: " + e.Message);
                continue;
            }
            Line(sb, "brushpack." + lastBrushesPacked.ToString() + ".name", Esc(brushName));
            Line(sb, "brushpack." + lastBrushesPacked.ToString() + ".prefix", prefix);
            lastBrushesPacked++;
        }
        // The count line is written only when something was packed; RestoreBrushes reads its
        // absence as zero.
        if (lastBrushesPacked > 0)
        {
            Line(sb, "brushpack.count", lastBrushesPacked.ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// True when folder lies strictly inside root, comparing full paths without regard to case.
    /// Trailing separators are trimmed and a separator is required after the root, so the root
    /// itself and a sibling such as Brushes2 next to Brushes both fail. Any path error returns
    /// false.
    /// </summary>
    private static bool Under(string folder, string root)
    {
        try
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string full = Path.GetFullPath(folder).TrimEnd(separators);
            string fullRoot = Path.GetFullPath(root).TrimEnd(separators);
            return full.StartsWith(fullRoot + Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(fullRoot + Path.AltDirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Unpacks brushes stored with the project that the library does not know yet into the user brush folder.
    private void RestoreBrushes(string text, string dir)
    {
        // Needs the library and the folder holding the unpacked files; otherwise nothing is
        // restored.
        if (library == null || string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            return;
        }
        // Loaded first so Find below sees the brushes already present, and a known name is not
        // unpacked again.
        library.EnsureLoaded();
        Dictionary<string, string> map = new Dictionary<string, string>();
        // Collects only brushpack lines; a repeated key keeps its last value.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            int eq = line.IndexOf('=');
            if (eq > 0 && line.StartsWith("brushpack."))
            {
                map[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
        // The count is limited to 0..1024 whatever the file says.
        int count = Mathf.Clamp(I(map, "brushpack.count", 0), 0, 1024);
        for (int i = 0; i < count; i++)
        {
            string brushName = Unesc(S(map, "brushpack." + i.ToString() + ".name", ""));
            string prefix = S(map, "brushpack." + i.ToString() + ".prefix", "");
            // Skips entries without a name, prefixes not in the form PackBrushes writes, and names
            // the library already has.
            if (brushName.Length == 0 || !prefix.StartsWith("tracks_brush_") || library.Find(brushName) != null)
            {
                continue;
            }
            string userFolder = RibbonBrushLibrary.UserFolder();
            string safeName = RibbonStripInstaller.SafeName(brushName);
            string target = Path.Combine(userFolder, safeName);
            // Picks a free folder. If SafeName gives "Moss" and that folder exists, it tries "Moss
            // 2", then "Moss 3".
            int suffix = 2;
            while (Directory.Exists(target))
            {
                target = Path.Combine(userFolder, safeName + " " + suffix.ToString());
                suffix++;
            }
            try
            {
                if (!ProjectExtraFiles.UnflattenFrom(dir, prefix, target))
                {
                    continue;
                }
                // brush.txt is rewritten with every name= line removed and one name= line set to
                // the packed name. The brush is then known under the name the strokes use, even
                // when its folder got a number suffix.
                string brushFile = Path.Combine(target, "brush.txt");
                string[] lines = File.Exists(brushFile) ? File.ReadAllLines(brushFile) : new string[0];
                List<string> kept = new List<string>();
                for (int k = 0; k < lines.Length; k++)
                {
                    if (!lines[k].Trim().ToLowerInvariant().StartsWith("name="))
                    {
                        kept.Add(lines[k]);
                    }
                }
                kept.Add("name=" + brushName);
                File.WriteAllLines(brushFile, kept.ToArray());
            }
            catch (Exception e)
            {
                Debug.LogWarning("[RibbonPath] Could not restore the brush " + brushName + " from the project: " + e.Message);
                continue;
            }
            // Counted only when the library accepts the new folder.
            if (library.LoadOneFolder(target) != null)
            {
                lastBrushesRestored++;
            }
        }
    }

    /// <summary>
    /// The R format round-trips the float exactly, and the invariant culture keeps '.' as the
    /// decimal mark, so commas can separate components.
    /// </summary>
    private static string N(float f)
    {
        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string V(Vector3 v)
    {
        return N(v.x) + "," + N(v.y) + "," + N(v.z);
    }

    private static string B(bool b)
    {
        return b ? "1" : "0";
    }

    /// <summary>
    /// Keeps a value on one line: backslashes are doubled, newlines become backslash-n and carriage
    /// returns are dropped. Unesc reverses this, apart from the dropped carriage returns.
    /// </summary>
    private static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
    }

    /// <summary>
    /// A backslash makes the next character literal, except n, which becomes a newline. A lone
    /// trailing backslash is kept as is.
    /// </summary>
    private static string Unesc(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char next = s[i + 1];
                sb.Append(next == 'n' ? '\n' : next);
                i++;
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Readers split at the first '=', so keys must not contain '=' but escaped values may.
    /// </summary>
    private static void Line(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    /// <summary>
    /// Writes a header, then each ribbon under ribbon.&lt;index&gt;., where the index is its
    /// position in the list; Parse walks indices from 0 up to ribbonCount. Optional groups appear
    /// only when set: user name, mecha line, ticks, steep angle, fill, an edge profile other than
    /// -1, kit parts, and per-point sharp, float and handle lines. Parse treats any missing key as
    /// its default.
    /// </summary>
    public static string ToText(List<RibbonPathData> list)
    {
        StringBuilder sb = new StringBuilder();
        Line(sb, "ribbonFormat", "1");
        Line(sb, "ribbonCount", list.Count.ToString(CultureInfo.InvariantCulture));
        for (int r = 0; r < list.Count; r++)
        {
            RibbonPathData d = list[r];
            // Pad is called before the arrays read below.
            d.Pad();
            string p = "ribbon." + r.ToString() + ".";
            Line(sb, p + "brush", Esc(d.brushName));
            Line(sb, p + "uid", d.uid.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "layer", Esc(d.layerName));
            Line(sb, p + "vorder", d.vectorOrder.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(d.userName))
            {
                Line(sb, p + "uname", Esc(d.userName));
            }
            if (!string.IsNullOrEmpty(d.mechaLine))
            {
                Line(sb, p + "mechaline", Esc(d.mechaLine));
            }
            if (d.tickMarks)
            {
                d.PadTicks();
                StringBuilder states = new StringBuilder();
                // Ten tick states, one character each, which Parse reads back character by
                // character; for example, states 1,1,0 start the string as 110.
                for (int t = 0; t < 10; t++)
                {
                    states.Append(d.tickStates[t]);
                }
                Line(sb, p + "ticks", "1");
                Line(sb, p + "tickcount", d.tickCount.ToString(CultureInfo.InvariantCulture));
                Line(sb, p + "tickstates", states.ToString());
                Line(sb, p + "tickshort", N(d.tickShort));
                Line(sb, p + "tickthick", N(d.tickThickness));
                Line(sb, p + "tickalign", d.tickAlign.ToString(CultureInfo.InvariantCulture));
                Line(sb, p + "tickprev", Esc(d.tickPrevBrush));
                Line(sb, p + "tickprevfit", d.tickPrevFit.ToString(CultureInfo.InvariantCulture));
                Line(sb, p + "tickprevtiling", d.tickPrevTiling.ToString(CultureInfo.InvariantCulture));
                if (d.tickPrevSaved)
                {
                    StringBuilder channels = new StringBuilder();
                    if (d.tickPrevChannels != null)
                    {
                        for (int c = 0; c < d.tickPrevChannels.Length; c++)
                        {
                            channels.Append(d.tickPrevChannels[c] ? '1' : '0');
                        }
                    }
                    Line(sb, p + "tickprevsaved", "1");
                    Line(sb, p + "tickprevfill", B(d.tickPrevColorFill));
                    // Alpha is not written; Parse restores it as 1.
                    Line(sb, p + "tickprevtint", N(d.tickPrevTint.r) + "," + N(d.tickPrevTint.g) + "," + N(d.tickPrevTint.b));
                    Line(sb, p + "tickprevch", channels.ToString());
                    if (!string.IsNullOrEmpty(d.tickPrevMechaLine))
                    {
                        Line(sb, p + "tickprevml", Esc(d.tickPrevMechaLine));
                    }
                }
            }
            Line(sb, p + "closed", B(d.closed));
            Line(sb, p + "sharpcorners", B(d.sharpCorners));
            Line(sb, p + "width", N(d.width));
            Line(sb, p + "opacity", N(d.opacity));
            Line(sb, p + "s0", N(d.spanStart));
            Line(sb, p + "s1", N(d.spanEnd));
            Line(sb, p + "fit", d.fitMode.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "tiling", d.tiling.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "tiles", N(d.tileCount));
            Line(sb, p + "aspect", N(d.aspectFactor));
            Line(sb, p + "slide", N(d.slide));
            Line(sb, p + "flip", B(d.flipAcross));
            Line(sb, p + "caps", B(d.useCaps));
            Line(sb, p + "keep", d.keepAspectMode.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "noclip", B(d.removeClippedTiles));
            Line(sb, p + "mirror", B(d.mirrorEverySecond));
            Line(sb, p + "across", N(d.acrossCount));
            Line(sb, p + "acrossMode", d.acrossMode.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "acrossMirror", B(d.acrossMirror));
            Line(sb, p + "acrossStagger", B(d.acrossStagger));
            Line(sb, p + "align", d.alignment.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "omitEnds", B(d.omitEndsWhenClosed));
            Line(sb, p + "corner", d.corner.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "ovAlpha", d.overlapAlpha.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "ovHeight", d.overlapHeight.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "ovNormal", d.overlapNormal.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "blend", B(d.blendBelow));
            Line(sb, p + "symmetry", B(d.symmetry));
            Line(sb, p + "taperIn", N(d.taperIn));
            Line(sb, p + "taperOut", N(d.taperOut));
            Line(sb, p + "taperScale", N(d.taperScale));
            Line(sb, p + "seed", d.seed.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "depth", N(d.depthLimit));
            Line(sb, p + "facing", N(d.facingMin));
            if (d.steepSkip)
            {
                Line(sb, p + "steep", N(d.steepAngle));
            }
            // Alpha is not written; Parse sets it to 1.
            Line(sb, p + "tint", N(d.tint.r) + "," + N(d.tint.g) + "," + N(d.tint.b));
            if (d.colorFill)
            {
                Line(sb, p + "fill", "1");
            }
            // Seven comma-separated fields in a fixed order, which ParsePbr reads by position.
            Line(sb, p + "pbr", N(d.pbrMetal) + "," + N(d.pbrRough) + "," + N(d.pbrAO) + "," + N(d.pbrHeight) + "," + N(d.pbrNormal) + "," + N(d.pbrOpacity) + "," + B(d.pbrOpacityOn));
            if (d.edgeProfile != -1)
            {
                Line(sb, p + "edge", d.edgeProfile.ToString(CultureInfo.InvariantCulture));
            }
            if (d.HasKit)
            {
                Line(sb, p + "kit.start", Esc(d.kitStart));
                Line(sb, p + "kit.end", Esc(d.kitEnd));
                Line(sb, p + "kit.cornerL", Esc(d.kitCornerL));
                Line(sb, p + "kit.cornerR", Esc(d.kitCornerR));
                Line(sb, p + "kit.accent", Esc(d.kitAccent));
                Line(sb, p + "kit.endSize", N(d.kitEndSize));
                Line(sb, p + "kit.cornerSize", N(d.kitCornerSize));
                Line(sb, p + "kit.accentSize", N(d.kitAccentSize));
                Line(sb, p + "kit.every", d.kitAccentEvery.ToString(CultureInfo.InvariantCulture));
                Line(sb, p + "kit.turn", N(d.kitTurn));
                Line(sb, p + "kit.gap", B(d.kitGapAtCorners));
            }
            // Parse loops over the channel array length of a fresh ribbon, so extra saved channels
            // are ignored and missing ones keep their defaults.
            for (int c = 0; c < d.channelOn.Length; c++)
            {
                Line(sb, p + "ch." + c.ToString() + ".on", B(d.channelOn[c]));
                Line(sb, p + "ch." + c.ToString() + ".amt", N(d.channelAmount[c]));
            }
            // The point count comes first; the p, n, sharp, float, hi and ho keys use each point's
            // index.
            Line(sb, p + "pts", d.Count.ToString(CultureInfo.InvariantCulture));
            for (int k = 0; k < d.Count; k++)
            {
                Line(sb, p + "p." + k.ToString(), V(d.points[k]));
                Line(sb, p + "n." + k.ToString(), V(d.normals[k]));
                if (d.sharp[k])
                {
                    Line(sb, p + "sharp." + k.ToString(), "1");
                }
                if (d.IsFloating(k))
                {
                    Line(sb, p + "float." + k.ToString(), "1");
                }
                if (d.HasHandles(k))
                {
                    Line(sb, p + "hi." + k.ToString(), V(d.handleIn[k]));
                    Line(sb, p + "ho." + k.ToString(), V(d.handleOut[k]));
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads fields by position. A field that is missing or does not parse leaves the ribbon's
    /// current value. The seventh field counts as on for "1" or "true" in any case.
    /// </summary>
    private static void ParsePbr(string v, RibbonPathData d)
    {
        if (string.IsNullOrEmpty(v))
        {
            return;
        }
        string[] parts = v.Split(',');
        float value;
        if (parts.Length > 0 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrMetal = value;
        }
        if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrRough = value;
        }
        if (parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrAO = value;
        }
        if (parts.Length > 3 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrHeight = value;
        }
        if (parts.Length > 4 && float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrNormal = value;
        }
        if (parts.Length > 5 && float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            d.pbrOpacity = value;
        }
        if (parts.Length > 6)
        {
            d.pbrOpacityOn = parts[6].Trim() == "1" || parts[6].Trim().ToLowerInvariant() == "true";
        }
    }

    /// <summary>
    /// Builds a key map, then rebuilds ribbons 0 to ribbonCount-1, with each missing or unreadable
    /// key falling back to the value a new RibbonPathData already holds. Lines without '=', or
    /// starting with it, are skipped, and a repeated key keeps its last value. The ribbonFormat
    /// line is not read.
    /// </summary>
    public static List<RibbonPathData> Parse(string text)
    {
        List<RibbonPathData> result = new List<RibbonPathData>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }
        Dictionary<string, string> map = new Dictionary<string, string>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                map[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
        // Limited to 0..4096, so a damaged count cannot drive a huge loop, and ribbons beyond 4096
        // are not read.
        int count = Mathf.Clamp(I(map, "ribbonCount", 0), 0, 4096);
        for (int r = 0; r < count; r++)
        {
            string p = "ribbon." + r.ToString() + ".";
            RibbonPathData d = new RibbonPathData();
            d.brushName = Unesc(S(map, p + "brush", ""));
            d.uid = I(map, p + "uid", 0);
            d.layerName = Unesc(S(map, p + "layer", ""));
            d.vectorOrder = I(map, p + "vorder", 0);
            d.userName = Unesc(S(map, p + "uname", ""));
            d.mechaLine = Unesc(S(map, p + "mechaline", ""));
            d.tickMarks = Bo(map, p + "ticks", false);
            if (d.tickMarks)
            {
                d.tickCount = I(map, p + "tickcount", d.tickCount);
                string states = S(map, p + "tickstates", "");
                for (int t = 0; t < states.Length && t < 10; t++)
                {
                    // Digits 0 to 2 are taken as they are, and any other character becomes state
                    // 1. States past the end of the string keep their defaults.
                    d.tickStates[t] = states[t] >= '0' && states[t] <= '2' ? states[t] - '0' : 1;
                }
                d.tickShort = F(map, p + "tickshort", d.tickShort);
                d.tickThickness = F(map, p + "tickthick", d.tickThickness);
                d.tickAlign = I(map, p + "tickalign", d.tickAlign);
                d.tickPrevBrush = Unesc(S(map, p + "tickprev", ""));
                d.tickPrevFit = I(map, p + "tickprevfit", d.tickPrevFit);
                d.tickPrevTiling = I(map, p + "tickprevtiling", d.tickPrevTiling);
                d.tickPrevSaved = Bo(map, p + "tickprevsaved", false);
                if (d.tickPrevSaved)
                {
                    d.tickPrevColorFill = Bo(map, p + "tickprevfill", false);
                    string[] tint = S(map, p + "tickprevtint", "1,1,1").Split(',');
                    float red, green, blue;
                    if (tint.Length == 3
                        && float.TryParse(tint[0], NumberStyles.Float, CultureInfo.InvariantCulture, out red)
                        && float.TryParse(tint[1], NumberStyles.Float, CultureInfo.InvariantCulture, out green)
                        && float.TryParse(tint[2], NumberStyles.Float, CultureInfo.InvariantCulture, out blue))
                    {
                        d.tickPrevTint = new Color(red, green, blue, 1f);
                    }
                    string channels = S(map, p + "tickprevch", "");
                    // An empty or missing channel string leaves tickPrevChannels null.
                    d.tickPrevChannels = channels.Length > 0 ? new bool[channels.Length] : null;
                    for (int c = 0; c < channels.Length; c++)
                    {
                        d.tickPrevChannels[c] = channels[c] == '1';
                    }
                    d.tickPrevMechaLine = Unesc(S(map, p + "tickprevml", ""));
                }
                d.PadTicks();
            }
            d.closed = Bo(map, p + "closed", false);
            d.sharpCorners = Bo(map, p + "sharpcorners", false);
            d.width = F(map, p + "width", d.width);
            d.opacity = F(map, p + "opacity", d.opacity);
            d.spanStart = F(map, p + "s0", d.spanStart);
            d.spanEnd = F(map, p + "s1", d.spanEnd);
            d.fitMode = I(map, p + "fit", d.fitMode);
            d.tiling = I(map, p + "tiling", d.tiling);
            d.tileCount = F(map, p + "tiles", d.tileCount);
            d.aspectFactor = F(map, p + "aspect", d.aspectFactor);
            d.slide = F(map, p + "slide", d.slide);
            d.flipAcross = Bo(map, p + "flip", d.flipAcross);
            d.kitStart = Unesc(S(map, p + "kit.start", ""));
            d.kitEnd = Unesc(S(map, p + "kit.end", ""));
            d.kitCornerL = Unesc(S(map, p + "kit.cornerL", ""));
            d.kitCornerR = Unesc(S(map, p + "kit.cornerR", ""));
            d.kitAccent = Unesc(S(map, p + "kit.accent", ""));
            d.kitEndSize = F(map, p + "kit.endSize", d.kitEndSize);
            d.kitCornerSize = F(map, p + "kit.cornerSize", d.kitCornerSize);
            d.kitAccentSize = F(map, p + "kit.accentSize", d.kitAccentSize);
            d.kitAccentEvery = I(map, p + "kit.every", d.kitAccentEvery);
            d.kitTurn = F(map, p + "kit.turn", d.kitTurn);
            d.kitGapAtCorners = Bo(map, p + "kit.gap", d.kitGapAtCorners);
            d.useCaps = Bo(map, p + "caps", d.useCaps);
            d.keepAspectMode = I(map, p + "keep", d.keepAspectMode);
            d.removeClippedTiles = Bo(map, p + "noclip", d.removeClippedTiles);
            d.mirrorEverySecond = Bo(map, p + "mirror", d.mirrorEverySecond);
            // Defaults to 1 when absent and never drops below 0.05.
            d.acrossCount = Mathf.Max(0.05f, F(map, p + "across", 1f));
            d.acrossMode = I(map, p + "acrossMode", 0);
            d.acrossMirror = Bo(map, p + "acrossMirror", false);
            d.acrossStagger = Bo(map, p + "acrossStagger", false);
            d.alignment = I(map, p + "align", d.alignment);
            d.omitEndsWhenClosed = Bo(map, p + "omitEnds", d.omitEndsWhenClosed);
            d.corner = I(map, p + "corner", d.corner);
            d.overlapAlpha = I(map, p + "ovAlpha", d.overlapAlpha);
            d.overlapHeight = I(map, p + "ovHeight", d.overlapHeight);
            d.overlapNormal = I(map, p + "ovNormal", d.overlapNormal);
            d.blendBelow = Bo(map, p + "blend", d.blendBelow);
            d.symmetry = Bo(map, p + "symmetry", d.symmetry);
            d.taperIn = F(map, p + "taperIn", d.taperIn);
            d.taperOut = F(map, p + "taperOut", d.taperOut);
            d.taperScale = F(map, p + "taperScale", d.taperScale);
            d.seed = I(map, p + "seed", d.seed);
            d.depthLimit = F(map, p + "depth", d.depthLimit);
            d.facingMin = F(map, p + "facing", d.facingMin);
            // Steep skipping is on exactly when the key is present, because ToText writes it only
            // then.
            d.steepSkip = map.ContainsKey(p + "steep");
            d.steepAngle = F(map, p + "steep", d.steepAngle);
            Vector3 tintValue;
            if (Vec(map, p + "tint", out tintValue))
            {
                d.tint = new Color(tintValue.x, tintValue.y, tintValue.z, 1f);
            }
            // Written only when on, so absence means off.
            d.colorFill = Bo(map, p + "fill", false);
            ParsePbr(S(map, p + "pbr", ""), d);
            // Clamped to -1..5; -1 is also the value when the key is absent, which matches ToText
            // leaving it out.
            d.edgeProfile = Mathf.Clamp(I(map, p + "edge", -1), -1, 5);
            for (int c = 0; c < d.channelOn.Length; c++)
            {
                d.channelOn[c] = Bo(map, p + "ch." + c.ToString() + ".on", d.channelOn[c]);
                d.channelAmount[c] = F(map, p + "ch." + c.ToString() + ".amt", d.channelAmount[c]);
            }
            // Limited to 100000 points. A point whose position is missing or unreadable is skipped
            // and later points shift down: if p.1 is bad, p.2 becomes index 1.
            int points = Mathf.Clamp(I(map, p + "pts", 0), 0, 100000);
            for (int k = 0; k < points; k++)
            {
                Vector3 point;
                if (!Vec(map, p + "p." + k.ToString(), out point))
                {
                    continue;
                }
                Vector3 normal;
                if (!Vec(map, p + "n." + k.ToString(), out normal))
                {
                    // A missing or unreadable normal falls back to straight up instead of dropping
                    // the point.
                    normal = Vector3.up;
                }
                d.AddPoint(point, normal, Bo(map, p + "sharp." + k.ToString(), false), Bo(map, p + "float." + k.ToString(), false));
                Vector3 handleIn, handleOut;
                // Handles go to the point just added (Count - 1), not to index k, so they stay
                // with their point after a skip. Both must read, or neither is set.
                if (Vec(map, p + "hi." + k.ToString(), out handleIn) && Vec(map, p + "ho." + k.ToString(), out handleOut))
                {
                    d.SetHandles(d.Count - 1, handleIn, handleOut);
                }
            }
            // A ribbon left with fewer than two points is dropped, the same rule Save uses.
            if (d.Count >= 2)
            {
                result.Add(d);
            }
        }
        return result;
    }

    /// <summary>
    /// The fallback is used only when the key is absent; an empty value that is present is returned
    /// as it is.
    /// </summary>
    private static string S(Dictionary<string, string> m, string key, string fb)
    {
        string value;
        return m.TryGetValue(key, out value) ? value : fb;
    }

    /// <summary>
    /// Falls back when the key is absent or its text is not a whole number; for example, "3.5"
    /// gives the fallback.
    /// </summary>
    private static int I(Dictionary<string, string> m, string key, int fb)
    {
        string value;
        int result;
        if (!m.TryGetValue(key, out value) || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return fb;
        }
        return result;
    }

    /// <summary>
    /// Falls back when the key is absent or its text does not parse as a float.
    /// </summary>
    private static float F(Dictionary<string, string> m, string key, float fb)
    {
        string value;
        float result;
        if (!m.TryGetValue(key, out value) || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
        {
            return fb;
        }
        return result;
    }

    /// <summary>
    /// A present key is true only for exactly "1", so "true" or "1 " read false. The fallback
    /// applies only when the key is absent.
    /// </summary>
    private static bool Bo(Dictionary<string, string> m, string key, bool fb)
    {
        string value;
        if (!m.TryGetValue(key, out value))
        {
            return fb;
        }
        return value == "1";
    }

    /// <summary>
    /// Needs at least three comma-separated parts, and parts beyond three are ignored. On failure v
    /// is zero and the result is false, so callers keep their own default.
    /// </summary>
    private static bool Vec(Dictionary<string, string> m, string key, out Vector3 v)
    {
        v = Vector3.zero;
        string value;
        if (!m.TryGetValue(key, out value))
        {
            return false;
        }
        string[] parts = value.Split(',');
        if (parts.Length < 3)
        {
            return false;
        }
        float x, y, z;
        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x))
        {
            return false;
        }
        if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
        {
            return false;
        }
        if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
        {
            return false;
        }
        v = new Vector3(x, y, z);
        return true;
    }
}
