using XDPaint.Controllers;
using XDPaint.Utils;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Gate the paint loop while the user is interacting with the UI,
/// or while orbiting/zooming via RMB / MMB / Alt+LMB.
/// </summary>
public class PaintInputBlocker : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public SubmeshVisibilityController submeshVisibility;
    public HiddenLayerPaintGate hiddenLayerGate;

    public bool blockingSuppressed;

    // Ctrl-held layer pick; when off, LayerPickHeld never reports true.
    public bool layerPickEnabled = true;

    // Tools that own their own drag/click gestures: the paint input stands down while any
    // of them is active.
    public bool lineToolActive;
    public bool decalBrushActive;
    public bool fillToolActive;
    public bool regionFillToolActive;
    public bool selectionToolActive;
    public bool seedFillToolActive;
    public bool gemToolActive;
    public bool retopoToolActive;
    public bool paletteMatchActive;
    public bool lightMeshActive;     // light-mesh editor owns the LMB
    public bool photoMeshActive;     // PHOTO MESH swatch editor holds every stroke
    public bool photoMaterialActive; // PHOTO MATERIAL captured-point editor holds every stroke
    public bool hairBrushActive;
    public bool textPathActive;
    public bool ribbonPathActive;
    public bool vinePathActive;
    public bool spiderWebActive;
    public bool cablePipeActive;
    public bool dropletsActive;
    public bool pbrDecalActive;
    public bool skeletonToolActive;
    public bool mechaLineActive;
    public bool circleTrackActive;
    public bool pointerToolActive;
    public bool atomicWeldActive;
    public bool decimateBrushActive;
    public bool wireRevealActive;
    public bool meshSmoothActive;
    public bool scalpelActive;
    public bool flattenerActive;
    public bool cornersActive;
    public bool modelDecimateActive;
    public bool texturizeActive;
    public bool printSliceActive;
    public bool levelModelActive;
    public bool meshPenActive;
    public bool meshPatchActive;
    public bool meshInflateActive;
    public bool meshDragActive;
    public bool polyLineActive;
    public bool connectedSelectToolActive;
    public bool stampToolActive;
    public bool mirrorBrushActive;
    public bool multiverseBrushActive;
    public bool grooveFlowActive;
    public bool blurBrushActive;
    public bool glowBrushActive;
    public bool smudgeToolActive;
    public bool dodgeBurnActive;
    public bool streakToolActive;
    public bool sharpenBrushActive;
    public bool thinBrushActive;
    public bool dirtToolActive;
    public bool sandingToolActive;
    public bool faceViewToolActive;
    public bool smartDeleteActive;
    public bool snowToolActive;
    public bool sandstormToolActive;
    public bool terrainToolActive;
    public bool trimSheetActive;
    public bool strataToolActive;
    public bool leafOutlineActive;
    public bool craterToolActive;
    public bool planetToolActive;
    public bool ornamentToolActive;
    public bool polytoriaToolActive;
    public bool sprayToolActive;
    public bool airbrushToolActive;
    public bool meshGroupExportActive;
    public bool colorAdjustActive;
    public bool lassoToolActive;
    public bool eraserLassoActive;
    public bool ghostToolActive;
    public bool faceToolActive;        // standalone Face tool holds LMB over the model
    public bool focusMeshToolActive;   // standalone Focus Mesh tool holds LMB over the model
    public bool quickTextureActive;    // Quick Texture picker owns LMB-click
    public bool nanoBrushActive;       // Nano Brush owns LMB-click
    public bool focusToolGroupActive;  // merged Paint Focus tool: one flag if either half is active
    public bool selectionMenuBlocking;
    public bool hoverInfoActive;
    public bool onlineMaterialsActive;        // any online materials panel is open
    public bool onlineMaterialsBlocksTools;   // online materials tool consumes clicks
    public bool cs2WeaponsActive;             // CS2 Weapons mask-material panel owns LMB-click
    public bool referenceGizmoActive;         // Reference previews + drags the transform gizmo over the model
    public bool partGizmoActive;              // Part previews + drags the transform gizmo over the model
    public bool auspexPickActive;             // Auspex drag-marquee selection brush
    public bool measureRulerActive;           // Measure ruler draws/edits points with LMB over the model
    public bool dockLabelsOpen;               // editor pane open in the right dock

    /// <summary>
    /// Full gate: hover info, Quick Texture, Nano Brush and the Ctrl layer pick all count. The
    /// Except variants let each of those tools leave out only its own flag.
    /// </summary>
    public bool ToolsDormant { get { return ToolsDormantExceptLayerPick || LayerPickHeld; } }

    /// <summary>
    /// Dormant gate without the layer-pick term.
    /// </summary>
    public bool ToolsDormantExceptLayerPick { get { return ToolsDormantExceptHoverInfo || hoverInfoActive; } }

    /// <summary>
    /// Layer-pick gesture is held - Ctrl without Shift, Alt or Cmd.
    /// </summary>
    public bool LayerPickHeld
    {
        get
        {
            // Every tool listed here takes Ctrl for itself, so Ctrl must not switch into layer
            // pick while one of them is active.
            if (!layerPickEnabled) return false;
            // Tools that take Ctrl for themselves keep it.
            if (retopoToolActive || hairBrushActive || textPathActive || ribbonPathActive
                || vinePathActive || spiderWebActive || cablePipeActive || dropletsActive
                || pbrDecalActive || skeletonToolActive || mechaLineActive || circleTrackActive
                || pointerToolActive
                || lightMeshActive || photoMeshActive || photoMaterialActive
                || paletteMatchActive || nanoBrushActive || quickTextureActive
                || trimSheetActive) return false;
            Keyboard kb = Keyboard.current;
            if (kb == null) return false;
            // Only plain Ctrl counts; any Shift, Alt or Command modifier makes it a different
            // shortcut and not a layer pick.
            if (!kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed) return false;
            if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) return false;
            if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) return false;
            if (kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed) return false;
            return true;
        }
    }

    public bool ToolsDormantExceptHoverInfo
    {
        get
        {
            return DormantCommon || quickTextureActive || nanoBrushActive;
        }
    }

    /// <summary>
    /// Dormant gate without the Quick Texture term.
    /// </summary>
    public bool ToolsDormantExceptQuickTexture
    {
        get
        {
            return DormantCommon || hoverInfoActive || nanoBrushActive;
        }
    }

    /// <summary>
    /// Dormant gate without the Nano Brush term.
    /// </summary>
    public bool ToolsDormantExceptNanoBrush
    {
        get
        {
            return DormantCommon || hoverInfoActive || quickTextureActive;
        }
    }

    /// <summary>Shared gate body - every exclusion flag except hoverInfoActive / quickTextureActive / nanoBrushActive.</summary>
    public bool DormantCommon
    {
        get
        {
            // Every tool term here must also appear in the Update list below, or the bucket and
            // the default paint input will disagree on when to stand down.
            return blockingSuppressed
                || faceToolActive || focusMeshToolActive || focusToolGroupActive
                || meshGroupExportActive
                || colorAdjustActive
                || paletteMatchActive
                || lightMeshActive
                || photoMeshActive
                || photoMaterialActive
                || OnlineMaterialsBlocking
                || cs2WeaponsActive || referenceGizmoActive || partGizmoActive
                || auspexPickActive || measureRulerActive
                || dockLabelsOpen;
        }
    }

    /// <summary>
    /// Online-materials tools block only while a panel is open and its blocking toggle is set.
    /// </summary>
    public bool OnlineMaterialsBlocking
    {
        get { return onlineMaterialsActive && onlineMaterialsBlocksTools; }
    }

    UIDocument uiDocument;

    // Gate latched at stroke-begin so enable/disable and ownership flips don't
    // split a stroke into orphan PaintAction + partial commit.
    bool strokeInProgress;

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
    }

    void Update()
    {
        // While suppressed the InputController is left in whatever state it already has; nothing
        // here re-enables it.
        if (blockingSuppressed) return;
        if (InputController.Instance == null) return;

        // Hard-gate the input loop while orbit or recentre is in flight. Latch stroke off
        // so the next press starts a clean one.
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav))
        {
            // Navigation ends any latched stroke, so painting resumes only on a fresh press.
            strokeInProgress = false;
            if (InputController.Instance.enabled)
                InputController.Instance.enabled = false;
            return;
        }

        // Active touch contacts belong to the camera gestures.
        if (TouchPointer.HasDevice() && TouchPointer.ContactCount() > 0)
        {
            strokeInProgress = false;
            if (InputController.Instance.enabled)
                InputController.Instance.enabled = false;
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            // Outside painting the enabled state is left untouched; only the latch resets.
            strokeInProgress = false;
            return;
        }

        // This list covers more than DormantCommon: tools that run their own strokes are here but
        // not in that gate.
        if (lineToolActive || decalBrushActive || fillToolActive
            || regionFillToolActive
            || selectionToolActive || seedFillToolActive
            || grooveFlowActive
            || gemToolActive || retopoToolActive
            || atomicWeldActive || decimateBrushActive
            || wireRevealActive || meshSmoothActive || scalpelActive || flattenerActive
            || cornersActive || modelDecimateActive || texturizeActive
            || printSliceActive || levelModelActive || meshPenActive || meshPatchActive || meshInflateActive || meshDragActive
            || polyLineActive
            || hairBrushActive || textPathActive || ribbonPathActive
            || vinePathActive || spiderWebActive || cablePipeActive || dropletsActive
            || pbrDecalActive || skeletonToolActive || mechaLineActive || circleTrackActive || pointerToolActive
            || connectedSelectToolActive
            || stampToolActive || mirrorBrushActive || multiverseBrushActive
            || blurBrushActive || glowBrushActive || dodgeBurnActive
            || smudgeToolActive
            || sharpenBrushActive || thinBrushActive || streakToolActive
            || dirtToolActive || sandingToolActive || faceViewToolActive
            || smartDeleteActive || snowToolActive
            || sandstormToolActive || terrainToolActive
            || strataToolActive
            || leafOutlineActive || craterToolActive || planetToolActive
            || ornamentToolActive || polytoriaToolActive
            || trimSheetActive
            || sprayToolActive || airbrushToolActive
            || meshGroupExportActive
            || colorAdjustActive
            || paletteMatchActive
            || lightMeshActive || photoMeshActive || photoMaterialActive
            || OnlineMaterialsBlocking
            || cs2WeaponsActive || referenceGizmoActive || partGizmoActive
            || auspexPickActive || measureRulerActive
            || lassoToolActive
            || eraserLassoActive
            || ghostToolActive
            || faceToolActive
            || focusMeshToolActive
            || quickTextureActive
            || nanoBrushActive
            || focusToolGroupActive
            || hoverInfoActive
            || dockLabelsOpen
            || LayerPickHeld)
        {
            // These tools handle their own input; the default InputController gestures
            // stay off so they don't double-fire a paint stroke.
            strokeInProgress = false;
            if (InputController.Instance.enabled)
                InputController.Instance.enabled = false;
            return;
        }

        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();

        // Re-evaluate every frame until a stroke commits, so the item that owns the pointer
        // when the press lands wins.
        if (!PointerInput.IsPressed())
        {
            strokeInProgress = false;
            bool gate = IsPointerOverUI(pos);
            if (InputController.Instance.enabled == gate)
                InputController.Instance.enabled = !gate;
        }
        else if (!strokeInProgress)
        {
            bool overUI      = IsPointerOverUI(pos);
            // The hidden-part check only runs when the pointer is off the UI, and is tested with
            // the same camera the paint uses.
            bool overHidden  = !overUI
                && submeshVisibility != null
                && submeshVisibility.IsScreenPointBlocked(PaintCamera(), pos);
            bool overLearnMagic = orbitCamera != null
                && orbitCamera.IsInMagicArea(pos);
            // The hidden-layer gate may refuse painting.
            bool blocked = !overUI && !overHidden && !overLearnMagic
                && hiddenLayerGate != null && hiddenLayerGate.RefusePaint();
            InputController.Instance.enabled = !overUI && !overHidden && !overLearnMagic && !blocked;
            strokeInProgress = true;
        }
    }

    /// <summary>
    /// Camera the painting math was run against - the active OrbitCamera, falling back to
    /// Camera.main only when there is no rig.
    /// </summary>
    Camera PaintCamera()
    {
        // An OrbitCamera object with no Camera component also falls back to Camera.main.
        if (orbitCamera != null)
        {
            Camera oc = orbitCamera.GetComponent<Camera>();
            if (oc != null) return oc;
        }
        return Camera.main;
    }

    /// <summary>
    /// Pick the pointer against the UI document's panel.
    /// </summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
