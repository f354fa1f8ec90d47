// The project's Roblox R15 avatar feature: builds the fifteen-part rig, loads it and seeds its guide layers.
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
public class RobloxR15AvatarController : BuiltModelFeatureController
{
    public SubmeshVisibilityController submeshVisibility;
    public RobloxR15RigBuilder rigBuilder;
    public RobloxR15Guide r15Guide;
    public RobloxR15AnimationBuilder animationBuilder;
    public RobloxDynamicHeadController dynamicHead;
    public bool addAnimations = true;
    public bool addGuideLayers = true;
    public string guideLayerName = "Template Guide";
    public string faceGuideLayerName = "Face Guide";

    public bool avatarLoaded;

    protected override string LogTag
    {
        get { return "[RobloxR15Avatar]"; }
    }

    protected override void SetLoaded(bool loaded)
    {
        avatarLoaded = loaded;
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
        LoadBuiltModel(rig);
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

    protected override void SetupLoaded()
    {
        if (!HasCoreParts())
        {
            Report("Roblox R15 avatar loaded but its head and torso submeshes were not recognized - export disabled.", true);
            return;
        }
        avatarLoaded = true;
        if (addGuideLayers && layerManager != null) SeedLayers(() => AddGuideLayers(GetPartSubmeshIndex(RobloxR15Map.Part.Head)));
        Report("Roblox R15 avatar ready - paint the body and face. Export with Roblox R15... next to Save.", false);
    }

    void AddGuideLayers(int head)
    {
        int resolution = GuideResolution;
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
}
