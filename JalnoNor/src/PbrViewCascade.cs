/*
 * Prepares the view so a painted PBR material is actually visible and reports what it did in one
 * user-facing string. Each Run clears two lists, then suspends the clay preview, turns on the PBR
 * display, re-applies base materials, and raises normal strength, reflections and bump relief to
 * configured floors, recording each change in lastChanged. Conditions it deliberately leaves alone
 * (custom sky, hidden or ghosted parts, transparency, broken tangents on the target submeshes) are
 * recorded in lastNoticed. Compose then joins both lists into at most two sentences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;

public class PbrViewCascade : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ClayPreviewController clayPreview;
    public PbrStudioEnvironment studioEnvironment;
    public SkyboxBackgroundController skyboxBackground;
    public SubmeshBaseMaterialController baseMaterial;
    public ModelOpacityController modelOpacity;
    public SubmeshVisibilityController submeshVisibility;
    public MeshGhoster meshGhoster;
    public LayerManager layerManager;

    /// <summary>
    /// These floors only raise a setting that is below them; values already above are never
    /// lowered.
    /// </summary>
    public float minimumReflections = 0.3f;
    public float minimumNormalStrength = 1f;

    public List<string> lastChanged = new List<string>();
    public List<string> lastNoticed = new List<string>();

    /// <summary>
    /// The stored relief is read with the minimum as its default, so a missing key counts as
    /// already satisfied and triggers no change.
    /// </summary>
    const string BumpReliefKey = "smp.bump.relief";
    public float minimumBumpStrength = 1f;

    /// <summary>
    /// targetSubmeshes are indices into paintEngine.activePaintManagers; null skips the per-part
    /// checks in Notice.
    /// </summary>
    public string Run(IList<int> targetSubmeshes)
    {
        lastChanged.Clear();
        lastNoticed.Clear();
        // With no engine the lists stay cleared and the caller gets an empty message.
        if (paintEngine == null) return "";

        // ForcedOff is left untouched; ForcedOn is still asked to suspend, but since the user
        // pinned it, it is reported as a note instead of a change.
        if (clayPreview != null && clayPreview.mode != ClayPreviewController.Mode.ForcedOff)
        {
            bool wasActive = clayPreview.active;
            bool forced = clayPreview.mode == ClayPreviewController.Mode.ForcedOn;
            clayPreview.SuspendForPbr();
            if (forced) lastNoticed.Add("Clay Preview is pinned on and is covering the material - set it to Auto or Off to see it");
            else if (wasActive) lastChanged.Add("Clay Preview off");
        }

        if (!paintEngine.useSmpPbrDisplay)
        {
            // A positive return from SetSmpPbrDisplay is treated as success; zero or less becomes
            // a note.
            if (paintEngine.SetSmpPbrDisplay(true) > 0) lastChanged.Add("PBR Display on");
            else lastNoticed.Add("JalnoNor could not switch on the PBR display, so the material's roughness and metalness will not show");
        }

        // The cache is invalidated before ReapplyAll so the reapply reads fresh materials.
        if (baseMaterial != null) { baseMaterial.InvalidateMaterialCache(); baseMaterial.ReapplyAll(); }

        if (paintEngine.normalStrength < minimumNormalStrength)
        {
            paintEngine.SetNormalStrength(minimumNormalStrength);
            lastChanged.Add("Normal Strength to " + Fmt(minimumNormalStrength));
        }
        if (paintEngine.envReflections < minimumReflections)
        {
            paintEngine.SetEnvReflections(minimumReflections);
            lastChanged.Add("Reflections to " + Fmt(minimumReflections));
        }

        if (PlayerPrefs.GetFloat(BumpReliefKey, minimumBumpStrength) < minimumBumpStrength)
        {
            paintEngine.SetBumpStrength(minimumBumpStrength);
            lastChanged.Add("Relief to " + Fmt(minimumBumpStrength));
        }

        if (studioEnvironment != null) studioEnvironment.Evaluate();

        // Runs after the changes so the notes describe the state the user will actually see.
        Notice(targetSubmeshes);
        return Compose();
    }

    public string Run() { return Run(null); }

    /// <summary>
    /// Each per-part check stops at its first hit, so at most one transparency note and one tangent
    /// note are added however many targets match.
    /// </summary>
    void Notice(IList<int> targets)
    {
        if (skyboxBackground != null && skyboxBackground.active)
            lastNoticed.Add("your own sky is lighting the model, so JalnoNor left it alone");
        if (submeshVisibility != null && submeshVisibility.HasHidden)
            lastNoticed.Add("some parts are hidden");
        if (meshGhoster != null && meshGhoster.HasHidden)
            lastNoticed.Add("some geometry is ghosted");

        if (targets != null && modelOpacity != null)
            for (int i = 0; i < targets.Count; i++)
                if (modelOpacity.IsSubmeshTransparent(targets[i]))
                {
                    lastNoticed.Add("that part is set transparent");
                    break;
                }

        if (targets != null && paintEngine != null)
            for (int i = 0; i < targets.Count; i++)
            {
                int idx = targets[i];
                // Indices outside the active list, null managers and managers without a mesh are
                // skipped rather than treated as faults.
                if (idx < 0 || idx >= paintEngine.activePaintManagers.Count) continue;
                PaintManager pm = paintEngine.activePaintManagers[idx];
                if (pm == null) continue;
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;
                if (MeshTangentSanitizer.CountBadTangents(mesh) > 0)
                {
                    lastNoticed.Add("that part's tangents are damaged, which shows as black under PBR display and is a fault in the model, not in the material");
                    break;
                }
            }
    }

    /// <summary>
    /// For example, changes ["PBR Display on", "Reflections to 0.3"] and one note give "Turned on
    /// for you: PBR Display on and Reflections to 0.3. Note: some parts are hidden."; both lists
    /// empty give "".
    /// </summary>
    string Compose()
    {
        StringBuilder sb = new StringBuilder(160);
        if (lastChanged.Count > 0)
        {
            sb.Append("Turned on for you: ");
            sb.Append(Join(lastChanged));
            sb.Append(".");
        }
        if (lastNoticed.Count > 0)
        {
            if (sb.Length > 0) sb.Append(" ");
            sb.Append("Note: ");
            sb.Append(Join(lastNoticed));
            sb.Append(".");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Joins with commas and puts "and" before the last item: ["a","b","c"] becomes "a, b and c", a
    /// single item is returned as is.
    /// </summary>
    static string Join(List<string> items)
    {
        if (items.Count == 0) return "";
        if (items.Count == 1) return items[0];
        StringBuilder sb = new StringBuilder(120);
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(i == items.Count - 1 ? " and " : ", ");
            sb.Append(items[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Up to two decimals with a dot regardless of locale: 1 becomes "1", 0.3 becomes "0.3".
    /// </summary>
    static string Fmt(float v)
    {
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
