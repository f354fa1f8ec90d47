using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using UnityEngine.InputSystem;

/// <summary>
/// The tools that act on the selection mask.
/// 
/// Brush: drag across the surface to add it to the selection, or take it away while
/// Shift is held. The [ and ] keys change the size. A stroke is a run of round
/// brushes joined into one outline per segment.
/// 
/// Connected: click a surface and the polygons that are joined to it become the
/// selection.
/// 
/// Model: click the model and all of its components are selected.
/// 
/// Mesh: click a polygon and the whole submesh under it is selected.
/// 
/// Islands: click a polygon and its piece is selected, together with the mirrored
/// piece when there is one.
/// 
/// Poly: drag a path and the triangles within the brush along it are added or
/// taken away.
/// 
/// Color: click a colour and the region of that colour becomes the selection.
/// This is the magic wand.
/// 
/// Hold Shift for Connected, Model, Mesh, Islands or Color to take the selection
/// away from what you click instead.
/// </summary>
public class SelectionPicker : MonoBehaviour
{
    public enum PickMode { None, Brush, Connected, Model, Mesh, Islands, Poly, Color }
    public PickMode mode = PickMode.None;

    [Header("Wiring")]
    public SelectionTool tool;           // for PointerOverUI
    public SelectionMask selectionMask;
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public SeedFillController seedFill;
    public MeshComponentResolver components;
    public DecalSettings brushSettings;  // the brush tab's current size
    public OrbitCamera orbitCamera;
    public Camera viewCamera;

    // While this marks the tools dormant nothing here runs, and while it holds a
    // layer pick no new stroke or click starts.
    public PaintInputBlocker paintInputBlocker;

    public float fallbackRadius = 0.25f; // world units, used only with no brush settings
    public float clickMovePixels = 6f;   // a press that drifts further than this is a drag
    public float clickSeconds = 1f;
    public float sizeStep = 1.15f;

    [Header("Status")]
    // The tools say what they did here.
    public StatusBarController statusBar;

    // ----------------------------------------------------------- state

    public bool strokeActive;
    public bool strokeRemoving;
    public bool clickArmed;
    public Vector2 clickPressPos;
    public float clickPressTime;
    public Vector2 lastStrokePos;
    public bool ringShown;
    public Vector2 ringCenter;
    public float ringRadiusPx;
    public bool ringRemove;
    public int opsDone;
    public float lastRadiusPx = 24f;
    public string lastOp = "";

    private Mesh cachedMesh;
    private Matrix4x4 cachedMatrix;
    private int[][] cachedSubTris;
    private Vector3[] cachedLocal;
    private Vector3[] cachedWorld;

    public bool IsPicking => mode != PickMode.None;
    public bool IsStrokeMode => mode == PickMode.Brush || mode == PickMode.Poly;

    public void SetMode(PickMode m)
    {
        // Whatever was under way is put away before the next tool runs.
        if (strokeActive) EndStroke();
        clickArmed = false;
        mode = m;
        ringShown = false;
    }

    /// <summary>Turn any pick tool off.</summary>
    public void ToolOff()
    {
        if (strokeActive) EndStroke();
        clickArmed = false;
        ringShown = false;
        mode = PickMode.None;
    }

    public static string ModeName(PickMode m)
    {
        switch (m)
        {
            case PickMode.Brush: return "Brush";
            case PickMode.Connected: return "Cx";
            case PickMode.Model: return "Model";
            case PickMode.Mesh: return "Mesh";
            case PickMode.Islands: return "Islands";
            case PickMode.Poly: return "Poly";
            case PickMode.Color: return "Color";
            default: return "";
        }
    }

    private Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    private float WorldRadius()
    {
        if (brushSettings == null) return fallbackRadius;
        return Mathf.Max(0.0001f, brushSettings.radius);
    }

    public void SetWorldRadius(float r)
    {
        if (brushSettings != null)
        {
            // The radius has a floor of 0.0005 when set. WorldRadius reads it back with a lower
            // floor of 0.0001, so a value set elsewhere is still kept positive.
            brushSettings.radius = Mathf.Max(0.0005f, r);
            return;
        }
        fallbackRadius = Mathf.Max(0.0005f, r);
    }

    public float GetWorldRadius() => WorldRadius();

    // ----------------------------------------------------------- tick

    public void Tick()
    {
        if (Cam() == null || !PointerInput.HasDevice()) return;
        if (selectionMask == null || layerManager == null) return;
        // While the tools are dormant, any stroke or click under way is dropped.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            if (strokeActive) EndStroke();
            clickArmed = false;
            ringShown = false;
            return;
        }

