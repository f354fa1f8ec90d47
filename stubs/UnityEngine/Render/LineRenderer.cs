// Stand-in for UnityEngine.LineRenderer (Unity engine, not available here): keeps its points, widths and colours; draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        readonly List<Vector3> points = new List<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get { return points.Count; }
            set
            {
                while (points.Count < value)
                {
                    points.Add(Vector3.zero);
                }
                if (points.Count > value)
                {
                    points.RemoveRange(value, points.Count - value);
                }
            }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Count; i++)
            {
                points[i] = positions[i];
            }
        }

        // The points' box, grown by the widest half-width.
        internal override Bounds WorldBounds
        {
            get
            {
                if (points.Count == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds b = new Bounds(useWorldSpace ? points[0] : transform.TransformPoint(points[0]), Vector3.zero);
                foreach (Vector3 p in points)
                {
                    b.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
                }
                b.Expand(Mathf.Max(startWidth, endWidth));
                return b;
            }
        }
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile,
        DistributePerSegment,
        RepeatPerSegment
    }
}
