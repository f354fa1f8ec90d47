using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Converts the surface centerline + profile into ballast, tie, and rail
/// triangle buffers.
/// </summary>
public static class TerrainRailBuilder
{
    public static float TopOfRail(TerrainRoadDesign d)
    {
        return d.tieHeight - d.tieEmbed + d.railHeight;
    }

    /// <summary>
    /// Lateral offset of track j out of tracks, spaced by trackSpacing and
    /// centered around the centerline.
    /// </summary>
    public static float TrackOffset(int j, int tracks, TerrainRoadDesign d)
    {
        int l = Mathf.Max(1, tracks);
        // Tracks sit symmetric about the centerline: 3 tracks with spacing 4 give offsets -4, 0
        // and 4.
        return (j - (l - 1) * 0.5f) * d.trackSpacing;
    }

    public static void Build(
        TerrainRoad road, TerrainRoadDesign d,
        TerrainRoadMeshBuffer ballast, TerrainRoadMeshBuffer ties,
        TerrainRoadMeshBuffer rails)
    {
        var c = road.curve;
        if (c == null || !c.Usable()) return;
        int lanes = Mathf.Max(1, road.lanes);
        // Outer edge covers the outermost track's center plus half a tie plus the shoulder.
        float outerEdge = (lanes - 1) * 0.5f * d.trackSpacing + d.tieLength * 0.5f + d.ballastShoulder;

        // Trapezoid ballast: wide at the bottom, narrower cap at the top.
        float topHalfWidth = outerEdge;
        // The base widens by the slope run per unit of depth: depth 0.5 and run 1.5 add 0.75 to
        // each side.
        float botHalfWidth = topHalfWidth + d.ballastDepth * d.ballastSlopeRun;
        Vector2[] section = new Vector2[]
        {
            new Vector2(-botHalfWidth, -d.ballastDepth),
            new Vector2(botHalfWidth, -d.ballastDepth),
            new Vector2(topHalfWidth, 0f),
            new Vector2(-topHalfWidth, 0f),
        };
        List<TerrainRoadFrame> ballastFrames = new List<TerrainRoadFrame>();
        int sn = c.Count;
        // A closed curve gets one extra frame at vertex 0 so the sweep closes, and no end caps.
        int sEnd = c.closed ? sn + 1 : sn;
        for (int p = 0; p < sEnd; p++)
        {
            int q = p % sn; // closed sweeps wrap vertex 0 a second time to close the loop
            ballastFrames.Add(TerrainRoadFrame.OnRoad(c.pos[q], c.tan[q], c.z[q]));
        }
        ballast.uvScale = 0.5f;
        ballast.AddSweep(section, ballastFrames, !c.closed, !c.closed);

        // Ties sit centered half their height up, minus the embed depth into
        // the ballast.
        float tieShift = d.tieHeight * 0.5f - d.tieEmbed;
        int tieCount = Mathf.Max(1, Mathf.FloorToInt(c.length / Mathf.Max(0.1f, d.tieSpacing)));
        ties.uvScale = 1f;
        for (int i = 0; i <= tieCount; i++)
        {
            // Ties start half a spacing in and are clamped to the curve length so the last one
            // never runs past the end.
            float s = Mathf.Min(c.length, i * d.tieSpacing + d.tieSpacing * 0.5f);
            if (c.closed && i == tieCount) break; // wrap seam: tie at s=0 is already the first.
            Vector2 cxy = c.PosAt(s);
            Vector2 fwd = c.TanAt(s);
            TerrainRoadFrame tf = TerrainRoadFrame.OnRoad(cxy, fwd, c.ZAt(s) + tieShift);
            for (int j = 0; j < lanes; j++)
            {
                Vector3 o = tf.origin + tf.right * TrackOffset(j, lanes, d);
                // Axis-aligned to the frame (right/fwd/up).
                ties.AddBox(o,
                    tf.right * (d.tieLength * 0.5f),
                    tf.fwd * (d.tieWidth * 0.5f),
                    tf.up * (d.tieHeight * 0.5f),
                    false);
            }
        }

        // Continuous solid rail bodies sweep a cross-section along a thinned
        // frame list (about every 2 units of curve), starting at the tie tops.
        List<TerrainRoadFrame> railFrames = new List<TerrainRoadFrame>();
        float railLift = d.tieHeight - d.tieEmbed; // height of the tie tops.
        // Frame stride approximates 2 units of curve: ds 0.5 gives every 4th sample; ds is floored
        // at 0.05 to bound the stride.
        int step = Mathf.Max(1, Mathf.RoundToInt(2f / Mathf.Max(0.05f, c.ds)));
        for (int p = 0; p < sn; p += step)
        {
            Vector2 cxy = c.pos[p];
            railFrames.Add(TerrainRoadFrame.OnRoad(
                cxy, c.tan[p], c.z[p] + railLift));
        }
        // An open curve whose last sample the stride skipped gets it appended so the rails reach
        // the end.
        if (!c.closed && (sn - 1) % step != 0)
        {
            Vector2 cxy = c.pos[sn - 1];
            railFrames.Add(TerrainRoadFrame.OnRoad(
                cxy, c.tan[sn - 1], c.z[sn - 1] + railLift));
        }
        if (c.closed)
        {
            // Re-add the start frame to keep the closed loop welded to it.
            Vector2 cxy = c.pos[0];
            railFrames.Add(TerrainRoadFrame.OnRoad(
                cxy, c.tan[0], c.z[0] + railLift));
        }
        rails.uvScale = 2f;
        // Each rail centers half the gauge plus half a head width out from the track line.
        float railOffsetH = (d.trackGauge + d.railHeadWidth) * 0.5f;
        for (int j = 0; j < lanes; j++)
        {
            float cy = TrackOffset(j, lanes, d); // track-line
            rails.AddSweep(RailSection(cy - railOffsetH, d), railFrames, !c.closed, !c.closed);
            rails.AddSweep(RailSection(cy + railOffsetH, d), railFrames, !c.closed, !c.closed);
        }
    }

    /// <summary>
    /// Rail cross-section (x lateral, y up) centered on x: a wide base, a
    /// thin web, and a wider flat head at the top.
    /// </summary>
    public static Vector2[] RailSection(float x, TerrainRoadDesign d)
    {
        float h = d.railHeight;
        float halfHeavy = d.railBaseWidth * 0.5f;
        float halfHead = d.railHeadWidth * 0.5f;
        // Fixed half-width of the web.
        float chamfer = 0.0095f;
        return new Vector2[]
        {
            new Vector2(x - halfHeavy, 0f),
            new Vector2(x + halfHeavy, 0f),
            new Vector2(x + chamfer, h * 0.19f),   // web
            new Vector2(x + chamfer, h * 0.7f),
            new Vector2(x + halfHead, h * 0.78f),  // head
            new Vector2(x + halfHead, h),
            new Vector2(x - halfHead, h),
            new Vector2(x - halfHead, h * 0.78f),
            new Vector2(x - chamfer, h * 0.7f),    // web
            new Vector2(x - chamfer, h * 0.19f),
        };
    }
}
