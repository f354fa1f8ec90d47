using UnityEngine;

/// <summary>
/// The road builder's design rules, in metres and rise-over-run ratios: lanes and markings,
/// grades and vertical curves, side slopes, cuts and fills, and the bridge parts (deck,
/// girders, piers, abutments). The defaults follow common highway and rail practice; the
/// network overrides a few from the saved options.
/// </summary>
public class TerrainRoadDesign : MonoBehaviour
{
    [Header("Terrain")]
    public float terrainSizeMeters = 1000f;   // long side of the terrain
    public float sampleSpacing = 0.5f;        // centreline sample step
    public float smoothWindow = 30f;          // ground averaging along the road

    [Header("Cross section")]
    public float laneWidth = 3.66f;
    public float defaultShoulder = 1.83f;
    public float crossSlope = 0.02f;          // crown fall each side
    public float dirtCrossSlope = 0.04f;
    public float pavementLift = 0.05f;        // pavement above the carved bed
    public float medianBarrierBase = 0.61f;
    public float innerShoulder = 1.22f;
    public float waterLaneWidth = 3f;

    [Header("Markings")]
    public float centerLineWidth = 0.10f;
    public float centerLineGap = 0.10f;
    public float edgeLineWidth = 0.15f;
    public float dashLength = 3.05f;
    public float dashCycle = 12.19f;

    [Header("Profile")]
    public float maxGrade = 0.08f;
    public float dirtMaxGrade = 0.12f;
    public float railMaxGrade = 0.02f;
    public float verticalCurveLength = 60f;
    public float railVerticalCurve = 200f;
    public float minSkewSine = 0.35f;         // flattest crossing angle used for clearances

    [Header("Sides, cuts and fills")]
    public float sideSlopeRun = 3f;           // fill slope, run per rise
    public float foreslopeRun = 4f;
    public float backslopeRun = 3f;
    public float gutterDepth = 0.45f;
    public float gutterBottom = 0.6f;
    public float bankReach = 12f;
    public float noneBlend = 0.5f;
    public float cutSlopeRun = 1f;
    public float cutReach = 40f;
    public float cutRoughness = 1.5f;
    public float cutRoughScale = 4f;
    public float cutLedgeSpacing = 6f;
    public float maxFillHeight = 9f;          // higher than this becomes a bridge

    [Header("Water")]
    public float waterBelowGround = 0.5f;
    public float waterFreeboard = 0.3f;
    public float waterClearance = 1.5f;

    [Header("Clearances")]
    public float clearance = 5.0f;            // under a bridge
    public float railClearance = 7.0f;
    public float lateralClearance = 1.8f;

    [Header("Deck and girders")]
    public float deckThickness = 0.2f;
    public float deckOverhang = 0.9f;
    public float haunch = 0.05f;
    public float girderDepth = 1.4f;
    public float girderTopFlange = 0.45f;
    public float girderBottomFlange = 0.65f;
    public float girderWeb = 0.18f;
    public float girderMaxSpacing = 3f;
    public float barrierHeight = 0.81f;
    public float barrierBase = 0.45f;
    public float barrierTop = 0.2f;
    public float railBridgeCurb = 0.3f;

    [Header("Piers")]
    public float maxSpan = 40f;
    public float columnDiameter = 1.2f;
    public float tallColumnDiameter = 1.8f;
    public float columnMaxSpacing = 8f;
    public float capDepth = 1.2f;
    public float capWidth = 1.5f;
    public float hammerheadHeight = 12f;      // piers taller than this get a hammerhead
    public float hammerheadThickness = 2.5f;
    public float hammerheadCapDepth = 2f;
    public float footingDepth = 1.2f;
    public float footingSize = 4f;

    [Header("Abutments")]
    public float abutmentThickness = 1f;
    public float abutmentFootingBelow = 1.5f;
    public float wingwallThickness = 0.4f;
    public float wingwallFlare = 0.5f;
    public float wingwallMaxLength = 12f;

    [Header("Rail")]
    public float trackGauge = 1.435f;
    public float trackSpacing = 4.5f;         // track centre to centre
    public float tieLength = 2.6f;
    public float tieWidth = 0.25f;
    public float tieHeight = 0.18f;
    public float tieEmbed = 0.1f;             // tie depth sunk in the ballast
    public float tieSpacing = 0.6f;
    public float railHeight = 0.17f;
    public float railHeadWidth = 0.07f;
    public float railBaseWidth = 0.15f;
    public float ballastDepth = 0.35f;
    public float ballastShoulder = 0.4f;
    public float ballastSlopeRun = 1.5f;

    /// <summary>Median between divided carriageways: barrier plus an inner shoulder each side.</summary>
    public float MedianWidth()
    {
        return medianBarrierBase + 2f * innerShoulder;
    }

    /// <summary>Half the rail bed for this many parallel tracks: ties, ballast shoulder and ballast slope.</summary>
    public float RailBedHalf(int tracks)
    {
        return (Mathf.Max(1, tracks) - 1) * 0.5f * trackSpacing + tieLength * 0.5f + ballastShoulder
            + ballastDepth * ballastSlopeRun;
    }

    /// <summary>Deck top to girder bottom.</summary>
    public float StructureDepth()
    {
        return deckThickness + haunch + girderDepth;
    }
}
