using UnityEngine;
using UnityEngine.InputSystem;

// Cutting faces along a dragged line, and the drop-anywhere candidate quad.

public partial class RetopoToolController
{
    /// <summary>An armed placement press that lands on a finished face becomes a cut.</summary>
    void ComputeCut()
    {
        // A drag or lost pointer disarms the cut every frame.
        if (!placeArmed || !hasCutStart || builder == null || modelRoot == null || dragVertex >= 0
            || !PointerInput.HasDevice())
        {
            cutArmed = false;
            return;
        }

        // Once armed, the cut stays armed until release even if the pointer leaves the face.
        if (cutArmed) return;

        cutArmed = OverFinishedFace(PointerInput.Position());
        if (cutArmed) Say("Retopo: cutting - release to slice along this line.");
    }

    /// <summary>True when the screen point lies inside a projected triangle or quad of the cage.</summary>
    bool OverFinishedFace(Vector2 screenPos)
    {
        if (builder == null) return false;
        // Buffers reused across faces; faces with other corner counts are skipped.
        var three = new Vector2[3]; var four = new Vector2[4];
        for (int f = 0; f < builder.FaceCount; f++)
        {
            var indices = builder.faces[f].indices;
            var corners = indices.Length == 4 ? four : three;
            if (indices.Length != corners.Length) continue;
            bool projected = true;
            // A corner behind the camera stops projection, and that face is not tested.
            for (int i = 0; i < indices.Length && projected; i++)
                projected = RetopoPick.ScreenPoint(viewCamera, modelRoot,
                    builder.Displayed(indices[i], normalOffset), out corners[i]);
            if (projected && RetopoQuadCandidates.Contains(corners, screenPos)) return true;
        }
        return false;
    }

    void ApplyCut()
    {
        if (builder == null || !PointerInput.HasDevice()) return;
        var end = PointerInput.Position();
        // The line can cross many faces; each crossing gets its own new point.
        var crossings = RetopoCutPath.Plan(viewCamera, modelRoot, builder, normalOffset, cutStartScreen, end);
        if (crossings.Count == 0)
        {
            Say("Retopo: nothing to cut - " + RetopoCutPath.LastReason + ".");
            return;
        }

        PushHistory("cut");
        for (int i = 0; i < crossings.Count; i++)
        {
            // Each crossing is re-projected onto the model so the new point lies on the surface
            // rather than on the flat face.
            var where = ProjectToSurface(crossings[i].Position(builder), crossings[i].Normal(builder));
            // Added unwelded so crossings close together do not merge into one point.
            crossings[i].newIndex = builder.AddVertexUnwelded(where.basePosition, where.normal);
        }

        int cut = RetopoCutPath.Apply(builder, crossings, viewCamera, modelRoot, normalOffset, cutStartScreen, end);
        if (cut == 0)
        {
            // The points were added after the push, so undo removes them when nothing was split.
            TryUndo();
            Say("Retopo: that cut would not have split anything.");
            return;
        }

        // The cut changes the cage under the chain, so the chain is dropped.
        CancelPending();
        if (overlay != null) overlay.Invalidate();
        Say("Retopo: cut through " + cut + (cut == 1 ? " face." : " faces."));
    }

    /// <summary>
    /// Quad mode with a floating seed: the cage face under the cursor previews as a
    /// quad that pressing on it would split. While a press is armed, the candidate
    /// captured at the press is kept.
    /// </summary>
    void ComputeCandidateQuad()
    {
        // Held at the pressed value for the whole press.
        if (placeArmed) { hoverCandidate = armedCandidate; return; }

        if (!quadMode || builder == null || modelRoot == null || !seedFloating || dragVertex >= 0 || hoverVertex >= 0
            || !PointerInput.HasDevice())
        {
            hoverCandidate = null;
            candidateRevision = -1;
            return;
        }

        var cursor = PointerInput.Position();

        // Cage edits and a new offset both invalidate; otherwise a still mouse needs
        // no new resolution.
        if (candidateRevision == builder.revision && Mathf.Approximately(candidateOffset, normalOffset))
        {
            // Under 1 px of movement with an unchanged cage and offset reuses the previous result.
            if ((cursor - candidateCursor).sqrMagnitude < 1f) return;
        }

        candidateCursor = cursor;
        candidateRevision = builder.revision;
        candidateOffset = normalOffset;
        hoverCandidate = RetopoQuadCandidates.Containing(viewCamera, modelRoot, builder, normalOffset, cursor, builder.weldDistance);
    }

    void PlaceCandidateQuad()
    {
        var candidate = hoverCandidate;
        if (candidate == null || builder == null) return;

        PushHistory("quad");

        // A candidate's fourth corner can come back as raw surface with dIndex -1.
        pending.Clear();
        pendingIndex.Clear();
        AddExisting(candidate.p);
        AddExisting(candidate.c);
        AddExisting(candidate.q);

        if (candidate.dIndex >= 0)
        {
            AddExisting(candidate.dIndex);
        }
        else
        {
            // The fourth corner is re-projected onto the surface and added as new at commit.
            pending.Add(ProjectToSurface(candidate.dPosition, candidate.dNormal));
            pendingIndex.Add(-1);
        }

        hoverCandidate = null;
        armedCandidate = null;
        seedFloating = false;
        Commit();
    }

    void AddExisting(int index)
    {
        pending.Add(builder.vertices[index]);
        pendingIndex.Add(index);
    }
}
