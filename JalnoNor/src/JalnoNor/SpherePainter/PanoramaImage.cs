// The project's panorama file handling for the sphere painter: picking, header peeks, size limits, aspect checks, one-time downscale.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// An equirectangular panorama is 2:1. Wider strips (at least <see cref="LoopMinAspect"/>:1) can be
    /// wrapped as a 360-degree wall. The canvas is held to <see cref="MaxCanvasWidth"/>, so bigger
    /// files are offered a single resize at open (never resampled again afterwards).
    /// </summary>
    public static class PanoramaImage
    {
        /// <summary>
        /// This is the widest canvas allowed; wider files get the one-time fit offered by
        /// SuggestedFitSize.
        /// </summary>
        public const int MaxCanvasWidth = 8192;
        /// <summary>
        /// The hard limit on either side, checked by ExceedsDecodableSize before loading.
        /// </summary>
        public const int MaxDecodeSide = 16384;
        /// <summary>
        /// The tolerance is relative: IsPanoramaAspect accepts 2 ± 0.06, so 2100 x 1024 (2.05)
        /// passes and 2200 x 1024 (2.15) fails.
        /// </summary>
        public const float AspectTolerance = 0.03f;
        /// <summary>
        /// IsLoopAspect's threshold; aspects between the 2:1 band and 2.5 pass neither check.
        /// </summary>
        public const float LoopMinAspect = 2.5f;
        /// <summary>Paint layers a canvas is budgeted for (RGBA32 each).</summary>
        public const int BudgetLayers = 4;

        /// <summary>
        /// Offers a single-file dialog filtered to panorama extensions. The callback is always
        /// invoked, with the first pick's path or with null when nothing usable was chosen, so
        /// callers handle cancel there.
        /// </summary>
        public static void PickPath(string title, Action<string> onPicked)
        {
            IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel(title, "",
                new[] { new TriLibCore.SFB.ExtensionFilter("Panoramas", "jpg", "jpeg", "png", "tga", "exr", "hdr", "psd") }, false);
            string path = picks != null && picks.Count > 0 && picks[0] != null && !string.IsNullOrEmpty(picks[0].Name) ? picks[0].Name : null;
            if (onPicked != null) onPicked(path);
        }

        /// <summary>Reads width and height from a PNG or JPEG header without decoding; false for other or unreadable files.</summary>
        public static bool PeekSize(string path, out int width, out int height)
        {
            // The outs are zeroed first, so every false return leaves 0 x 0.
            width = height = 0;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] head = new byte[24];
                    // Twenty-four bytes cover the PNG signature and the IHDR width and height,
                    // stored big-endian at offsets 16 to 23.
                    if (fs.Read(head, 0, 24) < 24) return false;
                    if (head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
                    {
                        width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                        height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                        return width > 0 && height > 0;
                    }
                    // A JPEG must start with FF D8; markers are then walked from offset 2.
                    if (head[0] != 0xFF || head[1] != 0xD8) return false;
                    fs.Position = 2;
                    while (fs.Position < fs.Length)
                    {
                        int b = fs.ReadByte();
                        // Bytes outside a marker are skipped one at a time, and runs of FF fill
                        // bytes are collapsed.
                        if (b != 0xFF) continue;
                        int marker = fs.ReadByte();
                        while (marker == 0xFF) marker = fs.ReadByte();
                        // ReadByte returns -1 at the end of the stream.
                        if (marker < 0) return false;
                        // Markers without a length field (SOI, TEM and RST0 to RST7) carry no
                        // segment to skip.
                        if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                        int len = (fs.ReadByte() << 8) | fs.ReadByte();
                        // C0 to CF are frame headers except C4, C8 and CC; a frame payload holds a
                        // precision byte, then the big-endian height and width.
                        bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                        if (sof)
                        {
                            fs.ReadByte();
                            height = (fs.ReadByte() << 8) | fs.ReadByte();
                            width = (fs.ReadByte() << 8) | fs.ReadByte();
                            return width > 0 && height > 0;
                        }
                        // Any other segment is skipped by its length, which counts its own two
                        // length bytes.
                        fs.Position += len - 2;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Non-PNG, non-JPEG or truncated files, and any IO exception caught above, end here.
            return false;
        }

        /// <summary>True (with the fit size) when the image is wider than the canvas limit; the fit keeps the aspect.</summary>
        public static bool SuggestedFitSize(int width, int height, out int fitW, out int fitH)
        {
            fitW = width;
            fitH = height;
            // Returns false at or under the limit and for non-positive sizes; for example 16000 x
            // 8000 fits to 8192 x 4096.
            if (width <= MaxCanvasWidth || width <= 0 || height <= 0) return false;
            fitW = MaxCanvasWidth;
            fitH = Mathf.Max(1, Mathf.RoundToInt(height * (MaxCanvasWidth / (float)width)));
            return true;
        }

        public static bool ExceedsDecodableSize(int width, int height, out string message)
        {
            // Either side over MaxDecodeSide fails, whatever the aspect.
            bool too = width > MaxDecodeSide || height > MaxDecodeSide;
            message = too ? "This panorama is " + width + " x " + height + "; JalnoNor can decode at most " + MaxDecodeSide
                + " pixels a side. Save a smaller copy and open that." : "";
            return too;
        }

        public static bool ExceedsCanvasLimits(int width, int height, out string message)
        {
            // Only the width is limited here; the height follows the width through the fit.
            bool too = width > MaxCanvasWidth;
            message = too ? "A " + width + " x " + height + " panorama is wider than the " + MaxCanvasWidth
                + " pixel canvas; resize it on open or save a smaller copy." : "";
            return too;
        }

        public static long BytesFor(int width, int height)
        {
            // Four bytes per pixel for each budgeted layer; 8192 x 4096 gives 128 MB a layer, or
            // 512 MB in all.
            return (long)width * height * 4L * BudgetLayers;
        }

        public static string CostSentence(int width, int height)
        {
            // Integer division, so the MB figure is truncated.
            return "At " + width + " x " + height + " each paint layer takes about " + ((long)width * height * 4L / (1024 * 1024))
                + " MB of memory.";
        }

        /// <summary>False when the canvas with its layers would need more than half the machine's memory; a note above a quarter.</summary>
        public static bool FitsMemoryBudget(int width, int height, out string message)
        {
            message = "";
            long need = BytesFor(width, height);
            // systemMemorySize is in MB and is treated as at least 1024; on an 8192 MB machine a
            // 512 MB need is under a quarter, so no note is set.
            long have = (long)Mathf.Max(1024, SystemInfo.systemMemorySize) * 1024L * 1024L;
            if (need > have / 2)
            {
                message = "A " + width + " x " + height + " canvas needs about " + need / (1024 * 1024) + " MB with its layers, more than this machine can spare. Open a smaller copy.";
                return false;
            }
            if (need > have / 4) message = "This panorama is large for this machine (" + need / (1024 * 1024) + " MB with its layers); painting may be slow.";
            return true;
        }

        public static bool IsPanoramaAspect(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            // The tolerance is doubled because it is relative to the aspect of 2.
            return Mathf.Abs(width / (float)height - 2f) <= 2f * AspectTolerance;
        }

        public static bool IsLoopAspect(int width, int height)
        {
            return width > 0 && height > 0 && width / (float)height >= LoopMinAspect;
        }

        public static string AspectError(int width, int height, string path)
        {
            // A zero height reports the aspect as 0 instead of dividing by zero.
            float aspect = height > 0 ? width / (float)height : 0f;
            return Path.GetFileName(path) + " is " + width + " x " + height + " (" + aspect.ToString("0.00")
                + ":1). A sphere panorama must be equirectangular, twice as wide as it is tall (2:1).";
        }

        public static Texture2D LoadFromPath(string path, bool forResize, out string error)
        {
            error = "";
            // An empty path returns null with no error text, as a cancelled pick does.
            if (string.IsNullOrEmpty(path)) return null;
            if (!File.Exists(path))
            {
                error = "The panorama file is missing: " + path;
                return null;
            }
            // A failed load sets the error from the loader's LastError; a successful load is named
            // after the file without its extension.
            Texture2D tex = ImageFileLoader.Load(path, false, false);
            if (tex == null) error = "JalnoNor could not read " + Path.GetFileName(path) + ": " + ImageFileLoader.LastError;
            else tex.name = Path.GetFileNameWithoutExtension(path);
            return tex;
        }

        /// <summary>A bilinear box-filtered copy at the new size (the source is left as it is).</summary>
        public static Texture2D Downscale(Texture2D source, int width, int height)
        {
            // Returns null for a missing source or a non-positive size.
            if (source == null || width <= 0 || height <= 0) return null;
            Color32[] src = source.GetPixels32();
            int sw = source.width, sh = source.height;
            Color32[] dst = new Color32[width * height];
            // sx and sy are the source pixels per output pixel. The step counts round them up, so
            // 16000 to 8192 gives sx of about 1.95 and 2 samples across, taken at the centres of
            // equal parts of the footprint.
            float sx = sw / (float)width, sy = sh / (float)height;
            int stepsX = Mathf.Max(1, Mathf.CeilToInt(sx)), stepsY = Mathf.Max(1, Mathf.CeilToInt(sy));
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    int count = 0;
                    for (int j = 0; j < stepsY; j++)
                    {
                        // Sample positions are clamped to the last row and column, and at least
                        // one sample is taken, so count is never zero.
                        int py = Mathf.Min(sh - 1, (int)(y * sy + (j + 0.5f) * sy / stepsY));
                        for (int i = 0; i < stepsX; i++)
                        {
                            int px = Mathf.Min(sw - 1, (int)(x * sx + (i + 0.5f) * sx / stepsX));
                            Color32 c = src[py * sw + px];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                            count++;
                        }
                    }
                    // Averages are truncated to bytes, not rounded.
                    dst[y * width + x] = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), (byte)(a / count));
                }
            }
            // Makes an RGBA32 copy without mipmaps that keeps the source name; Apply uploads the
            // pixels.
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = source.name };
            t.SetPixels32(dst);
            t.Apply(false);
            return t;
        }
    }
}
