// Stand-in for Unity.Mathematics.math (Unity Mathematics package, not available here).
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float FLT_MIN_NORMAL = 1.175494351e-38f;

        public static float abs(float x) => Math.Abs(x);
        public static float round(float x) => (float)Math.Round(x, MidpointRounding.ToEven);
        public static float exp(float x) => (float)Math.Exp(x);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float length(float4 x) => sqrt(dot(x, x));

        public static float4 normalizesafe(float4 x, float4 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * (1f / sqrt(len)) : defaultvalue;
        }
    }
}
