/*
 * Commit turns the pending chain into a cage face. Corners that are not yet cage points become new
 * vertices, and four-corner chains are reordered into a quad outline before the face is added and
 * any fan around it is closed. After a commit, SeedFromClosestEdge restarts the chain on the
 * boundary edge nearest the cursor and marks it floating. UpdateSeedFromCursor then keeps that
 * edge on the nearest boundary edge each frame until a press. BuildPreviewLoop builds the outline
 * the overlay draws, checking a cut line first, then a candidate quad, an extrusion and finally
 * the drawn chain, and it orders four corners the same way Commit does. The cursor methods swap
 * the system cursor only when the viewport state changes.
 */
using UnityEngine;

// Committing faces, status messages, the floating seed edge, the preview loop, and the cursor.

public partial class RetopoToolController
{
    // ---------- committing ----------

    void Commit()
    {
        // Fewer than three corners cannot make a face, so the chain is dropped rather than
        // committed.
        if (builder == null || pending.Count < 3) { CancelPending(); return; }

        var indices = new int[pending.Count];
        for (int i = 0; i < pending.Count; i++)
        {
            // A corner with index -1 is minted as a new cage vertex here, so the face never refers
            // to a negative index.
            indices[i] = pendingIndex[i] >= 0
                ? pendingIndex[i]
                : builder.AddVertex(pending[i].basePosition, pending[i].normal);
        }

        if (indices.Length == 4)
        {
            // Reorder the four corners into a proper quad outline.
            var displayed0 = builder.Displayed(indices[0], normalOffset);
            var displayed1 = builder.Displayed(indices[1], normalOffset);
            var displayed2 = builder.Displayed(indices[2], normalOffset);
            var displayed3 = builder.Displayed(indices[3], normalOffset);
            // The ordering works on displayed positions, which include the offset, together with
            // the averaged normal and whether the first two corners are existing cage points.
            var drawOrder = RetopoQuadOrder.Best(displayed0, displayed1, displayed2, displayed3,
                AverageNormal(), FirstEdgeIsExisting());

            int[] reordered = new int[4];
            // drawOrder[i] names which original corner goes into slot i; for example, an order of
            // {0,1,3,2} swaps the last two corners.
            for (int i = 0; i < 4; i++) reordered[i] = indices[drawOrder[i]];
            indices = reordered;
        }

        int autoFilled = 0;
        // The fan closer runs only when AddFace accepts the face; a refused face reports nothing,
        // but the chain is still cleared below.
        if (builder.AddFace(indices))
            autoFilled = RetopoFanCloser.CloseAround(builder, indices, quadMode);
        ReportCommit(autoFilled);

        // The next face continues from the boundary edge nearest the cursor.
        pending.Clear();
        pendingIndex.Clear();
        previewLoop.Clear();
        // The lists must be empty first, because SeedFromClosestEdge appends to pending and
        // leftover corners would sit in front of the new seed edge.
        SeedFromClosestEdge();

        if (overlay != null) overlay.Invalidate();
    }

