using System;
using JalnoNor.SpherePainter;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// 2D editing mode for a flat image document. Makes blank canvases and hands them to the
/// app as an image plane. When the paint engine reports the plane ready, the mode switches
/// on: the flat view is applied, Space becomes the navigation modifier, and the orbit camera
/// goes orthographic, looking straight at the plane and fitted to it.
/// </summary>
public class Flat2DDocument : MonoBehaviour
{
    public static Flat2DDocument Instance;

    [Header("References")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public ModelImporter modelImporter;
    public PanoramaFlatView flatView;

    public bool active;
    public bool pendingEnter;
    public int docWidth;
    public int docHeight;
    public bool useUnlitMaterial = true;
    public float fitMargin = 0.06f;
    public string docName = "";
    public string lastReport = "";
    public float minOrthoSize2D = 0.0005f;

    private bool savedOrtho;
    private float savedMinOrtho;

    public static bool Active
    {
        get { return Instance != null && Instance.active; }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        Unsubscribe();
    }

    private void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void Unsubscribe()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    /// <summary>Largest canvas side this graphics card allows, kept within 256..8192.</summary>
    public static int MaxSide()
    {
        // Canvases are capped at 8192 even where the card allows more, and the floor of 256
        // applies even when the reported size is smaller.
        return Mathf.Clamp(SystemInfo.maxTextureSize, 256, 8192);
    }

    /// <summary>
    /// Makes a blank canvas filled with the background color and loads it as the image
    /// plane; 2D mode switches on once the paint engine is ready. Returns an error message,
    /// or null on success.
    /// </summary>
    public string NewDocument(int width, int height, Color background, string name)
    {
        int maxSide = MaxSide();
        if (width < 1 || height < 1) return "Width and height must be at least 1 pixel.";
        // The size is checked before any allocation. The Texture2D constructor can still throw,
        // for example on out-of-memory, and that is caught below.
        if (width > maxSide || height > maxSide) return "This graphics card's largest canvas side is " + maxSide + " px.";
        if (appManager == null) return "2D documents are not wired up.";

        Texture2D tex;
        try
        {
            tex = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
        }
        catch (Exception e)
        {
            return "Could not make a " + width + " x " + height + " canvas: " + e.Message;
        }
        Color32 fill = background;
        // Every pixel is written straight into the texture's own buffer. Apply then uploads it
        // without mipmaps, matching the mip-less texture.
        NativeArray<Color32> pixels = tex.GetPixelData<Color32>(0);
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = fill;
        }
        tex.Apply(false, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.name = string.IsNullOrEmpty(name) ? "Document " + width + "x" + height : name;

        docWidth = width;
        docHeight = height;
        docName = tex.name;
        // The mode does not switch on here. The engine loads the plane asynchronously, and
        // HandlePaintReady enters only when this flag is set, so other paint-ready events are
        // ignored.
        pendingEnter = true;
        Debug.Log("[Flat2DDocument] New document " + width + "x" + height + " (" + tex.name + ")");
        appManager.LoadImagePlane(tex, tex.name, null, maxSide, useUnlitMaterial);
        return null;
    }

    private void HandlePaintReady()
    {
        // The flag is cleared first, so a second ready event for the same document does not enter
        // twice.
        if (!pendingEnter) return;
        pendingEnter = false;
        Enter();
    }

    private void HandlePaintCleared()
    {
        if (active) Exit();
    }

    /// <summary>
    /// impure: apply the flat view and move the camera to an orthographic view over the
    /// document, saving the camera state that Exit restores.
    /// </summary>
    public void Enter()
    {
        if (active) return;
        // Setting active first keeps Enter from running twice. It also lets FitToView and the
        // camera hooks see 2D mode as on.
        active = true;

        if (flatView == null)
        {
            flatView = FindAnyObjectByType<PanoramaFlatView>();
        }
        if (flatView == null)
        {
            flatView = gameObject.AddComponent<PanoramaFlatView>();
            flatView.paintEngine = paintEngine;
        }
        if (flatView != null)
        {
            flatView.Apply();
        }

        PointerInput.spaceIsNavModifier = true;

        if (orbitCamera != null)
        {
            // This is saved once per entry because the early return keeps a second Enter from
            // overwriting it. Exit relies on this to restore the projection.
            savedOrtho = orbitCamera.orthographic;
            savedMinOrtho = orbitCamera.minOrthoSize;
            // The lower bound on ortho size is only ever lowered, so a small document can be
            // zoomed far in. Exit restores the saved bound.
            orbitCamera.minOrthoSize = Mathf.Min(savedMinOrtho, minOrthoSize2D);
            orbitCamera.flat2DMode = true;
            orbitCamera.flat2DFrameHandler = FitToView;
            orbitCamera.SetProjection(true);
            orbitCamera.SetYawPitch(180f, 0f);
        }

        FitToView();
        lastReport = "[Flat2DDocument] 2D mode ON: " + docWidth + "x" + docHeight;
        Debug.Log(lastReport);
    }

    /// <summary>
    /// impure: restore the camera's projection state and the view the flat view replaced.
    /// </summary>
    public void Exit()
    {
        if (!active) return;
        active = false;
        PointerInput.spaceIsNavModifier = false;

        if (orbitCamera != null)
        {
            orbitCamera.flat2DMode = false;
            orbitCamera.minOrthoSize = savedMinOrtho;
            // The handler is cleared only if it is still ours, so one that another owner set in
            // the meantime is kept.
            if (orbitCamera.flat2DFrameHandler == (Action)FitToView)
            {
                orbitCamera.flat2DFrameHandler = null;
            }
            orbitCamera.SetProjection(savedOrtho);
        }

        if (flatView != null)
        {
            flatView.Restore();
        }

        Debug.Log("[Flat2DDocument] 2D mode OFF");
    }

    /// <summary>World bounds of every renderer under the current model.</summary>
    public bool TryGetPlaneBounds(out Bounds bounds)
    {
        bounds = default;
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return false;
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return false;
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        return true;
    }

    /// <summary>impure: frame the whole plane in the view, with a small margin.</summary>
    public void FitToView()
    {
        if (orbitCamera == null) return;
        if (!TryGetPlaneBounds(out Bounds bounds)) return;
        Camera cam = orbitCamera.GetComponent<Camera>();
        if (cam == null) return;
        // A zero or near-zero aspect, for example from a collapsed viewport, falls back to 1 so
        // there is no division by zero.
        float aspect = cam.aspect > 0.01f ? cam.aspect : 1f;
        // The half-height is chosen so that both axes fit. For example, extents of 2 by 1 with
        // aspect 1.6 give max(1, 1.25) = 1.25, and with fitMargin 0.06 the ortho size is 1.325.
        float halfHeight = Mathf.Max(bounds.extents.y, bounds.extents.x / aspect);
        orbitCamera.SetYawPitch(180f, 0f);
        orbitCamera.CenterPanOn(bounds.center);
        orbitCamera.SetOrthoSize(halfHeight * (1f + fitMargin));
    }

    /// <summary>impure: zoom so that one document pixel covers one screen pixel.</summary>
    public void ActualPixels()
    {
        if (orbitCamera == null || docHeight <= 0) return;
        if (!TryGetPlaneBounds(out Bounds bounds)) return;
        Camera cam = orbitCamera.GetComponent<Camera>();
        if (cam == null) return;
        // The plane's world height divided by the document height gives world units per document
        // pixel. Half the screen height in pixels times that gives the ortho size, so one document
        // pixel covers one screen pixel.
        float unitsPerPixel = bounds.size.y / docHeight;
        orbitCamera.SetOrthoSize(cam.pixelHeight * 0.5f * unitsPerPixel);
    }
}
