using System.Text;

/// <summary>
/// Retail barcode numbers (GTIN: EAN-8, UPC-A, EAN-13, GTIN-14). Normalize keeps the digits,
/// writes a UPC-A as its EAN-13 form (leading 0), and accepts the number only when its length is
/// a GTIN length and its GS1 check digit is right; anything else normalizes to "".
/// </summary>
public static class BarcodePatterns
{
    public static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        StringBuilder sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            if (c >= '0' && c <= '9') sb.Append(c);
        }
        string digits = sb.ToString();
        if (digits.Length == 12) digits = "0" + digits;
        if (digits.Length != 8 && digits.Length != 13 && digits.Length != 14) return "";
        return HasValidCheckDigit(digits) ? digits : "";
    }

    /// <summary>
    /// GS1 mod-10: from the right, excluding the check digit, digits are weighted 3,1,3,1...; the
    /// check digit brings the sum to a multiple of ten.
    /// </summary>
    public static bool HasValidCheckDigit(string digits)
    {
        if (string.IsNullOrEmpty(digits) || digits.Length < 2) return false;
        int sum = 0;
        int weight = 3;
        for (int i = digits.Length - 2; i >= 0; i--)
        {
            int d = digits[i] - '0';
            if (d < 0 || d > 9) return false;
            sum += d * weight;
            weight = weight == 3 ? 1 : 3;
        }
        int check = (10 - sum % 10) % 10;
        return digits[digits.Length - 1] - '0' == check;
    }
}
