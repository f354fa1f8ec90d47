using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Drives imported skeletal / rigid-motion clips on the loaded model.
///
/// A TriLib model delivers:
///   - Legacy animation(s)  -> a &lt;Animation&gt; component with its clips
///   - Mecanim rig          -> an &lt;Animator&gt; + an AnimatorController with clips
///
/// Both are played back the same way: AnimationClip.SampleAnimation(gameObject, t)
/// evaluates the clip's curves at time t and writes the values onto the
/// named transforms. Both components are disabled so only this controller
/// poses the model.
///
/// After every sample, AnimationRootMotionLock (if assigned) gets a chance to
/// adjust the root.
/// </summary>
public class ModelAnimationController : MonoBehaviour
{
    public float playbackSpeed = 1f;
    public bool loop = true;
    public bool isPlaying = false;
    public float time = 0f;                // seconds, clamped to active clip duration
    public int currentClipIndex = 0;

    private readonly List<AnimationClip> clips = new List<AnimationClip>();
    private readonly List<string> clipNames = new List<string>();
    // Animation root for each clip. Normally identical, but clips can be
    // appended from other hierarchies. SampleAnimation must target the
    // animated root or it samples the wrong tree for that clip.
    private readonly List<GameObject> clipRoots = new List<GameObject>();
    private readonly SkinBindPoseSolver bindPoseSolver = new SkinBindPoseSolver();
    // Off: Stop re-applies the import pose.
    // On (default): Stop also applies the solved bind pose.
    public bool restUsesTrueBindPose = true;

    public GameObject targetModel;
    private Animation legacyAnimation;      // non-null if the model has legacy clips
    private Animator animator;              // non-null if the model has a rig (and possibly clips)
    public AnimationRootMotionLock rootMotionLock;
    public bool hasAnimation = false;       // any clip at all?
    public bool hasRig = false;             // any skinned mesh at all?

    // Pose snapshot of the model as it was the first time we bound it.
    // We restore this when the user clicks "Stop", so they get back the
    // imported rest pose instead of wherever the last animation sample left
    // the bones.
    GameObject animationRoot;              // GameObject the clips' keys are relative to
    Transform[] poseTransforms;
    Vector3[] poseLocalPos;
    Quaternion[] poseLocalRot;
    Vector3[] poseLocalScale;

    public bool hasTrueBindPose;
    public int bindPoseBoneCount;
    public int bindPoseRendererCount;

    /// Fires after a sample or a stop changes the pose (Sample, StopAndRest,
    /// StopAndRestImportPose).
    public event System.Action OnPoseChanged;

