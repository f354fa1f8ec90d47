using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Answers two questions for the export: "which camera is the user looking
/// through" and "which lights exist".
///
/// The search here is by *component*: a Camera or Light is what you see
/// through or what the model is lit by, and those are what get written. If
/// none exist, Describe says exactly that.
/// </summary>
public class SceneRigCollector : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Configuration
    // ------------------------------------------------------------------

    [Header("Scene")]
    public OrbitCamera orbitCamera;
    /// <summary>
    /// The OrbitCamera reference is only a fallback when orbitCamera itself is left unset.
    /// </summary>
    public AppManager appManager;

    [Tooltip("GameObject.name prefixes that never count as scene lights. The " +
             "order light a stray SceneRigGraft child would otherwise end up " +
             "in the file and poison the next read of the scene.")]
    public string[] excludedNamePrefixes = new string[] { SceneRigGraft.Prefix };

    // ------------------------------------------------------------------
    // Diagnostics
    // ------------------------------------------------------------------

    [NonSerialized] public int lastLightCount = 0;
    [NonSerialized] public bool lastAllLightsDark = false;

    // ------------------------------------------------------------------
    // Queries
    // ------------------------------------------------------------------

    /// <summary>
    /// The camera the user is looking through.
    ///
    /// The collector's own OrbitCamera first, then AppManager's, falling back
    /// to a search. OrbitCamera is a MonoBehaviour whose camera is a sibling,
    /// so the component lookup covers every way it can be wired.
    /// </summary>
    public Camera SceneCamera()
    {
        var orbit = orbitCamera;
        if (orbit == null && appManager != null) orbit = appManager.orbitCamera;
        // The search includes inactive objects, so an OrbitCamera on a disabled object is still
        // found.
        if (orbit == null) orbit = FindObjectOfType<OrbitCamera>(true);
        if (orbit == null) return null;
        // Null when the OrbitCamera object carries no Camera component.
        return orbit.GetComponent<Camera>();
    }

    /// <summary>
    /// Every enabled Light under an active GameObject, excluding ours.
    /// </summary>
    public List<Light> Lights()
    {
        var result = new List<Light>();
        var found = FindObjectsOfType<Light>();
        for (int i = 0; i < found.Length; i++)
        {
            var light = found[i];
            if (light == null) continue;
            // Disabled lights and lights under inactive objects contribute nothing to the view, so
            // they are not written.
            if (!light.enabled || !light.gameObject.activeInHierarchy) continue;
            // Graft copies carry SceneRigGraft.Prefix, so a graft still present from an earlier
            // export is not collected and copied again.
            if (IsExcluded(light.gameObject.name)) continue;
            result.Add(light);
        }

        lastLightCount = result.Count;
        // Starts true only when there is at least one light, so an empty scene never reads as all
        // dark; any light above zero intensity below clears it.
        lastAllLightsDark = result.Count > 0;
        for (int i = 0; i < result.Count; i++)
        {
            if (result[i].intensity > 0f) { lastAllLightsDark = false; break; }
        }
        return result;
    }

    public bool IsExcluded(string objectName)
    {
        // A null or empty name never matches, and empty prefixes are skipped because every name
        // starts with the empty string.
        if (string.IsNullOrEmpty(objectName) || excludedNamePrefixes == null) return false;
        for (int i = 0; i < excludedNamePrefixes.Length; i++)
        {
            var prefix = excludedNamePrefixes[i];
            // StartsWith here is culture-sensitive and case-sensitive.
            if (!string.IsNullOrEmpty(prefix) && objectName.StartsWith(prefix)) return true;
        }
        return false;
    }

    /// <summary>A status-line sentence from the result of an export.</summary>
    public string Describe(Camera cam, List<Light> lights)
    {
        int lightCount = lights != null ? lights.Count : 0;
        // Null lights counts as zero, the same as an empty list.
        if (cam == null && lightCount == 0) return "No camera or lights were found to write.";

        string what;
        if (cam == null)
            what = lightCount + (lightCount == 1 ? " light" : " lights") + ", no camera";
        else if (lightCount == 0)
            what = "the camera, no lights";
        else
            what = "the camera and " + lightCount + (lightCount == 1 ? " light" : " lights");

        // Uses AllDark on the passed list rather than lastAllLightsDark, so the sentence matches
        // the lights actually given.
        if (lightCount > 0 && AllDark(lights))
            what += ". Every light is at zero strength - this scene is lit by the " +
                    "studio environment, which an FBX cannot carry, so the model will " +
                    "arrive unlit until you add a light at the other end";
        return "Wrote " + what + ".";
    }

    public bool AllDark(List<Light> lights)
    {
        // Empty or null is not "all dark", matching lastAllLightsDark in Lights.
        if (lights == null || lights.Count == 0) return false;
        for (int i = 0; i < lights.Count; i++)
            if (lights[i] != null && lights[i].intensity > 0f) return false;
        return true;
    }
}
