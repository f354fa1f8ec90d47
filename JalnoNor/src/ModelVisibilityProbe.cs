/*
 * Prints a diagnostic report on whether the loaded model can be seen, after a model load reaches
 * Painting, after a PBR display toggle, or after a Clay Preview change. Update finds the
 * collaborators lazily and subscribes to their events once. Every frame it also compares the clay
 * controller's state with the values seen on the last frame. Each trigger starts its own DumpLater
 * coroutine, so overlapping triggers give separate reports. Dump builds one StringBuilder through
 * DumpRenderer, DumpMaterial, AppendMeshHealth and SampleTexture, and Finish stores it in
 * lastReport, logs it and can open the console.
 */
using System.Text;
using UnityEngine;
// Diagnostic: auto-dumps to the console after a model loads (while Painting), after a
// PBR Display toggle and after a Clay Preview change. Answers "can we see the model":
// for each renderer: isVisible, forceRenderingOff, layer vs camera cullingMask,
// mesh health (degenerate normals/tangents, NaN, verts/indices), material shader +
// is-shader-supported, alpha/cutoff, base-texture avg alpha (GPU sample), and
// camera frustum containment. Flags anything that looks invisible as SUSPECT.
public class ModelVisibilityProbe : MonoBehaviour
{

    /// <summary>
    /// The three triggers check this flag, but calling the public Dump directly is not gated by it.
    /// </summary>
    public bool probeEnabled = false;  // dumps run only while this is on
    /// <summary>
    /// Wait before the report once the app enters Painting, giving the model time to appear.
    /// </summary>
    public float delayAfterPainting = 1.0f;
    /// <summary>
    /// Also used as the wait after a Clay Preview change, not only after the PBR toggle.
    /// </summary>
    public float delayAfterPbrToggle = 0.5f;
    /// <summary>
    /// Finish reads this flag after every dump, including dumps started by calling Dump directly.
    /// </summary>
    public bool openConsoleAfterDump = true;

    /// <summary>
    /// The four references below may be left unassigned; Update and WatchClay fill them with
    /// FindObjectOfType, which includes inactive objects.
    /// </summary>
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public ClayPreviewController clay;

    /// <summary>
    /// False until the first observation, so the first frame only records a baseline and does not
    /// count as a change.
    /// </summary>
    bool clayStateKnown;
    bool lastClayActive;
    bool lastClayTrueBlack;
    ClayPreviewController.Mode lastClayMode;

    // The last full probe dump, kept in a string field so it is visible by just
    // expanding this component in the Inspector when the console is unreachable.
    public string lastReport = "";

    /// <summary>
    /// Set once the events are subscribed, so Update subscribes at most once and OnDestroy only
    /// unsubscribes after a subscription.
    /// </summary>
    bool hooked;

    void Update()
    {
        // Runs before the hooked early return, so clay changes are polled every frame for the
        // component's whole life.
        WatchClay();

        if (hooked) return;
        if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        // Subscription waits until both are found. PaintEngine is optional, but if it only appears
        // after hooking, its toggle event is never subscribed.
        if (appManager == null || modelImporter == null) return;
        appManager.OnStateChanged += HandleState;
        if (paintEngine != null) paintEngine.OnSmpPbrDisplayChanged += HandlePbrToggle;
        hooked = true;
    }

    void OnDestroy()
    {
        if (!hooked) return;
        if (appManager != null) appManager.OnStateChanged -= HandleState;
        if (paintEngine != null) paintEngine.OnSmpPbrDisplayChanged -= HandlePbrToggle;
    }

    void WatchClay()
    {
        if (clay == null) clay = FindObjectOfType<ClayPreviewController>(true);
        // While the probe is off, the baseline is not updated. Turning it back on after a clay
        // change then reports that change on the next frame.
        if (clay == null || !probeEnabled) return;
        // Any difference counts, for example the mode changing while active and trueBlack stay the
        // same.
        bool changed = clayStateKnown && (clay.active != lastClayActive || clay.trueBlack != lastClayTrueBlack || clay.mode != lastClayMode);
        clayStateKnown = true;
        lastClayActive = clay.active;
        lastClayTrueBlack = clay.trueBlack;
        lastClayMode = clay.mode;
        if (changed) StartCoroutine(DumpLater(delayAfterPbrToggle, "after Clay Preview change"));
    }

