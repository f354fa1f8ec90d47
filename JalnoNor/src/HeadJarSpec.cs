using System;
using UnityEngine;

/// <summary>
/// A jar for Head in a Jar, in millimetres: the inside diameter, the straight part of the wall
/// the paper covers, the glass wall, and how far round the jar the picture goes.
/// </summary>
[Serializable]
public class HeadJarSpec
{
    public const float MinDiameterMm = 20f;
    public const float MaxDiameterMm = 600f;
    public const float MinHeightMm = 20f;
    public const float MaxHeightMm = 800f;

    public string name = "Custom";
    public float innerDiameterMm = 90f;
    public float usableHeightMm = 110f;
    public float wallMm = 3f;
    public float labelArcDegrees = 200f;

    public float InnerRadiusMm { get { return innerDiameterMm * 0.5f; } }
    public float OuterRadiusMm { get { return InnerRadiusMm + wallMm; } }

    public HeadJarSpec(string name, float innerDiameterMm, float usableHeightMm, float wallMm, float labelArcDegrees)
    {
        this.name = name;
        this.innerDiameterMm = innerDiameterMm;
        this.usableHeightMm = usableHeightMm;
        this.wallMm = wallMm;
        this.labelArcDegrees = labelArcDegrees;
    }

    public HeadJarSpec Copy()
    {
        return new HeadJarSpec(name, innerDiameterMm, usableHeightMm, wallMm, labelArcDegrees);
    }

    /// <summary>Brings typed-in or saved values back into range; NaN takes the default.</summary>
    public void Sanitize()
    {
        if (string.IsNullOrEmpty(name)) name = "Custom";
        innerDiameterMm = Clean(innerDiameterMm, 90f, MinDiameterMm, MaxDiameterMm);
        usableHeightMm = Clean(usableHeightMm, 110f, MinHeightMm, MaxHeightMm);
        wallMm = Clean(wallMm, 3f, 0f, 20f);
        labelArcDegrees = Clean(labelArcDegrees, 200f, 1f, 360f);
    }

    private static float Clean(float v, float fallback, float min, float max)
    {
        if (float.IsNaN(v) || float.IsInfinity(v)) return fallback;
        return Mathf.Clamp(v, min, max);
    }
}
