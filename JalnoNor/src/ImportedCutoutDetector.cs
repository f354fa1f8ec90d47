/*
 * After a model loads, decides which submeshes the importer flagged as alpha-cutout should stay
 * cutout, by measuring how much of each mesh's used texture area the texture makes see-through.
 * HandleModelLoaded only arms the pending flag. Update then waits until every active PaintManager
 * is initialized, belongs to the current model and has a result texture, for settleFrames frames
 * in a row, before calling Run. Run filters the designs, calls Probe to render and count pixels,
 * and writes each verdict through SetSubmeshCutoutQuiet. It then sets cutoutDecided, which stops
 * later pending passes.
 */
using System.Text;
using UnityEngine;
using XDPaint;

public class ImportedCutoutDetector : MonoBehaviour
{
    private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int ClearAlphaId = Shader.PropertyToID("_ClearAlpha");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public ModelOpacityController modelOpacity;
    public StatusBarController statusBar;

    public bool autoDetect = true;
    public bool logResult = true;

    /// <summary>
    /// Side length in pixels of the square probe target. Probe clamps it to 64..1024.
    /// </summary>
    public int probeSize = 512;
    /// <summary>
    /// Passed to the probe shader as _ClearAlpha.
    /// </summary>
    public float clearAlpha = 0.25f;
    /// <summary>
    /// Minimum count of see-through texels. Together with the two fraction bounds, a probe result
    /// means cutout only when all three hold.
    /// </summary>
    public int minHoleTexels = 32;
    // Thresholds on the fraction of the mesh's used texels that show through the texture's
    // own alpha channel.
    public float minHoleFraction = 0.0002f;
    /// <summary>
    /// Above this fraction almost the whole mesh is see-through, and the submesh is set opaque
    /// rather than cutout.
    /// </summary>
    public float maxHoleFraction = 0.95f;
    /// <summary>
    /// Consecutive ready frames required before Run. Any frame that is not ready resets the count.
    /// </summary>
    public int settleFrames = 3;

    public Shader probeShader;

    /// <summary>
    /// Set from autoDetect by HandleModelLoaded and cleared once Update gives up or starts Run.
    /// </summary>
    public bool pending;
    public int readyFrames;
    public int lastCutoutCount;
    public string lastReport = "";

    /// <summary>
    /// Created lazily by EnsureMaterial and destroyed in OnDestroy.
    /// </summary>
    private Material probeMat;

    public void Initialize()
    {
        if (modelImporter != null)
        {
            // Removing before adding keeps repeated Initialize calls from subscribing the handler
            // twice.
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelLoaded += HandleModelLoaded;
        }
    }

