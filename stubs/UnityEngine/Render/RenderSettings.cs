// Stand-in for UnityEngine.RenderSettings (Unity engine, not available here): the scene's lighting settings, kept.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        static SphericalHarmonicsL2? probe;

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }

        // The ambient probe as set, else the one the lighting system would derive from a flat ambient colour.
        public static SphericalHarmonicsL2 ambientProbe
        {
            get
            {
                if (probe.HasValue)
                {
                    return probe.Value;
                }
                var sh = new SphericalHarmonicsL2();
                sh.AddAmbientLight(ambientLight * ambientIntensity);
                return sh;
            }
            set { probe = value; }
        }
    }
}
