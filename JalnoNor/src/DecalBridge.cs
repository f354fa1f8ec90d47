/*
 * Renders single brush dabs and capsule stroke segments as projected decals into an off-screen
 * scratch texture that matches a paint layer's size, and returns that texture to the caller. For
 * each PaintManager it attaches a paintable mesh and a dummy paintable texture to the manager's
 * GameObject and caches them. It rebuilds that pair whenever the layer's dimensions change. Each
 * render sets up one shared decal emitter from the settings and the current pen pressure, along
 * with temporary shader globals, the static oblique-box state and the island mask. It then fires
 * one hit, runs the queued commands and releases that temporary state. DisposeAll and OnDestroy
 * tear down what was created.
 */
using System.Collections.Generic;
using PaintCore;
using PaintIn3D;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// Bridge from XD-Paint UVs to a Paint-in-3D decal. Builds a scratch paintable
/// per PaintManager.
public class DecalBridge : MonoBehaviour
{
    public PaintEngine paintEngine;

    /// Pressure → dab size, 1.0 = max, ~0.03 = pinpoint. Below
    /// `floorFadePressure` a smooth-tip dab also scales down to zero, so the
    /// lightest pressure is a true point instead of a floor-size dot.
    public float pressureMinSizeFactor = 0.03f;

    /// Pressure below which smooth-tip dabs fade toward zero size.
    public float floorFadePressure = 0.2f;

    /// Dab color used when `useDabColorOverride` is set.
    public Color dabColorOverride = Color.white;

    /// Render dabs with the analytic smooth disc instead of a disc texture.
    public bool smoothDabTips = true;

    /// Flatten overlapping intra-dab feather to max coverage (not additive).
    public bool dabCoverageMax = true;

    /// Disc rim AA in scratch texels.
    public float dabMinTexels = 0.75f;

    /// <summary>
    /// Incremented once per successful scratch build in GetScratch, including rebuilds caused by a
    /// layer resize.
    /// </summary>
    public int  rigBuildCount;
    public bool smoothDabDiagnostics;
    /// <summary>
    /// Minimum real-time seconds between two diagnostic readbacks in ReportSmoothDab.
    /// </summary>
    public float smoothDabDiagnosticsInterval = 1.5f;
    /// <summary>
    /// Written from the asynchronous readback callback, so it can describe a dab drawn some frames
    /// earlier.
    /// </summary>
    public string lastSmoothDabReport = "";

    /// <summary>
    /// Starts far in the past so the first diagnostic passes the interval check at once.
    /// </summary>
    private float   lastSmoothDabDiagTime = -100f;
    private Texture2D smoothDabWhite;

    public DecalBrushController decalBrush;
    public SurfaceDepthClamp surfaceDepthClamp;
    /// <summary>
    /// When set, dabs under camera projection rules with a perspective camera turn on the static
    /// oblique box for the length of one hit; see BeginOblique.
    /// </summary>
    public bool obliqueCameraBox = true;
    public SurfaceIslandMask surfaceIsland;

    /// Attach the PaintManager's shell to the island mask while stamping.
    private void BindIsland(PaintManager pm)
    {
        if (surfaceIsland == null) { return; }
        // Without a surface-stuck brush the mask is unbound, so it does not stay bound to an
        // earlier manager's shell.
        if (pm == null || decalBrush == null || !decalBrush.stickToSurface)
        {
            surfaceIsland.Unbind();
            return;
        }

        surfaceIsland.Bind(pm.gameObject, pm.SubMesh);
    }

    private void UnbindIsland()
    {
        if (surfaceIsland != null) { surfaceIsland.Unbind(); }
    }

    // -------- scratch registry ---------

    private readonly Dictionary<PaintManager, CwPaintableMeshTexture> scratchByPm =
        new Dictionary<PaintManager, CwPaintableMeshTexture>();

    /// <summary>
    /// Every paintable mesh found or created by GetScratch, so DisposeAll can deactivate and
    /// destroy them; revisiting the same GameObject adds no duplicate.
    /// </summary>
    private readonly HashSet<CwPaintableMesh> meshes = new HashSet<CwPaintableMesh>();