    void HandleState(AppManager.AppState state)
    {
        if (!probeEnabled) return;
        if (state != AppManager.AppState.Painting) return;
        // With the default delay the reason reads "after load (Painting +1s)".
        StartCoroutine(DumpLater(delayAfterPainting, "after load (Painting +" + delayAfterPainting + "s)"));
    }

    void HandlePbrToggle()
    {
        if (!probeEnabled) return;
        StartCoroutine(DumpLater(delayAfterPbrToggle, "after PBR Display toggle"));
    }

    System.Collections.IEnumerator DumpLater(float seconds, string why)
    {
        yield return new WaitForSeconds(seconds);
        yield return new WaitForEndOfFrame();  // camera matrices are final by render time
        Dump(why);
    }

    public void Dump(string why)
    {
        var sb = new StringBuilder();
        sb.Append("[ModelVisibilityProbe] ").Append(why).Append("  t=").Append(Time.time.ToString("F1")).Append('\n');

        // A missing importer and a missing model both give the same NO MODEL report.
        GameObject go = modelImporter != null ? modelImporter.currentModel : null;
        if (go == null)
        {
            sb.Append("  NO MODEL (ModelImporter.currentModel is null)\n");
            Finish(sb);
            return;
        }
        // lossyScale is the world scale, so a near-zero parent scale shows here even when the
        // model's own scale is 1.
        sb.Append("  model '").Append(go.name).Append("' activeInHierarchy=").Append(go.activeInHierarchy)
          .Append(" scale=").Append(go.transform.lossyScale.ToString("F4")).Append('\n');
        if (clay != null)
        {
            sb.Append("  clay mode=").Append(clay.mode)
              .Append(" active=").Append(clay.active)
              .Append(" trueBlack=").Append(clay.trueBlack).Append('\n');
        }
        if (paintEngine != null)
        {
            // The value is read by reflection, so it still prints when PaintEngine exposes only
            // the field.
            sb.Append("  pbrDisplay=").Append(PbrDisplayText())
              .Append('\n');
        }
        sb.Append("  ambient=").Append(RenderSettings.ambientMode)
          .Append(" reflIntensity=").Append(RenderSettings.reflectionIntensity)
          .Append(" skybox=").Append(RenderSettings.skybox != null ? RenderSettings.skybox.name : "none")
          .Append(" customRefl=").Append(RenderSettings.customReflectionTexture != null ? RenderSettings.customReflectionTexture.name : "none")
          .Append('\n');

        // A null camera is allowed: DumpRenderer then skips the frustum test and treats the layer
        // as in the mask.
        Camera cam = PickCamera();
        if (cam != null)
            sb.Append("  camera '").Append(cam.name).Append("' pos=").Append(cam.transform.position.ToString("F3"))
              .Append(" near=").Append(cam.nearClipPlane).Append(" far=").Append(cam.farClipPlane)
              .Append(" cullingMask=0x").Append(cam.cullingMask.ToString("X")).Append('\n');
        else
            sb.Append("  camera: NONE FOUND\n");

        // Inactive children are included, so renderers hidden by an inactive object still get a
        // line.
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
        sb.Append("  renderers=").Append(renderers.Length).Append('\n');
        for (int i = 0; i < renderers.Length; i++)
            DumpRenderer(sb, renderers[i], cam);

        Finish(sb);
    }

    void Finish(StringBuilder sb)
    {
        lastReport = sb.ToString();
        Debug.Log(lastReport);
        if (openConsoleAfterDump)
        {
            var console = FindObjectOfType<ConsoleWindowController>(true);
            if (console != null) console.Open();
        }
    }

    // Probe the camera that must see the model: Camera.main first, else the
    // highest-depth enabled on-screen scene camera.
    Camera PickCamera()
    {
        Camera main = Camera.main;
        if (main != null) return main;
        Camera[] all = FindObjectsOfType<Camera>();
        Camera best = null;
        for (int i = 0; i < all.Length; i++)
        {
            if (!all[i].enabled) continue;
            if (all[i].targetTexture != null) continue;  // skip offscreen cams
            if (best == null || all[i].depth > best.depth) best = all[i];
        }
        return best;
    }

