using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Ride a finished road.
//
// A terrain road is a 2D centreline with a height on every point, so driving
// it is one function: walk a distance s along the curve, and the camera sits
// where the curve is (x, y) with z at the curve's height plus your eye height.
// It works in either direction, and the camera's clip planes are retargeted
// to the eye so the road ahead stays visible.
//
// While riding, the camera is looking straight ahead. A drag looks around;
// let go and it eases back.
//
// Nothing runs until you click Ride, so this has no cost while you are
// drawing.
public class TerrainRoadRide : MonoBehaviour
{
    public const int DirForward = 1;
    public const int DirBackward = -1;

    public TerrainRoadTool tool;
    public TerrainRoadNetwork network;
    // The camera built for the terrain editor. Riding borrows it and gives it
    // back when you stop. With none set, Camera.main is used.
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public TerrainRoadRideBar bar;

    // --- eye height ---
    public float eyeHeightFactor = 0.08f;
    // The lowest eye height, just over the pavement.
    public float minEyeMeters = 0.3f;

    public const string EyePrefKey = "JalnoNor.RoadRide.eye";
    bool eyeLoaded;

    // --- driving ---
    public bool riding;
    public TerrainRoad road;
    // Distance along the curve, from the first dot. Forward and backward use
    // the same number; backward simply drives it down toward 0.
    public float s;
    public float speed;
    public float startSpeed = 15f;
    public float maxSpeed = 70f;
    public float accel = 8f;
    public float brake = 12f;
    public float shiftMultiplier = 3f;
    public float eyeMeters;
    public bool atEnd;
    /// <summary>
    /// Only the sign is read; SetDirection maps any value of 0 or more to DirForward and anything
    /// negative to DirBackward.
    /// </summary>
    public int direction = 1;

    // --- looking ---
    public float lookAheadMeters = 18f;
    // The higher your eye, the more road you can see, so look further ahead.
    public float lookAheadPerEye = 3f;
    public float turnRate = 5f;
    public float rideFov = 70f;

    public float lookDegPerPx = 0.2f;
    public float lookReturnRate = 3f;
    public float lookYaw;
    public float lookPitch;

    // The clip planes actually handed to the camera this frame.
    public float nearUsed;
    public float farUsed;

    // Everything the camera had before the ride, so stopping puts it back
    // exactly. Orthographic, FOV, position and rotation all come back.
    Vector3 savedPos;
    Quaternion savedRot;
    float savedNear;
    float savedFar;
    float savedFov;
    bool savedOrtho;
    float savedOrthoSize;
    bool savedBlock;
    bool haveRot;
    Quaternion smoothRot;

    bool lookDragging;
    Vector2 lastPointer;

    public void SetEyeFactor(float f)
    {
        eyeHeightFactor = Mathf.Clamp01(f);
        eyeLoaded = true;
        PlayerPrefs.SetFloat(EyePrefKey, eyeHeightFactor);
    }

    public float EyeFactor()
    {
        if (!eyeLoaded)
        {
            // The stored value is read once and clamped to 0..1. Until then the field's own value
            // is both the default and the result.
            eyeHeightFactor = Mathf.Clamp01(PlayerPrefs.GetFloat(EyePrefKey, eyeHeightFactor));
            eyeLoaded = true;
        }
        return eyeHeightFactor;
    }

    // A road is a strip on the ground, so your eye scales with it: the same
    // factor copes with a narrow country lane and a six-lane ring road.
    // The floor is minEyeMeters, so even a road drawn at zero width keeps your
    // eye off the ground.
    public float EyeMetersFor(TerrainRoad r, float f)
    {
        TerrainRoadDesign d = network != null ? network.design : null;
        float width = r != null ? r.PavedWidth(d) : 8f;
        // With factor 0.08 on a 10 m paved road the eye is 0.3 + 0.08 × 9.7 ≈ 1.08 m. A zero or
        // negative width leaves the eye at minEyeMeters at every factor. A missing road falls back
        // to a width of 8.
        return Mathf.Lerp(minEyeMeters, Mathf.Max(minEyeMeters, width), Mathf.Clamp01(f));
    }

    // The camera.
    public Camera Cam()
    {
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
        return viewCamera;
    }