    /// <summary>
    /// Negative means off. A value of zero or more replaces live stylus pressure in
    /// CurrentPressureRadiusFactor, and with pressureDebug it also picks the debug color.
    /// </summary>
    public float dabPressureOverride = -1f;
    /// <summary>
    /// Negative means off. A value of zero or more is returned directly as the size factor,
    /// skipping the pressure-enabled check and the pressure curve.
    /// </summary>
    public float dabRadiusFactorOverride = -1f;

    /// <summary>
    /// Under camera projection rules, z is widened to at least 1.1 × the larger in-plane extent ×
    /// the brush depth scale. For example, scale (0.2, 0.1, 0.05) with depth scale 2 gives z =
    /// max(0.05, 1.1·0.2·2) = 0.44. Otherwise only surface-stuck, normal-projected dabs go through
    /// the depth clamp, and every other case returns the scale unchanged.
    /// </summary>
    public Vector3 DecalScale(Vector3 baseScale, float radius)
    {
        if (decalBrush != null && decalBrush.CameraProjectionRulesApply())
        {
            // Depth half-extent must clear the surface being painted, not just
            // the brush footprint; otherwise the depth mask clips the silhouette.
            float inPlane = Mathf.Max(Mathf.Abs(baseScale.x), Mathf.Abs(baseScale.y));
            float required = 1.1f * inPlane * decalBrush.ScreenBoxDepthScale();
            baseScale.z = Mathf.Max(Mathf.Abs(baseScale.z), required);
            return baseScale;
        }

        if (surfaceDepthClamp == null) { return baseScale; }
        if (decalBrush == null || !decalBrush.stickToSurface) { return baseScale; }
        if (!decalBrush.DabProjectsAlongNormal()) { return baseScale; }
        return surfaceDepthClamp.Apply(baseScale, radius);
    }

    /// True only for a surface-stuck dab projected along the normal, where the
    /// depth clamp is applied.
    public bool DepthClampActive()
    {
        // Same conditions as the non-camera path of DecalScale, so scale and hardness agree on
        // when the clamp applies.
        if (surfaceDepthClamp == null) { return false; }
        if (decalBrush == null || !decalBrush.stickToSurface) { return false; }
        return decalBrush.DabProjectsAlongNormal();
    }

    /// <summary>
    /// Camera projection raises hardness to at least 64, for example 8 becomes 64. Otherwise the
    /// depth clamp supplies the value while DepthClampActive holds, and the request passes through
    /// in every other case.
    /// </summary>
    public float DecalHardness(float baseHardness)
    {
        if (decalBrush != null && decalBrush.CameraProjectionRulesApply())
        {
            // Camera silhouette dabs use a hard depth profile.
            return Mathf.Max(baseHardness, 64f);
        }

        if (!DepthClampActive()) { return baseHardness; }
        return surfaceDepthClamp.HardnessFor(baseHardness);
    }

    public bool pressureDebug;

    /// Enables the oblique view box for camera projection with a perspective
    /// camera, so the silhouette follows the view direction.
    private void BeginOblique()
    {
        // Reset first, so one dab's static oblique state cannot carry into a dab that does not
        // qualify.
        CwCommandDecal.ObliqueActive = false;
        if (!obliqueCameraBox || decalBrush == null || !decalBrush.CameraProjectionRulesApply()) { return; }

        Camera cam = decalBrush.viewCamera;
        // A missing or orthographic camera leaves the oblique box off.
        if (cam == null || cam.orthographic) { return; }

        // These are static fields on CwCommandDecal, seen by every decal command. The render
        // methods clear ObliqueActive in a finally block right after the hit.
        CwCommandDecal.ObliqueViewForward = cam.transform.forward;
        CwCommandDecal.ObliqueActive = true;
    }

    /// Camera silhouette dabs are always clip-once, never tile.
    public float DecalWrapping(float requestedWrapping)
    {
        if (decalBrush != null && decalBrush.CameraProjectionRulesApply())
        {
            return 0f;
        }

        return requestedWrapping;
    }

