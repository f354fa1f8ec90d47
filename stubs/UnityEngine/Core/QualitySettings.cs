// Stand-in for UnityEngine.QualitySettings, ColorSpace and ShadowQuality (Unity engine, not available here): the settings are kept.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace
        {
            get { return ColorSpace.Linear; }
        }

        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;

        public static int vSyncCount { get; set; } = 1;
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }
}
