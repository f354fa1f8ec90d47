using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

// Extruding a quad from a seed edge, snapping its new corners, and refusing folds and full edges.

public partial class RetopoToolController
{
    /// <summary>
    /// Two-point quad chain: the new edge follows the cursor. New corners close to
    /// existing cage points snap to them; pressing on a point assigns it to the
    /// nearer new corner, and the other corner takes that point's partner.
    /// </summary>
    void ComputeExtrusion()
    {
        extrudeValid = false;
        extrudeAIndex = -1;
        extrudeBIndex = -1;

        if (!IsExtruding || !hasCursorPoint || builder == null || modelRoot == null) return;

        // Corners are built from the undisplaced positions; the offset is applied only for
        // display.
        RetopoEdgeExtruder.Extrude(pending[0].basePosition, pending[1].basePosition,
            cursorPoint.basePosition, out var cornerA, out var cornerB);
        extrudeA = ProjectToSurface(cornerA, cursorPoint.normal);
        extrudeB = ProjectToSurface(cornerB, cursorPoint.normal);
        // A new corner within weld distance of a cage point takes that point's index.
        extrudeAIndex = builder.FindNear(extrudeA.basePosition);
        extrudeBIndex = builder.FindNear(extrudeB.basePosition);

        if (hoverVertex >= 0)
        {
            var snap = builder.vertices[hoverVertex].basePosition;
            float aDist = (extrudeA.basePosition - snap).sqrMagnitude;
            float bDist = (extrudeB.basePosition - snap).sqrMagnitude;
            // The hovered point goes to the nearer corner, A on a tie, and overrides any weld
            // match on that corner.
            if (aDist <= bDist) extrudeAIndex = hoverVertex;
            else extrudeBIndex = hoverVertex;
        }

        // With one corner snapped, the other snaps to a neighbour of it so the new edge follows
        // the cage.
        if (extrudeAIndex >= 0 && extrudeBIndex < 0) extrudeBIndex = PartnerVertex(extrudeAIndex, extrudeB);
        else if (extrudeBIndex >= 0 && extrudeAIndex < 0) extrudeAIndex = PartnerVertex(extrudeBIndex, extrudeA);

        // Snapped corners take the stored point, so the preview and commit use its exact position
        // and normal.
        if (extrudeAIndex >= 0) extrudeA = builder.vertices[extrudeAIndex];
        if (extrudeBIndex >= 0) extrudeB = builder.vertices[extrudeBIndex];

        extrudeValid = true;
    }

    /// <summary>
    /// With one new corner snapped to a cage point, picks that point's neighbour
    /// nearest on screen to the other new corner, within the snap radius and never
    /// one of the seed edge's points. -1 when there is none.
    /// </summary>
    int PartnerVertex(int anchor, RetopoVertex free)
    {
        if (builder == null || viewCamera == null || modelRoot == null) return -1;

        int seedA = pendingIndex.Count > 0 ? pendingIndex[0] : -1;
        int seedB = pendingIndex.Count > 1 ? pendingIndex[1] : -1;

        var freeScreen = free.Displayed(normalOffset);
        if (!RetopoPick.ScreenPoint(viewCamera, modelRoot, freeScreen, out Vector2 screenFree)) return -1;
        var neighbours = builder.NeighborsOf(anchor);
        float threshold = SnapPixels;
        // Starts at the squared snap radius, so neighbours farther away on screen are never
        // picked.
        float best = threshold * threshold;
        int chosen = -1;
        for (int i = 0; i < neighbours.Count; i++)
        {
            int candidate = neighbours[i];
            // Seed edge points are skipped so the quad keeps four distinct corners.
            if (candidate == anchor || candidate == seedA || candidate == seedB) continue;
            if (!RetopoPick.ScreenPoint(viewCamera, modelRoot,
                    builder.Displayed(candidate, normalOffset), out Vector2 screenCandidate)) continue;
            float d = (screenCandidate - screenFree).sqrMagnitude;
            if (d > best) continue;
            best = d;
            chosen = candidate;
        }
        return chosen;
    }

    /// <summary>
    /// Re-samples the model surface under a model-local point; falls back to the
    /// point itself with the given normal when the surface is not hit.
    /// </summary>
    RetopoVertex ProjectToSurface(Vector3 local, Vector3 fallbackNormal)
    {
        var worldPos = modelRoot.TransformPoint(local);
        var screen = viewCamera.WorldToScreenPoint(worldPos);
        // A positive z means in front of the camera; a point behind it, or a miss, keeps the given
        // position and normal.
        if (screen.z > 0f && SampleSurface(new Vector2(screen.x, screen.y), out RetopoVertex sampled))
        {
            return sampled;
        }
        return new RetopoVertex(local, fallbackNormal);
    }

    /// <summary>
    /// Only a drawn chain or an extrusion can fold back over its base edge;
    /// candidate quads and cuts are never refused here.
    /// </summary>
    void ComputeBlocked()
    {
        previewBlocked = false;
        blockedReason = "";

        if (builder == null || dragVertex >= 0) return;
        if (cutArmed) return;

        if (IsCandidateQuad) return;

        // An edge with two polygons on it never gets a third.
        if (!EdgeCapAllows()) { previewBlocked = true; blockedReason = "full edge"; return; }

        if (pending.Count != 2) return;
        int a = pendingIndex[0], b = pendingIndex[1];
        // Fold testing needs both base corners in the cage; an unwelded base is never refused for
        // folding.
        if (a < 0 || b < 0) return;

        if (IsExtruding)
        {
            if (!extrudeValid) return;
            // Either new corner folding refuses the whole quad.
            previewBlocked = RetopoFoldGuard.Folds(builder, a, b, extrudeA.basePosition)
                          || RetopoFoldGuard.Folds(builder, a, b, extrudeB.basePosition);
            if (previewBlocked) blockedReason = "fold";
            return;
        }

        Vector3 third;
        if (hoverVertex >= 0) third = builder.vertices[hoverVertex].basePosition;
        else if (hasCursorPoint) third = cursorPoint.basePosition;
        else return;

        previewBlocked = RetopoFoldGuard.Folds(builder, a, b, third);
        if (previewBlocked) blockedReason = "fold";
    }

    /// <summary>
    /// False when committing this chain would leave an edge carrying a third face.
    /// Checks every edge the chain or extrusion would lay down.
    /// </summary>
    bool EdgeCapAllows()
    {
        if (builder == null || pending.Count == 0) return true;

        var points = new List<int>();
        for (int i = 0; i < pendingIndex.Count; i++) points.Add(pendingIndex[i]);

        if (IsExtruding)
        {
            // Without a valid extrusion there is nothing to place, so nothing is refused.
            if (!extrudeValid) return true;   // nothing will be placed either
            points.Add(extrudeBIndex);
            // Same order as the commit, base A, base B, new B, new A, so the checked edges match
            // the laid-down edges.
            points.Add(extrudeAIndex);
        }
        else if (pending.Count < TargetCorners)
        {
            // May be -1; edges touching a fresh point are skipped below because a new point
            // carries no faces yet.
            points.Add(hoverVertex);
        }

        if (points.Count < 3) return true;

        for (int i = 0; i < points.Count; i++)
        {
            int a = points[i];
            // Wraps so the closing edge from the last corner back to the first is checked too.
            int b = points[(i + 1) % points.Count];
            if (a >= 0 && b >= 0 && !builder.CanUseEdge(a, b)) return false;
        }
        return true;
    }
}