    public bool useDabColorOverride;
    public bool dabBlendMax;

    private CwPaintDecal decalEmitter;
    private GameObject emitterObject;

    private CwPaintDecal GetEmitter()
    {
        // Created on first use as a child of this object, then reused for every dab. Each render
        // overwrites its fields, so any field a render leaves unset keeps the previous dab's
        // value.
        if (decalEmitter == null)
        {
            emitterObject = new GameObject("DecalEmitter");
            emitterObject.transform.SetParent(transform, false);
            decalEmitter = emitterObject.AddComponent<CwPaintDecal>();
        }

        return decalEmitter;
    }

    // ---------------------------------------------------------------
    // Scratch rig
    // ---------------------------------------------------------------

    private CwPaintableMeshTexture GetScratch(PaintManager pm, RenderTexture layerRT)
    {
        // Must match XDPaint's layer size.
        if (pm == null || layerRT == null) { return null; }

        // Rebuild if the layer was resized mid-stroke.
        if (scratchByPm.TryGetValue(pm, out CwPaintableMeshTexture cached) &&
            cached != null && cached.Activated)
        {
            RenderTexture cur = cached.Current;
            // Reuse only when the cached texture exists, is activated and matches the layer's
            // size. For example, a 1024×1024 scratch against a 2048×2048 layer falls through and
            // is rebuilt.
            if (cur != null && cur.width == layerRT.width && cur.height == layerRT.height)
            {
                return cached;
            }
        }
        // Removes any stale or mismatched entry, deactivating and destroying its component before
        // a new one is added.
        DisposeScratch(pm);

        GameObject go = pm.gameObject;
        if (go.GetComponent<Renderer>() == null)
        {
            Debug.LogWarning("[DecalBridge] PaintManager GameObject has no Renderer; cannot build CW rig.");
            return null;
        }

        CwPaintableMesh pMesh = go.GetComponent<CwPaintableMesh>();
        // A paintable mesh already on the GameObject is reused as it is; one created here
        // activates on first use and clones materials and textures.
        if (pMesh == null)
        {
            pMesh = go.AddComponent<CwPaintableMesh>();
            pMesh.Activation = CwPaintableMesh.ActivationType.OnFirstUse;
            pMesh.MaterialApplication = CwPaintableMesh.MaterialApplicationType.ClonerAndTextures;
        }

        meshes.Add(pMesh);

        // A new dummy texture is added on each build. It starts transparent with no undo, ignores
        // the material's existing texture, and copies the layer's width, height and format, with
        // point filtering and no mips.
        CwPaintableMeshTexture scratch = go.AddComponent<CwPaintableMeshTexture>();
        scratch.Slot = new CwSlot(pm.SubMesh, SlotTextureName(go, pm.SubMesh));
        scratch.IsDummy = true;
        scratch.UndoRedo = CwPaintableTexture.UndoRedoType.None;
        scratch.Existing = CwPaintableTexture.ExistingType.Ignore;
        scratch.Texture = null;
        scratch.Color = new Color(0f, 0f, 0f, 0f);
        scratch.Width = layerRT.width;
        scratch.Height = layerRT.height;
        scratch.Format = layerRT.format;
        scratch.MipMaps = CwPaintableTexture.MipType.ForceOff;
        scratch.Filter = CwPaintableTexture.FilterType.Point;

        // Order matters here: the mesh is activated before the scratch texture is registered with
        // it and activated.
        if (pMesh.IsActivated == false)
        {
            pMesh.Activate();
        }
        if (scratch.Activated == false)
        {
            pMesh.Register(scratch);
            scratch.Activate();
        }

        // Activation can still fail; the component is then destroyed and nothing is cached, so the
        // next call tries again.
        if (!scratch.Activated)
        {
            Debug.LogWarning("[DecalBridge] Scratch texture failed to activate (mesh not readable?).");
            Destroy(scratch);
            return null;
        }

        scratchByPm[pm] = scratch;
        rigBuildCount++;
        return scratch;
    }

