/// <summary>
/// Tells colour maps from data maps by their file-name suffix. Colour maps are colour-managed
/// (sRGB, or the EXR colour space); data maps (normal, roughness, metalness, AO, height, masks,
/// opacity) keep their exact values. A suffix naming no data map counts as colour.
/// </summary>
public static class AcesTextureRole
{
    static readonly string[] DataTokens =
    {
        "normal", "nrm", "rough", "gloss", "smooth", "metal", "occlusion", "ambientocclusion", "_ao", "height",
        "disp", "bump", "orm", "mra", "rma", "mask", "opacity", "alpha", "specular", "cavity", "curvature",
        "thickness", "id"
    };

    public static bool IsColorSuffix(string suffix)
    {
        if (string.IsNullOrEmpty(suffix)) return true;
        string s = "_" + suffix.ToLowerInvariant().Replace(" ", "").Replace("-", "_");
        if (s.Contains("color") || s.Contains("colour") || s.Contains("albedo") || s.Contains("diffuse") || s.Contains("emiss"))
            return true;
        foreach (string token in DataTokens)
        {
            if (token == "id" ? s.EndsWith("_id") : s.Contains(token)) return false;
        }
        return true;
    }
}
