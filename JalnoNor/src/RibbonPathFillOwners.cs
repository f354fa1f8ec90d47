/*
 * Finds which paint managers lie under a fill's outlines by casting rays against each outline's
 * normal, at every outline point and at grid cells inside it. Each hit's renderer and submesh are
 * resolved to a paint manager, and its index in activePaintManagers goes into owners. Compute
 * rebuilds owners and the ray and hit counters on each call, then stores the ids, counted from
 * one, as a comma list in lastOwners. Owns then answers from that set.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

public class RibbonPathFillOwners : MonoBehaviour
{
    /// <summary>
    /// When enableOwners is false every id counts as owned; otherwise the answer depends on the
    /// last Compute.
    /// </summary>
    public bool Owns(int p) { return !enableOwners || owners.Contains(p); }
    public void Compute(RibbonPathFillRenderer fill, PaintEngine paintEngine, LayerManager layerManager)
    {
        owners.Clear();
        lastRays = 0; lastHits = 0;
        // With a missing input owners stays empty, so Owns returns false for every id while
        // enabled.
        if (fill == null || paintEngine == null || layerManager == null) { lastOwners = "not wired"; return; }
        int paintRayMask = OrientationGizmo.PaintRaycastMask();
        for (int k = 0; k < fill.OutlineCount; k++)
        {
            var outline = fill.GetOutline(k);
            if (outline == null || outline.count < 3) continue;
            // Rays at each outline point.
            float lift = outline.depth * 1.5f + 0.0001f;
            for (int i = 0; i < outline.count; i++)
                Drop(outline, outline.pts[i].x, outline.pts[i].y, lift, float.MaxValue, paintEngine, layerManager, paintRayMask);
            // Interior grid over the outline's bounding box.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < outline.count; i++)
            {
                minX = Mathf.Min(minX, outline.pts[i].x); maxX = Mathf.Max(maxX, outline.pts[i].x);
                minY = Mathf.Min(minY, outline.pts[i].y); maxY = Mathf.Max(maxY, outline.pts[i].y);
            }
            // Cells are sampled at their centers: with gridN 12, x runs from 1/24 to 23/24 of the
            // box width, and cells whose center falls outside the outline are skipped.
            int gridN = Mathf.Clamp(interiorGrid, 2, 64);
            // Interior hits must lie within depth times this fraction of the plane, 0.35 of the
            // depth by default.
            float tiltTol = outline.depth * Mathf.Max(0f, interiorFlushFraction);
            for (int gy = 0; gy < gridN; gy++)
                for (int gx = 0; gx < gridN; gx++)
                {
                    float lx = Mathf.Lerp(minX, maxX, (gx + 0.5f) / gridN);
                    float ly = Mathf.Lerp(minY, maxY, (gy + 0.5f) / gridN);
                    if (!Inside(outline, lx, ly)) continue;
                    Drop(outline, lx, ly, lift, tiltTol, paintEngine, layerManager, paintRayMask);
                }
        }
        var sb = new StringBuilder();
        // Ids are written in HashSet enumeration order, each raised by one.
        foreach (var id in owners) { if (sb.Length > 0) sb.Append(','); sb.Append(id + 1); }
        lastOwners = sb.ToString();
    }

    void Drop(RibbonPathFillRenderer.Outline o, float x, float y, float lift, float maxPlaneDist,
              PaintEngine paintEngine, LayerManager layerManager, int paintRayMask)
    {
        lastRays++;
        Vector3 p = o.origin + o.u * x + o.v * y;
        Ray ray = new Ray(p + o.n * lift, -o.n);
        if (!paintEngine.PaintRaycast(ray, lift * 2f, paintRayMask, out var hit)) return;
        if (hit.triangleIndex < 0 || hit.collider == null) return;
        // Hits too far off the outline's plane are dropped.
        if (Mathf.Abs(Vector3.Dot(hit.point - o.origin, o.n)) > maxPlaneDist) return;
        var r = hit.collider.GetComponent<Renderer>();
        if (r == null) return;
        var hitMesh = PaintGate.HitMesh(hit);
        // Submesh 0 is used when the hit mesh cannot be found.
        int sub = hitMesh != null ? PaintGate.SubmeshOf(hitMesh, hit.triangleIndex) : 0;
        var owner = layerManager.FindPaintManagerFor(r, sub);
        if (owner == null) return;
        int id = paintEngine.activePaintManagers.IndexOf(owner);
        if (id < 0) return;
        lastHits++;
        owners.Add(id);
    }
    // Point-in-polygon (even-odd).
    public static bool Inside(RibbonPathFillRenderer.Outline o, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = o.count - 1; i < o.count; j = i++)
        {
            var pi = o.pts[i]; var pj = o.pts[j];
            if ((pi.y > y) != (pj.y > y) &&
                x < (pj.x - pi.x) * (y - pi.y) / (pj.y - pi.y) + pi.x)
                inside = !inside;
        }
        return inside;
    }

    public bool enableOwners = true;
    public float interiorFlushFraction = 0.35f;
    public int interiorGrid = 12;
    public HashSet<int> owners = new HashSet<int>();
    public string lastOwners = "";
    public int lastRays, lastHits;
}
