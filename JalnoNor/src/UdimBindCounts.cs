// Tallies the outcome of binding tile textures, one outcome string at a time.
public class UdimBindCounts
{
    public int bound;
    public int kept;
    public int missing;
    public int untiled;
    public int unreadable;

    /// <summary>
    /// Each outcome string raises at most one counter; "kept (untiled)" counts as kept rather than
    /// untiled, and any string matching none of the cases, null included, changes nothing.
    /// </summary>
    public void Add(string outcome)
    {
        if (outcome == "bound")
        {
            bound++;
            return;
        }
        if (outcome == "kept" || outcome == "kept (untiled)")
        {
            kept++;
            return;
        }
        if (outcome == "missing")
        {
            missing++;
            return;
        }
        if (outcome == "untiled")
        {
            untiled++;
            return;
        }
        if (outcome == "unreadable")
        {
            unreadable++;
        }
    }

    /// <summary>
    /// One-line summary for the detector's report, e.g. "bound 2, kept 0, missing 1, untiled 0,
    /// unreadable 0".
    /// </summary>
    public string Describe()
    {
        return "bound " + bound + ", kept " + kept + ", missing " + missing
            + ", untiled " + untiled + ", unreadable " + unreadable;
    }
}
