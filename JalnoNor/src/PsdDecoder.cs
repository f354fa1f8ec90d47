/*
 * Decodes a whole Photoshop file into its flattened composite image. Decode turns any exception
 * into a failed DecodedImage. DecodeInner first reads the header and refuses modes and depths it
 * cannot show. It then walks the three length-prefixed sections (color table, resources, layers)
 * in file order. Finally it hands the reader, now positioned at the merged image, to
 * PsdComposite.Read. Only the indexed palette is taken from those sections, and everything else in
 * them is skipped.
 */
using UnityEngine;

public static class PsdDecoder {
    // Opens a Photoshop document as its flattened composite - the same
    // picture Photoshop shows - with whatever is on its layers ignored.
    public static DecodedImage Decode(byte[] data) {
        try {
            return DecodeInner(data);
        } catch (System.Exception e) {
            return DecodedImage.Fail(PsdMessages.Damaged("JalnoNor hit an unexpected problem reading this Photoshop image.") +
                "\n\nDetails: " + e.Message);
        }
    }

    private static DecodedImage DecodeInner(byte[] data) {
        // This guarantees PsdHeader.Read has all 26 header bytes.
        if (data == null || data.Length < PsdHeader.HeaderBytes) {
            return DecodedImage.Fail(PsdMessages.Truncated("header") + "\n\nDetails: file length " +
                (data == null ? 0 : data.Length) + " bytes, header needs " + PsdHeader.HeaderBytes + ".");
        }
        AbrBinaryReader r = new AbrBinaryReader(data);
        PsdHeader header = PsdHeader.Read(r);
        if (!header.ok) return DecodedImage.Fail(header.error);
        string modeRefusal = RefuseUnsupportedMode(header);
        if (modeRefusal != null) return DecodedImage.Fail(modeRefusal);

        int colorSectionLength;
        string sectionError = ReadSectionLength(r, "color table", out colorSectionLength);
        if (sectionError != null) return DecodedImage.Fail(sectionError);
        Color32[] palette = null;
        if (header.colorMode == PsdHeader.ModeIndexed) {
            // ReadIndexedPalette reads at the current position without moving the reader, so the
            // SkipSection call below still passes over the whole section.
            palette = ReadIndexedPalette(r, colorSectionLength);
            if (palette == null) {
                return DecodedImage.Fail(PsdMessages.Damaged("This Photoshop image uses an indexed color table but does not contain a readable one.") +
                    "\n\nDetails: color mode data section is " + colorSectionLength + " bytes at byte " + r.position +
                    ", expected 768.");
            }
        }
        sectionError = SkipSection(r, colorSectionLength, "color table");
        if (sectionError != null) return DecodedImage.Fail(sectionError);

        int resourceSectionLength;
        sectionError = ReadSectionLength(r, "resources", out resourceSectionLength);
        if (sectionError != null) return DecodedImage.Fail(sectionError);
        sectionError = SkipSection(r, resourceSectionLength, "resources");
        if (sectionError != null) return DecodedImage.Fail(sectionError);

        int layerSectionLength;
        sectionError = ReadSectionLength(r, "layers", out layerSectionLength);
        if (sectionError != null) return DecodedImage.Fail(sectionError);
        sectionError = SkipSection(r, layerSectionLength, "layers");
        if (sectionError != null) return DecodedImage.Fail(sectionError);

        int compositeStart = r.position;
        // Fewer than 3 bytes cannot hold the 2-byte compression word plus any image data. That
        // case is reported as a file saved without a composite.
        if (r.Remaining < 3) return DecodedImage.Fail(NoComposite(r, ""));

        DecodedImage composite = PsdComposite.Read(r, header, palette);
        // Messages from PsdMessages.Truncated contain "ends before". Matching that phrase turns a
        // cut-short merged image into the missing-composite message, keeping only the composite
        // reader's detail line.
        if (!composite.ok && !string.IsNullOrEmpty(composite.error) &&
            composite.error.IndexOf("ends before", System.StringComparison.Ordinal) >= 0) {
            return DecodedImage.Fail(NoComposite2(compositeStart, r.Length, Tail(composite.error)));
        }
        return composite;
    }

