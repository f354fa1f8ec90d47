// The project's kinds of fill a live region paints with (stored as an int in LiveRegionData.fillType).
public enum RegionFillType
{
    Solid = 0,
    Gradient = 1,
    Pattern = 2
}
