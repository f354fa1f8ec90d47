/*
 * Writes the data block of the Principled BSDF node and is called between the node's header and
 * footer by the graph writer. It opens four nested forms (NDTA, ATTR, META, ADAT), writes the
 * inputs in a fixed order, and closes the four forms again. The three wired flags only add a
 * refresh tag to the matching entry; the stored value is written either way.
 */
using System;

/// <summary>
/// Principled BSDF node data: every input written as a value entry (refresh tag if wired,
/// ENVELOPE/FORMAT/NodeInputID tags, then the value). Colour, Roughness and Metallic carry the
/// material's values and are marked when driven by baked images; the other inputs carry
/// fixed defaults.
/// </summary>
public static class LwoPrincipledInputs
{
    public const string ServerName = "Principled BSDF";

    public static void WriteData(
        LwoBinaryWriter w, LwoPrincipledSurface s,
        bool colorWired, bool roughWired, bool metalWired) // which inputs carry our bake
    {
        LwoNodeBlocks.BeginForm(w, "NDTA");
        LwoNodeBlocks.BeginForm(w, "ATTR");
        LwoNodeBlocks.BeginForm(w, "META");
        LwoNodeBlocks.ChunkU4(w, "VERS", 1);
        LwoNodeBlocks.ChunkU4(w, "ENUM", 0);
        LwoNodeBlocks.BeginForm(w, "ADAT");

        // Only the r, g and b components of baseColor are written; its alpha is dropped.
        Color3(w, "Color", colorWired, s.baseColor.r, s.baseColor.g, s.baseColor.b);
        // Roughness is clamped before writing, for example 1.3 becomes 1 and -0.2 becomes 0.
        Scalar(w, "Roughness", "Percent", roughWired, Clamp01(s.roughness));
        Scalar(w, "Specular", "Percent", false, 0.5);
        Scalar(w, "Specular Tint", "Percent", false, 0);
        Scalar(w, "Sheen", "Percent", false, 0);
        Scalar(w, "Sheen Tint", "Percent", false, 0);
        // Thin is written inline instead of through Scalar: it has no ENVELOPE tag and holds an
        // integer 0, although its FORMAT tag says Float.
        LwoNodeBlocks.BeginEntry(w, "Thin");
        LwoNodeBlocks.Tag(w, "FORMAT", "Float");
        LwoNodeBlocks.Tag(w, "NodeInputID", "");
        LwoNodeBlocks.ValueInt(w, 0);
        LwoNodeBlocks.EndForm(w);
        Scalar(w, "Translucency", "Percent", false, 0);
        Scalar(w, "Flatness", "Percent", false, 0);
        Scalar(w, "Subsurface", "Percent", false, 0);
        Color3(w, "Subsurface Scattering", false, 1, 1, 1);
        Scalar(w, "Distance", "Distance", false, 0.1);
        Scalar(w, "Asymmetry", "Float", false, 0);
        Scalar(w, "Luminous", "Percent", false, 0);
        Color3(w, "Luminous Color", false, 0.502, 0.502, 0.502);
        Scalar(w, "Metallic", "Percent", metalWired, Clamp01(s.metallic));
        Scalar(w, "Anisotropic", "Percent", false, 0);
        Scalar(w, "Rotation", "Percent", false, 0);
        Scalar(w, "Clearcoat", "Percent", false, 0);
        Scalar(w, "Clearcoat Gloss", "Percent", false, 1);
        Scalar(w, "Transparency", "Percent", false, 0);
        Color3(w, "Transmittance", false, 0.502, 0.502, 0.502);
        Scalar(w, "Transmittance Distance", "Distance", false, 1);
        Scalar(w, "Refraction Index", "Float", false, 1.5);
        Scalar(w, "Bump Height", "Percent", false, 1.0);

        // These four calls close ADAT, META, ATTR and NDTA, innermost first. Any form added above
        // needs its own matching EndForm here.
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
    }

    /// <summary>
    /// The refresh tag, when present, comes before the other tags. Each BeginEntry is closed by the
    /// EndForm at the end of the method.
    /// </summary>
    private static void Scalar(LwoBinaryWriter w, string name, string format, bool wired, double v)
    {
        LwoNodeBlocks.BeginEntry(w, name);
        if (wired)
            LwoNodeBlocks.Tag(w, "refresh", "");
        LwoNodeBlocks.Tag(w, "ENVELOPE", "On");
        LwoNodeBlocks.Tag(w, "FORMAT", format);
        LwoNodeBlocks.Tag(w, "NodeInputID", "");
        LwoNodeBlocks.ValueVparam(w, v);
        LwoNodeBlocks.EndForm(w);
    }

    private static void Color3(LwoBinaryWriter w, string name, bool wired, double r, double g, double b)
    {
        LwoNodeBlocks.BeginEntry(w, name);
        if (wired)
            LwoNodeBlocks.Tag(w, "refresh", "");
        LwoNodeBlocks.Tag(w, "ENVELOPE", "On");
        LwoNodeBlocks.Tag(w, "FORMAT", "Color");
        LwoNodeBlocks.Tag(w, "NodeInputID", "");
        LwoNodeBlocks.ValueVparam3(w, r, g, b);
        LwoNodeBlocks.EndForm(w);
    }

    /// <summary>
    /// The float is widened to double. NaN fails both comparisons, so it is returned unchanged.
    /// </summary>
    private static double Clamp01(float v)
    {
        return v < 0f ? 0 : (v > 1f ? 1 : v);
    }
}
