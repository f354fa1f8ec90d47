using UnityEngine;

/// <summary>
/// Judges whether a UV map will fit, before the painter finds out the slow way.
///
/// Estimates the number of islands from the triangle count and how many pixels
/// each island gets at a given map size and padding. Pure arithmetic.
/// </summary>
public class UVSizeAdvisor : MonoBehaviour
{
    public const int Ok = 0;
    public const int Tight = 1;
    public const int TooSmall = 2;

    public int lastLevel;
    public int lastIslands;
    public float lastContentPixels;

    /// <summary>Rough number of triangles per island.</summary>
    public float trianglesPerIsland = 14f;

    /// <summary>xatlas stops near this fill. Empty space between islands is unusable.</summary>
    public float fillRate = 0.7f;

    /// <summary>Feature pixels per island. Enough to keep two colors of a flag apart.</summary>
    public float okPixels = 12f;

    /// <summary>Feature pixels per island. Below this, flat colors still work but nothing is drawn on the model.</summary>
    public float minPixels = 2f;

    public int[] sizes = new int[] { 512, 1024, 2048, 4096 };

    public int EstimateIslands(int triangles)
    {
        if (triangles <= 0) return 0;
        // E.g. 1400 triangles at 14 per island gives 100 islands; any positive count gives at
        // least one.
        return Mathf.Max(1, Mathf.RoundToInt(triangles / Mathf.Max(1f, trianglesPerIsland)));
    }

    public float ContentPixels(int triangles, int resolution, int padding)
    {
        int n = EstimateIslands(triangles);
        // No triangles or no resolution returns MaxValue so Judge reports Ok.
        if (n <= 0 || resolution <= 0) return float.MaxValue;
        // Side of a square island: 1024 with 0.7 fill over 100 islands is sqrt(7340) ~ 85.7 px,
        // minus padding 4 gives ~81.7.
        return Mathf.Sqrt((float)resolution * resolution * Mathf.Clamp01(fillRate) / n) - Mathf.Max(0, padding);
    }

    public int Judge(int triangles, int resolution, int padding)
    {
        float px = ContentPixels(triangles, resolution, padding);
        // The bands run Ok at okPixels and up, Tight down to minPixels, TooSmall below.
        if (px >= okPixels) return Ok;
        if (px >= minPixels) return Tight;
        return TooSmall;
    }

    /// <summary>The smallest supported size that gets an Ok at this padding, or 0.</summary>
    public int SmallestOkSize(int triangles, int padding)
    {
        for (int i = 0; i < sizes.Length; i++)
            if (Judge(triangles, sizes[i], padding) == Ok) return sizes[i];
        return 0;
    }

    public string lastMessage = "";

    /// <summary>
    /// "" when the mesh fits with room to spare. Otherwise what the painter can
    /// expect at this size, and what to change.
    /// </summary>
    public string Describe(string mapName, bool nameIt, int triangles, int resolution, int padding)
    {
        int level = Judge(triangles, resolution, padding);
        int n = EstimateIslands(triangles);
        float px = ContentPixels(triangles, resolution, padding);
        lastLevel = level;
        lastIslands = n;
        lastContentPixels = px;
        // An Ok result clears lastMessage, so a stale warning does not linger.
        if (level == Ok) { lastMessage = ""; return ""; }

        string prefix = nameIt && !string.IsNullOrEmpty(mapName) ? ShortName(mapName) + ": " : "";
        string what = prefix + triangles.ToString("N0") + " triangles is about " + n.ToString("N0")
            + " islands at " + resolution + " with padding " + padding + ". ";
        string act = Suggestion(triangles, resolution, padding);

        string msg;
        if (level == Tight)
            msg = what + "Each island gets only about " + Mathf.Max(1, Mathf.FloorToInt(px))
                + " pixels across. Fine for a few flat colors; too small for detailed painting." + act;
        else
            msg = what + "They will not all fit, and some faces will get no texture space at all."
                + " Flat colors still work on the rest." + act;
        lastMessage = msg;
        return msg;
    }

    private string Suggestion(int triangles, int resolution, int padding)
    {
        int smallest = SmallestOkSize(triangles, padding);
        // Padding 2 is offered only when shrinking padding alone reaches Ok at the current size.
        bool padder = padding > 2 && Judge(triangles, resolution, 2) == Ok;

        // smallest is 0 when no size is Ok, so this branch also needs a size above the current
        // one.
        if (smallest > resolution && padder) return " For detail, use " + smallest + " or padding 2.";
        if (smallest > resolution) return " For detail, use " + smallest + ".";
        if (padder) return " For detail, use padding 2.";

        // Nothing here is enough, but a larger map might still be.
        int larger = sizes.Length > 0 ? sizes[sizes.Length - 1] : resolution;
        if (larger > resolution)
            return " " + larger + " with padding 2 is the most this model can get.";
        return "";
    }

    /// <summary>Shortens a name joined with " + " to its first part and a count of the rest.</summary>
    private static string ShortName(string name)
    {
        string[] parts = name.Split(new[] { " + " }, System.StringSplitOptions.None);
        // "A + B" stays whole; "A + B + C" becomes "A + 2 more".
        if (parts.Length <= 2) return name;
        return parts[0] + " + " + (parts.Length - 1) + " more";
    }
}