    /// <summary>
    /// Returns "_BaseMap" only when the submesh's material has that property. It returns "_MainTex"
    /// for a missing renderer, material array or material, an out-of-range submesh, or a material
    /// without _BaseMap.
    /// </summary>
    private static string SlotTextureName(GameObject go, int subMesh)
    {
        Renderer rend = go != null ? go.GetComponent<Renderer>() : null;
        if (rend == null) { return "_MainTex"; }

        Material[] mats = rend.sharedMaterials;
        if (mats == null || subMesh < 0 || subMesh >= mats.Length) { return "_MainTex"; }

        Material mat = mats[subMesh];
        if (mat == null) { return "_MainTex"; }
        if (!mat.HasProperty("_BaseMap")) { return "_MainTex"; }
        return "_BaseMap";
    }

    // ---------------------------------------------------------------
    // Decal render
    // ---------------------------------------------------------------

    public RenderTexture RenderDecal(PaintManager pm, Vector3 worldPos, Quaternion rotation,
        DecalSettings s, RenderTexture layerRT, bool clearScratch)
    {
        // Returns null for missing inputs or when no scratch could be built; otherwise it returns
        // the scratch render texture after drawing.
        if (pm == null || s == null || layerRT == null) { return null; }

        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }

        // When false, the dab is drawn over whatever earlier calls left in the scratch texture.
        if (clearScratch)
        {
            ClearScratch(scratch.Current);
        }

        CwPaintDecal emitter = GetEmitter();

        // Smooth tips use the analytic disc driven by shader globals.
        bool analyticDisc = false;

        // There are three fill cases. A non-tiling pattern fills a separate shape. A brush texture
        // alone is the stamp. With neither, a white texture is used with the analytic disc, or a
        // generated soft disc. The analytic disc needs smoothDabTips on and no shape texture.
        if (s.patternTexture != null && !s.tiling)
        {
            // The pattern is the fill; the shape comes from s.texture, the default
            // disc, or the analytic disc.
            emitter.Texture = s.patternTexture;
            analyticDisc = smoothDabTips && s.texture == null;
            emitter.Shape = s.texture != null ? s.texture : (analyticDisc ? null : GetDefaultDecalTexture(s.edgeHardness));
            emitter.ShapeChannel = CwChannel.Alpha;
        }
        else if (s.texture != null)
        {
            emitter.Texture = s.texture;
            emitter.Shape = null;
        }
        else
        {
            analyticDisc = smoothDabTips;
            emitter.Texture = analyticDisc ? SmoothDabWhite() : GetDefaultDecalTexture(s.edgeHardness);
            emitter.Shape = null;
        }

        emitter.Color = s.color;

        // The override keeps its own RGB but multiplies its alpha by the settings alpha; override
        // alpha 0.5 with settings alpha 0.8 gives 0.4.
        if (useDabColorOverride)
        {
            Color c = dabColorOverride;
            c.a = dabColorOverride.a * s.color.a;
            emitter.Color = c;
        }
        // Pressure debug coloring needs an explicit pressure override, and it takes precedence
        // over both the settings color and the color override.
        if (pressureDebug && dabPressureOverride >= 0f)
        {
            Color dc = PressureDebugColor(Mathf.Clamp01(dabPressureOverride));
            dc.a = s.color.a;
            emitter.Color = dc;
        }

