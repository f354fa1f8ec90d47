/*
 * Creates and owns the terrain water material: a copy of a Resources material when its shader is
 * supported, else a material built from the shader looked up by name, else null. The look index is
 * read once from PlayerPrefs and clamped to TerrainWaterPreset.LookNames. ApplyLook turns the
 * index into a preset and pushes it onto the material when one exists. SetLook stores the new
 * index and notifies onLookChanged. GetMaterial also attaches generated ripple and foam textures
 * and turns on the camera colour and depth copies, and OnDestroy destroys the material and
 * textures held here.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>The terrain water's material and its selectable look, remembered between sessions.</summary>
public class TerrainWaterLook : MonoBehaviour
{
    public const string PrefKey = "smp.terrain.water.look";
    public const string MaterialName = "TerrainWater";
    public const string ShaderName = "JalnoNor/TerrainWater";

    public int look;
    public Material material;
    public Texture2D rippleMap;
    public Texture2D foamMap;
    public TerrainWaterPreset preset;
    public bool usingShader;
    /// <summary>
    /// Keeps LoadPrefs from reading PlayerPrefs again and overwriting a look set since then.
    /// </summary>
    public bool loadedPrefs;

    public Camera viewCamera;
    public bool camTexturesForced;

    public Action<int> onLookChanged;

    public void LoadPrefs()
    {
        if (loadedPrefs) return;
        loadedPrefs = true;
        // The clamp keeps a stored index that is out of range from indexing past the names.
        look = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 0), 0, TerrainWaterPreset.LookNames.Length - 1);
    }

    public string LookName()
    {
        return TerrainWaterPreset.LookNames[Mathf.Clamp(look, 0, TerrainWaterPreset.LookNames.Length - 1)];
    }

    public Material GetMaterial()
    {
        // The material is built once and reused after that.
        if (material != null) return material;

        LoadPrefs();

        Material source = Resources.Load<Material>(MaterialName);
        if (source != null && source.shader != null && source.shader.isSupported)
        {
            // new Material(source) makes a copy, so setting its textures and presets leaves the
            // loaded asset unchanged.
            material = new Material(source);
        }
        else
        {
            Shader shader = Shader.Find(ShaderName);
            if (shader == null || !shader.isSupported)
            {
                Debug.LogWarning("[TerrainWater] shader " + ShaderName + " not found / unsupported - placeholder water.");
                usingShader = false;
                // Nothing is cached on failure, so the next call tries again.
                return null;
            }
            material = new Material(shader);
        }
        material.name = "Terrain Water";
        usingShader = true;

        // The generated textures are reused if they already exist.
        if (rippleMap == null) rippleMap = TerrainWaterNoise.RippleNormalMap();
        if (foamMap == null) foamMap = TerrainWaterNoise.FoamMap();
        material.SetTexture("_NormalMap", rippleMap);
        material.SetTexture("_FoamTex", foamMap);
        // Applied after the textures, now that a material exists for the preset.
        ApplyLook();
        EnsureCameraTextures();
        return material;
    }

    /// <summary>Force the camera colour/depth copies the water samples
    /// (_CameraOpaqueTexture / _CameraDepthTexture) on.</summary>
    public void EnsureCameraTextures()
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return;
        UniversalAdditionalCameraData ua = cam.GetUniversalAdditionalCameraData();
        if (ua == null) return;
        ua.requiresColorOption = CameraOverrideOption.On;
        ua.requiresDepthOption = CameraOverrideOption.On;
        camTexturesForced = true;
    }

    public void SetLook(int l)
    {
        l = Mathf.Clamp(l, 0, TerrainWaterPreset.LookNames.Length - 1);
        LoadPrefs();
        // The same look is skipped only once a preset exists, so the first call always builds one.
        if (l == look && preset != null) return;
        look = l;
        PlayerPrefs.SetInt(PrefKey, look);
        ApplyLook();
        if (onLookChanged != null) onLookChanged(look);
    }

    public void ApplyLook()
    {
        preset = TerrainWaterPreset.Make(look);
        // The preset is built even without a material; GetMaterial applies it later through its
        // own ApplyLook call.
        if (material != null) preset.Apply(material);
    }

    void OnDestroy()
    {
        // Destroys the material and both textures held in these fields when the component goes
        // away.
        if (material != null) Destroy(material);
        if (rippleMap != null) Destroy(rippleMap);
        if (foamMap != null) Destroy(foamMap);
    }
}
