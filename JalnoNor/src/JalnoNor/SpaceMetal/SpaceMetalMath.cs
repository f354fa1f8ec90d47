using System;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Pure functions shared by every exporter.
    /// </summary>
    public static class SpaceMetalMath
    {
        public const string Version = "SpaceMetal 1.0";

        public static readonly Vector3 KeyBoxDir = new Vector3(0.35f, 0.75f, 0.55f).normalized;
        public static readonly Vector3 RimBoxDir = new Vector3(-0.8f, 0.25f, -0.55f).normalized;

        public const float KeyBoxRadius = 0.35f;
        public const float RimBoxRadius = 0.25f;
        public const float RimBoxGain = 0.6f;

        public static float Smoothstep(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// One softbox: 1 at its centre, falling to 0 across the limb.
        /// Angular distance is used (not a dot product) so the falloff has a constant width all round -
        /// that is what makes a softbox look like a softbox rather than a bright patch.
        /// </summary>
        public static float Softbox(Vector3 d, Vector3 c, float radius, float soft)
        {
            float ang = Mathf.Acos(Mathf.Clamp(Vector3.Dot(d, c), -1f, 1f));
            float width = 0.05f + 0.5f * soft;
            float v = Mathf.Clamp01((radius + 0.5f * width - ang) / width);
            return v * v * (3f - 2f * v);
        }

        /// <summary>The environment colour for a direction. <paramref name="blur"/> folds in reflection blurring.</summary>
        public static Color FakeEnv(SpaceMetalController c, Vector3 dir, float blur)
        {
            float a = c.envRotationDegrees * Mathf.Deg2Rad;
            float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            Vector3 D = new Vector3(ca * dir.x - sa * dir.z, dir.y, sa * dir.x + ca * dir.z).normalized;

            float soft = Mathf.Clamp01(c.envSoftness + blur);
            float horizonA = D.y * 0.5f + 0.5f;
            float half = 0.5f - (0.08f + 0.3f * soft);
            float full = 0.5f + (0.08f + 0.3f * soft);
            Color color = Color.Lerp(c.envGround.linear, c.envSky.linear, Smoothstep(half, full, horizonA));

            float belt = D.y / (0.02f + 0.3f * c.envHorizonWidth + 0.3f * soft);
            color = Color.Lerp(color, c.envHorizon.linear, Mathf.Exp(-(belt * belt)));

            float k = Softbox(D, KeyBoxDir, KeyBoxRadius, soft)
                    + RimBoxGain * Softbox(D, RimBoxDir, RimBoxRadius, soft);
            color.r += c.envSoftbox * k;
            color.g += c.envSoftbox * k;
            color.b += c.envSoftbox * k;
            color.a = 1f;
            return color;
        }

        /// <summary>Direction for an equirectangular pixel.</summary>
        public static Vector3 EquirectDir(float u, float v)
        {
            float lon = (u - 0.5f) * 2f * Mathf.PI;
            float lat = (v - 0.5f) * Mathf.PI;
            float cl = Mathf.Cos(lat);
            return new Vector3(Mathf.Sin(lon) * cl, Mathf.Sin(lat), Mathf.Cos(lon) * cl);
        }

        /// <summary>Blends from the face value to the edge value by (1 - N.V) raised to the fresnel power.</summary>
        public static float Fresnel(SpaceMetalController c, float NoV)
        {
            return Mathf.Lerp(c.fresnelFace, c.fresnelEdge,
                Mathf.Pow(1f - Mathf.Clamp01(NoV), Mathf.Max(0.01f, c.fresnelPower)));
        }

        public static float SheenExponent(float width)
            => Mathf.Pow(2f, Mathf.Lerp(6f, 1f, Mathf.Clamp01(width)));

        public static float HighlightExponent(float sharp)
            => Mathf.Pow(2f, Mathf.Lerp(5f, 11f, Mathf.Clamp01(sharp)));

        /// <summary>
        /// Specular exponent -> PBR roughness, through n = 2 / alpha^2 - 2 with alpha = roughness^2.
        /// </summary>
        public static float ExponentToRoughness(float exponent)
        {
            return Mathf.Clamp01(Mathf.Sqrt(Mathf.Sqrt(2f / (exponent + 2f))));
        }

        /// <summary>
        /// Specular exponent -> LightWave Glossiness, 0-1, taking the exponent as 2^(2 + 10 * gloss).
        /// </summary>
        public static float ExponentToLightwaveGloss(float exponent)
        {
            return Mathf.Clamp01((Mathf.Log(Mathf.Max(1f, exponent), 2f) - 2f) / 10f);
        }
    }
}
