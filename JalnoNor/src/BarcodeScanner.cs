/*
 * Reads 13-digit retail barcodes from the webcam preview. Once StartScanning is called, Update
 * samples a frame every scanInterval seconds and copies the preview into a reusable CPU texture.
 * ScanFrame turns a few horizontal lines near the vertical middle into brightness rows. DecodeRow
 * binarises each row into 95 modules, and Decode matches them against the digit tables in either
 * reading direction. Accept then uses the shared candidate and lastCode fields to decide whether
 * the result is raised.
 */
using System;
using UnityEngine;

/// <summary>
/// Reads retail barcodes (EAN-13, and UPC-A as its EAN-13 form) from the webcam feed. A few
/// scan lines across the middle band of each sampled frame are turned into black/white modules
/// and decoded against the EAN tables; a code must read the same twice in a row and pass its check
/// digit before OnCodeScanned is raised. The same code is not raised again until ForgetLast.
/// </summary>
public class BarcodeScanner : MonoBehaviour
{
    public WebcamFeed feed;
    [Tooltip("Share of the frame width the scan lines cover, centred.")]
    [Range(0.2f, 1f)] public float band = 0.7f;
    /// <summary>
    /// Seconds of unscaled time between sampled frames, so scanning continues while Time.timeScale
    /// is zero.
    /// </summary>
    public float scanInterval = 0.15f;
    public int scanLines = 5;

    public bool scanning;
    /// <summary>
    /// Updated whenever any line decodes, even when nothing is raised; the start value lies far in
    /// the past.
    /// </summary>
    public float lastLineHitTime = -100f;
    public string lastCode = "";

    public event Action<string> OnCodeScanned;

    /// <summary>
    /// The previous decoded code. A new decode raises only if it equals this one.
    /// </summary>
    private string candidate = "";
    private float nextScan;
    /// <summary>
    /// Reused between scans and reallocated only when the preview size changes.
    /// </summary>
    private Texture2D frame;

    /// <summary>
    /// Each table is indexed by digit: Array.IndexOf of a 7-module chunk gives that digit, or -1
    /// when no entry matches.
    /// </summary>
    static readonly string[] LCodes = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    static readonly string[] GCodes = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    static readonly string[] RCodes = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
    /// <summary>
    /// Indexed by the leading digit, which is recovered from the L/G letters of the six left-half
    /// digits.
    /// </summary>
    static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    public void StartScanning()
    {
        scanning = true;
        // Cleared so that a read from before scanning began cannot count as the first of the
        // matching pair.
        candidate = "";
    }

    public void StopScanning()
    {
        scanning = false;
        candidate = "";
    }

    /// <summary>Lets the last code be raised again (after it was handled or dismissed).</summary>
    public void ForgetLast()
    {
        lastCode = "";
        // Clearing candidate too means two fresh matching reads are needed before the same code is
        // raised again.
        candidate = "";
    }

    void Update()
    {
        if (!scanning || feed == null || Time.unscaledTime < nextScan) return;
        // Set before the feed checks, so a missing or too-small preview is retried only once per
        // interval.
        nextScan = Time.unscaledTime + scanInterval;
        RenderTexture rt = feed.preview;
        if (rt == null || rt.width < 32 || rt.height < 8) return;
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active RenderTexture; the previous active one is restored
        // right after.
        RenderTexture.active = rt;
        if (frame == null || frame.width != rt.width || frame.height != rt.height)
            frame = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        frame.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        frame.Apply();
        RenderTexture.active = prev;
        string code = ScanFrame(frame.GetPixels32(), frame.width, frame.height);
        if (code != null) Accept(code);
    }

