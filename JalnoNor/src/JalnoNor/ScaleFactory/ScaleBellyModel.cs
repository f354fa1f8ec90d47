/*
 * Splits the space around a body into jittered cellular plates and reports whether each plate lies
 * in a belly band that faces away from the body's up direction. Build copies a ScaleBodyFrame, or
 * a default one when the frame is null, and derives the lattice size, band cosine, jitter and
 * seed. Plate maps a world point into lattice units with ToLat and finds the nearest feature point
 * among the 27 surrounding cells. A second pass measures how far the point is from that plate's
 * border. Every random value comes from hashing integer cell indices, so the same point always
 * gives the same answer.
 */
using System;
using UnityEngine;

namespace JalnoNor.ScaleFactory
{

    public class ScaleBellyModel
    {

        public Vector3 center;
        public Vector3 axis;
        public Vector3 up;
        public Vector3 side;
        /// <summary>
        /// Lattice cell size in world units along up and side; along the axis a cell measures G *
        /// squash.
        /// </summary>
        public double G;
        public double squash;
        /// <summary>
        /// Cosine of the widest angle between a plate's up/side offset and straight down that still
        /// counts as belly.
        /// </summary>
        public double cosBand;
        public double jit;
        public uint seed;

        public static ScaleBellyModel Build(ScaleStyle st, ScaleKnobs k,
                                            double w, ScaleBodyFrame f, uint seed)
        {
            var b = new ScaleBellyModel();
            var fr = f ?? new ScaleBodyFrame();
            b.center = fr.center; b.axis = fr.axis; b.up = fr.up; b.side = fr.side;
            // The 1e-9 floor keeps the divisions in ToLat finite, and a bellyRatio below 1 is
            // treated as 1, so a plate is never narrower than w.
            b.G = Math.Max(1e-9, w * Math.Max(1.0, st.bellyRatio));
            b.squash = Math.Max(0.2, st.squash);
            // The band angle is bellyBand * 110 degrees, clamped to 5..170; for example, bellyBand
            // 0.5 gives 55 degrees and cosBand ≈ 0.574.
            double band = Math.Max(5.0, Math.Min(170.0, st.bellyBand * 110.0));
            b.cosBand = Math.Cos(band * Math.PI / 180.0);
            // Each feature point moves by (To01 - 0.5) * jit per axis, so jitter grows linearly
            // with irregularity (0.12 per unit).
            b.jit = 0.06 * k.irregularity * 2.0;
            // Salting with 311 keeps these points apart from the 301 to 303 salts that
            // ScaleDetailField derives from the same seed.
            b.seed = ScaleNoise.Hash(seed, 311);
            return b;
        }

        /// <summary>
        /// Projects the offset from center onto axis, up and side and divides by the cell size. The
        /// result is lattice coordinates whose integer parts name a cell.
        /// </summary>
        void ToLat(double x, double y, double z, out double lx, out double ly, out double lz)
        {
            double dx = x - center.x, dy = y - center.y, dz = z - center.z;
            lx = (dx * axis.x + dy * axis.y + dz * axis.z) / (G * squash);
            ly = (dx * up.x + dy * up.y + dz * up.z) / G;
            lz = (dx * side.x + dy * side.y + dz * side.z) / G;
        }

