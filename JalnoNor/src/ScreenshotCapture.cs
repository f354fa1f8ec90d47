using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Exports the 3D viewport as a PNG - either as a file (dialog), straight into the chosen save target,
/// or to the system clipboard. Renders offscreen through the view camera into its own target texture,
/// cropping the projection to the captured region, and restores the camera afterwards.
///   Color / Transparent: the normal pipeline render.
///   Depth: the same view rendered on a black backdrop into a linear target.
/// </summary>
public class ScreenshotCapture : MonoBehaviour
{
    public enum Mode { Color, Depth }
    public enum Background { Background = 0, Color = 1, Transparent = 2 }
    public enum Delivery { Clipboard = 0, File = 1, Also = 2 }
    /// <summary>What gets rendered: the live viewport rect (Current), or a square, 4:3 or 3:4 frame
    /// fit around its center.</summary>
    public enum Aspect { Current = 0, Square = 1, Ratio4x3 = 2, Ratio3x4 = 3 }

    public Camera viewCamera;
    public UIDocument uiDocument;
    public AppManager appManager;
    public StatusBarController statusBar;
    public TextureExporter textureExporter;
    public TrialWatermark trialWatermark;
    public BrandFooterStamp brandFooter;
    public SymmetryPlaneOverlay symmetryPlaneOverlay;
    public WireframeOverlay wireframeOverlay;
    public GradientBackdropController gradientBackdrop;
    public UVSeamOverlay uvSeamOverlay;
    public NormalLinesOverlay normalLinesOverlay;
    public PaintingRigController paintingRig;
    public GhostCursor ghostCursor;
    public PaintMaskOverlay paintMaskOverlay;
    public SelectionPickOverlay selectionPickOverlay;
    public MultiverseHoverOverlay multiverseHoverOverlay;
    public GrooveFlowPreviewOverlay grooveFlowPreviewOverlay;
    public ReferenceMeshRenderer referenceMeshRenderer;
    public GhostMarkOverlay ghostMarkOverlay;
    public SmartDeleteController smartDelete;
    public QuickTextureCursorOverlay quickTextureCursorOverlay;
    public NanoBananaCursorOverlay nanoBananaCursorOverlay;
    public DiagnosisMeshOverlay diagnosisMeshOverlay;
    public SelectedSubmeshHighlight selectedSubmeshHighlight;
    public MeshGroupViewportHighlight meshGroupHighlight;
    public Renderer originGridRenderer;
    public DepthCaptureRig depthRig;
    public ModelImporter modelImporter;
    public AlbedoCaptureRig albedoRig;
    public ClayCaptureRig clayRig;

