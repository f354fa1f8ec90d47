using UnityEngine;

namespace JalnoNor.Planet
{
    // The UV layout the planet paint lives in: six square pieces, one per face of a cube,
    // laid out three across and two down, each a separate island in the same sheet.
    //
    // Each piece carries a gutter around its square, so painting that bleeds across a UV seam
    // lands in that strip instead of spilling into the pixels of the piece next door.
    public static class PlanetUv
    {
        public const int Columns = 3;
        public const int Rows = 2;
        public static int gutterTexels = 4;   // the gutter's width in texels

        // the gutter as a fraction of the sheet
        public static float PadU(int size) { return (float)gutterTexels / Mathf.Max(16, size); }
        /// <summary>
        /// Same as PadU because the sheet is square; sizes under 16 count as 16 so the gutter never
        /// grows past a quarter of the sheet.
        /// </summary>
        public static float PadV(int size) { return (float)gutterTexels / Mathf.Max(16, size); }

        // face f (0..5) and where on that face, -1..1 each way: the UVs of a mesh corner
        public static Vector2 ToUv(int f, float a, float b, int size)
        {
            // Faces fill the sheet row by row: faces 0..2 on row 0, 3..5 on row 1, so face 4 is
            // column 1, row 1.
            int c = f % Columns, r = f / Columns;
            float cw = 1f / Columns, ch = 1f / Rows;  // a piece and its gutter, as sheet sizes
            float px = PadU(size), pz = PadV(size);

            // Maps -1..1 into the piece's inner square, one gutter in from each side; at size 2048
            // the gutter is 4/2048 of the sheet, about 0.002.
            return new Vector2(c * cw + px + (a + 1f) * 0.5f * (cw - 2f * px),
                               r * ch + pz + (b + 1f) * 0.5f * (ch - 2f * pz));
        }

        // a UV back to the face and to the spot on it, -1..1 each way.
        // What it returns isn't clamped, so a UV in the gutter lands just outside -1..1.
        public static int FromUv(float u, float v, int size, out float a, out float b)
        {
            // Clamped so u = 1.0 exactly stays in the last column instead of indexing a fourth
            // one.
            int c = Mathf.Clamp(Mathf.FloorToInt(u * Columns), 0, Columns - 1);
            int r = Mathf.Clamp(Mathf.FloorToInt(v * Rows), 0, Rows - 1);
            float cw = 1f / Columns, ch = 1f / Rows;
            float px = PadU(size), pz = PadV(size);

            // The exact inverse of ToUv for the same size; passing a different size shifts every
            // point by the gutter difference.
            a = (u - c * cw - px) / (cw - 2f * px) * 2f - 1f;
            b = (v - r * ch - pz) / (ch - 2f * pz) * 2f - 1f;
            // Same face numbering as ToUv: row times Columns plus column.
            return r * Columns + c;
        }
    }
}
