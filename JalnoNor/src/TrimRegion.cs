// One piece of a trim sheet: its id, name, rectangle on the sheet (in uv) and the world size one repeat covers when tiled.

using System;
using UnityEngine;

[Serializable]
public class TrimRegion
{
    public int id;
    public string name = "";
    public Rect rect;
    public float tileWidth = 1f;
    public float tileHeight = 1f;
}
