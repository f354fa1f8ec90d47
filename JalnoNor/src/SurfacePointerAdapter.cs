using System.Collections.Generic;
using UnityEngine;

// A place an editable line/path/shape can be picked and grabbed by the Pointer.
// One concrete adapter per family applies ONE uniform grab model to all of them.
//
// Contract:
//   - Read: Contains / Label / GetPoints / Capture (live dot positions), in the
//     model's LOCAL space, converted to world through its transform.
//   - Move: ApplyPose writes final WORLD dots back in local space; MarkChanged
//     tells the item it changed.
//   - Action: OpenInTool hands the selection to the family's authoring tool.
public abstract class SurfaceObjectAdapter : MonoBehaviour
{
  [HideInInspector] public string kindName = "";       // "Hair line", "Mecha line"...
  [HideInInspector] public string toolId = "";          // authoring tool for handoff
  [HideInInspector] public SurfacePointerTool pointer;
  [HideInInspector] public ToolsPanel toolsPanel;

  public abstract int Count { get; }
  public abstract object Item(int i);
  public abstract bool Contains(object o);
  public abstract string Label(object o);
  public abstract void GetPoints(object o, Transform root, List<Vector3> pts);
  public abstract SurfacePointerPose Capture(object o, Transform root);
  public abstract void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root);
  public abstract void MarkChanged(object o);
  public abstract object Duplicate(object o);
  public abstract void AddToStore(object o);    // re-add after a Duplicate
  public abstract void RemoveWithPaint(object o);
  public abstract void OpenInTool(object o);   // hand selection to the authoring tool
  public abstract object ToolSelection();      // what the authoring tool has selected (for selection sync)

  // Capability handshake: the base answers no/false for every optional feature.
  public virtual bool IsFootprint { get { return false; } }
  public virtual bool IsClosed(object o) { return false; }
  public virtual float PickHalfWidth(object o, Transform root) { return 0f; }
  public virtual bool GetFrame(object o, Transform root, out Vector3 origin, out Vector3 right,
                               out Vector3 up, out float halfW, out float halfH)
  { origin = right = up = Vector3.zero; halfW = halfH = 0f; return false; }
  public virtual bool GetBoxPoints(object o, Transform root, List<Vector3> into) { return false; }
  public virtual string LayerOf(object o) { return ""; }
  public virtual string MoveWithinLayer(object o, int dir) { return ""; }
  public virtual bool ApplyColor(object o, Color c) { return false; }
  public static bool SameColor(Color a, Color b)
  {
    // Alpha is ignored and each channel may differ by under 0.002, so colors that round to the
    // same 8-bit value compare equal.
    return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f;
  }
  public virtual string SplitToOwnLayer(object o) { return ""; }
  public virtual bool JoinLayer(object o, string group) { return false; }
  public virtual bool OwnsLayers(object o) { return false; }
  public virtual void ProcessBakes() { }
  public virtual void FlushCommit() { }

  #region Shared mechanics

  public bool ToolActive()
  {
    return toolsPanel != null && toolsPanel.CurrentTool == toolId;
  }

  public Transform ModelRoot()
  {
    return pointer != null ? pointer.ModelRoot() : null;
  }

  public float ModelSize(Transform root)
  {
    // Clamped so callers can divide by the model size without a zero or near-zero divisor.
    return Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
  }

  public static void LocalToWorld(List<Vector3> localPts, Transform root, List<Vector3> into)
  {
    if (localPts == null) return;
    for (int a = 0; a < localPts.Count; a++)
      into.Add(root != null ? root.TransformPoint(localPts[a]) : localPts[a]);
  }

  // Local dots + normals -> a world pose (normals forced unit).
  public static SurfacePointerPose CaptureDots(List<Vector3> localPts, List<Vector3> localNrms,
                                               Transform root)
  {
    SurfacePointerPose p = new SurfacePointerPose();
    // A null point list yields an empty pose rather than failing; normals are then never read.
    if (localPts == null) return p;
    for (int a = 0; a < localPts.Count; a++)
    {
      p.points.Add(root != null ? root.TransformPoint(localPts[a]) : localPts[a]);
      // A missing or short normal list falls back to up for the uncovered dots, so points and
      // normals always stay the same length.
      Vector3 n = localNrms != null && a < localNrms.Count ? localNrms[a] : Vector3.up;
      n = root != null ? root.TransformDirection(n) : n;
      // A degenerate normal (for example a zero vector, or one collapsed by a zero-scale
      // transform) becomes up instead of NaN from normalizing.
      p.normals.Add(n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up);
    }
    return p;
  }

  // Map a pose back into local dot arrays; all but floating dots are surface-snapped.
  public void ApplyDots(SurfacePointerPose pose, SurfacePointerTransform xf, Transform root,
                        List<Vector3> localPts, List<Vector3> localNrms, List<bool> floating)
  {
    if (pose == null || localPts == null) return;
    // Only the shorter of pose and local dots is written, so a pose captured before dots were
    // added or removed never indexes past either list; extra local dots keep their old positions.
    int n = Mathf.Min(pose.points.Count, localPts.Count);
    for (int a = 0; a < n; a++)
    {
      Vector3 wp = xf.Map(pose.points[a]);
      Vector3 wn = xf.MapNormal(pose.normals[a]);
      bool fl = floating != null && a < floating.Count && floating[a];
      // Snapping happens in world space, before the inverse transform, so the surface hit and
      // normal match the scene; floating dots keep the mapped position untouched.
      if (!fl && pointer != null) pointer.Snap(ref wp, ref wn);
      localPts[a] = root != null ? root.InverseTransformPoint(wp) : wp;
      if (localNrms != null && a < localNrms.Count)
      {
        Vector3 ln = root != null ? root.InverseTransformDirection(wn) : wn;
        // Same degenerate-normal guard as in capture, applied after the inverse direction
        // transform.
        localNrms[a] = ln.sqrMagnitude > 1e-12f ? ln.normalized : Vector3.up;
      }
    }
  }
  #endregion
}

