using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using XDPaint;
using XDPaint.Core.Layers;
using CW.Common;

/// <summary>
/// Top-level Roblox avatar feature. It builds the rig and loads it as a
/// model through AppManager. Once painting is ready it locks the head and
/// adds a template-guide layer and an empty paint layer above it.
///
/// A reopened project is recognised by its six part submeshes, and the clips
/// are attached to the restored rig.
/// </summary>
public class RobloxAvatarController : MonoBehaviour
{
    [Header("Dependencies")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public RobloxRigBuilder rigBuilder;
    public RobloxTemplateGuide templateGuide;
    public RobloxAnimationBuilder animationBuilder;

    [Header("Behaviour")]
    public bool lockHead = true;
    public bool addAnimations = true;
    public bool addGuideLayer = true;
    public bool validateTemplateOnBuild = true;
    public string guideLayerName = "Template Guide";
    public string paintLayerName = "Paint";

    [Tooltip("If > 0, overrides the paint resolution for this avatar and sizes the guide texture.")]
    public int forcedResolution = 1024;

    // True once the parts were found after a build or a restore. It is
    // cleared when paint is cleared.
    public bool avatarLoaded;

    /// <summary>
    /// Set only by OpenAvatar, so the next paint-ready event is known to be for this avatar.
    /// </summary>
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

    // Builds the rig, adds the clips and loads it as a model. The layer setup
    // follows on the next paint-ready event.
    public void OpenAvatar()
    {
        if (appManager == null || paintEngine == null || rigBuilder == null)
        {
            Report("Roblox avatar: not wired up (needs AppManager, PaintEngine and RobloxRigBuilder).", true);
            return;
        }

        if (validateTemplateOnBuild && templateGuide != null && !templateGuide.Validate())
        {
            Report("Roblox template map failed validation - see the console. Avatar not built.", true);
            return;
        }

        GameObject rig = rigBuilder.BuildRig();
        if (rig == null)
        {
            Report("Roblox avatar: the rig builder returned nothing.", true);
            return;
        }

        if (addAnimations && animationBuilder != null)
        {
            animationBuilder.AddAnimations(rig, rigBuilder);
        }

        // Set before loading so the paint-ready event raised by the load finds it.
        pendingSetup = true;
        avatarLoaded = false;
        // Paint resolution for this import.
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(rig, "");
    }

    // The submesh whose display name maps to the part; -1 if there is none.
    public int GetPartSubmeshIndex(RobloxTemplateMap.Part part)
    {
        if (paintEngine == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            // Positional submesh index, the same index used to fetch a paint manager.
            if (RobloxTemplateMap.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i)) == part)
            {
                return i;
            }
        }
        return -1;
    }

    // True between a successful build or restore and the next paint clear.
    public bool IsRobloxAvatarLoaded()
    {
        return avatarLoaded;
    }

    // The loaded model counts as an avatar only if all six parts are
    // recognised.
    public bool RestoreFromProject()
    {
        // Cleared first so any early return leaves the avatar marked as not loaded.
        avatarLoaded = false;
        if (paintEngine == null) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Head) < 0) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Torso) < 0) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.LeftArm) < 0) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.RightArm) < 0) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.LeftLeg) < 0) return false;
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.RightLeg) < 0) return false;

        avatarLoaded = true;
        if (addAnimations && animationBuilder != null)
        {
            AttachAnimationsToRestoredRig();
        }
        return true;
    }

    // The restored rig root is the torso's parent. Only parts sitting
    // directly under it get curves, addressed by their own names.
    public void AttachAnimationsToRestoredRig()
    {
        if (animationBuilder == null || rigBuilder == null || paintEngine == null) return;

        Transform torso = PartTransform(RobloxTemplateMap.Part.Torso);
        if (torso == null || torso.parent == null) return;

        GameObject root = torso.parent.gameObject;
        animationBuilder.AddAnimations(root, rigBuilder, part =>
        {
            Transform partTransform = PartTransform(part);
            // Parts not directly under the root get no curves, because the path is just the part's
            // own name.
            if (partTransform == null || partTransform.parent != root.transform) return null;
            return partTransform.name;
        });

        if (appManager != null && appManager.modelAnimation != null)
        {
            // Bind is called only after the clips are in place on this root.
            appManager.modelAnimation.Bind(root);
        }
    }

    public Transform PartTransform(RobloxTemplateMap.Part part)
    {
        int index = GetPartSubmeshIndex(part);
        if (index < 0) return null;
        PaintManager manager = paintEngine.GetPaintManagerByIndex(index);
        if (manager == null || manager.ObjectForPainting == null) return null;
        return manager.ObjectForPainting.transform;
    }

    public string DescribeSubmeshes()
    {
        if (paintEngine == null) return "(no PaintEngine)";
        int count = paintEngine.GetSubmeshCount();
        if (count == 0) return "(none)";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(i).Append(":").Append(paintEngine.GetSubmeshDisplayName(i));
        }
        return sb.ToString();
    }

    void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            // Not the import started by OpenAvatar.
            avatarLoaded = false;
            return;
        }
        pendingSetup = false;
        // Defer the layer setup one frame.
        StartCoroutine(RunSetupNextFrame());
    }

    IEnumerator RunSetupNextFrame()
    {
        // One frame's wait before the layer setup.
        yield return null;
        int head = GetPartSubmeshIndex(RobloxTemplateMap.Part.Head);

        // A missing torso stops the setup; the head alone is optional, and -1 simply skips the
        // lock and the head clear.
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Torso) < 0)
        {
            Report("Roblox avatar loaded but no Torso submesh was recognized - clothing export disabled. Submeshes seen: " + DescribeSubmeshes(), true);
            yield break;
        }

        avatarLoaded = true;

        if (lockHead && head >= 0 && submeshVisibility != null)
        {
            submeshVisibility.SetLocked(head, true);
        }

        if (addGuideLayer && layerManager != null)
        {
            // The seeded layers are not undo steps.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers(head);
            paintEngine.SetUndoRecordingEnabled(true);

            paintEngine.ClearUndoHistory();
        }

        Report("Roblox avatar ready - paint the body; the head is locked. Export with Roblox... next to Save.", false);
    }

    void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    void AddGuideAndPaintLayers(int headIndex)
    {
        Texture2D template = BuildGuideTexture();
        if (template != null)
        {
            // A negative result means the layer was not added; the head clear then has no layer to
            // act on.
            if (layerManager.AddLayerWithTexture(guideLayerName, template, multiplyBlend: false) < 0)
            {
                Report("Roblox template guide could not be added as a layer (the paint layers were not ready). The avatar is paintable but has no guide.", true);
            }
            else if (headIndex >= 0)
            {
                // The head keeps no guide.
                ClearLayerOnSubmesh(headIndex, guideLayerName);
            }
            // The texture is destroyed after the call that takes it.
            Destroy(template);
        }
        else
        {
            Report("Roblox template guide could not be generated - painting without a guide.", true);
        }

        // A 4x4 fully transparent texture for the empty paint layer.
        Texture2D paintArea = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        // A new Color32 array is all zeros, which is transparent black.
        Color32[] clear = new Color32[4 * 4];
        paintArea.SetPixels32(clear);
        paintArea.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, paintArea, multiplyBlend: false);
        Destroy(paintArea);
    }

    public Texture2D BuildGuideTexture()
    {
        if (templateGuide == null) return null;
        // The guide is 1024 pixels when no override is set.
        int resolution = forcedResolution > 0 ? forcedResolution : 1024;
        return templateGuide.BuildGuideTexture(resolution);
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
            // Only the first layer with this name is handled.
            if (target == null) break;
            // The active render texture is restored so later rendering is not sent to this layer.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }
        // Rendered even when no layer matched, which refreshes the submesh anyway.
        manager.Render();
    }

    // Every message goes to the console with a filterable prefix, and to the
    // status bar when there is one.
    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RobloxAvatar] " + message);
        else Debug.Log("[RobloxAvatar] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
