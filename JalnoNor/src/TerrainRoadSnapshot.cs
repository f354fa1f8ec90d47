using System.Collections.Generic;

// A copy of the road network's state: the road list, the crossing choices
// and the next road id.
public class TerrainRoadSnapshot
{
    public List<TerrainRoadState> roads = new List<TerrainRoadState>();
    public List<TerrainRoadCrossingChoice> choices = new List<TerrainRoadCrossingChoice>();
    /// <summary>
    /// Starts at 1, so a fresh snapshot gives its first road the id 1.
    /// </summary>
    public int nextId = 1;
}
