// The round-trip suite's comparison of a reimported model's fingerprint against the source's.
using UnityEngine;

/// <summary>
/// Writes one report check per property of <see cref="RoundTripFingerprint"/>: geometry came
/// back, part and triangle counts, size, placement, UV range and the way each UV axis runs.
/// A placement or UV direction that only differs by mirroring one axis is accepted and noted
/// as handedness.
/// </summary>
public static class RoundTripCompare
{
    /// <summary>Relative tolerance for sizes and placement, against the model's largest extent.</summary>
    public const float SizeTolerance = 0.01f;
    public const float UvTolerance = 0.01f;
    /// <summary>Below this a UV-to-axis correlation counts as no relation, so its sign means nothing.</summary>
    public const float SlopeFloor = 0.2f;

    public static void Compare(RoundTripReport report, RoundTripFingerprint source, RoundTripFingerprint got, bool checkPartCount)
    {
        if (report == null || source == null) return;
        bool valid = got != null && got.valid;
        report.Check("reimport holds geometry", valid, valid ? got.Describe()
            : "nothing readable came back" + (got != null && got.unreadableParts > 0 ? " (" + got.unreadableParts + " unreadable mesh(es))" : ""));
        if (!valid) return;
        if (got.unreadableParts > 0) report.Note(got.unreadableParts + " reimported mesh(es) were not readable; the numbers below leave them out.");

        if (checkPartCount)
            report.Check("part count", got.partCount == source.partCount, "expected " + source.partCount + ", got " + got.partCount);
        report.Check("triangle count", got.triangleCount == source.triangleCount, "expected " + source.triangleCount + ", got " + got.triangleCount);

        Vector3 ws = source.Size(), gs = got.Size();
        float reference = Mathf.Max(ws.x, Mathf.Max(ws.y, ws.z), 1e-6f);
        float tol = reference * SizeTolerance;
        bool sizeOk = Mathf.Abs(ws.x - gs.x) <= tol && Mathf.Abs(ws.y - gs.y) <= tol && Mathf.Abs(ws.z - gs.z) <= tol;
        float gotMax = Mathf.Max(gs.x, Mathf.Max(gs.y, gs.z));
        report.Check("size", sizeOk, "expected " + V(ws) + ", got " + V(gs) + (sizeOk ? "" : " (scale " + (gotMax / reference).ToString("0.####") + ")"));

        Vector3 wc = (source.boundsMin + source.boundsMax) * 0.5f, gc = (got.boundsMin + got.boundsMax) * 0.5f;
        string mirror = null;
        bool placeOk = (wc - gc).magnitude <= tol;
        if (!placeOk)
        {
            string[] names = { "X", "Y", "Z" };
            for (int a = 0; a < 3 && !placeOk; a++)
            {
                Vector3 m = wc;
                m[a] = -m[a];
                if ((m - gc).magnitude <= tol) { placeOk = true; mirror = names[a]; }
            }
        }
        report.Check("placement (bounds centre)", placeOk, "expected " + V(wc) + ", got " + V(gc) + (mirror != null ? " - mirrored on " + mirror + " (handedness, not a fault)" : ""));

        bool uvOk = Mathf.Abs(source.uvMin.x - got.uvMin.x) <= UvTolerance && Mathf.Abs(source.uvMin.y - got.uvMin.y) <= UvTolerance
            && Mathf.Abs(source.uvMax.x - got.uvMax.x) <= UvTolerance && Mathf.Abs(source.uvMax.y - got.uvMax.y) <= UvTolerance;
        report.Check("UV range", uvOk, "expected " + source.uvMin + " to " + source.uvMax + ", got " + got.uvMin + " to " + got.uvMax);

        string xr, yr, zr;
        bool x = SignsAgree(source.uvVsX, got.uvVsX, "X", out xr);
        bool y = SignsAgree(source.uvVsY, got.uvVsY, "Y", out yr);
        bool z = SignsAgree(source.uvVsZ, got.uvVsZ, "Z", out zr);
        bool mirroredOnly = mirror != null && ((mirror == "X" && !x && y && z) || (mirror == "Y" && x && !y && z) || (mirror == "Z" && x && y && !z));
        report.Check("UVs run the same way (no flip)", (x && y && z) || mirroredOnly,
            xr + "; " + yr + "; " + zr + (mirroredOnly ? " - follows the " + mirror + " mirror" : ""));
    }

    /// <summary>
    /// True when both correlations run the same way, or the source's is too weak to have a
    /// direction. The report gives both values.
    /// </summary>
    public static bool SignsAgree(float source, float got, string axis, out string report)
    {
        bool agree = Mathf.Abs(source) < SlopeFloor || Mathf.Sign(source) == Mathf.Sign(got) && Mathf.Abs(got) >= SlopeFloor;
        report = "UV vs " + axis + ": source " + source.ToString("+0.00;-0.00") + ", got " + got.ToString("+0.00;-0.00")
            + (Mathf.Abs(source) < SlopeFloor ? " (no direction to keep)" : agree ? "" : " FLIPPED");
        return agree;
    }

    static string V(Vector3 v)
    {
        return "(" + v.x.ToString("0.###") + ", " + v.y.ToString("0.###") + ", " + v.z.ToString("0.###") + ")";
    }
}
