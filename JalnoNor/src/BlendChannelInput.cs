/*
 * Describes one shader input as a constant, an image channel or a named procedural, and renders it
 * as a short readable summary.
 */
using UnityEngine;

/// <summary>
/// None is the default kind and prints as a dash.
/// </summary>
public enum BlendInputKind { None, Scalar, Image, Procedural }

/// <summary>
/// What drives one shader channel: a constant, an image lookup (with which color
/// or alpha channel and any inversion), or a procedural we approximate.
/// Derived from the Principled node's link chain by BlendNodeTree.
/// </summary>
public class BlendChannelInput
{
    public BlendInputKind kind;
    /// <summary>
    /// Constant RGBA, defaulting to opaque black; the Scalar summary reads value[0] and, when they
    /// differ from it, value[1] and value[2].
    /// </summary>
    public float[] value = { 0f, 0f, 0f, 1f };

    /// <summary>
    /// -1 means no image is linked.
    /// </summary>
    public int imageIndex = -1;
    public string imageOutput = "Color";     // pin of the image node we read
    public int channel = -1;                 // 0/1/2 = R/G/B inside that pin
    public bool invert;
    public float strength = 1f;              // bump strength applies here too
    public bool viaBump = false;             // the link ran through a Bump node's Height

    public string procedural = "";

    public override string ToString()
    {
        switch (kind)
        {
            case BlendInputKind.Scalar:
                // One number is printed when green and blue equal red, three otherwise: (0.5, 0.5,
                // 0.5) gives "value 0.5" and (1, 0, 0) gives "value 1 0 0".
                return "value " + value[0].ToString("0.###")
                    + (value.Length > 2 && (value[1] != value[0] || value[2] != value[0])
                        ? " " + value[1].ToString("0.###") + " " + value[2].ToString("0.###")
                        : "");
            case BlendInputKind.Image:
                return "image #" + imageIndex
                    + (channel >= 0 ? " ." + "RGB"[channel] : "")
                    + (imageOutput == "Alpha" ? " alpha" : "")
                    + (invert ? " inverted" : "")
                    + (strength != 1f ? " strength " + strength.ToString("0.###") : "")
                    + (viaBump ? " (bump)" : "");
            case BlendInputKind.Procedural:
                return "procedural (" + procedural + ")";
            default:
                return "-";
        }
    }
}
