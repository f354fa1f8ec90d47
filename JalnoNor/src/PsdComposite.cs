/*
 * Decodes the merged image section of a Photoshop file into a width-by-height Color32 array. Read
 * starts with the reader at that section. It checks the compression word, decides which planes to
 * keep, and allocates one byte array per kept plane. ReadRaw or ReadPackBits then fills those
 * planes in channel order. ToPixels interleaves them into pixels and reduces 16- and 32-bit
 * samples to one byte. Problems are returned as a failed DecodedImage carrying a message.
 */
using System;
using UnityEngine;

public static class PsdComposite {
    public static DecodedImage Read(AbrBinaryReader r, PsdHeader header, Color32[] palette) {
        int width = header.columns;
        int height = header.rows;
        if (!r.CanRead(2)) {
            return DecodedImage.Fail(PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length));
        }
        int compression = r.ReadUInt16();
        // The offset reported is position minus 2 because the word has already been read. Only 0
        // (raw) and 1 (PackBits) are decoded.
        if (compression == 2 || compression == 3) {
            return DecodedImage.Fail("This Photoshop image stores its flattened preview in a compressed form JalnoNor does not read yet. " +
                "In Photoshop use Image > Mode > 8 Bits/Channel and save the file again, or export it as a PNG." +
                "\n\nDetails: merged image compression " + compression + " at byte " + (r.position - 2) + ".");
        }
        if (compression != 0 && compression != 1) {
            return DecodedImage.Fail(PsdMessages.Damaged("JalnoNor does not recognize how this Photoshop image's flattened preview is stored.") +
                "\n\nDetails: merged image compression " + compression + " at byte " + (r.position - 2) + ".");
        }

        // RGB keeps three color planes and every other accepted mode keeps one. Alpha is the plane
        // right after the colors. It is used only for RGB and Grayscale, only when the header has
        // more channels than colors, and never at depth 1. Example: RGB with 4 channels reads
        // planes 0 to 3 with alpha at 3, while RGB with 3 channels reads 0 to 2 and alphaChannel
        // is -1.
        int colorChannels = header.colorMode == PsdHeader.ModeRgb ? 3
            : header.colorMode == PsdHeader.ModeGrayscale ? 1 : 1;
        bool useAlpha = (header.colorMode == PsdHeader.ModeRgb || header.colorMode == PsdHeader.ModeGrayscale)
            && header.channels > colorChannels && header.depth != 1;
        int alphaChannel = useAlpha ? colorChannels : -1;
        int channelsToRead = useAlpha ? colorChannels + 1 : colorChannels;
        if (header.channels < colorChannels) {
            return DecodedImage.Fail(PsdMessages.Damaged("This Photoshop image does not contain enough color channels for its color mode.") +
                "\n\nDetails: " + header.channels + " channels, " + PsdHeader.ModeName(header.colorMode) + " needs " + colorChannels + ".");
        }

        // Rows are padded to whole bytes: 10 pixels at 1 bit gives (10 + 7) / 8 = 2 bytes. The
        // long math keeps width times depth from overflowing before the limit check.
        int bytesPerRow = (int)(((long)width * header.depth + 7L) / 8L);
        long planeBytes = (long)bytesPerRow * height;
        // This cap keeps the int cast below in range. A 30000x30000 image at 32 bits needs 3.6
        // billion bytes per plane and is refused here.
        if (planeBytes > 805306368L) {
            return DecodedImage.Fail("This Photoshop image is larger than JalnoNor can open. Try resizing it in Photoshop, then open it again." +
                "\n\nDetails: header size " + width + "x" + height + " at " + header.depth + " bits per channel.");
        }
        int planeSize = (int)planeBytes;
        byte[][] planes = new byte[channelsToRead][];
        for (int c = 0; c < channelsToRead; c++) planes[c] = new byte[planeSize];

        if (compression == 0) {
            string error = ReadRaw(r, planes, channelsToRead, planeSize);
            if (error != null) return DecodedImage.Fail(error);
        } else {
            // All header channels are passed because the row table covers every channel in the
            // file, not only the kept ones.
            string error = ReadPackBits(r, planes, channelsToRead, header.channels, height, bytesPerRow);
            if (error != null) return DecodedImage.Fail(error);
        }

