using UnityEngine;

/// <summary>
/// One entry of the brush library: the dab's shape (hardness and falloff curve), its opacity and
/// flow, dab spacing, and how pen pressure scales size and opacity.
/// </summary>
public class BrushPreset : MonoBehaviour
{
    public enum BrushEngine
    {
        /// <summary>A round dab: a hard core fading to the rim.</summary>
        Disc
    }

    public string presetName = "Brush";
    public BrushEngine engine = BrushEngine.Disc;

    [Range(0f, 1f)] public float hardness = 1f;
    /// <summary>Exponent of the rim fade: 1 linear, above 1 a softer shoulder.</summary>
    public float falloffGamma = 1f;
    [Range(0f, 1f)] public float opacity = 1f;
    [Range(0f, 1f)] public float flow = 1f;
    /// <summary>Distance between dabs as a share of the brush size.</summary>
    public float spacingFraction = 0.1f;

    public bool sizeByPressure = true;
    /// <summary>Size at zero pressure as a share of full size; negative uses the app's default.</summary>
    public float minSizeFactor = -1f;
    public bool opacityByPressure;
    [Range(0f, 1f)] public float minOpacityFactor;

    /// <summary>Dab coverage at distance r (0 centre .. 1 rim) for this preset's shape.</summary>
    public float Falloff(float r)
    {
        r = Mathf.Clamp01(r);
        float core = Mathf.Clamp01(hardness);
        if (r <= core) return 1f;
        float t = (r - core) / Mathf.Max(1e-5f, 1f - core);
        return Mathf.Pow(1f - t, Mathf.Max(0.05f, falloffGamma));
    }
}