    public bool Begin(TerrainRoad r, bool hasStart, float startS)
    {
        if (r == null || r.curve == null || !r.curve.Usable()) return false;
        Camera c = Cam();
        if (c == null) return false;
        // A second Begin closes the first ride quietly, so the saved camera state is still the one
        // from before any ride.
        if (riding) End(false);

        road = r;
        riding = true;
        atEnd = false;
        haveRot = false;
        lookYaw = 0f;
        lookPitch = 0f;
        lookDragging = false;
        speed = startSpeed;
        // A given start point is wrapped onto the curve. Without one, the ride starts at whichever
        // end the current direction drives away from.
        if (hasStart) s = r.curve.WrapS(startS);
        else s = direction == DirForward ? 0f : r.curve.length;

        // Remember all of it.
        savedPos = c.transform.position;
        savedRot = c.transform.rotation;
        savedNear = c.nearClipPlane;
        savedFar = c.farClipPlane;
        savedFov = c.fieldOfView;
        savedOrtho = c.orthographic;
        savedOrthoSize = c.orthographicSize;
        // Records the orbit camera's own block flag, so End restores it rather than forcing it
        // off.
        savedBlock = orbitCamera != null && orbitCamera.blockInput;

        // Stop orbit / pan / zoom fighting the ride for the camera.
        if (orbitCamera != null) orbitCamera.blockInput = true;
        // A car sees perspective. Riding always takes the perspective camera,
        // and End puts back whatever was there.
        c.orthographic = false;
        c.fieldOfView = rideFov;

        // No handles in your face. They come back on Stop.
        if (tool != null)
        {
            if (tool.overlay != null) tool.overlay.SetShown(false);
            if (tool.optionBar != null) tool.optionBar.SetVisible(false);
        }
        if (bar != null) bar.SetVisible(true);

        // dt of 0 makes PlaceCamera snap straight to the road heading; haveRot was cleared above
        // for the same reason.
        PlaceCamera(0f);
        Say("Ride: riding " + r.roadName + ". Up / Down arrow = faster / slower, drag to look around. Exit Ride or Esc returns the camera.");
        return true;
    }

    public void End(bool speak)
    {
        // Ignored when not riding, so the saved fields, which are stale, are never written back to
        // the camera.
        if (!riding) return;
        riding = false;

        Camera c = Cam();
        if (c != null)
        {
            c.transform.position = savedPos;
            c.transform.rotation = savedRot;
            c.nearClipPlane = savedNear;
            c.farClipPlane = savedFar;
            c.fieldOfView = savedFov;
            c.orthographic = savedOrtho;
            c.orthographicSize = savedOrthoSize;
        }
        if (orbitCamera != null) orbitCamera.blockInput = savedBlock;
        if (bar != null) bar.SetVisible(false);
        // Handles come back only if the tool is still showing; a tool hidden mid-ride stays
        // hidden.
        if (tool != null && tool.shown)
        {
            if (tool.overlay != null) tool.overlay.SetShown(true);
            if (tool.optionBar != null) tool.optionBar.SetVisible(true);
        }

        string name = road != null ? road.roadName : "the road";
        road = null;
        if (speak) Say("Ride: off " + name + " - the camera is back where it was.");
    }

    // --- direction ----------------------------------------------------------

    public void SetDirection(int d)
    {
        int v = d >= 0 ? DirForward : DirBackward;
        if (v == direction) return;
        direction = v;
        atEnd = false;
        // s is untouched, so the car turns around where it is.
        if (riding) Say("Ride: " + (direction == DirForward ? "forward (first dot to last)." : "backward (last dot to first)."));
    }

    public void Say(string msg)
    {
        if (tool != null) tool.Say(msg);
    }

    public string SpeedText()
    {
        if (UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial())
            return Mathf.RoundToInt(speed * 2.23694f) + " mph";
        return Mathf.RoundToInt(speed * 3.6f) + " km/h";
    }

    // How far along the road you are, counted from the end you are starting
    // from. Backward counts up from 0.
    public string ProgressText()
    {
        if (road == null || road.curve == null) return "";
        float len = road.curve.length;
        // Backward measures from the last dot: on a 500 m road with s = 420, progress reads 80 m
        // of 500 m.
        float along = direction == DirForward ? s : len - s;
        // UnitDisplay.Format is given the metres times 1000.
        return UnitDisplay.Format(Mathf.Max(0f, along) * 1000f) + " of " + UnitDisplay.Format(len * 1000f);
    }

    // --- loop ---------------------------------------------------------------

