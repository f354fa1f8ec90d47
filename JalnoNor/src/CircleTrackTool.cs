using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Circle Track — the Ribbon Path Tool's guided mode: two clicks draw a closed polygon of rotation dots
/// around a circle you define.
///     * The first click sets the CENTER and the circle's PLANE (the surface normal under the cursor).
///     * The second click sets a POINT ON THE CIRCLE — which fixes the RADIUS — and the circle, a closed
///       polygon of <see cref="dotCount"/> node handles, is added to the Ribbon Path Tool's stack. The new
///       track becomes the selected one, so the Track settings in the bar and in the sidebar edit it.
/// The radius preview is a ray/plane raycast of the cursor onto the circle's plane. Nothing happens over
/// the UI. While a center is placed, the orbit camera's press claim belongs to this tool. RMB (a click, not
/// a drag) and Esc cancel back to picking a center.
///
/// It uses the Ribbon Path Tool's own stack, brush library and raycast, so the brush settings are shared.
/// </summary>
public class CircleTrackTool : MonoBehaviour
{
    public UnityEngine.UIElements.UIDocument uiDocument;
    public RibbonPathTool ribbonTool;
    public RibbonPathStore store;
    public RibbonPathOverlay overlay;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    // ------------------------------------------------------------------------ state

    /// <summary>The Circle Track mode is up.</summary>
    public bool active;
    /// <summary>The center is set and the tool is waiting for the radius click.</summary>
    public bool hasCenter;
    /// <summary>The circle's center, in the model root's local space (the model can move between clicks).</summary>
    public Vector3 centerLocal;
    /// <summary>The circle's plane normal, in the model root's local space (the surface normal under the
    /// first click).</summary>
    public Vector3 normalLocal = Vector3.up;
    /// <summary>The radius preview, in WORLD units (0 when there is no valid preview this frame).</summary>
    public float previewRadius;
    /// <summary>The cursor's hit point on the circle's plane, as the preview last computed it (world).</summary>
    public Vector3 previewCursorWorld;
    /// <summary>How many circles this mode has made (diagnostics).</summary>
    public int circlesMade;
    /// <summary>How many of the LAST circle's dots had no surface under them to snap to and were left
    /// on the circle's plane, off the model (diagnostics).</summary>
    public int lastFloatingDots;
    /// <summary>The radius of the last circle made (diagnostics).</summary>
    public float lastRadius;

    public string lastSaid = "";

    /// <summary>How many corner nodes the circle is made of (clamped to 4..64).</summary>
    public int dotCount = 8;
    /// <summary>A right-click that travels more than this far (screen px) is a camera drag, not a cancel.</summary>
    public float rightClickSlopPx = 5f;
    /// <summary>The smallest radius a second click may commit, as a fraction of the model's size.</summary>
    public float minRadiusFraction = 0.002f;

    // --------------------------------------------------------- in-progress input tracking

    bool leftLive, leftNavigated;     // the left press currently in flight, and whether the orbit camera grabbed it
    bool rightLive, rightMoved;       // the right press currently in flight, and whether it became a camera drag
    Vector2 rightStart;               // where the right press landed (screen px), to tell a click from a drag

    // ------------------------------------------------------------------------ mode

    /// <summary>
    /// Circle Track mode on or off. Entering it makes sure the Ribbon Path Tool's next stroke exists (so
    /// brush and colour are shared), shows its option bar and its path overlay, and registers a press
    /// claim with the orbit camera. Leaving it clears the in-progress center and removes the claim.
    /// </summary>
    public void SetActive(bool on)
    {
        // Repeated calls with the same value do nothing, so the claim is never added twice.
        if (active == on) return;
        if (on)
        {
            active = true;
            hasCenter = false;
            leftLive = false;
            rightLive = false;
            if (paintInputBlocker != null) paintInputBlocker.circleTrackActive = true;
            // A ClaimsPress method group on this instance gives delegates that compare equal, so
            // the claim added here matches the one removed on leaving.
            if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
            if (ribbonTool != null)
            {
                if (ribbonTool.library != null) ribbonTool.library.EnsureLoaded();
                ribbonTool.EnsureNextBrush();
                // The option bar is left alone while the Ribbon Path Tool is active, because it is
                // showing it for itself.
                if (ribbonTool.optionBar != null && !ribbonTool.active) ribbonTool.optionBar.SetVisible(true);
            }
            if (overlay != null) overlay.SetShown(true);
            Say("Circle Track: click the model to set the CENTER.");
        }
        else
        {
            active = false;
            hasCenter = false;
            leftLive = false;
            rightLive = false;
            if (paintInputBlocker != null) paintInputBlocker.circleTrackActive = false;
            if (orbitCamera != null) orbitCamera.RemoveHandleClaim(ClaimsPress);
            if (ribbonTool != null)
            {
                ribbonTool.FlushCommit();   // a still-live Ribbon stroke must not straggle into the next tool
                if (ribbonTool.optionBar != null && !ribbonTool.active) ribbonTool.optionBar.SetVisible(false);
            }
            // The overlay is shared with the Ribbon Path Tool and stays up while that tool is
            // active.
            if (overlay != null && (ribbonTool == null || !ribbonTool.active)) overlay.SetShown(false);
            // Falls back to the brush only when the tools panel is not in the middle of a switch
            // and still shows this tool.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "circletrack")
                toolsPanel.SelectBrush();
        }
    }

