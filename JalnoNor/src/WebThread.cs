using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One silk thread of a spun web: a polyline in world space, its radius, and its role
/// (0 frame, 1 radius, 2 spiral or signal line, 3 spoke, 4 tangle strand, 5 anchor line,
/// 6 loose tail), which the overlay and mesh builder style by.
/// </summary>
public class WebThread
{
    public int role;
    public float radius;
    public List<Vector3> pos = new List<Vector3>();

    public int Count => pos.Count;

    public WebThread(int role, float radius)
    {
        this.role = role;
        this.radius = radius;
    }
}