    void Update()
    {
        if (!riding) return;

        // The road may have been deleted or the terrain gone since you got on.
        if (!StillValid())
        {
            End(false);
            Say("Ride: the road is gone - the camera is back where it was.");
            return;
        }

        // Re-assert, some other script may have turned orbit back on.
        if (orbitCamera != null) orbitCamera.blockInput = true;

        // Capped at 0.1 s so a stalled frame moves the car at most a tenth of a second of travel;
        // unscaled so a paused time scale does not stop the ride.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        Keys(dt);
        // Escape inside Keys calls End, which clears riding and road, so the rest of this frame
        // must not run.
        if (!riding) return;

        Look(dt);

        TerrainRoadCurve curve = road.curve;
        float next = s + direction * speed * dt;
        // A closed curve wraps instead of stopping, so atEnd is never set on a loop.
        if (curve.closed)
        {
            s = curve.WrapS(next);
            atEnd = false;
            return;
        }
        float clamped = Mathf.Clamp(next, 0f, curve.length);
        // The end is flagged from the unclamped step. At 70 m/s with dt 0.1, s of 195 on a 200 m
        // road gives next = 202, which clamps to 200 and still counts as the end.
        bool hitEnd = (direction == DirForward && next >= curve.length) || (direction == DirBackward && next <= 0f);
        s = clamped;
        // speed > 0 keeps a standing car from announcing the end again. atEnd makes the message
        // play once, until SetDirection clears it.
        if (hitEnd && !atEnd && speed > 0f)
        {
            atEnd = true;
            speed = 0f;
            Say("Ride: end of " + road.roadName + ". Pick " + (direction == DirForward ? "Backward" : "Forward") + " on the bar and press Up to ride back.");
        }
    }

    void LateUpdate()
    {
        if (!riding) return;
        // LateUpdate so nothing moves the camera after we have.
        if (orbitCamera != null) orbitCamera.blockInput = true;
        PlaceCamera(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
    }

    bool StillValid()
    {
        if (road == null || network == null) return false;
        if (!network.HasTerrain()) return false;
        if (!network.roads.Contains(road)) return false;
        if (road.curve == null || !road.curve.Usable()) return false;
        // Pulls s back onto a curve that was shortened by an edit during the ride, so PosAt and
        // ZAt are never asked past the end.
        if (s > road.curve.length) s = road.curve.length;
        return true;
    }

    void Keys(float dt)
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        // Never while typing in a panel.
        if (tool != null && tool.TextFieldHasFocus()) return;

        if (kb.escapeKey.wasPressedThisFrame) { End(true); return; }

        float mul = (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) ? shiftMultiplier : 1f;
        if (kb.upArrowKey.isPressed)
        {
            // At the end, Up does nothing until the direction changes. Down still works because it
            // is checked separately below.
            if (atEnd) return;
            speed = Mathf.Min(maxSpeed, speed + accel * mul * dt);
        }
        if (kb.downArrowKey.isPressed)
            speed = Mathf.Max(0f, speed - brake * mul * dt);
    }

    // Drag to look around. A press that lands on the UI does not start a
    // drag, so the ride bar's buttons keep their own clicks.
    void Look(float dt)
    {
        if (!PointerInput.HasDevice()) return;
        Vector2 p = PointerInput.Position();

        bool press = PointerInput.WasPressedThisFrame();
        if (press && !PointerOverUI(p))
        {
            lookDragging = true;
            lastPointer = p;
        }
        if (!PointerInput.IsPressed()) lookDragging = false;

        if (lookDragging)
        {
            Vector2 d = p - lastPointer;
            lastPointer = p;
            // Yaw is held within ±170° so the view never flips past straight behind; pitch stays
            // within ±80° so it never reaches the pole.
            lookYaw = Mathf.Clamp(lookYaw + d.x * lookDegPerPx, -170f, 170f);
            lookPitch = Mathf.Clamp(lookPitch - d.y * lookDegPerPx, -80f, 80f);
        }
        else
        {
            // Frame-rate independent easing: with rate 3 and dt 0.1, k ≈ 0.26, so about a quarter
            // of the remaining offset goes each frame.
            float k = 1f - Mathf.Exp(-lookReturnRate * dt);
            lookYaw = Mathf.Lerp(lookYaw, 0f, k);
            lookPitch = Mathf.Lerp(lookPitch, 0f, k);
        }
    }

