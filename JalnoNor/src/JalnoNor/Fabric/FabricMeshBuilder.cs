/*
 * Turns FabricSettings into a cloth mesh. Width and height are clamped to at least 0.05, and the
 * detail level picks a segment count from FabricSettings.DetailSegments. FabricGeometry then fills
 * shared lists of 2D positions, panel ids, UVs and triangle indices, and these go to
 * FabricPosable.Create under the kind's name. A round rug becomes a disc, a two-panel curtain two
 * side-by-side grids, and anything else one grid, with grommet holes for a flag that has no
 * header. EstimateVertices repeats the segment arithmetic to predict a vertex count without
 * building anything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Integrated geometry for Fabric: plane / round rug / curtain.
    /// </summary>
    public static class FabricMeshBuilder
    {
        public static FabricPosable Build(FabricSettings s)
        {
            float w = Mathf.Max(0.05f, s.W), h = Mathf.Max(0.05f, s.H);
            // Clamping the detail level means any value, even one out of range, picks a valid
            // table entry.
            int seg = FabricSettings.DetailSegments[Mathf.Clamp(s.detail, 0, FabricSettings.DetailSegments.Length - 1)];

            List<Vector2> xy = new List<Vector2>();
            List<byte> panel = new List<byte>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();

            if (s.kind == FabricKind.RoundRug)
            {
                // Only the width sets the disc; H is ignored. It has seg/2 rings and seg*2 points
                // around each ring, so seg 64 gives 32 rings of 128.
                FabricGeometry.AddDisc(xy, panel, uv, tris, w * 0.5f, seg / 2, seg * 2);
            }
            else
            {
                float maxDim = Mathf.Max(w, h);
                // The longer side gets seg quads and the shorter side a proportional share, never
                // fewer than 8. For example, seg 64 with w 2 and h 1 gives nx 64 and ny 32.
                int nx = Mathf.Max(8, Mathf.RoundToInt(seg * w / maxDim));
                int ny = Mathf.Max(8, Mathf.RoundToInt(seg * h / maxDim));
                List<Vector3> holes = null;
                if (s.kind == FabricKind.Flag && s.HeaderWidth() <= 0f && s.GrommetN() > 0)
                    holes = FabricTrim.GrommetHoles(s);
                if (s.kind == FabricKind.Curtain && s.panels == 2)
                {
                    // Both halves pass the full w and h for their UVs, so the picture runs across
                    // the pair. Each half has its own vertices at x = w/2, so the panels are not
                    // joined.
                    int nxH = Mathf.Max(4, nx / 2);
                    FabricGeometry.AddGrid(xy, panel, uv, tris, 0, w * 0.5f, 0, h, nxH, ny, 0, w, h, null);
                    FabricGeometry.AddGrid(xy, panel, uv, tris, w * 0.5f, w, 0, h, nxH, ny, 1, w, h, null);
                }
                else
                {
                    FabricGeometry.AddGrid(xy, panel, uv, tris, 0, w, 0, h, nx, ny, 0, w, h, holes);
                }
            }

            return FabricPosable.Create(KindName(s.kind), xy.ToArray(), null,
                panel.ToArray(), uv.ToArray(), tris.ToArray());
        }

        public static int EstimateVertices(FabricSettings s, int detail)
        {
            int seg = FabricSettings.DetailSegments[Mathf.Clamp(detail, 0, FabricSettings.DetailSegments.Length - 1)];
            if (s.kind == FabricKind.RoundRug) return 1 + (seg/2) * (seg*2);
            float maxDim = Mathf.Max(s.W, s.H);
            int nx = Mathf.Max(8, Mathf.RoundToInt(seg * s.W / maxDim));
            int ny = Mathf.Max(8, Mathf.RoundToInt(seg * s.H / maxDim));
            if (s.kind == FabricKind.Curtain && s.panels == 2)
            {
                int nxH = Mathf.Max(4, nx / 2);
                return 2 * (nxH + 1) * (ny + 1);
            }
            // Grommet holes drop triangles but keep every vertex, so a flag's count is the plain
            // grid's. For example, nx 40 and ny 30 give 41 × 31 = 1271.
            return (nx + 1) * (ny + 1);
        }

        public static string KindName(FabricKind k)
        {
            switch (k)
            {
                // Export removes the spaces from these names for its file stem, so "Round Rug"
                // becomes "RoundRug".
                case FabricKind.Rug: return "Rug";
                case FabricKind.RoundRug: return "Round Rug";
                case FabricKind.Flag: return "Flag";
                default: return "Curtain";
            }
        }
    }
}
