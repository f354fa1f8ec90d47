using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Per-surface values for the LightWave Surface Editor.
    ///
    /// These are either written straight into an LWO (the exporter calls this) or printed as a table to
    /// type in yourself for FBX and OBJ.
    ///
    /// How the look maps onto LightWave's classic shader:
    ///   Specular + Glossiness -> the hot streak
    ///   Color Highlights      -> how much of that streak takes the surface colour rather than white
    ///   Reflection + Gradient -> the view-angle fall-off (no Fresnel node there)
    ///   Reflection blur       -> softness of the mirror
    /// </summary>
    public static class SpaceMetalLightwave
    {
        public const string SettingsFile = "LightWave_SpaceMetal.txt";

        public static SpaceMetalLightwaveLook Look(SpaceMetalController c, SpaceMetalKitSurface s)
        {
            float m = s != null ? s.Metalness(c.metalOnly) : 1f;

            var l = new SpaceMetalLightwaveLook();
            l.surfaceName = s != null ? s.name : "";
            l.baseColor = s != null ? s.baseColor : Color.white;

            l.diffuse = Mathf.Lerp(1f, c.diffuseAmount, m);

            // The sheen rides on top of the highlight; Color Highlights recolours the streak toward the
            // surface the way the shader does.
            l.specular = m * c.sheenStrength;
            l.glossiness = SpaceMetalMath.ExponentToLightwaveGloss(SpaceMetalMath.SheenExponent(c.sheenWidth) * 0.25f);
            l.colorHighlights = c.sheenTint;

            // Reflection: an Incidence Angle gradient stands in for the Fresnel fall-off. Reflection
            // blurring makes the mirror soft.
            l.reflectionBlur = Mathf.Clamp01(c.envSoftness) * 0.5f;
            l.luminosity = m * c.ambientFloor;

            const int STOPS = 7;
            l.gradientAngles = new float[STOPS];
            l.gradientValues = new float[STOPS];
            for (int i = 0; i < STOPS; i++)
            {
                float deg = 90f * i / (STOPS - 1);
                float nov = Mathf.Sin(deg * Mathf.Deg2Rad);
                l.gradientAngles[i] = deg;
                l.gradientValues[i] = m * c.reflectStrength * SpaceMetalMath.Fresnel(c, nov);
            }
            l.reflection = l.gradientValues[STOPS - 1];
            return l;
        }

        /// <summary>
        /// Writes the surface scalars for <paramref name="l"/>.
        /// </summary>
        public static void WriteScalars(LwoBinaryWriter w, SpaceMetalLightwaveLook l)
        {
            // Stored unscaled, as the 0-1 fractions the Surface Editor shows as percent.
            w.BeginSub("LUMI"); w.F4(l.luminosity); w.VX(0); w.EndSub();
            w.BeginSub("SPEC"); w.F4(l.specular); w.VX(0); w.EndSub();
            w.BeginSub("GLOS"); w.F4(l.glossiness); w.VX(0); w.EndSub();
            w.BeginSub("CLRH"); w.F4(l.colorHighlights); w.VX(0); w.EndSub();
            w.BeginSub("REFL"); w.F4(l.reflection); w.VX(0); w.EndSub();

            // With an environment image: ray tracing plus spherical map; without: ray tracing plus backdrop.
            w.BeginSub("RFOP"); w.U2(l.envClipIndex > 0 ? 3 : 1); w.EndSub();
            if (l.envClipIndex > 0)
            {
                w.BeginSub("RIMG"); w.VX(l.envClipIndex); w.EndSub();
                w.BeginSub("RSAN"); w.F4(0f); w.VX(0); w.EndSub();
            }
            w.BeginSub("RBLR"); w.F4(l.reflectionBlur); w.VX(0); w.EndSub();
        }

        /// <summary>
        /// Writes the BLOK chunk with an Incidence Angle gradient on Reflection. This is the usable
        /// substitute for Fresnel in the classic shader. The keys start at 0 degrees and run to 90.
        /// </summary>
        public static void WriteGradientBlock(LwoBinaryWriter w, SpaceMetalLightwaveLook l)
        {
            if (l.gradientAngles == null || l.gradientAngles.Length == 0) return;

            w.BeginSub("BLOK");

            w.BeginSub("GRAD");
            w.S0("");
            w.BeginSub("CHAN"); w.ID4("REFL"); w.EndSub();
            w.BeginSub("ENAB"); w.U2(1); w.EndSub();
            w.BeginSub("OPAC"); w.U2(0); w.F4(1f); w.VX(0); w.EndSub();
            w.EndSub();

            w.BeginSub("TMAP");
            w.BeginSub("CNTR"); w.Vec12(Vector3.zero); w.VX(0); w.EndSub();
            w.BeginSub("SIZE"); w.Vec12(Vector3.one); w.VX(0); w.EndSub();
            w.BeginSub("ROTA"); w.Vec12(Vector3.zero); w.VX(0); w.EndSub();
            // No falloff, no reference object, object coordinates.
            w.BeginSub("FALL"); w.U2(0); w.Vec12(Vector3.zero); w.VX(0); w.EndSub();
            w.BeginSub("OREF"); w.S0("(none)"); w.EndSub();
            w.BeginSub("CSYS"); w.U2(0); w.EndSub();
            w.EndSub();

            w.BeginSub("PNAM"); w.S0(IncidenceParam); w.EndSub();
            w.BeginSub("INAM"); w.S0("(none)"); w.EndSub();

            w.BeginSub("GRST"); w.F4(0f); w.EndSub();
            // The gradient range spans 0 to 90 degrees.
            w.BeginSub("GREN"); w.F4(90f); w.EndSub();
            w.BeginSub("GRPT"); w.U2(0); w.EndSub();

            w.BeginSub("FKEY");
            for (int i = 0; i < l.gradientAngles.Length; i++)
            {
                float v = l.gradientValues[i];
                w.F4(l.gradientAngles[i]); w.F4(v); w.F4(v); w.F4(v); w.F4(1f);
            }
            w.EndSub();

            w.BeginSub("IKEY");
            for (int i = 0; i < l.gradientAngles.Length; i++) w.U2(0);
            w.EndSub();

            w.EndSub();
        }

        /// <summary>A plain-text worksheet for surfaces that arrive as FBX or OBJ.</summary>
        public static string SettingsText(SpaceMetalController c, List<SpaceMetalKitSurface> surfaces)
        {
            var sb = new StringBuilder(4096);

            sb.Append("JalnoNor Space Metal - LightWave Surface Editor settings (").Append(SpaceMetalMath.Version).Append(")\n");
            sb.Append("Exported as LWO? These are already in the file. FBX/OBJ? Type them in per surface.\n");
            sb.Append("Scene: one Distant light, black Backdrop, Ray Trace Reflection on.\n\n");

            for (int i = 0; i < surfaces.Count; i++)
            {
                var l = Look(c, surfaces[i]);
                sb.Append("SURFACE ").Append(surfaces[i].name).Append('\n');
                sb.Append("  Diffuse           ").Append(Pct(l.diffuse)).Append('\n');
                sb.Append("  Luminosity        ").Append(Pct(l.luminosity)).Append('\n');
                sb.Append("  Specularity       ").Append(Pct(l.specular)).Append('\n');
                sb.Append("  Glossiness        ").Append(Pct(l.glossiness)).Append('\n');
                sb.Append("  Color Highlights  ").Append(Pct(l.colorHighlights)).Append('\n');
                sb.Append("  Reflection        ").Append(Pct(l.reflection)).Append("  + Texture: Gradient, Input \"").Append(IncidenceParam).Append("\", keys:\n");
                for (int k = 0; k < l.gradientAngles.Length; k++)
                    sb.Append("      ").Append(SpaceMetalKitText.F(l.gradientAngles[k])).Append(" deg -> ").Append(Pct(l.gradientValues[k])).Append('\n');
                sb.Append("      (90 = facing the camera. If the edges come out DARKER than the middle,\n");
                sb.Append("       this LightWave counts the other way: reverse the key values.)\n");
                sb.Append("  Environment tab: Reflection Options = Ray Tracing + Spherical Map,\n");
                sb.Append("       Reflection Map = ").Append(SpaceMetalEnvBaker.PngName).Append(" (or the .exr), Reflection Blurring ").Append(Pct(l.reflectionBlur)).Append('\n');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        private static string Pct(float v) { return (v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        public const string IncidenceParam = "Incidence Angle";
    }

    /// <summary>Plain per-surface numbers for LightWave.</summary>
    public class SpaceMetalLightwaveLook
    {
        public string surfaceName = "";
        public Color baseColor = Color.white;
        public float diffuse = 1f;
        public float specular;
        public float glossiness = 0.4f;
        public float colorHighlights;
        public float reflection;
        public float reflectionBlur;
        public float luminosity;
        public float[] gradientAngles = new float[0];
        public float[] gradientValues = new float[0];

        /// <summary>VX image index for the exporter's RIMG string, or 0 to omit the chunks.</summary>
        public int envClipIndex;
    }
}
