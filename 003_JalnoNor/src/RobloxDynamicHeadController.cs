// The project's Roblox dynamic head feature: loads a lone head model with a face guide layer for painting a face.
using System.Collections;
using UnityEngine;

/// <summary>
/// Builds the head from <see cref="headBuilder"/> and loads it as a model. On the next
/// paint-ready event it adds a face-guide layer and an empty paint layer; the head counts as
/// loaded until paint is cleared.
/// </summary>
public class RobloxDynamicHeadController : MonoBehaviour
{
    [Header("Dependencies")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public RobloxDynamicHeadBuilder headBuilder;

    [Header("Behaviour")]
    public string faceGuideLayerName = "Face Guide";
    public string paintLayerName = "Paint";
    public Color faceLineColor = new Color(1f, 0.85f, 0.3f, 0.85f);
    public int forcedResolution = 1024;

    public bool headLoaded;

    bool pendingSetup;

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

    public void OpenDynamicHead()
    {
        if (appManager == null || paintEngine == null || headBuilder == null)
        {
            Report("Dynamic head: not wired up (needs AppManager, PaintEngine and RobloxDynamicHeadBuilder).", true);
            return;
        }
        GameObject root = new GameObject("RobloxDynamicHead");
        GameObject head = headBuilder.BuildHeadObject(Vector3.zero);
        head.transform.SetParent(root.transform, false);
        pendingSetup = true;
        headLoaded = false;
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(root, "");
    }

    /// <summary>The submesh whose display name contains "head"; -1 when none does.</summary>
    public int GetHeadSubmeshIndex()
    {
        if (paintEngine == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            string n = paintEngine.GetSubmeshDisplayName(i);
            if (!string.IsNullOrEmpty(n) && n.ToLowerInvariant().Contains("head")) return i;
        }
        return -1;
    }

    public bool IsDynamicHeadLoaded()
    {
        return headLoaded;
    }

    void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            headLoaded = false;
            return;
        }
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    void HandlePaintCleared()
    {
        headLoaded = false;
    }

    IEnumerator RunSetupNextFrame()
    {
        yield return null;
        if (GetHeadSubmeshIndex() < 0)
        {
            Report("Dynamic head loaded but no Head submesh was recognized.", true);
            yield break;
        }
        headLoaded = true;
        if (layerManager != null)
        {
            paintEngine.SetUndoRecordingEnabled(false);
            int resolution = forcedResolution > 0 ? forcedResolution : 1024;
            Texture2D guide = RobloxDynamicHeadBuilder.BuildFaceGuideTexture(resolution, faceLineColor);
            layerManager.AddLayerWithTexture(faceGuideLayerName, guide, multiplyBlend: false);
            Destroy(guide);
            Texture2D paintArea = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            paintArea.SetPixels32(new Color32[16]);
            paintArea.Apply();
            layerManager.AddLayerWithTexture(paintLayerName, paintArea, multiplyBlend: false);
            Destroy(paintArea);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }
        Report("Dynamic head ready - paint the face inside the guide.", false);
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RobloxDynamicHead] " + message);
        else Debug.Log("[RobloxDynamicHead] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
