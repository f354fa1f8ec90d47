/*
 * Decodes a TGA byte array into top-row-first Color32 pixels, or into a failure with a readable
 * reason. Decode parses the fixed 18-byte header and rejects unsupported types and depths. It then
 * reads an optional colour map and unpacks raw or run-length packets into a buffer in file order,
 * calling Pixel for each stored value. A last pass reorders that buffer by the descriptor's origin
 * bits, so callers never see which corner the file was stored from.
 */
using UnityEngine;

/// <summary>
/// Reads TGA files: true colour (24 or 32 bit), grey (8 bit) and colour-mapped (8 bit index
/// into a 24 or 32 bit map), raw or run-length encoded, in any of the four origin corners.
/// Pixels come back top row first. Anything else fails with a reason.
/// </summary>
public static class TgaDecoder
{
    public static DecodedImage Decode(byte[] data)
    {
        if (data == null || data.Length < 18) return DecodedImage.Fail("The file is too short to be a TGA.");
        int idLength = data[0], mapType = data[1], type = data[2];
        // Two-byte header fields are little-endian: the bytes 0x00 0x02 give 512.
        int mapFirst = data[3] | data[4] << 8, mapLength = data[5] | data[6] << 8, mapBits = data[7];
        int w = data[12] | data[13] << 8, h = data[14] | data[15] << 8, bits = data[16], desc = data[17];
        // Types 9, 10 and 11 are run-length forms of 1, 2 and 3, so type 10 becomes run-length
        // true colour with base type 2.
        bool rle = type >= 9 && type <= 11;
        int baseType = rle ? type - 8 : type;
        if (baseType < 1 || baseType > 3) return DecodedImage.Fail("TGA image type " + type + " is not supported.");
        if (w <= 0 || h <= 0) return DecodedImage.Fail("The TGA has no pixels (" + w + " x " + h + ").");
        int bpp = bits / 8;
        if (baseType == 2 && bpp != 3 && bpp != 4) return DecodedImage.Fail("A " + bits + "-bit true-colour TGA is not supported.");
        if (baseType != 2 && bpp != 1) return DecodedImage.Fail("A " + bits + "-bit grey or indexed TGA is not supported.");

        int at = 18 + idLength;
        Color32[] map = null;
        if (mapType == 1)
        {
            // Rounds entry bits up to whole bytes: 24 gives 3 and 32 gives 4.
            int mb = (mapBits + 7) / 8;
            if (baseType == 1 && mb != 3 && mb != 4) return DecodedImage.Fail("A " + mapBits + "-bit colour map is not supported.");
            if (at + mapLength * mb > data.Length) return DecodedImage.Fail("The TGA colour map is cut short.");
            // The map is sized so a stored index reads it directly: with first entry 16 and length
            // 256 it holds 272 slots, and the first 16 stay default.
            map = new Color32[mapFirst + mapLength];
            for (int i = 0; i < mapLength; i++)
            {
                int p = at + i * mb;
                // Map entries, like true-colour pixels, are stored blue, green, red, so the bytes
                // are swapped into Color32 order.
                map[mapFirst + i] = new Color32(data[p + 2], data[p + 1], data[p], mb == 4 ? data[p + 3] : (byte)255);
            }
            at += mapLength * mb;
        }
        if (baseType == 1 && map == null) return DecodedImage.Fail("The indexed TGA has no colour map.");

        var file = new Color32[w * h];
        int n = 0;
        while (n < file.Length)
        {
            int run = 1;
            bool repeat = false;
            if (rle)
            {
                if (at >= data.Length) return DecodedImage.Fail("The TGA pixel data is cut short.");
                byte head = data[at++];
                // The low seven bits hold the count minus one and the high bit marks a repeat
                // packet: 0x83 is four copies of one pixel, and 0x02 is three raw pixels.
                run = (head & 0x7F) + 1;
                repeat = (head & 0x80) != 0;
            }
            // A run that would pass the end of the image is cut at the last pixel.
            for (int k = 0; k < run && n < file.Length; k++)
            {
                if (k == 0 || !repeat)
                {
                    if (at + bpp > data.Length) return DecodedImage.Fail("The TGA pixel data is cut short.");
                    file[n] = Pixel(data, at, baseType, bpp, map);
                    at += bpp;
                }
                else file[n] = file[n - 1];
                n++;
            }
        }

        // Flip into top-down rows, left to right, from whichever corner the file starts at.
        bool topFirst = (desc & 0x20) != 0, rightFirst = (desc & 0x10) != 0;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // With a bottom-left origin (neither bit set), output row 0 takes file row h - 1,
                // so a 4-row image is read starting from file row 3.
                int sy = topFirst ? y : h - 1 - y, sx = rightFirst ? w - 1 - x : x;
                px[y * w + x] = file[sy * w + sx];
            }
        return DecodedImage.From(w, h, px);
    }

    static Color32 Pixel(byte[] d, int p, int baseType, int bpp, Color32[] map)
    {
        if (baseType == 3) return new Color32(d[p], d[p], d[p], 255);
        // An index past the end of the map gives opaque black.
        if (baseType == 1) return d[p] < map.Length ? map[d[p]] : new Color32(0, 0, 0, 255);
        return new Color32(d[p + 2], d[p + 1], d[p], bpp == 4 ? d[p + 3] : (byte)255);
    }
}
