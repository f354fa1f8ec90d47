// Stand-in for UnityEngine.UIElements.Painter2D and MeshGenerationContext (Unity UI Toolkit, not available here): paths and pen state are kept, nothing is tessellated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Painter2D : IDisposable
    {
        private readonly List<Vector2> path = new List<Vector2>();

        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        internal int pathPointCount => path.Count;

        public void BeginPath()
        {
            path.Clear();
        }

        public void ClosePath()
        {
            if (path.Count > 0)
            {
                path.Add(path[0]);
            }
        }

        public void MoveTo(Vector2 pos)
        {
            path.Add(pos);
        }

        public void LineTo(Vector2 pos)
        {
            path.Add(pos);
        }

        /// <summary>
        /// Records p1 and p2 as plain points and ignores radius, so no arc is generated, unlike
        /// Unity.
        /// </summary>
        public void ArcTo(Vector2 p1, Vector2 p2, float radius)
        {
            path.Add(p1);
            path.Add(p2);
        }

        /// <summary>
        /// Adds only the arc's end point and ignores startAngle and direction, whereas Unity adds
        /// the whole arc to the path.
        /// </summary>
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a = endAngle.ToRadians();
            path.Add(new Vector2(center.x + radius * (float)Math.Cos(a), center.y + radius * (float)Math.Sin(a)));
        }

        /// <summary>
        /// Keeps only the end point p2 and ignores the control point p1, unlike Unity, which adds
        /// the curve.
        /// </summary>
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2)
        {
            path.Add(p2);
        }

        public void Stroke()
        {
        }

        public void Fill(FillRule fillRule = FillRule.NonZero)
        {
        }

        public void Clear()
        {
            path.Clear();
        }

        public void Dispose()
        {
        }
    }

    public class MeshGenerationContext
    {
        private Painter2D painter;

        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D => painter ?? (painter = new Painter2D());
    }
}