    void DumpRenderer(StringBuilder sb, Renderer rend, Camera cam)
    {
        sb.Append("  R '").Append(rend.gameObject.name).Append("' ").Append(rend.GetType().Name)
          .Append(" enabled=").Append(rend.enabled)
          .Append(" goActive=").Append(rend.gameObject.activeInHierarchy)
          .Append(" isVisible=").Append(rend.isVisible)
          .Append(" forceOff=").Append(rend.forceRenderingOff)
          .Append(" layer=").Append(rend.gameObject.layer)
          .Append(" propBlock=").Append(rend.HasPropertyBlock())
          .Append(" shadowMode=").Append(rend.shadowCastingMode);
        // The layer becomes a bit in the mask; for layer 8 that is 1<<8 = 0x100, which must be set
        // in cullingMask.
        bool inCullMask = cam == null || (cam.cullingMask & (1 << rend.gameObject.layer)) != 0;
        sb.Append(" layerInCamMask=").Append(inCullMask).Append('\n');
        sb.Append("    bounds c=").Append(rend.bounds.center.ToString("F3"))
          .Append(" size=").Append(rend.bounds.size.ToString("F3"));
        if (cam != null)
        {
            // Planes come from the camera's current matrices, so the result depends on DumpLater
            // having waited for end of frame.
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            sb.Append(" inFrustum=").Append(GeometryUtility.TestPlanesAABB(planes, rend.bounds));
        }
        sb.Append('\n');

        Mesh mesh = null;
        // A MeshFilter mesh is read first, then replaced by a SkinnedMeshRenderer's own mesh when
        // the renderer is skinned.
        MeshFilter mf = rend.GetComponent<MeshFilter>();
        if (mf != null) mesh = mf.sharedMesh;
        SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
        if (smr != null) mesh = smr.sharedMesh;
        // Stays 0 when there is no mesh, so the materials line then reports 0 submeshes.
        int subs = 0;
        if (mesh != null)
        {
            subs = mesh.subMeshCount;
            sb.Append("    mesh '").Append(mesh.name).Append("' verts=").Append(mesh.vertexCount)
              .Append(" indexFormat=").Append(mesh.indexFormat).Append(" subs=").Append(subs)
              .Append(" uv0=").Append(mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0))
              .Append(" colors=").Append(mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color))
              .Append(" normals=").Append(mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal))
              .Append(" readable=").Append(mesh.isReadable);
            // Only the first eight submeshes are listed, which keeps the line short on meshes with
            // many submeshes.
            for (int s = 0; s < subs && s < 8; s++)
                sb.Append(" sub").Append(s).Append("=").Append(mesh.GetIndexCount(s)).Append("idx/").Append(mesh.GetTopology(s));
            sb.Append('\n');
            AppendMeshHealth(sb, mesh);
        }
        else
        {
            sb.Append("    mesh: NONE\n");
        }

        // sharedMaterials gives the assets themselves rather than per-renderer instances.
        // Comparing this count with subs reveals materials without submeshes, or the reverse.
        Material[] mats = rend.sharedMaterials;
        sb.Append("    materials=").Append(mats.Length).Append(" (submeshes ").Append(subs).Append(")\n");
        for (int m = 0; m < mats.Length; m++)
            DumpMaterial(sb, m, mats[m]);
    }

    void DumpMaterial(StringBuilder sb, int slot, Material mat)
    {
        // A null slot gets a single line and no further checks.
        if (mat == null) { sb.Append("    [").Append(slot).Append("] NULL MATERIAL  SUSPECT: null material\n"); return; }
        Shader sh = mat.shader;
        sb.Append("    [").Append(slot).Append("] '").Append(mat.name).Append("' shader='")
          .Append(sh != null ? sh.name : "NULL").Append("'");
        if (sh != null) sb.Append(" supported=").Append(sh.isSupported).Append(" passes=").Append(mat.passCount);
        // GetTag returns "-" when the shader has no RenderType tag.
        sb.Append(" queue=").Append(mat.renderQueue).Append(" RenderType=").Append(mat.GetTag("RenderType", false, "-")).Append('\n');
        sb.Append("      keywords=[").Append(string.Join(",", mat.shaderKeywords)).Append("]\n");
        sb.Append("      ");
        // Each helper skips properties the shader lacks, so this line lists only what the material
        // actually has.
        AppendFloat(sb, mat, "_Surface");
        AppendFloat(sb, mat, "_AlphaClip");
        AppendFloat(sb, mat, "_Cutoff");
        AppendFloat(sb, mat, "_Blend");
        AppendFloat(sb, mat, "_SrcBlend");
        AppendFloat(sb, mat, "_DstBlend");
        AppendFloat(sb, mat, "_ZWrite");
        AppendFloat(sb, mat, "_Cull");
        AppendFloat(sb, mat, "_Mode");
        AppendColor(sb, mat, "_BaseColor");
        AppendColor(sb, mat, "_Color");
        sb.Append('\n');

        // -1 means no base texture was sampled, and the effective alpha below then treats the
        // texture as opaque.
        float texAvgA = -1f;
        float texMinA = -1f;
        Texture tex = null;
        string texName = null;
        // The _BaseMap slot is checked before _MainTex, and an empty texture slot counts as
        // absent.
        if (mat.HasProperty("_BaseMap") && mat.GetTexture("_BaseMap") != null) { tex = mat.GetTexture("_BaseMap"); texName = "_BaseMap"; }
        else if (mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null) { tex = mat.GetTexture("_MainTex"); texName = "_MainTex"; }
        if (tex != null)
        {
            Color avg; float mina;
            SampleTexture(tex, out avg, out mina);
            texAvgA = avg.a;
            texMinA = mina;
            sb.Append("      ").Append(texName).Append("='").Append(tex.name).Append("' ").Append(tex.GetType().Name)
              .Append(" ").Append(tex.width).Append("x").Append(tex.height)
              .Append(" avgRGBA=").Append(avg.ToString("F3"))
              .Append(" minA=").Append(mina.ToString("F3")).Append('\n');
        }
        else
        {
            sb.Append("      base map: none\n");
        }

        var suspects = new StringBuilder();
        if (sh == null) suspects.Append("no shader; ");
        else if (!sh.isSupported) suspects.Append("shader NOT supported on this GPU/build; ");
        if (mat.passCount == 0) suspects.Append("material has 0 passes; ");

        bool hasUrpColor = mat.HasProperty("_BaseColor");
        bool hasLegacyColor = mat.HasProperty("_Color");
        float colorA = 1f;
        // _BaseColor wins when a shader has both colour properties; with neither, the colour alpha
        // stays 1.
        if (hasUrpColor) colorA = mat.GetColor("_BaseColor").a;
        else if (hasLegacyColor) colorA = mat.GetColor("_Color").a;
        // With a texture average alpha of 0.4 and a colour alpha of 0.5, effA = 0.2. Without a
        // texture it is just the colour alpha.
        float effA = (texAvgA >= 0f ? texAvgA : 1f) * colorA;
        // Clipping counts as on when either the keyword is enabled or _AlphaClip is above 0.5.
        bool alphaClip = mat.IsKeywordEnabled("_ALPHATEST_ON")
                         || (mat.HasProperty("_AlphaClip") && mat.GetFloat("_AlphaClip") > 0.5f);
        // Without a _Cutoff property a cutoff of 0.5 is assumed, so effA 0.2 with clipping on is
        // flagged.
        float cutoff = mat.HasProperty("_Cutoff") ? mat.GetFloat("_Cutoff") : 0.5f;
        if (alphaClip && effA < cutoff)
            suspects.Append("ALPHA CLIP: effective alpha " + effA.ToString("F3")
                            + " < cutoff " + cutoff.ToString("F2") + "; ");
        // A material counts as transparent from render queue 3000 up, or by keyword, or when
        // _Surface is above 0.5.
        if (mat.renderQueue >= 3000 || mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
            || (mat.HasProperty("_Surface") && mat.GetFloat("_Surface") > 0.5f))
        {
            if (effA < 0.05f) suspects.Append("TRANSPARENT with alpha ~0 (" + effA.ToString("F3") + "); ");
        }
        if (colorA < 0.05f) suspects.Append("base color alpha ~0; ");

        // Every material line ends with a SUSPECT entry, so "none found" marks a material that
        // passed every check.
        sb.Append("      SUSPECT: ").Append(suspects.Length > 0 ? suspects.ToString() : "none found").Append('\n');
    }

    void AppendFloat(StringBuilder sb, Material mat, string prop)
    {
        if (!mat.HasProperty(prop)) return;
        // G4 keeps four significant digits, so 0.5 prints as 0.5 and 2 as 2.
        sb.Append(prop).Append("=").Append(mat.GetFloat(prop).ToString("G4")).Append(' ');
    }

    void AppendColor(StringBuilder sb, Material mat, string prop)
    {
        if (!mat.HasProperty(prop)) return;
        sb.Append(prop).Append("=").Append(mat.GetColor(prop).ToString("F3")).Append(' ');
    }

    string PbrDisplayText()
    {
        // The public property SmpPbrDisplayEnabled is tried first, then the public field
        // smpPbrDisplay, and "?" is printed when neither exists.
        var p = paintEngine.GetType().GetProperty("SmpPbrDisplayEnabled");
        if (p != null) return p.GetValue(paintEngine, null).ToString();
        var f = paintEngine.GetType().GetField("smpPbrDisplay");
        if (f != null) return f.GetValue(paintEngine).ToString();
        return "?";
    }

    // Counts NaN/Inf positions, degenerate (zero-length) or non-unit normals, and
    // NaN/zero tangents. A mesh with these is the classic "exists but invisible /
    // lit wrong when lighting depends on normals" signal.
    void AppendMeshHealth(StringBuilder sb, Mesh mesh)
    {
        // Reading the vertex arrays needs a CPU-readable mesh, so the health counts are skipped
        // entirely when the mesh is not readable.
        if (!mesh.isReadable) { sb.Append("    health: mesh not readable\n"); return; }
        // Each of these properties returns a new array, so the mesh is read once here and not
        // inside the loops.
        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Vector4[] tangents = mesh.tangents;

        int nanPos = 0;
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
                || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) nanPos++;
        }
        int badN = 0, zeroN = 0, nonUnitN = 0;
        for (int i = 0; i < normals.Length; i++)
        {
            Vector3 n = normals[i];
            // NaN normals are counted only as nanN and skip the length checks.
            if (float.IsNaN(n.x) || float.IsNaN(n.y) || float.IsNaN(n.z)) { badN++; continue; }
            float m = n.sqrMagnitude;
            // 0.81 and 1.21 are the squares of 0.9 and 1.1, so a normal of length 0.95 passes and
            // one of length 1.2 counts as non-unit.
            if (m < 1e-12f) zeroN++;
            else if (m < 0.81f || m > 1.21f) nonUnitN++;
        }
        int nanT = 0, zeroTan = 0, badTw = 0;
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector4 t = tangents[i];
            if (float.IsNaN(t.x) || float.IsNaN(t.y) || float.IsNaN(t.z) || float.IsNaN(t.w)) { nanT++; continue; }
            if (new Vector3(t.x, t.y, t.z).sqrMagnitude < 1e-12f) zeroTan++;
            // w is the handedness sign and must be within 0.01 of ±1. A single tangent can count
            // as both zeroT and badTw.
            if (Mathf.Abs(Mathf.Abs(t.w) - 1f) > 0.01f) badTw++;
        }
        sb.Append("    health: normals=").Append(normals.Length).Append(" nanN=").Append(badN)
          .Append(" zeroN=").Append(zeroN).Append(" nonUnitN=").Append(nonUnitN)
          .Append(" tangents=").Append(tangents.Length).Append(" nanT=").Append(nanT)
          .Append(" zeroT=").Append(zeroTan).Append(" badTw=").Append(badTw)
          .Append(" nanPos=").Append(nanPos).Append('\n');
    }

    // GPU-downsamples a (possibly non-readable) texture to 8x8 RGBA32 and returns its
    // average color + minimum alpha, without needing the source to be CPU-readable.
    public static void SampleTexture(Texture tex, out Color avg, out float minAlpha)
    {
        avg = Color.clear; minAlpha = -1f;
        if (tex == null) return;
        // The texture is only 8x8, so the average covers 64 downsampled pixels, not every source
        // texel.
        RenderTexture rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The active render target is saved so it can be restored after ReadPixels changes it.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        // The final true makes the texture linear, matching the Linear render texture so values
        // are not converted again.
        Texture2D tmp = new Texture2D(8, 8, TextureFormat.RGBA32, false, true);
        // ReadPixels copies from RenderTexture.active, which is why rt is made active just before
        // this call.
        tmp.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
        tmp.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color[] px = tmp.GetPixels();
        // The temporary texture is destroyed once its pixels are copied out.
        UnityEngine.Object.Destroy(tmp);
        Color sum = Color.clear;
        // minA starts at 1, the highest possible alpha, so any lower pixel replaces it.
        float minA = 1f;
        for (int i = 0; i < px.Length; i++)
        {
            sum += px[i];
            if (px[i].a < minA) minA = px[i].a;
        }
        // The Max guard avoids division by zero; here px always holds 64 colours.
        avg = sum / Mathf.Max(1, px.Length);
        minAlpha = minA;
    }
}
