using UnityEngine;

namespace JalnoNor.Planet
{
    /// <summary>
    /// The 6n*n base points: each face's tan-corrected unit directions f(a,b) = normalize(N + U*tan(a*pi/4) + V*tan(b*pi/4)), a,b in -1..1. height/tone/maria are the relief-free layers, and the lump, hill and crater fields carry the remaining position contributions at point resolution, so a scrub can recompose in place.
    /// </summary>
    public class PlanetGrid
    {
        public int n;                       // points per face side
        public Vector3[][] dir;             // unit direction per point
        public float[][] height;            // the relief-free radial offset (NOT the final surface)
        public float[][] tone;              // gray-space tone
        public float[][] maria;
        /// <summary>
        /// Any writer of these layers must keep this sum in step, because the live edit rebuilds
        /// only the position from it.
        /// </summary>
        public float[][] lump, hill, crater;  // the remaining position contributions; the full radial offset is their sum plus `height`
        public int[][] seamGroups;

        public PlanetGrid(int pointsPerSide)
        {
            // At least 3 points per side, so step never divides by zero.
            n = Mathf.Max(3, pointsPerSide);
            dir = new Vector3[PlanetFaces.Count][]; height = new float[PlanetFaces.Count][]; tone = new float[PlanetFaces.Count][]; maria = new float[PlanetFaces.Count][];
            lump = new float[PlanetFaces.Count][]; hill = new float[PlanetFaces.Count][]; crater = new float[PlanetFaces.Count][];
            float step = 2f / (n - 1);
            for (int f = 0; f < PlanetFaces.Count; f++)
            {
                dir[f] = new Vector3[n * n]; height[f] = new float[n * n]; tone[f] = new float[n * n]; maria[f] = new float[n * n]; lump[f] = new float[n * n]; hill[f] = new float[n * n]; crater[f] = new float[n * n];
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                        dir[f][i * n + j] = PlanetFaces.Dir(f, -1f + j * step, -1f + i * step);
            }
        }

        public int PointCount { get { return n * n * PlanetFaces.Count; } }

        /// <summary>
        /// Continuous grid position of a face coordinate (-1..1).
        /// </summary>
        public float GridOf(float c)
        {
            // Capped just under n - 1 so the integer cell plus one neighbour stays in range at the
            // +1 edge.
            return Mathf.Clamp((c + 1f) * 0.5f * (n - 1), 0f, n - 1.001f);
        }

        /// <summary>
        /// Bilinear read of a grid-sized float array at a face coordinate (u along a row, v across rows).
        /// </summary>
        public float Sample(float[] arr, float u, float v)
        {
            float gu = GridOf(u), gv = GridOf(v);
            int u0 = (int)gu, v0 = (int)gv;
            float fu = gu - u0, fv = gv - v0;
            int i = v0 * n + u0;
            // Reads the four corners of the cell; the clamp in GridOf keeps i + n + 1 inside the
            // array.
            return (arr[i] * (1f - fu) + arr[i + 1] * fu) * (1f - fv) + (arr[i + n] * (1f - fu) + arr[i + n + 1] * fu) * fv;
        }
    }
}