    void ReportCommit(int autoFilled)
    {
        if (autoFilled <= 0) return;
        Say(autoFilled == 1
            ? "Retopo: closed 1 corner that was already drawn."
            : "Retopo: closed " + autoFilled + " corners that were already drawn.");
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void SeedFromClosestEdge()
    {
        seedFloating = false;
        // On an empty cage, or with no surface point, seedFloating stays false and the chain stays
        // empty.
        if (builder == null || builder.IsEmpty || !hasCursorPoint) return;

        var mousePosition = cursorPoint.Displayed(normalOffset);
        if (!builder.ClosestBoundaryEdge(mousePosition, normalOffset, out int a, out int b)) return;

        pending.Add(builder.vertices[a]); pendingIndex.Add(a);
        pending.Add(builder.vertices[b]); pendingIndex.Add(b);
        seedFloating = true;
    }

    /// <summary>
    /// While the seed edge floats, keeps it on the boundary edge nearest the cursor.
    /// </summary>
    void UpdateSeedFromCursor()
    {
        if (!seedFloating || placeArmed || !hasCursorPoint || dragVertex >= 0 || builder == null) return;

        var mousePosition = cursorPoint.Displayed(normalOffset);
        if (!builder.ClosestBoundaryEdge(mousePosition, normalOffset, out int a, out int b)) return;

        // Only the same edge in the same direction is skipped; the reversed pair (b, a) rebuilds
        // the seed.
        if (pendingIndex.Count == 2 && pendingIndex[0] == a && pendingIndex[1] == b) return;

        pending.Clear();
        pendingIndex.Clear();
        pending.Add(builder.vertices[a]); pendingIndex.Add(a);
        pending.Add(builder.vertices[b]); pendingIndex.Add(b);

    }

    void BuildPreviewLoop()
    {
        previewLoop.Clear();

        if (dragVertex >= 0) return;

        if (cutArmed && hasCutStart && hasCursorPoint)
        {
            // The cut start is stored without the offset, so it is lifted along the cursor's
            // current normal rather than the normal at the press.
            previewLoop.Add(cutStartLocal + cursorPoint.normal * normalOffset);
            previewLoop.Add(cursorPoint.Displayed(normalOffset));
            return;
        }

        if (IsCandidateQuad)
        {
            previewLoop.Add(builder.Displayed(hoverCandidate.p, normalOffset));
            previewLoop.Add(builder.Displayed(hoverCandidate.c, normalOffset));
            previewLoop.Add(builder.Displayed(hoverCandidate.q, normalOffset));
            // A raw-surface fourth corner has no cage index, so its offset is applied by hand from
            // its own position and normal.
            previewLoop.Add(hoverCandidate.dIndex >= 0
                ? builder.Displayed(hoverCandidate.dIndex, normalOffset)
                : hoverCandidate.dPosition + hoverCandidate.dNormal * normalOffset);
            return;
        }

        if (pending.Count == 0) return;

        if (IsExtruding && extrudeValid)
        {
            previewLoop.Add(pending[0].Displayed(normalOffset));
            previewLoop.Add(pending[1].Displayed(normalOffset));
            // This is the corner order PlaceExtrusion commits: base A, base B, new B, new A.
            previewLoop.Add(extrudeB.Displayed(normalOffset));
            previewLoop.Add(extrudeA.Displayed(normalOffset));
            return;
        }

        for (int i = 0; i < pending.Count; i++)
            previewLoop.Add(pending[i].Displayed(normalOffset));

        // The next corner is previewed at the hovered point, or else at the cursor.
        if (pending.Count < TargetCorners)
        {
            if (hoverVertex >= 0 && builder != null)
            {
                previewLoop.Add(builder.Displayed(hoverVertex, normalOffset));
            }
            else if (hasCursorPoint)
            {
                previewLoop.Add(cursorPoint.Displayed(normalOffset));
            }
        }

        // Four corners preview in the same order the commit will use.
        if (previewLoop.Count != 4) return;
        var ordered = RetopoQuadOrder.BestPoints(previewLoop[0], previewLoop[1], previewLoop[2], previewLoop[3],
            AverageNormal(), FirstEdgeIsExisting());
        previewLoop.Clear();
        for (int i = 0; i < 4; i++) previewLoop.Add(ordered[i]);
    }

    bool FirstEdgeIsExisting()
    {
        return pendingIndex.Count >= 2 && pendingIndex[0] >= 0 && pendingIndex[1] >= 0;
    }

    Vector3 AverageNormal()
    {
        var sum = Vector3.zero;
        for (int i = 0; i < pending.Count; i++) sum += pending[i].normal;
        if (hasCursorPoint) sum += cursorPoint.normal;
        // Opposing normals can cancel out; for example, (0,1,0) plus (0,-1,0) sums to zero, and
        // Vector3.up is used instead.
        return sum.sqrMagnitude > 1e-10f ? sum.normalized : Vector3.up;
    }

    void ApplyCursorAppearance(bool viewportPointer)
    {
        if (cursorRing != null) cursorRing.SetVisible(viewportPointer);

        int wanted = viewportPointer ? 1 : 0;
        // appliedCursor is 1 while the crosshair is set and 0 otherwise, so Cursor.SetCursor is
        // called only on a change and not every frame.
        if (wanted == appliedCursor) return;
        appliedCursor = wanted;

        if (wanted == 1)
        {
            var crosshair = RetopoCursor.Crosshair();
            Cursor.SetCursor(crosshair, RetopoCursor.Hotspot(crosshair), CursorMode.ForceSoftware);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }

    void PlaceCursorRing(bool viewportPointer, Vector2 pos)
    {
        if (cursorRing == null) return;
        if (!viewportPointer) return;

        cursorRing.SetVisible(true);

        // Without a cursor point on the model, the ring is placed with surface false and a zero
        // lock position.
        Vector3 lockPos = (modelRoot != null && hasCursorPoint)
            ? modelRoot.TransformPoint(cursorPoint.Displayed(normalOffset))
            : Vector3.zero;
        bool surface = modelRoot != null && hasCursorPoint;

        cursorRing.Place(pos, surface, lockPos);
    }

    void ReleaseCursor()
    {
        if (cursorTip != null) cursorTip.Hide();
        erasing = false;
        if (cursorRing != null) cursorRing.SetVisible(false);

        // The tip and the ring are always hidden, but the system cursor is restored only if the
        // crosshair had been applied.
        if (appliedCursor == 0) return;
        appliedCursor = 0;
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

}
