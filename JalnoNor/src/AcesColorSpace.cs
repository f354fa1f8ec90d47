/// <summary>The colour space colour maps are written in when exporting EXR.</summary>
public enum AcesColorSpace
{
    /// <summary>Scene-linear Rec.709 primaries.</summary>
    LinearSrgb = 0,
    /// <summary>ACES working space, AP1 primaries.</summary>
    ACEScg = 1,
    /// <summary>ACES 2065-1 archive space, AP0 primaries.</summary>
    ACES2065_1 = 2
}