    void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
        if (probeMat != null) Destroy(probeMat);
    }

    void HandleModelLoaded(GameObject model)
    {
        pending = autoDetect;
        readyFrames = 0;
    }

    void Update()
    {
        if (!pending) return;
        if (modelOpacity == null || paintEngine == null) { pending = false; return; }
        // Once cutoutDecided is set, this pass stops without probing.
        if (modelOpacity.cutoutDecided) { pending = false; return; }

        bool ready = AllSurfacesReady();
        if (!ready) { readyFrames = 0; return; }

        // Example: with settleFrames 3, Run happens on the third consecutive ready frame. An
        // unready frame in between starts the count over.
        readyFrames++;
        if (readyFrames < settleFrames) return;

        pending = false;
        Run();
    }

    bool AllSurfacesReady()
    {
        int designCount = paintEngine.activePaintManagers.Count;
        // With no designs yet the model is treated as not ready, so detection keeps waiting.
        if (designCount == 0) return false;
        Transform root = modelImporter != null && modelImporter.currentModel != null ? modelImporter.currentModel.transform : null;
        for (int i = 0; i < designCount; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) return false;
            // Designs left over from a previous model fail this check, so the pass waits until the
            // list refers to the new model. The check is skipped when no current model is known.
            if (root != null && !pm.ObjectForPainting.transform.IsChildOf(root)) return false;
            if (pm.GetResultRenderTexture() == null) return false;
        }
        return true;
    }

    public void Run()
    {
        lastCutoutCount = 0;
        if (modelOpacity == null || paintEngine == null) return;

        StringBuilder report = new StringBuilder();
        int designCount = paintEngine.activePaintManagers.Count;
        for (int i = 0; i < designCount; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            Material mat = paintEngine.GetDisplayMaterial(pm);
            if (mat == null) continue;
            Material source = pm.Material != null ? pm.Material.SourceMaterial : null;
            string meshName = paintEngine.GetSubmeshDisplayName(i);

            // The display material and the paint manager's source material are both checked, and a
            // flag on either one qualifies.
            bool importerCutout = ImporterMarkedCutout(mat) || (source != null && ImporterMarkedCutout(source));
            if (!importerCutout) continue;

            // These get only a report line. SetSubmeshCutoutQuiet is not called, so their current
            // state stays as it was.
            if (IsBlended(mat) || modelOpacity.IsSubmeshTransparent(i))
            {
                report.Append("\n  ").Append(i + 1).Append(" '").Append(meshName).Append("': blended, left alone");
                continue;
            }
            if (paintEngine.HasNoSourceTexture(pm))
            {
                report.Append("\n  ").Append(i + 1).Append(" '").Append(meshName).Append("': no texture, left alone");
                continue;
            }

            int covered;
            int holes;
            bool cutout;
            string why;
            // If Probe cannot run or sees no used texels, the importer's flag wins and the submesh
            // is set to cutout.
            if (!Probe(pm, out covered, out holes))
            {
                cutout = true;
                why = "probe unavailable, importer's cutout kept";
            }
            else
            {
                // covered is above zero here, because Probe returns false otherwise. Example: 40
                // holes of 100000 covered gives 0.0004, which passes 32, 0.0002 and 0.95, so the
                // submesh is cutout. 20 holes would fail the 32-texel minimum.
                float frac = (float)holes / (float)covered;
                cutout = holes >= minHoleTexels && frac >= minHoleFraction && frac <= maxHoleFraction;
                why = holes + " of " + covered + " used texels see-through (" + (frac * 100f).ToString("F2") + "%)";
            }

            if (cutout) { modelOpacity.SetSubmeshCutoutQuiet(i, true); lastCutoutCount++; }
            else modelOpacity.SetSubmeshCutoutQuiet(i, false);

            report.Append("\n  ").Append(i + 1).Append(" '").Append(meshName).Append("': ")
                  .Append(cutout ? "CUTOUT" : "opaque").Append(" - ").Append(why);
            report.Append(" | display ").Append(DescribeKeywords(mat));
            if (source != null && source != mat) report.Append(" | source ").Append(DescribeKeywords(source));
        }

        // Set even when no material was marked, so Update will not start another pass.
        modelOpacity.cutoutDecided = true;
        lastReport = lastCutoutCount + " cutout mesh(es)" + (report.Length > 0 ? report.ToString() : " (no material marked alpha cutout by the importer)");
        if (logResult) Debug.Log("[ImportedCutoutDetector] " + lastReport);

        if (lastCutoutCount > 0 && statusBar != null)
        {
            statusBar.SetStatus(lastCutoutCount + (lastCutoutCount == 1 ? " mesh" : " meshes")
                + " set to Cutout: the see-through parts of hair / lash / whisker cards are cut away. The chip in the MESHES list changes it.");
        }
    }

    public static bool ImporterMarkedCutout(Material mat)
    {
        if (mat == null) return false;
        // Either the _AlphaClip toggle above 0.5 or the _ALPHATEST_ON keyword counts as an
        // importer cutout mark.
        if (mat.HasProperty(AlphaClipId) && mat.GetFloat(AlphaClipId) > 0.5f) return true;
        if (mat.IsKeywordEnabled("_ALPHATEST_ON")) return true;
        return false;
    }

    public static string DescribeKeywords(Material mat)
    {
        if (mat == null) return "none";
        string[] keywords = mat.shaderKeywords;
        return (mat.shader != null ? mat.shader.name : "no shader") + " [" + (keywords != null ? string.Join(",", keywords) : "") + "]";
    }

    public static bool IsBlended(Material mat)
    {
        if (mat == null) return false;
        // 3000 is Unity's Transparent queue. Alpha-test alone does not count as blended here.
        if (mat.renderQueue >= 3000) return true;
        if (mat.HasProperty(SurfaceId) && mat.GetFloat(SurfaceId) > 0.5f) return true;
        return mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT");
    }

    // Draws the mesh unwrap with the probe shader into a cleared RenderTexture, reads it back, and
    // counts the used texels (red) and the used texels that show through (green).
    public bool Probe(PaintManager pm, out int covered, out int holes)
    {
        covered = 0;
        holes = 0;
        // Both outputs start at zero, so a false return leaves covered and holes at 0.
        if (pm == null || !EnsureMaterial()) return false;

        // The mesh is drawn with an identity matrix, so where it lands in the target is left to
        // the probe shader.
        Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
        RenderTexture paint = pm.GetResultRenderTexture();
        if (mesh == null || paint == null) return false;

        int size = Mathf.Clamp(probeSize, 64, 1024);
        // An 8-bit linear target with no mips and no MSAA, so each read pixel holds the raw value
        // the shader wrote and the 128 thresholds compare plain bytes.
        RenderTextureDescriptor desc = new RenderTextureDescriptor(size, size, RenderTextureFormat.ARGB32, 0);
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        desc.sRGB = false;
        RenderTexture target = RenderTexture.GetTemporary(desc);

        // The active render texture is restored in finally, so the probe leaves the previous
        // binding in place even if a step throws.
        RenderTexture previous = RenderTexture.active;
        Texture2D tex = null;
        try
        {
            probeMat.SetTexture(MainTexId, paint);
            probeMat.SetFloat(ClearAlphaId, clearAlpha);

            RenderTexture.active = target;
            // Clearing to transparent black leaves every pixel the mesh does not cover with red 0,
            // so it is not counted.
            GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));

            int sub = pm.SubMesh;
            // An out-of-range submesh index falls back to submesh 0.
            if (sub < 0 || sub >= mesh.subMeshCount) sub = 0;
            if (probeMat.SetPass(0))
                Graphics.DrawMeshNow(mesh, Matrix4x4.identity, sub);

            // The linear flag matches the non-sRGB target. ReadPixels copies from
            // RenderTexture.active, which is the probe target at this point.
            tex = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
            tex.Apply(false);

            Color32[] pixels = tex.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                // Red at or above 128 marks a covered texel. Green at or above 128 on such a texel
                // counts it as a hole.
                if (pixels[i].r < 128) continue;
                covered++;
                if (pixels[i].g >= 128) holes++;
            }
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            if (tex != null) Destroy(tex);
        }

        return covered > 0;
    }

    public bool EnsureMaterial()
    {
        if (probeMat != null) return true;
        // A shader assigned in the inspector is used first. Otherwise it is looked up by name.
        if (probeShader == null) probeShader = Shader.Find("Hidden/SMP/CutoutProbe");
        if (probeShader == null)
        {
            Debug.LogWarning("[ImportedCutoutDetector] Shader 'Hidden/SMP/CutoutProbe' not found (Assets/Resources/Shaders/CutoutProbe.shader) - the importer's cutout is kept as is.");
            return false;
        }
        probeMat = new Material(probeShader);
        // HideAndDontSave keeps the material out of the hierarchy and out of scene saving. It is
        // freed explicitly in OnDestroy.
        probeMat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
