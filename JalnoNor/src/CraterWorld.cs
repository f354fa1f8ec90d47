/*
 * Describes the ground styles a crater plate can use and serves them by index. CraterWorld holds
 * one style's colour, tone drift, default hill height and scale, grain and tip. CraterWorlds lists
 * them in a fixed array, and its Get clamps the index, so any int yields a style.
 */
using UnityEngine;

// What a crater plate's ground can look like.
public class CraterWorld
{
    public string name = "";
    public Color color = new Color(0.30f, 0.30f, 0.30f, 1f);
    public float mottle = 0.20f;                               // broad tone drift over the whole plate
    public float hills = 0.010f;                               // default height of the filled, curving ground (plate fraction)
    public float hillScale = 3f;                               // default ground pattern size (bigger = larger features)
    public float grain = 0.001f;                               // default fine surface texture (plate fraction)
    public string tip = "";

    public CraterWorld(string name, float r, float g, float b, float mottle, float hills, float hillScale, float grain, string tip)
    {
        this.name = name;
        // Alpha is always set to 1, whatever colour is passed in.
        this.color = new Color(r, g, b, 1f);
        this.mottle = mottle;
        this.hills = hills;
        this.hillScale = hillScale;
        this.grain = grain;
        this.tip = tip;
    }
}

public static class CraterWorlds
{
    /// <summary>
    /// These constants are positions in All and must follow its order.
    /// </summary>
    public const int Moon = 0;
    public const int Mars = 1;
    public const int Desert = 2;
    public const int Battlefield = 3;
    public const int PlainGray = 4;

    public static readonly CraterWorld[] All = new CraterWorld[]
    {
        new CraterWorld("Moon", 0.300f, 0.300f, 0.300f, mottle: 0.25f, hills: 0.012f, hillScale: 3.0f, grain: 0.0012f,
            tip: "Gray lunar regolith with soft tone drift and low rolling ground."),
        new CraterWorld("Mars", 0.420f, 0.200f, 0.100f, mottle: 0.30f, hills: 0.018f, hillScale: 2.5f, grain: 0.0015f,
            tip: "Rust red dust plains, a little more relief than the Moon."),
        new CraterWorld("Desert", 0.52f, 0.40f, 0.27f, mottle: 0.20f, hills: 0.010f, hillScale: 2.0f, grain: 0.0012f,
            tip: "Tan desert ground, for an Earth impact site."),
        new CraterWorld("Battlefield", 0.200f, 0.150f, 0.100f, mottle: 0.35f, hills: 0.008f, hillScale: 4.0f, grain: 0.0020f,
            tip: "Dark churned earth, for shell holes and bomb craters."),
        new CraterWorld("Plain Gray", 0.180f, 0.180f, 0.180f, mottle: 0.15f, hills: 0.000f, hillScale: 2.0f, grain: 0.0008f,
            tip: "Flat neutral gray, to paint your own way."),
    };

    public static int Count { get { return All.Length; } }

    /// <summary>
    /// Out-of-range indices go to the nearest end, e.g. -1 becomes 0 and 7 becomes 4 with the five
    /// entries here.
    /// </summary>
    public static int Clamp(int i)
    {
        if (i < 0) return 0;
        if (i >= All.Length) return All.Length - 1;
        return i;
    }

    public static CraterWorld Get(int i)
    {
        // Never throws for a bad index, which lets stored or stale world numbers be passed
        // straight in.
        return All[Clamp(i)];
    }
}
