using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Loads the lighting room: an equirectangular environment from Resources set as a panoramic skybox,
/// which also feeds ambient light and reflections. The default is the garden; the PBR.ONE studio is
/// the alternative. A missing environment leaves the current sky and says so in lastResult.
/// </summary>
public class DefaultEnvironmentLoader : MonoBehaviour
{
    public string defaultResourcePath = "Environments/garden";
    public string studioResourcePath = "Environments/pbrone_studio_lq";
    public float exposure = 1f;

    public bool pbrOneStudioActive;
    public string lastResult = "";

    private Material skyMaterial;

    public bool LoadDefault()
    {
        if (!Load(defaultResourcePath, "Garden")) return false;
        pbrOneStudioActive = false;
        return true;
    }

    public bool LoadPbrOneStudio()
    {
        if (!Load(studioResourcePath, "PBR.ONE Studio")) return false;
        pbrOneStudioActive = true;
        return true;
    }

    private bool Load(string path, string label)
    {
        Texture2D env = Resources.Load<Texture2D>(path);
        if (env == null)
        {
            lastResult = label + " environment not found (Resources/" + path + ")";
            Debug.LogWarning("[DefaultEnvironmentLoader] " + lastResult);
            return false;
        }
        if (skyMaterial == null)
        {
            skyMaterial = new Material(Shader.Find("Skybox/Panoramic"));
            skyMaterial.name = "Lighting Room Sky";
        }
        skyMaterial.SetTexture("_MainTex", env);
        skyMaterial.SetFloat("_Mapping", 1f);
        skyMaterial.SetFloat("_ImageType", 0f);
        skyMaterial.SetFloat("_Exposure", exposure);
        skyMaterial.EnableKeyword("_MAPPING_LATITUDE_LONGITUDE_LAYOUT");
        skyMaterial.DisableKeyword("_MAPPING_6_FRAMES_LAYOUT");
        RenderSettings.skybox = skyMaterial;
        RenderSettings.ambientMode = AmbientMode.Skybox;
        lastResult = label + " loaded (" + env.width + "x" + env.height + ")";
        return true;
    }
}
