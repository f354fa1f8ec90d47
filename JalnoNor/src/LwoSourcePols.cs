using System.Collections.Generic;

/// <summary>
/// One POLS chunk of an original LWO: its polygon type, the point indices of each polygon, and
/// each polygon's SURF tag (-1 until a PTAG gives one).
/// </summary>
public class LwoSourcePols
{
    public int chunkIndex = -1;
    public string type = "";
    public List<int[]> polys = new List<int[]>();
    public int[] tags = new int[0];

    /// <summary>FACE (and PTCH, the subpatch cage) polygons are surfaces; curves, bones and the
    /// rest are not.</summary>
    public bool IsSurface()
    {
        return type == "FACE" || type == "PTCH";
    }
}