        emitter.Opacity = 1f;
        float discFraction = 1f;
        // With the analytic disc, the emitter keeps the full radius and the pressure factor
        // reaches the shader as the disc fraction. Otherwise the emitter radius itself shrinks:
        // radius 0.1 at factor 0.5 becomes 0.05.
        if (analyticDisc)
        {
            // Disc radius is applied by the analytic disc; the decal box keeps
            // the full radius.
            emitter.Radius = s.radius;
            discFraction = CurrentPressureRadiusFactor();
        }
        else
        {
            emitter.Radius = PressureScaledRadius(s.radius);
        }
        emitter.Hardness = DecalHardness(s.hardness);
        emitter.Wrapping = DecalWrapping(s.wrapping);
        emitter.NormalFront = s.normalFront;
        emitter.NormalBack = s.normalBack;
        emitter.NormalFade = s.normalFade;
        emitter.Angle = s.angle;
        // Runs after Radius is set, so DecalScale receives the final, possibly pressure-scaled
        // radius for the depth clamp.
        emitter.Scale = DecalScale(s.scale, emitter.Radius);
        emitter.TileTexture = s.tileTexture;
        // Max blending keeps the larger value per channel instead of alpha compositing, and it
        // also disables the shader's max-cover flag in BindSmoothDab.
        emitter.BlendMode = dabBlendMax
            ? CwBlendMode.Max(Vector4.one)
            : CwBlendMode.AlphaBlend(Vector4.one);
        emitter.Layers = ~0;
        emitter.TargetModel = null;
        // The scratch texture is the only explicit target, and automatic mask and depth-mask
        // lookup are turned off.
        emitter.TargetTexture = scratch;
        emitter.FindMask = false;
        emitter.FindDepthMask = false;

        // The shader globals, island mask and oblique box are set before the hit. The oblique flag
        // is cleared right after the hit, even on an exception. The island and smooth-dab globals
        // are released only after ExecuteCommands has run the queued commands.
        BindSmoothDab(analyticDisc, discFraction, s.edgeHardness);
        BindIsland(pm);
        BeginOblique();
        try
        {
            emitter.HandleHitPoint(false, 0, 1f, 0, worldPos, rotation);
        }
        finally
        {
            CwCommandDecal.ObliqueActive = false;
        }
        scratch.ExecuteCommands(true, true);
        UnbindIsland();
        UnbindSmoothDab();

        if (analyticDisc)
        {
            // Diagnostics run only for analytic-disc dabs, after the commands have drawn into the
            // scratch texture.
            ReportSmoothDab(scratch.Current, discFraction, s, emitter.Radius);
        }

