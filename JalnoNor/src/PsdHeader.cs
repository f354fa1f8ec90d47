/// <summary>
/// Holds the fixed 26-byte Photoshop file header and validates it. Read fills the fields in file
/// order and stops at the first problem by setting error. ok only tests that error is empty, so a
/// failed header may have some fields filled and others still 0. The mode constants are the
/// header's color mode numbers, and ModeName turns any number into text for messages.
/// </summary>
public class PsdHeader {
    public const int HeaderBytes = 26;
    // Ridiculous sizes fail loudly here instead of asking for gigabytes.
    public const int MaxDimension = 30000;

    public const int ModeBitmap = 0;
    public const int ModeGrayscale = 1;
    public const int ModeIndexed = 2;
    public const int ModeRgb = 3;
    public const int ModeCmyk = 4;
    public const int ModeMultichannel = 7;
    public const int ModeDuotone = 8;
    public const int ModeLab = 9;

    public int version;
    public int channels;
    public int rows;
    public int columns;
    public int depth;
    public int colorMode;
    public string error;

    public bool ok { get { return string.IsNullOrEmpty(error); } }

    public static PsdHeader Read(AbrBinaryReader r) {
        PsdHeader h = new PsdHeader();
        // Read seeks to 0 itself, so the reader's prior position does not matter.
        if (r == null || !r.CanRead(HeaderBytes)) {
            h.error = PsdMessages.Truncated("header") + PsdMessages.Detail(0, r == null ? 0 : r.Length);
            return h;
        }
        r.Seek(0);
        string signature = r.ReadAscii(4);
        if (signature != "8BPS") {
            h.error = "JalnoNor could not read this file as a Photoshop image - it does not start like one. " +
                "If it was renamed from another format, put the correct extension back, or re-save it as a PNG." +
                "\n\nDetails: signature \"" + Printable(signature) + "\" at byte 0, expected 8BPS.";
            return h;
        }
        h.version = r.ReadUInt16();
        // Version 2 is the large-document format and gets its own message. Any version other than
        // 1 is unrecognised.
        if (h.version == 2) {
            h.error = "This is a large-document Photoshop file (PSB), which JalnoNor does not open yet. " +
                "In Photoshop use File > Save As and choose Photoshop (PSD), then open that file instead." +
                "\n\nDetails: file version 2 (PSB) at byte 4.";
            return h;
        }
        if (h.version != 1) {
            h.error = "JalnoNor does not recognize this Photoshop file's version. Try opening it in Photoshop and " +
                "re-saving it, or export it as a PNG." +
                "\n\nDetails: file version " + h.version + " at byte 4, expected 1.";
            return h;
        }
        r.Skip(6);
        h.channels = r.ReadUInt16();
        // Height is stored before width.
        h.rows = r.ReadInt32();
        h.columns = r.ReadInt32();
        h.depth = r.ReadUInt16();
        h.colorMode = r.ReadUInt16();

        if (h.channels < 1 || h.channels > 56) {
            h.error = PsdMessages.Damaged("This Photoshop image reports an impossible number of color channels.") +
                "\n\nDetails: channel count " + h.channels + " at byte 12, expected 1 to 56.";
            return h;
        }
        if (h.columns <= 0 || h.rows <= 0 || h.columns > MaxDimension || h.rows > MaxDimension) {
            h.error = PsdMessages.Damaged("This Photoshop image reports a size JalnoNor cannot use.") +
                "\n\nDetails: header size " + h.columns + "x" + h.rows + ", allowed 1 to " + MaxDimension + ".";
            return h;
        }
        // Only 1, 8, 16 and 32 bits per channel pass, and depth 1 only with Bitmap mode. The
        // reverse rule, that Bitmap must be depth 1, is enforced in PsdDecoder.
        if (h.depth != 1 && h.depth != 8 && h.depth != 16 && h.depth != 32) {
            h.error = "JalnoNor cannot open this Photoshop image's color depth. In Photoshop use Image > Mode > " +
                "8 Bits/Channel and save the file again." +
                "\n\nDetails: " + h.depth + " bits per channel at byte 22.";
            return h;
        }
        if (h.depth == 1 && h.colorMode != ModeBitmap) {
            h.error = PsdMessages.Damaged("This Photoshop image says it is 1 bit per channel but is not a black-and-white bitmap.") +
                "\n\nDetails: depth 1 with color mode " + h.colorMode + ".";
            return h;
        }
        return h;
    }

    public static string ModeName(int mode) {
        switch (mode) {
            case ModeBitmap: return "Bitmap";
            case ModeGrayscale: return "Grayscale";
            case ModeIndexed: return "Indexed Color";
            case ModeRgb: return "RGB Color";
            case ModeCmyk: return "CMYK Color";
            case 5: return "reserved mode 5";
            case 6: return "reserved mode 6";
            case ModeMultichannel: return "Multichannel";
            case ModeDuotone: return "Duotone";
            case ModeLab: return "Lab Color";
            default: return "color mode " + mode;
        }
    }

    private static string Printable(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        char[] chars = s.ToCharArray();
        // Characters outside ASCII 32 to 126 become '?', so a signature from a non-Photoshop file
        // prints as plain text.
        for (int i = 0; i < chars.Length; i++) if (chars[i] < 32 || chars[i] > 126) chars[i] = '?';
        return new string(chars);
    }
}
