using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using UnityEngine;

/// <summary>
/// Loads animation clips from a separate file (FBX, glTF, DAE...) onto the rigged model: the
/// file is read with its own hierarchy kept hidden, its clips are handed to the model's
/// animation controller and sampled against that hierarchy.
/// </summary>
public class AnimationFileLoader : MonoBehaviour
{
    public ModelAnimationController modelAnimation;
    public ModelImporter modelImporter;

    public static readonly string[] Extensions = { "fbx", "glb", "gltf", "dae", "bvh" };

    public event Action<AnimationLoadReport> OnAnimationLoaded;
    public event Action<string> OnAnimationError;

    public bool isLoading;
    public AnimationLoadReport lastReport;
    /// <summary>Hidden roots of loaded animation files; their clips sample against them.</summary>
    private readonly List<GameObject> sources = new List<GameObject>();

    /// <summary>Clips can be loaded only onto a model with a rig, and one load at a time.</summary>
    public bool CanLoad()
    {
        ResolveRefs();
        return !isLoading && modelAnimation != null && modelAnimation.hasRig;
    }

    public void OpenFileDialog()
    {
        if (!CanLoad())
        {
            Fail("Load a rigged model first, then add animations to it.");
            return;
        }
        var items = NativeDialogs.OpenFilePanel("Load Animation", "",
            new[] { new TriLibCore.SFB.ExtensionFilter("Animation Files", Extensions) }, false);
        if (items == null || items.Count == 0 || items[0] == null || string.IsNullOrEmpty(items[0].Name)) return;
        LoadFile(items[0].Name);
    }

    public void LoadFile(string path)
    {
        ResolveRefs();
        if (modelAnimation == null)
        {
            Fail("No model animation controller is present.");
            return;
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Fail("The animation file was not found: " + path);
            return;
        }
        isLoading = true;
        var options = AssetLoader.CreateDefaultLoaderOptions();
        options.AnimationType = TriLibCore.General.AnimationType.Legacy;
        AssetLoader.LoadModelFromFile(path,
            ctx => Finish(path, ctx != null ? ctx.RootGameObject : null),
            null, null,
            err =>
            {
                isLoading = false;
                Fail("The animation file could not be read: " + (err != null ? err.ToString() : "unknown error"));
            },
            null, options);
    }

    void Finish(string path, GameObject root)
    {
        isLoading = false;
        if (root == null)
        {
            Fail("The animation file held nothing to load.");
            return;
        }
        List<AnimationClip> clips = new List<AnimationClip>();
        foreach (Animation anim in root.GetComponentsInChildren<Animation>(true))
        {
            anim.enabled = false;
            foreach (AnimationState s in anim)
            {
                if (s != null && s.clip != null && !clips.Contains(s.clip)) clips.Add(s.clip);
            }
        }
        foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
        {
            animator.enabled = false;
            if (animator.runtimeAnimatorController == null) continue;
            foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips)
            {
                if (c != null && !clips.Contains(c)) clips.Add(c);
            }
        }
        AnimationLoadReport report = new AnimationLoadReport();
        report.path = path;
        report.clipsFound = clips.Count;
        if (clips.Count == 0)
        {
            Destroy(root);
            Fail("The file has no animation clips: " + Path.GetFileName(path));
            return;
        }
        // The source hierarchy stays hidden: clips sample against it, never against the view.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        root.name = "Animation Source (" + Path.GetFileName(path) + ")";
        sources.Add(root);
        report.clipsAdded = modelAnimation.AddClips(clips, root, Path.GetFileNameWithoutExtension(path));
        foreach (AnimationClip c in clips) report.clipNames.Add(c.name);
        lastReport = report;
        Debug.Log("[AnimationFileLoader] " + report);
        if (OnAnimationLoaded != null) OnAnimationLoaded(report);
    }

    /// <summary>Drops the hidden sources of earlier loads (when the model they animate goes).</summary>
    public void ClearSources()
    {
        foreach (GameObject g in sources)
        {
            if (g != null) Destroy(g);
        }
        sources.Clear();
    }

    void ResolveRefs()
    {
        if (modelAnimation == null) modelAnimation = FindObjectOfType<ModelAnimationController>(true);
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
    }

    void Fail(string message)
    {
        Debug.LogWarning("[AnimationFileLoader] " + message);
        if (OnAnimationError != null) OnAnimationError(message);
    }
}
