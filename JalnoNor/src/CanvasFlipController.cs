using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// Flips what is seen left to right or top to bottom, without touching the model.
/// While WASD navigation is off, D toggles a flip left / right and W a flip
/// top / bottom. Both may be on at once.
///
/// The image is mirrored in the projection of the screen camera, after the
/// projection has been reset for the frame.
///
/// With exactly one axis flipped the mirror turns the triangle winding inside
/// out, so GL.invertCulling is set while the flipped camera renders and
/// cleared again when it is done.
/// </summary>
public class CanvasFlipController : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public StatusBarController statusBar;

    /// <summary>Whether what is seen is mirrored left to right.</summary>
    public bool flipH;
    /// <summary>Whether what is seen is mirrored top to bottom.</summary>
    public bool flipV;

    /// <summary>The camera currently carries the mirror, so it is reset once when the flip goes off.</summary>
    public bool applied;

    private bool invertedForThisRender;

    private void OnEnable()
    {
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
    }

    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.endCameraRendering -= OnEndCamera;
        // A frame's culling must not outlive the flip that set it.
        if (invertedForThisRender) { GL.invertCulling = false; invertedForThisRender = false; }
    }

    private void Update()
    {
        ReadKeys();
    }

    // The projection is set after the frame's camera movement.
    private void LateUpdate()
    {
        Apply(Cam());
    }

    private void ReadKeys()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null || orbitCamera == null) return;

        bool w = kb.wKey.wasPressedThisFrame;
        bool d = kb.dKey.wasPressedThisFrame;
        if (!w && !d) return;

        // Flipping is a way of looking, not a way of drawing, so it stays
        // reachable while the view is otherwise locked.
        if (UserPreferences.GetWasdNavigation(true)) return;
        // rotationLocked and flat2DMode are left unchecked, unlike in the roll controllers.
        if (orbitCamera.blockInput) return;
        if (orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused()) return;
        bool modifier = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
                     || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed
                     || kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed
                     || kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
        if (modifier) return;
        // The key that answered a dialog is still down on its first frame.
        if (NativeDialogGuard.KeysMayBeFromDialog()) return;

        if (w) ToggleVertical();
        if (d) ToggleHorizontal();
    }

    public void ToggleHorizontal()
    {
        SetFlip(!flipH, flipV);
    }

    public void ToggleVertical()
    {
        SetFlip(flipH, !flipV);
    }

    public void Unflip()
    {
        SetFlip(false, false);
    }

    public void SetFlip(bool h, bool v)
    {
        flipH = h;
        flipV = v;
        // The orbit camera is told which axes are mirrored.
        if (orbitCamera != null)
        {
            orbitCamera.viewMirrorX = flipH ? -1f : 1f;
            orbitCamera.viewMirrorY = flipV ? -1f : 1f;
        }
        Apply(Cam());
        Say(Describe());
    }

    /// <summary>
    /// +1 when no axis or both are flipped, -1 when exactly one axis is
    /// flipped and the view is mirrored.
    /// </summary>
    public float Handedness
    {
        // XOR gives -1 only when exactly one axis is flipped; flipping both is the same as a
        // 180-degree rotation and leaves the winding unchanged.
        get { return flipH ^ flipV ? -1f : 1f; }
    }

    public string Describe()
    {
        if (!flipH && !flipV) return "Canvas: not flipped.";
        string which = flipH && flipV ? "left / right AND top / bottom"
            : flipH ? "left / right" : "top / bottom";
        return "Canvas flipped " + which + " - the view only, your model is untouched."
             + " D flips left / right, W top / bottom.";
    }

    private Camera Cam()
    {
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    private void Apply(Camera cam)
    {
        if (cam == null) return;
        if (!flipH && !flipV)
        {
            // Let the projection be built from scratch again rather than
            // keeping whatever the last flip left behind.
            if (applied) { cam.ResetProjectionMatrix(); applied = false; }
            return;
        }

        // ResetProjectionMatrix clears any previous manual value so the mirror
        // is applied to a fresh projection rather than stacked on the last one.
        cam.ResetProjectionMatrix();
        // Scaling the clip-space axis by -1 mirrors the image. The mirror sits to the right of the
        // projection, so it is applied to the view-space point before the projection.
        Matrix4x4 m = cam.projectionMatrix * Matrix4x4.Scale(new Vector3(flipH ? -1f : 1f, flipV ? -1f : 1f, 1f));
        cam.projectionMatrix = m;
        applied = true;
    }

    private void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
    {
        // Only the screen camera is mirrored; cameras rendering into a
        // RenderTexture are left alone. With one axis flipped the culling is
        // inverted for this render so the faces that should show still do.
        if (cam != Cam() || cam.targetTexture != null) return;
        Apply(cam);
        if (Handedness < 0f) { GL.invertCulling = true; invertedForThisRender = true; }
    }

    private void OnEndCamera(ScriptableRenderContext ctx, Camera cam)
    {
        // The culling is cleared only after the same camera that set it, so it cannot leak into
        // renders by other cameras.
        if (!invertedForThisRender || cam != Cam()) return;
        GL.invertCulling = false;
        invertedForThisRender = false;
    }

    private void Say(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>();
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