// One grabbable object as the Pointer sees it (Alive rechecks that the
// adapter still holds the item).
public class SurfaceObjectRef
{
  public SurfaceObjectAdapter adapter;
  public object item;
  public int order;

  public SurfaceObjectRef(SurfaceObjectAdapter a, object o)
  { adapter = a; item = o; }
  public bool Same(SurfaceObjectRef other)
  { return other != null && other.item == item; }
  public bool Alive()
  { return adapter != null && item != null && adapter.Contains(item); }
  public string Label()
  { return adapter != null ? adapter.Label(item) : ""; }
}

// Shared curve + world projection helpers.
public static class SurfacePointerGeometry
{
  // Sample the dots as a Catmull-Rom curve: open curves extrapolate their end
  // tangents, closed curves wrap around the dot cycle.
  public static void SampleCurve(List<Vector3> dots, bool closed, int stepsPerSpan,
                                 List<Vector3> into)
  {
    into.Clear();
    if (dots == null || dots.Count == 0) return;
    int n = dots.Count;
    // A single dot has no span to interpolate; it is emitted as-is.
    if (n == 1) { into.Add(dots[0]); return; }
    // Catmull-Rom per span.
    int spans = closed ? n : n - 1;
    int steps = Mathf.Max(1, stepsPerSpan);
    for (int s = 0; s < spans; s++)
    {
      Vector3 p1 = dots[s];
      Vector3 p2 = dots[(s + 1) % n];
      // Open ends mirror the neighbour across the end dot, so the end tangent continues the first
      // span's direction.
      Vector3 p0 = s > 0 ? dots[s - 1] : (closed ? dots[n - 1] : p1 + (p1 - p2));
      Vector3 p3 = s + 2 < n ? dots[s + 2] : (closed ? dots[(s + 2) % n] : p2 + (p2 - p1));
      for (int k = 0; k < steps; k++)
      {
        // t runs over [0,1); the span's end dot is the next span's t=0, so no sample is
        // duplicated. The final dot is appended once after the loop.
        float t = k / (float)steps;
        into.Add(CatmullRom(p0, p1, p2, p3, t));
      }
    }
    // With 3 dots, open, 4 steps: 2 spans x 4 samples + 1 end = 9 points; closed gives 3 x 4 + 1 =
    // 13, ending back on the first dot.
    into.Add(closed ? dots[0] : dots[n - 1]);
  }

