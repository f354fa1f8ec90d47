using UnityEngine;
public class TerrainRoadExport
{
}
