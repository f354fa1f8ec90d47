using System.Collections.Generic;
using UnityEngine;

// One open boundary (a hole's rim) of a model part near the patch plane:
// its vertices in walk order, their positions in the part's local space,
// in world space and on the plane (x, y on the plane, z the height off
// it), the plane-space bounds, and the rim's average edge length.
public class MeshPatchRimLoop
{
    public MeshFilter part;
    public int sub;
    public List<int> entries = new List<int>();
    public List<Vector3> local = new List<Vector3>();
    public List<Vector3> world = new List<Vector3>();
    public List<Vector3> plane = new List<Vector3>();
    public Vector2 min, max;
    public float avgEdge;
    public bool closed;
    public bool selected;
    public float cover;

    public int Count { get { return entries.Count; } }

    // Whether the plane point (x, y) lies inside the loop's outline
    // (even-odd rule over the plane positions).
    public bool Contains(float x, float y)
    {
        if (!closed || plane.Count < 3) return false;
        if (x < min.x || y < min.y || x > max.x || y > max.y) return false;
        bool inside = false;
        for (int i = 0, j = plane.Count - 1; i < plane.Count; j = i++)
        {
            Vector3 a = plane[i], b = plane[j];
            if ((a.y > y) != (b.y > y) && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) inside = !inside;
        }
        return inside;
    }
}
