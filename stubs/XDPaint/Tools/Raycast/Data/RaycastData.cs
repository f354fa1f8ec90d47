// Stand-in for XDPaint.Tools.Raycast.Data.RaycastData (XDPaint package, not available here).
using UnityEngine;

namespace XDPaint.Tools.Raycast.Data
{
    public class RaycastData
    {
        public object Triangle;
        public Vector2 UVHit;

        public RaycastData(object triangle)
        {
            Triangle = triangle;
        }
    }
}
