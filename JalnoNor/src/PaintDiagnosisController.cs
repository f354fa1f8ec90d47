using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// Holds the diagnostic-paint checks together: the status bar they report to and the model's
/// opacity controller, whose Transparent meshes the checks must treat as see-through. Initialize
/// fills in any reference the scene setup left unset.
///
/// Every check is a MeshMapBaker that paints its finding into one shared "Diagnosis" layer,
/// white where nothing was found. What no texel can show (faces without UV area) is marked on
/// the mesh instead. Clear turns the layer white again and removes those markings.
/// </summary>
public class PaintDiagnosisController : MonoBehaviour
{
    public const string LayerName = "Diagnosis";
    public static readonly Color Clean = Color.white;

    public StatusBarController statusBar;
    public ModelOpacityController opacity;
    public bool initialized;

    public PaintIssueScanner issues;
    public PaintHiddenScanner hidden;
    public PaintUnlitScanner unlit;
    public PaintUnpaintedScanner unpainted;
    public PaintTexelDensityScanner density;
    public NormalMapDiagnosisBaker normalMap;
    public NormalNoiseDiagnosisBaker normalNoise;
    public DiagnosticToolController diagnosticTool;

    /// <summary>The last check's report; it also goes to the status bar and the Console.</summary>
    public string lastReport = "";
    public event System.Action<string> OnReport;

    readonly List<GameObject> marks = new List<GameObject>();
    Material markMaterial;

