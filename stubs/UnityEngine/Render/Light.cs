// Stand-in for UnityEngine.Light (Unity engine, not available here): keeps its settings; lights nothing.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public Texture cookie { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Rectangle = 3,
        Disc = 4
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex
    }
}
