/*
 * Swaps the scene's global skybox, ambient and reflection settings and the camera clear mode to a
 * studio cubemap while the PBR display is wanted, and puts the previous values back when it is
 * not. Evaluate is the single decision point, reached from Initialize, from engine and clay
 * preview events, and from AddHold and ReleaseHold. It hands environment ownership between itself
 * and the clay preview through YieldEnvironment and ReclaimEnvironment. Install snapshots the
 * settings before overwriting them and Restore writes that snapshot back, with the installed flag
 * keeping the two paired. The tone map and glow components are switched alongside.
 */
using UnityEngine;

public class PbrStudioEnvironment : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ClayPreviewController clayPreview;
    public SkyboxBackgroundController skyboxBackground;
    public Camera viewCamera;
    public StudioCubemapBuilder cubemapBuilder;
    public bool installed;
    public bool logChanges;
    public bool environmentEnabled = true;
    /// <summary>
    /// Used only on the clay preview fallback path when the cubemap builder supplies no cubemap.
    /// </summary>
    public int cubemapSize = 64;
    public float studioExposure = 1f;
    /// <summary>
    /// At Install the value is rounded to the closest power of two and clamped to 16..1024; for
    /// example, 300 becomes 256, and 2000 becomes 2048 and then 1024.
    /// </summary>
    public int reflectionResolution = 256;
    private Cubemap studioCubemap;
    private Material studioSkyboxMaterial;

    public PbrDisplayTonemap tonemap;
    public PbrDisplayGlow glow;

    /// <summary>
    /// Snapshot written by Install and read by Restore. savedCameraValid records whether camera
    /// values were captured, so Restore leaves a camera alone if there was none at Install.
    /// </summary>
    private Material savedSkybox;
    private UnityEngine.Rendering.AmbientMode savedAmbientMode;
    private Color savedAmbientLight;
    private UnityEngine.Rendering.DefaultReflectionMode savedReflectionMode;
    private Texture savedCustomReflection;
    private int savedReflectionResolution;
    private CameraClearFlags savedClearFlags;
    private Color savedBackgroundColor;
    private bool savedCameraValid;
    /// <summary>
    /// Re-entry guard. Evaluate handles events and calls out to the clay preview, and any nested
    /// call made while it runs returns at once instead of deciding again on half-applied settings.
    /// </summary>
    private bool evaluating;

    /// <summary>
    /// While above zero, the display counts as wanted even when useSmpPbrDisplay is false.
    /// </summary>
    public int holdCount;

    public void Initialize(PaintEngine engine, ClayPreviewController clay, SkyboxBackgroundController skybox, Camera camera)
    {
        paintEngine = engine;
        clayPreview = clay;
        skyboxBackground = skybox;
        viewCamera = camera;

        if (paintEngine != null)
        {
            paintEngine.OnSmpPbrDisplayChanged += Evaluate;
            paintEngine.OnPaintCleared += Evaluate;
        }

        if (clayPreview != null)
        {
            clayPreview.OnEnvironmentOwnershipChanged += Evaluate;
        }

        Evaluate();
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnSmpPbrDisplayChanged -= Evaluate;
            paintEngine.OnPaintCleared -= Evaluate;
        }

        if (clayPreview != null)
        {
            clayPreview.OnEnvironmentOwnershipChanged -= Evaluate;
        }

        // The settings are restored before the clay preview reclaims the environment, so it takes
        // over from the scene's saved state.
        if (installed)
            Restore();

        if (clayPreview != null && clayPreview.environmentYieldedToPbr)
            clayPreview.ReclaimEnvironment();

        // The material is hidden and unsaved, so it is destroyed here. The cubemap reference is
        // only dropped, because it is obtained from the builder or the clay preview.
        if (studioSkyboxMaterial != null)
            Destroy(studioSkyboxMaterial);
        studioSkyboxMaterial = null;
        studioCubemap = null;
    }

    public void RebuildStudio()
    {
        if (cubemapBuilder == null)
            return;
        studioCubemap = cubemapBuilder.Rebuild();
        // When no material exists yet, the new cubemap is kept in the field and picked up by the
        // next Install.
        if (studioSkyboxMaterial != null && studioCubemap != null)
            studioSkyboxMaterial.SetTexture("_Tex", studioCubemap);
        if (installed)
            DynamicGI.UpdateEnvironment();
    }

    public void Evaluate()
    {
        if (evaluating)
            return;
        evaluating = true;
        try
        {
            // Example: with the feature enabled, no user skybox, holdCount 0 and useSmpPbrDisplay
            // true, want is true and the studio is installed. Turning on the user skybox makes it
            // false, and the next Evaluate restores the saved settings.
            bool want = environmentEnabled
                     && !UserEnvActive()
                     && (holdCount > 0
                         || (paintEngine != null && paintEngine.useSmpPbrDisplay));

            if (want && clayPreview != null && !clayPreview.environmentYieldedToPbr)
                clayPreview.YieldEnvironment();

            if (want && !installed)
                Install();
            else if (!want && installed)
                Restore();

            if (!want && clayPreview != null && clayPreview.environmentYieldedToPbr)
                clayPreview.ReclaimEnvironment();

            // The tone map and glow conditions leave out the user-skybox test. With a user skybox
            // active while the display is wanted, Restore switches them off and these lines switch
            // them back on.
            if (tonemap != null)
                tonemap.SetActive(environmentEnabled
                                  && (holdCount > 0
                                      || (paintEngine != null && paintEngine.useSmpPbrDisplay)));
            if (glow != null)
                glow.SetDisplayActive(environmentEnabled
                                      && (holdCount > 0
                                          || (paintEngine != null && paintEngine.useSmpPbrDisplay)));
        }
        finally
        {
            evaluating = false;
        }
    }

    public void AddHold()
    {
        holdCount++;
        Evaluate();
    }

    public void ReleaseHold()
    {
        // Clamped so an extra release cannot push the count below zero and swallow a later hold.
        holdCount = Mathf.Max(0, holdCount - 1);
        Evaluate();
    }

    public string DescribeRoom()
    {
        if (!installed)
        {
            if (UserEnvActive())
                return "your own environment";
            if (ClayOwnsEnvironment())
                return "the Clay Preview environment, which is a plain gradient with no lights in it - a mirror has nothing to show here";
            return "no studio environment";
        }

        string soft = "softboxes unavailable";
        if (cubemapBuilder != null)
        {
            soft = cubemapBuilder.softboxesEnabled
                ? (cubemapBuilder.softboxDirections != null ? cubemapBuilder.softboxDirections.Length + " softboxes" : "softboxes on")
                : "softboxes OFF (bare gradient)";
        }

        string refl = "reflection source: " + RenderSettings.defaultReflectionMode;
        var custom = RenderSettings.customReflectionTexture;
        if (RenderSettings.defaultReflectionMode == UnityEngine.Rendering.DefaultReflectionMode.Skybox)
        {
            refl += " (probe baked from the studio skybox, GGX-convolved, " + RenderSettings.defaultReflectionResolution + ")";
        }
        else if (custom != null)
        {
            var cube = custom as Cubemap;
            refl += " " + custom.width + (cube != null ? " " + cube.format : "")
                    + " mips=" + custom.mipmapCount + " (box mips, NOT convolved)";
        }

        if (tonemap != null)
            refl += ", tone map " + (tonemap.IsActive() ? tonemap.mode.ToString() : "off");

        return "the studio environment, " + soft + ", " + refl;
    }

    private bool UserEnvActive()
    {
        return skyboxBackground != null && skyboxBackground.active;
    }

    public bool ClayOwnsEnvironment()
    {
        return clayPreview != null && clayPreview.OwnsEnvironment();
    }

    private void Install()
    {
        EnsureStudioMaterial();
        // Without a cubemap or shader nothing is changed and installed stays false, so a later
        // Evaluate tries the install again.
        if (studioSkyboxMaterial == null)
            return;

        // The snapshot is retaken on every Install, so Restore returns whatever was in place just
        // before this install.
        savedSkybox = RenderSettings.skybox;
        savedAmbientMode = RenderSettings.ambientMode;
        savedAmbientLight = RenderSettings.ambientLight;
        savedReflectionMode = RenderSettings.defaultReflectionMode;
        savedCustomReflection = RenderSettings.customReflectionTexture;
        savedReflectionResolution = RenderSettings.defaultReflectionResolution;
        savedCameraValid = false;
        if (viewCamera != null)
        {
            savedClearFlags = viewCamera.clearFlags;
            savedBackgroundColor = viewCamera.backgroundColor;
            savedCameraValid = true;
        }

        RenderSettings.skybox = studioSkyboxMaterial;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;
        RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Skybox;
        RenderSettings.customReflectionTexture = null;
        RenderSettings.defaultReflectionResolution =
            Mathf.Clamp(Mathf.ClosestPowerOfTwo(reflectionResolution), 16, 1024);
        // Only the clear mode is changed; the background color is saved so Restore can put both
        // back together.
        if (viewCamera != null)
            viewCamera.clearFlags = CameraClearFlags.SolidColor;

        installed = true;
        DynamicGI.UpdateEnvironment();
        if (tonemap != null)
            tonemap.SetActive(true);
        if (glow != null)
            glow.SetDisplayActive(true);

        if (logChanges)
            Debug.Log("[PbrStudioEnvironment] installed.");
    }

    private void Restore()
    {
        RenderSettings.skybox = savedSkybox;
        RenderSettings.ambientMode = savedAmbientMode;
        RenderSettings.ambientLight = savedAmbientLight;
        RenderSettings.defaultReflectionMode = savedReflectionMode;
        RenderSettings.customReflectionTexture = savedCustomReflection;
        RenderSettings.defaultReflectionResolution = savedReflectionResolution;

        if (tonemap != null)
            tonemap.SetActive(false);
        if (glow != null)
            glow.SetDisplayActive(false);

        if (viewCamera != null && savedCameraValid)
        {
            viewCamera.clearFlags = savedClearFlags;
            viewCamera.backgroundColor = savedBackgroundColor;
        }

        installed = false;
        DynamicGI.UpdateEnvironment();

        if (logChanges)
            Debug.Log("[PbrStudioEnvironment] restored.");
    }

    private void EnsureStudioMaterial()
    {
        // The cubemap comes from the builder first, then from the clay preview at cubemapSize.
        // Once found it is kept until RebuildStudio or OnDestroy replaces it.
        if (studioCubemap == null)
        {
            if (cubemapBuilder != null)
                studioCubemap = cubemapBuilder.GetCubemap();
            if (studioCubemap == null && clayPreview != null)
                studioCubemap = clayPreview.BuildStudioCubemap(cubemapSize);
            if (studioCubemap == null)
                return;
        }

        if (studioSkyboxMaterial == null)
        {
            var shader = Shader.Find("Skybox/Cubemap");
            if (shader == null)
            {
                Debug.LogWarning("[PbrStudioEnvironment] 'Skybox/Cubemap' shader missing; PBR display lights from ambient only.");
                return;
            }
            studioSkyboxMaterial = new Material(shader);
            studioSkyboxMaterial.hideFlags = HideFlags.HideAndDontSave;
            // 0.5 grey matches the shader's default tint, so the cubemap is shown with its own
            // colors.
            studioSkyboxMaterial.SetColor("_Tint", new Color(.5f, .5f, .5f, .5f));
        }

        studioSkyboxMaterial.SetTexture("_Tex", studioCubemap);
        // A negative exposure is clamped to zero.
        studioSkyboxMaterial.SetFloat("_Exposure", Mathf.Max(0f, studioExposure));
        studioSkyboxMaterial.SetFloat("_Rotation", 0f);
    }
}
