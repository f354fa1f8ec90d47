using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class OrbitCamera : MonoBehaviour
{
    public Transform target;
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;
    public ViewportKeyboardNavigation keyboardNav;

    public float rotateSpeed = 2.5f;
    public float panSpeed = 1f;
    public float zoomSpeed = 5f;
    public float wheelSpeedMultiplier = 3f;
    public bool plainScrollZooms = true;

    public float minDistance = 0.05f;
    public float maxDistance = 100f;
    public float startDistance = 5f;

    public float frontViewPitch = 0f;
    public float flatViewPitch = 35f;
    public float emptyStartPitch = 25f;
    public float flatHeightRatio = 0.2f;
    public float frameDistanceFactor = 2.5f;

    public bool orthographic = false;
    public float minOrthoSize = 0.02f;
    public float maxOrthoSize = 100f;
    public float orthoZoomSpeed = 5f;
    public float flat2DScrollUnitsPerNotch = 1f;
    public float middleDragZoomSpeed = 0.005f;

    public System.Action<Vector2> middleBrushDragHandler;
    public System.Func<Vector2, bool> rightBlurClaimHandler;
    public bool rightBlurClaimed;
    public Vector2 rightBlurPressPos;
    public bool logRightBlurDecision;
    public string rightBlurRefusal = "";
    public DragAxisLock middleAxisLock = new DragAxisLock();
    public System.Action<float> middleSpinHandler;

    public bool blockZoom;
    public bool blockInput;
    public bool isRotating;
    public bool isRecentering;
    public bool paintSuppressedByNav;

    public int diagFrame = -1;
    public bool diagInitialized;
    public bool diagHasDevice;
    public Camera diagCamera;
    public bool diagInViewport = true;
    public bool diagOverUI;
    public bool diagInputLocked;
    public Vector2 diagPointerPos = Vector2.zero;
    public string diagOwnedAction = "None";
    public bool diagScrollZooms;

    public float viewMirrorX = 1f;
    public float viewMirrorY = 1f;

    public bool rotationLocked;
    public bool flat2DMode;
    public System.Action flat2DFrameHandler;
    public bool trackballMode = false;
    public Quaternion trackballRotation = Quaternion.identity;
    public float roll = 0f;
    public bool suppressPlainLeftRotate;
    public bool plainLeftRotatesOverModel;
    public System.Func<Vector2, bool> altLeftClaim;
    public System.Func<bool> pressSwallow;
    public int handleClaimsWon;

    public List<System.Func<Vector2, bool>> handleClaims = new List<System.Func<Vector2, bool>>();

    public QuickTextureController quickTexture;

    public bool interiorMode;
    public bool interiorZoomEnabled;
    public bool logInteriorZoom;
    public Vector3 interiorCenter = Vector3.zero;
    public bool interiorInvertLook = true;
    public bool interiorGrabDrag;
    public float interiorFovMin = 10f;
    public float interiorFovMax = 120f;
    public float interiorFovDegreesPerNotch = 150f;
    public float interiorScrollUnitsPerNotch = 120f;
    private bool interiorFovChanged;
    private float interiorFovBefore = 60f;

    public bool suppressRightLook;

    public bool lightingScrollMode;

    public bool stylusRightHoldGate = true;
    public float stylusRightHoldSeconds = 0.5f;

    public bool rotateStripsValid;
    public float pitchStripMinX;
    public float stripRightX;
    public float yawStripMaxY;
    public float stripSnapDegrees = 15f;

    private float distance;
    private float yaw;
    private float pitch;
    private Vector3 targetOffset;
    private bool initialized;
    private Vector2 lastMousePosition;
    private Bounds modelBounds;
    private bool hasBounds;
    private Vector3 lastClickPoint;
    private bool hasLastClick;
    private DragAction ownedAction = DragAction.None;
    private bool inputLocked;
    public bool rightHoldGatedSession;
    public float rightHoldPressTime;
    public bool rightHoldWaiting;
    private bool recenterDrag;
    private bool pressBeganInMagicArea;
    private AxisConstraint axisConstraint = AxisConstraint.Free;

    private bool stripSnapping;
    private float stripSnapRawYaw;
    private float stripSnapRawPitch;
    private float stripSnapAppliedYaw;
    private float stripSnapAppliedPitch;

    private Transform fallbackPivot;
    private Coroutine rollRoutine;
    private Coroutine snapRoutine;

    /// <summary>
    /// Keyboard shortcuts such as F are ignored while a text field has focus.
    /// </summary>
    private bool TextInputHasFocus()
    {
        return keyboardNav != null && keyboardNav.IsTextInputFocused();
    }

    public void AddHandleClaim(System.Func<Vector2, bool> claim)
    {
        if (claim != null && !handleClaims.Contains(claim)) handleClaims.Add(claim);
    }

    public void RemoveHandleClaim(System.Func<Vector2, bool> claim)
    {
        handleClaims.Remove(claim);
    }

    /// <summary>
    /// Claims are polled in order; the first to accept wins. A claim that throws is logged and
    /// treated as declining, so one faulty claim cannot block the rest.
    /// </summary>
    public bool HandleClaimed(Vector2 screenPos)
    {
        for (int i = 0; i < handleClaims.Count; i++)
        {
            System.Func<Vector2, bool> c = handleClaims[i];
            if (c == null) continue;
            bool wants = false;
            try { wants = c(screenPos); }
            catch (System.Exception e) { Debug.LogWarning("[OrbitCamera] handle claim threw: " + e.Message); }
            if (wants)
            {
                handleClaimsWon++;
                return true;
            }
        }
        return false;
    }

    void EnsureFallbackPivot()
    {
        if (fallbackPivot == null)
        {
            GameObject pivot = new GameObject("OrbitCamera Empty Pivot");
            pivot.transform.position = Vector3.zero;
            fallbackPivot = pivot.transform;
            Initialize(fallbackPivot);
            pitch = Mathf.Clamp(emptyStartPitch, -89f, 89f);
            SyncTrackballFromYawPitch();
            UpdateCameraPosition();
            return;
        }

        Initialize(fallbackPivot);
    }

    /// <summary>
    /// Adopts the camera's current pose around the new target rather than snapping to defaults.
    /// Only a camera too close to the target falls back to startDistance.
    /// </summary>
    public void Initialize(Transform newTarget)
    {
        target = newTarget;
        targetOffset = Vector3.zero;
        distance = startDistance;

        Vector3 diff = transform.position - target.position;
        distance = diff.magnitude;

        if (distance < minDistance)
        {
            distance = startDistance;
        }

        yaw = transform.eulerAngles.y;
        pitch = Mathf.DeltaAngle(0f, transform.eulerAngles.x);
        initialized = true;
        SyncTrackballFromYawPitch();

        // Pull the near plane in to 0.01 m for close-up work. Only clamp if
        // the editor left it higher, so an explicit lower choice still wins.
        Camera cam = GetComponent<Camera>();
        if (cam != null && cam.nearClipPlane > 0.01f)
        {
            cam.nearClipPlane = 0.01f;
        }
        // Far clip follows the camera-zoom range too, otherwise zoom-out
        // past the editor's far plane silently clips the model.
        if (cam != null && cam.farClipPlane < maxDistance * 4f)
        {
            cam.farClipPlane = maxDistance * 4f;
        }

        UpdateCameraPosition();
    }

    public void ResetView()
    {
        if (interiorMode) return;
        if (target == null) return;
        targetOffset = Vector3.zero;
        distance = startDistance;
        yaw = 0f;
        pitch = 20f;
        SyncTrackballFromYawPitch();
        hasLastClick = false;

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Frames the bounds by moving the pivot to their centre and setting distance to
    /// frameDistanceFactor times the bounding sphere radius. Example: extents (1,1,1), radius
    /// ~1.73, factor 2.5 gives distance ~4.33. In ortho mode the size matches what perspective
    /// would show at that distance.
    /// </summary>
    public void FocusOn(Bounds bounds)
    {
        if (target == null) return;
        modelBounds = bounds;
        hasBounds = true;
        hasLastClick = false;

        targetOffset = bounds.center - target.position;

        float radius = bounds.extents.magnitude;
        distance = radius * frameDistanceFactor;
        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    public void FocusOnRegion(Bounds bounds)
    {
        if (target == null) return;
        hasLastClick = false;
        targetOffset = bounds.center - target.position;
        float radius = bounds.extents.magnitude;
        distance = Mathf.Clamp(radius * frameDistanceFactor, minDistance, maxDistance);

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Keeps on-screen scale across a switch: ortho size = distance * tan(fov/2), and back again
    /// distance = size / tan(fov/2). Example: 60 deg FOV, distance 5 gives size ~2.89.
    /// </summary>
    public void SetProjection(bool ortho)
    {
        if (ortho == orthographic) return;
        Camera cam = GetComponent<Camera>();
        if (cam == null)
        {
            orthographic = ortho;
            return;
        }
        float tan = FovTan(cam);
        if (ortho)
        {
            cam.orthographicSize = Mathf.Clamp(distance * tan, minOrthoSize, maxOrthoSize);
            cam.orthographic = true;
            // A negative ortho near plane keeps geometry behind the orbit position drawn, since
            // ortho has no perspective reason to clip it.
            cam.nearClipPlane = -maxDistance * 4f;
        }
        else
        {
            // Guards the division when the FOV is near zero; distance is then left unchanged.
            if (tan > 0.0001f)
            {
                distance = Mathf.Clamp(cam.orthographicSize / tan, minDistance, maxDistance);
            }
            cam.orthographic = false;
            cam.nearClipPlane = 0.01f;
        }
        orthographic = ortho;
        UpdateCameraPosition();
    }

    public void ToggleProjection()
    {
        SetProjection(!orthographic);
    }

    float FovTan(Camera cam)
    {
        return Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    /// <summary>
    /// Entering trackball mode bakes the current roll into the quaternion and zeroes roll, so the
    /// view does not jump. Re-entering while already on resyncs from yaw/pitch and drops any
    /// trackball-only rotation.
    /// </summary>
    public void SetTrackballMode(bool on)
    {
        if (on == trackballMode)
        {
            if (on)
            {
                trackballRotation = Quaternion.Euler(pitch, yaw, 0f);
            }
            return;
        }

        if (on)
        {
            trackballRotation = Quaternion.Euler(pitch, yaw, roll);
            roll = 0f;
            trackballMode = true;
        }
        else
        {
            trackballMode = false;
            // Leaving trackball mode keeps only the forward direction; any roll in the quaternion
            // is lost and pitch is clamped to +/-89.
            SyncYawPitchFromTrackball();
        }

        UpdateCameraPosition();
    }

    public void ApplyRollDelta(float degrees)
    {
        if (trackballMode)
        {
            trackballRotation = trackballRotation * Quaternion.AngleAxis(degrees, Vector3.forward);
        }
        else
        {
            roll += degrees;
        }
        UpdateCameraPosition();
    }

    /// <summary>
    /// Outside trackball mode roll is read directly, wrapped to -180..180. In trackball mode roll
    /// is measured against a level reference frame looking the same way; straight up or down, world
    /// forward becomes the reference up so LookRotation stays defined.
    /// </summary>
    public float GetScreenRoll()
    {
        if (!trackballMode) return Mathf.DeltaAngle(0f, roll);

        Vector3 forward = trackballRotation * Vector3.forward;
        Vector3 cameraUp = trackballRotation * Vector3.up;
        Vector3 preferredWorldUp = Mathf.Abs(forward.y) > 0.999f ? Vector3.forward : Vector3.up;
        Quaternion earthUpReference = Quaternion.LookRotation(forward, preferredWorldUp);
        Vector3 referenceCameraUp = earthUpReference * Vector3.up;
        return Vector3.SignedAngle(referenceCameraUp, cameraUp, forward);
    }

    public void AnimateRollToZero(float duration)
    {
        StopRollAnimation();
        if (trackballMode) return;
        if (duration <= 0f || Mathf.Abs(Mathf.DeltaAngle(roll, 0f)) < 0.001f)
        {
            roll = 0f;
            UpdateCameraPosition();
            return;
        }
        rollRoutine = StartCoroutine(AnimateRollRoutine(duration));
    }

    public void StopRollAnimation()
    {
        if (rollRoutine != null) StopCoroutine(rollRoutine);
        rollRoutine = null;
    }

    System.Collections.IEnumerator AnimateRollRoutine(float duration)
    {
        // Starts from the wrapped angle so a roll of 350 animates back 10 degrees instead of 350.
        float start = Mathf.DeltaAngle(0f, roll);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            roll = Mathf.Lerp(start, 0f, t);
            UpdateCameraPosition();
            yield return null;
        }
        roll = 0f;
        UpdateCameraPosition();
        rollRoutine = null;
    }

    public void ToggleTrackballMode()
    {
        SetTrackballMode(!trackballMode);
    }

    void SyncTrackballFromYawPitch()
    {
        trackballRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>
    /// Recovers yaw/pitch from the trackball forward vector. Pitch is negated because positive
    /// Euler x tips the view down. Example: forward (0,-0.5,0.866) gives pitch 30, yaw 0.
    /// </summary>
    void SyncYawPitchFromTrackball()
    {
        Vector3 forward = trackballRotation * Vector3.forward;
        pitch = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -89f, 89f);
        yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Rotates around the camera's own up and right axes, so repeated drags can roll the view; that
    /// is the trackball feel the yaw/pitch path avoids.
    /// </summary>
    void ApplyTrackballDrag(float dxRight, float dyUp, AxisConstraint constraint)
    {
        float yawDelta = dxRight * rotateSpeed * 0.1f;
        float pitchDelta = dyUp * rotateSpeed * 0.1f;
        if (constraint == AxisConstraint.VerticalOnly) yawDelta = 0f;
        else if (constraint == AxisConstraint.HorizontalOnly) pitchDelta = 0f;
        Vector3 cameraRight = trackballRotation * Vector3.right;
        Vector3 cameraUp = trackballRotation * Vector3.up;
        Quaternion deltaRot = Quaternion.AngleAxis(yawDelta, cameraUp) *
                              Quaternion.AngleAxis(-pitchDelta, cameraRight);
        trackballRotation = deltaRot * trackballRotation;
    }

    public void EnterInterior(Vector3 center)
    {
        if (orthographic) SetProjection(false);
        interiorMode = true;
        interiorCenter = center;
        yaw = 180f;
        pitch = 0f;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    public void ExitInterior()
    {
        if (!interiorMode) return;
        interiorMode = false;
        RestoreInteriorFov();
        ResetView();
    }

    public void AdjustInteriorFov(float deltaDegrees)
    {
        if (!interiorMode || !interiorZoomEnabled) return;
        SetInteriorFov(GetInteriorFov() + deltaDegrees);
    }

    public void SetInteriorFov(float degrees)
    {
        if (!interiorMode || !interiorZoomEnabled) return;
        Camera cam = GetComponent<Camera>();
        if (cam == null) return;
        // Records the FOV only on the first change so RestoreInteriorFov returns to the
        // pre-interior value, not an intermediate one.
        if (!interiorFovChanged)
        {
            interiorFovBefore = cam.fieldOfView;
            interiorFovChanged = true;
        }
        cam.fieldOfView = Mathf.Clamp(degrees, interiorFovMin, interiorFovMax);
    }

    public float GetInteriorFov()
    {
        Camera cam = GetComponent<Camera>();
        return cam != null ? cam.fieldOfView : 60f;
    }

    public void RestoreInteriorFov()
    {
        if (!interiorFovChanged) return;
        Camera cam = GetComponent<Camera>();
        if (cam != null) cam.fieldOfView = interiorFovBefore;
        interiorFovChanged = false;
    }

    void LateUpdate()
    {
        // Cleared first so early returns below never leave painting suppressed.
        paintSuppressedByNav = false;

        diagFrame = Time.frameCount;
        diagInitialized = initialized && target != null;
        diagHasDevice = PointerInput.HasDevice();
        diagCamera = GetComponent<Camera>();
        diagPointerPos = PointerInput.Position();
        diagInViewport = true;
        if (diagCamera != null)
        {
            Vector3 vp = diagCamera.ScreenToViewportPoint(diagPointerPos);
            diagInViewport = vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
        }
        diagOverUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        // With no target a pivot at the origin is created once and reused, so the camera stays
        // usable on an empty scene.
        if (!initialized || target == null)
        {
            EnsureFallbackPivot();
        }

        if (!initialized || target == null)
        {
            isRotating = false;
            return;
        }

        if (blockInput)
        {
            isRotating = false;
            isRecentering = false;
            return;
        }
        if (!PointerInput.HasDevice())
        {
            isRotating = false;
            return;
        }

        var kb = UnityEngine.InputSystem.Keyboard.current;
        bool leftPressed = PointerInput.IsPressed();
        bool rightPressed = PointerInput.IsRightPressed();
        bool middlePressed = PointerInput.IsMiddlePressed();
        bool anyPressed = leftPressed || rightPressed || middlePressed;

        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        Vector2 mousePos = PointerInput.Position();

        Camera cam = GetComponent<Camera>();
        if (cam != null)
        {
            Vector3 vp = cam.ScreenToViewportPoint(mousePos);
            // A pointer outside the camera's viewport counts as over UI.
            if (vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) overUI = true;
        }

        bool altHeld = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
        bool cmdHeld = kb != null && (kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed);
        bool modHeld = altHeld || cmdHeld;
        bool shiftHeld = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
        bool ctrlHeld = kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
        bool anyModHeld = modHeld || shiftHeld || ctrlHeld;
        // Gesture decisions are made once per press: the first frame with any button down latches
        // ownedAction, the strip constraint and the claims, and they hold until every button is
        // released, so later modifier or hover changes never switch a drag mid-stroke.
        if (anyPressed && !inputLocked)
        {
            inputLocked = true;
            pressBeganInMagicArea = IsInMagicArea(mousePos);
            bool recenter = !overUI && cam != null && modHeld && middlePressed && !interiorMode;
            recenterDrag = recenter;
            // Shift+right on the model is offered to rightBlurClaimHandler before any camera
            // action. Every other modifier, interior and flat 2D modes, strips and empty space all
            // refuse the claim, and the handler is called last so it only runs when the rest
            // agree.
            rightBlurClaimed = !recenter && !overUI && cam != null &&
                               rightPressed && !leftPressed && !middlePressed &&
                               shiftHeld && !ctrlHeld && !modHeld && !interiorMode && !flat2DMode &&
                               rightBlurClaimHandler != null &&
                               !IsInMagicArea(mousePos) &&
                               IsOverModel(mousePos) &&
                               rightBlurClaimHandler(mousePos);
            if (rightBlurClaimed) rightBlurPressPos = mousePos;
            // Diagnostic path calls rightBlurClaimHandler a second time; a handler with side
            // effects would see two calls on a logged press.
            if (rightPressed && logRightBlurDecision)
            {
                bool overModelDbg = cam != null && IsOverModel(mousePos);
                bool inMagicDbg = IsInMagicArea(mousePos);
                bool wantsDbg = rightBlurClaimHandler != null && rightBlurClaimHandler(mousePos);
                Debug.Log("[QuickBlur] claim=" + rightBlurClaimed + " handler=" + (rightBlurClaimHandler != null) +
                          " wants=" + wantsDbg + " refusal=" + rightBlurRefusal +
                          " overModel=" + overModelDbg + " magic=" + inMagicDbg + " overUI=" + overUI +
                          " left=" + leftPressed + " middle=" + middlePressed + " anyMod=" + anyModHeld +
                          " recenter=" + recenter + " interior=" + interiorMode +
                          " flat2D=" + flat2DMode + " pos=" + mousePos + " cam=" + name);
            }
            if (rightBlurClaimed)
            {
                ownedAction = DragAction.None;
                axisConstraint = AxisConstraint.Free;
            }
            else if (recenter)
            {
                ownedAction = DragAction.None;
                Vector3 hit;
                if (TryRaycastModel(cam, mousePos, out hit))
                {
                    lastClickPoint = hit;
                    hasLastClick = true;
                    RebasePivot(hit);
                }
            }
            else
            {
                ownedAction = DecideAction(leftPressed, rightPressed, middlePressed, overUI, cam, mousePos, modHeld, anyModHeld);
                // Edge-strip axis locks only constrain rotate and pan; zoom and brush drags always
                // run free.
                axisConstraint = (ownedAction == DragAction.Rotate || ownedAction == DragAction.Pan) ? ClassifyEdgeStrip(mousePos) : AxisConstraint.Free;
            }
            // For stylus right-button camera drags, motion is held back for stylusRightHoldSeconds
            // after the press, so a brief right tap does not nudge the view.
            rightHoldGatedSession = stylusRightHoldGate && rightPressed && !leftPressed && !middlePressed &&
                PointerInput.StylusMode() &&
                (ownedAction == DragAction.Pan || ownedAction == DragAction.Zoom || ownedAction == DragAction.Rotate);
            rightHoldPressTime = Time.unscaledTime;
        }
        else if (!anyPressed)
        {
            inputLocked = false;
            ownedAction = DragAction.None;
            recenterDrag = false;
            rightBlurClaimed = false;
            axisConstraint = AxisConstraint.Free;
            pressBeganInMagicArea = false;
            stripSnapping = false;
            rightHoldGatedSession = false;
        }

        // Evaluated every frame against the press time, so the gate opens by itself once the hold
        // time passes while the button stays down.
        rightHoldWaiting = rightHoldGatedSession && Time.unscaledTime - rightHoldPressTime < stylusRightHoldSeconds;

        isRotating = ownedAction == DragAction.Rotate;
        isRecentering = recenterDrag;
        // Tells painting code to skip this frame whenever the camera could be using the pointer,
        // even before a drag action is chosen.
        paintSuppressedByNav = rightPressed || middlePressed || modHeld ||
            (anyPressed && pressBeganInMagicArea) ||
            (flat2DMode && kb != null && kb.spaceKey.isPressed);

        diagInputLocked = inputLocked;
        diagOwnedAction = ownedAction.ToString();

        if (kb != null && kb.fKey.wasPressedThisFrame && !overUI && !interiorMode && !TextInputHasFocus())
        {
            if (flat2DMode && flat2DFrameHandler != null) flat2DFrameHandler();
            else FrameModel();
        }

        // Scroll priority runs top-down: rotation lock, spin and brush-rotate modifiers take the
        // wheel first; modifiers, right-drag and strips force zoom; over the model the wheel is
        // left for other tools; plainScrollZooms only decides over empty space.
        bool scrollZooms;
        if (rotationLocked) scrollZooms = false;
        else if (ScreenSpinController.SpinModifierHeld()) scrollZooms = flat2DMode;
        else if (BrushRotateScroll.RotateModifierHeld()) scrollZooms = false;
        else if (modHeld) scrollZooms = true;
        else if (rightPressed) scrollZooms = true;
        else if (IsInMagicArea(mousePos)) scrollZooms = true;
        else if (lightingScrollMode) scrollZooms = false;
        else if (IsOverModel(mousePos)) scrollZooms = false;
        else scrollZooms = plainScrollZooms;
        diagScrollZooms = scrollZooms;
        float scroll = PointerInput.ScrollY();
        if (Mathf.Abs(scroll) > 0.001f && !overUI && !blockZoom && scrollZooms && interiorMode && interiorZoomEnabled)
        {
            // Raw scroll is normalised into notches so FOV change per notch is independent of
            // device scale. Example: 120 units per notch and 150 deg per notch, one 120-unit tick
            // narrows FOV by 150 deg before the min/max clamp.
            float notches = interiorScrollUnitsPerNotch > 0.001f ? scroll / interiorScrollUnitsPerNotch : scroll;
            AdjustInteriorFov(-notches * interiorFovDegreesPerNotch);
            if (logInteriorZoom)
            {
                Debug.Log("[OrbitCamera] interior zoom: raw scroll " + scroll + " = " + notches.ToString("0.###") +
                          " notches x " + interiorFovDegreesPerNotch + " deg -> FOV " +
                          GetInteriorFov().ToString("0.#"));
            }
        }
        else if (Mathf.Abs(scroll) > 0.001f && !overUI && !blockZoom && scrollZooms && !interiorMode)
        {
            if (orthographic && cam != null)
            {
                // Flat 2D zoom keeps the world point under the cursor fixed: it is sampled before
                // and after the size change, and the pivot shifts by the difference.
                Vector3 anchorBefore = flat2DMode
                    ? cam.ScreenToWorldPoint(new Vector3(mousePos.x, mousePos.y, distance))
                    : Vector3.zero;
                if (flat2DMode)
                {
                    // Values of 10 or more are treated as raw wheel units of 120 per notch;
                    // smaller ones as already in notches. Each notch scales size by 0.9, e.g. two
                    // notches give 0.81 of the previous size.
                    float notches = Mathf.Abs(scroll) >= 10f ? scroll / 120f : scroll;
                    cam.orthographicSize *= Mathf.Pow(0.9f, notches / Mathf.Max(0.001f, flat2DScrollUnitsPerNotch));
                }
                else
                {
                    cam.orthographicSize -= scroll * orthoZoomSpeed * 0.01f * wheelSpeedMultiplier;
                }
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
                if (flat2DMode)
                {
                    Vector3 anchorAfter = cam.ScreenToWorldPoint(new Vector3(mousePos.x, mousePos.y, distance));
                    targetOffset += anchorBefore - anchorAfter;
                }
            }
            else
            {
                distance -= scroll * zoomSpeed * 0.01f * wheelSpeedMultiplier;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }

        // Hold-gated stylus drags skip all drag handling, but UpdateCameraPosition below still
        // runs so scroll and external changes show.
        if (!rightHoldWaiting)
        {
        if (ownedAction == DragAction.Rotate)
        {
            Vector2 delta = PointerInput.Delta();
            delta.x *= viewMirrorX;
            delta.y *= viewMirrorY;
            float degPerPixel = interiorMode && interiorGrabDrag ? InteriorDegreesPerPixel(cam)
                                                                : rotateSpeed * 0.1f;
            delta = ApplyStripDetents(delta, degPerPixel, mousePos);
            if (trackballMode && !interiorMode)
            {
                ApplyTrackballDrag(delta.x, delta.y, axisConstraint);
            }
            else
            {
                float speedMult = degPerPixel;
                float yawDelta = delta.x * speedMult;
                float pitchDelta = -delta.y * speedMult;
                if (interiorMode && interiorInvertLook)
                {
                    yawDelta = -yawDelta;
                    pitchDelta = -pitchDelta;
                }
                if (axisConstraint == AxisConstraint.VerticalOnly) yawDelta = 0f;
                else if (axisConstraint == AxisConstraint.HorizontalOnly) pitchDelta = 0f;
                yaw += yawDelta;
                pitch += pitchDelta;
                pitch = Mathf.Clamp(pitch, -89f, 89f);
            }
        }
        else if (ownedAction == DragAction.Pan)
        {
            Vector2 delta = PointerInput.Delta();
            delta.x *= viewMirrorX;
            delta.y *= viewMirrorY;
            float speed = WorldUnitsPerPixel(cam) * panSpeed;
            float panX = -delta.x * speed;
            float panY = -delta.y * speed;
            if (axisConstraint == AxisConstraint.VerticalOnly) panX = 0f;
            else if (axisConstraint == AxisConstraint.HorizontalOnly) panY = 0f;
            targetOffset += transform.right * panX + transform.up * panY;
        }
        else if (ownedAction == DragAction.Zoom)
        {
            Vector2 delta = PointerInput.Delta();
            if (orthographic && cam != null)
            {
                // Upward drag shrinks the view multiplicatively by 0.5 % per pixel, e.g. 20 px up
                // gives 0.9 of the size; large upward deltas could flip sign before the clamp
                // catches it.
                cam.orthographicSize *= 1f - delta.y * 0.005f;
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
            }
            else
            {
                distance *= 1f - delta.y * 0.005f;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }
        else if (ownedAction == DragAction.MiddleZoom)
        {
            // Middle drag is split by DragAxisLock: the x part goes to the spin handler and only
            // the y part zooms.
            Vector2 locked = middleAxisLock.Feed(PointerInput.Delta());
            if (middleSpinHandler != null) middleSpinHandler(locked.x);
            if (orthographic && cam != null)
            {
                cam.orthographicSize *= 1f + locked.y * middleDragZoomSpeed;
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
            }
            else
            {
                distance *= 1f + locked.y * middleDragZoomSpeed;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }
        else if (ownedAction == DragAction.BrushAdjust)
        {
            if (middleBrushDragHandler != null) middleBrushDragHandler(PointerInput.Delta());
        }

        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Chooses the drag for a new press. Order matters: UI, press swallowing and rotation lock stop
    /// everything, flat 2D and interior modes have their own tables, then modifiers, then plain
    /// buttons. Plain left rotates only after strips, handle claims, quick texture and painting
    /// have all passed on it.
    /// </summary>
    DragAction DecideAction(bool leftDown, bool rightDown, bool middleDown,
                            bool overUI, Camera cam, Vector2 screenPos,
                            bool modHeld, bool anyModHeld)
    {
        if (overUI) return DragAction.None;

        if (pressSwallow != null && pressSwallow()) return DragAction.None;

        if (rotationLocked) return DragAction.None;

        if (flat2DMode)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            bool spaceHeld = kb != null && kb.spaceKey.isPressed;
            if (modHeld && rightDown) return DragAction.Zoom;
            if (rightDown || middleDown) return DragAction.Pan;
            // A modifier+left press may first be claimed by another tool; only if refused does it
            // fall through to pan.
            if (leftDown && modHeld && altLeftClaim != null && altLeftClaim(screenPos)) return DragAction.None;
            if (leftDown && (spaceHeld || modHeld)) return DragAction.Pan;
            return DragAction.None;
        }

        if (interiorMode)
        {
            if (modHeld)
            {
                if (leftDown && altLeftClaim != null && altLeftClaim(screenPos)) return DragAction.None;
                if (leftDown) return DragAction.Rotate;
                if (rightDown && !suppressRightLook) return DragAction.Rotate;
                return DragAction.None;
            }
            if (middleDown)
            {
                if (!anyModHeld && middleBrushDragHandler != null && IsOverModel(screenPos))
                    return DragAction.BrushAdjust;
                return DragAction.None;
            }
            if (rightDown)
            {
                if (!suppressRightLook) return DragAction.Rotate;
                return DragAction.None;
            }
            if (leftDown)
            {
                // Strips win over handles and painting so rotate is always reachable from the
                // screen edge.
                if (IsInMagicArea(screenPos)) return DragAction.Rotate;
                if (HandleClaimed(screenPos)) return DragAction.None;
                if (suppressPlainLeftRotate) return DragAction.None;
                if (quickTexture != null && quickTexture.quickTextureActive) return DragAction.None;
                if (!plainLeftRotatesOverModel && WouldStartPaintStroke(cam, screenPos)) return DragAction.None;
                return DragAction.Rotate;
            }
            return DragAction.None;
        }

        if (modHeld)
        {
            if (leftDown && altLeftClaim != null && altLeftClaim(screenPos)) return DragAction.None;
            if (leftDown) return DragAction.Rotate;
            if (rightDown) return DragAction.Zoom;
            return DragAction.None;
        }

        if (rightDown) return DragAction.Pan;
        if (middleDown)
        {
            if (!anyModHeld && middleBrushDragHandler != null && IsOverModel(screenPos))
                return DragAction.BrushAdjust;
            return DragAction.MiddleZoom;
        }

        if (leftDown)
        {
            if (IsInMagicArea(screenPos)) return DragAction.Rotate;
            if (HandleClaimed(screenPos)) return DragAction.None;
            if (suppressPlainLeftRotate) return DragAction.None;
            if (quickTexture != null && quickTexture.quickTextureActive) return DragAction.None;
            if (!plainLeftRotatesOverModel && WouldStartPaintStroke(cam, screenPos)) return DragAction.None;
            return DragAction.Rotate;
        }

        return DragAction.None;
    }

    /// <summary>
    /// The left column locks to pitch and the top row to yaw; both are bounded on the right by
    /// stripRightX. Where they overlap, the column wins. Y is compared in screen pixels, so the top
    /// row is top only if the caller passed coordinates in that convention.
    /// </summary>
    AxisConstraint ClassifyEdgeStrip(Vector2 p)
    {
        if (!rotateStripsValid) return AxisConstraint.Free;
        bool inLeftColumn = p.x >= pitchStripMinX && p.x <= stripRightX;
        bool inTopRow = p.y <= yawStripMaxY && p.x <= stripRightX;
        if (inLeftColumn) return AxisConstraint.VerticalOnly;
        if (inTopRow) return AxisConstraint.HorizontalOnly;
        return AxisConstraint.Free;
    }

    /// <summary>
    /// Turns raw drag pixels into pixel deltas that land on stripSnapDegrees steps. It tracks an
    /// unsnapped angle and an applied angle, and returns only the difference between successive
    /// snapped values, converted back to pixels so the caller's degPerPixel scaling yields exact
    /// steps. Example: step 15, 0.25 deg per pixel; 40 px right makes raw yaw +10, which rounds to
    /// 15, so the method returns 60 px (15 / 0.25).
    /// </summary>
    Vector2 ApplyStripDetents(Vector2 delta, float degPerPixel, Vector2 cursor)
    {
        // Snapping applies only while a press that began in an edge strip has left the strip;
        // inside the strip, or with a disabled step, the drag passes through unchanged and the
        // snap baseline resets.
        if (!pressBeganInMagicArea || axisConstraint == AxisConstraint.Free || !rotateStripsValid ||
            stripSnapDegrees <= 0.01f || degPerPixel <= 0.00001f || IsInMagicArea(cursor))
        {
            stripSnapping = false;
            return delta;
        }
        // Baseline is captured from the live yaw/pitch the first frame snapping engages, so the
        // view never jumps to a snapped angle until the raw angle crosses half a step.
        if (!stripSnapping)
        {
            stripSnapping = true;
            stripSnapRawYaw = yaw;
            stripSnapRawPitch = pitch;
            stripSnapAppliedYaw = yaw;
            stripSnapAppliedPitch = pitch;
        }
        stripSnapRawYaw += delta.x * degPerPixel;
        stripSnapRawPitch += -delta.y * degPerPixel;
        float step = stripSnapDegrees;
        float snappedYaw = Mathf.Round(stripSnapRawYaw / step) * step;
        float snappedPitch = Mathf.Round(stripSnapRawPitch / step) * step;
        float yawDeltaChars = (snappedYaw - stripSnapAppliedYaw) / degPerPixel;
        float pitchDeltaChars = -(snappedPitch - stripSnapAppliedPitch) / degPerPixel;
        stripSnapAppliedYaw = snappedYaw;
        stripSnapAppliedPitch = snappedPitch;
        return new Vector2(yawDeltaChars, pitchDeltaChars);
    }

    public void SetRotateStrips(float pitchMinX, float rightLimitX, float yawMaxY)
    {
        pitchStripMinX = pitchMinX;
        stripRightX = rightLimitX;
        yawStripMaxY = yawMaxY;
        rotateStripsValid = true;
    }

    public bool IsInMagicArea(Vector2 screenPos)
    {
        return ClassifyEdgeStrip(screenPos) != AxisConstraint.Free;
    }

    public bool IsOverModel(Vector2 screenPos)
    {
        Camera cam = GetComponent<Camera>();
        if (cam == null) return false;
        Vector3 dummy;
        return TryRaycastModel(cam, screenPos, out dummy);
    }

    bool WouldStartPaintStroke(Camera cam, Vector2 screenPos)
    {
        if (paintEngine == null || !paintEngine.isPainting) return false;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        return RaycastModelVisible(ray, out hit);
    }

    bool TryRaycastModel(Camera cam, Vector2 screenPos, out Vector3 hitPoint)
    {
        hitPoint = Vector3.zero;
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (RaycastModelVisible(ray, out hit))
        {
            hitPoint = hit.point;
            return true;
        }
        return false;
    }

    bool RaycastModelVisible(Ray ray, out RaycastHit hit)
    {
        int layerMask = OrientationGizmo.PaintRaycastMask();
        if (submeshVisibility != null)
        {
            return submeshVisibility.RaycastVisible(ray, Mathf.Infinity, layerMask, out hit);
        }
        return Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
    }

    /// <summary>
    /// Moves the pivot while keeping the camera still: distance and yaw/pitch are recomputed from
    /// the camera's existing position relative to the new pivot. Clamping distance can still move
    /// the camera a little. Roll and trackball twist are not preserved.
    /// </summary>
    void RebasePivot(Vector3 point)
    {
        targetOffset = point - target.position;
        Vector3 oldCamPos = transform.position - (target.position + targetOffset);
        distance = oldCamPos.magnitude;
        // Camera sitting on the new pivot gives no direction to derive angles from, so the old
        // angles are kept.
        if (distance < 0.0001f)
        {
            UpdateCameraPosition();
            return;
        }
        distance = Mathf.Clamp(distance, minDistance, maxDistance);
        Vector3 dir = (-oldCamPos.normalized);
        pitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -89f, 89f);
        yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// The F key frames live visible bounds; when none can be computed, it falls back to the
    /// default view.
    /// </summary>
    void FrameModel()
    {
        if (target == null) return;

        Bounds liveBounds;
        if (VisibleModelBounds.TryCompute(target, submeshVisibility, out liveBounds))
        {
            modelBounds = liveBounds;
            hasBounds = true;
        }
        else
        {
            ResetView();
            return;
        }

        Vector3 center = hasBounds ? modelBounds.center : target.position + targetOffset;
        targetOffset = center - target.position;

        if (hasBounds)
        {
            float radius = modelBounds.extents.magnitude;
            distance = Mathf.Clamp(radius * frameDistanceFactor, minDistance, maxDistance);

            Camera cam = GetComponent<Camera>();
            if (orthographic && cam != null)
            {
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
            }
        }

        UpdateCameraPosition();
    }

    bool TryComputeModelBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        if (target == null) return false;

        bool first = false;
        Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (!MeshBakeRasterizer.MeshHasTriangles(RendererMesh(r))) continue;

            if (!first)
            {
                bounds = r.bounds;
                first = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }

        return first;
    }

    static Mesh RendererMesh(Renderer r)
    {
        if (r == null) return null;

        MeshFilter filter = r.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null) return filter.sharedMesh;

        SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
        if (skinned != null && skinned.sharedMesh != null) return skinned.sharedMesh;

        return null;
    }

    /// <summary>
    /// Degrees per pixel that make interior grab-drag track the cursor: the vertical FOV spread
    /// over the pixel height. Example: 60 deg FOV, 1080 px gives about 0.062 deg per pixel.
    /// </summary>
    public float InteriorDegreesPerPixel(Camera cam)
    {
        if (cam == null) return rotateSpeed * 0.1f;
        float h = cam.pixelHeight;
        if (h < 1f) h = Screen.height;
        if (h < 1f) return rotateSpeed * 0.1f;
        float halfVfov = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
        // Full vertical view height at unit distance is 2*tan(fov/2), in radians per pixel,
        // converted to degrees.
        return 2f * Mathf.Tan(halfVfov) / h * Mathf.Rad2Deg;
    }

    /// <summary>
    /// World units per pixel at the pivot, so panning moves the model with the cursor. Example:
    /// ortho size 2 at 1000 px gives 0.004.
    /// </summary>
    float WorldUnitsPerPixel(Camera cam)
    {
        if (cam == null) return distance * 0.01f;
        float h = cam.pixelHeight;
        if (h < 1f) h = Screen.height;
        if (cam.orthographic)
        {
            return 2f * cam.orthographicSize / h;
        }
        float halfVfov = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
        return 2f * distance * Mathf.Tan(halfVfov) / h;
    }

    public bool TryGetPivotWorldPosition(out Vector3 pivot)
    {
        if (target == null)
        {
            pivot = Vector3.zero;
            return false;
        }
        pivot = target.position + targetOffset;
        return true;
    }

    public void SetYawPitch(float newYaw, float newPitch)
    {
        yaw = newYaw;
        pitch = Mathf.Clamp(newPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    public void SetFrontView()
    {
        yaw = 180f;
        pitch = Mathf.Clamp(IsFlatModel() ? flatViewPitch : frontViewPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// A model counts as flat when its height is at most flatHeightRatio of its larger footprint
    /// side; e.g. 4 x 0.5 x 3 with ratio 0.2 is flat since 0.5 &lt;= 0.8.
    /// </summary>
    public bool IsFlatModel()
    {
        if (!hasBounds) return false;
        Vector3 size = modelBounds.size;
        float largestFootprint = Mathf.Max(size.x, size.z);
        if (largestFootprint <= 0.0001f) return false;
        return size.y <= largestFootprint * flatHeightRatio;
    }

    public void CenterPanOn(Vector3 worldPoint)
    {
        if (target == null)
        {
            return;
        }
        targetOffset = worldPoint - target.position;
        UpdateCameraPosition();
    }

    public void SetViewState(Vector3 offset, float newDistance, float newYaw, float newPitch)
    {
        targetOffset = offset;
        distance = Mathf.Clamp(newDistance, minDistance, maxDistance);
        yaw = newYaw;
        pitch = Mathf.Clamp(newPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Turns the camera to look against the surface normal and moves the pivot onto the hit point,
    /// keeping distance. A zero normal leaves the view unchanged.
    /// </summary>
    public void FaceSurface(Vector3 hitPoint, Vector3 worldNormal, float duration)
    {
        if (target == null)
        {
            return;
        }

        Vector3 towardCamera = worldNormal.normalized;
        if (towardCamera.sqrMagnitude < 0.000001f)
        {
            return;
        }

        Vector3 direction = -towardCamera;
        float targetPitch = -Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
        targetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float targetYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        Vector3 newOffset = hitPoint - target.position;

        if (duration <= 0f)
        {
            SetViewState(newOffset, distance, targetYaw, targetPitch);
            return;
        }

        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(FaceSurfaceRoutine(newOffset, targetYaw, targetPitch, duration));
    }

    System.Collections.IEnumerator FaceSurfaceRoutine(Vector3 newOffset, float targetYaw, float targetPitch, float duration)
    {
        Vector3 startOffset = targetOffset;
        float startYaw = yaw;
        float startPitch = pitch;
        // DeltaAngle takes the short way around, e.g. from 350 to 10 yaw moves +20.
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float elapsed = 0f;

        // All view animations stop as soon as the user starts a rotate drag, so manual input
        // always wins; the final snap is skipped too.
        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            targetOffset = Vector3.Lerp(startOffset, newOffset, t);
            yaw = startYaw + deltaYaw * t;
            pitch = Mathf.Lerp(startPitch, clampedPitch, t);
            SyncTrackballFromYawPitch();
            UpdateCameraPosition();
            yield return null;
        }

        targetOffset = newOffset;
        yaw = startYaw + deltaYaw;
        pitch = clampedPitch;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    public bool GetViewState(out Vector3 offset, out float distanceOut, out float yawOut, out float pitchOut)
    {
        offset = targetOffset;
        distanceOut = distance;
        yawOut = yaw;
        pitchOut = pitch;
        return initialized && target != null;
    }

    public float GetOrthoSize()
    {
        Camera cam = GetComponent<Camera>();
        return cam != null ? cam.orthographicSize : 0f;
    }

    public void SetOrthoSize(float size)
    {
        Camera cam = GetComponent<Camera>();
        if (cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(size, minOrthoSize, maxOrthoSize);
        }
    }

    /// <summary>
    /// Touch orbit changes yaw/pitch without updating the transform; the next LateUpdate applies
    /// it. It also does not resync the trackball quaternion.
    /// </summary>
    public void TouchOrbit(Vector2 pixelDelta)
    {
        if (blockInput || target == null) return;
        if (flat2DMode) { TouchPan(pixelDelta); return; }
        if (rotationLocked) return;
        if (trackballMode && !interiorMode)
        {
            ApplyTrackballDrag(pixelDelta.x, pixelDelta.y, AxisConstraint.Free);
            return;
        }
        float degPerPixel = interiorMode && interiorGrabDrag ? InteriorDegreesPerPixel(GetComponent<Camera>())
                                                            : rotateSpeed * 0.1f;
        float newYaw = pixelDelta.x * degPerPixel;
        float newPitch = -pixelDelta.y * degPerPixel;
        if (interiorMode && interiorInvertLook)
        {
            newYaw = -newYaw;
            newPitch = -newPitch;
        }
        yaw += newYaw;
        pitch = Mathf.Clamp(pitch + newPitch, -89f, 89f);
    }

    public void TouchPan(Vector2 pixelDelta)
    {
        if (blockInput || target == null) return;
        if (interiorMode) return;
        float speed = WorldUnitsPerPixel(GetComponent<Camera>()) * panSpeed;
        targetOffset += transform.right * (-pixelDelta.x * speed) + transform.up * (-pixelDelta.y * speed);
    }

    public void TouchPinch(float ratio, Vector2 centerScreen)
    {
        if (blockInput || blockZoom || rotationLocked || target == null) return;
        if (ratio <= 0.0001f || Mathf.Approximately(ratio, 1f)) return;
        Camera cam = GetComponent<Camera>();
        if (interiorMode)
        {
            // Pinch in interior mode scales FOV by the inverse ratio, e.g. ratio 2 from 60 deg
            // halves it to 30.
            if (interiorZoomEnabled) AdjustInteriorFov(GetInteriorFov() * (1f / ratio - 1f));
            return;
        }
        if (orthographic && cam != null)
        {
            Vector3 world = flat2DMode ? cam.ScreenToWorldPoint(new Vector3(centerScreen.x, centerScreen.y, distance)) : Vector3.zero;
            cam.orthographicSize = Mathf.Clamp(cam.orthographicSize / ratio, minOrthoSize, maxOrthoSize);
            if (flat2DMode)
            {
                Vector3 after = cam.ScreenToWorldPoint(new Vector3(centerScreen.x, centerScreen.y, distance));
                targetOffset += world - after;
            }
        }
        else
        {
            distance = Mathf.Clamp(distance / ratio, minDistance, maxDistance);
        }
    }

    public float GetDistance()
    {
        return distance;
    }

    public void MoveView(Vector3 worldDelta)
    {
        if (rotationLocked) return;
        if (worldDelta.sqrMagnitude < 1e-12f) return;
        if (interiorMode)
        {
            interiorCenter += worldDelta;
            UpdateCameraPosition();
            return;
        }
        if (target == null) return;
        targetOffset += worldDelta;
        UpdateCameraPosition();
    }

    public void RotateByPixels(float dxRight, float dyUp)
    {
        if (rotationLocked) return;
        if (interiorMode)
        {
            float sign = interiorInvertLook ? -1f : 1f;
            yaw += dxRight * rotateSpeed * 0.1f * sign;
            pitch -= dyUp * rotateSpeed * 0.1f * sign;
            pitch = Mathf.Clamp(pitch, -89f, 89f);
            UpdateCameraPosition();
            return;
        }
        if (trackballMode)
        {
            ApplyTrackballDrag(dxRight, dyUp, AxisConstraint.Free);
            UpdateCameraPosition();
            return;
        }
        yaw += dxRight * rotateSpeed * 0.1f;
        pitch -= dyUp * rotateSpeed * 0.1f;
        pitch = Mathf.Clamp(pitch, -89f, 89f);
        UpdateCameraPosition();
    }

    public void AnimateToYawPitch(float targetYaw, float targetPitch, float duration)
    {
        if (duration <= 0f)
        {
            SetYawPitch(targetYaw, targetPitch);
            return;
        }

        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(AnimateYawPitch(targetYaw, targetPitch, duration));
    }

    System.Collections.IEnumerator AnimateYawPitch(float targetYaw, float targetPitch, float duration)
    {
        float startYaw = yaw;
        float startPitch = pitch;
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedTargetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float smooth = Mathf.SmoothStep(0f, 1f, t);
            yaw = startYaw + deltaYaw * smooth;
            pitch = Mathf.Lerp(startPitch, clampedTargetPitch, smooth);
            SyncTrackballFromYawPitch();
            UpdateCameraPosition();
            yield return null;
        }

        yaw = startYaw + deltaYaw;
        pitch = clampedTargetPitch;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Frames around the world origin of the stage, not the pivot: the offset of -target.position
    /// makes the pivot sit at world zero.
    /// </summary>
    public void FrameAxisView(float targetYaw, float targetPitch, float duration)
    {
        if (target == null) return;
        Vector3 stage = -target.position;
        float newDistance = distance;
        if (hasBounds)
        {
            newDistance = Mathf.Clamp(modelBounds.extents.magnitude * frameDistanceFactor,
                                      minDistance, maxDistance);
        }
        hasLastClick = false;
        AnimateToView(stage, newDistance, targetYaw, targetPitch, duration);
    }

    public void AnimateToView(Vector3 newOffset, float newDistance, float targetYaw, float targetPitch, float duration)
    {
        if (duration <= 0f)
        {
            targetOffset = newOffset;
            distance = Mathf.Clamp(newDistance, minDistance, maxDistance);
            yaw = targetYaw;
            pitch = Mathf.Clamp(targetPitch, -89f, 89f);
            SyncTrackballFromYawPitch();
            Camera cam = GetComponent<Camera>();
            if (orthographic && cam != null)
            {
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
            }
            UpdateCameraPosition();
            return;
        }

        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(AnimateViewRoutine(newOffset, newDistance, targetYaw, targetPitch, duration));
    }

    /// <summary>
    /// Roll-aware overload. An instant change routes through the plain overload with zero duration,
    /// then sets roll.
    /// </summary>
    public void AnimateToView(Vector3 newOffset, float newDistance, float targetYaw, float targetPitch, float targetRoll, float duration)
    {
        StopRollAnimation();
        if (duration <= 0f)
        {
            AnimateToView(newOffset, newDistance, targetYaw, targetPitch, 0f);
            SetRollAbsolute(targetRoll);
            return;
        }
        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(AnimateViewRollRoutine(newOffset, newDistance, targetYaw, targetPitch, targetRoll, duration));
    }

    /// <summary>
    /// In trackball mode the quaternion is rebuilt from yaw/pitch first, so the roll is absolute
    /// rather than added to previous twist.
    /// </summary>
    public void SetRollAbsolute(float degrees)
    {
        if (trackballMode)
        {
            SyncTrackballFromYawPitch();
            trackballRotation = trackballRotation * Quaternion.AngleAxis(degrees, Vector3.forward);
        }
        else
        {
            roll = degrees;
        }
        UpdateCameraPosition();
    }

    System.Collections.IEnumerator AnimateViewRollRoutine(Vector3 newOffset, float newDistance, float targetYaw, float targetPitch, float targetRoll, float duration)
    {
        Vector3 startOffset = targetOffset;
        float startDistance = distance;
        float startYaw = yaw;
        float startPitch = pitch;
        float startRoll = GetScreenRoll();
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float deltaRoll = Mathf.DeltaAngle(startRoll, targetRoll);
        float clampedTargetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float clampedDistance = Mathf.Clamp(newDistance, minDistance, maxDistance);
        Camera cam = GetComponent<Camera>();
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            targetOffset = Vector3.Lerp(startOffset, newOffset, t);
            distance = Mathf.Lerp(startDistance, clampedDistance, t);
            yaw = startYaw + deltaYaw * t;
            pitch = Mathf.Lerp(startPitch, clampedTargetPitch, t);
            if (orthographic && cam != null)
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
            // SetRollAbsolute also resyncs the trackball and redraws, so this loop needs no
            // separate update call.
            SetRollAbsolute(startRoll + deltaRoll * t);
            yield return null;
        }
        targetOffset = newOffset;
        distance = clampedDistance;
        yaw = startYaw + deltaYaw;
        pitch = clampedTargetPitch;
        if (orthographic && cam != null)
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        SetRollAbsolute(targetRoll);
        snapRoutine = null;
    }

    System.Collections.IEnumerator AnimateViewRoutine(Vector3 newOffset, float newDistance, float targetYaw, float targetPitch, float duration)
    {
        Vector3 startOffset = targetOffset;
        float startDistance = distance;
        float startYaw = yaw;
        float startPitch = pitch;
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedTargetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float clampedDistance = Mathf.Clamp(newDistance, minDistance, maxDistance);
        Camera cam = GetComponent<Camera>();
        float elapsed = 0f;

        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float smooth = Mathf.SmoothStep(0f, 1f, t);

            targetOffset = Vector3.Lerp(startOffset, newOffset, smooth);
            distance = Mathf.Lerp(startDistance, clampedDistance, smooth);
            yaw = startYaw + deltaYaw * smooth;
            pitch = Mathf.Lerp(startPitch, clampedTargetPitch, smooth);
            SyncTrackballFromYawPitch();

            if (orthographic && cam != null)
            {
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
            }

            UpdateCameraPosition();
            yield return null;
        }

        targetOffset = newOffset;
        distance = clampedDistance;
        yaw = startYaw + deltaYaw;
        pitch = clampedTargetPitch;
        SyncTrackballFromYawPitch();

        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Single place that turns the view state into a transform. Interior mode sits at
    /// interiorCenter and looks out; trackball mode uses trackballRotation directly; otherwise
    /// yaw/pitch orbit the pivot at distance and roll is applied after LookAt so it spins around
    /// the view axis.
    /// </summary>
    void UpdateCameraPosition()
    {
        if (interiorMode)
        {
            transform.position = interiorCenter;
            transform.rotation = Quaternion.Euler(pitch, yaw, roll);
            return;
        }
        if (target == null) return;
        Vector3 pivot = target.position + targetOffset;
        if (trackballMode)
        {
            transform.position = pivot - (trackballRotation * Vector3.forward) * distance;
            transform.rotation = trackballRotation;
            return;
        }
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 position = pivot - (rotation * Vector3.forward) * distance;
        transform.position = position;
        transform.LookAt(pivot);
        if (roll != 0f)
        {
            transform.rotation = transform.rotation * Quaternion.AngleAxis(roll, Vector3.forward);
        }
    }

    private enum AxisConstraint
    {
        Free = 0,
        VerticalOnly = 1,
        HorizontalOnly = 2,
    }

    private enum DragAction
    {
        None = 0,
        Rotate = 1,
        Pan = 2,
        Zoom = 3,
        MiddleZoom = 4,
        BrushAdjust = 5,
    }
}
