using UnityEngine;

namespace JalnoNor.Ornament
{
    // The dimensions of one ornament: a body swept around the vertical axis with a neck on top.
    // Sizes are in metres.
    public class OrnamentShape
    {
        public int style;

        // Texture regions, as fractions of the page.
        public const float BodyU0 = 0.004f, BodyU1 = 0.996f, BodyV0 = 0.14f, BodyV1 = 0.996f;
        public const float CapU0 = 0.004f, CapU1 = 0.700f, CapV0 = 0.004f, CapV1 = 0.125f;

        public const float LoopU0 = 0.72f, LoopU1 = 0.996f, LoopV0 = 0.004f, LoopV1 = 0.125f;
        public const float StripTop = 0.1325f;

        public float size = 0.060f;
        public float neckWidth = 0.015f;
        public float neckHeight = 0.007f;

        // Longitude segments around the body.
        public int segments = 144;

        public bool cap = true, loop = true;

        public int Segments()
        {
            // Rounds to the nearest multiple of 24 after clamping, so the result is always
            // 24..2880. Example: 150 gives 144, 156 gives 168.
            int n = Mathf.Clamp(segments, 24, 2880);
            return (n + 12) / 24 * 24;
        }

        // Current ring dimensions as unit fractions, handed to the ring builder.
        public float NeckRadiusUnit()
        {
            // Neck radius as a fraction of the body size, half the width. Example: 15 mm neck on a
            // 60 mm body gives 0.125. A zero size falls back to 0.10.
            float u = size > 1e-6f ? neckWidth / size * 0.5f : 0.10f;
            return Mathf.Clamp(u, 0.04f, 0.22f);
        }

        public float NeckHeightUnit()
        {
            return Mathf.Clamp(size > 1e-6f ? neckHeight / size : 0.09f, 0.02f, 0.40f);
        }
    }
}
