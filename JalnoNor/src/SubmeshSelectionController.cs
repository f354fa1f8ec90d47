using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Per-submesh selection for the current model: the selected submesh is the
/// one the UV preview shows, and Select routes through the UV preview's own
/// SelectSubmesh path.
///
/// With Auto Select on, a press on the model picks the submesh under the
/// pointer via PaintEngine.PaintRaycast.
///
/// ACTIVE ONLY WHILE PAINTING -- the auto picker bails outside
/// AppState.Painting, so model and texture loading are never disturbed by
/// raycasting.
/// </summary>
public class SubmeshSelectionController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public UVPreviewController uvPreview;
    public SubmeshVisibilityController submeshVisibility;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker inputBlocker;
    public StatusBarController statusBar;

    private UIDocument uiDocument;

    // AUTO SELECT -- session state only, nothing persists. Default ON: a press
    // on the model selects the submesh under the pointer. OFF leaves the
    // selection to explicit Select calls.
    public bool autoSelect = true;

    private UnityEngine.Camera viewCamera;
    private int lastNotifiedIndex = -1;
    private bool pressHandled;

    // Fires with the new index whenever the resolved SelectedIndex changes.
    public event Action<int> OnSelectionChanged;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Baseline at init so the first real change can't fire just because
        // the resolved index moved from its old -1 initial state to a real one.
        lastNotifiedIndex = SelectedIndex;
    }

    // Mirrors the UV preview's own selection resolution -- the
    // pendingSubmeshIndex fallback covers the window before its preview panel
    // exists.
    public int SelectedIndex
    {
        get
        {
            // -1 means there are no submeshes to select; otherwise the result is always a valid
            // index.
            int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
            if (count <= 0) return -1;
            int idx = 0;
            if (uvPreview != null)
            {
                // Visible panel first; a pending index wins over a hidden panel's stale value; the
                // hidden panel is the last fallback before 0.
                if (uvPreview.isVisible && uvPreview.previewPanel != null)
                    idx = uvPreview.previewPanel.currentSubmeshIndex;
                else if (uvPreview.pendingSubmeshIndex >= 0)
                    idx = uvPreview.pendingSubmeshIndex;
                else if (uvPreview.previewPanel != null)
                    idx = uvPreview.previewPanel.currentSubmeshIndex;
            }
            // Clamped, since a stored index may be past the end after a model with fewer submeshes
            // loads.
            return Mathf.Clamp(idx, 0, count - 1);
        }
    }

    // Whether painting at `index` is blocked by the selection. Never blocked
    // while Auto Select is ON; otherwise every submesh but the selected one is.
    public bool IsIndexRestricted(int index)
    {
        if (autoSelect) return false;
        int just = SelectedIndex;
        // With no submeshes nothing is restricted.
        return just >= 0 && index != just;
    }

    // Selects `index` (clamped) through the UV preview's existing selection
    // path. No-op without a UV preview or for a model with no submeshes.
    public void Select(int index)
    {
        if (uvPreview == null) return;
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0) return;
        index = Mathf.Clamp(index, 0, count - 1);
        // Compared before SelectSubmesh, since SelectedIndex reads the UV preview's state, which
        // that call changes.
        bool changed = index != SelectedIndex;
        uvPreview.SelectSubmesh(index);
        NotifyIfChanged();          // listeners catch up immediately
        if (changed && statusBar != null && paintEngine != null)
            statusBar.SetStatus(paintEngine.GetSubmeshDisplayName(index) + " selected.");
    }

    void Update()
    {
        // Runs every frame so selections made directly in the UV preview still reach listeners.
        NotifyIfChanged();

        if (autoSelect)
        {
            AutoSelectFromPointer();
            return;
        }

        // With Auto Select off the latch is cleared, so turning it on mid-press can pick on that
        // same press.
        pressHandled = false;
    }

    // Fires OnSelectionChanged on ANY change of the resolved SelectedIndex,
    // including changes made elsewhere through the UV preview.
    private void NotifyIfChanged()
    {
        int just = SelectedIndex;
        if (just == lastNotifiedIndex) return;
        lastNotifiedIndex = just;
        // A drop to -1 updates the baseline but is not announced; listeners only receive valid
        // indices.
        if (just >= 0 && OnSelectionChanged != null) OnSelectionChanged(just);
    }

    // -------------------------------------------------------------------------
    // AUTO PICKER -- one pick per press (mouse or finger).
    // -------------------------------------------------------------------------

    private void AutoSelectFromPointer()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            // Leaving Painting clears the latch, so a press held across the state change picks
            // once Painting resumes.
            pressHandled = false;
            return;
        }
        if (!PointerInput.HasDevice()) return;
        // A release clears the latch, so the next press picks again.
        if (!PointerInput.IsPressed()) { pressHandled = false; return; }
        if (pressHandled) return;
        // Latched before the blocking checks, so a press that began on UI or camera navigation
        // never picks later in the same hold.
        pressHandled = true;

        if (inputBlocker != null && inputBlocker.ToolsDormant) return;
        if (PointerInput.NavModifierHeld()) return;
        if (orbitCamera != null)
        {
            // Camera navigation owns the press.
            if (orbitCamera.isRotating || orbitCamera.isRecentering
                                       || orbitCamera.paintSuppressedByNav) return;
        }
        Vector2 pos = PointerInput.Position();

        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) return;
        if (IsPointerOverUI(pos)) return;

        int chosen = ResolvePositional(pos);
        if (chosen < 0) return;

        // Hidden or locked submeshes are never auto-picked.
        if (submeshVisibility != null
            && (submeshVisibility.IsSubmeshHidden(chosen) || submeshVisibility.IsSubmeshLocked(chosen))) return;

        // Skipping the current selection avoids a redundant SelectSubmesh call and status message.
        if (chosen == SelectedIndex) return;
        Select(chosen);
    }

    // The submesh under a screen position: the engine's PaintRaycast plus the
    // visibility controller's hit-to-index resolution, or -1 for no hit.
    public int ResolvePositional(Vector2 screenPos)
    {
        if (paintEngine == null || submeshVisibility == null) return -1;
        UnityEngine.Camera cam = ViewCamera();
        if (cam == null) return -1;

        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hitInfo;
        bool hit = paintEngine.PaintRaycast(ray, float.PositiveInfinity,
                                            OrientationGizmo.PaintRaycastMask(), out hitInfo);
        return hit ? submeshVisibility.ResolveSubmeshIndex(hitInfo) : -1;
    }

    private UnityEngine.Camera ViewCamera()
    {
        if (orbitCamera != null)
        {
            // The orbit camera's own Camera wins; Camera.main is only the fallback, cached once
            // found.
            var c = orbitCamera.GetComponent<UnityEngine.Camera>();
            if (c != null) return c;
        }
        if (viewCamera == null) viewCamera = UnityEngine.Camera.main;
        return viewCamera;
    }

    // True when the pointer is over an element of the root UI document.
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;

        Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Pick returns any element, including containers, so an element spanning the screen counts
        // as UI.
        return panel.Pick(panelPoint) != null;
    }
}
