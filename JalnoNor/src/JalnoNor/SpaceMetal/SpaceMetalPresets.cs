/*
 * Holds a fixed list of preset names and applies one of them, by index, to a controller. Apply
 * first resets the shared environment fields. The switch then passes twelve look values to Set by
 * position, and some cases override environment fields afterwards. Finally Apply records the
 * index. The order of Names has to match the case numbers in the switch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Named starting points. They touch ONLY the look values, so applying one is always safe
    /// mid-session.
    /// </summary>
    public static class SpaceMetalPresets
    {
        /// <summary>
        /// A name's position in this list is the index Apply expects: for example, "Apollo Hull"
        /// sits at 1 and is handled by case 1. Each call builds a new list.
        /// </summary>
        public static List<string> Names()
        {
            var n = new List<string>();
            n.Add("Classic LightWave");
            n.Add("Apollo Hull");
            n.Add("Brushed Hull");
            n.Add("Gold Foil (MLI)");
            n.Add("Dull Titanium");
            n.Add("Polished Chrome");
            n.Add("Real (black)");
            return n;
        }

        public static void Apply(SpaceMetalController c, int index)
        {
            // With a null controller nothing changes, and lastPresetIndex is not touched either.
            if (c == null) return;

            // Shared environment: a blue sky, a bright horizon belt and a near-black ground.
            c.envSky     = new Color(0.45f, 0.52f, 0.66f, 1f);
            c.envHorizon = new Color(1.00f, 0.97f, 0.92f, 1f);
            c.envGround  = new Color(0.06f, 0.06f, 0.08f, 1f);
            c.envHorizonWidth = 0.25f;
            c.envSoftbox = 1.5f;
            c.envSoftness = 0.2f;

            switch (index)
            {
                // Any index without its own case, such as 7 or -1, falls through to the Classic
                // LightWave values, but the raw index is still stored in lastPresetIndex.
                default:
                case 0: // Classic LightWave
                    Set(c, 1f, 0.75f, 1.2f, 0.60f, 0.70f,  1f, 1f, 0.25f, 1f, 3f, 0.15f, 0.03f);
                    break;
                case 1: // Apollo Hull
                    Set(c, 1.5f, 0.85f, 0.60f, 0.45f, 0.30f,  1.2f, 0.4f, 0.08f, 1f, 2.5f, 0.05f, 0.01f);
                    c.envSoftbox = 2.2f; c.envHorizonWidth = 0.12f; // brighter boxes, narrower belt
                    break;
                case 2: // Brushed Hull
                    Set(c, 0.6f, 0.5f, 1.6f, 0.8f, 0.8f,  0.7f, 1f, 0.3f, 0.9f, 2f, 0.25f, 0.05f);
                    c.envSoftness = 0.55f;
                    break;
                case 3: // Gold Foil (MLI)
                    c.envSky = new Color(0.90f, 0.85f, 0.75f, 1f);
                    c.envHorizon = new Color(1.00f, 1.00f, 1.00f, 1f);
                    Set(c, 2.0f, 0.60f, 1.4f, 0.50f, 1.0f,  1.3f, 1f, 0.4f, 1f, 1.5f, 0.1f, 0.04f);
                    c.envSoftbox = 2.5f; c.envSoftness = 0.05f; // warm sky, bright and sharp boxes
                    break;
                case 4: // Dull Titanium
                    Set(c, 0.3f, 0.4f, 1.0f, 0.9f, 0.5f,  0.35f, 0.8f, 0.15f, 0.6f, 3.5f, 0.35f, 0.06f);
                    c.envSoftness = 0.7f;
                    break;
                case 5: // Polished Chrome
                    Set(c, 2.5f, 0.95f, 0.4f, 0.4f, 0.2f,  1.6f, 0.2f, 0.5f, 1f, 4f, 0.02f, 0.02f);
                    c.envSoftness = 0f; c.envSoftbox = 2f;
                    break;
                case 6: // Real (black): no highlight boost, sheen, reflection, diffuse floor or ambient
                    // Uses the Classic values except that highlight boost, sheen, reflection,
                    // diffuse and ambient are all 0.
                    Set(c, 0f, 0.75f, 0f, 0.6f, 0.7f,  0f, 1f, 0.25f, 1f, 3f, 0f, 0f);
                    break;
            }

            c.lastPresetIndex = index;
        }

        /// <summary>
        /// The arguments are positional and map in order onto the twelve fields. In case 0, for
        /// example, 3f becomes fresnelPower and 0.15f becomes diffuseAmount. Set never touches the
        /// environment fields.
        /// </summary>
        private static void Set(SpaceMetalController c, float hlBoost, float hlSharp,
            float sheen, float sheenWidth, float sheenTint,
            float refl, float reflTint, float face, float edge, float pow,
            float diffuse, float ambient)
        {
            c.highlightBoost = hlBoost;
            c.highlightSharpness = hlSharp;
            c.sheenStrength = sheen;
            c.sheenWidth = sheenWidth;
            c.sheenTint = sheenTint;
            c.reflectStrength = refl;
            c.reflectTint = reflTint;
            c.fresnelFace = face;
            c.fresnelEdge = edge;
            c.fresnelPower = pow;
            c.diffuseAmount = diffuse;
            c.ambientFloor = ambient;
        }
    }
}
