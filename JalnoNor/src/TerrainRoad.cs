using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A graded road reshaping a Paintable Terrain: here the ground follows the road,
/// so the road can sit wherever you like, climb, dip and turn, while the earth
/// gets out of its way.
///
/// A road is a plan-view polyline, given a width and an edge treatment across it.
/// Inside the paved width the ground comes to the design grade, and clear of it
/// the edge treatment brings it back to the natural ground.
/// </summary>
public class TerrainRoad : MonoBehaviour
{
    public const int EdgeNone = 0;     // pavement meets the ground, squared off
    public const int EdgeBank = 1;     // gentle bank down to the natural ground
    public const int EdgeGutter = 2;   // V gutter at the pavement edge

    public const int KindRoad = 0;     // paved, crowns and drains
    public const int KindRail = 1;     // a rail bed, ballast on a level formation
    public const int KindDivided = 2;  // two carriageways, a median between
    public const int KindDirt = 3;     // an unpaved track
    public const int KindWater = 4;    // a canal or culvert: the ditch is deepened

    public string roadName = "Road";
    public int id;                 // unique id of the road
    public bool closed;            // a loop
    public int kind;
    public List<Vector2> points = new();
    public int lanes = 2;          // per carriageway
    public float shoulder = 1.83f; // paved shoulder each side of the pavement
    public float raise = 0.50f;    // pavement crown above the roadbed
    public int edge = EdgeBank;

    /// <summary>Edit counter, bumped by <see cref="Touch"/>.</summary>
    public int revision;
    /// <summary>
    /// Starts at -1 so it never matches the first revision and the first build always rebuilds the
    /// curve.
    /// </summary>
    public int curveRevision = -1;
    public TerrainRoadCurve curve;

    /// <summary>Metres of road, from the last build.</summary>
    public float lengthMeters;
    /// <summary>How many stretches of road are carried on bridges or culverts.</summary>
    public int bridgeRuns;
    /// <summary>Metres of the road bridged.</summary>
    public float bridgeMeters;

    /// <summary>Lowest and highest point sampled along the line, metres, for the inspector.</summary>
    public float lowestZ;
    public float highestZ;

    public int Count { get { return points.Count; } }
    public bool Usable() { return points.Count >= 2; }
    public bool IsRail() { return kind == KindRail; }
    public bool IsDivided() { return kind == KindDivided; }
    public bool IsDirt() { return kind == KindDirt; }
    public bool IsWater() { return kind == KindWater; }

    /// <summary>
    /// How much deeper the ditch is cut where the line is a canal or culvert, in metres:
    /// a share of the paved width, held between half a metre and four.
    /// </summary>
    public float WaterDepth(TerrainRoadDesign d)
    {
        // Example: 20 m paved gives 1.6 m, 4 m paved is held at the 0.5 m floor, and 60 m paved is
        // held at the 4 m ceiling.
        return Mathf.Clamp(PavedWidth(d) * 0.08f, 0.5f, 4f);
    }

    /// <summary>
    /// How many lanes the carriageway actually carries. A divided road is always two
    /// carriageways that run the same way, so its lane count is kept even at build time
    /// rather than rejected when it is typed in.
    /// </summary>
    public int BuiltLanes()
    {
        // A lane count of zero or less still builds a single lane, so the width never collapses.
        int n = Mathf.Max(1, lanes);
        // An odd count is rounded up to the next even one, so 3 lanes build as 4 and 1 lane builds
        // as 2; zero or negative lanes count as one.
        if (IsDivided()) n = Mathf.Max(2, n + n % 2);
        return n;
    }

    public static string KindName(int k)
    {
        switch (k)
        {
            case KindRail: return "Rail";
            case KindDivided: return "Divided";
            case KindDirt: return "Dirt";
            case KindWater: return "Water";
            default: return "Road";
        }
    }

    public static string EdgeName(int e)
    {
        switch (e)
        {
            case EdgeNone: return "None";
            case EdgeGutter: return "Gutter";
            default: return "Bank";
        }
    }