    public void Initialize()
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (opacity == null) opacity = FindObjectOfType<ModelOpacityController>(true);
        if (issues == null) issues = FindObjectOfType<PaintIssueScanner>(true);
        if (hidden == null) hidden = FindObjectOfType<PaintHiddenScanner>(true);
        if (unlit == null) unlit = FindObjectOfType<PaintUnlitScanner>(true);
        if (unpainted == null) unpainted = FindObjectOfType<PaintUnpaintedScanner>(true);
        if (density == null) density = FindObjectOfType<PaintTexelDensityScanner>(true);
        if (normalMap == null) normalMap = FindObjectOfType<NormalMapDiagnosisBaker>(true);
        if (normalNoise == null) normalNoise = FindObjectOfType<NormalNoiseDiagnosisBaker>(true);
        if (diagnosticTool == null) diagnosticTool = FindObjectOfType<DiagnosticToolController>(true);
        if (issues != null) issues.diagnosis = this;
        if (hidden != null) hidden.diagnosis = this;
        if (unlit != null) unlit.diagnosis = this;
        initialized = true;
    }

    public bool PaintIssues() { return Run(issues, "Mesh Diagnostics", () => issues.lastReport); }
    public bool PaintHidden() { return Run(hidden, "Paint Hidden", () => hidden.lastReport); }
    public bool PaintUnlit() { return Run(unlit, "Paint Unlit", () => unlit.lastReport); }
    public bool PaintUnpainted() { return Run(unpainted, "Paint Unpainted", () => unpainted.lastReport); }
    public bool PaintTexelDensity() { return Run(density, "Paint Texel Density", () => density.lastReport); }
    public bool PaintNormalFaults() { return RunNormal(NormalMapDiagnosisBaker.Mode.Faults, "Paint Normal Map Faults"); }
    public bool PaintNormalDirections() { return RunNormal(NormalMapDiagnosisBaker.Mode.Directions, "Paint Normal Directions"); }
    public bool PaintSurfaceDirections() { return RunNormal(NormalMapDiagnosisBaker.Mode.SurfaceDirections, "Paint Surface Directions"); }
    public bool PaintNormalNoise() { return Run(normalNoise, "Paint Normal Noise", () => normalNoise.lastReport); }

    bool RunNormal(NormalMapDiagnosisBaker.Mode mode, string title)
    {
        if (normalMap != null && !Busy()) normalMap.mode = mode;
        return Run(normalMap, title, () => normalMap.lastReport);
    }

    /// <summary>
    /// Starts one check over the next frames; its report arrives when it ends. False when it
    /// could not start.
    /// </summary>
    bool Run(MeshMapBaker check, string title, System.Func<string> report)
    {
        if (!initialized) Initialize();
        if (check == null) { Report(title + ": this check is not part of the scene."); return false; }
        if (Busy()) { Report(title + ": another check is still running."); return false; }
        if (check.appManager == null) check.appManager = FindObjectOfType<AppManager>();
        if (check.paintEngine == null) check.paintEngine = FindObjectOfType<PaintEngine>(true);
        if (check.layerManager == null) check.layerManager = FindObjectOfType<LayerManager>(true);
        check.layerNameOverride = LayerName;
        ClearMarks();
        // The bake makes the Diagnosis layer active; painting goes back to the layer it was on.
        int active = check.layerManager != null && check.layerManager.HasLayers() ? check.layerManager.GetActiveLayerIndex() : -1;
        if (statusBar != null) statusBar.SetStatus(title + ": checking...");
        check.progress = 0f;
        check.StartBakeIntoOwnLayer(
            (f, msg) => { if (statusBar != null && msg != null) statusBar.SetStatus(title + ": " + msg); },
            ok =>
            {
                if (active >= 0 && active < check.layerManager.GetLayerCount()) check.layerManager.SetActiveLayer(active);
                // A bake that stopped before its first part leaves progress short of 1.
                Report(check.progress >= 1f ? report()
                    : title + ": nothing was checked - load a model and pick its paint resolution first.");
            });
        return true;
    }

    bool Busy()
    {
        MeshMapBaker[] all = { issues, hidden, unlit, unpainted, density, normalMap, normalNoise };
        foreach (MeshMapBaker b in all) if (b != null && b.isBaking) return true;
        return false;
    }

    /// <summary>
    /// Clear Diagnosis: the Diagnosis layer goes solid white and the markings drawn on the mesh
    /// are removed. The layer itself stays.
    /// </summary>
    public bool Clear()
    {
        if (!initialized) Initialize();
        int removed = marks.Count;
        ClearMarks();
        if (diagnosticTool != null && diagnosticTool.lastVerdict != DiagnosticToolController.Verdict.None)
        {
            diagnosticTool.lastVerdict = DiagnosticToolController.Verdict.None;
            removed++;
        }
        LayerManager lm = FindObjectOfType<LayerManager>(true);
        int index = lm != null && lm.HasLayers() ? lm.FindLayerByName(LayerName) : -1;
        if (index >= 0) lm.OverwriteLayerWithImage(index, Texture2D.whiteTexture);
        Report("Clear Diagnosis: " + (index >= 0 ? "the Diagnosis layer is white again" : "there is no Diagnosis layer")
            + "; " + removed + " marking(s) removed from the mesh.");
        return index >= 0 || removed > 0;
    }

    public void Report(string text)
    {
        lastReport = text;
        Debug.Log("[Diagnosis] " + text);
        if (statusBar != null) statusBar.SetStatus(text);
        if (OnReport != null) OnReport(text);
    }

    /// <summary>
    /// Paints a per-polygon finding into a submesh's texels: each mapped texel takes its
    /// triangle's colour, or Clean where that colour has no alpha. Returns the marked texels.
    /// </summary>
    public static int PaintPolygons(MeshBakeRasterizer r, Color[] triColor, Color[] pixels, bool[] written)
    {
        int marked = 0;
        for (int i = 0; i < pixels.Length && i < r.texelMapped.Length; i++)
        {
            if (!r.texelMapped[i]) continue;
            int t = r.texelTriangle[i];
            Color c = t >= 0 && t < triColor.Length ? triColor[t] : new Color(0f, 0f, 0f, 0f);
            if (c.a > 0f) { pixels[i] = new Color(c.r, c.g, c.b, 1f); marked++; }
            else pixels[i] = Clean;
            written[i] = true;
        }
        return marked;
    }

    /// <summary>
    /// True when a ray from origin along dir meets an opaque part of the model within reach;
    /// parts set Transparent in the opacity controller let it through.
    /// </summary>
    public bool Blocked(Vector3 origin, Vector3 dir, float reach)
    {
        Vector3 o = origin;
        float left = reach;
        float step = Mathf.Max(1e-5f, reach * 1e-5f);
        for (int k = 0; k < 8 && left > 0f; k++)
        {
            RaycastHit hit;
            if (!Physics.Raycast(o, dir, out hit, left, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            if (!SeeThrough(hit)) return true;
            o = hit.point + dir * step;
            left -= hit.distance + step;
        }
        return false;
    }

    bool SeeThrough(RaycastHit hit)
    {
        PaintEngine engine = FindObjectOfType<PaintEngine>(true);
        if (opacity == null || engine == null || hit.collider == null) return false;
        for (int p = 0; p < engine.activePaintManagers.Count; p++)
        {
            PaintManager pm = engine.activePaintManagers[p];
            if (pm == null || pm.ObjectForPainting != hit.collider.gameObject) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            SubMeshDescriptor d = mesh.GetSubMesh(sub);
            int first = d.indexStart / 3;
            if (hit.triangleIndex >= first && hit.triangleIndex < first + d.indexCount / 3) return opacity.IsSubmeshTransparent(p);
        }
        return false;
    }

    /// <summary>Marks the given triangles on the mesh itself, a hair above its surface.</summary>
    public void MarkOnMesh(Transform parent, Mesh mesh, IList<int> triangles, Color color)
    {
        if (parent == null || mesh == null || triangles == null || triangles.Count < 3) return;
        Vector3[] v = mesh.vertices;
        Vector3[] n = mesh.normals;
        bool haveNormals = n != null && n.Length == v.Length;
        float lift = mesh.bounds.size.magnitude * 0.0005f;
        var pos = new Vector3[triangles.Count];
        var col = new Color[triangles.Count];
        var idx = new int[triangles.Count];
        for (int i = 0; i < triangles.Count; i++)
        {
            int vi = triangles[i];
            pos[i] = v[vi] + (haveNormals ? n[vi] * lift : Vector3.zero);
            col[i] = color;
            idx[i] = i;
        }
        var overlay = new Mesh { name = "DiagnosisMarks" };
        if (pos.Length > 65535) overlay.indexFormat = IndexFormat.UInt32;
        overlay.vertices = pos;
        overlay.colors = col;
        overlay.triangles = idx;
        overlay.RecalculateBounds();
        if (markMaterial == null)
        {
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            markMaterial = new Material(sh) { name = "DiagnosisMarks", renderQueue = 3100 };
        }
        var go = new GameObject("Diagnosis Marks");
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = overlay;
        go.AddComponent<MeshRenderer>().sharedMaterial = markMaterial;
        marks.Add(go);
    }

    void ClearMarks()
    {
        foreach (GameObject go in marks)
        {
            if (go == null) continue;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            // Off the model now: Destroy waits for the frame's end, and a check that starts this frame reads the model's meshes.
            go.transform.SetParent(null, false);
            Destroy(go);
        }
        marks.Clear();
    }

    void OnDestroy()
    {
        ClearMarks();
        if (markMaterial != null) Destroy(markMaterial);
    }
}