        return scratch.Current;
    }

    /// 4×4 white texture; the disc shape comes from the smooth dab shader globals.
    private Texture2D SmoothDabWhite()
    {
        // Built once and then reused; its solid white fill leaves the dab's shape entirely to the
        // analytic disc.
        if (smoothDabWhite != null) { return smoothDabWhite; }

        smoothDabWhite = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        smoothDabWhite.name = "SmoothDabWhite";
        smoothDabWhite.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[16];
        for (int i = 0; i < px.Length; i++) { px[i] = new Color32(255, 255, 255, 255); }
        smoothDabWhite.SetPixels32(px);
        smoothDabWhite.Apply();
        return smoothDabWhite;
    }

    /// <summary>
    /// Runs only while diagnostics are on, the pointer is pressed and the interval has passed. It
    /// requests an asynchronous GPU readback of the scratch texture. It then logs the settings
    /// header with the count of texels whose alpha is non-zero and the highest alpha seen.
    /// </summary>
    private void ReportSmoothDab(RenderTexture rt, float discFraction, DecalSettings s, float boxRadius)
    {
        if (!smoothDabDiagnostics || rt == null) { return; }
        if (PointerInput.IsPressed() == false) { return; }
        if (Time.realtimeSinceStartup - lastSmoothDabDiagTime < smoothDabDiagnosticsInterval) { return; }
        lastSmoothDabDiagTime = Time.realtimeSinceStartup;

        // The header is captured now, so the late callback reports the settings of this dab rather
        // than later ones.
        string head =
            "[SmoothDab] rt=" + rt.width + "x" + rt.height +
            " fmt=" + rt.format +
            " k=" + discFraction.ToString("0.###") +
            " boxR=" + boxRadius.ToString("0.#####") +
            " edgeHard=" + s.edgeHardness.ToString("0.##") +
            " depthHard=" + s.hardness.ToString("0.##") +
            " wrap=" + s.wrapping.ToString("0.##") +
            " maxCover=" + (dabCoverageMax && !dabBlendMax ? 1 : 0) +
            " blendMax=" + (dabBlendMax ? 1 : 0) +
            " minTexels=" + dabMinTexels.ToString("0.##") +
            " pattern=" + (s.patternTexture != null ? 1 : 0);

        AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, (AsyncGPUReadbackRequest req) =>
        {
            if (req.hasError)
            {
                lastSmoothDabReport = head + " -> readback error";
                Debug.Log(lastSmoothDabReport);
                return;
            }

            NativeArray<Color32> data = req.GetData<Color32>(0);
            int covered = 0;
            byte maxA = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte a = data[i].a;
                if (a > 0) { covered++; }
                if (a > maxA) { maxA = a; }
            }

            lastSmoothDabReport =
                head +
                " -> scratch maxA=" + maxA +
                " covered=" + covered;
            Debug.Log(lastSmoothDabReport);
        });
    }

    /// <summary>
    /// Property IDs for the analytic disc globals; BindSmoothDab sets them and UnbindSmoothDab
    /// resets some of them.
    /// </summary>
    private static readonly int SmpDiscModeId = Shader.PropertyToID("_SmpDiscMode");
    private static readonly int SmpDiscRadiusId = Shader.PropertyToID("_SmpDiscRadius");
    private static readonly int SmpDiscHardnessId = Shader.PropertyToID("_SmpDiscHardness");
    private static readonly int SmpDiscMinTexelsId = Shader.PropertyToID("_SmpDiscMinTexels");
    private static readonly int SmpDiscMaxCoverId = Shader.PropertyToID("_SmpDiscMaxCover");

    private void BindSmoothDab(bool analyticDisc, float discFraction, float edgeHardness)
    {
        if (!analyticDisc)
        {
            UnbindSmoothDab();
            return;
        }

        Shader.SetGlobalFloat(SmpDiscModeId, 1f);
        // The fraction is clamped to 0.0001–1, so a factor of 0 still gives a radius of 0.0001.
        // The minimum texel width is held at 0.05 or more.
        Shader.SetGlobalFloat(SmpDiscRadiusId, Mathf.Clamp(discFraction, 0.0001f, 1f));
        Shader.SetGlobalFloat(SmpDiscHardnessId, Mathf.Clamp01(edgeHardness));
        Shader.SetGlobalFloat(SmpDiscMinTexelsId, Mathf.Max(0.05f, dabMinTexels));
        // Max coverage is on only when dabCoverageMax is set and dabBlendMax is not.
        Shader.SetGlobalFloat(SmpDiscMaxCoverId, dabCoverageMax && !dabBlendMax ? 1f : 0f);
    }

    /// <summary>
    /// Resets only the mode and max-cover flags; radius, hardness and min-texel globals keep their
    /// last values until the next BindSmoothDab.
    /// </summary>
    private void UnbindSmoothDab()
    {
        Shader.SetGlobalFloat(SmpDiscModeId, 0f);
        Shader.SetGlobalFloat(SmpDiscMaxCoverId, 0f);
    }

    /// Render one capsule segment mask as a single decal command into the
    /// scratch texture; angleDeg rotates the mask into the segment direction.
    public RenderTexture RenderCapsuleSegment(PaintManager pm, Vector3 worldPos, Quaternion rotation,
        Texture mask, float worldRadius, float angleDeg, Color color, DecalSettings s,
        RenderTexture layerRT, bool clearScratch)
    {
        // Unlike RenderDecal, the settings may be null here; only the manager, mask and layer are
        // required.
        if (pm == null || mask == null || layerRT == null) { return null; }

        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }

        if (clearScratch)
        {
            ClearScratch(scratch.Current);
        }

        CwPaintDecal emitter = GetEmitter();
        emitter.Texture = mask;
        emitter.Shape = null;
        emitter.Color = color;
        emitter.Opacity = 1f;
        emitter.Radius = worldRadius;
        // Depth hardness starts from 1 and goes through the same camera and depth-clamp rules.
        // worldRadius is used as given, with no pressure scaling.
        emitter.Hardness = DecalHardness(1f);
        emitter.Wrapping = DecalWrapping(s != null ? s.wrapping : 0f);
        // With null settings, the normal front, back and fade keep whatever the last dab left on
        // the shared emitter.
        if (s != null)
        {
            emitter.NormalFront = s.normalFront;
            emitter.NormalBack = s.normalBack;
            emitter.NormalFade = s.normalFade;
        }
        emitter.Angle = angleDeg;
        // The box starts at unit scale, so only its depth can be widened or clamped.
        emitter.Scale = DecalScale(Vector3.one, worldRadius);
        emitter.TileTexture = null;
        emitter.BlendMode = CwBlendMode.AlphaBlend(Vector4.one);
        emitter.Layers = ~0;
        emitter.TargetModel = null;
        emitter.TargetTexture = scratch;
        emitter.FindMask = false;
        emitter.FindDepthMask = false;

        // No smooth-dab globals are bound here; the mask texture supplies the whole shape, always
        // alpha-blended.
        BindIsland(pm);
        BeginOblique();
        try
        {
            emitter.HandleHitPoint(false, 0, 1f, 0, worldPos, rotation);
        }
        finally
        {
            CwCommandDecal.ObliqueActive = false;
        }
        scratch.ExecuteCommands(true, true);
        UnbindIsland();

        return scratch.Current;
    }

    // Scales the radius by the current pressure size factor.
    private float PressureScaledRadius(float radius)
    {
        return radius * CurrentPressureRadiusFactor();
    }

    /// Current analog size factor in 0…1 (override for diagnostics).
    public float CurrentPressureRadiusFactor()
    {
        // An override of zero or more is returned as is, even when pressure is disabled in the
        // settings.
        if (dabRadiusFactorOverride >= 0f) { return dabRadiusFactorOverride; }

        XDPaint.Tools.Settings projSettings = XDPaint.Utils.SingletonScriptableObject<XDPaint.Tools.Settings>.Instance;
        if (projSettings == null || projSettings.PressureEnabled == false)
        {
            return 1f;
        }

        // An explicit pressure override is clamped and bypasses the curve; otherwise the live dab
        // pressure goes through the pressure curve.
        float pressure = dabPressureOverride >= 0f
            ? Mathf.Clamp01(dabPressureOverride)
            : PointerInput.ApplyPressureCurve(PointerInput.DabPressure());

        return RadiusFactorForPressure(pressure);
    }

    /// <summary>
    /// Four-band ramp: black to blue over 0–0.25, blue to green, green to yellow, then yellow to
    /// red at 1. For example, 0.6 falls in the green–yellow band at t = (0.6−0.5)/0.25 = 0.4.
    /// </summary>
    public static Color PressureDebugColor(float p)
    {
        p = Mathf.Clamp01(p);
        if (p >= 0.75f) { return Color.Lerp(Color.yellow, Color.red, (p - 0.75f) / 0.25f); }
        if (p >= 0.5f) { return Color.Lerp(Color.green, Color.yellow, (p - 0.5f) / 0.25f); }
        if (p >= 0.25f) { return Color.Lerp(Color.blue, Color.green, (p - 0.25f) / 0.25f); }
        return Color.Lerp(Color.black, Color.blue, p / 0.25f);
    }

    /// <summary>
    /// Linear from pressureMinSizeFactor at 0 to 1 at full pressure; for smooth tips it is scaled
    /// further below floorFadePressure. With the defaults 0.03 and 0.2: p = 0.5 gives 0.515; p =
    /// 0.1 gives 0.127 × 0.5 = 0.0635; p = 0 gives 0.
    /// </summary>
    public float RadiusFactorForPressure(float p)
    {
        // With pressure disabled or no settings asset, the factor is 1 regardless of p.
        XDPaint.Tools.Settings projSettings = XDPaint.Utils.SingletonScriptableObject<XDPaint.Tools.Settings>.Instance;
        if (projSettings == null || projSettings.PressureEnabled == false)
        {
            return 1f;
        }
        p = Mathf.Clamp01(p);
        float factor = Mathf.Lerp(pressureMinSizeFactor, 1f, p);
        if (smoothDabTips && floorFadePressure > 0f && p < floorFadePressure)
        {
            factor *= p / floorFadePressure;
        }
        return factor;
    }

    /// Scratch texture for a pm/layer pair.
    public RenderTexture GetScratchTexture(PaintManager pm, RenderTexture layerRT, bool clear)
    {
        // Builds or reuses the rig exactly as the render methods do, and optionally clears it,
        // without drawing anything.
        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }
        if (clear) { ClearScratch(scratch.Current); }
        return scratch.Current;
    }

    /// <summary>
    /// -1 lies outside the clamped 0–1 range, so it can never match before the first disc is
    /// generated.
    /// </summary>
    private float defaultDiscHardness = -1f;
    private Texture2D defaultDecalTexture;

    /// Feather band width (fraction of the disc radius) for edge hardness.
    public static float DefaultDiscFeather(float edgeHardness)
    {
        // Hardness 0 feathers across the whole radius and hardness 1 gives the narrowest band;
        // input is clamped to 0–1 first.
        return Mathf.Lerp(1f, 0.01171875f, Mathf.Clamp01(edgeHardness));
    }

    private Texture2D GetDefaultDecalTexture(float edgeHardness)
    {
        edgeHardness = Mathf.Clamp01(edgeHardness);
        // Only one disc is cached, so a different hardness destroys it and regenerates the 256×256
        // texture.
        if (defaultDecalTexture != null && Mathf.Approximately(defaultDiscHardness, edgeHardness))
        {
            return defaultDecalTexture;
        }

        if (defaultDecalTexture != null)
        {
            Destroy(defaultDecalTexture);
        }

        const int size = 256;
        float center = size * 0.5f;
        float feather = DefaultDiscFeather(edgeHardness);
        // The band is in texels of the 128-texel radius, with a floor of half a texel. Hardness 0
        // gives 128, a linear fade from center to rim. Hardness 1 gives max(0.5, 1.5) = 1.5
        // texels.
        float band = Mathf.Max(0.5f, feather * center);

        defaultDecalTexture = new Texture2D(size, size, TextureFormat.ARGB32, false);
        defaultDecalTexture.wrapMode = TextureWrapMode.Clamp;
        defaultDecalTexture.name = "DecalDefaultDisc";

        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Sampling at texel centers keeps the disc symmetric. Alpha is 1 inside radius
                // center − band and reaches 0 at the rim; RGB stays white.
                float dx = x + 0.5f - center;
                float dy = y + 0.5f - center;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01((center - r) / band);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }

        defaultDecalTexture.SetPixels32(pixels);
        defaultDecalTexture.Apply();
        defaultDiscHardness = edgeHardness;
        return defaultDecalTexture;
    }

    /// <summary>
    /// Clears color only, to transparent black, and restores the previously active render target so
    /// later rendering is not redirected.
    /// </summary>
    private void ClearScratch(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
    }

    private void DisposeScratch(PaintManager pm)
    {
        // Deactivates before destroying, and drops the entry even when the stored component is
        // already gone.
        if (scratchByPm.TryGetValue(pm, out CwPaintableMeshTexture scratch))
        {
            if (scratch != null)
            {
                if (scratch.Activated) { scratch.Deactivate(); }
                Destroy(scratch);
            }
            scratchByPm.Remove(pm);
        }
    }

    /// <summary>
    /// Tears down every cached scratch texture, then every recorded paintable mesh, including
    /// meshes that were already on a GameObject before GetScratch reused them.
    /// </summary>
    public void DisposeAll()
    {
        foreach (KeyValuePair<PaintManager, CwPaintableMeshTexture> entry in scratchByPm)
        {
            CwPaintableMeshTexture scratch = entry.Value;
            if (scratch != null)
            {
                if (scratch.Activated) { scratch.Deactivate(); }
                Destroy(scratch);
            }
        }
        scratchByPm.Clear();

        foreach (CwPaintableMesh pm in meshes)
        {
            if (pm != null)
            {
                if (pm.IsActivated) { pm.Deactivate(); }
                Destroy(pm);
            }
        }
        meshes.Clear();
    }

    private void OnDestroy()
    {
        // Releases the rigs first, then the emitter child and the cached default disc.
        DisposeAll();
        if (emitterObject != null) { Destroy(emitterObject); }
        if (defaultDecalTexture != null) { Destroy(defaultDecalTexture); }
    }
}
