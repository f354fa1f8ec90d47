/*
 * Turns .abr brush files into image stamps. ImportFiles reads each file and hands every decoded
 * tip to the StampManager. Read walks either file layout and calls ReadSample for each sampled
 * brush, which decodes its bounds and pixel rows into a texture. After each entry the parser seeks
 * to that entry's recorded end, so a partly read brush cannot misalign the next one.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Imports Photoshop brush files (.abr) as image stamps. Sampled brushes of the old layout
/// (versions 1 and 2) and of the section layout (version 6 onward, "8BIM" "samp" blocks) are
/// read; each brush's grey tip becomes a white stamp whose alpha is the tip.
/// </summary>
public class AbrImporter : MonoBehaviour
{
    public StampManager stampManager;
    public int lastImportCount;
    public string lastError = "";

    /// <summary>Asks for .abr files and adds their brushes; returns the first new stamp index, or -1.</summary>
    public int ImportFromDialog()
    {
        var items = NativeDialogs.OpenFilePanel("Import Photoshop Brushes", "",
            new[] { new TriLibCore.SFB.ExtensionFilter("Photoshop Brushes", "abr") }, true);
        // A cancelled dialog gives null or an empty list; both mean nothing was imported.
        if (items == null || items.Count == 0) return -1;
        List<string> paths = new List<string>();
        foreach (var item in items)
        {
            if (item != null && item.HasData && !string.IsNullOrEmpty(item.Name)) paths.Add(item.Name);
        }
        return ImportFiles(paths);
    }

    public int ImportFiles(IList<string> paths)
    {
        // Found lazily, including inactive objects, when none is assigned in the inspector.
        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        lastImportCount = 0;
        lastError = "";
        int first = -1;
        if (stampManager == null || paths == null) return -1;
        foreach (string path in paths)
        {
            List<Texture2D> tips;
            try
            {
                tips = Read(File.ReadAllBytes(path));
            }
            catch (System.Exception e)
            {
                // A failed file is logged and skipped while the other files still import;
                // lastError keeps only the most recent failure.
                lastError = Path.GetFileName(path) + ": " + e.Message;
                Debug.LogWarning("[AbrImporter] " + lastError);
                continue;
            }
            string baseName = Path.GetFileNameWithoutExtension(path);
            for (int i = 0; i < tips.Count; i++)
            {
                int index = stampManager.AddImageStampFromTexture(tips[i], baseName + " " + (i + 1), true);
                // A texture the manager rejects is destroyed here.
                if (index < 0) { Destroy(tips[i]); continue; }
                if (first < 0) first = index;
                lastImportCount++;
            }
        }
        return first;
    }

    /// <summary>Every sampled brush tip in an ABR file, as textures.</summary>
    public static List<Texture2D> Read(byte[] data)
    {
        AbrBinaryReader r = new AbrBinaryReader(data);
        List<Texture2D> tips = new List<Texture2D>();
        if (!r.CanRead(4)) throw new InvalidDataException("The file is too short to be a Photoshop brush file.");
        int version = r.ReadUInt16();
        if (version == 1 || version == 2)
        {
            int count = r.ReadUInt16();
            for (int i = 0; i < count && r.CanRead(6); i++)
            {
                int type = r.ReadUInt16();
                int size = r.ReadInt32();
                // The entry's end is taken before its content is read, so Seek(next) lands on the
                // following entry whatever ReadSample consumed; only type 2 entries are decoded.
                int next = r.position + size;
                if (type == 2 && r.CanRead(size))
                {
                    r.Skip(4 + 2);
                    if (version == 2) r.ReadUnicodeString();
                    r.Skip(1 + 8);
                    Texture2D tip = ReadSample(r, next);
                    if (tip != null) tips.Add(tip);
                }
                r.Seek(next);
            }
        }
        else if (version >= 6)
        {
            int sub = r.ReadUInt16();
            while (r.CanRead(12))
            {
                string sig = r.ReadAscii(4);
                string key = r.ReadAscii(4);
                int length = r.ReadInt32();
                // A block without the expected signature, or with a negative length, ends the
                // scan.
                if (sig != "8BIM" || length < 0) break;
                int end = r.position + length;
                if (key == "samp")
                {
                    while (r.position + 4 <= end)
                    {
                        int brushLength = r.ReadInt32();
                        int brushEnd = r.position + brushLength;
                        // A length that is not positive, or one that runs past the section, stops
                        // reading that section.
                        if (brushLength <= 0 || brushEnd > end) break;
                        r.ReadPascalString(1);
                        r.Skip(sub == 1 ? 10 : 264);
                        Texture2D tip = ReadSample(r, brushEnd);
                        if (tip != null) tips.Add(tip);
                        // After each brush, and after each section below, the position is padded
                        // to a multiple of four.
                        r.Seek(brushEnd);
                        while (r.position % 4 != 0 && r.position < end) r.Skip(1);
                    }
                }
                r.Seek(end);
                while (r.position % 4 != 0 && r.position < data.Length) r.Skip(1);
            }
        }
        else
        {
            throw new InvalidDataException("Photoshop brush version " + version + " is not supported.");
        }
        return tips;
    }

    /// <summary>Bounds (top, left, bottom, right), depth, compression, then raw or PackBits rows.</summary>
    static Texture2D ReadSample(AbrBinaryReader r, int end)
    {
        // 19 bytes: four 32-bit bounds, a 16-bit depth and a one-byte compression flag.
        if (!r.CanRead(19)) return null;
        int top = r.ReadInt32(), left = r.ReadInt32(), bottom = r.ReadInt32(), right = r.ReadInt32();
        int depth = r.ReadUInt16();
        int compression = r.ReadByte();
        int width = right - left, height = bottom - top;
        // Empty, inverted or over-8192 bounds, and depths other than 8 or 16, yield no tip.
        // Example: top 0, left 0, bottom 32, right 48 gives a 48 by 32 tip; at depth 8 each row is
        // 48 bytes and the buffer is 1536 bytes.
        if (width <= 0 || height <= 0 || width > 8192 || height > 8192 || (depth != 8 && depth != 16)) return null;
        int bpp = depth / 8;
        int rowBytes = width * bpp;
        byte[] pixels = new byte[rowBytes * height];
        if (compression == 0)
        {
            // Raw pixels must fit both within the data and before the brush's end.
            if (!r.CanRead(pixels.Length) || r.position + pixels.Length > end) return null;
            System.Array.Copy(r.data, r.position, pixels, 0, pixels.Length);
            r.Skip(pixels.Length);
        }
        else
        {
            if (!r.CanRead(height * 2)) return null;
            // Compressed data starts with one 16-bit byte count per row, and each row is then
            // PackBits-decoded into its slot in the buffer.
            int[] rows = new int[height];
            for (int y = 0; y < height; y++) rows[y] = r.ReadUInt16();
            for (int y = 0; y < height; y++)
            {
                if (!r.CanRead(rows[y])) return null;
                r.DecodePackBitsRow(pixels, y * rowBytes, rows[y], rowBytes);
            }
        }
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Only the first byte of each sample is read, so a 16-bit tip keeps one of its two
                // bytes.
                byte v = pixels[y * rowBytes + x * bpp];
                // Rows run top to bottom in the file; textures start at the bottom.
                px[(height - 1 - y) * width + x] = new Color32(255, 255, 255, v);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