  public static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
  {
    float t2 = t * t;
    float t3 = t2 * t;
    return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
      + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
  }

  public static bool ToScreen(Camera cam, Vector3 world, out Vector2 screen)
  {
    Vector3 sp = cam.WorldToScreenPoint(world);
    screen = new Vector2(sp.x, sp.y);
    // Points at or behind the camera plane give screen coordinates that are meaningless for
    // picking, hence the false return.
    return sp.z > 0f;
  }

  public static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
  {
    Vector2 ab = b - a;
    float len2 = ab.sqrMagnitude;
    // A zero-length segment degenerates to distance from its start point, avoiding division by a
    // near-zero length.
    if (len2 < 1e-8f) return (p - a).magnitude;
    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
    return (p - (a + ab * t)).magnitude;
  }

  public static float DistToPolyline(Camera cam, List<Vector3> world, Vector2 p)
  {
    float best = float.MaxValue;
    bool havePrev = false;
    Vector2 prev = Vector2.zero;
    for (int a = 0; a < world.Count; a++)
    {
      Vector2 s;
      // A dot behind the camera breaks the polyline; the next visible dot starts a fresh run and
      // is measured as a lone point.
      if (!ToScreen(cam, world[a], out s)) { havePrev = false; continue; }
      if (havePrev) best = Mathf.Min(best, DistToSegment(p, prev, s));
      else best = Mathf.Min(best, (p - s).magnitude);
      prev = s;
      havePrev = true;
    }
    // float.MaxValue when no dot is in front of the camera, so it never wins a nearest-pick
    // comparison.
    return best;
  }

  public static bool PointInQuad(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
  {
    // a,b,c,d in winding order; sign of cross products must not flip.
    float c1 = Cross(b - a, p - a);
    float c2 = Cross(c - b, p - b);
    float c3 = Cross(d - c, p - c);
    float c4 = Cross(a - d, p - d);
    bool neg = c1 < 0f || c2 < 0f || c3 < 0f || c4 < 0f;
    bool pos = c1 > 0f || c2 > 0f || c3 > 0f || c4 > 0f;
    // Inside when no two edges disagree in sign, so either winding works; points on an edge (zero
    // cross) count as inside.
    return !(neg && pos);
  }

  public static float Cross(Vector2 a, Vector2 b)
  {
    return a.x * b.y - a.y * b.x;
  }

  // Screen pixels per world unit at a world point's depth (for converting pixel
  // grab tolerances into world sizes).
  public static float PixelsPerWorld(Camera cam, Vector3 at)
  {
    const float probe = 0.01f;
    // The probe scales with distance so the screen step stays of similar size at any depth; the
    // 0.01 floor avoids a zero step when the point sits at the camera.
    float depth = Mathf.Max(0.01f, (at - cam.transform.position).magnitude);
    float worldDelta = probe * depth;
    Vector2 a, b;
    if (!ToScreen(cam, at, out a)) return 0f;
    if (!ToScreen(cam, at + cam.transform.right * worldDelta, out b)) return 0f;
    float pixels = (b - a).magnitude;
    // For example a point 10 units away gives a 0.1 world step; if that spans 25 pixels the result
    // is 250 pixels per unit. 0 means off-screen, so callers must not divide by it.
    return pixels / worldDelta;
  }
}