        Vector2 pos = PointerInput.Position();
        bool minus = PointerInput.ShiftHeld();

        // Camera navigation owns the pointer while it runs. A fresh press is
        // refused then, and also with a navigation modifier held, over the UI,
        // in the camera's magic area or while a layer pick is held.
        bool navOwnsPointer = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // refused only stops a stroke or click from starting. A stroke already running is ended
        // only when navigation takes the pointer.
        bool refused = navOwnsPointer
            || PointerInput.NavModifierHeld()
            || OverUI(pos)
            || (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
            || paintInputBlocker != null && paintInputBlocker.LayerPickHeld;

        if (IsStrokeMode)
        {
            HandleSizeKeys();
            // The ring shows the remove state fixed at the start of the stroke while drawing.
            // Between strokes it follows Shift.
            UpdateRing(pos, strokeActive ? strokeRemoving : minus);
            if (!strokeActive)
            {
                if (PointerInput.WasPressedThisFrame() && !refused)
                {
                    strokeRemoving = minus;
                    strokeActive = true;
                    lastStrokePos = pos;
                    StrokeTo(pos, pos);
                }
                return;
            }

            // Once navigation takes the pointer, the stroke ends where it is.
            if (navOwnsPointer) { EndStroke(); return; }

            if (PointerInput.IsPressed())
            {
                // A move is drawn only once the pointer has moved at least one pixel, so a still
                // pointer adds no work.
                if ((pos - lastStrokePos).sqrMagnitude >= 1f)
                {
                    StrokeTo(lastStrokePos, pos);
                    lastStrokePos = pos;
                }
            }
            else
            {
                // On release the last bit of the segment up to the pointer is drawn before the
                // stroke ends.
                StrokeTo(lastStrokePos, pos);
                EndStroke();
            }
            return;
        }

        ringShown = false;

        if (PointerInput.WasPressedThisFrame())
        {
            // The press is always recorded, even when refused, so a refused press cannot turn into
            // a click on release.
            clickArmed = !refused;
            clickPressPos = pos;
            clickPressTime = Time.unscaledTime;
            return;
        }
        if (!clickArmed || !PointerInput.WasReleasedThisFrame()) return;
        clickArmed = false;

        // A press that turned into navigation, drifted too far or was held too
        // long is not a click.
        if (navOwnsPointer) return;
        // Compare squared distances. The default of 6 px means a drift of more than 36 in squared
        // pixels cancels the click.
        if ((pos - clickPressPos).sqrMagnitude > clickMovePixels * clickMovePixels) return;
        // unscaledTime keeps the timing right when time is slowed or paused.
        if (Time.unscaledTime - clickPressTime > clickSeconds) return;

        ClickAt(pos, minus);
    }

