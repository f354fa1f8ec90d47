/*
 * Holds the skybox cube settings and a table of five export presets, with helpers that clamp a
 * preset index and derive the export form and per-face paint canvas size from it. PresetNames,
 * PresetEquirectWidths and PresetEngines are parallel arrays indexed by preset. A width of 0 means
 * six face images at the engine's maximum size; any other width means one panorama of that width
 * and half its height.
 */
using JalnoNor.AssetForge;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
namespace JalnoNor.Skybox
{
    public static class SkyboxMap
    {
        public const float CubeSize = 10f;
        public const string CubeName = "Skybox";
        public const int DefaultResolution = 1024;
        public const int HeroResolution = 2048;
        public const string GuideLayerName = "Sky Guide";
        public const string PrefKeyEngine = "smp.skybox.engine";
        public const string PrefKeyResolution = "smp.skybox.res";
        public static readonly string[] PresetNames = { "Roblox", "Polytoria", "1k Eq", "2k Eq", "4k Eq" };
        public static readonly int[] PresetEquirectWidths = { 0, 0, 1024, 2048, 4096 };
        public static readonly TargetEngine[] PresetEngines =
        {
            TargetEngine.Roblox, TargetEngine.Polytoria,
            TargetEngine.Unity, TargetEngine.Unity, TargetEngine.Unity
        };
        public const int DefaultPresetIndex = 0;
        /// <summary>
        /// Panorama presets paint at a quarter of the panorama width, raised to at least
        /// MinPresetCanvas: 1024 gives 256 and so 512, 2048 gives 512, 4096 gives 1024.
        /// </summary>
        public static int PresetCanvasResolution(int presetIndex)
        {
            int index = ClampPresetIndex(presetIndex);
            int width = PresetEquirectWidths[index];
            if (width <= 0)
            {
                return EngineExportPreset.MaxSkyboxFaceResolution(PresetEngines[index]);
            }
            int faceCanvas = width / 4;
            return faceCanvas >= MinPresetCanvas ? faceCanvas : MinPresetCanvas;
        }

        public static bool PresetIsEquirect(int presetIndex)
        {
            return PresetEquirectWidths[ClampPresetIndex(presetIndex)] > 0;
        }

        public static string PresetSummary(int presetIndex)
        {
            int index = ClampPresetIndex(presetIndex);
            if (PresetIsEquirect(index))
            {
                int width = PresetEquirectWidths[index];
                return PresetNames[index] + ": one " + width + " x " + (width / 2) +
                       " panorama PNG. Paint canvas " + PresetCanvasResolution(index) + " per face.";
            }
            int face = PresetCanvasResolution(index);
            return PresetNames[index] + ": six " + face + " x " + face +
                   " face PNGs (the platform's maximum).";
        }
        /// <summary>
        /// Out-of-range indices clamp to the first or last preset, so each helper accepts any int.
        /// </summary>
        public static int ClampPresetIndex(int presetIndex)
        {
            if (presetIndex < 0)
            {
                return 0;
            }
            return presetIndex >= PresetNames.Length ? PresetNames.Length - 1 : presetIndex;
        }
        public const string PrefKeyPreset = "smp.skybox.preset";
        public const int MinPresetCanvas = 512;
        /// <summary>
        /// AspectNames and AspectRatios are parallel arrays, one name per ratio.
        /// </summary>
        public static readonly string[] AspectNames = { "16:9", "3:2", "4:3", "1:1" };
        public static readonly float[] AspectRatios = { 16f / 9f, 3f / 2f, 4f / 3f, 1f };
        public const float DefaultZoomFov = 60f;
        public const float MinZoomFov = 25f;
        public const float MaxZoomFov = 100f;
    }
}
