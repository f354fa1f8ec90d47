using System.Collections.Generic;

// The Auspex - known-object catalog for real-world measurement.
//
// Each entry is an everyday object whose real length is a published standard
// dimension. The chosen entry pre-fills the known-length field; the user
// still owns the final number and can type any custom length - the catalog
// is a shortcut, not a limit. Index 1 (the US nickel) is the default.
public static class AuspexKnownObjects
{
    // Order matters: it is the dropdown order, so append new items at the
    // end rather than reordering.
    public static readonly List<Entry> All = new List<Entry>
    {
        new Entry("US Dime (17.91 mm)", 17.91f),
        new Entry("US Nickel (21.21 mm)", 21.21f),
        new Entry("US Quarter (24.26 mm)", 24.26f),
        new Entry("Credit card, long edge (85.60 mm)", 85.60f),
        new Entry("AA battery, length (50.5 mm)", 50.50f),
        new Entry("US Letter paper, long edge (279.4 mm)", 279.40f)
    };

    public static List<string> Labels()
    {
        var labels = new List<string>();
        for (int i = 0; i < All.Count; i++) labels.Add(All[i].label);
        return labels;
    }

    public static float LengthMm(int index)
    {
        // An out-of-range index, including -1 for a custom length, gives 0, which callers read as
        // no catalog value.
        if (index < 0 || index >= All.Count) return 0f;
        return All[index].lengthMm;
    }

    public class Entry
    {
        public string label;
        public float lengthMm;
        public Entry(string label, float lengthMm)
        {
            this.label = label;
            this.lengthMm = lengthMm;
        }
    }
}
