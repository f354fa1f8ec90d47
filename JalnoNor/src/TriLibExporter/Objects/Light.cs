using UnityEngine;
using LightType = UnityEngine.LightType;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity light.</summary>
    public class Light : ObjectBase
    {
        public LightShadows CastShadows;
        public Color Color;
        public float InnerAngle;
        public float OuterAngle;
        public float Intensity;
        public float Range;
        public LightType Type;

        /// <summary>
        /// The light name goes through the base constructor, so it may get a numeric suffix to stay
        /// unique.
        /// </summary>
        public Light(AssetWriterContext assetWriterContext, UnityEngine.Light light) : base(assetWriterContext, light.name)
        {
            Type = light.type;
            Color = light.color;
            Intensity = light.intensity;
            Range = light.range;
            CastShadows = light.shadows;
            // Copied for every light type, although they only have meaning for spot lights.
            InnerAngle = light.innerSpotAngle;
            OuterAngle = light.spotAngle;
        }
    }
}