    void Update()
    {
        if (!active) return;

        // Bakes are processed here only while the Ribbon Path Tool itself is not active.
        if (ribbonTool != null && !ribbonTool.active) ribbonTool.ProcessBakes();
        if (overlay != null) overlay.MarkDirty();       // the preview ghosts move with the cursor

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick) return;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        // Without a camera or a model the center cannot be mapped, so it is dropped.
        if (cam == null || root == null) { hasCenter = false; return; }
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();

        // Esc gives the center back. Ignored mid-typing in text fields.
        Keyboard kb = Keyboard.current;
        // Esc only matters while a center is placed.
        if (kb != null && hasCenter && !TextFieldHasFocus() && kb.escapeKey.wasPressedThisFrame) { Cancel(); }

        if (hasCenter) UpdatePreview(cam, root, pos);

        // ---- left press: a click on the model, once the orbit camera has had its say --------
        if (PointerInput.WasPressedThisFrame())
        {
            // Whether a left press counts is decided once, at press time. A busy orbit camera, the
            // UI, a navigation modifier or the magic area each rule it out.
            bool blocked = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
            leftLive = !blocked && !IsPointerOverUI(pos) && !PointerInput.NavModifierHeld()
                       && (orbitCamera == null || !orbitCamera.IsInMagicArea(pos));
            leftNavigated = false;
        }
        // If the camera starts rotating during the press, its release places nothing.
        if (leftLive && PointerInput.IsPressed() && orbitCamera != null && orbitCamera.isRotating) leftNavigated = true;
        if (leftLive && PointerInput.WasReleasedThisFrame())
        {
            leftLive = false;
            // The UI is checked again at release, because the press may have been dragged onto a
            // panel.
            if (!leftNavigated && !IsPointerOverUI(pos)) OnLeftUp(cam, root, pos);
        }

