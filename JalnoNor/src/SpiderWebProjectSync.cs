/*
 * Keeps spider webs in step with the project. It saves them to a plain-text key=value file when
 * the project writes its extra files, loads them back when a project is opened, and clears them
 * when the loaded model changes. Update hooks the project events on the first frame a
 * projectManager is set, and it watches modelImporter.currentModel, wiping the store and the
 * tool's meshes when that model changes. After a load the meshes are not built at once:
 * buildPending makes Update retry each frame until the model's colliders have meshes or a frame
 * limit passes. ToText and Parse are the two halves of the file format and must agree on every
 * key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class SpiderWebProjectSync : MonoBehaviour
{
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public SpiderWebStore store;
    public SpiderWebTool tool;

    public const string SidecarExtension = ".webs";
    /// <summary>
    /// Diagnostics from the last save or load; lastProblem is emptied at the start of each one.
    /// </summary>
    public string lastPath = "";
    public string lastProblem = "";
    public int lastSaved;
    public int lastLoaded;
    /// <summary>
    /// Counts how many times a model change wiped the webs.
    /// </summary>
    public int wipes;
    public bool extrasWritten;

    /// <summary>
    /// Deferred build state. pendingFrames counts Update calls since the last load, settleFrames is
    /// the minimum wait, and maxWaitFrames is the point after which the build runs without checking
    /// colliders.
    /// </summary>
    public bool buildPending;
    public int pendingFrames;
    public int settleFrames = 5;
    public int maxWaitFrames = 300;
    public int deferredBuilds;

    /// <summary>
    /// The model seen on the last Update, compared by reference to detect a model swap.
    /// </summary>
    GameObject seenModel;
    bool hooked;

    void Update()
    {
        // Subscribing here rather than once at start lets a projectManager assigned later still be
        // picked up; hooked prevents a second subscription.
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }
        if (buildPending) TryDeferredBuild();
        if (modelImporter == null || store == null) return;
        GameObject m = modelImporter.currentModel;
        if (m == seenModel) return;
        // A first model appearing while no webs exist is left alone. Any other change clears the
        // webs and their meshes, including a model appearing while webs already exist or the model
        // going away.
        bool wasLoaded = seenModel != null;
        seenModel = m;
        if (!wasLoaded && store.Count == 0) return;
        if (tool != null) tool.DropAllMeshes();
        store.Clear();
        wipes++;
    }

    void OnDestroy()
    {
        // Unsubscribes only if Update subscribed, so the events are not left pointing at a
        // destroyed component.
        if (hooked && projectManager != null)
        {
            projectManager.OnResult -= OnProjectResult;
            projectManager.OnWriteExtras -= OnWriteExtras;
        }
    }

    void OnProjectResult(bool ok, string message)
    {
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null) return;
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath)) return;
        // Only results that start with these open messages load webs. Other successful results are
        // ignored, and a project with no file path loads nothing.
        if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
            Load(ProjectExtraFiles.ReadPath(projectManager, "webs.txt", SidecarExtension));
    }

    void OnWriteExtras(string dir)
    {
        if (store == null) return;
        // extrasWritten records whether this save succeeded.
        extrasWritten = Save(Path.Combine(dir, "webs.txt"));
    }

    /// <summary>
    /// Writes every web that has at least MinDots dots; webs below that count are left out of the
    /// file.
    /// </summary>
    public bool Save(string file)
    {
        lastProblem = "";
        try
        {
            var list = new System.Collections.Generic.List<SpiderWebData>();
            for (int i = 0; i < store.items.Count; i++)
                if (store.items[i] != null && store.items[i].Count >= store.items[i].MinDots) list.Add(store.items[i]);
            // With nothing to save and no old file, no file is created. If an old file exists, it
            // is overwritten with a zero-count file so deleted webs do not return on the next
            // open.
            if (list.Count == 0 && !File.Exists(file)) return true;
            File.WriteAllText(file, ToText(list));
            lastPath = file;
            lastSaved = list.Count;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[SpiderWeb] Could not save " + file + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Replaces the store with the file's webs. A missing or unreadable file still replaces the
    /// store, with an empty list, and the method returns true either way; only lastProblem shows
    /// that a read failed.
    /// </summary>
    public bool Load(string file)
    {
        lastProblem = "";
        var list = new System.Collections.Generic.List<SpiderWebData>();
        try
        {
            if (File.Exists(file)) list = Parse(File.ReadAllText(file));
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[SpiderWeb] Could not read " + file + ": " + e.Message);
        }

        if (tool != null) tool.DropAllMeshes();
        store.ReplaceAll(list);
        // Recording the current model here stops the next Update from treating it as a swap and
        // wiping the webs that were just loaded.
        if (modelImporter != null) seenModel = modelImporter.currentModel;
        lastPath = file;
        lastLoaded = list.Count;

        // Meshes are built later, in TryDeferredBuild. An empty load needs no build.
        buildPending = list.Count > 0;
        pendingFrames = 0;
        return true;
    }

    /// <summary>
    /// Called from Update while buildPending is set. With settleFrames 5 and maxWaitFrames 300, the
    /// earliest build happens on the 5th call, and from the 300th call it builds even if the
    /// colliders are not ready. A model root still missing after 300 calls cancels the build.
    /// </summary>
    void TryDeferredBuild()
    {
        if (tool == null || store == null) { buildPending = false; return; }
        pendingFrames++;
        Transform root = tool.ModelRoot();
        if (root == null) { if (pendingFrames > maxWaitFrames) buildPending = false; return; }
        if (pendingFrames < settleFrames) return;

        if (pendingFrames < maxWaitFrames)
        {
            // The false argument skips inactive colliders, and the check below skips disabled
            // ones. Any enabled collider still without a mesh means waiting another frame, and so
            // does having no enabled collider at all.
            MeshCollider[] cs = root.GetComponentsInChildren<MeshCollider>(false);
            bool any = false;
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i] == null || !cs[i].enabled) continue;
                if (cs[i].sharedMesh == null) return;
                any = true;
            }
            if (!any) return;
        }

        tool.ProcessBuilds(true);
        deferredBuilds++;
        buildPending = false;
    }

    /// <summary>
    /// Uses the round-trip format with invariant culture, so floats read back to the same value
    /// whatever the system locale.
    /// </summary>
    static string N(float f)
    {
        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    static string V(Vector3 v)
    {
        return N(v.x) + "," + N(v.y) + "," + N(v.z);
    }

    static string B(bool b)
    {
        return b ? "1" : "0";
    }

    static void Line(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    /// <summary>
    /// Serializes webs as one key=value pair per line under a web.W. prefix, where W is the web's
    /// position in list. Optional blocks are skipped so that Parse keeps its defaults for them: the
    /// hub offset when it is zero, coat cells when the coat is empty, and float flags on dots that
    /// are not floating.
    /// </summary>
    public static string ToText(System.Collections.Generic.List<SpiderWebData> list)
    {
        var sb = new StringBuilder();
        Line(sb, "webFormat", "1");
        Line(sb, "webCount", list.Count.ToString(CultureInfo.InvariantCulture));
        for (int w = 0; w < list.Count; w++)
        {
            SpiderWebData d = list[w];
            d.dots.Pad();
            string pre = "web." + w.ToString() + ".";
            // A newline in the name would start a new line, so newlines become spaces. An '=' in
            // the name is fine, because Parse splits each line at the first '='.
            Line(sb, pre + "name", (d.name ?? "").Replace("\n", " "));
            Line(sb, pre + "kind", d.kind.ToString(CultureInfo.InvariantCulture));
            Line(sb, pre + "seed", d.seed.ToString(CultureInfo.InvariantCulture));
            Line(sb, pre + "threads", N(d.threads));
            Line(sb, pre + "sag", N(d.sag));
            Line(sb, pre + "age", N(d.age));
            Line(sb, pre + "tear", N(d.tear));
            Line(sb, pre + "thickness", N(d.thickness));
            Line(sb, pre + "tint", N(d.tint));
            Line(sb, pre + "dust", N(d.dust));
            Line(sb, pre + "radii", d.radii.ToString(CultureInfo.InvariantCulture));
            Line(sb, pre + "spacing", N(d.spacing));
            Line(sb, pre + "hubFree", N(d.hubFree));
            Line(sb, pre + "droplets", B(d.droplets));
            if (d.hubOffset != Vector3.zero) Line(sb, pre + "hub", V(d.hubOffset));
            Line(sb, pre + "radius", N(d.radius));
            Line(sb, pre + "sheets", N(d.sheets));
            Line(sb, pre + "length", N(d.length));
            Line(sb, pre + "sway", N(d.sway));
            Line(sb, pre + "land", B(d.land));
            Line(sb, pre + "show", B(d.show));
            if (d.coat != null && !d.coat.IsEmpty)
            {
                Line(sb, pre + "coatCell", N(d.coat.cellSize));
                Line(sb, pre + "coatN", d.coat.Count.ToString(CultureInfo.InvariantCulture));
                int c = 0;
                foreach (var kv in d.coat.cells)
                {
                    WebCoatCell cell = kv.Value;
                    // Each coat cell is written as key,amount,build,r,g,b; the color's alpha is
                    // not stored.
                    Line(sb, pre + "coat." + c.ToString(),
                        kv.Key.ToString(CultureInfo.InvariantCulture) + "," + N(cell.amount) + "," + N(cell.build) + "," +
                        N(cell.color.r) + "," + N(cell.color.g) + "," + N(cell.color.b));
                    c++;
                }
            }
            Line(sb, pre + "pts", d.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < d.Count; i++)
            {
                Line(sb, pre + "p." + i.ToString(), V(d.dots.points[i]));
                Line(sb, pre + "n." + i.ToString(), V(d.dots.normals[i]));
                if (d.dots.IsFloating(i)) Line(sb, pre + "float." + i.ToString(), "1");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads text produced by ToText. Every line goes into one dictionary first, so key order does
    /// not matter and a repeated key keeps its last value; lines with no '=', or with '=' at the
    /// start, are ignored.
    /// </summary>
    public static System.Collections.Generic.List<SpiderWebData> Parse(string text)
    {
        var list = new System.Collections.Generic.List<SpiderWebData>();
        if (string.IsNullOrEmpty(text)) return list;
        var m = new System.Collections.Generic.Dictionary<string, string>();
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Trimming the carriage return lets files with Windows line endings parse.
            string line = lines[i].TrimEnd('\r');
            int eq = line.IndexOf('=');
            if (eq > 0) m[line.Substring(0, eq)] = line.Substring(eq + 1);
        }

        // Counts are clamped to fixed ranges: 4096 webs, kind 0 to 2, 4,000,000 coat cells and
        // 100,000 dots. A missing or unreadable value keeps the default of a new SpiderWebData.
        int count = Mathf.Clamp(I(m, "webCount", 0), 0, 4096);
        for (int w = 0; w < count; w++)
        {
            string pre = "web." + w.ToString() + ".";
            var d = new SpiderWebData();
            string nm;
            if (m.TryGetValue(pre + "name", out nm)) d.name = nm;
            d.kind = Mathf.Clamp(I(m, pre + "kind", d.kind), 0, 2);
            d.seed = I(m, pre + "seed", d.seed);
            d.threads = F(m, pre + "threads", d.threads);
            d.sag = F(m, pre + "sag", d.sag);
            d.age = F(m, pre + "age", d.age);
            d.tear = F(m, pre + "tear", d.tear);
            d.thickness = F(m, pre + "thickness", d.thickness);
            d.tint = F(m, pre + "tint", d.tint);
            d.dust = F(m, pre + "dust", d.dust);
            d.radii = I(m, pre + "radii", d.radii);
            d.spacing = F(m, pre + "spacing", d.spacing);
            d.hubFree = F(m, pre + "hubFree", d.hubFree);
            d.droplets = Bo(m, pre + "droplets", d.droplets);
            Vector3 hub;
            if (Vec(m, pre + "hub", out hub)) d.hubOffset = hub;
            d.radius = F(m, pre + "radius", d.radius);
            d.sheets = F(m, pre + "sheets", d.sheets);
            d.length = F(m, pre + "length", d.length);
            d.sway = F(m, pre + "sway", d.sway);
            d.land = Bo(m, pre + "land", d.land);
            d.show = Bo(m, pre + "show", d.show);
            d.coat = new WebCoatField();
            d.coat.cellSize = F(m, pre + "coatCell", 0f);
            int cc = Mathf.Clamp(I(m, pre + "coatN", 0), 0, 4000000);
            // Coat cells are read only when a positive cell size was stored. An entry that is
            // missing or has fewer than six parseable numbers is skipped, and amount and build are
            // clamped to 0..1.
            for (int c = 0; c < cc && d.coat.cellSize > 0f; c++)
            {
                string cv;
                if (!m.TryGetValue(pre + "coat." + c.ToString(), out cv)) continue;
                string[] p = cv.Split(',');
                long key;
                float a, b, r, g, bl;
                if (p.Length < 6) continue;
                if (!long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out key)) continue;
                if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a)) continue;
                if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b)) continue;
                if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out r)) continue;
                if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out g)) continue;
                if (!float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out bl)) continue;
                WebCoatCell cell = d.coat.GetOrAdd(key);
                cell.amount = Mathf.Clamp01(a);
                cell.build = Mathf.Clamp01(b);
                cell.color = new Color(r, g, bl, 1f);
            }
            int n = Mathf.Clamp(I(m, pre + "pts", 0), 0, 100000);
            // A dot whose position is missing or malformed is skipped, so later dots move down one
            // index; a missing normal becomes up.
            for (int i = 0; i < n; i++)
            {
                Vector3 pt;
                if (!Vec(m, pre + "p." + i.ToString(), out pt)) continue;
                Vector3 nr;
                if (!Vec(m, pre + "n." + i.ToString(), out nr)) nr = Vector3.up;
                d.dots.AddPoint(pt, nr, false, Bo(m, pre + "float." + i.ToString(), false));
            }
            // A web left with fewer than MinDots dots is dropped.
            if (d.Count >= d.MinDots) list.Add(d);
        }
        return list;
    }

    static int I(System.Collections.Generic.Dictionary<string, string> m, string key, int fb)
    {
        string s;
        int v;
        return m.TryGetValue(key, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fb;
    }

    static float F(System.Collections.Generic.Dictionary<string, string> m, string key, float fb)
    {
        string s;
        float v;
        return m.TryGetValue(key, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fb;
    }

    static bool Bo(System.Collections.Generic.Dictionary<string, string> m, string key, bool fb)
    {
        string s;
        return m.TryGetValue(key, out s) ? s == "1" : fb;
    }

    /// <summary>
    /// Returns false with a zero vector unless the value has at least three parseable
    /// comma-separated parts; any extra parts are ignored.
    /// </summary>
    static bool Vec(System.Collections.Generic.Dictionary<string, string> m, string key, out Vector3 v)
    {
        v = Vector3.zero;
        string s;
        if (!m.TryGetValue(key, out s)) return false;
        string[] p = s.Split(',');
        float x, y, z;
        if (p.Length < 3) return false;
        if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
        if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
        if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }
}
