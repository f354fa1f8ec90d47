using System.Collections.Generic;

/// <summary>
/// GS1 company prefix -> the brands that use it, plus the digit rules for reading paint codes out of
/// barcode numbers. Longest matching prefix wins.
/// </summary>
public static class PaintBarcodeRules
{
    /// <summary>First item is the barcode prefix, the rest are the manufacturers that use it.</summary>
    public static readonly string[][] Prefixes =
    {
        new[] { "8429551", "Vallejo" },
        new[] { "4950344", "Tamiya" },
        new[] { "5011921", "Citadel" },
        new[] { "5713799", "The Army Painter" },
        new[] { "4973028", "Mr. Hobby" },
        new[] { "8435568", "AK Interactive" },
        new[] { "4009803", "Revell" },
        new[] { "8001283", "Italeri" },
        new[] { "0020066", "Rust-Oleum", "Testors" },
        new[] { "0075611", "Testors" },
        new[] { "0724504", "Krylon" },
        new[] { "0094376", "Liquitex" },
        new[] { "0028995", "FolkArt", "Apple Barrel" },
    };

    /// <summary>
    /// Prefixes of equal length add up their brands. A longer match replaces all shorter ones, so
    /// table order only decides the order of brands. Returns an empty list for null, empty or
    /// unmatched input.
    /// </summary>
    public static List<string> BrandsForPrefix(string gtin)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(gtin)) return found;
        int best = 0;

        // Longest matching prefix wins.
        for (int i = 0; i < Prefixes.Length; i++)
        {
            string prefix = Prefixes[i][0];
            // Skips prefixes shorter than the best match so far. Equal-length prefixes still go on
            // to the next check.
            if (prefix.Length < best || !gtin.StartsWith(prefix)) continue;
            if (prefix.Length > best) { found.Clear(); best = prefix.Length; }
            for (int b = 1; b < Prefixes[i].Length; b++) found.Add(Prefixes[i][b]);
        }
        return found;
    }

    /// <summary>
    /// Tamiya barcodes carry the item number in the five digits after the 4950344 company prefix.
    /// Its first three digits name the paint range (X, XF, LP, TS, PS, AS), the rest the colour number.
    /// </summary>
    public static string TamiyaCode(string gtin)
    {
        // Only the 13-digit form is read. Digits 7 to 11 are the item number, and digit 12 is the
        // check digit.
        if (gtin == null || gtin.Length != 13 || !gtin.StartsWith("4950344")) return null;
        if (!int.TryParse(gtin.Substring(7, 5), out int item)) return null;
        // Example: 4950344 81005 x gives item 81005, head 810, tail 5, which is "X-5". Tail 0
        // gives no code.
        int tail = item % 100;
        int head = item / 100;
        if (head == 810 || head == 815) return tail > 0 ? "X-" + tail : null;
        if (head == 813 || head == 817) return tail > 0 ? "XF-" + tail : null;
        if (head == 821)                return tail > 0 ? "LP-" + tail : null;
        // TS numbers can pass 99, so both heads count up from 85000. 85012 is "TS-12" and 85101 is
        // "TS-101".
        if (head == 850 || head == 851) return item > 85000 ? "TS-" + (item - 85000) : null;
        if (head == 860)                return tail > 0 ? "PS-" + tail : null;
        if (head == 865)                return tail > 0 ? "AS-" + tail : null;
        return null;
    }

    /// <summary>Only the digits, for comparing catalog codes against barcode numbers.</summary>
    public static string CodeDigits(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        var sb = new System.Text.StringBuilder();
        // Only ASCII 0-9 are kept. Letters and separators are dropped, so "XF-12" becomes "12".
        for (int i = 0; i < code.Length; i++) if (code[i] >= '0' && code[i] <= '9') sb.Append(code[i]);
        return sb.ToString();
    }

    /// <summary>
    /// How strongly a catalog code's digits appear in this barcode's number.
    /// For a 13-digit GTIN, with the check digit dropped: 3 when the part after the 7-digit company
    /// prefix equals the digits, 2 when that part starts or ends with them, 1 when they appear elsewhere
    /// past the first three digits. For shorter GTINs, 1 when the body contains them. Otherwise 0.
    /// </summary>
    public static int ContainmentScore(string gtin, string catalogCode)
    {
        string digits = CodeDigits(catalogCode);
        // Requiring four digits stops short codes from matching almost any barcode by chance.
        // Barcodes under 8 digits are ignored.
        if (digits.Length < 4 || gtin == null || gtin.Length < 8) return 0;

        string body = gtin.Substring(0, gtin.Length - 1); // GS1 check digit
        if (gtin.Length == 13)
        {
            // Five digits remain here. Example: 8429551 70950 x against catalog "70.950" gives
            // "70950" on both sides, which scores 3.
            string gtin13Suffix = body.Substring(7); // after the 7-digit company prefix
            if (gtin13Suffix == digits) return 3;
            if (gtin13Suffix.EndsWith(digits) || gtin13Suffix.StartsWith(digits)) return 2;
            // The search starts at index 3, so digits that only occur in the first three positions
            // score 0.
            if (body.IndexOf(digits, 3) >= 0) return 1;
            return 0;
        }

        // Other lengths: the whole body counts.
        return body.IndexOf(digits) >= 0 ? 1 : 0;
    }
}
