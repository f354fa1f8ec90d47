using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Levels the dark (not kept) cells of a vertex grid to one floor depth.
    /// </summary>
    public static class PhotoMeshBlackFloor
    {
        /// <summary>
        /// Sets every dark cell to the floor depth: the mean depth of the dark
        /// cells that touch no lit cell, or of all dark cells when each one
        /// touches a lit cell. Returns how many cells changed.
        /// </summary>
        public static int Snap(Vector3[] verts, bool[] keep, int gw, int gh, out float floorZ)
        {
            floorZ = 0f;
            // Grids smaller than 2x2 or arrays shorter than gw*gh are left untouched with floorZ
            // 0.
            if (verts == null || keep == null || gw < 2 || gh < 2) return 0;
            int n = gw * gh;
            if (verts.Length < n || keep.Length < n) return 0;

            // The floor is averaged, NOT minimised, so one low texel cannot
            // set it.
            double innerSum = 0d, regionSum = 0d;
            int innerN = 0, regionN = 0, lit = 0;

            // Only dark cells with no lit neighbour count toward the floor; the
            // whole dark region is the fallback.
            for (int j = 0; j < gh; j++)
            {
                for (int i = 0; i < gw; i++)
                {
                    int k = j * gw + i;
                    if (keep[k])
                    {
                        lit++;
                        continue;
                    }
                    float z = verts[k].z;
                    regionSum += z;
                    regionN++;
                    // Dark cells on the rim of the lit area still count toward the fallback mean.
                    if (TouchesLit(keep, gw, gh, i, j)) continue;
                    innerSum += z;
                    innerN++;
                }
            }

            // Nothing to level without both lit and dark cells.
            if (regionN == 0 || lit == 0) return 0;

            floorZ = innerN > 0
                ? (float)(innerSum / innerN)
                : (float)(regionSum / regionN);

            int changed = 0;
            for (int k = 0; k < n; k++)
            {
                if (keep[k]) continue;
                Vector3 v = verts[k];
                // Exact comparison counts only cells whose depth actually moves.
                if (v.z != floorZ) { v.z = floorZ; verts[k] = v; changed++; }
            }
            return changed;
        }

        /// <summary>True when any of the eight neighbours is a kept (lit) cell.</summary>
        private static bool TouchesLit(bool[] keep, int gw, int gh, int x, int j)
        {
            for (int dj = -1; dj <= 1; dj++)
            {
                int nj = j + dj;
                if (nj < 0 || nj >= gh) continue;
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    int ni = x + di;
                    if (ni < 0 || ni >= gw) continue;
                    if (keep[nj * gw + ni]) return true;
                }
            }
            return false;
        }
    }
}
