/*
 * Turns the loaded model so that a clicked polygon becomes its base, with AppManager doing the
 * turn itself. Initialize wires up shared scene objects, and adds a ThreePointPick and a
 * PickPointsOverlay to this GameObject when none were assigned. Arm and Disarm switch the tool on
 * and off and clear any pending picks. While the tool is armed and the app is in its Painting
 * state, Update passes the pointer position to the picker each frame for hover drawing. On a press
 * that the UI does not block, Update raycasts and hands the hit normal to SnapToBottom.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// The Pick Bottom focus tool: click a polygon of the model and the model turns so that polygon
// lies flat on the ground, then is grounded, centred and reframed (AppManager.SnapPolygonToGround).
public class PickBottomToolController : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public ThreePointPick pick;
    public PickPointsOverlay overlay;

    /// <summary>
    /// Update does nothing while this is false.
    /// </summary>
    public bool pickBottomActive;
    public Color pickColor = new Color(0.96f, 0.62f, 0.22f, 1f);
    /// <summary>
    /// This counts successful snaps only; failed attempts are not counted.
    /// </summary>
    public int runs;
    public Vector3 lastNormal;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        if (appManager == null) appManager = FindObjectOfType<AppManager>();
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>();
        if (submeshVisibility == null) submeshVisibility = FindObjectOfType<SubmeshVisibilityController>();

        if (overlay == null) overlay = gameObject.AddComponent<PickPointsOverlay>();
        overlay.uiDocument = doc;
        // The overlay draws into its own named layer for this tool.
        overlay.layerName = "pick-bottom-overlay";

        if (pick == null) pick = gameObject.AddComponent<ThreePointPick>();
        pick.orbitCamera = cam;
        pick.viewCamera = cam != null ? cam.GetComponent<Camera>() : null;
        pick.uiDocument = doc;
        pick.submeshVisibility = submeshVisibility;
        pick.overlay = overlay;
    }

    public void Arm()
    {
        pickBottomActive = true;
        if (pick != null) pick.Clear();
        Say("Pick Bottom: click the polygon the model should stand on.");
    }

    public void Disarm()
    {
        pickBottomActive = false;
        if (pick != null) pick.Clear();
    }

    void Update()
    {
        if (!pickBottomActive || pick == null) return;
        // Picks are only taken while the app is in the Painting state.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;

        // When a text field has focus, Escape belongs to that field and does not cancel the tool.
        bool textFocused = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();
        Keyboard kb = Keyboard.current;
        if (kb != null && !textFocused && kb.escapeKey.wasPressedThisFrame)
        {
            Disarm();
            Say("Pick Bottom: cancelled.");
            return;
        }

        if (!PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();
        pick.UpdateHover(screenPos);
        pick.Draw(pickColor, false, Vector3.zero, Vector3.zero);

        if (!PointerInput.WasPressedThisFrame()) return;
        if (pick.PointerBlocked(screenPos)) return;
        RaycastHit hit;
        if (!pick.Raycast(screenPos, out hit)) return;
        // RaycastHit.normal is the world-space surface normal at the hit point, which is what
        // SnapPolygonToGround expects.
        SnapToBottom(hit.normal);
    }

    // Lays the polygon with this world normal flat on the ground; the tool stays armed for another pick.
    public bool SnapToBottom(Vector3 worldNormal)
    {
        // Any failure reported by SnapPolygonToGround gets the same "load a model" message.
        if (appManager == null || !appManager.SnapPolygonToGround(worldNormal))
        {
            Say("Pick Bottom: nothing to turn - load a model first.");
            return false;
        }
        // Only a successful snap updates lastNormal and runs.
        lastNormal = worldNormal.normalized;
        runs++;
        if (pick != null) pick.Clear();
        Say("Pick Bottom: the picked polygon is the bottom now. Pick another to try again.");
        return true;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
