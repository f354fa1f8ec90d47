using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Ghost brush: drag over the model to mark faces, which MeshGhoster then hides so the parts
/// behind them can be reached; Alt (or the de-ghost mode) brings marked faces back. The brush is a
/// sphere of the shared brush radius around the surface point under the pointer, front faces only.
/// Each drag is one undo step of the ghoster's own history.
/// </summary>
public class GhostToolController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public MeshGhoster ghoster;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public ToolsPanel toolsPanel;
    public GhostMarkOverlay markOverlay;
    public LassoSelectController lassoSelect;
    public DecalSettings brushSettings;
    /// <summary>The dialog that saves and restores sets of ghosted faces.</summary>
    public GhostSaveController saveDialog;

    public bool ghostActive;
    /// <summary>The brush brings faces back instead of ghosting them (Alt flips it while held).</summary>
    public bool deGhostMode;
    public bool frontFacingOnly = true;
    public float fallbackRadius = 0.25f;

    bool stroking;

    public void SetActive(bool on)
    {
        if (ghostActive == on) return;
        ghostActive = on;
        if (paintInputBlocker != null) paintInputBlocker.ghostToolActive = on;
        if (markOverlay != null) markOverlay.SetToolActive(on);
        if (!on) EndStroke();
    }

    public bool IsDeGhostCursor()
    {
        Keyboard kb = Keyboard.current;
        bool alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
        return deGhostMode != alt;
    }

    /// <summary>Undo of the last ghost stroke while the tool is up; false leaves undo to the paint history.</summary>
    public bool TryUndo()
    {
        return ghostActive && ghoster != null && ghoster.UndoMarks();
    }

    public bool TryRedo()
    {
        return ghostActive && ghoster != null && ghoster.RedoMarks();
    }

    void Update()
    {
        if (!ghostActive || ghoster == null) return;
        if (!PointerInput.HasDevice()) return;
        if (stroking && !PointerInput.IsPressed())
        {
            EndStroke();
            return;
        }
        if (appManager != null && appManager.currentState != AppManager.AppState.Painting) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        Vector2 pos = PointerInput.Position();
        if (!stroking)
        {
            if (!PointerInput.WasPressedThisFrame()) return;
            if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.paintSuppressedByNav || orbitCamera.IsInMagicArea(pos))) return;
            if (IsPointerOverUI(pos)) return;
            stroking = true;
            ghoster.BeginUndoGroup();
        }
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(pos), out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return;
        if (brushSettings == null) brushSettings = FindObjectOfType<DecalSettings>();
        float radius = brushSettings != null ? brushSettings.radius : fallbackRadius;
        float maxDist = hit.distance + radius * 2f;
        if (IsDeGhostCursor()) ghoster.EraseSphere(hit.point, radius, frontFacingOnly, maxDist);
        else ghoster.MarkSphere(hit.point, radius, frontFacingOnly, maxDist);
        if (!ghoster.IsApplied) ghoster.SetApplied(true);
    }

    void EndStroke()
    {
        if (!stroking) return;
        stroking = false;
        if (ghoster != null) ghoster.EndUndoGroup();
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