        return ToPixels(planes, header, palette, alphaChannel, bytesPerRow);
    }

    /// <summary>
    /// Raw planes are stored whole, one after another, so each kept plane is copied straight from
    /// the reader's buffer. Planes after the kept ones are left unread.
    /// </summary>
    private static string ReadRaw(AbrBinaryReader r, byte[][] planes, int channelsToRead, int planeBytes) {
        for (int c = 0; c < channelsToRead; c++) {
            if (!r.CanRead(planeBytes)) return PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length);
            Array.Copy(r.data, r.position, planes[c], 0, planeBytes);
            r.Skip(planeBytes);
        }
        return null;
    }

    /// <summary>
    /// The compressed rows are preceded by a table of 16-bit row lengths for every row of every
    /// channel, grouped channel by channel. Example: 100 rows and 4 channels give an 800-byte
    /// table, and row 5 of channel 2 has its length at index 2 * 100 + 5 = 205.
    /// </summary>
    private static string ReadPackBits(AbrBinaryReader r, byte[][] planes, int channelsToRead, int totalChannels, int height, int bytesPerRow) {
        long rowTable = (long)height * totalChannels * 2L;
        // The table size is checked as a long before the int cast.
        if (rowTable > int.MaxValue || !r.CanRead((int)rowTable)) {
            return PsdMessages.Truncated("flattened preview") + "\n\nDetails: needs a " + rowTable + "-byte row table (" +
                height + " rows x " + totalChannels + " channels) at byte " + r.position + " of " + r.Length + ".";
        }
        int[] rowLengths = new int[height * totalChannels];
        for (int i = 0; i < rowLengths.Length; i++) rowLengths[i] = r.ReadUInt16();
        for (int c = 0; c < channelsToRead; c++) {
            for (int y = 0; y < height; y++) {
                int rowLength = rowLengths[c * height + y];
                if (!r.CanRead(rowLength)) return PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length);
                r.DecodePackBitsRow(planes[c], y * bytesPerRow, rowLength, bytesPerRow);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the same x from every plane. Indexed pixels fall back to opaque black for a null
    /// palette or an index past its end. Bitmap pixels are always opaque.
    /// </summary>
    private static DecodedImage ToPixels(byte[][] planes, PsdHeader header, Color32[] palette, int alphaChannel, int bytesPerRow) {
        int width = header.columns;
        int height = header.rows;
        int depth = header.depth;
        int mode = header.colorMode;
        Color32[] pixels = new Color32[width * height];
        bool sawAlpha = false;
        bool useAlpha = alphaChannel >= 0 && alphaChannel < planes.Length;
        for (int y = 0; y < height; y++) {
            int rowStart = y * bytesPerRow;
            int target = y * width;
            for (int x = 0; x < width; x++) {
                byte alpha = 255;
                if (useAlpha) {
                    alpha = Sample(planes[alphaChannel], rowStart, x, depth);
                    if (alpha != 0) sawAlpha = true;
                }
                Color32 pixel;
                if (mode == PsdHeader.ModeRgb) {
                    pixel = new Color32(Sample(planes[0], rowStart, x, depth), Sample(planes[1], rowStart, x, depth),
                        Sample(planes[2], rowStart, x, depth), alpha);
                } else if (mode == PsdHeader.ModeIndexed) {
                    int index = planes[0][rowStart + x];
                    pixel = palette != null && index < palette.Length ? palette[index] : new Color32(0, 0, 0, 255);
                    pixel.a = alpha;
                } else if (mode == PsdHeader.ModeBitmap) {
                    // One bit per pixel, high bit first, with a set bit meaning black. Example: x
                    // = 10 reads row byte 1 shifted right by 7 - 2 = 5.
                    bool dark = ((planes[0][rowStart + (x >> 3)] >> (7 - (x & 7))) & 1) != 0;
                    byte value = dark ? (byte)0 : (byte)255;
                    pixel = new Color32(value, value, value, 255);
                } else {
                    byte value = Sample(planes[0], rowStart, x, depth);
                    pixel = new Color32(value, value, value, alpha);
                }
                pixels[target + x] = pixel;
            }
        }
        // An alpha plane that is zero everywhere would hide the whole image, so in that case every
        // pixel is made opaque.
        if (useAlpha && !sawAlpha) {
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }
        return DecodedImage.From(width, height, pixels);
    }

    /// <summary>
    /// At depth 16 the first of the two bytes is the high byte, because Photoshop stores samples
    /// big-endian. At depth 32 the four bytes form a float's bits, which go through the sRGB curve.
    /// </summary>
    private static byte Sample(byte[] plane, int rowStart, int x, int depth) {
        if (depth == 8) return plane[rowStart + x];
        if (depth == 16) return plane[rowStart + x * 2];
        int o = rowStart + x * 4;
        return LinearFloatToSrgbByte(BitsToFloat((uint)plane[o] << 24 | (uint)plane[o + 1] << 16 | (uint)plane[o + 2] << 8 | plane[o + 3]));
    }

    /// <summary>
    /// Every BitsToFloat call reuses this one static buffer.
    /// </summary>
    private static readonly byte[] scratch = new byte[4];

    private static float BitsToFloat(uint bits) {
        scratch[0] = (byte)(bits & 0xFF);
        scratch[1] = (byte)((bits >> 8) & 0xFF);
        scratch[2] = (byte)((bits >> 16) & 0xFF);
        scratch[3] = (byte)((bits >> 24) & 0xFF);
        return BitConverter.ToSingle(scratch, 0);
    }

    /// <summary>
    /// Zero, negatives and NaN all give 0, and values above 1 are clamped. Example: 0.5 gives 1.055
    /// * 0.5^(1/2.4) - 0.055 ≈ 0.7354, times 255 ≈ 187.5, rounded to 188.
    /// </summary>
    private static byte LinearFloatToSrgbByte(float v) {
        if (!(v > 0f)) return 0;
        if (v > 1f) v = 1f;
        float s = v <= 0.0031308f ? v * 12.92f : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f;
        int value = Mathf.RoundToInt(s * 255f);
        if (value < 0) value = 0;
        if (value > 255) value = 255;
        return (byte)value;
    }
}
