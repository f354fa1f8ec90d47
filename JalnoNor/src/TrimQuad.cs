/// <summary>
/// One wall cell of the trim room as the Trim Sheet tool maps it: which region of the sheet it
/// shows, stretched or tiled, turned in quarter turns and mirrored, and where it sits on its
/// surface's cell grid.
/// </summary>
public class TrimQuad
{
    public int index;
    public int cellX;
    public int cellY;
    public int regionId;
    /// <summary>A TrimFill value.</summary>
    public int mode;
    /// <summary>Quarter turns, 0..3.</summary>
    public int rotation;
    public bool flipU;
    public bool flipV;

    public bool SameAssignment(int region, int fillMode, int quarterTurns, bool mirrorU, bool mirrorV)
    {
        return regionId == region && mode == fillMode && (rotation & 3) == (quarterTurns & 3)
            && flipU == mirrorU && flipV == mirrorV;
    }
}