    public int imageWidth = 1024;
    public int maxImageSize = 8192;
    public Aspect aspectMode = Aspect.Current;
    public Background backgroundMode = Background.Background;
    public Mode captureMode = Mode.Color;
    /// <summary>Stamps the brand footer onto both halves of the Facebook 3D photo pair
    /// (name.png + name_depth.png).</summary>
    public bool brandFacebookExport = true;
    /// <summary>When on, a capture with post processing renders into a linear target; when off,
    /// into an sRGB one.</summary>
    public bool linearTargetWithPost;
    /// <summary>When on, a capture without post processing renders into an sRGB target; when off,
    /// into a linear one.</summary>
    public bool srgbTargetWithoutPost = true;
    public bool busy;
    /// <summary>Whether post processing is currently forced off on the live camera.</summary>
    public bool livePostSuppressed;
    bool livePostPrev;
    VisualElement viewportOverlay;
    bool groupHighlightPrev;
    bool gridRendererPrev;
    bool ghostCursorPrev;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (doc != null && doc.rootVisualElement != null)
        {
            viewportOverlay = doc.rootVisualElement.Q("viewport-overlay");
        }
    }

    /// <summary>
    /// This also runs when suppression was never turned on. SetLivePostSuppressed ignores an "off"
    /// call while not suppressed.
    /// </summary>
    void OnDestroy()
    {
        // Never leave the live camera's post processing forced off if capture UI disappears.
        SetLivePostSuppressed(false);
    }

    public bool HasViewport()
    {
        if (viewportOverlay == null)
        {
            return false;
        }

        var rect = viewportOverlay.contentRect;
        // contentRect width is NaN before the first layout pass, so that case counts as no
        // viewport.
        return !float.IsNaN(rect.width) && rect.width > 1f && rect.height > 1f;
    }

    /// <summary>The capture region in viewport-overlay panel pixels (Y down): the current view rect,
    /// or the aspect's frame fit around its center.</summary>
    public Rect RegionInOverlay()
    {
        if (!HasViewport())
        {
            return new Rect(0f, 0f, 0f, 0f);
        }

        var viewport = viewportOverlay.contentRect;
        if (aspectMode == Aspect.Current)
        {
            return new Rect(0f, 0f, viewport.width, viewport.height);
        }

        float ratio = AspectRatio(aspectMode);
        float height;
        float width;
        // If the viewport is wider than the target ratio, the frame is height-limited. Otherwise
        // it is width-limited. Example: an 1600x900 viewport with Square gives a 900x900 frame
        // centred at x 350.
        if (viewport.width / viewport.height > ratio)
        {
            height = viewport.height;
            width = height * ratio;
        }
        else
        {
            width = viewport.width;
            height = width / ratio;
        }
        return new Rect((viewport.width - width) * 0.5f, (viewport.height - height) * 0.5f, width, height);
    }

    /// <summary>Width over height of a fixed-aspect frame (1 for Square and Current).</summary>
    public static float AspectRatio(Aspect aspect)
    {
        switch (aspect)
        {
            case Aspect.Ratio4x3:
                return 4f / 3f;
            case Aspect.Ratio3x4:
                return 0.75f;
            default:
                return 1f;
        }
    }

    /// <summary>Render-output size implied by aspect + imageWidth: Square is the slider square; the
    /// other aspects follow the shape of the capture region.</summary>
    public Vector2Int OutputSize()
    {
        int side = Mathf.Clamp(imageWidth, 1, maxImageSize);
        if (aspectMode == Aspect.Square)
        {
            return new Vector2Int(side, side);
        }

        var region = RegionInOverlay();
        // Before layout the region is empty, so a square of the slider width is returned instead
        // of dividing by a zero height.
        if (region.width <= 0.5f || region.height <= 0.5f)
        {
            return new Vector2Int(side, side);
        }

        float aspectRatio = region.width / region.height;
        // Height follows the region shape at the clamped width. Example: side 1024 with a 4:3
        // region gives 768. The 0.0001 floor blocks a division by zero.
        int height = Mathf.Clamp(Mathf.RoundToInt(side / Mathf.Max(0.0001f, aspectRatio)), 1, maxImageSize);
        return new Vector2Int(side, height);
    }

    /// <summary>Forces post processing off on the live camera, remembering the previous setting,
    /// and gives it back when turned off again.</summary>
    public void SetLivePostSuppressed(bool on)
    {
        if (viewCamera == null)
        {
            return;
        }

        var additional = viewCamera.GetUniversalAdditionalCameraData();
        if (additional == null)
        {
            return;
        }

        // The guard makes repeated calls harmless. A second "on" would otherwise overwrite
        // livePostPrev with the already-forced false.
        if (on && !livePostSuppressed)
        {
            livePostPrev = additional.renderPostProcessing;
            additional.renderPostProcessing = false;
            livePostSuppressed = true;
        }
        else if (!on && livePostSuppressed)
        {
            additional.renderPostProcessing = livePostPrev;
            livePostSuppressed = false;
        }
    }

    /// <summary>The post setting a capture render should start from: the remembered live
    /// value while post is suppressed, otherwise the camera's current one.</summary>
    bool PostBaseline()
    {
        if (livePostSuppressed)
        {
            // While suppressed, the live camera reads false, so the remembered value stands for
            // what the user actually chose.
            return livePostPrev;
        }
        if (viewCamera == null)
        {
            return false;
        }
        var ad = viewCamera.GetUniversalAdditionalCameraData();
        return ad != null && ad.renderPostProcessing;
    }

    public SavedViewStore savedViewStore;

    /// <summary>Where the Also button writes; set after a Save... choice.</summary>
    public ScreenshotSaveTarget saveTarget;

    public bool bookmarkViewOnCapture = true;
    public int maxAutoViews = 12;
    public const string AutoViewPrefix = "Shot ";
    int autoViewCounter;

    /// <summary>Quiet capture bookmark: each shot saves a "Shot N" camera view, capped so only the
    /// newest few are kept. Views with other names are never touched by the cap.</summary>
    void AutoSaveView()
    {
        if (!bookmarkViewOnCapture || savedViewStore == null)
        {
            return;
        }

        // The counter is never reset, so names keep rising within a session. Views left from an
        // earlier session are still counted by the prefix match.
        autoViewCounter++;
        // A null result means the store saved nothing, so trimming is skipped.
        if (savedViewStore.SaveCurrent(AutoViewPrefix + autoViewCounter) == null)
        {
            return;
        }

        TrimAutoViews();
    }

    void TrimAutoViews()
    {
        if (savedViewStore == null || maxAutoViews < 1)
        {
            return;
        }
        int auto = 0;
        for (int i = 0; i < savedViewStore.views.Count; i++)
        {
            var candidate = savedViewStore.views[i];
            if (candidate != null && candidate.name != null && candidate.name.StartsWith(AutoViewPrefix))
            {
                auto++;
            }
        }
        // Oldest first (list keeps saved order), only the capture-made ones.
        int index = 0;
        // The index only advances past non-auto views. A delete shifts the list, so the same index
        // is checked again.
        while (index < savedViewStore.views.Count && auto > maxAutoViews)
        {
            var candidate = savedViewStore.views[index];
            if (candidate != null && candidate.name != null && candidate.name.StartsWith(AutoViewPrefix))
            {
                savedViewStore.Delete(candidate);
                auto--;
            }
            else
            {
                index++;
            }
        }
    }

    public void CaptureToFile()
    {
        if (busy)
        {
            return;
        }

        StartCoroutine(CaptureRoutine(Delivery.File));
    }

    public void CaptureToClipboard()
    {
        if (busy)
        {
            return;
        }

        StartCoroutine(CaptureRoutine(Delivery.Clipboard));
    }

    /// <summary>Render and write straight to the chosen Save target without a second dialog. A no-op
    /// (with a message) if no target was chosen yet.</summary>
    public void CaptureAlso()
    {
        if (busy)
        {
            return;
        }

        if (!CanCaptureAlso())
        {
            Report("Use Save... first - Also needs a folder to write into.");
            return;
        }

        StartCoroutine(CaptureRoutine(Delivery.Also));
    }

    /// <summary>Whether Also has somewhere real to write (drives the button's enabled state).</summary>
    public bool CanCaptureAlso()
    {
        return saveTarget != null && saveTarget.HasTarget();
    }

    /// <summary>
    /// Builds the Facebook 3D photo bundle: renders the view twice from the same camera - pass 1
    /// the color look (a square frame is bumped to 4:3; a transparent background becomes a solid
    /// color), pass 2 the depth map - and exports the pair as name.png + name_depth.png.
    /// </summary>
    public void CaptureFacebookPair()
    {
        if (busy)
        {
            return;
        }

        if (ModelObject() == null)
        {
            Report("Load a model first - a Facebook 3D photo needs a model to build the depth map.");
            return;
        }

        StartCoroutine(FacebookRoutine());
    }

    IEnumerator CaptureRoutine(Delivery delivery)
    {
        if (viewCamera == null || !HasViewport())
        {
            Report("Screenshot failed: no viewport to capture.");
            yield break;
        }

        busy = true;
        // Hide the editing overlays before the frame renders, restored afterwards.
        SetOverlaysHidden(true);

        // Wait one frame so the hidden overlays are really gone from the scene. The end-of-frame
        // wait then renders after this frame's rendering has finished.
        yield return null;
        yield return new WaitForEndOfFrame();

        Texture2D shot = null;
        try
        {
            shot = RenderNow();
        }
        finally
        {
            SetOverlaysHidden(false);
            busy = false;
        }

        if (shot == null)
        {
            Report("Screenshot failed: nothing was rendered.");
            yield break;
        }
        if (trialWatermark != null)
        {
            trialWatermark.ApplyIfTrial(shot);
        }

        if (delivery == Delivery.File)
        {
            SaveShot(shot);
        }
        else if (delivery == Delivery.Also)
        {
            SaveShotSilently(shot);
        }
        else
        {
            CopyShot(shot);
        }

        AutoSaveView();
        // The shot is owned here and destroyed after delivery and bookmarking. Delivery must not
        // keep a reference to it.
        Destroy(shot);
    }

    IEnumerator FacebookRoutine()
    {
        if (viewCamera == null || !HasViewport())
        {
            Report("Facebook export failed: no viewport to capture.");
            yield break;
        }
        if (textureExporter == null)
        {
            Report("Facebook export failed: no exporter.");
            yield break;
        }

        busy = true;
        var savedMode = captureMode;
        var savedBg = backgroundMode;
        var savedAspect = aspectMode;
        // Facebook 3D photos do not accept square photos, so a square frame is bumped to 4:3.
        bool bumpedSquare = aspectMode == Aspect.Square;
        SetOverlaysHidden(true);
        yield return null;
        yield return new WaitForEndOfFrame();

        Texture2D color = null;
        Texture2D depth = null;
        try
        {
            if (bumpedSquare)
            {
                aspectMode = Aspect.Ratio4x3;
            }
            captureMode = Mode.Color;
            if (backgroundMode == Background.Transparent)
            {
                backgroundMode = Background.Color;
            }
            // Both passes run in the same frame with the same camera, so the colour and depth
            // images line up pixel for pixel.
            color = RenderNow();
            captureMode = Mode.Depth;
            depth = RenderNow();
        }
        finally
        {
            // The user's mode, background and aspect are restored even if a pass throws, so the
            // temporary Facebook settings never leak.
            captureMode = savedMode;
            backgroundMode = savedBg;
            aspectMode = savedAspect;
            SetOverlaysHidden(false);
            busy = false;
        }

        if (color == null || depth == null)
        {
            // Only half of the pair rendered, so the surviving texture is freed here and nothing
            // is exported.
            if (color != null) { Destroy(color); }
            if (depth != null) { Destroy(depth); }
            Report("Facebook export failed: nothing was rendered.");
            yield break;
        }

        // Stamp both halves; a stamp on only one half makes the bar jump between color and depth,
        // so warn about it.
        if (brandFacebookExport && brandFooter != null)
        {
            bool stampedColor = brandFooter.StampFooter(color);
            bool stampedDepth = brandFooter.StampDepthBar(depth);
            if (stampedColor != stampedDepth)
            {
                Debug.LogWarning("[ScreenshotCapture] Brand footer stamped only half the Facebook pair (color=" + stampedColor + ", depth=" + stampedDepth + ") - the bar may move in the 3D viewer.");
            }
        }

        // Color first, depth second: Facebook reads name.png plus name_depth.png as a color/depth pair.
        var facebookTextures = new System.Collections.Generic.List<Texture2D> { color, depth };
        var facebookSuffixes = new System.Collections.Generic.List<string> { "", "_depth" };
        // The suffix list index matches the texture list: "" goes to colour and "_depth" goes to
        // depth.
        textureExporter.ExportNamedTexturesForcedFormat(facebookTextures, facebookSuffixes, FacebookBaseName(), false, TextureFileFormat.Png);
        if (bumpedSquare)
        {
            Report("Facebook export used a 4:3 frame (Facebook 3D does not accept square photos).");
        }
    }

    /// <summary>The Facebook 3D bundle's base name: "Mecha_3D" for a model named "Mecha".</summary>
    public string FacebookBaseName()
    {
        string baseName = appManager != null ? appManager.currentModelName : "";
        if (string.IsNullOrEmpty(baseName))
        {
            baseName = "JalnoNor";
        }
        return baseName + "_3D";
    }

    /// <summary>
    /// Renders the current viewport view offscreen (no UI, just the 3D scene) in the current mode
    /// and returns it as a Texture2D sized by OutputSize. null when there is nothing to render.
    /// The caller owns and must Destroy the result.
    /// </summary>
    public Texture2D RenderNow()
    {
        if (viewCamera == null || !RegionInScreen(out Rect rect))
        {
            return null;
        }
        if (rect.width < 1f || rect.height < 1f)
        {
            return null;
        }

        return RenderWithRegion(rect, OutputSize(), albedo: false, clay: false);
    }

    /// <summary>
    /// Renders a color view of the viewport, cropped around its center to the aspect of the requested
    /// width and height. Returns null when there is nothing to render.
    /// </summary>
    public Texture2D RenderViewportCentered(int width, int height)
    {
        if (viewCamera == null || width < 1 || height < 1)
        {
            return null;
        }

        // The fields are overwritten because RegionInScreen and RenderWithRegion read them. The
        // finally restores the caller's settings on every return path.
        Aspect savedAspect = aspectMode;
        Mode savedMode = captureMode;
        Background savedBackground = backgroundMode;
        try
        {
            aspectMode = Aspect.Current;
            captureMode = Mode.Color;
            backgroundMode = Background.Background;
            if (!RegionInScreen(out Rect view) || view.width < 1f || view.height < 1f)
            {
                return null;
            }
            float ratio = width / (float)height;
            float w;
            float h;
            if (view.width / view.height > ratio)
            {
                h = view.height;
                w = h * ratio;
            }
            else
            {
                w = view.width;
                h = w / ratio;
            }
            var crop = new Rect(view.x + ((view.width - w) * 0.5f), view.y + ((view.height - h) * 0.5f), w, h);
            // Each side is capped at maxImageSize separately, so a request over the cap can lose
            // its exact aspect.
            return RenderWithRegion(crop, new Vector2Int(Mathf.Min(width, maxImageSize), Mathf.Min(height, maxImageSize)), false, false);
        }
        finally
        {
            aspectMode = savedAspect;
            captureMode = savedMode;
            backgroundMode = savedBackground;
        }
    }

    /// <summary>Renders the whole viewport offscreen, keeping its aspect; longEdge bounds the longer
    /// side. Color only, no depth pass.</summary>
    public Texture2D RenderViewportForAnalysis(int longEdge, bool albedo)
    {
        if (viewCamera == null || !HasViewport())
        {
            return null;
        }

        Aspect savedAspect = aspectMode;
        Mode savedMode = captureMode;
        Background savedBackground = backgroundMode;
        try
        {
            aspectMode = Aspect.Current;
            captureMode = Mode.Color;
            // An albedo pass keeps an opaque background. A non-albedo pass clears to alpha 0,
            // which also turns post processing off.
            backgroundMode = albedo ? Background.Background : Background.Transparent;
            if (!RegionInScreen(out Rect region))
            {
                return null;
            }
            if (region.width < 1f || region.height < 1f)
            {
                return null;
            }
            // The long edge is never below 64. Example: a 1600x900 region with side 1024 gives
            // 1024x576.
            int side = Mathf.Clamp(longEdge, 64, maxImageSize);
            float a = region.width / Mathf.Max(1f, region.height);
            int w;
            int h;
            if (a >= 1f)
            {
                w = side;
                h = Mathf.Max(1, Mathf.RoundToInt(side / a));
            }
            else
            {
                h = side;
                w = Mathf.Max(1, Mathf.RoundToInt(side * a));
            }
            return RenderWithRegion(region, new Vector2Int(w, h), albedo, false);
        }
        finally
        {
            aspectMode = savedAspect;
            captureMode = savedMode;
            backgroundMode = savedBackground;
        }
    }

    /// <summary>A square offscreen render of an explicit screen rect (Unity screen space, Y up).</summary>
    public Texture2D RenderRegion(Rect regionScreen, int outputSize)
    {
        if (viewCamera == null)
        {
            return null;
        }
        if (regionScreen.width < 1f || regionScreen.height < 1f)
        {
            return null;
        }

        int size = Mathf.Clamp(outputSize, 1, maxImageSize);
        return RenderWithRegion(regionScreen, new Vector2Int(size, size), albedo: false, clay: false);
    }

    public Texture2D RenderRegionAlbedo(Rect regionScreen, int outputSize)
    {
        if (viewCamera == null)
        {
            return null;
        }
        if (regionScreen.width < 1f || regionScreen.height < 1f)
        {
            return null;
        }

        int size = Mathf.Clamp(outputSize, 1, maxImageSize);
        return RenderWithRegion(regionScreen, new Vector2Int(size, size), albedo: true, clay: false);
    }

    /// <summary>A square offscreen render of an explicit screen rect through the ClayCaptureRig,
    /// on a black backdrop. null without a clay rig or a loaded model.</summary>
    public Texture2D RenderRegionClay(Rect regionScreen, int outputSize)
    {
        if (viewCamera == null || clayRig == null || ModelObject() == null)
        {
            return null;
        }
        if (regionScreen.width < 1f || regionScreen.height < 1f)
        {
            return null;
        }

        int size = Mathf.Clamp(outputSize, 1, maxImageSize);
        return RenderWithRegion(regionScreen, new Vector2Int(size, size), albedo: false, clay: true);
    }

    /// <summary>
    /// The single pipeline render: renders the camera into its own target, crops the projection with
    /// CropMatrix, and reads the result back. Every capture path runs through here.
    /// </summary>
    Texture2D RenderWithRegion(Rect region, Vector2Int size, bool albedo, bool clay)
    {
        Rect camRect = viewCamera.pixelRect;
        if (camRect.width < 1f || camRect.height < 1f)
        {
            return null;
        }
        if (size.x < 1 || size.y < 1)
        {
            return null;
        }

        bool depthMode = captureMode == Mode.Depth;
        var additional = viewCamera.GetUniversalAdditionalCameraData();
        // Only a plain color capture on an opaque background keeps post processing.
        bool wantPost = !depthMode && !albedo && !clay && backgroundMode != Background.Transparent && PostBaseline();
        // Depth always uses a linear target, so the stored values are not sRGB-encoded on write.
        var readWrite = depthMode ? RenderTextureReadWrite.Linear : TargetReadWrite(wantPost);
        // 24 depth bits give the offscreen render its own depth buffer. Without it, geometry would
        // not sort in the capture.
        var rt = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32, readWrite);
        rt.name = "Screenshot";
        rt.Create();

        var savedRect = viewCamera.rect;
        var savedTarget = viewCamera.targetTexture;
        var savedClear = viewCamera.clearFlags;
        var savedBg = viewCamera.backgroundColor;
        bool savedHDR = viewCamera.allowHDR;
        bool savedPost = additional != null && additional.renderPostProcessing;
        var savedProjection = viewCamera.projectionMatrix;
        bool depthRigBound = false;
        bool albedoRigBound = false;
        bool clayRigBound = false;

        try
        {
            // The gradient backdrop stays out of depth, clay, solid-color and transparent shots.
            if (gradientBackdrop != null && (depthMode || clay || backgroundMode != Background.Background))
            {
                gradientBackdrop.SetCaptureHidden(true);
            }

            if (depthMode)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(0f, 0f, 0f, 1f);
                // Each rig is released only if Engage reported success, so a failed engage is
                // never disengaged.
                depthRigBound = depthRig != null && depthRig.Engage(viewCamera, ModelObject());
            }
            else if (clay)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(0f, 0f, 0f, 1f);
                clayRigBound = clayRig != null && clayRig.Engage(ModelObject());
            }
            else if (albedo)
            {
                albedoRigBound = albedoRig != null && albedoRig.Engage(ModelObject());
                // The alpha is forced to 1 so the albedo render comes out opaque, whatever alpha
                // the live background colour has.
                viewCamera.backgroundColor = new Color(savedBg.r, savedBg.g, savedBg.b, 1f);
            }
            else if (backgroundMode == Background.Transparent)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(savedBg.r, savedBg.g, savedBg.b, 0f);
            }
            else if (backgroundMode == Background.Color)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(savedBg.r, savedBg.g, savedBg.b, 1f);
            }
            else
            {
                viewCamera.backgroundColor = new Color(savedBg.r, savedBg.g, savedBg.b, 1f);
            }

            if (additional != null)
            {
                additional.renderPostProcessing = wantPost;
            }
            if (!wantPost)
            {
                // Without post there is no tonemapping stage, so the HDR buffer is turned off to
                // keep the result in the 8-bit range of ARGB32.
                viewCamera.allowHDR = false;
            }
            // With a partial viewport rect the camera would draw into only part of rt. Full rect
            // plus the crop matrix fills all of rt with just the region.
            viewCamera.rect = new Rect(0f, 0f, 1f, 1f);//we crop manually, so the camera buffer is the whole render
            viewCamera.targetTexture = rt;//our own read target - not the screen
            // The crop goes on the left, so it acts on clip coordinates after the camera's own
            // projection. The culling frustum follows the skewed matrix.
            viewCamera.projectionMatrix = CropMatrix(region, camRect) * savedProjection;//crop by skewing the projection
            viewCamera.Render();
        }
        catch (System.Exception error)
        {
            // A failed render frees rt here, because the read-back's finally, which would free it
            // otherwise, is never reached.
            Debug.LogError("[ScreenshotCapture] Render failed: " + error.Message);
            rt.Release();
            Destroy(rt);
            return null;
        }
        finally
        {
            if (depthRigBound && depthRig != null)
            {
                depthRig.Disengage();
            }
            if (albedoRigBound && albedoRig != null)
            {
                albedoRig.Disengage();
            }
            if (clayRigBound && clayRig != null)
            {
                clayRig.Disengage();
            }
            // ResetProjectionMatrix is used instead of reassigning savedProjection. This puts the
            // camera back on its automatic projection, so it tracks later aspect and FOV changes
            // instead of staying frozen.
            viewCamera.ResetProjectionMatrix();
            viewCamera.targetTexture = savedTarget;
            viewCamera.rect = savedRect;
            viewCamera.clearFlags = savedClear;
            viewCamera.backgroundColor = savedBg;
            viewCamera.allowHDR = savedHDR;
            if (additional != null)
            {
                additional.renderPostProcessing = savedPost;
            }
            if (gradientBackdrop != null)
            {
                gradientBackdrop.SetCaptureHidden(false);
            }
        }

        Texture2D shot = null;
        // ReadPixels reads from RenderTexture.active, so the active target is swapped in and the
        // prior one is always restored.
        var prior = RenderTexture.active;
        try
        {
            RenderTexture.active = rt;
            shot = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false);
            // The texture is sized exactly to rt, so the read covers the whole target from the
            // origin.
            shot.ReadPixels(new Rect(0, 0, size.x, size.y), 0, 0, false);
            shot.Apply(false);
        }
        catch (System.Exception error)
        {
            Debug.LogError("[ScreenshotCapture] Read-back failed: " + error.Message);
            if (shot != null)
            {
                Object.Destroy(shot);
            }
            shot = null;
        }
        finally
        {
            RenderTexture.active = prior;
            rt.Release();
            Object.Destroy(rt);
        }

        return shot;
    }

    GameObject ModelObject()
    {
        return modelImporter != null ? modelImporter.currentModel : null;
    }

    /// <summary>The render-target color space for a capture: linear in a gamma-space project;
    /// otherwise chosen by linearTargetWithPost / srgbTargetWithoutPost, depending on whether post
    /// processing runs.</summary>
    RenderTextureReadWrite TargetReadWrite(bool wantPost)
    {
        // In a gamma-space project the target is always linear, so the pipeline's output is stored
        // without an extra sRGB conversion.
        if (QualitySettings.activeColorSpace == ColorSpace.Gamma)
        {
            return RenderTextureReadWrite.Linear;
        }
        if (wantPost)
        {
            return linearTargetWithPost ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB;
        }
        return srgbTargetWithoutPost ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
    }

    /// <summary>Projects the capture region of the viewport overlay (panel pixel space, Y down) to screen
    /// pixels (Y up, matching camera.pixelRect). Returns false if the overlay isn't laid out yet.</summary>
    public bool RegionInScreen(out Rect region)
    {
        region = new Rect(0f, 0f, 0f, 0f);
        if (!HasViewport())
        {
            return false;
        }

        IPanel panel = viewportOverlay.panel;
        VisualElement root = panel != null ? panel.visualTree : null;
        if (root == null)
        {
            return false;
        }

        // worldBound places the overlay in panel space, and the root's worldBound tells how panel
        // space maps onto the screen.
        Rect rootRect = root.worldBound;
        Rect overlayRect = viewportOverlay.worldBound;
        if (float.IsNaN(rootRect.width) || rootRect.width <= 1f || rootRect.height <= 1f)
        {
            return false;
        }
        if (float.IsNaN(overlayRect.width) || overlayRect.width <= 1f || overlayRect.height <= 1f)
        {
            return false;
        }

        var r = RegionInOverlay();

        // Panel-local region -> screen, Y flipped (panel Y down -> screen Y up).
        float xPanel = overlayRect.xMin + r.xMin;
        float yPanel = overlayRect.yMin + r.yMin;
        // Panel pixels and screen pixels differ under UI scaling. Example: a 1280-wide panel root
        // on a 2560-pixel screen gives sx = 2.
        float sx = Screen.width / rootRect.width;
        float sy = Screen.height / rootRect.height;
        float left = (xPanel - rootRect.xMin) * sx;
        float width = r.width * sx;
        float height = r.height * sy;
        float top = (yPanel - rootRect.yMin) * sy;
        // Panel Y runs down and screen Y runs up. Example: screen 1000 high, region top 100 and
        // height 300 give screenY = 600.
        float screenY = Screen.height - top - height;

        region = new Rect(left, screenY, width, height);
        return true;
    }

    /// <summary>Builds an off-axis projection that magnifies exactly the requested rect (in Unity screen
    /// space, Y up) out of the camera's view. The returned matrix is multiplied onto
    /// camera.projectionMatrix for that render, shifting/scaling the frustum so only the crop
    /// lands in the output.</summary>
    public static Matrix4x4 CropMatrix(Rect region, Rect camRect)
    {
        // Map the region to 0..1 fractions of the camera rect. Example: camRect 0..1000 wide and
        // region x 250..750 give l = 0.25 and r = 0.75.
        float l = (region.xMin - camRect.xMin) / camRect.width;
        float r = (region.xMax - camRect.xMin) / camRect.width;
        float b = (region.yMin - camRect.yMin) / camRect.height;
        float t = (region.yMax - camRect.yMin) / camRect.height;

        // The scale is the inverse of the crop's share of the view. Half the width gives sx = 2,
        // so the crop fills clip space edge to edge. The 1e-5 floor keeps a degenerate rect from
        // dividing by zero.
        float sx = 1f / Mathf.Max(1e-5f, (r - l));
        float sy = 1f / Mathf.Max(1e-5f, (t - b));
        // This is the crop centre in clip space (-1..1), computed as l + r - 1. Example: l 0.25
        // and r 0.75 give ox = 0, so a centred crop has no shift. A crop at l 0.5 and r 1.0 gives
        // ox = 0.5.
        float ox = (l + r) - 1f;
        float oy = (b + t) - 1f;

        var m = Matrix4x4.identity;
        m.m00 = sx;
        // The shift is applied after scaling, so it is multiplied by sx. This moves the crop
        // centre onto clip-space 0.
        m.m03 = -sx * ox;
        m.m11 = sy;
        m.m13 = -sy * oy;
        return m;
    }

    // Hides the editing overlays during a shot and restores them after - they are edit aids, not part of
    // the model, so every render comes out clean.
    public void SetOverlaysHidden(bool hidden)
    {
        if (symmetryPlaneOverlay != null)
        {
            symmetryPlaneOverlay.SetCaptureHidden(hidden);
        }
        if (wireframeOverlay != null)
        {
            wireframeOverlay.SetCaptureHidden(hidden);
        }
        if (uvSeamOverlay != null)
        {
            uvSeamOverlay.SetCaptureHidden(hidden);
        }
        if (normalLinesOverlay != null)
        {
            normalLinesOverlay.SetCaptureHidden(hidden);
        }
        // The brush-size cursor reticle is an edit aid too.
        if (paintingRig != null && paintingRig.brushCursor != null)
        {
            paintingRig.brushCursor.SetCaptureHidden(hidden);
        }
        if (paintMaskOverlay != null)
        {
            paintMaskOverlay.SetCaptureHidden(hidden);
        }
        if (selectionPickOverlay != null)
        {
            selectionPickOverlay.SetCaptureHidden(hidden);
        }
        if (multiverseHoverOverlay != null)
        {
            multiverseHoverOverlay.SetCaptureHidden(hidden);
        }
        if (grooveFlowPreviewOverlay != null)
        {
            grooveFlowPreviewOverlay.SetCaptureHidden(hidden);
        }
        if (ghostMarkOverlay != null)
        {
            ghostMarkOverlay.SetCaptureHidden(hidden);
        }
        if (smartDelete != null)
        {
            smartDelete.SetCaptureHidden(hidden);
        }
        if (quickTextureCursorOverlay != null)
        {
            quickTextureCursorOverlay.SetCaptureHidden(hidden);
        }
        if (nanoBananaCursorOverlay != null)
        {
            nanoBananaCursorOverlay.SetCaptureHidden(hidden);
        }
        if (diagnosisMeshOverlay != null)
        {
            diagnosisMeshOverlay.SetCaptureHidden(hidden);
        }
        if (selectedSubmeshHighlight != null)
        {
            selectedSubmeshHighlight.SetCaptureHidden(hidden);
        }
        // Imported references stay visible in the viewport for alignment, but not in captures.
        if (referenceMeshRenderer != null)
        {
            referenceMeshRenderer.SetCaptureHidden(hidden);
        }
        if (ghostCursor != null)
        {
            if (hidden)
            {
                // Each toggled component's prior state is stored when hiding, so the show call
                // restores it instead of forcing it on. The calls must come in hide-then-show
                // pairs.
                ghostCursorPrev = ghostCursor.enabled;
                ghostCursor.enabled = false;
            }
            else
            {
                ghostCursor.enabled = ghostCursorPrev;
            }
        }
        if (meshGroupHighlight != null)
        {
            if (hidden)
            {
                groupHighlightPrev = meshGroupHighlight.highlightActive;
                meshGroupHighlight.highlightActive = false;
            }
            else
            {
                meshGroupHighlight.highlightActive = groupHighlightPrev;
            }
        }
        if (originGridRenderer != null)
        {
            if (hidden)
            {
                gridRendererPrev = originGridRenderer.enabled;
                originGridRenderer.enabled = false;
            }
            else
            {
                originGridRenderer.enabled = gridRendererPrev;
            }
        }
    }

    // Delivers the rendered shot through the exporter's save dialog.
    void SaveShot(Texture2D shot)
    {
        if (textureExporter == null)
        {
            Report("Screenshot failed: no exporter.");
            return;
        }

        // The export path is recorded only when the dialog export succeeds. A cancelled dialog
        // leaves the Also target unchanged.
        if (textureExporter.ExportSingleTexture(shot, DefaultFileName(), "", "Save Screenshot", true))
        {
            // Remember where it was written so Also can write there later.
            if (saveTarget != null)
            {
                saveTarget.RecordSavedPath(textureExporter.lastExportPath);
            }
        }
    }

    /// <summary>Writes the shot to the next path of the chosen save target, without the dialog.</summary>
    void SaveShotSilently(Texture2D shot)
    {
        if (textureExporter == null)
        {
            Report("Screenshot failed: no exporter.");
            return;
        }

        if (saveTarget == null || !saveTarget.HasTarget())
        {
            Report("Use Save... first - Also needs a folder to write into.");
            return;
        }

        // NextPath is given the sanitised model name. An empty result is reported instead of
        // writing.
        string path = saveTarget.NextPath(ModelBaseName());
        if (string.IsNullOrEmpty(path))
        {
            Report("Also failed: could not build a filename.");
            return;
        }

        textureExporter.WriteTextureToPath(shot, path);
    }

    /// <summary>The loaded model's filesystem-safe base name (e.g. "Mecha" for Mecha.glb). Falls
    /// back to "JalnoNor" when no model name is set.</summary>
    public string ModelBaseName()
    {
        string baseName = appManager != null ? appManager.currentModelName : "";
        if (string.IsNullOrEmpty(baseName))
        {
            baseName = "JalnoNor";
        }

        // Every character invalid in a file name becomes '_'. Example: "A/B" becomes "A_B".
        foreach (char ch in Path.GetInvalidFileNameChars())
        {
            baseName = baseName.Replace(ch, '_');
        }
        return baseName;
    }

    // Delivers the rendered shot to the OS clipboard as an image through CWClipboardBridge.
    void CopyShot(Texture2D shot)
    {
        if (CWClipboardBridge.TrySetImage(shot))
        {
            Report("Screenshot copied to the clipboard (" + shot.width + " x " + shot.height + ").");
            return;
        }

        Report("Copy failed (native clipboard plugin missing?).");
    }

    public string DefaultFileName()
    {
        // The timestamp has one-second resolution, so two saves within a second suggest the same
        // name.
        return ModelBaseName() + "_Shot_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
    }

    void Report(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
        else
        {
            Debug.Log("[ScreenshotCapture] " + message);
        }
    }
}
