using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A saved live fill region: its outline (UV-space points and shape mode), the view it was
/// drawn from, how it fills (solid, gradient or pattern overlay), its feather and flags.
/// Saved with the project and kept in the library rail.
/// </summary>
public class LiveRegionData
{
    public string name = "Region";
    public int shapeMode;
    public List<Vector2> points = new List<Vector2>();

    public bool hasCamera;
    public Vector3 camOffset;
    public float camDistance, camYaw, camPitch;
    public bool camOrtho;
    public float camOrthoSize = 1f;

    public int fillType;
    public Color solidColor = Color.white;
    public Color gradStart = Color.white;
    public Color gradEnd = Color.black;
    public string gradStops = "";
    public int gradMode;
    public float gradAngleRad;
    public float gradManualExtentPx = -1f;
    public bool gradRadialCenterSet;
    public Vector2 gradRadialCenter;
    public float gradRadialRadiusPx = -1f;

    public float featherPx;
    public bool invert;
    public bool paintThrough;

    public string overlayFile = "";
    public Texture2D overlayImage;
    public Vector2 overlayCenter;
    public Vector2 overlaySize;
    public float overlayRotRad;
    public bool overlayTiled;
    public float overlayOpacity = 1f;

    /// <summary>A copy with its own point list; the overlay image is shared.</summary>
    public LiveRegionData Clone()
    {
        var c = (LiveRegionData)MemberwiseClone();
        c.points = new List<Vector2>(points);
        return c;
    }
}
