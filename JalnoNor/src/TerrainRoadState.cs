/*
 * Captures a road's id, name, points, closed flag and settings in From, and ApplyTo writes them
 * all back before calling Touch on the road. CopySettingsTo and CopySettingsFrom move only kind,
 * lanes, shoulder, raise and edge, leaving id, name and points alone.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Undo snapshot of one road's authored control points and settings.</summary>
public class TerrainRoadState {
    public int id;
    public string roadName = "Road";
    public List<Vector2> points = new List<Vector2>();
    public bool closed;
    public int kind, lanes = 2, edge = 1; public float shoulder = 1.83f, raise = 0.5f;
    public static TerrainRoadState From(TerrainRoad r) {
        var s = new TerrainRoadState();
        // A null road yields a snapshot holding only the field defaults.
        if (r == null) return s;
        // The points are copied into a new list, so later edits to the road's list leave the
        // snapshot unchanged.
        s.id = r.id; s.roadName = r.roadName; s.points = new List<Vector2>(r.points); s.closed = r.closed;
        s.kind = r.kind; s.lanes = r.lanes; s.shoulder = r.shoulder; s.raise = r.raise;
        s.edge = r.edge;
        return s;
    }
    public void CopySettingsTo(TerrainRoad r) { // settings only, not ID/name/points
        if (r == null) return;
        r.kind = kind; r.lanes = lanes; r.shoulder = shoulder; r.raise = raise;
        r.edge = edge;
    }
    public void CopySettingsFrom(TerrainRoad r) {
        if (r == null) return;
        kind = r.kind; lanes = r.lanes; shoulder = r.shoulder; raise = r.raise;
        edge = r.edge;
    }
    public void ApplyTo(TerrainRoad r) {
        if (r == null) return;
        // A fresh list again keeps the road and the snapshot from sharing one list across repeated
        // applies.
        r.id = id; r.roadName = roadName; r.points = new List<Vector2>(points); r.closed = closed;
        CopySettingsTo(r);
        r.Touch();
    }
}
