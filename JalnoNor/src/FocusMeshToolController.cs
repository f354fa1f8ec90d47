/*
 * Arms a one-shot submesh pick. Arming sets the paint blocker flag, marks the toolbar button with
 * a CSS class and swaps in a crosshair cursor drawn in code. While armed in the Painting state,
 * Update waits for a fresh press that camera navigation and UI did not take, raycasts it, and
 * passes the hit's submesh index to ShowOnly. Any counted press disarms the tool, whether it hits
 * or misses. After a hit, painting stays blocked until that pointer is released. Initialize must
 * run first, because it builds the cursor texture and hooks up the button.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Focus Mesh tool. Pick one submesh in the viewport, then the app hides every
// other submesh (routes into SubmeshVisibilityController.ShowOnly).
public class FocusMeshToolController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public SubmeshVisibilityController submeshVisibility;

    public bool focusToolActive;
    // Size of the crosshair cursor shown while the tool is armed: a white ring,
    // centre dot and ticks with a dark outline.
    public int cursorPixels = 48;
    bool suppressPaintUntilRelease;

    Button focusBtn;
    Texture2D cursorTex;
    Vector2 cursorHotspot;

    const string ActiveClass = "mesh-focus-active";

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        // Camera lookup order is the orbit camera's own Camera, then Camera.main; Update repeats
        // the same fallback in case it is still null.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;

        // The texture is built only here, so a change to cursorPixels after Initialize has no
        // effect.
        BuildCursorTexture();

        // With no document the button is never found, but Arm and ToggleArmed still work when
        // called from code.
        if (doc == null || doc.rootVisualElement == null) return;
        focusBtn = doc.rootVisualElement.Q<Button>("mesh-focus-btn");
        if (focusBtn != null) focusBtn.clicked += ToggleArmed;
    }

    public void ToggleArmed()
    {
        if (focusToolActive) Disarm();
        else Arm();
    }

    public void Arm()
    {
        focusToolActive = true;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = true;
        if (focusBtn != null) focusBtn.AddToClassList(ActiveClass);
        ApplyCursor(true);
    }

    public void Disarm()
    {
        focusToolActive = false;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = false;
        if (focusBtn != null) focusBtn.RemoveFromClassList(ActiveClass);
        ApplyCursor(false);
    }

    void Update()
    {
        // Keep paint suppressed until the pointer that picked the submesh is
        // released, so the pick click doesn't also leave a paint stamp.
        if (suppressPaintUntilRelease)
        {
            // A missing pointer device also ends the suppression, so painting cannot stay blocked
            // with nothing to release.
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
            {
                suppressPaintUntilRelease = false;
                if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = false;
            }
            else if (paintInputBlocker != null)
            {
                // Reasserted on every frame while the press is held.
                paintInputBlocker.focusMeshToolActive = true;
            }
        }

        if (!focusToolActive) return;
        // Outside Painting the tool stays armed and waits; it is not disarmed.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;
        // Only the frame the press begins counts, so holding the pointer down does not repeat the
        // pick.
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();
        // Presses taken by orbiting, recentering, navigation, the magic area or the UI return
        // early and leave the tool armed, unlike a miss.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav) return;
        if (orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos)) return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        // Both branches use the same paint raycast mask; the visibility controller's raycast is
        // used when one is assigned.
        bool hit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out RaycastHit rh)
            : Physics.Raycast(ray, out rh, Mathf.Infinity, mask);
        // A press on empty space cancels the tool and leaves visibility unchanged.
        if (!hit)
        {
            Disarm();
            return;
        }

        // idx is -1 when there is no controller or the hit can't be resolved; the tool still
        // disarms and suppresses paint.
        int idx = submeshVisibility != null ? submeshVisibility.ResolveSubmeshIndex(rh) : -1;
        if (idx >= 0 && submeshVisibility != null) submeshVisibility.ShowOnly(idx);

        Disarm();
        // This must come after Disarm, because Disarm clears the blocker flag that the next line
        // sets again.
        suppressPaintUntilRelease = true;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = true;
    }

    // Shows the crosshair cursor while armed, the default cursor otherwise.
    void ApplyCursor(bool on)
    {
        // The hotspot is the texture centre, so the crosshair's centre marks the picked pixel.
        if (on && cursorTex != null) Cursor.SetCursor(cursorTex, cursorHotspot, CursorMode.ForceSoftware);
        else Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    void BuildCursorTexture()
    {
        // The minimum size is 16 px. At the default of 48 the numbers are: centre 23.5, ring
        // radius 14.4 ±1.344, dot radius 2.88, ticks from 16.8 to 22.08 px out and 1.344 px
        // half-wide.
        int size = Mathf.Max(16, cursorPixels);
        cursorTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        cursorTex.filterMode = FilterMode.Bilinear;
        cursorHotspot = new Vector2(size * 0.5f, size * 0.5f);

        float center = (size - 1) * 0.5f;
        float ringOuter = size * 0.30f;
        float ringHalf = Mathf.Max(1f, size * 0.028f);
        float centerDotR = size * 0.06f;
        float gapOuter = ringOuter + size * 0.05f;
        float gapInner = size * 0.46f;
        float tickHalf = Mathf.Max(1f, size * 0.028f);

        var white = new bool[size * size];
        var pixels = new Color32[size * size];
        Color32 clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool isWhite = false;

                if (Mathf.Abs(r - ringOuter) <= ringHalf) isWhite = true;
                if (r <= centerDotR) isWhite = true;
                // Pixels close to the vertical axis make the up and down ticks, and the next line
                // makes the left and right ones. Both sit in the band outside the ring.
                if (Mathf.Abs(dx) <= tickHalf && r >= gapOuter && r <= gapInner) isWhite = true;
                if (Mathf.Abs(dy) <= tickHalf && r >= gapOuter && r <= gapInner) isWhite = true;

                white[y * size + x] = isWhite;
                // Every pixel starts out transparent, and the passes below fill in the outline and
                // the strokes.
                pixels[y * size + x] = clear;
            }
        }

        var dark = new Color32(0, 0, 0, 170);
        var light = new Color32(255, 255, 255, 255);

        // White on a busy base mesh disappears. A 1px outline of semi-transparent
        // black (alpha 170) around each white stroke gives it contrast against
        // both dark and bright meshes.
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Only non-white pixels that touch a white pixel get the dark outline.
                if (white[y * size + x]) continue;
                if (!NearWhite(white, size, x, y)) continue;
                pixels[y * size + x] = dark;
            }
        }
        // White wins where strokes overlap the fill.
        for (int i = 0; i < pixels.Length; i++)
        {
            if (white[i]) pixels[i] = light;
        }

        cursorTex.SetPixels32(pixels);
        cursorTex.Apply(false, false);
    }

    /// <summary>
    /// Checks the 3x3 neighbourhood and skips any cells past the texture edge.
    /// </summary>
    static bool NearWhite(bool[] white, int size, int x, int y)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            int yy = y + oy;
            if (yy < 0 || yy >= size) continue;
            for (int ox = -1; ox <= 1; ox++)
            {
                int xx = x + ox;
                if (xx < 0 || xx >= size) continue;
                if (white[yy * size + xx]) return true;
            }
        }
        return false;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The screen y is flipped to a top-down origin before conversion. Any pickable element
        // under the point counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
