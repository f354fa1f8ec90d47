/*
 * Converts between six cube face textures and a 4 by 3 horizontal cross image, and tells whether a
 * 4:3 image really is such a cross. CellCol and CellRow give each face index its cell, with row 0
 * as the top band. Unity texture rows start at the bottom, so every pixel copy flips the row with
 * height - row*face - face + y. DeadCellsLookBlank checks the six unused cells before Slice cuts
 * the faces out, and Compose reverses Slice by writing the faces into a canvas filled with one
 * colour.
 */
using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.Skybox
{
    public static class SkyboxCrossLayout
    {
        public const int Columns = 4;
        public const int Rows = 3;
        public const float CrossAspect = (float)Columns / Rows;
        /// <summary>
        /// Accepted width-to-height window around 4:3 (1.333): 4096 x 3072 passes, 1920 x 1080
        /// (1.78) does not.
        /// </summary>
        public const float MinAspect = 1.3f;
        public const float MaxAspect = 1.37f;
        public const int BlankTolerance = 16;
        public const int BlankSamplesPerAxis = 8;
        /// <summary>
        /// Face index f sits at column CellCol[f], row CellRow[f]: indices 0 and 1 are the top and
        /// bottom of column 1, and 2 to 5 lie along the middle row at columns 1, 3, 0 and 2.
        /// </summary>
        public static readonly int[] CellCol = { 1, 1, 1, 3, 0, 2 };
        public static readonly int[] CellRow = { 0, 2, 1, 1, 1, 1 };

        public static bool IsCrossAspect(int width, int height)
        {
            if (width < Columns || height < Rows)
            {
                return false;
            }
            float ratio = (float)width / height;
            return ratio >= MinAspect && ratio <= MaxAspect;
        }

        public static int FaceSizeFor(int width)
        {
            // Integer division drops spare columns: width 4100 gives face 1025 and an ideal height
            // of 3075.
            return width / Columns;
        }

        public static int IdealHeightFor(int width)
        {
            return FaceSizeFor(width) * Rows;
        }

        public static bool DeadCellsLookBlank(Texture2D image, out string why)
        {
            why = "";
            if (image == null)
            {
                why = "the image could not be read";
                return false;
            }
            int face = FaceSizeFor(image.width);
            if (face < 2)
            {
                why = "it is too small to hold six faces";
                return false;
            }
            bool hasReference = false;
            Color32 reference = new Color32(0, 0, 0, 0);
            // About eight samples per axis in each cell, offset by half a step; a face under 8
            // pixels wide samples every pixel.
            int step = Mathf.Max(1, face / BlankSamplesPerAxis);
            for (int row = 0; row < Rows; row++)
            {
                for (int col = 0; col < Columns; col++)
                {
                    if (IsUsedCell(col, row))
                    {
                        continue;
                    }
                    for (int y = step / 2; y < face; y += step)
                    {
                        for (int x = step / 2; x < face; x += step)
                        {
                            Color32 sample = SampleCell(image, col, row, face, x, y);
                            // The first sample becomes the reference for all six dead cells, so
                            // they must share one colour within 16 per channel, alpha included,
                            // not merely each be flat.
                            if (!hasReference)
                            {
                                reference = sample;
                                hasReference = true;
                            }
                            else if (!Within(sample, reference, BlankTolerance))
                            {
                                why = "the four corner areas of a cross are not blank in it "
                                    + "(they hold picture detail), so it is a 4:3 image rather "
                                    + "than a folded-out cube";
                                return false;
                            }
                        }
                    }
                }
            }
            return hasReference;
        }

        public static bool IsUsedCell(int col, int row)
        {
            for (int f = 0; f < 6; f++)
            {
                if (CellCol[f] == col && CellRow[f] == row)
                {
                    return true;
                }
            }
            return false;
        }

        public static Texture2D[] Slice(Texture2D image, out string error)
        {
            error = "";
            if (image == null)
            {
                error = "The cross image could not be read.";
                return null;
            }
            int face = FaceSizeFor(image.width);
            if (face < 2)
            {
                error = "This cross image is only " + image.width + " x " + image.height +
                        " - too small to hold six faces.";
                return null;
            }
            int width = image.width;
            int height = image.height;
            Color32[] pixels = image.GetPixels32();
            Texture2D[] faces = new Texture2D[6];
            Color32[] cell = new Color32[face * face];
            for (int i = 0; i < 6; i++)
            {
                int col = CellCol[i];
                int row = CellRow[i];
                for (int y = 0; y < face; y++)
                {
                    // Clamping repeats the last row or column when the image is smaller than
                    // 4·face by 3·face; pixels beyond that are ignored. Example: face 1024 in a
                    // 4096 x 3072 image puts row 0 at source rows 2048 to 3071, the top third.
                    int srcRow = Mathf.Clamp(height - row * face - face + y, 0, height - 1) * width;
                    int dst = y * face;
                    for (int x = 0; x < face; x++)
                    {
                        int srcCol = Mathf.Clamp(col * face + x, 0, width - 1);
                        cell[dst + x] = pixels[srcRow + srcCol];
                    }
                }
                // Each face is a new texture returned to the caller.
                Texture2D result = new Texture2D(face, face, TextureFormat.RGBA32,
                    mipChain: false);
                result.SetPixels32(cell);
                result.Apply(updateMipmaps: false);
                result.name = (string.IsNullOrEmpty(image.name) ? "cross" : image.name)
                    + "_" + ((CubeFace)i).ToString();
                result.wrapMode = TextureWrapMode.Clamp;
                faces[i] = result;
            }
            return faces;
        }

        public static Texture2D Compose(Texture2D[] faces, Color32 fill, out string error)
        {
            error = "";
            // Faces must be present, square and all as wide as faces[0].
            if (faces == null || faces.Length < 6)
            {
                error = "A cross needs all six faces.";
                return null;
            }
            for (int i = 0; i < 6; i++)
            {
                if (faces[i] == null)
                {
                    error = "The " + ((CubeFace)i).ToString() + " face is missing.";
                    return null;
                }
                if (faces[i].width != faces[i].height)
                {
                    error = "The " + ((CubeFace)i).ToString() + " face is " + faces[i].width +
                            " x " + faces[i].height + " - cross faces must be square.";
                    return null;
                }
                if (faces[i].width != faces[0].width)
                {
                    error = "The faces are different sizes (" + ((CubeFace)i).ToString() + " is "
                            + faces[i].width + ", " + CubeFace.Up.ToString() + " is " +
                            faces[0].width + ") - a cross needs them all the same.";
                    return null;
                }
            }
            int face = faces[0].width;
            int width = face * Columns;
            int height = face * Rows;
            Color32[] canvas = new Color32[width * height];
            // Every pixel starts as fill, so the six dead cells end up in that colour.
            for (int p = 0; p < canvas.Length; p++)
            {
                canvas[p] = fill;
            }
            for (int i = 0; i < 6; i++)
            {
                int col = CellCol[i];
                int row = CellRow[i];
                Color32[] pixels = faces[i].GetPixels32();
                for (int y = 0; y < face; y++)
                {
                    // No clamping is needed here because the canvas is exactly face*4 by face*3.
                    int dst = (height - row * face - face + y) * width + col * face;
                    int src = y * face;
                    for (int x = 0; x < face; x++)
                    {
                        canvas[dst + x] = pixels[src + x];
                    }
                }
            }
            Texture2D atlas = new Texture2D(width, height, TextureFormat.RGBA32,
                mipChain: false);
            atlas.SetPixels32(canvas);
            atlas.Apply(updateMipmaps: false);
            atlas.wrapMode = TextureWrapMode.Clamp;
            return atlas;
        }
        private static Color32 SampleCell(Texture2D image, int col, int row, int face, int x, int y)
        {
            // Same row flip as Slice, so both read a cell from the same pixels.
            int px = Mathf.Clamp(col * face + x, 0, image.width - 1);
            int py = Mathf.Clamp(image.height - row * face - face + y, 0, image.height - 1);
            return image.GetPixel(px, py);
        }
        private static bool Within(Color32 a, Color32 b, int tolerance)
        {
            // Every channel, alpha included, must lie within the tolerance.
            return Mathf.Abs(a.r - b.r) <= tolerance
                && Mathf.Abs(a.g - b.g) <= tolerance
                && Mathf.Abs(a.b - b.b) <= tolerance
                && Mathf.Abs(a.a - b.a) <= tolerance;
        }
    }
}