    /// <summary>
    /// Returns null to accept the header. Bitmap must be depth 1 and Indexed must be depth 8. RGB
    /// and Grayscale pass at any depth the header allowed. Every other mode, known or not, is
    /// refused.
    /// </summary>
    private static string RefuseUnsupportedMode(PsdHeader header) {
        switch (header.colorMode) {
            case PsdHeader.ModeBitmap:
                if (header.depth != 1) return PsdMessages.Damaged("This Photoshop image says it is a black-and-white bitmap but is not stored as one.") +
                    "\n\nDetails: Bitmap mode at " + header.depth + " bits per channel.";
                return null;
            case PsdHeader.ModeRgb:
            case PsdHeader.ModeGrayscale:
                return null;
            case PsdHeader.ModeIndexed:
                if (header.depth != 8) return PsdMessages.Damaged("This Photoshop image uses an indexed color table at a color depth JalnoNor cannot match to it.") +
                    "\n\nDetails: Indexed Color at " + header.depth + " bits per channel.";
                return null;
            case PsdHeader.ModeCmyk:
                return PsdMessages.UnsupportedMode(header.colorMode,
                    "CMYK is a print color space and has no direct on-screen equivalent.");
            case PsdHeader.ModeMultichannel:
                return PsdMessages.UnsupportedMode(header.colorMode,
                    "Multichannel documents have no combined color image to open.");
            case PsdHeader.ModeDuotone:
                return PsdMessages.UnsupportedMode(header.colorMode,
                    "Duotone documents store their ink colors separately from their picture.");
            case PsdHeader.ModeLab:
                return PsdMessages.UnsupportedMode(header.colorMode, "");
            default:
                return PsdMessages.UnsupportedMode(header.colorMode,
                    "");
        }
    }

    /// <summary>
    /// Reads a 4-byte unsigned length, and length stays 0 on failure. Example: with the length
    /// ending at byte 30 of a 1000-byte file, a claim of 970 passes and 971 fails.
    /// </summary>
    private static string ReadSectionLength(AbrBinaryReader r, string what, out int length) {
        length = 0;
        if (!r.CanRead(4)) return PsdMessages.Truncated(what) + PsdMessages.Detail(r.position, r.Length);
        uint raw = r.ReadUInt32();
        if (raw > int.MaxValue || r.position + (long)raw > r.Length) {
            return PsdMessages.Truncated(what) + "\n\nDetails: " + what + " section claims " + raw + " bytes at byte " +
                (r.position - 4) + " of " + r.Length + ".";
        }
        length = (int)raw;
        return null;
    }

    private static string SkipSection(AbrBinaryReader r, int length, string what) {
        if (!r.CanRead(length)) return PsdMessages.Truncated(what) + PsdMessages.Detail(r.position, r.Length);
        r.Skip(length);
        return null;
    }

    // A Photoshop palette is three planes of 256 bytes - all of the reds,
    // then all of the greens, then all of the blues - not interleaved RGB.
    private static Color32[] ReadIndexedPalette(AbrBinaryReader r, int sectionLength) {
        // A section shorter than 768 bytes (256 entries times three planes) gives null, which the
        // caller reports. A longer section uses only its first 768 bytes.
        if (sectionLength < 768 || !r.CanRead(768)) return null;
        Color32[] colors = new Color32[256];
        int at = r.position;
        for (int i = 0; i < 256; i++) {
            colors[i] = new Color32(r.data[at + i], r.data[at + 256 + i],
                r.data[at + 512 + i], 255);
        }
        return colors;
    }

    private static string NoComposite(AbrBinaryReader r, string extra) {
        return NoComposite2(r.position, r.Length, "It holds " + r.Remaining + " bytes." + (string.IsNullOrEmpty(extra) ? "" : " " + extra));
    }

    private static string NoComposite2(int start, int length, string details) {
        return "This Photoshop file does not contain a complete flattened copy of the image, so there is nothing for JalnoNor to open yet. " +
            "Photoshop only saves one when Maximize Compatibility is on: in Photoshop turn on Preferences > File Handling > " +
            "Maximize PSD and PSB File Compatibility, save the file again, and open that copy. Exporting it as a PNG works too." +
            "\n\nDetails: merged image section starts at byte " + start + " of " + length + ". " + details;
    }

    private static string Tail(string message) {
        // The composite reader names its own full message; surface its
        // detail line rather than nesting two explanations together.
        int at = message.IndexOf("Details:", System.StringComparison.Ordinal);
        // Skips the 8 characters of "Details:" and trims the rest. A message without that marker
        // is returned whole.
        return at >= 0 ? message.Substring(at + 8).Trim() : message;
    }
}
