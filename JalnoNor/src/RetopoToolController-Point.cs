using UnityEngine;

// Point management: deletion, dragging, starting chains and placing corners.

public partial class RetopoToolController
{
    /// <summary>
    /// Removes one point and the faces left with too few corners.
    /// </summary>
    public void DeletePoint(int index)
    {
        if (builder == null || index < 0 || index >= builder.VertexCount) return;

        PushHistory("delete point");
        // The chain may reference the point or indices the removal shifts, so it is dropped first.
        CancelPending();

        int removedFaces = builder.RemoveVertex(index);
        // A negative count means the removal was refused; the pushed history step is undone.
        if (removedFaces < 0)
        {
            TryUndo();
            return;
        }
        // Points left with no faces after the removal are removed too.
        int stranded = builder.RemoveStranded();

        hoverVertex = -1;
        hoverGroup.Clear();
        if (overlay != null)
        {
            overlay.Invalidate();
            overlay.SetHighlight(false, Vector3.zero);
        }

        string detail;
        if (removedFaces == 0) detail = " The faces around it kept going.";
        else if (removedFaces == 1) detail = " 1 face had too few corners left and went with it.";
        else detail = " " + removedFaces + " faces had too few corners left and went with it.";
        if (stranded > 0) detail += " " + stranded + " stranded point(s) removed.";

        Say("Retopo: point deleted." + detail);
    }

    void HandleVertexClick(int index)
    {
        if (builder == null || index < 0 || index >= builder.VertexCount) return;

        if (pending.Count == 0)
        {
            // A tap on a cage point with no chain open starts one from it.
            StartFromVertex(index);
            return;
        }

        AddCorner(builder.vertices[index], index);
    }

    void DragPointTo()
    {
        // Off the surface the point stays where it was rather than leaving the model.
        if (!surfaceHit || builder == null) return;
        builder.MoveVertex(dragVertex, surfacePoint.basePosition, surfacePoint.normal);
        if (overlay != null) overlay.Invalidate();
    }

    void StartFromVertex(int index)
    {
        PushHistory("start");
        pending.Clear();
        pendingIndex.Clear();
        pending.Add(builder.vertices[index]);
        pendingIndex.Add(index);
        seedFloating = false;
    }

    void StartFromEdge(int a, int b)
    {
        PushHistory("start");
        pending.Clear();
        pendingIndex.Clear();
        pending.Add(builder.vertices[a]);
        pendingIndex.Add(a);
        pending.Add(builder.vertices[b]);
        pendingIndex.Add(b);
        seedFloating = false;
    }

    void PlaceCorner(RetopoVertex point)
    {
        // A corner on top of an existing cage point welds to that point instead
        // of minting a duplicate.
        int coincident = builder != null ? builder.FindNear(point.basePosition) : -1;
        // Cloned so the new corner does not share an instance with the sampled cursor point, which
        // is replaced each frame.
        RetopoVertex placed = coincident >= 0 ? builder.vertices[coincident] : point.Clone();
        AddCorner(placed, coincident);
    }

    void AddCorner(RetopoVertex v, int existingIndex)
    {
        // A corner that repeats, or lands within weld distance of, one already in
        // the chain is ignored so the chain cannot collapse onto itself.
        PushHistory("point");
        float weld = builder != null ? builder.weldDistance : 0f;
        for (int i = 0; i < pending.Count; i++)
        {
            bool sameIndex = existingIndex >= 0 && pendingIndex[i] == existingIndex;
            bool coincident = (pending[i].basePosition - v.basePosition).sqrMagnitude < weld * weld;
            // Checked against every corner, not only the last, so the chain cannot revisit any
            // earlier corner.
            if (sameIndex | coincident) return;
        }

        pending.Add(v);
        pendingIndex.Add(existingIndex);
        seedFloating = false;

        // Reaching 3 corners in triangle mode or 4 in quad mode commits at once.
        if (pending.Count >= TargetCorners)
        {
            Commit();
        }
    }
}