    string ScanFrame(Color32[] px, int w, int h)
    {
        // For example, w = 640 and band = 0.7 give x0 = 96 and x1 = 544, so each row has 448
        // samples.
        int x0 = Mathf.RoundToInt(w * (0.5f - band * 0.5f));
        int x1 = Mathf.RoundToInt(w * (0.5f + band * 0.5f));
        float[] row = new float[Mathf.Max(1, x1 - x0)];
        for (int l = 0; l < scanLines; l++)
        {
            // Lines are spaced evenly from 40% to 60% of the height; 5 lines sit at 0.40, 0.45,
            // 0.50, 0.55 and 0.60. With scanLines = 1, the only line is at 40%.
            int y = Mathf.Clamp(Mathf.RoundToInt(h * (0.4f + 0.2f * l / Mathf.Max(1, scanLines - 1))), 0, h - 1);
            for (int x = x0; x < x1; x++)
            {
                Color32 c = px[y * w + x];
                row[x - x0] = (0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;
            }
            string code = DecodeRow(row);
            // The first line that decodes wins, and the remaining lines are not sampled.
            if (code != null) return code;
        }
        return null;
    }

    void Accept(string code)
    {
        lastLineHitTime = Time.unscaledTime;
        if (code != candidate)
        {
            candidate = code;
            return;
        }
        // A confirmed code equal to the last raised one stays silent until ForgetLast.
        if (code == lastCode) return;
        lastCode = code;
        if (OnCodeScanned != null) OnCodeScanned(code);
    }

    /// <summary>
    /// Decodes one scan line (brightness 0..1 per sample, either direction) into a valid
    /// 13-digit code, or null.
    /// </summary>
    public static string DecodeRow(float[] row)
    {
        if (row == null || row.Length < 95) return null;
        float min = 1f, max = 0f;
        foreach (float v in row)
        {
            min = Mathf.Min(min, v);
            max = Mathf.Max(max, v);
        }
        // Rows with too little contrast, such as a blank or washed-out frame, are rejected before
        // thresholding.
        if (max - min < 0.2f) return null;
        // The threshold is the midpoint of the row; samples darker than it count as bars ('1').
        float threshold = (min + max) * 0.5f;
        int first = -1, last = -1;
        for (int i = 0; i < row.Length; i++)
        {
            if (row[i] < threshold)
            {
                if (first < 0) first = i;
                last = i;
            }
        }
        // The outermost dark samples bound the barcode, and the span must cover at least 95
        // samples, one per module.
        if (first < 0 || last - first < 94) return null;
        // With first = 10 and last = 199, module is 2. Module m is then sampled at floor(10 + (m +
        // 0.5) * 2), so m = 0 reads sample 11 and m = 94 reads sample 199.
        float module = (last + 1 - first) / 95f;
        char[] bits = new char[95];
        for (int m = 0; m < 95; m++)
        {
            int at = Mathf.Clamp(Mathf.FloorToInt(first + (m + 0.5f) * module), 0, row.Length - 1);
            bits[m] = row[at] < threshold ? '1' : '0';
        }
        string forward = new string(bits);
        Array.Reverse(bits);
        // The reversed bits cover a code seen upside down or scanned right to left.
        return Decode(forward) ?? Decode(new string(bits));
    }

    static string Decode(string bits)
    {
        // The layout is a 3-module start guard, 6 left digits of 7 modules, a 5-module centre
        // guard, 6 right digits and a 3-module end guard, 95 modules in all.
        if (bits.Substring(0, 3) != "101" || bits.Substring(45, 5) != "01010" || bits.Substring(92, 3) != "101") return null;
        char[] digits = new char[13];
        char[] parity = new char[6];
        for (int d = 0; d < 6; d++)
        {
            string chunk = bits.Substring(3 + d * 7, 7);
            int l = Array.IndexOf(LCodes, chunk), g = Array.IndexOf(GCodes, chunk);
            // A left-half digit may match either table; the table it matched gives its parity
            // letter.
            if (l >= 0) { digits[d + 1] = (char)('0' + l); parity[d] = 'L'; }
            else if (g >= 0) { digits[d + 1] = (char)('0' + g); parity[d] = 'G'; }
            else return null;
        }
        for (int d = 0; d < 6; d++)
        {
            int r = Array.IndexOf(RCodes, bits.Substring(50 + d * 7, 7));
            if (r < 0) return null;
            digits[d + 7] = (char)('0' + r);
        }
        int lead = Array.IndexOf(Parity, new string(parity));
        if (lead < 0) return null;
        digits[0] = (char)('0' + lead);
        string code = new string(digits);
        // Normalize returns a 13-digit string unchanged only when its check digit is valid, so
        // this comparison is the check-digit test.
        return BarcodePatterns.Normalize(code) == code ? code : null;
    }

    void OnDestroy()
    {
        // The readback texture is an engine object, so it is destroyed explicitly with the
        // component.
        if (frame != null) Destroy(frame);
    }
}
