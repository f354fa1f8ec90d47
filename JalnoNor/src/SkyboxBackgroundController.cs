// The project's environment sky: a chosen equirectangular image shown behind the model and, optionally, lighting it.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Lighting > Set Environment. The user picks an equirectangular image; it becomes a panoramic
/// skybox that can be shown behind the model (<see cref="backgroundVisible"/>) and can feed
/// ambient light and reflections (<see cref="lightFromEnvironment"/>). Exposure and rotation are
/// kept on the sky material. Removing it puts back the sky, ambient mode and camera clear that
/// were there before. <see cref="OnChanged"/> fires after every change.
/// </summary>
public class SkyboxBackgroundController : MonoBehaviour
{
    /// <summary>
    /// Found on the first PbrDisplayOn call when left unset, and kept from then on.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Cam() fills this with Camera.main on first use when it is unset, and keeps using it after
    /// that.
    /// </summary>
    public Camera viewCamera;
    public StatusBarController statusBar;

    /// <summary>
    /// True from SetSkyboxTexture until RemoveSkybox. Apply writes render settings only while it
    /// holds.
    /// </summary>
    public bool active;
    public bool backgroundVisible = true;
    public bool lightFromEnvironment = true;
    public float exposure = 1f;
    public float rotationDegrees;
    public string currentName = "";

    public event System.Action OnChanged;

    private Material skyMaterial;
    private Texture2D skyTexture;
    /// <summary>
    /// The skybox, ambient mode and camera clear from before the first environment was set. The
    /// saved flag stops a second image from overwriting them with this class's own material.
    /// </summary>
    private Material savedSkybox;
    private AmbientMode savedAmbient;
    private CameraClearFlags savedClear;
    private bool saved;

    /// <summary>Asks for an image and uses it as the environment.</summary>
    public void ChooseSkybox()
    {
        TriLibCore.SFB.ExtensionFilter[] filters =
        {
            new TriLibCore.SFB.ExtensionFilter("Images", "hdr", "exr", "png", "jpg", "jpeg", "tga", "bmp", "tif", "tiff")
        };
        // Only the first pick is used, and its Name is treated as a file path.
        IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel("Set Environment", "", filters, false);
        if (picks == null || picks.Count == 0 || picks[0] == null || string.IsNullOrEmpty(picks[0].Name)) return;
        LoadSkybox(picks[0].Name);
    }

    public bool LoadSkybox(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Say("Environment image not found: " + path);
            return false;
        }
        Texture2D tex = ImageFileLoader.Load(path, false, false);
        if (tex == null)
        {
            Say("Could not read " + Path.GetFileName(path) + ": " + ImageFileLoader.LastError);
            return false;
        }
        tex.name = Path.GetFileNameWithoutExtension(path);
        // Repeat lets sampling at the panorama's left and right edges wrap around instead of
        // clamping.
        tex.wrapMode = TextureWrapMode.Repeat;
        SetSkyboxTexture(tex, tex.name);
        return true;
    }

    /// <summary>Uses the texture (now owned here) as the environment.</summary>
    public void SetSkyboxTexture(Texture2D tex, string displayName)
    {
        if (tex == null) return;
        // Settings are captured once per session. A second image keeps the originals, so
        // RemoveSkybox can still put them back.
        if (!saved)
        {
            savedSkybox = RenderSettings.skybox;
            savedAmbient = RenderSettings.ambientMode;
            Camera cam = Cam();
            if (cam != null) savedClear = cam.clearFlags;
            saved = true;
        }
        // The previous texture is destroyed unless the same texture is passed again, which would
        // destroy the one about to be shown.
        if (skyTexture != null && skyTexture != tex) Destroy(skyTexture);
        skyTexture = tex;
        // One material is made and then reused for each later image. RemoveSkybox keeps it, and
        // OnDestroy frees it.
        if (skyMaterial == null)
        {
            skyMaterial = new Material(Shader.Find("Skybox/Panoramic")) { name = "Environment Sky" };
            // _Mapping 1 with the latitude-longitude keyword selects the equirectangular layout
            // instead of six frames.
            skyMaterial.SetFloat("_Mapping", 1f);
            skyMaterial.SetFloat("_ImageType", 0f);
            skyMaterial.EnableKeyword("_MAPPING_LATITUDE_LONGITUDE_LAYOUT");
            skyMaterial.DisableKeyword("_MAPPING_6_FRAMES_LAYOUT");
        }
        skyMaterial.SetTexture("_MainTex", tex);
        active = true;
        currentName = displayName ?? "";
        // Apply also raises OnChanged, so listeners hear about the new image.
        Apply();
        Say("Environment: " + currentName + " (" + tex.width + "x" + tex.height + ")");
    }

    public void RemoveSkybox()
    {
        // Nothing is restored and no event fires when no environment is set.
        if (!active) return;
        active = false;
        currentName = "";
        // Clearing saved lets the next SetSkyboxTexture capture the settings in force at that
        // time.
        if (saved)
        {
            RenderSettings.skybox = savedSkybox;
            RenderSettings.ambientMode = savedAmbient;
            Camera cam = Cam();
            if (cam != null) cam.clearFlags = savedClear;
            saved = false;
        }
        if (skyTexture != null) Destroy(skyTexture);
        skyTexture = null;
        // Rebuilds ambient and reflection data from the restored skybox.
        DynamicGI.UpdateEnvironment();
        Changed();
    }

    public void SetLightFromEnvironment(bool on)
    {
        lightFromEnvironment = on;
        Apply();
    }

    public void SetBackgroundVisible(bool visible)
    {
        backgroundVisible = visible;
        Apply();
    }

    public void SetExposure(float value)
    {
        // Negative values become 0, which makes the sky black.
        exposure = Mathf.Max(0f, value);
        Apply();
    }

    public void SetRotation(float degrees)
    {
        // Wraps into 0..360. For example, -90 becomes 270 and 450 becomes 90.
        rotationDegrees = Mathf.Repeat(degrees, 360f);
        Apply();
    }

    /// <summary>The chosen sky lights the model (ambient and reflections come from it).</summary>
    public bool EnvironmentLightsModel()
    {
        return active && lightFromEnvironment;
    }

    public bool PbrDisplayOn()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        return paintEngine != null && paintEngine.useSmpPbrDisplay;
    }

    private void Apply()
    {
        if (active && skyMaterial != null)
        {
            skyMaterial.SetFloat("_Exposure", exposure);
            skyMaterial.SetFloat("_Rotation", rotationDegrees);
            RenderSettings.skybox = skyMaterial;
            // With lighting off, ambient goes back to the mode saved before the environment, not
            // to a fixed mode.
            RenderSettings.ambientMode = lightFromEnvironment ? AmbientMode.Skybox : savedAmbient;
            Camera cam = Cam();
            // A hidden background only changes the camera clear to SolidColor. The skybox stays
            // set, so it can still light the model.
            if (cam != null) cam.clearFlags = backgroundVisible ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            DynamicGI.UpdateEnvironment();
        }
        // Fires even when inactive, so setter calls made before any image is loaded still notify
        // listeners.
        Changed();
    }

    private Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    private void Changed()
    {
        if (OnChanged != null) OnChanged();
    }

    private void Say(string msg)
    {
        // The search includes inactive objects and only runs until one is found.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    private void OnDestroy()
    {
        // Frees the texture and material this class created.
        if (skyTexture != null) Destroy(skyTexture);
        if (skyMaterial != null) Destroy(skyMaterial);
    }
}
