/*
 * Lets the user pick three points on the model and squares the camera to the plane through them.
 * Initialize wires a ThreePointPick and an overlay, adding each to this GameObject if it is not
 * assigned. While the tool is armed in Painting, Update moves and draws the hover each frame,
 * Escape drops the points and Backspace removes the last one. Each press adds a raycast hit, and
 * the third hit runs FocusOnPick. That method records the plane, bumps planeStamp, clears the pick
 * and hands the plane to the face tool. The tool stays armed afterwards, so another three points
 * start a new fit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// The Three Points focus tool: pick three points and the camera squares up to
// the plane they make.
//
// The plane is fitted through the picked points and centred at their centroid.
public class FocusPlaneToolController : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public FaceToolController faceTool;
    public ThreePointPick pick;
    public PickPointsOverlay overlay;

    public bool focusPlaneActive;
    public Color pickColor = new Color(0.18f, 0.90f, 0.79f, 1.00f);
    public int runs;
    public Vector3 lastCenter;
    public Vector3 lastNormal;
    public bool lastUsedAverage;
    public List<Vector3> lastPoints = new List<Vector3>();

    // Bumped on every fit.
    public int planeStamp;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;

        // Assigned components are reused, so calling Initialize again adds no duplicates.
        if (overlay == null) overlay = gameObject.AddComponent<PickPointsOverlay>();
        overlay.uiDocument = doc;
        overlay.layerName = "focus-plane-overlay";

        if (pick == null) pick = gameObject.AddComponent<ThreePointPick>();
        pick.orbitCamera = cam;
        pick.viewCamera = cam != null ? cam.GetComponent<Camera>() : null;
        pick.uiDocument = doc;
        pick.submeshVisibility = submeshVisibility;
        pick.overlay = overlay;
    }

    public void Arm()
    {
        focusPlaneActive = true;
        // Arming clears any half-finished pick so old points don't count toward the three.
        if (pick != null) pick.Clear();
        Say("3 Points: click 3 points on the model - the camera will look straight at the plane through them.");
    }

    public void Disarm()
    {
        focusPlaneActive = false;
        if (pick != null) pick.Clear();
    }

    void Update()
    {
        if (!focusPlaneActive || pick == null) return;

        // Leaving Painting drops the points but keeps the tool armed.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            pick.Clear();
            return;
        }

        // Keys are ignored while a text field has focus, so typing Escape or Backspace there keeps
        // the points.
        bool textFocused = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();

        Keyboard kb = Keyboard.current;
        if (kb != null && !textFocused && pick.Count > 0)
        {
            if (kb.escapeKey.wasPressedThisFrame) { pick.Clear(); Say("3 Points: points dropped."); return; }
            // Count + 1 after RemoveLast names the point removed; two points become one, and the
            // message reads "point 2". There is no return here, so the press handling below still
            // runs this frame.
            if (kb.backspaceKey.wasPressedThisFrame) { pick.RemoveLast(); Say("3 Points: point " + (pick.Count + 1) + " taken back."); }
        }

        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        pick.UpdateHover(screenPos);
        // Drawn on every frame, not just on presses, so the hover preview follows the pointer.
        pick.Draw(pickColor, false, Vector3.zero, Vector3.zero);

        if (!PointerInput.WasPressedThisFrame()) return;
        if (pick.PointerBlocked(screenPos)) return;

        RaycastHit hit;
        // A miss adds nothing and keeps the earlier points.
        if (!pick.Raycast(screenPos, out hit)) return;

        pick.Add(hit.point, hit.normal, hit.collider != null ? hit.collider.transform : null);

        if (!pick.Full) { Say("3 Points: point " + pick.Count + " of 3."); return; }
        FocusOnPick();
    }

    // Fits the plane sitting through the picked points and squares the camera
    // to it. Takes no point count, because there is never more than three.
    public bool FocusOnPick()
    {
        if (pick == null || pick.Count < 3) return false;

        Vector3 a = pick.points[0];
        Vector3 b = pick.points[1];
        Vector3 c = pick.points[2];
        Vector3 center = PlaneFromPoints.Centroid(a, b, c);

        Vector3 normal;
        // When TryNormal fails (per the comment, points in a line), lastUsedAverage is set and the
        // picked surface normals are averaged instead.
        lastUsedAverage = !PlaneFromPoints.TryNormal(a, b, c, out normal);
        if (lastUsedAverage) normal = pick.AverageNormal();   // points in a line

        Camera cam = pick.Cam();
        if (cam != null) normal = PlaneFromPoints.FacingToward(normal, center, cam.transform.position);

        lastCenter = center;
        lastNormal = normal;
        lastPoints.Clear();
        lastPoints.Add(a); lastPoints.Add(b); lastPoints.Add(c);
        // The fit is recorded and the pick cleared before the face tool check, so with no face
        // tool the data still updates but runs does not grow and false is returned.
        planeStamp++;
        pick.Clear();

        if (faceTool == null) return false;

        faceTool.FacePlane(center, normal);
        runs++;
        Debug.Log("[FocusPlane] center=" + center.ToString("F4") + " normal=" + normal.ToString("F3")
            + " avgNormal=" + lastUsedAverage);
        Say("3 Points: looking straight at the plane" + (lastUsedAverage ? " (points in a line - used their surface normals)" : "") + ". Reset Camera puts the view back; pick 3 more to go again.");
        return true;
    }

    // Bundled glyph; this fallback only runs if the Resources load fails and
    // draws a triangle with dots at its corners and a cross inside.
    static Texture2D iconFallback;

    public static Texture2D Icon()
    {
        // Resources is tried on every call; the drawn fallback is cached in the static field after
        // it is first built.
        Texture2D tex = Resources.Load<Texture2D>("Icons/threepoint");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        // A 64x64 canvas. The triangle's corners are (10,14), (54,14) and (32,54), and the fourth
        // point repeats the first to close it. The cross is centred at (32,28).
        Color32[] px = new Color32[64 * 64];
        float[] x4 = { 10f, 54f, 32f, 10f };
        float[] y4 = { 14f, 14f, 54f, 14f };
        SculptIconPainter.Poly(px, x4, y4, 1.2f);
        SculptIconPainter.Disc(px, 10f, 14f, 4.5f);
        SculptIconPainter.Disc(px, 54f, 14f, 4.5f);
        SculptIconPainter.Disc(px, 32f, 54f, 4.5f);
        SculptIconPainter.Line(px, 32f, 22f, 32f, 34f, 1.2f);
        SculptIconPainter.Line(px, 26f, 28f, 38f, 28f, 1.2f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
