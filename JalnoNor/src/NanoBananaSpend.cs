using System;
using System.Globalization;

/// <summary>
/// Today's spend, saved across sessions. Kept in the same .nanobanana file as
/// the key, so there is one hidden file in persistentDataPath.
/// </summary>
public static class NanoBananaSpend
{
    public const string KeyDate = "spendDate";
    public const string KeyTotal = "spendUsd";
    public const string KeyLast = "lastUsd";

    /// <summary>
    /// Local date, so the daily total resets at local midnight.
    /// </summary>
    public static string Today() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The running total for today. Resets itself when the date changes.</summary>
    public static float TodayUsd()
    {
        // A stored date other than today means yesterday's total no longer counts.
        if (NanoBananaKeyStore.LoadField(KeyDate) != Today()) return 0f;
        return ParseUsd(NanoBananaKeyStore.LoadField(KeyTotal));
    }

    /// <summary>What the most recent recorded attempt cost.</summary>
    public static float LastUsd() => ParseUsd(NanoBananaKeyStore.LoadField(KeyLast));

    /// <summary>Add one finished attempt to today's total and make it the last one.</summary>
    public static void RecordTry(string model, string imageSize)
    {
        float cost = NanoBananaPricing.PerImageUsd(model, imageSize);
        // Cost 0 for an unknown model still re-dates and records the try at no cost.
        float total = TodayUsd() + cost;
        string ignore;
        // Three separate writes, each a full file rewrite; a failure partway can leave the date
        // and total out of step, and errors are ignored.
        NanoBananaKeyStore.SaveField(KeyDate, Today(), out ignore);
        NanoBananaKeyStore.SaveField(KeyTotal, total.ToString("0.#####", CultureInfo.InvariantCulture), out ignore);
        NanoBananaKeyStore.SaveField(KeyLast, cost.ToString("0.#####", CultureInfo.InvariantCulture), out ignore);
    }

    public static void ResetToday()
    {
        string ignore;
        NanoBananaKeyStore.SaveField(KeyTotal, "", out ignore);
        NanoBananaKeyStore.SaveField(KeyLast, "", out ignore);
        NanoBananaKeyStore.SaveField(KeyDate, "", out ignore);
    }

    /// <summary>Both numbers as one line, for the top bar.</summary>
    public static string DescribeBar()
    {
        float last = LastUsd();
        float total = TodayUsd();
        return "Last: " + Money(last) + "   Total today: " + Money(total) + " est.";
    }

    public static string Money(float usd)
    {
        // Zero or less shows "-", which also covers unknown prices.
        if (usd <= 0f) return "-";
        if (usd < 1f) return Math.Round((double)(usd * 100f)).ToString("0", CultureInfo.InvariantCulture) + "c";
        return "$" + usd.ToString("0.00", CultureInfo.InvariantCulture);
    }

    static float ParseUsd(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0f;
        float v;
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0f;
        return v;
    }
}
