/*
 * Switches the tools panel from one editing tool to another and keeps the tool controllers, the
 * dock and listeners in step. Most Select methods clear eyedropper mode, turn off the brush-style,
 * fill and selection helpers, set the decal manager's brush mode, then pass a tool id to
 * SyncSegmented. SyncSegmented raises switchDepth around SyncSegmentedBody, which records
 * currentTool, turns the old controller off and the new one on through SetToolController, moves
 * the dock highlight and fires OnToolChanged. Undo and redo give a fixed chain of histories first
 * claim before the paint engine steps. Icon helpers load textures from Resources, with lazily made
 * blank fallbacks, and place them on buttons as glyph children.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;

public partial class ToolsPanel : MonoBehaviour
{
    /// <summary>
    /// Turns off every other tool, keeps the decal manager in brush mode and routes strokes through
    /// the paint engine's Brush tool. The bump controller itself is switched on later, by
    /// SetToolController(ToolBump, true) inside SyncSegmented. ExitLightingIfActive runs first, so
    /// lighting controls are gone before any tool changes state.
    /// </summary>
    public void SelectBump()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        // Only SelectBump and SelectEdgeNormal pass true here; Ghosting, Light, Focus and
        // Diagnostic pass false.
        if (decalManager != null) decalManager.SetBrushMode(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        // Only Bump and Edge Normal set the paint engine tool, so their strokes use the plain
        // brush path.
        if (paintEngine != null) paintEngine.SetTool(PaintTool.Brush);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolBump);
    }

    /// <summary>
    /// Runs the same sequence as SelectBump and differs only in the id passed to SyncSegmented, so
    /// a change to the list of disabled tools must be made in both.
    /// </summary>
    public void SelectEdgeNormal()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (paintEngine != null) paintEngine.SetTool(PaintTool.Brush);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolEdgeNormal);
    }

    /// <summary>
    /// Leaves brush mode off and, unlike the other Select methods, turns its own tool on directly
    /// rather than through SetToolController.
    /// </summary>
    public void SelectGhosting()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        // SetToolController has no ToolGhost case, so this is the only place the ghost tool is
        // switched on; SyncSegmented will not touch it.
        if (ghostTool != null) ghostTool.SetActive(true);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolGhost);
    }

    /// <summary>
    /// Does not call ExitLightingIfActive, because it may be about to enter lighting. If there is
    /// no mode controller, or CanActivateLighting returns false, it falls back to SelectBrush so
    /// some tool is still selected. The seed fill, gem and connected-select tools are turned off
    /// here only on the lighting path; on the fallback they are left as SelectBrush sets them.
    /// </summary>
    public void SelectLight()
    {
        eyedropperActive = false;
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);

        // Lighting controls are activated before SyncSegmented, so OnToolChanged listeners already
        // see lighting on.
        if (modeController != null && modeController.CanActivateLighting())
        {
            modeController.ActivateLightingControls();
            if (seedFillTool != null) seedFillTool.SetActive(false);
            if (gemTool != null) gemTool.SetActive(false);
            if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
            SyncSegmented(ToolLight);
            return;
        }

        SelectBrush();
    }

    /// <summary>
    /// Clears the other tools with brush mode off; the focus toolbar itself comes on through
    /// SetToolController(ToolFocus) when SyncSegmented runs.
    /// </summary>
    public void SelectFocus()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolFocus);
    }

    /// <summary>
    /// Clears the other tools with brush mode off; the diagnostic controller is switched on by
    /// SetToolController(ToolDiagnostic) inside SyncSegmented.
    /// </summary>
    public void SelectDiagnostic()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        SyncSegmented(ToolDiagnostic);
    }

    /// <summary>
    /// Compares the id last chosen, not the dock slot. If CurrentTool is ToolDiagnostic the brush
    /// is selected; any other id, special tools included, selects Diagnostic.
    /// </summary>
    public void ToggleDiagnostic()
    {
        if (CurrentTool == ToolDiagnostic)
            SelectBrush();
        else
            SelectDiagnostic();
    }

    /// <summary>
    /// Each of the paint mask, ghost tool and mesh orientation gets first claim in that order; the
    /// first whose TryUndo returns true ends the call and nothing else steps. Only when none claims
    /// it do the transparency and opacity histories step back and the paint engine undo.
    /// </summary>
    public void OnUndo()
    {
        if (paintMask != null && paintMask.TryUndo())
            return;
        if (ghostTool != null && ghostTool.TryUndo())
            return;
        if (meshOrientation != null && meshOrientation.TryUndo())
            return;
        // Both side histories step before paintEngine.Undo, so their state is already rolled back
        // when the paint engine undoes its step.
        if (transparencyHistory != null) transparencyHistory.StepUndoWithPaint();
        if (opacityHistory != null) opacityHistory.StepUndoWithPaint();
        if (paintEngine != null) paintEngine.Undo();
    }

    /// <summary>
    /// Checks the same three claimants in the same order as OnUndo. In the fallback the paint
    /// engine redoes first and the transparency and opacity histories step after it, the reverse of
    /// OnUndo's order for those three.
    /// </summary>
    public void OnRedo()
    {
        if (paintMask != null && paintMask.TryRedo())
            return;
        if (ghostTool != null && ghostTool.TryRedo())
            return;
        if (meshOrientation != null && meshOrientation.TryRedo())
            return;
        if (paintEngine != null) paintEngine.Redo();
        if (transparencyHistory != null) transparencyHistory.StepRedoWithPaint();
        if (opacityHistory != null) opacityHistory.StepRedoWithPaint();
    }

    void HandleBrushColorChanged(Color color)
    {
    }

    /// <summary>
    /// This and the three getters below return null when toolSeg is null, so callers must check the
    /// result before use.
    /// </summary>
    public VisualElement GetToolIcon(string toolValue)
    {
        return toolSeg == null ? null : toolSeg.GetOptionIcon(toolValue);
    }

    public VisualElement GetToolButton(string toolValue)
    {
        return toolSeg == null ? null : toolSeg.GetOptionButton(toolValue);
    }

    public VisualElement GetToolDockContainer()
    {
        return toolSeg == null ? null : toolSeg.Root;
    }

    public Texture2D GetToolIconTexture(string toolValue)
    {
        return toolSeg == null ? null : toolSeg.GetOptionTexture(toolValue);
    }

    /// <summary>
    /// Smudge, Sharpen, Thin and Streak share the Blur slot in the dock. For example
    /// DockValueFor(ToolSharpen) returns ToolBlur, while ToolBump or any id not listed comes back
    /// unchanged.
    /// </summary>
    public static string DockValueFor(string toolValue)
    {
        if (toolValue == ToolSmudge || toolValue == ToolSharpen ||
            toolValue == ToolThin || toolValue == ToolStreak)
            return ToolBlur;
        return toolValue;
    }

    /// <summary>
    /// True while SyncSegmented is running, so code reached from SetToolController or an
    /// OnToolChanged handler during a switch sees true.
    /// </summary>
    public bool SwitchingTools { get { return switchDepth > 0; } }

    /// <summary>
    /// A counter rather than a flag, so if a handler selects another tool during a switch the value
    /// stays above zero until the outermost call returns. The finally block restores the count even
    /// if a controller or listener throws.
    /// </summary>
    void SyncSegmented(string value)
    {
        switchDepth++;
        try
        {
            SyncSegmentedBody(value);
        }
        finally
        {
            switchDepth--;
        }
    }

    /// <summary>
    /// Starts at ToolBrush. SetToolController has no ToolBrush case, so the first switch away from
    /// it turns nothing off.
    /// </summary>
    string currentTool = ToolBrush;
    static readonly Color ghostHiddenCyan = new Color(0f, 1f, 1f, 1f);

    /// <summary>
    /// The id last chosen, special tools included; the dock shows its slot (see DockValueFor).
    /// </summary>
    public string CurrentTool { get { return currentTool; } }

    /// <summary>
    /// True for the pointer and the tools that place objects it can pick (decals, tracks, vines,
    /// text paths, hair lines), where a right tap is not an eyedropper.
    /// </summary>
    public bool ObjectToolActive()
    {
        return currentTool == ToolPointer || currentTool == ToolPbrDecal || currentTool == ToolCircleTrack
            || currentTool == ToolVinePath || currentTool == ToolTextPath || currentTool == ToolHairBrush;
    }

    void SyncSegmentedBody(string value)
    {
        // The previous tool's controller goes off first (inside the switch, so it does not fall
        // back to the brush), then the chosen one goes on with its option bar.
        string previous = currentTool;
        // currentTool is updated before any controller is toggled, so code they call already reads
        // the new CurrentTool.
        currentTool = value;
        // Reselecting the same tool skips the off call, so its controller only receives
        // SetActive(true) again instead of being torn down and rebuilt.
        if (previous != value) SetToolController(previous, false);
        SetToolController(value, true);
        // Rectangle, Lasso and Poly Select turn the selection tool on themselves; any other tool
        // turns it off, so it stops holding the left button.
        if (selectionTool != null && !IsSelectionTool(value)) selectionTool.SetActive(false);
        // The dock gets the slot value while currentTool keeps the exact id; choosing Smudge
        // highlights Blur but CurrentTool stays ToolSmudge.
        if (toolSeg != null) toolSeg.SetValue(DockValueFor(value));
        // Sets the photo mesh tool straight from the new id: on for ToolPhotoMesh, off for every
        // other tool.
        if (photoMeshTool != null) photoMeshTool.SetActive(value == ToolPhotoMesh);
        // Fires last, after controllers, the selection tool and the dock are updated, and still
        // inside the raised switchDepth.
        if (OnToolChanged != null) OnToolChanged(value);
    }

    /// <summary>
    /// Turns the controller behind a tool id on or off; its SetActive shows or hides its option
    /// bar. Ids whose Select method sets their own tool, or whose bar follows OnToolChanged
    /// (wear, palette match, ideal texels, auspex, measure, notes), are not listed.
    /// </summary>
    void SetToolController(string tool, bool on)
    {
        // Ids with no case, such as ToolBrush or ToolGhost, fall through and change nothing. Every
        // listed case skips its controller when that reference is null.
        switch (tool)
        {
            case ToolQuickTexture: if (quickTexture != null) quickTexture.SetActive(on); break;
            case ToolNanoBanana: if (nanoBrush != null) nanoBrush.SetActive(on); break;
            case ToolSand: if (sandTool != null) sandTool.SetActive(on); break;
            case ToolSnow: if (snowTool != null) snowTool.SetActive(on); break;
            case ToolSandstorm: if (sandstormTool != null) sandstormTool.SetActive(on); break;
            case ToolSmartDelete: if (smartDeleteTool != null) smartDeleteTool.SetActive(on); break;
            case ToolFaceView: if (faceViewTool != null) faceViewTool.SetActive(on); break;
            case ToolSpray: if (sprayTool != null) sprayTool.SetActive(on); break;
            case ToolAirbrush: if (airbrushTool != null) airbrushTool.SetActive(on); break;
            case ToolBump: if (bumpTool != null) bumpTool.SetActive(on); break;
            case ToolEdgeNormal: if (edgeNormalTool != null) edgeNormalTool.SetActive(on); break;
            case ToolFocus: if (focusToolbar != null) focusToolbar.SetActive(on); break;
            case ToolDiagnostic: if (diagnosticTool != null) diagnosticTool.SetActive(on); break;
            case ToolGuides: if (guidesTool != null) guidesTool.SetActive(on); break;
            case ToolRetopo: if (retopoTool != null) retopoTool.SetActive(on); break;
            case ToolAtomicWeld: if (atomicWeldTool != null) atomicWeldTool.SetActive(on); break;
            case ToolDecimate: if (decimateTool != null) decimateTool.SetActive(on); break;
            case ToolSmoothMesh: if (meshSmoothTool != null) meshSmoothTool.SetActive(on); break;
            case ToolScalpel: if (scalpelTool != null) scalpelTool.SetActive(on); break;
            case ToolFlattener: if (flattenerTool != null) flattenerTool.SetActive(on); break;
            case ToolCorners: if (cornersTool != null) cornersTool.SetActive(on); break;
            case ToolModelDecimate: if (modelDecimateTool != null) modelDecimateTool.SetActive(on); break;
            case ToolTexturize: if (texturizeTool != null) texturizeTool.SetActive(on); break;
            case ToolPrintSlice: if (printSliceTool != null) printSliceTool.SetActive(on); break;
            case ToolLevelModel: if (levelModelTool != null) levelModelTool.SetActive(on); break;
            // The move-parts gizmo is the one case toggled through SetToolActive instead of
            // SetActive.
            case ToolMoveParts: if (partGizmo != null) partGizmo.SetToolActive(on); break;
            case ToolMeshPen: if (meshPenTool != null) meshPenTool.SetActive(on); break;
            case ToolMeshPatch: if (meshPatchTool != null) meshPatchTool.SetActive(on); break;
            case ToolBuildUp: if (meshInflateTool != null) meshInflateTool.SetActive(on); break;
            case ToolMeshDrag: if (meshDragTool != null) meshDragTool.SetActive(on); break;
            case ToolPolyLine: if (polyLineTool != null) polyLineTool.SetActive(on); break;
            case ToolWireReveal: if (wireRevealTool != null) wireRevealTool.SetActive(on); break;
            case ToolUVSeamMark: if (uvSeamMarkTool != null) uvSeamMarkTool.SetActive(on); break;
            case ToolLightMesh: if (lightMeshTool != null) lightMeshTool.SetActive(on); break;
            case ToolTerrain: if (terrainTool != null) terrainTool.SetActive(on); break;
            case ToolStrata: if (strataTool != null) strataTool.SetActive(on); break;
            case ToolCrater: if (craterTool != null) craterTool.SetActive(on); break;
            case ToolPlanet: if (planetTool != null) planetTool.SetActive(on); break;
            case ToolOrnament: if (ornamentTool != null) ornamentTool.SetActive(on); break;
            case ToolPolytoria: if (polytoriaTool != null) polytoriaTool.SetActive(on); break;
            case ToolPhotoMesh: if (photoMeshTool != null) photoMeshTool.SetActive(on); break;
            case ToolPhotoMaterial: if (photoMaterialTool != null) photoMaterialTool.SetActive(on); break;
            case ToolTrimSheet: if (trimSheetTool != null) trimSheetTool.SetActive(on); break;
            case ToolHairBrush: if (hairBrushTool != null) hairBrushTool.SetActive(on); break;
            case ToolTextPath: if (textPathTool != null) textPathTool.SetActive(on); break;
            case ToolRibbonPath: if (ribbonPathTool != null) ribbonPathTool.SetActive(on); break;
            case ToolVinePath: if (vinePathTool != null) vinePathTool.SetActive(on); break;
            case ToolSpiderWeb: if (spiderWebTool != null) spiderWebTool.SetActive(on); break;
            case ToolCablePipe: if (cablePipeTool != null) cablePipeTool.SetActive(on); break;
            case ToolDroplets: if (dropletTool != null) dropletTool.SetActive(on); break;
            case ToolPbrDecal: if (pbrDecalTool != null) pbrDecalTool.SetActive(on); break;
            case ToolSkeleton: if (skeletonTool != null) skeletonTool.SetActive(on); break;
            case ToolMechaLine: if (mechaLineTool != null) mechaLineTool.SetActive(on); break;
            case ToolCircleTrack: if (circleTrackTool != null) circleTrackTool.SetActive(on); break;
            case ToolPointer: if (surfacePointerTool != null) surfacePointerTool.SetActive(on); break;
        }
    }

    // The first commit names no group colours or dock sections beyond the separators.
    void ApplyGroupTints() { }
    void ArrangeDockSections(VisualElement root) { }

    /// <summary>
    /// Loads from an Icons folder under Resources, and returns null when no texture has that name.
    /// </summary>
    static Texture2D Icon(string name) { return Resources.Load<Texture2D>("Icons/" + name); }

    /// <summary>
    /// The fallback is passed by ref so each caller's static field holds one blank 32 by 32 RGBA32
    /// texture, made on the first miss and returned on every later miss. For example, if "gem" is
    /// absent, the first GemIcon call creates gemIconFallback and later calls return that same
    /// object. A found texture is returned without creating a fallback.
    /// </summary>
    static Texture2D IconOr(string name, ref Texture2D fallback)
    {
        Texture2D tex = Icon(name);
        if (tex != null) return tex;
        if (fallback == null) fallback = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        return fallback;
    }

    /// <summary>
    /// Each icon keeps its own fallback field, so a missing icon never shares a texture object with
    /// another one.
    /// </summary>
    static Texture2D GemIcon() { return IconOr("gem", ref gemIconFallback); }
    static Texture2D GlowIcon() { return IconOr("glow", ref glowIconFallback); }
    static Texture2D DodgeBurnIcon() { return IconOr("dodgeburn", ref dodgeBurnIconFallback); }
    static Texture2D DirtIcon() { return IconOr("dirt", ref dirtIconFallback); }
    static Texture2D SandIcon() { return IconOr("sand", ref sandIconFallback); }
    static Texture2D FaceViewIcon() { return IconOr("faceview", ref faceViewIconFallback); }
    static Texture2D WearIcon() { return IconOr("wear", ref wearIconFallback); }
    static Texture2D EdgeNormalIcon() { return IconOr("edgenormal", ref edgeNormalIconFallback); }
    static Texture2D BumpIcon() { return IconOr("bump", ref bumpIconFallback); }
    static Texture2D Airbrush2Icon() { return IconOr("airbrush2", ref airbrush2IconFallback); }

    /// <summary>
    /// Resolves the name through Icon; if the texture is missing the other overload returns early
    /// and the button keeps its text.
    /// </summary>
    void SetButtonIcon(Button btn, string iconName) { SetButtonIcon(btn, Icon(iconName)); }

    /// <summary>
    /// Clears the button text and adds a new child that shows the texture; each call adds another
    /// child, so calling it twice on one button leaves two glyphs.
    /// </summary>
    void SetButtonIcon(Button btn, Texture2D tex)
    {
        if (btn == null || tex == null) return;
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        // The btn-glyph class lets a stylesheet size and place the image.
        glyph.AddToClassList("btn-glyph");
        // Ignoring picking lets pointer events pass through the glyph to the button, so clicks on
        // the icon still press it.
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }
}