    private void HandleSizeKeys()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        // Each key press scales the radius by sizeStep. With 1.15, four presses of ] make a 0.25
        // radius about 0.437, and [ divides it back.
        if (kb.leftBracketKey.wasPressedThisFrame) SetWorldRadius(WorldRadius() / sizeStep);
        if (kb.rightBracketKey.wasPressedThisFrame) SetWorldRadius(WorldRadius() * sizeStep);
    }

    private void UpdateRing(Vector2 pos, bool removing)
    {
        if (Raycast(pos, out RaycastHit hit))
            lastRadiusPx = ScreenRadiusPx(hit.point, WorldRadius());
        // The ring is hidden over the UI.
        ringShown = !OverUI(pos);
        ringCenter = pos;
        ringRadiusPx = lastRadiusPx;
        ringRemove = removing;
    }

    // ----------------------------------------------------------- brush

    private void EndStroke()
    {
        bool wasRemoving = strokeRemoving;
        strokeActive = false;
        strokeRemoving = false;
        // A deselecting stroke may have emptied the mask; let the mask check
        // that now the stroke is over.
        if (wasRemoving && selectionMask != null) selectionMask.RecheckEmpty();
    }

    private void StrokeTo(Vector2 from, Vector2 to)
    {
        List<RenderTexture> stamps = selectionMask.BeginPickWrite();
        // A null list means the mask took no write, and the stroke counts no operation.
        if (stamps == null) return;
        if (mode == PickMode.Brush) BrushSegment(from, to, stamps);
        else PolySegment(from, to, stamps);
        // The last argument is false for strokes. Clicks pass the remove flag there instead.
        selectionMask.EndPickWrite(stamps, strokeRemoving, false);
        opsDone++;
        lastOp = ModeName(mode) + (strokeRemoving ? " remove" : " add");
    }

    private void BrushSegment(Vector2 from, Vector2 to, List<RenderTexture> stamps)
    {
        Camera cam = Cam();
        // The brush radius is in world units, carried to screen pixels at the
        // point under the cursor.
        if (Raycast(to, out RaycastHit hit))
            lastRadiusPx = ScreenRadiusPx(hit.point, WorldRadius());
        // The pixel radius is never below 2. When the raycast misses, the last known radius is
        // used, so a stroke that runs off the model keeps its size.
        float r = Mathf.Max(2f, lastRadiusPx);

        var pts = new List<Vector2>();
        AddCircle(pts, from, r);
        // The end circle is added only when the pointer moved more than half a pixel. The hull of
        // two circles is then a capsule covering the whole segment, so a fast drag leaves no gaps.
        if ((to - from).sqrMagnitude > 0.25f) AddCircle(pts, to, r);
        var hull = ConvexHull(pts);
        // Fewer than three hull points have no area to fill. With at least 16 points per circle
        // this only happens when the points collapse onto one another.
        if (hull.Count < 3) return;

        var vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        // With throughAll the fill goes through every surface and is not occluded. Otherwise only
        // what is visible to the camera is filled.
        bool through = selectionMask != null && selectionMask.throughAll;
        layerManager.FillScreenRegionMask(hull, vp, cam.pixelRect, cam.transform.forward,
            0f, false, !through, stamps, through);
    }

    private static void AddCircle(List<Vector2> pts, Vector2 c, float r)
    {
        // The outline has about 0.6 points per pixel of radius, kept between 16 and 48. A 24 px
        // ring gives 16 points and a 100 px ring gives 48.
        int steps = Mathf.Clamp(Mathf.CeilToInt(r * 0.6f), 16, 48);
        for (int i = 0; i < steps; i++)
        {
            float a = Mathf.PI * 2f * i / steps;
            pts.Add(new Vector2(c.x + Mathf.Cos(a) * r, c.y + Mathf.Sin(a) * r));
        }
    }

    private static List<Vector2> ConvexHull(List<Vector2> pts)
    {
        var p = new List<Vector2>(pts);
        p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        var h = new List<Vector2>(p.Count + 1);
        for (int i = 0; i < p.Count; i++)
        {
            // Andrew's monotone chain over the points sorted by x then y. A cross product of zero
            // or less pops the last point, so collinear and duplicate points never stay on the
            // hull.
            while (h.Count >= 2 && Cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 0)
                h.RemoveAt(h.Count - 1);
            h.Add(p[i]);
        }
        // The upper chain may pop back only as far as the end of the lower chain. t is that length
        // plus one, so the lower hull is never undone.
        int t = h.Count + 1;
        for (int i = p.Count - 2; i >= 0; i--)
        {
            while (h.Count >= t && Cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 0)
                h.RemoveAt(h.Count - 1);
            h.Add(p[i]);
        }
        // The last point pushed repeats the first, so it is dropped to leave an open ring. With
        // one input point the hull is that single point.
        if (h.Count > 1) h.RemoveAt(h.Count - 1);
        // A long outline is thinned before it is filled; see SelectionPolyThin.
        if (h.Count > 256) h = SelectionPolyThin.Thin(h, 256, 1.5f);
        return h;
    }

    private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

    // --- poly path

    /// <summary>
    /// The path, sampled at about half a brush width, collects the triangles
    /// within the brush at each hit and fills them into the mask one mesh at a
    /// time, so a fast drag has no gaps.
    /// </summary>
    private void PolySegment(Vector2 from, Vector2 to, List<RenderTexture> stamps)
    {
        // The spacing is half the current pixel radius but never under 4 px. This keeps a tiny
        // brush from costing hundreds of raycasts per segment.
        float spacing = Mathf.Max(4f, lastRadiusPx * 0.5f);
        // The segment is split into n parts, at least one and at most 64, and both ends are
        // sampled, so n + 1 raycasts are made. For example, 100 px at a 24 px radius gives a 12 px
        // spacing and n = 9.
        int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / spacing), 1, 64);

        Renderer curRen = null;
        Mesh curMesh = null;
        List<int>[] lists = null;

        for (int i = 0; i <= n; i++)
        {
            // n is clamped to at least 1, so the n == 0 branch never runs.
            Vector2 p = Vector2.Lerp(from, to, n == 0 ? 1f : (float)i / n);
            if (!Raycast(p, out RaycastHit hit)) continue;
            if (hit.collider == null) continue;
            Mesh mesh = PaintGate.HitMesh(hit);
            Renderer ren = hit.collider.GetComponent<Renderer>();
            if (mesh == null || ren == null) continue;
            lastRadiusPx = ScreenRadiusPx(hit.point, WorldRadius());
            // The triangles are collected into per-submesh lists for one renderer and mesh at a
            // time. Whenever the hit moves to another mesh, the collected lists are filled into
            // the mask before new lists start.
            if (mesh != curMesh || ren != curRen)
            {
                // This flushes the triangles gathered for the previous mesh.
                if (lists != null) layerManager.FillComponentMask(curRen, curMesh, lists, stamps);
                curMesh = mesh;
                curRen = ren;
                lists = new List<int>[mesh.subMeshCount];
                for (int s = 0; s < lists.Length; s++) lists[s] = new List<int>();
            }
            // The lists may hold the same triangle more than once, since neighbouring samples
            // overlap.
            CollectSphere(mesh, hit.collider.transform, hit.point, WorldRadius(), lists);
        }
        // The last mesh still has its triangles pending and is flushed here.
        if (lists != null) layerManager.FillComponentMask(curRen, curMesh, lists, stamps);
    }

    private void CollectSphere(Mesh mesh, Transform xf, Vector3 center, float radius, List<int>[] lists)
    {
        // A mesh without CPU-readable data has no vertices to test, so Poly adds nothing on it.
        if (!mesh.isReadable) return;

        // The vertices are cached per mesh; their world positions are redone
        // whenever the transform has moved.
        Matrix4x4 mat = xf.localToWorldMatrix;
        // The cache is keyed on the Mesh reference only. Two renderers sharing one mesh but with
        // different transforms will recompute the world positions on each switch.
        if (mesh != cachedMesh)
        {
            cachedMesh = mesh;
            cachedLocal = mesh.vertices;
            cachedWorld = new Vector3[cachedLocal.Length];
            cachedSubTris = new int[mesh.subMeshCount][];
            for (int s = 0; s < mesh.subMeshCount; s++)
                cachedSubTris[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : new int[0];
            cachedMatrix = mat;
            for (int i = 0; i < cachedLocal.Length; i++) cachedWorld[i] = mat.MultiplyPoint3x4(cachedLocal[i]);
        }
        else if (mat != cachedMatrix)
        {
            cachedMatrix = mat;
            for (int i = 0; i < cachedLocal.Length; i++) cachedWorld[i] = mat.MultiplyPoint3x4(cachedLocal[i]);
        }
        float r2 = radius * radius;

        // The loop stops at the shorter of the cached submesh count and the list count, in case
        // the two differ.
        for (int s = 0; s < cachedSubTris.Length && s < lists.Length; s++)
        {
            int[] tris = cachedSubTris[s];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                // Indices outside the vertex array are skipped rather than allowed to throw.
                if (i0 >= cachedWorld.Length || i1 >= cachedWorld.Length || i2 >= cachedWorld.Length) continue;
                // Intersection against the whole triangle rather than its corners,
                // so that a wall that passes through the sphere between its
                // vertices is still met by it.
                Vector3 closest = ClosestPointOnTriangle(center, cachedWorld[i0], cachedWorld[i1], cachedWorld[i2]);
                if ((closest - center).sqrMagnitude > r2) continue;
                lists[s].Add(i0);
                lists[s].Add(i1);
                lists[s].Add(i2);
            }
        }
    }

    /// <summary>Closest point on a triangle to a point in space.</summary>
    private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // This is the region-based closest point test. Each early return covers a vertex region
        // (a, b, c) or an edge region (ab, ac, bc), and the final lines handle a point that
        // projects inside the face.
        if (d1 <= 0 && d2 <= 0) return a;
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + d1 / (d1 - d3) * ab;
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + d2 / (d2 - d6) * ac;
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (d4 - d3) / ((d4 - d3) + (d5 - d6)) * (c - b);
        // va, vb and vc are proportional to the barycentric weights. A degenerate triangle that
        // reaches this line divides by zero.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    // ----------------------------------------------------------- clicks

    public void ClickAt(Vector2 pos, bool remove)
    {
        Camera cam = Cam();
        if (cam == null) return;
        var comps = new List<MeshComponentResolver.HitComponent>();
        Texture2D mask = null;

        switch (mode)
        {
            case PickMode.Connected:
                if (components != null && Raycast(pos, out RaycastHit hC))
                {
                    var hc = components.Resolve(hC);
                    if (hc != null && hc.TriangleCount > 0) comps.Add(hc);
                }
                break;

            case PickMode.Islands:
                if (seedFill == null) break;
                {
                    var h = seedFill.ResolvePieceAt(pos);
                    if (h != null) { comps.Add(h); }
                    var m = seedFill.ResolveMirroredPieceAt(pos);
                    // The mirrored piece is added only when it is not the piece that was clicked,
                    // so a piece that mirrors onto itself is filled once.
                    if (m != null && !SeedFillController.SamePiece(h, m)) comps.Add(m);
                }
                break;

            case PickMode.Model:
                // Model only needs the click to hit something. All model components are then
                // gathered, whichever one was hit.
                if (seedFill != null && Raycast(pos, out _))
                    comps.AddRange(seedFill.GatherModelComponents());
                break;

            case PickMode.Mesh:
                if (seedFill == null) break;
                if (!Raycast(pos, out RaycastHit hit) || hit.collider == null) break;
                Mesh m2 = PaintGate.HitMesh(hit);
                if (m2 == null) break;
                int sub = PaintGate.SubmeshOf(m2, hit.triangleIndex);
                PaintManager pm = PaintGate.Find(paintEngine, hit.collider.gameObject, sub);
                if (pm == null) break;
                // A submesh that is blocked from painting is not picked.
                if (paintEngine.IsSubmeshPaintBlocked(pm)) break;
                var hc2 = seedFill.BuildSubmeshComponent(pm);
                if (hc2 != null && hc2.TriangleCount > 0) comps.Add(hc2);
                break;

            case PickMode.Color:
                mask = ColorFloodMask(pos);
                break;
        }

        if (comps.Count == 0 && mask == null)
        {
            Say("Nothing there to " + (remove ? "deselect." : "select."));
            return;
        }
        var stamps = selectionMask.BeginPickWrite();
        if (stamps == null)
        {
            // The colour mask was made for this click and is destroyed on every path, here and
            // after use.
            if (mask != null) Destroy(mask);
            return;
        }
        if (mask != null)
        {
            // The colour mask is laid onto the selection, then dropped.
            var vpC = cam.projectionMatrix * cam.worldToCameraMatrix;
            layerManager.FillScreenMaskCoverage(mask, vpC, cam.pixelRect, cam.transform.forward,
                seedFill.MaxAngleCos(), seedFill.FillCullRefDir(pos),
                0.5f, seedFill.maskFlipY, seedFill.occlude, stamps);
            Destroy(mask);
        }
        for (int i = 0; i < comps.Count; i++)
        {
            var c = comps[i];
            layerManager.FillComponentMask(c.renderer, c.mesh, c.triangleIndicesPerSubmesh, stamps);
        }
        // Shift takes what was clicked away.
        selectionMask.EndPickWrite(stamps, remove, remove);
        opsDone++;
        lastOp = ModeName(mode) + (remove ? " remove" : " add");
        Say(ModeName(mode) + (remove ? ": taken out of the selection."
                                        : ": added to the selection. Shift+click takes away."));
    }

    // ----------------------------------------------------------- colour

    /// <summary>
    /// Magic wand by colour. An unlit capture of the view is flood-filled from
    /// the clicked pixel and the result is built into a screen mask.
    /// </summary>
    private Texture2D ColorFloodMask(Vector2 pos)
    {
        if (seedFill == null) return null;
        var img = seedFill.CaptureUnlit(out int w, out int h);
        if (img == null) return null;
        byte[] seed = seedFill.FloodFromScreen(img, w, h, pos, out Color32[] chosen);
        if (seed != null) seedFill.ApplyOverFill(chosen, w, h, seed);
        Destroy(img);
        // The capture is freed either way. The returned mask texture belongs to the caller, which
        // destroys it.
        return seed != null ? seedFill.BuildMaskTexture(seed, w, h) : null;
    }

    // ----------------------------------------------------------- helpers

    private bool Raycast(Vector2 screen, out RaycastHit hit)
    {
        Camera cam = Cam();
        hit = default;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        if (paintEngine != null)
            return paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit);
        return Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
    }

    /// <summary>On-screen size, in pixels, of the brush at a point on the model.</summary>
    private float ScreenRadiusPx(Vector3 hitPoint, float worldR)
    {
        Camera cam = Cam();
        Vector3 a = cam.WorldToScreenPoint(hitPoint);
        // The pixel radius is measured along the camera's right axis at the hit depth, so it
        // shrinks with distance under perspective.
        Vector3 b = cam.WorldToScreenPoint(hitPoint + cam.transform.right * worldR);
        return Mathf.Max(2f, Vector2.Distance(a, b));
    }

    private bool OverUI(Vector2 pos)
        => tool != null && tool.PointerOverUI(pos);

    /// <summary>Put a line in the status readout.</summary>
    private void Say(string msg)
    {
        // The status bar is looked up once when not wired, inactive objects included. The result
        // is kept for later calls.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
