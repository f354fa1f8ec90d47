using UnityEngine;

/// Per-dab description of a decal brush.
public class DecalSettings
{
    /// Fill shape. Used when `patternTexture` is null.
    public Texture2D texture;

    /// Extra stamp the fill is clipped by (alpha mask) - fade is applied around
    /// its opaque silhouette. Implies tiling.
    public Texture2D patternTexture;

    /// <summary>
    /// Tint applied to the dab; its alpha also carries into the colour override and the pressure
    /// debug colour.
    /// </summary>
    public Color color = Color.white;

    /// Decal box radius (world units, before Scale). Some textures are smaller
    /// than the box on purpose (chalk, speckle); do not override this to make
    /// them fill.
    public float radius   = 0.1f;
    public float angle    = 0f;
    public float hardness = 1f;
    public Vector3 scale  = Vector3.one;
    public float wrapping = 0f;
    public float normalFront = 1f;
    public float normalBack  = 0f;
    public float normalFade  = 0f;
    public Vector2 tileTexture = Vector2.one;
    public bool tiling;

    /// Fill disc edge hardness: 0 = feathered, 1 = crisp.
    public float edgeHardness = 0f;
}

/// One recorded brush dab in UV space.
public struct StrokePoint
{
    public Vector2 UV;
    public Vector2 Tangent;
    public Vector3 NormalPlaneN;
    public Vector3 NormalPlaneP;
    /// <summary>
    /// Rotation of the dab in degrees, before any segment direction is added.
    /// </summary>
    public float   BaseAngle;
    /// Analog pressure in 0-1 (mouse = 1). Drives dab size and color.
    public float   Pressure;
    /// Button chord mask observed during this dab (0/1/2/3).
    public int     Mask;
    /// Stylus in the eraser polarity.
    public bool    Eraser;
    /// World-space dab size used as the disc threshold (for history replay).
    public float   Radius;
}

/// A contiguous span of dabs emitted as one capsule command.
public struct StrokeSegment
{
    public int StartIndex;
    /// <summary>
    /// Segment spans StartIndex through EndIndex, so a single-dab segment has equal indices.
    /// </summary>
    public int EndIndex; // inclusive
}
