using UnityEngine;

/// <summary>
/// Base of the generated-asset starters (planet, fabric, roller, panorama, trim sheet). A
/// subclass builds the surface and its guide picture; this class loads the surface as the
/// model at the starter's resolution, and once painting is ready puts the guide into a layer
/// (its own layer under a paint layer when addGuideLayer is set) and reports.
/// </summary>
public abstract class AssetStarterController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    /// <summary>The prompt asked before the surface is built when askResolution is set and nothing is forced.</summary>
    public ResolutionChoiceDialogController resolutionDialog;

    public string guideLayerName = "Guide";
    public string paintLayerName = "Paint";
    public bool addGuideLayer;
    /// <summary>Paint resolution forced on the surface; 0 uses the app's own choice.</summary>
    public int forcedResolution;
    /// <summary>Whether the resolution dialog may open when no resolution is forced.</summary>
    public bool askResolution = true;
    public string readyMessage = "Ready to paint.";

    /// <summary>True once a surface this starter built is loaded and set up.</summary>
    public bool loaded;
    public string lastMessage = "";
    public bool lastWasError;

    private bool pending;
    private GameObject built;

    /// <summary>Builds the object to paint; null when it cannot be built.</summary>
    public abstract GameObject BuildSurface();

    /// <summary>The picture the first layer starts from, at size x size; null leaves it blank.</summary>
    public virtual Texture2D BuildGuideTexture(int size)
    {
        return null;
    }

    /// <summary>Runs after the surface is loaded and its layers are set up.</summary>
    protected virtual void OnSurfaceReady()
    {
    }

    protected virtual void Start()
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
        if (paintEngine == null) paintEngine = appManager != null && appManager.paintEngine != null
            ? appManager.paintEngine : FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (paintEngine != null) paintEngine.OnPaintReady += HandlePaintReady;
    }

    protected virtual void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
    }

    /// <summary>Builds the surface and loads it; the layers follow when painting is ready.</summary>
    public void RunStarter()
    {
        if (appManager == null || paintEngine == null)
        {
            Start();
            if (appManager == null || paintEngine == null)
            {
                Report(GetType().Name + ": not wired (needs an AppManager and a PaintEngine).", true);
                return;
            }
        }
        if (forcedResolution <= 0 && askResolution && resolutionDialog != null)
        {
            appManager.askResolutionOnNextLoad = false;
            resolutionDialog.ShowForFreshCanvas(0, px =>
            {
                paintEngine.paintResolutionOverride = px;
                BuildAndLoad();
            });
            return;
        }
        if (forcedResolution > 0)
        {
            paintEngine.paintResolutionOverride = forcedResolution;
            appManager.askResolutionOnNextLoad = false;
        }
        else
        {
            // No forced size: an earlier override is dropped, so the surface keeps its own size.
            paintEngine.paintResolutionOverride = 0;
            appManager.askResolutionOnNextLoad = askResolution;
        }
        BuildAndLoad();
    }

    void BuildAndLoad()
    {
        GameObject surface = BuildSurface();
        if (surface == null)
        {
            Report(GetType().Name + ": the surface could not be built.", true);
            return;
        }
        loaded = false;
        pending = true;
        built = surface;
        // Subscribed again so the starter's layers are set up after LayerManager's first stack.
        paintEngine.OnPaintReady -= HandlePaintReady;
        paintEngine.OnPaintReady += HandlePaintReady;
        appManager.LoadRebuiltModel(surface, null);
    }

    void HandlePaintReady()
    {
        if (!pending)
        {
            // Another model became paintable: this starter's surface is no longer the one shown.
            if (appManager == null || appManager.modelImporter == null || appManager.modelImporter.currentModel != built) loaded = false;
            return;
        }
        pending = false;
        SetUpLayers();
        loaded = true;
        lastWasError = false;
        OnSurfaceReady();
        if (!lastWasError) Report(readyMessage, false);
    }

    void SetUpLayers()
    {
        if (layerManager == null || !layerManager.HasLayers()) return;
        Vector2Int res = paintEngine.GetSubmeshCount() > 0 ? paintEngine.GetSubmeshResolution(0) : new Vector2Int(1024, 1024);
        Texture2D guide = BuildGuideTexture(Mathf.Max(res.x, res.y));
        // LayerManager's first stack (base, Layer 1) gives way to the starter's: the paint layer
        // alone, or the guide under the paint layer.
        while (layerManager.GetLayerCount() > (addGuideLayer ? 2 : 1) && layerManager.CanRemoveLayer())
            layerManager.RemoveLayer(layerManager.GetLayerCount() - 1);
        layerManager.RenameLayer(0, addGuideLayer ? guideLayerName : paintLayerName);
        if (guide != null)
        {
            layerManager.OverwriteLayerWithImage(0, guide);
            Destroy(guide);
        }
        if (addGuideLayer)
        {
            if (layerManager.GetLayerCount() < 2) layerManager.AddLayer();
            int top = layerManager.GetLayerCount() - 1;
            layerManager.RenameLayer(top, paintLayerName);
            layerManager.SetActiveLayer(top);
        }
    }

    /// <summary>Shows a message on the status bar and in the log.</summary>
    protected void Report(string message, bool error)
    {
        lastMessage = message ?? "";
        lastWasError = error;
        if (statusBar != null) statusBar.SetStatus(lastMessage);
        if (error) Debug.LogWarning("[" + GetType().Name + "] " + lastMessage);
        else Debug.Log("[" + GetType().Name + "] " + lastMessage);
    }
}
