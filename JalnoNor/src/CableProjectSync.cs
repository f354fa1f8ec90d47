using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Lets cables live in a project by moving them through a small sidecar text file,
/// cables.txt, next to the project's other extra files.
///
/// ProjectManager raises the save and the open. This component writes the CableStore
/// into that file when a project is saved and replaces the store from it when a project
/// is opened.
///
/// Texture images a cable refers to are copied into the project folder and stored by
/// file name. On load they are resolved back to full paths.
/// </summary>
public class CableProjectSync : MonoBehaviour
{
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public CableStore store;
    public CableTool tool;

    /// <summary>
    /// Path of the last file written or read; set even when the loaded file did not exist.
    /// </summary>
    public string lastPath = "";
    public string lastProblem = "";
    /// <summary>
    /// Dots are never rebuilt in the loading frame: the new model's collider is not
    /// valid there yet, and a cable built against the empty scene would stay empty.
    /// The build waits a few frames before doing it.
    /// </summary>
    public int settleFrames = 5;
    /// <summary>
    /// After this many frames the build stops waiting. With no model root it is dropped, and with a
    /// root it runs without the collider check.
    /// </summary>
    public int maxWaitFrames = 300;

    // ---- what happened, for the badges ------------------------------
    public int lastSaved;
    public int lastLoaded;
    public int wipes;
    public bool extrasWritten;
    public bool buildPending;
    public int pendingFrames;
    public int deferredBuilds;

    /// <summary>
    /// The model the store was last matched to, compared by reference every frame.
    /// </summary>
    private GameObject seenModel;
    private bool hooked;

    private void Update()
    {
        // Subscribing here rather than in Awake lets projectManager be assigned late. The flag
        // keeps the handlers from being added twice.
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }

        // This runs before the model check below, so a build queued by Load is tried on the same
        // frames it waits through.
        if (buildPending) TryDeferredBuild();

