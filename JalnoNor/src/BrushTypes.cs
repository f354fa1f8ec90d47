using UnityEngine;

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
