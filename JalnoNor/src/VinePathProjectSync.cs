/*
 * Saves and loads Track paths as a key=value text file kept with the project. Update hooks
 * ProjectManager's OnResult and OnWriteExtras once a manager is set, and clears the store and
 * baker when the imported model object changes. OnWriteExtras writes vines.txt into the given
 * directory and records success in extrasWritten; a later "Saved" result then passes the project
 * path and the .vines extension to ProjectExtraFiles.RemoveLegacy. An "Opened" result loads from
 * ProjectExtraFiles.ReadPath. ToText and Parse convert between paths and text, with Parse keeping
 * VinePathData defaults for missing keys, clamping counts and some settings, and dropping paths
 * with fewer than two points.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// =============================================================
// VinePathProjectSync - readable text sidecar, NOT JSON, NOT
// BinaryFormatter. Versioned key=value lines; every float is
// written in the CultureInfo.InvariantCulture "R" form so it
// round-trips independent of culture. Colours are three floats
// (alpha is not stored), bools are 1/0, line breaks in strings
// are replaced by spaces.
// =============================================================
public class VinePathProjectSync : MonoBehaviour
{
    public const string SidecarExtension = ".vines";

    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public VinePathStore store;
    public VinePathBaker baker;

    /// <summary>
    /// lastSaved, lastLoaded, wipes and lastProblem report the most recent save, load, model-change
    /// clear and error.
    /// </summary>
    public string lastSidecarPath = "";
    public int lastSaved;
    public int lastLoaded;
    public int wipes;
    public string lastProblem = "";
    public bool extrasWritten;

    /// <summary>
    /// Load sets this to the current model, so a load that follows an import is not wiped by the
    /// next Update.
    /// </summary>
    private GameObject seenModel;
    /// <summary>
    /// Keeps the event subscriptions to one, made on the first Update that finds a ProjectManager.
    /// </summary>
    private bool hooked;

    private void Update()
    {
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }
        // A new model is a new scene: the reset is keyed on the
        // model object changing.
        if (modelImporter == null || store == null) return;
        GameObject cur = modelImporter.currentModel;
        if (cur == seenModel) return;
        // Going from no model to a model with an empty store is not counted as a wipe; any other
        // change clears the paths and the baker's textures.
        bool wasSome = seenModel != null;
        seenModel = cur;
        if (!wasSome && store.Count == 0) return;
        store.Clear();
        if (baker != null) baker.ForgetAll();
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
        // Failed results, empty messages and projects without a file path are ignored.
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || store == null)
            return;
        string xppath = projectManager.currentProjectFilePath;
        if (string.IsNullOrEmpty(xppath)) return;

        // Only when this component wrote its extras during the save and the manager reports them
        // installed; such a result never reaches the load below.
        if (message.StartsWith("Saved") && extrasWritten && projectManager.lastExtrasInstalled)
        {
            ProjectExtraFiles.RemoveLegacy(xppath, SidecarExtension);
            return;
        }
        // Both message forms start a load from whatever path ProjectExtraFiles.ReadPath resolves.
        if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
            Load(ProjectExtraFiles.ReadPath(projectManager, "vines.txt", SidecarExtension));
    }

    private void OnWriteExtras(string dir)
    {
        if (store == null) return;
        // The save result is kept for the next "Saved" result to check.
        extrasWritten = Save(Path.Combine(dir, "vines.txt"));
    }

    // =========================================================

    public bool Save(string sidecar)
    {
        lastProblem = "";
        try
        {
            List<VinePathData> list = new List<VinePathData>();
            for (int i = 0; i < store.items.Count; i++)
            {
                VinePathData d = store.items[i];
                // Paths with fewer than two points are not written, matching Parse, which drops
                // them too.
                if (d != null && d.Count >= 2) list.Add(d);
            }
            // Nothing to write and no existing file means no file is created; if a file exists, an
            // empty list still overwrites it with a header and vineCount=0.
            if (list.Count == 0 && !File.Exists(sidecar)) return true;
            File.WriteAllText(sidecar, ToText(list));
            lastSidecarPath = sidecar;
            lastSaved = list.Count;
            return true;
        }
        catch (System.Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[VinePath] Could not save " + sidecar + ": " + e.Message);
            return false;
        }
    }

    public bool Load(string sidecar)
    {
        lastProblem = "";
        List<VinePathData> parsed = new List<VinePathData>();
        try
        {
            // A missing file and a failed read both leave the list empty.
            if (File.Exists(sidecar)) parsed = Parse(File.ReadAllText(sidecar));
        }
        catch (System.Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[VinePath] Could not read " + sidecar + ": " + e.Message);
        }
        // a load replaces every path, so every texture the paths had
        // reached is forgotten too
        if (baker != null) baker.ForgetAll();
        // A read error therefore still replaces the store, with an empty list.
        store.ReplaceAll(parsed);
        // Marks the current model as seen so Update does not clear the paths just loaded.
        if (modelImporter != null) seenModel = modelImporter.currentModel;
        lastSidecarPath = sidecar;
        lastLoaded = parsed.Count;
        // Always returns true; callers learn of a read error only through lastProblem.
        return true;
    }

    // =========================================================

    private static string N(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

    private static string V(Vector3 v) { return N(v.x) + "," + N(v.y) + "," + N(v.z); }

    private static string C(Color c) { return N(c.r) + "," + N(c.g) + "," + N(c.b); }

    private static string B(bool b) { return b ? "1" : "0"; }

    private static void Line(StringBuilder sb, string key, string value)
    {
        // Lines end with '\n' alone; Parse also trims a trailing '\r'.
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    public static string ToText(List<VinePathData> list)
    {
        StringBuilder sb = new StringBuilder();
        Line(sb, "vineFormat", "1");
        Line(sb, "vineCount", list.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < list.Count; i++)
        {
            VinePathData d = list[i];
            d.guide.Pad();
            // Keys use the position in the filtered list, so skipped paths leave no gap in the
            // 0..vineCount-1 range that Parse walks.
            string k = "vine." + i + ".";
            Line(sb, k + "layer", (d.layerName ?? "").Replace("\n", " "));
            Line(sb, k + "vorder", d.vectorOrder.ToString(CultureInfo.InvariantCulture));
            // Written only when set; on load a missing key keeps the default name.
            if (!string.IsNullOrEmpty(d.userName))
                Line(sb, k + "uname", d.userName.Replace("\n", " ").Replace("\r", " "));
            Line(sb, k + "seed", d.seed.ToString(CultureInfo.InvariantCulture));
            Line(sb, k + "length", N(d.length));
            Line(sb, k + "guidance", N(d.guidance));
            Line(sb, k + "reach", N(d.reach));
            Line(sb, k + "stems", d.stems.ToString(CultureInfo.InvariantCulture));
            Line(sb, k + "thickness", N(d.thickness));
            Line(sb, k + "meander", N(d.meander));
            Line(sb, k + "droop", N(d.droop));
            Line(sb, k + "branching", N(d.branching));
            Line(sb, k + "depth", d.maxDepth.ToString(CultureInfo.InvariantCulture));
            Line(sb, k + "leafSize", N(d.leafSize));
            Line(sb, k + "leafDensity", N(d.leafDensity));
            Line(sb, k + "tendrils", N(d.tendrils));
            Line(sb, k + "stemColor", C(d.stemColor));
            Line(sb, k + "leafColor", C(d.leafColor));
            Line(sb, k + "color", B(d.writeColor));
            Line(sb, k + "normal", B(d.writeNormal));
            Line(sb, k + "height", B(d.writeHeight));
            Line(sb, k + "rough", B(d.writeRough));
            Line(sb, k + "relief", N(d.relief));
            Line(sb, k + "opacity", N(d.opacity));
            Line(sb, k + "blend", B(d.blendBelow));
            Line(sb, k + "output", d.output.ToString(CultureInfo.InvariantCulture));
            Line(sb, k + "meshSides", d.meshSides.ToString(CultureInfo.InvariantCulture));
            Line(sb, k + "meshLeaves", B(d.meshLeaves));
            Line(sb, k + "meshLift", N(d.meshLift));
            Line(sb, k + "meshGirth", N(d.meshGirth));
            Line(sb, k + "meshShow", B(d.meshShow));
            Line(sb, k + "pts", d.Count.ToString(CultureInfo.InvariantCulture));
            for (int p = 0; p < d.Count; p++)
            {
                // Point 3 of vine 0 is written as "vine.0.p.3" and "vine.0.n.3"; the float and
                // sharp flags appear only when true.
                Line(sb, k + "p." + p, V(d.guide.points[p]));
                Line(sb, k + "n." + p, V(d.guide.normals[p]));
                if (d.guide.IsFloating(p)) Line(sb, k + "float." + p, "1");
                if (d.guide.IsSharp(p)) Line(sb, k + "sharp." + p, "1");
            }
        }
        return sb.ToString();
    }

    public static List<VinePathData> Parse(string text)
    {
        List<VinePathData> result = new List<VinePathData>();
        if (string.IsNullOrEmpty(text)) return result;
        Dictionary<string, string> map = new Dictionary<string, string>();
        // Splitting on '\n' and trimming '\r' reads both LF and CRLF text.
        string[] lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string t = lines[n].TrimEnd('\r');
            int eq = t.IndexOf('=');
            // Lines without '=' or with an empty key are skipped; the value is cut at the first
            // '=', and a repeated key keeps its last value.
            if (eq <= 0) continue;
            map[t.Substring(0, eq)] = t.Substring(eq + 1);
        }
        // A missing or unreadable count gives 0, so no paths.
        int count = Mathf.Clamp(I(map, "vineCount", 0), 0, 4096);
        for (int i = 0; i < count; i++)
        {
            string k = "vine." + i + ".";
            // A fresh path's own values act as the fallback for every missing or unreadable key.
            VinePathData d = new VinePathData();
            string v;
            if (map.TryGetValue(k + "layer", out v)) d.layerName = v;
            // Unlike the other settings, a missing vorder falls back to 0, not the default.
            d.vectorOrder = I(map, k + "vorder", 0);
            if (map.TryGetValue(k + "uname", out v)) d.userName = v;
            d.seed = I(map, k + "seed", d.seed);
            d.length = F(map, k + "length", d.length);
            d.guidance = F(map, k + "guidance", d.guidance);
            d.reach = F(map, k + "reach", d.reach);
            d.stems = I(map, k + "stems", d.stems);
            d.thickness = F(map, k + "thickness", d.thickness);
            d.meander = F(map, k + "meander", d.meander);
            d.droop = F(map, k + "droop", d.droop);
            d.branching = F(map, k + "branching", d.branching);
            d.maxDepth = I(map, k + "depth", d.maxDepth);
            d.leafSize = F(map, k + "leafSize", d.leafSize);
            d.leafDensity = F(map, k + "leafDensity", d.leafDensity);
            d.tendrils = F(map, k + "tendrils", d.tendrils);
            Vector3 cv;
            // Colours load with alpha 1.
            if (Vec(map, k + "stemColor", out cv)) d.stemColor = new Color(cv.x, cv.y, cv.z, 1f);
            if (Vec(map, k + "leafColor", out cv)) d.leafColor = new Color(cv.x, cv.y, cv.z, 1f);
            d.writeColor = Bo(map, k + "color", d.writeColor);
            d.writeNormal = Bo(map, k + "normal", d.writeNormal);
            d.writeHeight = Bo(map, k + "height", d.writeHeight);
            d.writeRough = Bo(map, k + "rough", d.writeRough);
            d.relief = F(map, k + "relief", d.relief);
            d.opacity = F(map, k + "opacity", d.opacity);
            d.blendBelow = Bo(map, k + "blend", d.blendBelow);
            // Out-of-range values are pulled into range: output 0–2, meshSides 3–32, meshLift 0–1,
            // meshGirth 0.1–5.
            d.output = Mathf.Clamp(I(map, k + "output", d.output), 0, 2);
            d.meshSides = Mathf.Clamp(I(map, k + "meshSides", d.meshSides), 3, 32);
            d.meshLeaves = Bo(map, k + "meshLeaves", d.meshLeaves);
            d.meshLift = Mathf.Clamp01(F(map, k + "meshLift", d.meshLift));
            d.meshGirth = Mathf.Clamp(F(map, k + "meshGirth", d.meshGirth), 0.1f, 5f);
            d.meshShow = Bo(map, k + "meshShow", d.meshShow);
            // Capped at 100000 points per path.
            int pts = Mathf.Clamp(I(map, k + "pts", 0), 0, 100000);
            for (int p = 0; p < pts; p++)
            {
                Vector3 pos;
                // A point with no readable position is skipped, and later points shift down to
                // fill its place.
                if (!Vec(map, k + "p." + p, out pos)) continue;
                Vector3 nrm;
                // A missing normal becomes Vector3.up.
                if (!Vec(map, k + "n." + p, out nrm)) nrm = Vector3.up;
                d.guide.AddPoint(pos, nrm, Bo(map, k + "sharp." + p, false),
                                 Bo(map, k + "float." + p, false));
            }
            // Paths left with fewer than two points are dropped.
            if (d.Count >= 2) result.Add(d);
        }
        return result;
    }

    private static int I(Dictionary<string, string> m, string key, int fb)
    {
        string s;
        int v;
        // A missing key or text that is not a plain integer, such as "12.5", yields the fallback.
        return m.TryGetValue(key, out s) && int.TryParse(s,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fb;
    }

    private static float F(Dictionary<string, string> m, string key, float fb)
    {
        string s;
        float v;
        return m.TryGetValue(key, out s) && float.TryParse(s,
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fb;
    }

    private static bool Bo(Dictionary<string, string> m, string key, bool fb)
    {
        string s;
        // A present key is true only for exactly "1"; any other text reads as false.
        return m.TryGetValue(key, out s) ? s == "1" : fb;
    }

    private static bool Vec(Dictionary<string, string> m, string key, out Vector3 v)
    {
        v = Vector3.zero;
        string s;
        if (!m.TryGetValue(key, out s)) return false;
        string[] p = s.Split(',');
        // Fewer than three comma parts fail, as does any unparsable part; parts past the third are
        // ignored.
        if (p.Length < 3) return false;
        float x, y, z;
        if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
        if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
        if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }
}
