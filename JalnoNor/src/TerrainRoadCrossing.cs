using UnityEngine;

/// <summary>
/// Two roads meeting, and which one carries the other. A road crossing itself
/// has the same road at both ends of the pair.
/// </summary>
public class TerrainRoadCrossing
{
    /// <summary>No clearance needed, so the road stays level across.</summary>
    public const int ModeLevel = 0;
    /// <summary><see cref="roadA"/> goes over and <see cref="roadB"/> runs under.</summary>
    public const int ModeFirstOver = 1;
    /// <summary><see cref="roadB"/> goes over and <see cref="roadA"/> runs under.</summary>
    public const int ModeSecondOver = 2;

    /// <summary>First road of the pair.</summary>
    public TerrainRoad roadA;
    /// <summary>Second road, the same object as <see cref="roadA"/> for a self crossing.</summary>
    public TerrainRoad roadB;
    /// <summary>Arc distance along <see cref="roadA"/> from its first vertex, metres.</summary>
    public float sA;
    /// <summary>Arc distance along <see cref="roadB"/> from its first vertex, metres.</summary>
    public float sB;
    /// <summary>Where the two roads meet, on the plan.</summary>
    public Vector2 point;
    /// <summary>The roads meet at a level T junction rather than crossing.</summary>
    public bool junction;
    /// <summary>One of the three modes above, meaningless for a <see cref="junction"/>.</summary>
    public int mode;
    /// <summary>Whether a choice was made for this crossing.</summary>
    public bool chosen;
    /// <summary>Road height at the meeting, <see cref="roadA"/> and <see cref="roadB"/>.</summary>
    public float zA;
    public float zB;
    /// <summary>Sine at the meeting.</summary>
    public float sine = 1f;

    /// <summary>True when both ends of the pair are the same road.</summary>
    public bool SelfCrossing()
    {
        // A null first road is never counted as a self crossing, even when the second is also
        // null.
        return roadA != null && roadA == roadB;
    }

    /// <summary>True when one of the pair carries the other.</summary>
    public bool IsOver()
    {
        // A junction is never an over crossing, whatever mode it holds.
        return !junction && (mode == ModeFirstOver || mode == ModeSecondOver);
    }

    /// <summary>The road that bridges over; only meaningful for an over crossing.</summary>
    public TerrainRoad Upper()
    {
        // Any mode but ModeSecondOver, level included, returns roadA.
        return mode == ModeSecondOver ? roadB : roadA;
    }

    /// <summary>The road that runs under; only meaningful for an over crossing.</summary>
    public TerrainRoad Lower()
    {
        return mode == ModeSecondOver ? roadA : roadB;
    }

    /// <summary>The upper road's own distance, metres.</summary>
    public float UpperS()
    {
        return mode == ModeSecondOver ? sB : sA;
    }

    /// <summary>The lower road's own distance, metres.</summary>
    public float LowerS()
    {
        return mode == ModeSecondOver ? sA : sB;
    }

    public string Describe()
    {
        string a = roadA != null ? roadA.roadName : "?";
        string b = roadB != null ? roadB.roadName : "?";
        if (junction) return a + " meets " + b + " (T junction, level)";
        if (SelfCrossing())
        {
            if (mode == ModeLevel) return a + " crosses itself, level";
            return a + " crosses itself, " + (mode == ModeFirstOver ? "first pass" : "second pass") + " on the bridge";
        }
        if (mode == ModeLevel) return a + " x " + b + ", level";
        // Here mode is one of the over modes, so the first named road is the upper one.
        return (mode == ModeFirstOver ? a : b) + " bridges over " + (mode == ModeFirstOver ? b : a);
    }
}

/// <summary>
/// One decision about which road bridges over which, stored by road index and plan point.
/// </summary>
public class TerrainRoadCrossingChoice
{
    /// <summary>
    /// A stored choice applies to a crossing whose plan point lies within this many metres.
    /// </summary>
    public const float MatchRadius = 25f;
    public int roadA;
    public int roadB;
    public Vector2 point;
    public int mode;

    /// <summary>
    /// Copies every field; the plan point is a struct, so the copy does not share it.
    /// </summary>
    public TerrainRoadCrossingChoice Clone()
    {
        TerrainRoadCrossingChoice c = new TerrainRoadCrossingChoice();
        c.roadA = roadA;
        c.roadB = roadB;
        c.point = point;
        c.mode = mode;
        return c;
    }
}
