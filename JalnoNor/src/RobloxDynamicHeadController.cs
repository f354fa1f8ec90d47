// The project's Roblox dynamic head feature: loads a lone head model with a face guide layer for painting a face.
using UnityEngine;

/// <summary>
/// Builds the head from <see cref="headBuilder"/> and loads it as a model. On the next
/// paint-ready event it adds a face-guide layer and an empty paint layer; the head counts as
/// loaded until paint is cleared.
/// </summary>
public class RobloxDynamicHeadController : BuiltModelFeatureController
{
    public RobloxDynamicHeadBuilder headBuilder;
    public string faceGuideLayerName = "Face Guide";
    public Color faceLineColor = new Color(1f, 0.85f, 0.3f, 0.85f);

    public bool headLoaded;

    protected override string LogTag
    {
        get { return "[RobloxDynamicHead]"; }
    }

    protected override void SetLoaded(bool loaded)
    {
        headLoaded = loaded;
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
        LoadBuiltModel(root);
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

    protected override void SetupLoaded()
    {
        if (GetHeadSubmeshIndex() < 0)
        {
            Report("Dynamic head loaded but no Head submesh was recognized.", true);
            return;
        }
        headLoaded = true;
        if (layerManager != null)
        {
            SeedLayers(() =>
            {
                Texture2D guide = RobloxDynamicHeadBuilder.BuildFaceGuideTexture(GuideResolution, faceLineColor);
                layerManager.AddLayerWithTexture(faceGuideLayerName, guide, multiplyBlend: false);
                Destroy(guide);
            });
        }
        Report("Dynamic head ready - paint the face inside the guide.", false);
    }
}