        // ---- right press: cancels back to picking a center (unless the camera moved between them) ----
        if (PointerInput.RightWasPressedThisFrame()) { rightLive = true; rightMoved = false; rightStart = pos; }
        // Travel is measured from the press position. Once the slop is exceeded, the press stays a
        // drag even if the cursor comes back.
        if (rightLive && (pos - rightStart).magnitude > rightClickSlopPx) rightMoved = true;
        if (rightLive && PointerInput.RightWasReleasedThisFrame())
        {
            rightLive = false;
            if (!rightMoved && hasCenter) Cancel();
        }
    }

    /// <summary>
    /// Left click on the model's surface: the first click sets the center and the plane normal there;
    /// the next click fixes the radius (cursor distance, raycast onto the circle's plane) and makes the
    /// circle. An edge-on view or a click too close to the center is rejected and the center is kept.
    /// </summary>
    void OnLeftUp(Camera cam, Transform root, Vector2 pos)
    {
        if (!hasCenter)
        {
            Vector3 p, n;
            if (ribbonTool == null || !ribbonTool.Raycast(cam, pos, out p, out n))
            {
                Say("Circle Track: the center goes ON the model - click the model.");
                return;
            }
            // Center and normal are kept in model-local space, so a model moved between the two
            // clicks carries the center with it. A zero-length normal falls back to up.
            centerLocal = NotesProjection.WorldToModelLocal(root, p);
            Vector3 nl = root.InverseTransformDirection(n);
            normalLocal = nl.sqrMagnitude > 1e-12f ? nl.normalized : Vector3.up;
            hasCenter = true;
            // hasCenter was still false when Update ran the preview this frame, so the preview is
            // computed here.
            UpdatePreview(cam, root, pos);
            Say("Circle Track: center set. Move out to the size you want and click again. Right-click to place the center again.");
            return;
        }

        UpdatePreview(cam, root, pos);
        float size = HairFlowSnapshot.ModelSize(root);
        if (previewRadius <= 0f)
        {
            Say("Circle Track: the cursor is edge-on to the circle's plane - turn the view a little and click again.");
            return;
        }
        // For example, a model size of 2 gives a smallest radius of 0.004.
        if (previewRadius < size * minRadiusFraction)
        {
            Say("Circle Track: that circle is too small - move further from the center and click again.");
            return;
        }
        RibbonPathData made = MakeCircle(root, previewRadius);
        // The center is used up even when MakeCircle returns null.
        hasCenter = false;
        if (made == null) return;
        Say("Circle Track: circle made (radius " + FormatLength(previewRadius) + ", " + made.Count + " dots"
            + (lastFloatingDots > 0 ? ", " + lastFloatingDots + " off the model" : "")
            + "). The Track settings in the bar and the sidebar edit it. Click the model for the next center.");
    }

    /// <summary>Back to picking a center (RMB / Esc).</summary>
    public void Cancel()
    {
        hasCenter = false;
        previewRadius = 0f;
        Say("Circle Track: center cleared. Click the model to set a new CENTER.");
    }

    // ------------------------------------------------------------------------ geometry

    /// <summary>The circle's center, in world space, for the model root this frame.</summary>
    public Vector3 CenterWorld(Transform root)
    {
        return NotesProjection.ModelLocalToWorld(root, centerLocal);
    }

    /// <summary>The circle's plane normal, in world space, for the model root this frame.</summary>
    public Vector3 NormalWorld(Transform root)
    {
        Vector3 n = root != null ? root.TransformDirection(normalLocal) : normalLocal;
        return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
    }

    /// <summary>
    /// An orthonormal pair spanning the circle's plane, in world space: U is the camera's right
    /// projected onto the plane; V = Normal x U.
    /// </summary>
    public void PlaneAxes(Camera cam, Vector3 n, out Vector3 u, out Vector3 v)
    {
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;
        u = Vector3.ProjectOnPlane(right, n);
        // These are fallbacks for when the camera's right, and then its up, is parallel to the
        // normal. A squared length under 1e-8 means under 1e-4 long.
        if (u.sqrMagnitude < 1e-8f) u = Vector3.ProjectOnPlane(cam != null ? cam.transform.up : Vector3.forward, n);
        if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);
        u.Normalize();
        // u and v are unit and perpendicular to n, so corners at c + (u·cos a + v·sin a)·r are
        // exactly r from the center.
        v = Vector3.Cross(n, u).normalized;
    }

    /// <summary>
    /// Recompute the radius preview from the cursor: the ray/plane hit of the cursor's ray on the
    /// circle's plane (through the center, with the circle's normal), distance to the center in world
    /// units. Zero when there is no center or the ray is edge-on to the plane.
    /// </summary>
    void UpdatePreview(Camera cam, Transform root, Vector2 pos)
    {
        // This is reset first, so every early return leaves 0, which OnLeftUp reads as an edge-on
        // view.
        previewRadius = 0f;
        if (!hasCenter || cam == null || root == null) return;
        Vector3 c = CenterWorld(root);
        Vector3 n = NormalWorld(root);
        Ray ray = cam.ScreenPointToRay(pos);
        // A |dot| below 0.02 means the ray is within about 1.15° of the plane.
        if (Mathf.Abs(Vector3.Dot(ray.direction, n)) < 0.02f) return;   // edge-on: the hit would be meaningless
        Plane plane = new Plane(n, c);
        float t;
        // Plane.Raycast also answers false when the plane lies behind the ray origin. The radius
        // then stays 0.
        if (!plane.Raycast(ray, out t)) return;
        Vector3 hit = ray.GetPoint(t);
        previewCursorWorld = hit;
        previewRadius = (hit - c).magnitude;
    }

    /// <summary>
    /// The track width, in WORLD units: the ribbon brush's normalised width scaled by the model's size.
    /// </summary>
    public float TrackWidthWorld(Transform root)
    {
        RibbonPathData n = ribbonTool != null ? ribbonTool.next : null;
        float w = n != null ? n.width : 0.03f;
        // Without a next stroke the width is 0.03. The 1e-6 floor keeps the width positive when
        // the model size is 0.
        return Mathf.Max(1e-6f, w * HairFlowSnapshot.ModelSize(root));
    }

    /// <summary>
    /// Make the circle: a closed polygon of <see cref="dotCount"/> node handles around the circle, each
    /// corner snapped to the model's surface hit nearest to the circle's plane along the normal (a corner
    /// with no surface hit stays on the plane and counts as floating), with tangent handles so the segments
    /// follow the circle. Added to the Ribbon Path Tool's stack, selected, and returned (null when there
    /// is no tool/store/model).
    /// </summary>
    public RibbonPathData MakeCircle(Transform root, float radius)
    {
        if (ribbonTool == null || store == null || root == null) return null;
        Camera cam = ResolveCamera();
        ribbonTool.EnsureNextBrush();
        // Brush settings come from the next stroke. Every per-point list is emptied and the
        // per-track fields are reset before any corner is added.
        RibbonPathData rec = ribbonTool.next.Clone();
        rec.points.Clear();
        rec.normals.Clear();
        rec.sharp.Clear();
        rec.floating.Clear();
        rec.handled.Clear();
        rec.handleIn.Clear();
        rec.handleOut.Clear();
        rec.closed = true;                       // a CLOSED polygon
        rec.sharpCorners = false;
        rec.spanStart = 0f;
        rec.spanEnd = 1f;
        rec.slide = 0f;
        rec.layerName = "";
        rec.userName = "";
        rec.mechaLine = "";
        // Random.Range with int bounds excludes the maximum, so the seed lies in 1..int.MaxValue-1
        // and is never 0.
        rec.seed = UnityEngine.Random.Range(1, int.MaxValue);

        Vector3 c = CenterWorld(root);
        Vector3 n = NormalWorld(root);
        Vector3 u, v;
        PlaneAxes(cam, n, out u, out v);

        int dots = Mathf.Clamp(dotCount, 4, 64);
        // Handle length that makes each segment between neighbouring corners follow the circle's arc.
        float chordOffset = 4f / 3f * Mathf.Tan(Mathf.PI / (2f * dots)) * radius;
        float size = HairFlowSnapshot.ModelSize(root);
        // Each corner ray runs from rayLen above the plane to rayLen below it. It therefore finds
        // surface up to radius plus 5% of the model size away on either side. For example, radius
        // 0.2 with size 2 gives rayLen 0.3 and a ray 0.6 long.
        float rayLen = radius + size * 0.05f;    // the corner rays start this far beyond the plane
        int hitMask = OrientationGizmo.PaintRaycastMask();
        lastFloatingDots = 0;

        for (int i = 0; i < dots; i++)
        {
            // Corner 0 lies along u, the camera's right projected onto the plane. The first dot
            // therefore sits on the screen-right side of the center.
            float a = i * Mathf.PI * 2f / dots;
            Vector3 onPlane = u * Mathf.Cos(a) + v * Mathf.Sin(a);     // radial direction in the plane
            Vector3 tangent = -u * Mathf.Sin(a) + v * Mathf.Cos(a);
            Vector3 corner = c + onPlane * radius;
            Vector3 snapped = corner;
            Vector3 nrm = n;
            bool floating = true;
            RaycastHit[] hits = PathRayMarch.AllHits(corner + n * rayLen, -n, rayLen * 2f, hitMask);
            float best = float.MaxValue;
            for (int h = 0; h < hits.Length; h++)
            {
                // A hit's distance minus rayLen is how far that surface lies from the circle's
                // plane. The corner snaps to the layer nearest the plane, not to the first surface
                // the ray meets.
                float off = Mathf.Abs(hits[h].distance - rayLen);
                if (off < best) { best = off; snapped = hits[h].point; nrm = hits[h].normal; floating = false; }
            }
            if (floating) lastFloatingDots++;       // stays on the circle's plane — off the model

            Vector3 lp = NotesProjection.WorldToModelLocal(root, snapped);
            Vector3 ln = root.InverseTransformDirection(nrm);
            rec.AddPoint(lp, ln.sqrMagnitude > 1e-12f ? ln.normalized : Vector3.up,
                         false, floating);
            // Handles are offset along the world tangent and only then taken into model-local
            // space, so a scaled or rotated root still gets handles along the circle. They are
            // stored relative to the snapped corner and are not projected onto the surface.
            Vector3 hin = NotesProjection.WorldToModelLocal(root, snapped - tangent * chordOffset) - lp;
            Vector3 hout = NotesProjection.WorldToModelLocal(root, snapped + tangent * chordOffset) - lp;
            rec.SetHandles(i, hin, hout);
        }
        store.Add(rec);
        ribbonTool.Select(rec);                    // becomes the track the bar and panel show and edit
        if (ribbonTool.optionBar != null) ribbonTool.optionBar.SyncFromTool();
        circlesMade++;
        lastRadius = radius;
        return rec;
    }

    /// <summary>
    /// Press claim for the orbit camera: while the mode is up a left press belongs to it when a center is
    /// placed, or otherwise when the press hits the model. A press on a UI panel, a navigation-modifier
    /// press, or any press while the tools are dormant answers no.
    /// </summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || ribbonTool == null) return false;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick) return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
        // With a center placed, every press is claimed, even off the model. The radius comes from
        // the plane, so the second click may land past the silhouette.
        if (hasCenter) return true;
        Vector3 p, n;
        return ribbonTool.Raycast(ResolveCamera(), pos, out p, out n);
    }

    /// <summary>The model changed under the tool: the center belonged to the old model.</summary>
    public void OnModelChanged()
    {
        hasCenter = false;
        previewRadius = 0f;
    }

    // ------------------------------------------------------------------------ plumbing (shared shapes)

    public Camera ResolveCamera()
    {
        return ribbonTool != null ? ribbonTool.ResolveCamera() : Camera.main;
    }

    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null ? modelImporter.currentModel.transform : null;
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Panel coordinates run y-down while screen positions run y-up, hence the flip.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>True while an editable text field in the UI has the focus — Esc there belongs to
    /// the field, not to this tool.</summary>
    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        // Focus may sit on an element inside a TextField, so the parents are walked as well.
        VisualElement f = fc != null ? fc.focusedElement as VisualElement : null;
        while (f != null)
        {
            if (f is TextField) return true;
            f = f.parent;
        }
        return false;
    }

    static string FormatLength(float r)
    {
        // Invariant culture always writes '.' as the decimal point. For example, 0.12345 becomes
        // "0.123" and 2 becomes "2".
        return r.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    // ------------------------------------------------------------------------ icon

    static Texture2D iconFallback;

    /// <summary>The tool's icon: <c>Resources/Icons/circletrack</c> when present, otherwise a generated
    /// circle glyph (64x64, white on transparent).</summary>
    public static Texture2D CircleTrackIcon()
    {
        Texture2D t = Resources.Load<Texture2D>("Icons/circletrack");
        if (t != null) return t;
        // The generated glyph is built once and cached for the life of the domain.
        if (iconFallback != null) return iconFallback;

        Color32[] px = new Color32[64 * 64];
        Vector2 center = new Vector2(32f, 32f);
        float radius = 22f;
        float halfStroke = 2.4f;                                   // ~5 px wide ring
        Vector2 spoke = center + new Vector2(Mathf.Cos(0.6f), Mathf.Sin(0.6f)) * radius;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Each pixel is sampled at its centre.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // the ring: distance to the circle line, antialiased
                float d = (p - center).magnitude;
                // Fully opaque within 1.9 px of the radius, fading to zero at 2.9 px. The center
                // disc below is opaque out to 2.7 px and gone by 3.7 px.
                float ring = Mathf.Clamp01(halfStroke + 0.5f - Mathf.Abs(d - radius));
                // the center dot: a small filled disc
                ring = Mathf.Max(ring, Mathf.Clamp01(3.7f - d));
                // the spoke from the center to the ring: distance to the segment, antialiased
                Vector2 ab = spoke - center;
                float segT = Mathf.Clamp01(Vector2.Dot(p - center, ab) / ab.sqrMagnitude);
                float dist = (p - (center + ab * segT)).magnitude;
                // The spoke is at most 70% opaque: full strength within 0.5 px of the segment,
                // fading to zero at 1.5 px.
                ring = Mathf.Max(ring, 0.7f * Mathf.Clamp01(1.5f - dist));
                int alpha = Mathf.Clamp(Mathf.RoundToInt(ring * 255f), 0, 255);
                // SetPixels32 fills row 0 at the texture's bottom, so the 0.6-rad spoke points up
                // and to the right.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)alpha);
            }
        }
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }
}
