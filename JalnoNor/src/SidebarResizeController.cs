using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Makes the right-hand sidebars resizable.
///
/// Grip elements are created on demand and live inside the sidebars.
/// Persisted sidebar width is stored in UserPreferences.
///
/// One controller handles all known sidebars. Each gets its own grip.
/// </summary>
public class SidebarResizeController : MonoBehaviour {
    public UIDocument uiDocument;

    [Tooltip("Names of the VisualElements to make resizable. Each gets a grip on its left edge.")]
    public string[] sidebarNames = {
        "sidebar",
        "meshes-sidebar",
        "lighting-sidebar",
        "settings-sidebar",
        "ideal-texel-help-sidebar",
        "terrain-options-sidebar",
        "snow-options-sidebar",
        "simplify-options-sidebar",
        "crater-options-sidebar",
        "planet-options-sidebar",
        "texturize-options-sidebar",
        "ornament-options-sidebar",
        "printslice-options-sidebar",
        "polytoria-options-sidebar",
        "auspex-options-sidebar",
        "photomesh-options-sidebar",
        "cablepipe-options-sidebar",
        "library-sidebar",
    };

    /// <summary>
    /// defaultWidth is used only when no width has been saved.
    /// </summary>
    public float defaultWidth = 264f;
    public float minWidth     = 200f;
    /// <summary>
    /// Example: body 1000 leaves a maximum of 620; with a body narrower than 580 the maximum falls
    /// to minWidth.
    /// </summary>
    public float minViewportReserve = 380f;  // sidebar cannot grow past bodyWidth - reserve
    public float currentWidth;

    public float gripWidth    = 8f;   // px hit zone on the sidebar's left edge

    private readonly List<VisualElement> panels = new List<VisualElement>();
    private readonly List<VisualElement> grips = new List<VisualElement>();
    private bool resizing;
    private Vector2 grabStart;
    private float grabWidth;

    public void Initialize(UIDocument doc) {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;

        // One width is shared by every sidebar, so resizing one resizes them all.
        currentWidth = UserPreferences.GetSidebarWidth(defaultWidth);

        panels.Clear();
        grips.Clear();
        foreach (var name in sidebarNames) {
            var sb = root.Q<VisualElement>(name);
            // Names missing from the current UXML are skipped without a warning.
            if (sb == null) continue;
            panels.Add(sb);

            // Grip element on the sidebar's left edge.
            var grip = new VisualElement();
            grip.name = name + "-resize";
            grip.AddToClassList("sidebar-resize");
            grip.tooltip = "Drag to resize width";
            grip.style.width = gripWidth;
            grip.RegisterCallback<PointerDownEvent>(OnGripDown);
            grip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            grip.RegisterCallback<PointerUpEvent>(OnGripUp);
            // Added as the last child, so the grip draws above the sidebar's other content.
            sb.Add(grip);
            grips.Add(grip);
        }

        ApplyWidth();
    }

    public void ApplyWidth() {
        ClampWidth();
        foreach (var sb in panels) sb.style.width = currentWidth;
    }

    /// <summary>
    /// Keeps the sidebar width inside [minWidth, whatever still leaves the viewport at least
    /// minViewportReserve on its own]. Reads the live body width every time it runs.
    /// </summary>
    public void ClampWidth() {
        float bodyWidth = BodyWidth();
        // Max keeps the upper bound at or above minWidth, so Clamp never gets an inverted range.
        float maxWidth = Mathf.Max(minWidth, bodyWidth - minViewportReserve);
        currentWidth = Mathf.Clamp(currentWidth, minWidth, maxWidth);
    }

    private float BodyWidth() {
        if (panels.Count > 0 && panels[0].parent != null) {
            float w = panels[0].parent.resolvedStyle.width;
            // Widths at or below 1 px mean layout has not resolved yet.
            if (w > 1f) return w;
        }
        if (uiDocument != null && uiDocument.rootVisualElement != null) {
            float w = uiDocument.rootVisualElement.resolvedStyle.width;
            if (w > 1f) return w;
        }
        return 1000f;    // window not laid out yet - generous guess, gets corrected on the next layout pass
    }

    private void OnGripDown(PointerDownEvent evt) {
        // Only the primary button starts a drag.
        if (evt.button != 0) return;
        resizing   = true;
        grabStart  = evt.position;
        grabWidth  = currentWidth;
        // Capture on the GRIP (currentTarget), not evt.target: the pointer may land on a
        // child inside the grip, and capturing that child while the move/up handlers check
        // HasPointerCapture on the grip would silently break the drag.
        PointerCaptureHelper.CapturePointer((VisualElement)evt.currentTarget, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripMove(PointerMoveEvent evt) {
        var grip = (VisualElement)evt.currentTarget;
        if (!resizing || !PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId)) return;
        Vector2 delta = (Vector2)evt.position - grabStart;
        // The grip sits on the left edge, so dragging left (negative delta) widens. Example: start
        // 264, move -50 px, width 314.
        currentWidth  = grabWidth - delta.x;
        ApplyWidth();
        evt.StopPropagation();
    }

    private void OnGripUp(PointerUpEvent evt) {
        // Up events without an active drag are ignored, so a plain click never saves.
        if (!resizing) return;
        resizing = false;
        var grip = (VisualElement)evt.currentTarget;
        if (PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId)) {
            PointerCaptureHelper.ReleasePointer(grip, evt.pointerId);
        }
        // Saved only on release, not on every move.
        UserPreferences.SaveSidebarWidth(currentWidth);
        evt.StopPropagation();
    }
}
