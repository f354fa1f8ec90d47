using System;

/// <summary>
/// What one request costs, for the spend display. Nothing here is ever
/// subtracted from a balance or used to gate a request - it only produces the
/// numbers the window shows.
/// </summary>
public static class NanoBananaPricing
{
    /// <summary>
    /// When the prices below were last checked. These change: a model gets
    /// renamed, deprecated, or re-priced.
    /// </summary>
    public const string PricesAsOf = "2026-09-13";

    /// <summary>
    /// Estimated cost of ONE generated image, or 0 when unknown.
    ///
    /// These are flat, deliberately conservative estimates per image size, not
    /// billing: JalnoNor never sees the real token count. An empty size means
    /// the size the request asks for. A model that is not listed returns 0,
    /// which the window shows as unknown rather than as a wrong number.
    /// </summary>
    public static float PerImageUsd(string model, string imageSize)
    {
        string m = (model == null) ? "" : model.Trim().ToLowerInvariant();
        // Size is compared upper-cased, so "1k" and "1K" match alike.
        string s = (imageSize == null) ? "" : imageSize.Trim().ToUpperInvariant();
        // An empty size falls back to the size every request asks for.
        if (s.Length == 0) s = NanoBananaRequest.ImageSize;

        if (m == "gemini-3.1-flash-image")
        {
            // Flash, priced by output size.
            if (s == "512PX") return 0.045f;
            if (s == "1K") return 0.067f;
            if (s == "2K") return 0.101f;
            if (s == "4K") return 0.151f;
            // An unlisted size returns 0, shown as unknown rather than a guess.
            return 0f;
        }

        if (m == "gemini-3.1-flash-lite-image")
        {
            // Flash-lite: one flat price for every size.
            return 0.0336f;
        }

        if (m == "gemini-3-pro-image")
        {
            // Pro: one price for 1K and 2K, a higher one for 4K.
            if (s == "4K") return 0.240f;
            if (s == "1K" || s == "2K") return 0.134f;
            return 0f;
        }

        // gemini-3-pro-image-preview is deliberately absent - it is retired and
        // cannot be charged, so a fabricated number here would be a lie on the bar.
        return 0f;
    }

    /// <summary>"about 5c a try" or "about $1.50 a try", for the top bar.</summary>
    public static string DescribePerTry(string model, string imageSize)
    {
        float c = PerImageUsd(model, imageSize);
        if (c <= 0f) return "cost unknown for this model";
        // Under a dollar shows whole cents: 0.067 becomes "about 7c a try".
        if (c < 1f) return "about " + Math.Round((double)(c * 100f)).ToString("0") + "c a try";
        return "about $" + c.ToString("0.00") + " a try";
    }

    /// <summary>
    /// Spend estimate for a count of tries, for the spend bar. Not tokens, not
    /// dollars credited back - one call per attempt.
    /// </summary>
    public static string DescribeSession(string model, string imageSize, int tries)
    {
        if (tries <= 0) return "";
        // Per-try cost times count, e.g. 3 tries at 0.067 gives "3 tries, about 20c".
        float usd = PerImageUsd(model, imageSize) * tries;
        string noun = tries.ToString() + (tries == 1 ? " try" : " tries");
        // Unknown price shows only the count.
        if (usd <= 0f) return noun;
        if (usd < 1f) return noun + ", about " + Math.Round((double)(usd * 100f)).ToString("0") + "c";
        return noun + ", about $" + usd.ToString("0.00");
    }
}