    /// <summary>
    /// Width of everything drawn, centre line outward: the paving, the shoulders,
    /// and the median of a divided road. For a railway, the ballast bed and shoulders.
    /// </summary>
    public float PavedWidth(TerrainRoadDesign d)
    {
        // The formation width: the ballast sits on the shoulder, so the shoulder and the ballast
        // together are what the bank falls away from.
        if (IsRail()) return 2f * ((d != null ? d.RailBedHalf(lanes) : 3f) + Mathf.Max(0f, shoulder));
        // A canal's width is only its lane channels, with no shoulders or median added.
        if (IsWater()) return Mathf.Max(1, lanes) * (d != null ? d.waterLaneWidth : 3f);
        float half = d != null ? d.laneWidth : 3.66f;
        // Example with design absent: two lanes and 1.83 m shoulders give 2 * 3.66 + 3.66 = 10.98
        // m.
        float w = BuiltLanes() * half + 2f * Mathf.Max(0f, shoulder);
        if (IsDivided()) w += d != null ? d.MedianWidth() : 3.05f;
        return w;
    }

    /// <summary>Steepest grade allowed on this road, falling back to the design value.</summary>
    public float MaxGrade(TerrainRoadDesign d)
    {
        if (d == null) return 0.06f;
        // Rail takes the gentler of the two limits, so a rail line never climbs steeper than the
        // general grade either.
        if (IsRail()) return Mathf.Min(d.maxGrade, d.railMaxGrade);
        // Dirt takes the steeper of the two limits, so a dirt track is never held to less than the
        // general grade.
        if (IsDirt()) return Mathf.Max(d.maxGrade, d.dirtMaxGrade);
        if (IsWater()) return 1f; // a canal's water follows the ground down itself
        return d.maxGrade;
    }

    /// <summary>Vertical curve length on this road, with the rail floor applied.</summary>
    public float VerticalCurve(TerrainRoadDesign d)
    {
        if (d == null) return 60f;
        // Rail uses the longer of the two curve lengths, never shorter than the general one.
        return IsRail()
            ? Mathf.Max(d.verticalCurveLength, d.railVerticalCurve)
            : d.verticalCurveLength;
    }

    /// <summary>Clearance needed under a road that crosses this one.</summary>
    public float ClearanceUnder(TerrainRoadDesign d)
    {
        if (d == null) return 5.03f;
        if (IsWater()) return d.waterClearance;
        // Rail needs at least the road clearance, and more where the rail value is larger.
        return IsRail() ? Mathf.Max(d.clearance, d.railClearance) : d.clearance;
    }

    /// <summary>How far the surface sits above the earthworks centre line.</summary>
    public float SurfaceLift(TerrainRoadDesign d, bool pavementOn)
    {
        if (d == null) return 0f;
        if (IsRail()) return d.ballastDepth;
        if (IsWater()) return WaterDepth(d);
        // The pavement lift applies only to road-like kinds and only when pavement is switched on.
        return pavementOn ? d.pavementLift : 0f;
    }

    public float HalfPaved(TerrainRoadDesign d)
    {
        return PavedWidth(d) * 0.5f;
    }

    /// <summary>
    /// Outward distance over which the edge treatment runs back to natural ground.
    /// With no edge treatment it is a short blend.
    /// </summary>
    public float EdgeReach(TerrainRoadDesign d)
    {
        if (d == null) return 2f;
        switch (edge)
        {
            case EdgeNone: return d.noneBlend;
            // The whole V runs out, and then the banks beyond it.
            case EdgeGutter: return d.foreslopeRun * d.gutterDepth + d.gutterBottom + d.bankReach;
            default: return d.bankReach;
        }
    }

    /// <summary>
    /// Centre-line distance of the clear width: the pavement, the gutter if there is one,
    /// and the lateral clearance beside it.
    /// </summary>
    public float ClearHalfWidth(TerrainRoadDesign d)
    {
        float half = HalfPaved(d);
        float clear = d != null ? d.lateralClearance : 1.8f;
        if (edge == EdgeGutter && d != null)
            return half + d.foreslopeRun * d.gutterDepth + d.gutterBottom + clear;
        return half + clear;
    }

    public void Touch()
    {
        // Anything caching against revision sees a new value after every edit.
        revision++;
    }
}
