using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Puts a copy of the scene's camera and lights under the GameObject that is
/// about to be exported, and takes them straight back off.
///
/// Copies rather than the scene objects themselves: a copy is placed at the
/// same position and rotation in WORLD space, so reparenting it under the
/// export root does not move the originals.
/// </summary>
public class SceneRigGraft : MonoBehaviour
{
    // Name prefix distinguishing the graft from real scene content.
    public const string Prefix = "JalnoNor_";

    [Header("Diagnostics")]
    public int lastCameraCount = 0;
    public int lastLightCount = 0;

    // GameObjects we have put under the export root, so they can be removed.
    public List<GameObject> grafted = new List<GameObject>();

    /// <summary>
    /// Adds a copy of the camera and each light under `root`, parented at its
    /// world pose. Any earlier graft is removed first.
    /// </summary>
    public int Graft(Transform root, Camera camera, List<Light> lights)
    {
        // Clears the previous graft first, so repeated exports never stack copies under the root.
        Remove();
        lastCameraCount = 0;
        lastLightCount = 0;
        // The counters are already reset, so a null root leaves both diagnostics at zero.
        if (root == null) return 0;

        if (camera != null)
        {
            var holder = MakeChild(root, Prefix + "Camera", camera.transform);
            var copy = holder.AddComponent<Camera>();
            // The component is added and configured before the holder gets its own enabled flag
            // set.
            CopyCamera(camera, copy);
            // A camera that renders on its own schedule steals frames from the
            // one the editor actually looks through.
            copy.enabled = false;
            grafted.Add(holder);
            lastCameraCount = 1;
        }

        if (lights != null)
        {
            for (int i = 0; i < lights.Count; i++)
            {
                var source = lights[i];
                if (source == null) continue;

                // Prefixing the source name keeps each copy traceable to its light and excluded
                // from the next collection.
                var holder = MakeChild(root, Prefix + source.gameObject.name, source.transform);
                var copy = holder.AddComponent<Light>();
                CopyLight(source, copy);
                copy.enabled = false;
                grafted.Add(holder);
                lastLightCount++;
            }
        }

        // The returned total is the camera plus every non-null light, the same as lastCameraCount
        // plus lastLightCount.
        return grafted.Count;
    }

    public void Remove()
    {
        for (int i = 0; i < grafted.Count; i++)
            if (grafted[i] != null) DestroyImmediate(grafted[i]);
        grafted.Clear();
    }

    // ------------------------------------------------------------------
    // Construction
    // ------------------------------------------------------------------

    /// <summary>
    /// A child of <paramref name="root"/> positioned where <paramref name="pose"/>
    /// is in world space.
    /// </summary>
    private static GameObject MakeChild(Transform root, string name, Transform pose)
    {
        var go = new GameObject(name);
        // Never saved with the scene, and left inactive so Start/Update
        // never see it.
        go.hideFlags = HideFlags.DontSave;
        // The world pose is set before parenting and SetParent keeps world position, so the copy
        // sits where the source is whatever the root's transform.
        go.transform.SetPositionAndRotation(pose.position, pose.rotation);
        go.transform.SetParent(root, true);
        // Scale is reset after parenting, so local scale is one regardless of the source's scale.
        go.transform.localScale = Vector3.one;
        // Deactivated last, after the transform is final.
        go.SetActive(false);
        return go;
    }

    private static void CopyCamera(Camera src, Camera dst)
    {
        dst.orthographic = src.orthographic;
        dst.orthographicSize = src.orthographicSize;
        dst.fieldOfView = src.fieldOfView;
        // Near clip is floored at 0.01, so a zero or tiny source value is raised to 0.01.
        dst.nearClipPlane = Mathf.Max(src.nearClipPlane, 0.01f);
        dst.farClipPlane = src.farClipPlane;
        dst.aspect = src.aspect;
        dst.backgroundColor = src.backgroundColor;
        dst.usePhysicalProperties = src.usePhysicalProperties;
        // Lens properties are copied only in physical mode.
        if (src.usePhysicalProperties)
        {
            dst.sensorSize = src.sensorSize;
            dst.focalLength = src.focalLength;
            dst.lensShift = src.lensShift;
            dst.gateFit = src.gateFit;
        }
    }

    /// <summary>
    /// Type, colour, intensity, range, spot angles, shadows and colour
    /// temperature of the source light.
    /// </summary>
    private static void CopyLight(Light src, Light dst)
    {
        dst.type = src.type;
        dst.color = src.color;
        dst.intensity = src.intensity;
        dst.range = src.range;
        dst.spotAngle = src.spotAngle;
        dst.innerSpotAngle = src.innerSpotAngle;
        dst.shadows = src.shadows;
        dst.shadowStrength = src.shadowStrength;
        dst.colorTemperature = src.colorTemperature;
        dst.useColorTemperature = src.useColorTemperature;
    }

    // Belt and braces: a graft left alive by an exception between export and
    // removal is still ours to clean.
    private void OnDisable() => Remove();
}
