// The project's Roblox R15 avatar feature: builds the fifteen-part rig, loads it and seeds its guide layers.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Builds the R15 rig, adds its clips and loads it as a model through AppManager. On the next
/// paint-ready event it adds a template-guide layer (kept off the head), a face-guide layer
/// (kept only on the head) and an empty paint layer. The avatar counts as loaded once the
/// head and both torso parts are found among the submeshes.
/// </summary>
public class RobloxR15AvatarController : MonoBehaviour
{
    [Header("Dependencies")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public RobloxR15RigBuilder rigBuilder;
    public RobloxR15Guide r15Guide;
    public RobloxR15AnimationBuilder animationBuilder;
    public RobloxDynamicHeadController dynamicHead;

    [Header("Behaviour")]
    public bool addAnimations = true;
    public bool addGuideLayers = true;
    public string guideLayerName = "Template Guide";
    public string faceGuideLayerName = "Face Guide";
    public string paintLayerName = "Paint";
    public int forcedResolution = 1024;

    public bool avatarLoaded;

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

    public void OpenAvatar()
    {
        if (appManager == null || paintEngine == null || rigBuilder == null)
        {
            Report("Roblox R15 avatar: not wired up (needs AppManager, PaintEngine and RobloxR15RigBuilder).", true);
            return;
        }
        if (r15Guide != null && !r15Guide.Validate())
        {
            Report("Roblox R15 template failed validation - see the console. Avatar not built.", true);
            return;
        }
        GameObject rig = rigBuilder.BuildRig();
        if (rig == null)
        {
            Report("Roblox R15 avatar: the rig builder returned nothing.", true);
            return;
        }
        if (addAnimations && animationBuilder != null) animationBuilder.AddAnimations(rig, rigBuilder);
        // A dynamic head left armed by an earlier project would claim this avatar's head.
        if (dynamicHead != null) dynamicHead.headLoaded = false;
        pendingSetup = true;
        avatarLoaded = false;
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(rig, "");
    }

    public int GetPartSubmeshIndex(RobloxR15Map.Part part)
    {
        if (paintEngine == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (RobloxR15Map.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i)) == part) return i;
        }
        return -1;
    }

    public bool IsR15AvatarLoaded()
    {
        return avatarLoaded;
    }

    bool HasCoreParts()
    {
        return GetPartSubmeshIndex(RobloxR15Map.Part.Head) >= 0
            && GetPartSubmeshIndex(RobloxR15Map.Part.UpperTorso) >= 0
            && GetPartSubmeshIndex(RobloxR15Map.Part.LowerTorso) >= 0;
    }

    void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            avatarLoaded = false;
            return;
        }
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    IEnumerator RunSetupNextFrame()
    {
        yield return null;
        if (!HasCoreParts())
        {
            Report("Roblox R15 avatar loaded but its head and torso submeshes were not recognized - export disabled.", true);
            yield break;
        }
        avatarLoaded = true;
        if (addGuideLayers && layerManager != null)
        {
            paintEngine.SetUndoRecordingEnabled(false);
            AddLayers(GetPartSubmeshIndex(RobloxR15Map.Part.Head));
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }
        Report("Roblox R15 avatar ready - paint the body and face. Export with Roblox R15... next to Save.", false);
    }

    void AddLayers(int head)
    {
        int resolution = forcedResolution > 0 ? forcedResolution : 1024;
        int count = paintEngine.GetSubmeshCount();
        Texture2D body = r15Guide != null ? r15Guide.BuildGuideTexture(resolution) : null;
        if (body != null)
        {
            if (layerManager.AddLayerWithTexture(guideLayerName, body, multiplyBlend: false) >= 0 && head >= 0)
                ClearLayerOnSubmesh(head, guideLayerName);
            Destroy(body);
        }
        Texture2D face = r15Guide != null ? r15Guide.BuildFaceGuideTexture(resolution) : null;
        if (face != null)
        {
            if (layerManager.AddLayerWithTexture(faceGuideLayerName, face, multiplyBlend: false) >= 0)
            {
                for (int i = 0; i < count; i++)
                    if (i != head) ClearLayerOnSubmesh(i, faceGuideLayerName);
            }
            Destroy(face);
        }
        Texture2D paintArea = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        paintArea.SetPixels32(new Color32[16]);
        paintArea.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, paintArea, multiplyBlend: false);
        Destroy(paintArea);
    }

    void ClearLayerOnSubmesh(int positionalIndex, string layerName)
    {
        PaintManager manager = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (manager == null || manager.LayersController == null) return;
        IList<ILayer> layers = manager.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] == null || layers[i].Name != layerName) continue;
            RenderTexture target = layers[i].RenderTexture;
            if (target == null) break;
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }
        manager.Render();
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RobloxR15Avatar] " + message);
        else Debug.Log("[RobloxR15Avatar] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
