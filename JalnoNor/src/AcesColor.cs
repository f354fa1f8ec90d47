using UnityEngine;

/// <summary>
/// EXR colour-space choices: their stored index and UI key, and the conversion of scene-linear
/// Rec.709 colour into ACEScg (AP1) or ACES 2065-1 (AP0), white point adapted from D65 to the ACES white.
/// </summary>
public static class AcesColor
{
    static readonly float[] ToAp1 =
    {
        0.6131f, 0.3395f, 0.0474f,
        0.0702f, 0.9164f, 0.0134f,
        0.0206f, 0.1096f, 0.8698f
    };

    static readonly float[] ToAp0 =
    {
        0.4397f, 0.3830f, 0.1773f,
        0.0898f, 0.8134f, 0.0968f,
        0.0175f, 0.1115f, 0.8708f
    };

    /// <summary>A stored index; anything out of range is ACEScg.</summary>
    public static AcesColorSpace FromIndex(int index)
    {
        switch (index)
        {
            case 0: return AcesColorSpace.LinearSrgb;
            case 2: return AcesColorSpace.ACES2065_1;
            default: return AcesColorSpace.ACEScg;
        }
    }

    public static string Key(AcesColorSpace space)
    {
        switch (space)
        {
            case AcesColorSpace.LinearSrgb: return "lin";
            case AcesColorSpace.ACES2065_1: return "ap0";
            default: return "cg";
        }
    }

    public static AcesColorSpace FromKey(string key)
    {
        switch (key)
        {
            case "lin": return AcesColorSpace.LinearSrgb;
            case "ap0": return AcesColorSpace.ACES2065_1;
            default: return AcesColorSpace.ACEScg;
        }
    }

    public static string DisplayName(AcesColorSpace space)
    {
        switch (space)
        {
            case AcesColorSpace.LinearSrgb: return "Linear Rec.709";
            case AcesColorSpace.ACES2065_1: return "ACES 2065-1";
            default: return "ACEScg";
        }
    }

    /// <summary>Scene-linear Rec.709 colour in the given space; alpha is kept.</summary>
    public static Color FromLinearRec709(Color c, AcesColorSpace space)
    {
        float[] m = space == AcesColorSpace.ACEScg ? ToAp1 : space == AcesColorSpace.ACES2065_1 ? ToAp0 : null;
        if (m == null) return c;
        return new Color(
            m[0] * c.r + m[1] * c.g + m[2] * c.b,
            m[3] * c.r + m[4] * c.g + m[5] * c.b,
            m[6] * c.r + m[7] * c.g + m[8] * c.b,
            c.a);
    }
}