        // A reloaded model carries none of the old colliders, so every cable built
        // against it would point at nothing. A fresh model is recognised here on its own,
        // without ModelImporter having to call in.
        if (modelImporter == null || store == null) return;
        var m = modelImporter.currentModel;
        if (m == seenModel) return;
        // The first model to appear with an empty store wipes nothing. Any later change of model,
        // or a first model that arrives with cables already in the store, drops every cable.
        bool wasLoaded = seenModel != null;
        seenModel = m;
        if (!wasLoaded && store.Count == 0) return;
        if (tool != null) tool.DropAllMeshes();
        store.Clear();
        wipes++;
    }

    private void OnDestroy()
    {
        if (hooked && projectManager != null)
        {
            projectManager.OnResult -= OnProjectResult;
            projectManager.OnWriteExtras -= OnWriteExtras;
        }
    }

    private void OnProjectResult(bool ok, string message)
    {
        // Failed results and results with no message are ignored, as is a project that has no file
        // yet.
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null) return;
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath)) return;

        // Opening a project is the only time the store should be replaced from disk.
        // Saving one writes from the store and must not read back, and New must not read
        // at all, or clearing the project would be undone immediately.
        if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
            Load(ProjectExtraFiles.ReadPath(projectManager, "cables.txt", null));
    }

    private void OnWriteExtras(string dir)
    {
        if (store == null) return;
        // This holds true even when Save chose to write nothing.
        extrasWritten = Save(System.IO.Path.Combine(dir, "cables.txt"));
    }

    // ------------------------------------------------------- images

    /// <summary>
    /// Which stored tile a path belongs to. Deliberately derived from the path itself
    /// rather than a running counter: the same texture referenced by two cables becomes
    /// one file, and loading yields the same path string again.
    /// </summary>
    public static string TileFileName(string path)
    {
        // Only the first 40 characters of the stem are kept, and anything other than a letter,
        // digit, '-' or '_' becomes '_'.
        string stem = System.IO.Path.GetFileNameWithoutExtension(path) ?? "tile";
        var safe = new System.Text.StringBuilder();
        for (int i = 0; i < stem.Length && safe.Length < 40; i++)
        {
            char c = stem[i];
            safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }

        // This is 32-bit FNV-1a over the full path, and the uint multiply wraps. Two images with
        // the same name in different folders get different names. The hash is case-sensitive, so
        // one file reached through differently cased paths gives two names.
        uint h = 2166136261u;                       // FNV-1a, stable across runs
        for (int i = 0; i < path.Length; i++) { h ^= path[i]; h *= 16777619u; }

        // The extension is lowercased, so for example "C:\tex\rust plate.PNG" gives
        // "cables_tile_rust_plate_<8 hex digits>.png".
        string ext = (System.IO.Path.GetExtension(path) ?? ".png").ToLowerInvariant();
        return "cables_tile_" + safe + "_" + h.ToString("x8") + ext;
    }

    /// <summary>Copy a referenced texture into the project folder and return the file name to store.</summary>
    public static string StoreImage(string path, string dir)
    {
        if (string.IsNullOrEmpty(path)) return "";

        string name = System.IO.Path.GetFileName(path);
        // A name that already carries the prefix is kept. Saving a project that was loaded
        // therefore reuses the same file and does not hash the project path again.
        if (!name.StartsWith("cables_tile_"))
            name = TileFileName(path);

        string dest = System.IO.Path.Combine(dir, name);
        // The copy is skipped when the source is missing or is already the destination, since
        // copying a file onto itself would throw. The file name is still returned in both cases.
        // An existing copy is overwritten.
        if (System.IO.File.Exists(path)
            && !string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(dest),
                              StringComparison.OrdinalIgnoreCase))
            System.IO.File.Copy(path, dest, true);
        return name;
    }

    /// <summary>A bare file name is looked up in the project folder; a path is kept as it is.</summary>
    public static string ResolveImage(string t, string dataDir)
    {
        // Anything that contains a separator counts as a path and is returned unchanged; null
        // becomes "".
        if (string.IsNullOrEmpty(t) || t.IndexOf('/') >= 0 || t.IndexOf('\\') >= 0) return t ?? "";
        // A bare name with no folder to look in resolves to "", which reads the same as no image.
        if (!string.IsNullOrEmpty(dataDir)) return System.IO.Path.Combine(dataDir, t);
        return "";
    }

    // ------------------------------------------------------- file writing

    public bool Save(string file)
    {
        lastProblem = "";
        try
        {
            string dir = System.IO.Path.GetDirectoryName(file);

            var list = new List<CableData>();
            for (int i = 0; i < store.items.Count; i++)
            {
                var c = store.items[i];
                // Null cables and cables with fewer than MinDots dots are never written.
                if (c == null || c.Count < c.MinDots) continue;

                // Only a cable that uses a file gets a copy and a rewritten path; a cable
                // without one is saved exactly as before.
                if (string.IsNullOrEmpty(c.customTile) && !c.HasChannelMaps()) { list.Add(c); continue; }

                // Only the clone gets the bare file names. The cable in the store keeps its full
                // paths, so it goes on rendering after the save.
                var copy = c.Clone();
                copy.customTile  = StoreImage(c.customTile, dir);
                copy.normalImage = StoreImage(c.normalImage, dir);
                copy.roughImage  = StoreImage(c.roughImage, dir);
                copy.metalImage  = StoreImage(c.metalImage, dir);
                copy.heightImage = StoreImage(c.heightImage, dir);
                copy.packedImage = StoreImage(c.packedImage, dir);
                list.Add(copy);
            }

            // An empty project keeps no file at all rather than one that says there are zero cables; a
            // project that had cables and now does not should still write the empty file,
            // or loading it back would bring the old ones with it.
            if (list.Count == 0 && !System.IO.File.Exists(file)) return true;

            File.WriteAllText(file, ToText(list));
            lastPath = file;
            lastSaved = list.Count;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning($"[CablePipe] Could not save {file}: {e.Message}");
            return false;
        }
    }

    public bool Load(string file)
    {
        lastProblem = "";
        var list = new List<CableData>();
        try
        {
            // A missing or unreadable file leaves the list empty, and the empty list still
            // replaces the store below. Opening a project with no cables.txt therefore clears all
            // cables.
            if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
                list = Parse(File.ReadAllText(file));
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning($"[CablePipe] Could not read {file}: {e.Message}");
        }

        // Paths back to full before anything reads them; a missing file then behaves the
        // same as one that was never stored.
        string dir = !string.IsNullOrEmpty(file) ? System.IO.Path.GetDirectoryName(file) : "";
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            c.customTile  = ResolveImage(c.customTile, dir);
            c.normalImage = ResolveImage(c.normalImage, dir);
            c.roughImage  = ResolveImage(c.roughImage, dir);
            c.metalImage  = ResolveImage(c.metalImage, dir);
            c.heightImage = ResolveImage(c.heightImage, dir);
            c.packedImage = ResolveImage(c.packedImage, dir);
        }

        // Old dots hang off the previous model's colliders; reusing the store would leave
        // them pointing at nothing and they would be rebuilt against empty space silently.
        if (tool != null) tool.DropAllMeshes();
        store.ReplaceAll(list);

        // Marking the current model as seen stops Update from treating it as new and wiping the
        // store that was just loaded.
        if (modelImporter != null) seenModel = modelImporter.currentModel;
        lastPath = file;
        lastLoaded = list.Count;

        // Dots cannot be rebuilt yet: this frame still holds the previous model's
        // colliders, and a new collider only exists once physics has run from the rebuilt
        // mesh. The build happens in Update once the new collider is actually there.
        buildPending = list.Count > 0;
        pendingFrames = 0;
        return true;
    }

    private void TryDeferredBuild()
    {
        // Without a tool or store there is nothing to build, so the pending build is dropped.
        if (tool == null || store == null) { buildPending = false; return; }

        // Frames are counted from the load, including frames that pass with no model root.
        pendingFrames++;
        var root = tool.ModelRoot();
        if (root == null)
        {
            if (pendingFrames > maxWaitFrames) buildPending = false;
            return;
        }

        // Even with a root present, nothing is built before settleFrames have passed.
        if (pendingFrames < settleFrames) return;

        // Enabled mesh colliders whose mesh is not assigned yet mean the model has not
        // been built; wait for them rather than rebuilding against empty space.
        if (pendingFrames < maxWaitFrames)
        {
            // Passing false skips colliders on inactive objects.
            var mcs = root.GetComponentsInChildren<MeshCollider>(false);
            bool any = false;
            for (int i = 0; i < mcs.Length; i++)
            {
                if (mcs[i] == null || !mcs[i].enabled) continue;
                // A single enabled collider without a mesh is enough to wait another frame.
                if (mcs[i].sharedMesh == null) return;
                any = true;
            }
            // A root with no enabled mesh collider at all also keeps waiting until maxWaitFrames.
            if (!any) return;
        }

        tool.ProcessBuilds(true);
        deferredBuilds++;
        buildPending = false;
    }

    // ------------------------------------------------------- text format

    static string N(float f)  => f.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Vector and colour parts are joined with ','. The invariant culture in N keeps a
    /// comma-decimal locale from splitting one number into two. "R" makes each float read back to
    /// the same value.
    /// </summary>
    static string V(Vector3 v) => N(v.x) + "," + N(v.y) + "," + N(v.z);
    static string C(Color c)   => N(c.r) + "," + N(c.g) + "," + N(c.b);
    /// <summary>
    /// Bo reads only "1" as true, so any other stored text becomes false.
    /// </summary>
    static string B(bool b)     => b ? "1" : "0";
    static string I(int i)     => i.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Each value takes one line, so any value containing a newline must have it replaced before
    /// writing.
    /// </summary>
    static void Line(StringBuilder sb, string key, string value) =>
        sb.Append(key).Append('=').Append(value).Append('\n');

    public static string ToText(List<CableData> list)
    {
        var sb = new StringBuilder();
        // Parse does not read this key.
        Line(sb, "cableFormat", "1");
        Line(sb, "cableCount", I(list.Count));

        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            c.PadAttach();
            // Keys use the position in the list, not the uid. Parse relies on them running from 0
            // to cableCount-1.
            string k = "cable." + i + ".";

            Line(sb, k + "uid", I(c.uid));
            Line(sb, k + "name", (c.name ?? "").Replace("\n", " "));
            Line(sb, k + "kind", I(c.kind));
            Line(sb, k + "seed", I(c.seed));
            Line(sb, k + "radius", N(c.radius));
            Line(sb, k + "sag", N(c.sag));
            Line(sb, k + "bend", N(c.bend));
            Line(sb, k + "count", I(c.count));
            Line(sb, k + "spread", N(c.spread));
            Line(sb, k + "drape", B(c.drape));
            Line(sb, k + "plugs", B(c.plugs));
            Line(sb, k + "flanges", I(c.flanges));
            Line(sb, k + "gap", N(c.gap));
            Line(sb, k + "cablePattern", I(c.cablePattern));
            Line(sb, k + "pipePattern", I(c.pipePattern));
            Line(sb, k + "cableColor", C(c.cableColor));
            Line(sb, k + "pipeColor", C(c.pipeColor));
            Line(sb, k + "tile", N(c.tile));
            Line(sb, k + "cableSides", I(c.cableSides));
            Line(sb, k + "pipeSides", I(c.pipeSides));
            Line(sb, k + "show", B(c.show));
            Line(sb, k + "route", I(c.route));
            Line(sb, k + "supports", I(c.supports));
            Line(sb, k + "supportSpacing", N(c.supportSpacing));
            Line(sb, k + "crossings", I(c.crossings));
            Line(sb, k + "twist", B(c.twist));
            Line(sb, k + "lay", N(c.lay));
            Line(sb, k + "tileWorld", B(c.tileWorld));
            Line(sb, k + "tileLength", N(c.tileLength));
            // Empty image references are left out. Parse then keeps the CableData default for
            // them.
            if (!string.IsNullOrEmpty(c.customTile))
                Line(sb, k + "customTile", c.customTile.Replace("\n", " "));
            Line(sb, k + "tintTile", B(c.tintTile));
            Line(sb, k + "roughness", N(c.roughness));
            Line(sb, k + "roughVariation", N(c.roughVariation));
            Line(sb, k + "metallic", N(c.metallic));
            Line(sb, k + "normalStrength", N(c.normalStrength));
            if (!string.IsNullOrEmpty(c.normalImage))
                Line(sb, k + "normalImage", c.normalImage.Replace("\n", " "));
            if (!string.IsNullOrEmpty(c.roughImage))
                Line(sb, k + "roughImage", c.roughImage.Replace("\n", " "));
            if (!string.IsNullOrEmpty(c.metalImage))
                Line(sb, k + "metalImage", c.metalImage.Replace("\n", " "));
            if (!string.IsNullOrEmpty(c.heightImage))
                Line(sb, k + "heightImage", c.heightImage.Replace("\n", " "));
            if (!string.IsNullOrEmpty(c.packedImage))
                Line(sb, k + "packedImage", c.packedImage.Replace("\n", " "));
            Line(sb, k + "packedLayout", I(c.packedLayout));
            Line(sb, k + "normalDirectX", B(c.normalDirectX));
            Line(sb, k + "roughIsGloss", B(c.roughIsGloss));

            Line(sb, k + "pts", I(c.Count));
            for (int d = 0; d < c.Count; d++)
            {
                Line(sb, k + "p." + d, V(c.dots.points[d]));
                Line(sb, k + "n." + d, V(c.dots.normals[d]));
                // Per-dot flags are written only when set, and a missing key reads back as false.
                if (c.dots.IsFloating(d)) Line(sb, k + "float." + d, "1");
                if (c.dots.IsSharp(d))    Line(sb, k + "sharp." + d, "1");
                if (c.IsAttached(d))      Line(sb, k + "on." + d, I(c.attachUid[d]) + "," + N(c.attachAt[d]));
            }
        }
        return sb.ToString();
    }

    public static List<CableData> Parse(string text)
    {
        var list = new List<CableData>();
        if (string.IsNullOrEmpty(text)) return list;

        var map = new Dictionary<string, string>();
        // If a key appears twice, the later line wins.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            int eq = line.IndexOf('=');
            // eq > 0 ignores lines that have no key. Everything after the first '=' is the value,
            // so a value may itself contain '='.
            if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
        }

        // A missing or bad count reads as 0. The count is capped at 4096 so a damaged file cannot
        // run the loop for billions of entries.
        int cables = Mathf.Clamp(Int(map, "cableCount", 0), 0, 4096);
        for (int i = 0; i < cables; i++)
        {
            string k = "cable." + i + ".";
            var c = new CableData();

            if (map.TryGetValue(k + "name", out var n)) c.name = n;
            // 0 is read as no uid. Such cables are left out of the uid set below, so nothing can
            // attach to them.
            c.uid        = Int(map, k + "uid", 0);
            c.kind       = Mathf.Clamp(Int(map, k + "kind", c.kind), 0, 1);
            c.seed       = Int(map, k + "seed", c.seed);
            c.radius     = Mathf.Clamp(F(map, k + "radius", c.radius), 0.0002f, 0.01f);
            c.sag        = F(map, k + "sag", c.sag);
            c.bend       = F(map, k + "bend", c.bend);
            c.count      = Mathf.Clamp(Int(map, k + "count", c.count), 1, 6);
            c.spread     = F(map, k + "spread", c.spread);
            c.drape      = Bo(map, k + "drape", c.drape);
            c.plugs      = Bo(map, k + "plugs", c.plugs);
            c.flanges    = Mathf.Clamp(Int(map, k + "flanges", c.flanges), 0, 2);
            c.gap        = F(map, k + "gap", c.gap);

            c.cablePattern = Mathf.Clamp(Int(map, k + "cablePattern", c.cablePattern), 0, 3);
            c.pipePattern  = Mathf.Clamp(Int(map, k + "pipePattern",  c.pipePattern),  0, 3);
            // Colours are stored without alpha, and alpha is always restored as 1.
            if (Vec(map, k + "cableColor", out var cc)) c.cableColor = new Color(cc.x, cc.y, cc.z, 1f);
            if (Vec(map, k + "pipeColor",  out var pc)) c.pipeColor  = new Color(pc.x, pc.y, pc.z, 1f);
            c.tile        = F(map, k + "tile", c.tile);
            c.cableSides  = Mathf.Clamp(Int(map, k + "cableSides", c.cableSides), 3, 48);
            c.pipeSides   = Mathf.Clamp(Int(map, k + "pipeSides", c.pipeSides), 3, 48);
            c.show        = Bo(map, k + "show", c.show);

            c.route       = Mathf.Clamp(Int(map, k + "route", c.route), 0, 2);
            c.supports    = Mathf.Clamp(Int(map, k + "supports", c.supports), 0, 2);
            c.supportSpacing = F(map, k + "supportSpacing", c.supportSpacing);
            c.crossings   = Mathf.Clamp(Int(map, k + "crossings", c.crossings), 0, 2);
            c.twist       = Bo(map, k + "twist", c.twist);
            c.lay         = F(map, k + "lay", c.lay);

            c.tileWorld   = Bo(map, k + "tileWorld", c.tileWorld);
            c.tileLength  = F(map, k + "tileLength", c.tileLength);

            if (map.TryGetValue(k + "customTile", out var ct)) c.customTile = ct;
            c.tintTile    = Bo(map, k + "tintTile", c.tintTile);
            c.roughness      = Mathf.Clamp(F(map, k + "roughness", c.roughness), -1f, 1f);
            c.roughVariation = Mathf.Clamp(F(map, k + "roughVariation", c.roughVariation), 0f, 4f);
            c.metallic       = Mathf.Clamp(F(map, k + "metallic", c.metallic), -1f, 1f);
            c.normalStrength = Mathf.Clamp(F(map, k + "normalStrength", c.normalStrength), 0f, 8f);
            if (map.TryGetValue(k + "normalImage", out var ni)) c.normalImage = ni;
            if (map.TryGetValue(k + "roughImage", out var ri)) c.roughImage = ri;
            if (map.TryGetValue(k + "metalImage", out var mi)) c.metalImage = mi;
            if (map.TryGetValue(k + "heightImage", out var hi)) c.heightImage = hi;
            if (map.TryGetValue(k + "packedImage", out var pi)) c.packedImage = pi;
            c.packedLayout   = Mathf.Clamp(Int(map, k + "packedLayout", c.packedLayout), 0, 6);
            c.normalDirectX  = Bo(map, k + "normalDirectX", c.normalDirectX);
            c.roughIsGloss   = Bo(map, k + "roughIsGloss", c.roughIsGloss);

            // The number of dots is capped at 100000.
            int pts = Mathf.Clamp(Int(map, k + "pts", 0), 0, 100000);
            for (int d = 0; d < pts; d++)
            {
                // A dot without a readable position is skipped. Its float and attach keys are
                // still looked up by the file index d, but the sharp flag goes onto the last dot
                // actually added.
                if (!Vec(map, k + "p." + d, out var p)) continue;
                // A missing normal falls back to straight up.
                if (!Vec(map, k + "n." + d, out var nn)) nn = Vector3.up;

                int onUid = 0;
                float onAt = 0f;
                if (map.TryGetValue(k + "on." + d, out var on))
                {
                    var parts = on.Split(',');
                    if (parts.Length >= 2)
                    {
                        // TryParse gives 0 on failure, so a bad uid reads as 0 and a bad position
                        // as 0.
                        int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out onUid);
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out onAt);
                    }
                }

                // The attach position is clamped to 0..1.
                c.AddDot(p, nn, Bo(map, k + "float." + d, false), onUid, Mathf.Clamp01(onAt));
                if (Bo(map, k + "sharp." + d, false)) c.dots.SetSharp(c.Count - 1, true);
            }

            // Cables left with too few dots are dropped, so list positions can differ from the
            // file's cable indices.
            if (c.Count >= c.MinDots) list.Add(c);
        }

        // A uid that matches nothing (file hand-edited, or a host that no longer exists)
        // is only removed after every cable is read, because a cable may be attached to
        // one that comes later in the file.
        var uids = new HashSet<int>();
        foreach (var c in list) if (c.uid != 0) uids.Add(c.uid);
        for (int i = 0; i < list.Count; i++)
            for (int d = 0; d < list[i].Count; d++)
                if (list[i].IsAttached(d) && (!uids.Contains(list[i].attachUid[d]) || list[i].attachUid[d] == list[i].uid))
                {
                    list[i].Detach(d);
                    list[i].dots.SetFloating(d, true);
                }

        return list;
    }

    static int Int(Dictionary<string, string> m, string key, int fb)
    {
        // These helpers return the fallback both when the key is missing and when its text does
        // not parse.
        return m.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fb;
    }
    static float F(Dictionary<string, string> m, string key, float fb)
    {
        return m.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fb;
    }
    static bool Bo(Dictionary<string, string> m, string key, bool fb)
    {
        return m.TryGetValue(key, out var s) ? s == "1" : fb;
    }
    static bool Vec(Dictionary<string, string> m, string key, out Vector3 v)
    {
        v = Vector3.zero;
        if (!m.TryGetValue(key, out var s)) return false;
        var p = s.Split(',');
        // Components after the third are ignored.
        if (p.Length < 3) return false;
        if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
        if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
        if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }
}
