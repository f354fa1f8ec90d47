// The project's base for features that build a model, load it and seed its layers once painting is ready.
using System.Collections;
using UnityEngine;

/// <summary>
/// LoadBuiltModel loads a model built in code at forcedResolution; the next paint-ready event
/// then runs SetupLoaded a frame later. Any other paint-ready event, or a paint clear, marks the
/// feature not loaded.
/// </summary>
public abstract class BuiltModelFeatureController : MonoBehaviour
{
    [Header("Dependencies")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    [Header("Behaviour")]
    public string paintLayerName = "Paint";
    public int forcedResolution = 1024;

    bool pendingSetup;

    protected abstract string LogTag { get; }

    protected abstract void SetLoaded(bool loaded);

    /// <summary>Runs a frame after the paint-ready event that followed LoadBuiltModel.</summary>
    protected abstract void SetupLoaded();

    protected int GuideResolution
    {
        get { return forcedResolution > 0 ? forcedResolution : 1024; }
    }

    void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    protected void LoadBuiltModel(GameObject root)
    {
        pendingSetup = true;
        SetLoaded(false);
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(root, "");
    }

    /// <summary>Adds the guide layers, then an empty paint layer, none of it undoable.</summary>
    protected void SeedLayers(System.Action addGuides)
    {
        paintEngine.SetUndoRecordingEnabled(false);
        addGuides();
        Texture2D paintArea = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        paintArea.SetPixels32(new Color32[16]);
        paintArea.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, paintArea, multiplyBlend: false);
        Destroy(paintArea);
        paintEngine.SetUndoRecordingEnabled(true);
        paintEngine.ClearUndoHistory();
    }

    void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            SetLoaded(false);
            return;
        }
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    void HandlePaintCleared()
    {
        SetLoaded(false);
    }

    IEnumerator RunSetupNextFrame()
    {
        yield return null;
        SetupLoaded();
    }

    protected void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning(LogTag + " " + message);
        else Debug.Log(LogTag + " " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