    /// Bind the new model and snapshot its rest pose.
    public void Bind(GameObject model)
    {
        // Clearing first means a null model leaves the controller fully unbound rather than
        // holding the previous model's clips, roots and pose.
        ClearBinding();
        if (model == null) return;
        targetModel = model;

        // The import pose is captured before any clip is sampled, so Stop returns to the
        // transforms as loaded, not to a sampled frame.
        CaptureImportPose(model);
        bindPoseSolver.Capture(model);
        hasTrueBindPose = bindPoseSolver.IsSolved();
        bindPoseBoneCount = bindPoseSolver.boneCount;
        bindPoseRendererCount = bindPoseSolver.rendererCount;

        // Clips are stored relative to whatever GameObject the Animation/Animator
        // component lives on, NOT the scene root.
        //
        // So we track an explicit animationRoot and feed that (not targetModel)
        // to SampleAnimation.
        animationRoot = model;
        // Only the first Animation found in the hierarchy is used; further Animation components
        // are ignored.
        legacyAnimation = model.GetComponentInChildren<Animation>(true);
        if (legacyAnimation != null)
        {
            animationRoot = legacyAnimation.gameObject;
            legacyAnimation.playAutomatically = false;
            legacyAnimation.Stop();
            // IMPORTANT: disable the component. Otherwise Unity's play loop will
            // start sampling on its own and stomp the pose we apply.
            legacyAnimation.enabled = false;

            // Enumerating the Animation yields its AnimationStates; a clip shared by two states is
            // listed once, since clips are de-duplicated by reference.
            foreach (AnimationState s in legacyAnimation)
            {
                if (s == null || s.clip == null) continue;
                if (clips.Contains(s.clip)) continue;
                clips.Add(s.clip);
                clipNames.Add(s.clip.name);
                clipRoots.Add(animationRoot);
            }
        }

        // When both components exist, the legacy component's GameObject stays the animation root
        // and Animator clips are sampled against it too.
        animator = model.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            // Disabled for the same reason as the legacy component, so the Animator cannot
            // overwrite the sampled pose each frame.
            animator.enabled = false;
            // We deliberately do NOT touch animator.applyRootMotion.
            if (legacyAnimation == null)
            {
                animationRoot = animator.gameObject;
            }

            if (animator.runtimeAnimatorController != null)
            {
                // animationClips can hold the same clip several times, for example when it appears
                // in more than one state; the Contains check keeps one entry.
                foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips)
                {
                    if (c == null || clips.Contains(c)) continue;
                    clips.Add(c);
                    clipNames.Add(c.name);
                    clipRoots.Add(animationRoot);

                    // Inform about non-legacy clips. We still try to play them,
                    // but Humanoid retargeting is not applied.
                    if (!c.legacy)
                    {
                        Debug.Log($"[ModelAnimation] '{c.name}' is a non-legacy clip; scrub uses best-effort sampling (Humanoid retarget not applied).");
                    }
                }
            }
        }

        hasAnimation = clips.Count > 0;
        hasRig = model.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
        // Always resets to the first clip at time zero without sampling, so the model keeps its
        // import pose until a clip is selected or scrubbed.
        currentClipIndex = 0;
        time = 0f;
        isPlaying = false;

        if (hasAnimation)
        {
            Debug.Log($"[ModelAnimation] Bound {clips.Count} clip(s) on '{model.name}'.");
        }
        if (hasRig)
        {
            Debug.Log($"[ModelAnimation] bind pose solved for {bindPoseBoneCount} bone(s) from {bindPoseRendererCount} skinned renderer(s){(hasTrueBindPose ? "." : " - NONE; T falls back to the import pose.")}");
        }
    }

    /// <summary>
    /// Append extra clips (e.g. pulled off a different model) to the current
    /// binding. <paramref name="sampleRoot"/> is the GameObject every new clip
    /// gets sampled against - pass the clip's OWN hierarchy root, not the
    /// destination model, or SampleAnimation writes into the wrong tree.
    /// Falls back to the bound model when null.
    /// <paramref name="labelPrefix"/> distinguishes identical clip names when
    /// clips from several sources are merged.
    /// Returns how many clips were accepted (duplicates are skipped).
    /// </summary>
    public int AddClips(List<AnimationClip> newClips, GameObject sampleRoot, string labelPrefix)
    {
        if (newClips == null || newClips.Count == 0) return 0;
        // A null sampleRoot falls back to the bound model; if nothing is bound either, nothing is
        // added.
        GameObject root = sampleRoot != null ? sampleRoot : targetModel;
        if (root == null) return 0;

        // Remember where the appended clips start so the first one gets selected.
        int firstAdded = -1;
        int added = 0;
        for (int i = 0; i < newClips.Count; i++)
        {
            AnimationClip c = newClips[i];
            if (c == null || clips.Contains(c)) continue;
            string label = c.name;
            if (!string.IsNullOrEmpty(labelPrefix)) label = labelPrefix + " - " + label;
            // Index of the first accepted clip, which is then selected; skipped duplicates do not
            // move it.
            if (firstAdded < 0) firstAdded = clips.Count;
            clips.Add(c);
            clipNames.Add(label);
            clipRoots.Add(root);
            added++;
        }

        if (added == 0) return 0;
        hasAnimation = true;
        Debug.Log($"[ModelAnimation] Added {added} external clip(s) sampled on '{root.name}'.");
        // Selecting the new clip samples it at time zero right away, so adding clips also changes
        // the pose.
        SelectClip(firstAdded);
        return added;
    }

    public void ClearBinding()
    {
        isPlaying = false;
        time = 0f;
        currentClipIndex = 0;
        hasAnimation = false;
        hasRig = false;
        clips.Clear();
        clipNames.Clear();
        clipRoots.Clear();
        legacyAnimation = null;
        animator = null;
        animationRoot = null;
        targetModel = null;
        poseTransforms = null;
        poseLocalPos = null;
        poseLocalRot = null;
        poseLocalScale = null;
        // Capturing null resets the solver so a later StopAndRest cannot apply bind poses from the
        // previous model.
        bindPoseSolver.Capture(null);
        if (rootMotionLock != null) rootMotionLock.ClearResolution();
        hasTrueBindPose = false;
        bindPoseBoneCount = 0;
        bindPoseRendererCount = 0;
    }

    // -------- clip/timeline API (driven by the GUI) --------

    public int ClipCount() { return clips.Count; }
    /// <summary>
    /// Out-of-range indices give an empty name instead of throwing.
    /// </summary>
    public string ClipName(int index) { return (index >= 0 && index < clipNames.Count) ? clipNames[index] : ""; }
    public float Duration()
    {
        AnimationClip c = ActiveClip();
        return c != null ? c.length : 0f;
    }

    AnimationClip ActiveClip()
    {
        if (currentClipIndex < 0 || currentClipIndex >= clips.Count) return null;
        return clips[currentClipIndex];
    }

    /// Root GameObject the given clip's keys are relative to.
    public GameObject RootForClip(int index)
    {
        // A null stored root falls back to the binding's animation root, then to the bound model.
        if (index >= 0 && index < clipRoots.Count && clipRoots[index] != null) return clipRoots[index];
        if (animationRoot != null) return animationRoot;
        return targetModel;
    }

    public void SelectClip(int index)
    {
        if (index < 0 || index >= clips.Count) return;
        currentClipIndex = index;
        time = 0f;
        Sample();
    }

    public void Play()  { if (hasAnimation) isPlaying = true; }
    public void Pause() { isPlaying = false; }
    public void TogglePlay() { if (isPlaying) Pause(); else Play(); }

    /// Stop animation and return bones to the import rest pose.
    public void StopAndRest()
    {
        isPlaying = false;
        time = 0f;
        // The import pose is restored first; when the bind-pose option is on, that pose is the
        // base the solver then writes over.
        RestoreImportPose();
        // Option on (default): finish on the solved bind-pose matrices.
        // Option off: keep the restored import pose.
        if (restUsesTrueBindPose && hasTrueBindPose && targetModel != null)
        {
            bindPoseSolver.Apply(targetModel);
        }
        // Raised on both paths, whether or not the bind pose was applied.
        if (OnPoseChanged != null) OnPoseChanged();
    }

    /// <summary>Stop and restore the literal import rest pose, regardless of
    /// the bind-pose option.</summary>
    public void StopAndRestImportPose()
    {
        isPlaying = false;
        time = 0f;
        RestoreImportPose();
        if (OnPoseChanged != null) OnPoseChanged();
    }

    /// Jump to an absolute time, clamped to [0, Duration()].
    public void SetTime(float seconds)
    {
        float d = Duration();
        // A clip of zero length pins time to 0, so the value passed in is ignored.
        time = d > 0 ? Mathf.Clamp(seconds, 0f, d) : 0f;
        Sample();
    }

    /// Convenience: jump to a normalized 0..1 fraction.
    public void SetNormalizedTime(float t01) { SetTime(Mathf.Clamp01(t01) * Duration()); }

    public float NormalizedTime()
    {
        float d = Duration();
        return d > 0 ? Mathf.Clamp01(time / d) : 0f;
    }

    void Update()
    {
        if (!isPlaying || !hasAnimation) return;
        float d = Duration();
        // A clip of zero length never advances; this also avoids dividing by zero in the wrap
        // below.
        if (d <= 0f) return;
        time += Time.deltaTime * playbackSpeed;
        if (loop)
        {
            // Modulo-based wrap so we don't "skip" frames when deltaTime > clip length
            time -= Mathf.Floor(time / d) * d;
        }
        else if (time >= d)
        {
            time = d;
            isPlaying = false;
        }
        else if (time <= 0f)
        {
            time = 0f;
            isPlaying = false;
        }
        // Runs on the frame that stops playback as well, so the last pose shown is the clamped end
        // or start.
        Sample();
    }

    public void Sample()
    {
        AnimationClip c = ActiveClip();
        GameObject root = RootForClip(currentClipIndex);
        if (c == null || root == null) return;
        // Writes the curve values onto the transforms under the root; the root-motion lock runs
        // after it so it can adjust the result.
        c.SampleAnimation(root, time);
        if (rootMotionLock != null)
        {
            rootMotionLock.ApplyAfterSample(c, root, currentClipIndex, time);
        }
        if (OnPoseChanged != null) OnPoseChanged();
    }

    // -------- pose save/restore --------

    void CaptureImportPose(GameObject model)
    {
        Transform[] all = model.GetComponentsInChildren<Transform>(true);
        List<Transform> captured = new List<Transform>(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            // Skip the GameObject itself - we never want to "rest" the root.
            if (all[i] == model.transform) continue;
            captured.Add(all[i]);
        }
        poseTransforms = captured.ToArray();
        poseLocalPos = new Vector3[poseTransforms.Length];
        poseLocalRot = new Quaternion[poseTransforms.Length];
        poseLocalScale = new Vector3[poseTransforms.Length];
        for (int i = 0; i < poseTransforms.Length; i++)
        {
            poseLocalPos[i] = poseTransforms[i].localPosition;
            poseLocalRot[i] = poseTransforms[i].localRotation;
            poseLocalScale[i] = poseTransforms[i].localScale;
        }
    }

    void RestoreImportPose()
    {
        // Stays null until a model is bound, so Stop does nothing to the pose before then.
        if (poseTransforms == null) return;
        for (int i = 0; i < poseTransforms.Length; i++)
        {
            // Transforms destroyed since capture are skipped; the arrays still line up by index.
            if (poseTransforms[i] == null) continue;
            poseTransforms[i].localPosition = poseLocalPos[i];
            poseTransforms[i].localRotation = poseLocalRot[i];
            poseTransforms[i].localScale = poseLocalScale[i];
        }
    }
}
