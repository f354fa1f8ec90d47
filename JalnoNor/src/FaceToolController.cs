/*
 * Turns the orbit camera square on to a clicked surface. While armed in the Painting state, Update
 * raycasts each fresh press that is not over UI, not in orbitCamera's magic area and not during
 * camera navigation, then hands the hit point and normal to FacePlane. FacePlane saves the
 * starting view once and animates the turn; ResetView animates back and forgets the saved view.
 * From the click until release, paintInputBlocker stays on, so the press that picked a face never
 * paints.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Face tool (Camera in the Focus flyout). Click a face of the model and the camera turns square on
// to it, its pivot on the clicked point. The view before the first turn is kept, and a Reset
// Camera button beside the flyout puts it back.
public class FaceToolController : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public SubmeshVisibilityController submeshVisibility;

    public bool faceToolActive;
    /// <summary>Seconds the camera takes to turn onto a face.</summary>
    public float turnSeconds = 0.35f;

    /// <summary>
    /// True from a face click until the pointer is released; while set, the paint blocker stays on
    /// even if the tool is disarmed.
    /// </summary>
    bool suppressPaintUntilRelease;
    bool haveSavedView;
    Vector3 savedOffset;
    float savedDistance, savedYaw, savedPitch;
    Button resetBtn;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        // The camera falls back to the orbit camera's own Camera, then Camera.main; Update repeats
        // this in case neither existed yet.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (doc == null || doc.rootVisualElement == null) return;
        // The button goes into focus-tool-bar when present, else the UI root, and stays hidden
        // until a face is picked.
        VisualElement host = doc.rootVisualElement.Q("focus-tool-bar") ?? doc.rootVisualElement;
        resetBtn = new Button(ResetView) { name = "focus-reset-camera", text = "Reset Camera" };
        resetBtn.tooltip = "Put the camera back where it was before the first face was picked.";
        resetBtn.AddToClassList("focus-fly-btn");
        resetBtn.style.display = DisplayStyle.None;
        host.Add(resetBtn);
    }

    public void Arm()
    {
        faceToolActive = true;
        if (paintInputBlocker != null) paintInputBlocker.faceToolActive = true;
    }

    public void Disarm()
    {
        faceToolActive = false;
        // During a held press the blocker is left on; Update clears it on release.
        if (paintInputBlocker != null && !suppressPaintUntilRelease) paintInputBlocker.faceToolActive = false;
    }

    /// <summary>
    /// Turns the view square on to the plane through center with the given normal, keeping the
    /// view from before the first turn for Reset Camera.
    /// </summary>
    public void FacePlane(Vector3 center, Vector3 normal)
    {
        if (orbitCamera == null || normal.sqrMagnitude < 1e-12f) return;
        SaveViewOnce();
        // The normal is flipped toward the camera so the turn lands on the side being looked at,
        // for example when a back face or an inward normal is hit.
        if (viewCamera != null && Vector3.Dot(normal, viewCamera.transform.position - center) < 0f) normal = -normal;
        orbitCamera.FaceSurface(center, normal, turnSeconds);
        // Reset is shown only if a view was saved; when GetViewState fails there is nothing to
        // return to.
        ShowReset(haveSavedView);
    }

    /// <summary>Hides Reset Camera and forgets the saved view.</summary>
    public void HideReset()
    {
        haveSavedView = false;
        ShowReset(false);
    }

    public void ResetView()
    {
        if (orbitCamera != null && haveSavedView)
            orbitCamera.AnimateToView(savedOffset, savedDistance, savedYaw, savedPitch, turnSeconds);
        // Forgetting the view means the next face pick saves the view current at that time as the
        // new starting point.
        HideReset();
    }

    void SaveViewOnce()
    {
        if (haveSavedView || orbitCamera == null) return;
        haveSavedView = orbitCamera.GetViewState(out savedOffset, out savedDistance, out savedYaw, out savedPitch);
    }

    void ShowReset(bool on)
    {
        if (resetBtn != null) resetBtn.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void Update()
    {
        if (suppressPaintUntilRelease)
        {
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
            {
                suppressPaintUntilRelease = false;
                // On release the blocker follows the tool's armed state again.
                if (paintInputBlocker != null) paintInputBlocker.faceToolActive = faceToolActive;
            }
            else if (paintInputBlocker != null)
            {
                paintInputBlocker.faceToolActive = true;
            }
        }

        if (!faceToolActive) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();
        // Presses during rotation, recentering or navigation that suppresses paint are ignored.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav) return;
        if (orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos)) return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        // With submeshVisibility present the ray goes through it, else through a plain
        // Physics.Raycast with the same mask.
        bool hit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out RaycastHit rh)
            : Physics.Raycast(ray, out rh, Mathf.Infinity, mask);
        if (!hit) return;

        FacePlane(rh.point, rh.normal);
        // Set after the turn starts so the rest of this held press cannot paint.
        suppressPaintUntilRelease = true;
        if (paintInputBlocker != null) paintInputBlocker.faceToolActive = true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // y is flipped because panel coordinates grow downward.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
