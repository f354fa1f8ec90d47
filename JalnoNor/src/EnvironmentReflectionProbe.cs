using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The scene's environment reflections: one realtime reflection probe, big enough to hold the whole
/// scene, rendered on request (Refresh) from the current sky. cullingMask decides what it sees;
/// the default keeps the model out so the model never reflects itself.
/// </summary>
public class EnvironmentReflectionProbe : MonoBehaviour
{
    public int cullingMask = 0;
    public int resolution = 256;
    public bool logChanges = true;

    public ReflectionProbe probe;
    public bool installed;
    /// <summary>Id of the last render request; -1 before any.</summary>
    public int lastRenderId = -1;

    public void Refresh()
    {
        if (probe == null)
        {
            probe = GetComponent<ReflectionProbe>();
            if (probe == null) probe = gameObject.AddComponent<ReflectionProbe>();
        }
        probe.mode = ReflectionProbeMode.Realtime;
        probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
        probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        probe.clearFlags = ReflectionProbeClearFlags.Skybox;
        probe.size = new Vector3(10000f, 10000f, 10000f);
        probe.cullingMask = cullingMask;
        probe.resolution = Mathf.ClosestPowerOfTwo(Mathf.Clamp(resolution, 16, 2048));
        probe.hdr = true;
        lastRenderId = probe.RenderProbe();
        installed = true;
        if (logChanges) Debug.Log("[EnvironmentReflectionProbe] render " + lastRenderId + " at " + probe.resolution + " px, mask " + cullingMask);
    }

    private void OnDisable()
    {
        installed = false;
    }
}
