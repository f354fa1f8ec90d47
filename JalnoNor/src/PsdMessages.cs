/// <summary>
/// Builds the error texts shared by the Photoshop readers, each an explanation plus advice. Callers
/// append a Details paragraph, often from Detail.
/// </summary>
public static class PsdMessages {
    public static string Damaged(string what) {
        return what + " It may be damaged - try opening it in Photoshop and saving it again, or exporting it as a PNG.";
    }

    /// <summary>
    /// PsdDecoder matches the "ends before" wording to detect a cut-short composite, so rewording
    /// this changes that behavior.
    /// </summary>
    public static string Truncated(string part) {
        return "This Photoshop image ends before its " + part + " is complete, so JalnoNor can only read part of it. " +
            "The file may have been copied or downloaded incompletely - try getting a fresh copy, or exporting it as a PNG.";
    }

    public static string UnsupportedMode(int mode, string extraReason) {
        string extra = string.IsNullOrEmpty(extraReason) ? "" : " " + extraReason;
        return "This Photoshop image is in " + PsdHeader.ModeName(mode) + " mode, which JalnoNor does not open yet." + extra +
            " In Photoshop use Image > Mode > RGB Color, save the file again, and open that copy." +
            "\n\nDetails: color mode " + mode + " at byte 24.";
    }

    public static string Detail(int offset, int length) {
        return "\n\nDetails: ran out of data at byte " + offset + " of " + length + ".";
    }
}
