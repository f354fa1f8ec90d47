/*
 * Lets the user turn a directional light, or the studio rig's rim or fill light, by pointer or
 * touch drags, and step its strength with the scroll wheel, while a gizmo model and a sunlight
 * marker show the light. OnEnable picks the light, measures a pivot from the current model's
 * bounds, then shows the gizmo and marker; OnDisable hides them and ends any drag. Update resolves
 * the aimed light before reading input, so wheel and drag act on whatever role the rig aims at
 * that moment. LateUpdate keeps the gizmo on the far side of the pivot along the target light's
 * direction.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LightController : MonoBehaviour
{
    public Light targetLight;
    public float sensitivity = 0.4f;

    public float intensityStep = 0.1f;
    public float maxIntensity = 5.0f;

    public AppManager appManager;
    public OrbitCamera orbitCamera;

    public float gizmoDistanceMultiplier = 1.6f;
    public float gizmoFallbackDistance = 2.0f;

    // The light source model (gizmo).
    public GameObject lightSourceModelPrefab;
    public float gizmoScaleMultiplier = 0.25f;

    // Marker that shows the light while the controller is active.
    public SunlightMarker sunlightMarker;

    // When the rig exists, drags aim its current role (Key/Rim/Fill),
    // and wheel-steps adjust its strength. Without a rig the aim stays
    // on targetLight.
    public StudioLightRig studioRig;
    public string aimRole;
    public bool aimSupport = false;
    public Light aimed;

    public float minIntensity = 0f;

    private bool isDragging = false;
    private Vector2 lastMousePos;
    private GameObject gizmoInstance;
    private Vector3 pivotPoint;
    private float pivotRadius;

    private void OnEnable()
    {
        if (targetLight == null)
        {
            // With no light assigned, this takes the first directional light that
            // StudioLightMarker does not mark as support; if several qualify, the order
            // FindObjectsOfType returns decides.
            foreach (Light l in FindObjectsOfType<Light>())
                if (l.type == LightType.Directional && !StudioLightMarker.IsSupport(l))
                {
                    targetLight = l;
                    break;
                }
        }
        if (appManager == null)
            appManager = FindObjectOfType<AppManager>();

        // RefreshPivot runs before ShowGizmo because the gizmo's scale is taken from pivotRadius
        // when it is first created.
        RefreshPivot();
        ShowGizmo();
        ShowSunlight();

    }

    private void OnDisable()
    {
        HideGizmo();
        HideSunlight();
        isDragging = false;
    }

    public void ShowSunlight()
    {
        // The marker is added to this object on first use; later calls reuse it and only retarget
        // it.
        if (sunlightMarker == null)
            sunlightMarker = gameObject.AddComponent<SunlightMarker>();
        sunlightMarker.targetLight = targetLight;
        sunlightMarker.enabled = true;
        sunlightMarker.Show();
    }

    public void HideSunlight()
    {
        if (sunlightMarker == null)
            return;
        sunlightMarker.Hide();
    }

    private void Update()
    {
        if (targetLight == null)
            return;
        ResolveAim();

        if (!PointerInput.HasDevice())
            return;

        Vector2 mousePos = PointerInput.Position();
        bool rightMouseDown = PointerInput.IsRightPressed();


        bool navModifierHeld = PointerInput.NavModifierHeld();
        bool inMagic = orbitCamera != null && orbitCamera.IsInMagicArea(mousePos);
        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        bool middleMouseDown = PointerInput.IsMiddlePressed();
        // The wheel is left alone over UI, in the camera's magic area, or while the right button
        // or the nav, spin or brush-rotate modifiers are held, so those gestures keep it.
        if (!overUI && !navModifierHeld && !inMagic && !rightMouseDown
            && !ScreenSpinController.SpinModifierHeld()
            && !BrushRotateScroll.RotateModifierHeld())
        {
            float scrollDelta = PointerInput.ScrollY();
            if (Mathf.Abs(scrollDelta) > 0.01f)
            {
                // Only the sign of the scroll counts: each wheel event moves one intensityStep, so
                // 1.0 with a step of 0.1 becomes 1.1 however far the wheel turned.
                float dir = scrollDelta > 0f ? 1f : -1f;
                // Rim and fill strength goes through the rig without a clamp here; only the key
                // light is held to minIntensity..maxIntensity.
                if (aimSupport)
                    studioRig.SetStrength(
                        aimRole,
                        studioRig.GetStrength(aimRole) + dir * intensityStep);
                else
                    targetLight.intensity = Mathf.Clamp(
                        targetLight.intensity + dir * intensityStep,
                        minIntensity,
                        maxIntensity);
            }
        }

        // A drag starts only on a fresh press outside UI and navigation gestures, then continues
        // until release even if the pointer passes over UI.
        if (PointerInput.WasPressedThisFrame() && !navModifierHeld && !inMagic && !overUI
            && !rightMouseDown && !middleMouseDown)
        {
            isDragging = true;
            lastMousePos = mousePos;
        }

        if (!PointerInput.IsPressed())
        {
            isDragging = false;
        }

        if (!isDragging)
            return;


        Vector2 currentMousePos = mousePos;
        Vector2 delta = currentMousePos - lastMousePos;
        // lastMousePos moves on every frame so each TurnLight call sees only this frame's
        // movement.
        lastMousePos = currentMousePos;

        TurnLight(delta);
    }

    // Touch drags turn the aimed light the same way a mouse drag does.
    public void TouchDrag(Vector2 pixelDelta)
    {
        if (targetLight == null || !isActiveAndEnabled)
            return;
        TurnLight(pixelDelta);
    }

    // Resolve the aimed light - the rig's current Rim/Fill slot, falling
    // back to targetLight for the key role or when there is no rig.
    public void ResolveAim()
    {
        if (studioRig == null)
            studioRig = FindObjectOfType<StudioLightRig>();
        aimRole = studioRig != null ? studioRig.aimRole : "key";
        aimSupport = aimRole == "rim" || aimRole == "fill";
        // If the rig has no light for rim or fill, aim falls back to targetLight and aimSupport is
        // cleared so the wheel changes targetLight's intensity.
        aimed = aimSupport ? studioRig.LightFor(aimRole) : targetLight;
        if (aimed == null)
        {
            aimed = targetLight;
            aimSupport = false;
        }
    }

    private void TurnLight(Vector2 delta)
    {
        ResolveAim();
        if (aimed == null)
            return;

        Camera cam = Camera.main;
        Vector3 worldUp = cam != null ? cam.transform.up : Vector3.up;
        Vector3 worldRight = cam != null ? cam.transform.right : Vector3.right;

        // Horizontal drags yaw around the camera's up, vertical drags pitch around its right; at
        // sensitivity 0.4 a 50-pixel horizontal drag turns 20 degrees.
        Quaternion turnX = Quaternion.AngleAxis(delta.x * sensitivity, worldUp);
        Quaternion turnY = Quaternion.AngleAxis(-delta.y * sensitivity, worldRight);

        // Both turns are multiplied on the left, so they rotate about camera axes rather than the
        // light's own axes.
        aimed.transform.rotation = turnX * turnY * aimed.transform.rotation;
        // Only a drag that actually moved marks the rig role as placed.
        if (aimSupport && delta.sqrMagnitude > 0f)
            studioRig.MarkPlaced(aimRole);
    }
    private void LateUpdate()
    {
        if (gizmoInstance == null || targetLight == null) return;

        // For example pivotRadius 2 with multiplier 1.6 puts the gizmo 3.2 units from the pivot;
        // with no model it sits at the fallback distance of 2.
        float dist = pivotRadius > 0f
            ? pivotRadius * gizmoDistanceMultiplier
            : gizmoFallbackDistance;

        // The gizmo follows targetLight only, not a rim or fill light being aimed.
        Vector3 targetDir = targetLight.transform.forward;
        gizmoInstance.transform.position = pivotPoint - targetDir * dist;
        gizmoInstance.transform.rotation = targetLight.transform.rotation;
    }


    public void RefreshPivot()
    {
        // The reset comes first so every early return leaves the origin and zero radius that
        // LateUpdate and ShowGizmo treat as the no-model case.
        pivotPoint = Vector3.zero;
        pivotRadius = 0f;

        if (appManager == null || appManager.modelImporter == null)
            return;

        GameObject currentModel = appManager.modelImporter.currentModel;
        if (currentModel == null)
            return;

        Renderer[] renders = currentModel.GetComponentsInChildren<Renderer>();
        if (renders.Length == 0)
            return;

        // Starting from the first renderer's bounds, not an empty Bounds, keeps the world origin
        // out of the box.
        Bounds combined = renders[0].bounds;
        for (int i = 1; i < renders.Length; i++)
            combined.Encapsulate(renders[i].bounds);

        pivotPoint = combined.center;
        // The radius is half the box diagonal, so the gizmo clears every corner of the model.
        pivotRadius = combined.extents.magnitude;
    }
    private void ShowGizmo()
    {
        if (lightSourceModelPrefab == null)
            return;

        if (gizmoInstance == null)
        {
            gizmoInstance = Instantiate(lightSourceModelPrefab);
            gizmoInstance.name = "LightSourceGizmo";
            // Scale is set only at creation; a later RefreshPivot does not resize an existing
            // gizmo.
            float gizmoScale = pivotRadius > 0f ? pivotRadius * gizmoScaleMultiplier : 1f;
            gizmoInstance.transform.localScale = Vector3.one * gizmoScale;
        }
        gizmoInstance.SetActive(true);
    }

    private void HideGizmo()
    {
        if (gizmoInstance != null)
            gizmoInstance.SetActive(false);
    }

    private void OnDestroy()
    {
        // The gizmo was instantiated without a parent, so it would outlive this component unless
        // destroyed here.
        if (gizmoInstance != null)
            Destroy(gizmoInstance);
    }
}
