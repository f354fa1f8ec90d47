using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Ornament
{
    /// The silhouette of one ornament shape, as revolution points (radius, height).
    /// The body's widest radius is 0.5; the neck is stacked on top of whatever the
    /// body outline ends with.
    public static class OrnamentOutline
    {
        /// <summary>
        /// These numbers pick the shape in Build; any number not listed here falls back to Ball.
        /// </summary>
        public const int Ball = 0;
        public const int Teardrop = 1;
        public const int Finial = 2;
        public const int Onion = 3;
        public const int Bell = 4;
        public const int Egg = 5;
        public const int Diamond = 6;
        public const int Icicle = 7;

        /// <summary>
        /// This is the point count per curve piece, so a full Arc adds Steps + 1 points.
        /// </summary>
        private const int Steps = 160;

        /// The whole outline: body, then the neck rising by neckH.
        /// closeTop adds (0, top) so the neck is closed on the axis.
        public static List<Vector2> Build(int outline, float neckR, float neckH, bool closeTop)
        {
            List<Vector2> pts = new List<Vector2>();
            switch (outline)
            {
                case Teardrop: Teardrop_(pts, neckR); break;
                case Finial: Finial_(pts, neckR); break;
                case Onion: Onion_(pts, neckR); break;
                case Bell: Bell_(pts, neckR); break;
                case Egg: Egg_(pts, neckR); break;
                case Diamond: Diamond_(pts, neckR); break;
                case Icicle: Icicle_(pts, neckR); break;
                default: Ball_(pts, neckR); break;
            }
            // The first point sits exactly on the axis.
            pts[0] = new Vector2(0f, pts[0].y);
            float top = pts[pts.Count - 1].y;
            // The last body point is pulled onto the neck radius so the body meets the neck with
            // no step.
            pts[pts.Count - 1] = new Vector2(neckR, top);
            float topAll = top + neckH;
            pts.Add(new Vector2(neckR, topAll));
            if (closeTop)
                pts.Add(new Vector2(0f, topAll));
            return pts;
        }

        public static float MaxRadius(List<Vector2> pts)
        {
            float m = 0f;
            for (int i = 0; i < pts.Count; i++)
                if (pts[i].x > m)
                    m = pts[i].x;
            return m;
        }

        // An arc from fromAngle up to where its radius meets the neck; below the widest
        // ring it uses lowerHalfHeight, above it upperHalfHeight.
        private static void Arc(List<Vector2> pts, float fromAngle, float radius,
            float lowerHalfHeight, float upperHalfHeight, float neckR)
        {
            // The arc ends where its radius has shrunk to neckR on the upper side, past PI/2; a
            // neckR bigger than radius clamps to 1 and the arc stops at the widest ring.
            float tangent = Mathf.PI - Mathf.Asin(Mathf.Clamp(neckR / radius, 0f, 1f));
            for (int i = 0; i <= Steps; i++)
            {
                float a = fromAngle + (tangent - fromAngle) * i / Steps;
                // Below PI/2 the height is scaled by lowerHalfHeight and above it by
                // upperHalfHeight, which is how Egg gets a different top and bottom.
                float h = a < Mathf.PI * 0.5f ? lowerHalfHeight : upperHalfHeight;
                pts.Add(new Vector2(radius * Mathf.Sin(a), -h * Mathf.Cos(a)));
            }
        }

        // The default ball: a circle.
        private static void Ball_(List<Vector2> pts, float neckR)
        {
            Arc(pts, 0f, 0.5f, 0.5f, 0.5f, neckR);
        }

        // An egg: the Ball with its upper half taller than its lower half.
        private static void Egg_(List<Vector2> pts, float neckR)
        {
            Arc(pts, 0f, 0.5f, 0.58f, 0.82f, neckR);
        }

        // A quarter circle for the bottom, then sides that ease in to the neck over 0.95.
        private static void Teardrop_(List<Vector2> pts, float neckR)
        {
            int q = 80;
            for (int i = 0; i <= q; i++)
            {
                float a = Mathf.PI * 0.5f * i / q;
                pts.Add(new Vector2(0.5f * Mathf.Sin(a), -0.5f * Mathf.Cos(a)));
            }
            // Starts at 1 because the quarter circle already ends at (0.5, 0).
            for (int i = 1; i <= Steps; i++)
            {
                float t = i / (float)Steps;
                // The width goes from 0.5 at t = 0 down to neckR at t = 1, and the 1.5 power makes
                // it fall away faster near the top.
                float w = neckR + (0.5f - neckR) * Mathf.Pow(Mathf.Cos(Mathf.PI * 0.5f * t), 1.5f);
                pts.Add(new Vector2(w, 0.95f * t));
            }
        }

        // A long tapered bottom 1.5 tall, then the upper half of the ball up to the neck.
        private static void Finial_(List<Vector2> pts, float neckR)
        {
            // Stops before t = 1 so the following Arc, starting at PI/2, supplies the widest point
            // (0.5, 0) once.
            for (int i = 0; i < Steps; i++)
            {
                float t = i / (float)Steps;
                pts.Add(new Vector2(0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * 0.5f * t), 2.4f), -1.5f + 1.5f * t));
            }
            Arc(pts, Mathf.PI * 0.5f, 0.5f, 0.5f, 0.5f, neckR);
        }

        // A bottom 0.8 tall that eases out to the widest ring, then a flattened upper arc.
        private static void Onion_(List<Vector2> pts, float neckR)
        {
            for (int i = 0; i < Steps; i++)
            {
                float t = i / (float)Steps;
                // The smoothstep gives a zero slope at both ends, so the lower curve meets the
                // widest ring without a kink.
                float u = t * t * (3f - 2f * t);
                pts.Add(new Vector2(0.5f * Mathf.Pow(u, 0.62f), -0.8f + 0.8f * t));
            }
            Arc(pts, Mathf.PI * 0.5f, 0.5f, 0.4f, 0.4f, neckR);
        }

        // A long spike 2.2 tall, then a quarter curve 0.24 tall from its widest ring in
        // to the neck.
        private static void Icicle_(List<Vector2> pts, float neckR)
        {
            // The spike is at least 0.3 wide and always 0.06 wider than the neck, so the closing
            // curve moves inward.
            float quarter = Mathf.Max(0.3f, neckR + 0.06f);
            for (int i = 0; i < Steps; i++)
            {
                float t = i / (float)Steps;
                pts.Add(new Vector2(quarter * Mathf.Pow(t, 0.85f), -2.2f + 2.2f * t));
            }
            int q = 80;
            for (int i = 0; i <= q; i++)
            {
                float a = Mathf.PI * 0.5f * i / q;
                pts.Add(new Vector2(neckR + (quarter - neckR) * Mathf.Cos(a), 0.24f * Mathf.Sin(a)));
            }
        }

        // A bell: a flared lip at the bottom, then sides that narrow up to the neck.
        private static void Bell_(List<Vector2> pts, float neckR)
        {
            Vector2[] c =
            {
                new Vector2(0f, -0.36f), new Vector2(0.2f, -0.385f), new Vector2(0.4f, -0.44f),
                new Vector2(0.485f, -0.5f), new Vector2(0.5f, -0.47f), new Vector2(0.455f, -0.4f),
                new Vector2(0.37f, -0.22f), new Vector2(0.325f, -0.02f), new Vector2(0.3f, 0.16f),
                new Vector2(0.255f, 0.32f), new Vector2(Mathf.Max(0.17f, neckR + 0.03f), 0.43f),
                new Vector2(neckR, 0.47f)
            };
            Spline(pts, c);
        }

        // A diamond: a pointed bottom, the widest ring at mid height and a tapered top.
        private static void Diamond_(List<Vector2> pts, float neckR)
        {
            Vector2[] c =
            {
                new Vector2(0f, -0.62f), new Vector2(0.1f, -0.56f), new Vector2(0.3f, -0.36f),
                new Vector2(0.46f, -0.14f), new Vector2(0.5f, 0f), new Vector2(0.46f, 0.12f),
                new Vector2(0.33f, 0.3f), new Vector2(Mathf.Max(0.19f, neckR + 0.03f), 0.42f),
                new Vector2(neckR, 0.48f)
            };
            Spline(pts, c);
        }

        // Catmull-Rom through the points (radius never negative).
        private static void Spline(List<Vector2> pts, Vector2[] c)
        {
            for (int i = 0; i + 1 < c.Length; i++)
            {
                // At the ends the neighbour is repeated, so the first and last pieces still have
                // four control points.
                Vector2 p0 = c[i > 0 ? i - 1 : 0];
                Vector2 p1 = c[i];
                Vector2 p2 = c[i + 1];
                Vector2 p3 = c[i + 2 < c.Length ? i + 2 : c.Length - 1];
                // Each piece yields 20 points with t from 0 up to just under 1; the next piece
                // begins at that point, and the last control point is added after the loop.
                for (int j = 0; j < 20; j++)
                {
                    float t = j / 20f;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    float x = 0.5f * (2f * p1.x + (-p0.x + p2.x) * t
                        + (2f * p0.x - 5f * p1.x + 4f * p2.x - p3.x) * t2
                        + (-p0.x + 3f * p1.x - 3f * p2.x + p3.x) * t3);
                    float y = 0.5f * (2f * p1.y + (-p0.y + p2.y) * t
                        + (2f * p0.y - 5f * p1.y + 4f * p2.y - p3.y) * t2
                        + (-p0.y + 3f * p1.y - 3f * p2.y + p3.y) * t3);
                    // Catmull-Rom can swing past its control points, so the radius is clamped at 0
                    // to keep it off the wrong side of the axis.
                    pts.Add(new Vector2(Mathf.Max(0f, x), y));
                }
            }
            pts.Add(c[c.Length - 1]);
        }
    }
}
