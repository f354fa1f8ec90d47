/*
 * Loads an equirectangular texture from Resources, wraps it in a panoramic skybox material, and
 * makes that sky the source of the skybox, the ambient light and the probe reflections. Install
 * must run first: it creates skyMaterial and the probe component, then calls Refresh, which does
 * nothing while skyMaterial is null. Refresh writes rotation and exposure into the material,
 * recomputes ambient lighting, refreshes the probe, picks the reflection source from
 * reflectionSource, and writes a status line to lastNote. Update calls Refresh again whenever
 * rotationDegrees no longer matches appliedRotation.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Installs the studio EXR panorama as the lighting environment for the test case:
///   * skybox material  <- source of the reflection probe
///   * DynamicGI env    <- ambient / SH diffuse
/// and optionally replaces the reflections with a PMREM cube or PMREM slices.
/// </summary>
public class PbrChannelTestEnvironment : MonoBehaviour
{
    /// <summary>Rotation of the sky about Y (world up), degrees.</summary>
    public float rotationDegrees;

    /// <summary>0 = Unity probe, 1 = three PMREM cube, 2 = three PMREM slices.</summary>
    public int reflectionSource;

    public PbrChannelTestPmremCube pmrem;
    public PbrChannelTestThreeEnv threeEnv;
    public Texture2D envTexture;
    public Material skyMaterial;
    public EnvironmentReflectionProbe reflection;

    public string resourcePath = "Environments/pbrone_studio_lq";
    public float exposure = 1f;
    public int probeCullingMask = -5;
    public int probeResolution = 256;
    public string repoRoot = "";
    /// <summary>
    /// Rotation last written by Refresh; Update compares it with rotationDegrees, so an edited
    /// rotation is applied on the next frame.
    /// </summary>
    public float appliedRotation = -9999f;
    public string lastNote = "not installed";

    public void Install()
    {
        envTexture = Resources.Load<Texture2D>(resourcePath);
        // Returning here leaves skyMaterial null, so Refresh and Update stay inert until a later
        // Install succeeds.
        if (envTexture == null)
        {
            lastNote = "env texture NOT FOUND at Resources/" + resourcePath;
            Debug.LogError("[PbrChannelTest] " + lastNote);
            return;
        }

        var sh = Shader.Find("Skybox/Panoramic");
        skyMaterial = new Material(sh);
        skyMaterial.name = "PbrChannelTest Sky";
        skyMaterial.SetTexture("_MainTex", envTexture);

        skyMaterial.SetFloat("_Mapping", 1f);      // 1 = latitude-longitude
        skyMaterial.SetFloat("_ImageType", 0f);    // 0 = 360 degrees

        // The layout is also set by keyword, because setting the float from script does not toggle
        // the matching keyword.
        skyMaterial.EnableKeyword("_MAPPING_LATITUDE_LONGITUDE_LAYOUT");
        skyMaterial.DisableKeyword("_MAPPING_6_FRAMES_LAYOUT");

        RenderSettings.skybox = skyMaterial;
        RenderSettings.ambientMode = AmbientMode.Skybox;   // realtime SH from the skybox
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = 1f;
        RenderSettings.fog = false;
        RenderSettings.sun = null;                         // no directional reads

        // An existing probe component is reused, so calling Install twice does not stack probes.
        reflection = GetComponent<EnvironmentReflectionProbe>();
        if (reflection == null)
        {
            reflection = gameObject.AddComponent<EnvironmentReflectionProbe>();
        }
        reflection.cullingMask = probeCullingMask;
        reflection.resolution = probeResolution;

        Refresh();
    }

    public void Refresh()
    {
        if (skyMaterial == null) return;
        skyMaterial.SetFloat("_Rotation", rotationDegrees);
        skyMaterial.SetFloat("_Exposure", exposure);
        appliedRotation = rotationDegrees;
        // Ambient lighting comes from the skybox, so it must be recomputed after rotation or
        // exposure changes.
        DynamicGI.UpdateEnvironment();
        if (reflection != null) reflection.Refresh();

        // The component is always created so that Uninstall can run when a source other than 2 is
        // selected.
        if (threeEnv == null) threeEnv = gameObject.AddComponent<PbrChannelTestThreeEnv>();
        if (reflectionSource == 2)
        {
            threeEnv.Install(repoRoot);
        }
        else threeEnv.Uninstall();

        if (reflectionSource == 1)
        {
            if (pmrem == null) pmrem = gameObject.AddComponent<PbrChannelTestPmremCube>();
            var cube = pmrem.Build(repoRoot);
            // Build returns null when a level file is missing; the reflection settings are then
            // left as they were.
            if (cube != null)
            {
                RenderSettings.customReflectionTexture = cube;
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            }
        }

        lastNote = "env " + envTexture.name + " " + envTexture.width + "x" + envTexture.height +
                   " fmt=" + envTexture.format + " rot=" + rotationDegrees +
                   " exp=" + exposure + " probe=" + (reflection != null && reflection.installed ? "installed" : "NOT installed") +
                   " reflMode=" + RenderSettings.defaultReflectionMode +
                   " reflSource=" + (reflectionSource == 2 ? "three PMREM slices (" + threeEnv.lastNote + ")" :
                                     reflectionSource == 1 ? "three PMREM cube (" + (pmrem != null ? pmrem.lastNote : "?") + ")" : "Unity probe");
    }

    /// <summary>Re-applies the environment when the rotation has been changed.</summary>
    void Update()
    {
        // Mathf.Approximately tolerates float noise, so Refresh does not run every frame.
        if (skyMaterial != null && !Mathf.Approximately(appliedRotation, rotationDegrees)) Refresh();
    }
}