        /// <summary>
        /// Gives the deterministic feature point of cell (i, j, q): the cell centre plus a hashed
        /// offset on each axis.
        /// </summary>
        void Point(int i, int j, int q, out double cx, out double cy, out double cz)
        {
            uint s = ScaleNoise.Hash(i, j, q, seed);
            cx = i + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 1)) - 0.5) * jit;
            cy = j + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 2)) - 0.5) * jit;
            cz = q + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 3)) - 0.5) * jit;
        }

        /// <summary>
        /// Takes lattice coordinates. Only the up/side direction matters, so the G scaling does not
        /// change the outcome. A point on the body axis counts as belly.
        /// </summary>
        bool OnBelly(double cx, double cy, double cz)
        {

            double hy = cy * G, hz = cz * G;
            double rr = Math.Sqrt(hy * hy + hz * hz);
            if (rr < 1e-12) return true;
            // -hy/rr is the cosine of the angle to the down direction; a centre 45 degrees off
            // down gives 0.707, which passes a 0.574 band.
            return (-hy / rr) >= cosBand;
        }

        /// <summary>
        /// Returns whether the nearest plate is on the belly. The edge distances, dist and
        /// worldCenter are all in lattice units, apart from worldCenter, which is in world units.
        /// </summary>
        public bool Plate(double x, double y, double z,
                          out double edge, out double dist, out double edgeToBand,
                          out Vector3 worldCenter, out double rnd, out double speck,
                          out uint hash, out bool nubOn, double nubChance)
        {

            double fx, fy, fz;
            ToLat(x, y, z, out fx, out fy, out fz);
            int homeI = (int)Math.Floor(fx), homeJ = (int)Math.Floor(fy), homeK = (int)Math.Floor(fz);
            double best = double.MaxValue;
            double bpx = 0, bpy = 0, bpz = 0;
            int pi = 0, pj = 0, pk = 0;
            // First pass: the squared distance to the feature point of each cell in the 3x3x3
            // block around the home cell, keeping the smallest.
            for (int dk = -1; dk <= 1; dk++)
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int i = homeI + di, j = homeJ + dj, q = homeK + dk;
                        double cx, cy, cz;
                        Point(i, j, q, out cx, out cy, out cz);
                        double ex = fx - cx, ey = fy - cy, ez = fz - cz;
                        double d2 = ex * ex + ey * ey + ez * ez;
                        if (d2 < best)
                        {
                            best = d2; bpx = cx; bpy = cy; bpz = cz;
                            pi = i; pj = j; pk = q;
                        }
                    }

            bool onBelly = OnBelly(bpx, bpy, bpz);
            edge = double.MaxValue;
            edgeToBand = double.MaxValue;
            // Second pass: m is the distance from the point to the bisecting plane between the
            // nearest feature point and a neighbour. For example, with best 0.04, a neighbour at
            // squared distance 0.36 and the two points 1 apart, m = 0.16.
            for (int dk = -1; dk <= 1; dk++)
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int i = homeI + di, j = homeJ + dj, q = homeK + dk;
                        if (i == pi && j == pj && q == pk) continue;
                        double cx, cy, cz;
                        Point(i, j, q, out cx, out cy, out cz);
                        double nx = cx - bpx, ny = cy - bpy, nz = cz - bpz;
                        double nn = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        if (nn < 1e-12) continue;
                        double ddx = fx - cx, ddy = fy - cy, ddz = fz - cz;
                        double m = (ddx * ddx + ddy * ddy + ddz * ddz - best) / (2.0 * nn);
                        // A belly plate records its nearest border of any kind in edge. A
                        // non-belly plate records only its nearest border with a belly plate in
                        // edgeToBand. The unused output stays at double.MaxValue.
                        if (onBelly) { if (m < edge) edge = m; }
                        else if (OnBelly(cx, cy, cz) && m < edgeToBand) edgeToBand = m;
                    }

            dist = Math.Sqrt(best);
            // The extra salt keeps the plate's random values independent of the hashes that placed
            // its feature point.
            uint s = ScaleNoise.Hash(pi, pj, pk, seed ^ 0x5bd1u);
            hash = s;
            rnd = ScaleNoise.To01(ScaleNoise.Hash(s, 3));
            speck = ScaleNoise.To01(ScaleNoise.Hash(s, 4));
            nubOn = ScaleNoise.To01(ScaleNoise.Hash(s, 5)) < nubChance;

            // Inverse of ToLat: scales the feature point back to world lengths and rebuilds it
            // from the frame vectors.
            double wt = bpx * G * squash;
            double wu = bpy * G;
            double wv = bpz * G;
            worldCenter = new Vector3(
                (float)(center.x + axis.x * wt + up.x * wu + side.x * wv),
                (float)(center.y + axis.y * wt + up.y * wu + side.y * wv),
                (float)(center.z + axis.z * wt + up.z * wu + side.z * wv));
            return onBelly;
        }
    }
}
