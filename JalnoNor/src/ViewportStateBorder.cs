using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Thin UI frames around the viewport for live state. Three independent, nested frames:
///
/// 1. Tape mask: outermost frame while the tape is active, tinted with the tape color.
/// 2. Selection mask: frame while something is selected and the selection tool is off.
/// 3. Ghost: innermost frame while the ghost tool is active or meshes are marked or hidden.
///
/// Frames are absolute children of the SceneLayer; picking ignores clicks.
/// Visibility toggles with style.display (no per-frame allocation).
/// </summary>
public class ViewportStateBorder : MonoBehaviour
{
    /// <summary>Paint mask ref. The tape frame shows while it has tape.</summary>
    public PaintMask paintMask;

    public PaintMaskOverlay maskOverlay;
    public MeshGhoster ghoster;
    public GhostToolController ghostTool;
    public SelectionMask selectionMask;
    public SelectionTool selectionTool;
    public float borderWidth = 2f;

    public bool tapeFrameShown;
    public bool ghostFrameShown;
    public bool selectionFrameShown;

    public Color fallbackTapeColor = new Color(0.15f, 0.5f, 0.95f, 1f);
    public Color ghostColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    public Color selectionColor = new Color(0.45f, 0.95f, 0.5f, 1f);
    public bool enabledBorders = true;

    VisualElement host;
    VisualElement tapeBox;
    VisualElement ghostBox;
    VisualElement selectionBox;
    bool built;
    /// <summary>
    /// A transparent start value makes the first visible tint differ from it, so the tape ring is
    /// coloured on first show. A tint that is itself fully transparent black would never be
    /// applied.
    /// </summary>
    Color appliedTapeColor = new Color(0f, 0f, 0f, 0f);

    /// <summary>
    /// Locates the scene layer, finds missing references and creates the three frame elements.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        // With no document or scene layer, nothing is built and Update and Refresh stay no-ops
        // because built stays false.
        if (doc == null || doc.rootVisualElement == null) return;
        host = ViewportLayers.SceneLayer(doc.rootVisualElement);
        if (host == null) return;
        // The true argument makes the search include inactive objects, so references resolve even
        // while those tools are disabled.
        if (paintMask == null) paintMask = FindObjectOfType<PaintMask>(true);
        if (maskOverlay == null) maskOverlay = FindObjectOfType<PaintMaskOverlay>(true);
        if (ghoster == null) ghoster = FindObjectOfType<MeshGhoster>(true);
        if (ghostTool == null) ghostTool = FindObjectOfType<GhostToolController>(true);
        if (selectionMask == null) selectionMask = FindObjectOfType<SelectionMask>(true);
        if (selectionTool == null) selectionTool = FindObjectOfType<SelectionTool>(true);
        Build();
        Refresh();
    }

    void Build()
    {
        // Insets grow inward in steps of borderWidth: tape at the outer edge, selection one width
        // in, ghost two widths in. Each ring sits inside the previous one without overlap.
        tapeBox = MakeRing("viewport-tape-border", 0f);
        selectionBox = MakeRing("viewport-selection-border", borderWidth);
        ghostBox = MakeRing("viewport-ghost-border", borderWidth * 2f);
        // Added in order from outermost to innermost, so later, inner rings draw above earlier
        // ones.
        host.Add(tapeBox);
        host.Add(selectionBox);
        host.Add(ghostBox);
        // The tape ring gets no colour here; Refresh sets it from the current tint when the ring
        // first shows.
        SetRingColor(ghostBox, ghostColor);
        SetRingColor(selectionBox, selectionColor);
        built = true;
    }

    VisualElement MakeRing(string name, float inset)
    {
        // Picking is ignored so the frames never block viewport input. Every ring starts hidden.
        return new VisualElement
        {
            name = name,
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                left = inset,
                top = inset,
                right = inset,
                bottom = inset,
                backgroundColor = Color.clear,
                borderTopWidth = borderWidth,
                borderBottomWidth = borderWidth,
                borderLeftWidth = borderWidth,
                borderRightWidth = borderWidth,
                display = DisplayStyle.None
            }
        };
    }

    static void SetRingColor(VisualElement v, Color c)
    {
        v.style.borderTopColor = c;
        v.style.borderBottomColor = c;
        v.style.borderLeftColor = c;
        v.style.borderRightColor = c;
    }

    /// <summary>Frame shows whenever the paint mask has tape.</summary>
    public bool WantTapeFrame()
    {
        return paintMask != null && paintMask.hasTape;
    }

    /// <summary>
    /// Ghost tool active, or the ghoster has marked or hidden meshes.
    /// </summary>
    public bool WantGhostFrame()
    {
        if (ghostTool != null && ghostTool.ghostActive) return true;
        return ghoster != null && (ghoster.HasMarks || ghoster.HasHidden);
    }

    /// <summary>
    /// Selection exists and the selection tool is off. Suppressed while the selection
    /// tool is active.
    /// </summary>
    public bool WantSelectionFrame()
    {
        if (selectionMask == null || !selectionMask.HasSelection) return false;
        // A selection frame would duplicate the selection tool's own feedback, so it hides while
        // that tool is active.
        if (selectionTool != null && selectionTool.toolActive) return false;
        return true;
    }

    /// <summary>Active tape tint from the mask overlay; else fallback.</summary>
    public Color CurrentTapeColor()
    {
        if (maskOverlay == null) return fallbackTapeColor;
        // The tint comes from the overlay whenever one exists; fallbackTapeColor is used only when
        // no overlay is found.
        return maskOverlay.CurrentTapeColor();
    }

    void Update()
    {
        // Polls every frame, since the tools raise no events here; Refresh writes styles only when
        // a state changes.
        if (!built) return;
        Refresh();
    }

    /// <summary>Recomputes visibility and tape tint. Cheap; safe to call from anywhere.</summary>
    public void Refresh()
    {
        if (!built) return;

        // enabledBorders off hides all three frames on the next Refresh, without removing the
        // elements.
        bool wantTape = enabledBorders && WantTapeFrame();
        bool wantGhost = enabledBorders && WantGhostFrame();
        bool wantSelection = enabledBorders && WantSelectionFrame();

        if (wantSelection != selectionFrameShown)
        {
            selectionFrameShown = wantSelection;
            selectionBox.style.display = wantSelection ? DisplayStyle.Flex : DisplayStyle.None;
            // The selection ring is recoloured from the tool tint only when it becomes visible, so
            // it replaces the initial selectionColor. A tint change while the ring is shown is not
            // picked up.
            if (wantSelection) SetRingColor(selectionBox, ToolGroupTints.Get().paintLine);
        }

        if (wantTape != tapeFrameShown)
        {
            tapeFrameShown = wantTape;
            tapeBox.style.display = wantTape ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (wantGhost != ghostFrameShown)
        {
            ghostFrameShown = wantGhost;
            ghostBox.style.display = wantGhost ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // The tint is checked every frame while the tape frame shows, so colour changes apply
        // without toggling the frame. It is written only when it differs.
        if (wantTape)
        {
            var tint = CurrentTapeColor();
            if (tint != appliedTapeColor)
            {
                appliedTapeColor = tint;
                SetRingColor(tapeBox, tint);
            }
        }
    }
}
