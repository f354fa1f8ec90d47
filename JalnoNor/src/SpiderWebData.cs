/*
 * Holds one web's editable settings and its anchor points. Integer kind constants choose between
 * orb, cobweb and strand, and MinDots depends on that choice. Two revision counters each pair with
 * a "built" counterpart. Clone copies every setting but leaves those four counters at their
 * defaults.
 */
using UnityEngine;

/// <summary>
/// The settings of one web: its kind, the points it hangs from, and the look of
/// its strands, sheets and coat.
/// </summary>
public class SpiderWebData
{
    /// <summary>
    /// kind holds one of these three values; nothing here checks the range.
    /// </summary>
    public const int KindOrb = 0;
    public const int KindCobweb = 1;
    public const int KindStrand = 2;

    public int kind;
    public RibbonPathData dots = new RibbonPathData();
    public int seed = 12345;
    public float threads = 1f;
    public float sag = 0.15f;
    public float age;
    public float tear;
    public float thickness = 0.0005f;
    public float tint = 0.15f;
    public float dust = 0.3f;
    public int radii = 24;
    public float spacing = 0.05f;
    public float hubFree = 0.12f;
    public bool droplets = true;
    public Vector3 hubOffset = Vector3.zero;
    public float radius = 0.08f;
    public float sheets = 0.5f;
    public float length = 0.15f;
    public float sway = 0.3f;
    public bool land = true;
    public bool show = true;
    public string name = "";
    public WebCoatField coat = new WebCoatField();

    public int revision;
    public int coatRevision;
    /// <summary>
    /// Both built counters start at -1, so they differ from the initial revision and coatRevision
    /// of 0.
    /// </summary>
    public int builtRevision = -1;
    public int builtCoatRevision = -1;

    public int Count
    {
        get { return dots.Count; }
    }

    /// <summary>An orb web needs three points; the other kinds one.</summary>
    public int MinDots
    {
        get { return kind != KindOrb ? 1 : 3; }
    }

    /// <summary>
    /// Any value other than KindStrand or KindCobweb, including an out-of-range one, is named "orb
    /// web".
    /// </summary>
    public static string KindName(int k)
    {
        switch (k)
        {
            case KindStrand:
                return "strand";
            case KindCobweb:
                return "cobweb";
        }
        return "orb web";
    }

    /// <summary>
    /// The copy keeps revision and coatRevision at 0 and both built counters at -1, whatever this
    /// instance holds. hubOffset is a struct and is copied by value.
    /// </summary>
    public SpiderWebData Clone()
    {
        SpiderWebData copy = new SpiderWebData();
        copy.kind = kind;
        copy.dots = dots.Clone();
        copy.seed = seed;
        copy.threads = threads;
        copy.sag = sag;
        copy.age = age;
        copy.tear = tear;
        copy.thickness = thickness;
        copy.tint = tint;
        copy.dust = dust;
        copy.radii = radii;
        copy.spacing = spacing;
        copy.hubFree = hubFree;
        copy.droplets = droplets;
        copy.hubOffset = hubOffset;
        copy.radius = radius;
        copy.sheets = sheets;
        copy.length = length;
        copy.sway = sway;
        copy.land = land;
        copy.show = show;
        copy.name = name;
        // A null coat on the source becomes a fresh WebCoatField on the copy, so the copy always
        // has a coat.
        copy.coat = coat != null ? coat.Clone() : new WebCoatField();
        return copy;
    }
}