    // Is a point over the ride bar or another overlay UI, so a button click
    // does not also start a drag.
    bool PointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The Input System measures y from the bottom of the screen, while the panel measures it
        // from the top, so y is flipped before ScreenToPanel.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void PlaceCamera(float dt)
    {
        Camera c = Cam();
        if (c == null || road == null || road.curve == null || tool == null) return;
        TerrainRoadSpace space = tool.Space();
        if (space == null) return;

        TerrainRoadCurve curve = road.curve;
        TerrainRoadDesign design = network != null ? network.design : null;

        // Eye height above the terrain, scaled to the road.
        eyeMeters = EyeMetersFor(road, EyeFactor());

        // Where we are, and a point up the road that the camera is aimed at.
        float ahead = Mathf.Max(lookAheadMeters, eyeMeters * lookAheadPerEye);
        Vector2 here = curve.PosAt(s);
        Vector3 mHere = new Vector3(here.x, here.y, curve.ZAt(s) + eyeMeters);

        float aheadS = s + direction * ahead;
        Vector3 mAhead;
        // Only an open curve can run out; a closed one wraps the look-ahead point through PosAt.
        if (!curve.closed && (aheadS > curve.length || aheadS < 0f))
        {
            // The end is closer than the look-ahead distance. Aim straight
            // along the road direction beyond it, so we look down the road
            // instead of back at the start.
            float endS = Mathf.Clamp(aheadS, 0f, curve.length);
            float past = Mathf.Abs(aheadS - endS);
            Vector2 endPos = curve.PosAt(endS);
            Vector2 dir = curve.TanAt(endS) * direction;
            Vector2 pt = endPos + dir * past;
            mAhead = new Vector3(pt.x, pt.y, curve.ZAt(endS) + eyeMeters);
            // 0.01 is a squared distance, so a gap under 0.1 m counts as no gap; with no direction
            // left, the aim falls back to the tangent at s.
            if ((mAhead - mHere).sqrMagnitude < 0.01f)
            {
                // Sitting exactly on the last dot.
                Vector2 ft = curve.TanAt(s) * direction;
                mAhead = mHere + new Vector3(ft.x, ft.y, 0f) * ahead;
            }
        }
        else
        {
            Vector2 p = curve.PosAt(aheadS);
            mAhead = new Vector3(p.x, p.y, curve.ZAt(aheadS) + eyeMeters);
        }

        // The metre points are mapped through the real grid into world space.
        Vector3 from = space.MetersToWorld(mHere);
        Vector3 to = space.MetersToWorld(mAhead);

        // Up is along the grid's normal: over the road regardless of how the
        // design is flipped.
        Vector3 up = space.MetersToWorld(mHere + new Vector3(0f, 0f, 1f)) - from;
        // World units per metre along x, used below to turn metre clip distances into world units.
        float worldPerMeter = (space.MetersToWorld(mHere + new Vector3(1f, 0f, 0f)) - from).magnitude;
        // A degenerate mapping would give a zero up vector and break LookRotation, so world up is
        // used instead.
        if (up.sqrMagnitude < 1e-12f) up = Vector3.up;
        up.Normalize();

        Vector3 fwd = to - from;
        if (fwd.sqrMagnitude < 1e-12f) fwd = c.transform.forward;
        Quaternion level = Quaternion.LookRotation(fwd.normalized, up);

        // Ease onto the road direction, so a new ride does not snap.
        if (!haveRot || dt <= 0f)
        {
            smoothRot = level;
            haveRot = true;
        }
        else
        {
            // Same exponential easing as the look return; turnRate 5 at dt 0.1 covers about 39 %
            // of the remaining turn.
            smoothRot = Quaternion.Slerp(smoothRot, level, 1f - Mathf.Exp(-turnRate * dt));
        }

        // Look around within that.
        Quaternion rot = Quaternion.AngleAxis(lookYaw, up) * smoothRot;
        // Pitch turns about the already yawed right axis, so looking up after looking sideways
        // tilts around the new view direction.
        rot = Quaternion.AngleAxis(-lookPitch, rot * Vector3.right) * rot;

        c.transform.position = from;
        c.transform.rotation = rot;
        c.orthographic = false;
        c.fieldOfView = rideFov;

        // Clip planes retargeted to your eye: the near plane comes down with
        // a low eye so the road just ahead is still drawn, and the far plane
        // reaches past the whole design. Both are in metres scaled to world.
        float nearMeters = Mathf.Clamp(eyeMeters * 0.04f, 0.05f, 1f);
        // Far reach is 1.5 times the design diagonal plus 200 m. The max with near × 10 below
        // keeps far beyond near at any scale.
        float radius = Mathf.Sqrt(space.metersX * space.metersX + space.metersY * space.metersY) * 1.5f + 200f;
        // The floor keeps the near plane positive even if worldPerMeter is zero.
        nearUsed = Mathf.Max(0.00001f, nearMeters * worldPerMeter);
        farUsed = Mathf.Max(nearUsed * 10f, radius * worldPerMeter);
        c.nearClipPlane = nearUsed;
        c.farClipPlane = farUsed;
    }

    void OnDisable()
    {
        // Put the camera back rather than leaving it in first person with
        // this off.
        if (riding) End(false);
    }
}
