/*
 * Switches which painting or modelling tool the panel has active, and keeps the segmented tool
 * control and a few icons in step with that choice. A tool string goes through SelectTool or
 * HandleToolChanged, which route it to a matching Select method. Most of those methods turn off
 * every optional tool component the panel holds, clear the eyedropper and leave lighting mode.
 * They then turn on what the chosen tool needs and finish with SyncSegmented. The same file hides
 * or shows the AI tool cell, moves dock-window buttons into the segmented control, tints the ghost
 * icon, and unsubscribes from events when the panel is destroyed.
 */
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using UnityEngine.UIElements;
using TMPro;

public partial class ToolsPanel : MonoBehaviour
{
    /// <summary>
    /// Stores the flag and shows or hides both the separator and the AI brush cell. Hiding them
    /// while NanoBanana is the current tool falls back to the brush, so the selected tool is not
    /// one whose cell was just hidden. For example, calling it with false while NanoBanana is
    /// selected ends in SelectBrush and syncs the control to ToolBrush. Calling it with true only
    /// shows the elements and keeps the current tool.
    /// </summary>
    public void SetAiToolsVisible(bool value)
    {
        aiToolsVisible = value;
        DisplayElement(aiSeparator, value);
        DisplayElement(aiBrushCell, value);
        // The fallback runs only when hiding. Hiding while any other tool is active leaves that
        // tool selected.
        if (!value && CurrentTool == ToolNanoBanana)
        {
            SelectBrush();
        }
    }

    /// <summary>
    /// A null element is ignored, so callers can pass elements that a query may not have found.
    /// DisplayStyle.None takes the element out of the layout entirely, so its space collapses
    /// rather than staying as an empty gap.
    /// </summary>
    private static void DisplayElement(VisualElement el, bool shown)
    {
        if (el == null) return;
        el.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Finds a button by name under root and restyles it as an extra segment. It then places the
    /// button right after the option button registered for afterToolValue. If toolSeg, root or the
    /// named button is missing, the method returns quietly and nothing changes.
    /// </summary>
    private void InsertDockWindowButtonAfterTool(VisualElement root, string buttonName, string afterToolValue)
    {
        if (toolSeg == null || root == null) return;
        var button = root.Q<Button>(buttonName);
        if (button == null) return;
        // The icon-button class is removed before the segment classes are added, so the button
        // picks up the segmented control's look instead of mixing both styles.
        button.RemoveFromClassList("tool-icon-btn");
        button.AddToClassList("seg-btn");
        button.AddToClassList("seg-extra");
        // The option button is looked up by its tool value at call time. This only places the
        // button as intended once that option already exists in toolSeg.
        toolSeg.InsertExtraAfter(toolSeg.GetOptionButton(afterToolValue), button, false);
    }

    /// <summary>
    /// Works like InsertDockWindowButtonAfterTool but adds the button at the end of the segmented
    /// control. separatorBefore is passed straight through to AppendExtra.
    /// </summary>
    private void AppendDockWindowButton(VisualElement root, string buttonName, bool separatorBefore)
    {
        if (toolSeg == null || root == null) return;
        var button = root.Q<Button>(buttonName);
        if (button == null) return;
        button.RemoveFromClassList("tool-icon-btn");
        button.AddToClassList("seg-btn");
        button.AddToClassList("seg-extra");
        // Buttons appended in several calls end up in the order of those calls.
        toolSeg.AppendExtra(button, separatorBefore);
    }

    /// <summary>
    /// Detaches the two handlers this panel registered, so the paint engine and ghoster stop
    /// calling into a destroyed panel. Each reference is checked for null on its own, so a missing
    /// one does not stop the other from being detached.
    /// </summary>
    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged -= HandleBrushColorChanged;
        }
        if (ghoster != null) ghoster.OnHiddenChanged -= UpdateGhostIconTint;
    }

    /// <summary>
    /// Runs on the ghoster's OnHiddenChanged event, so the icon follows the hidden state without
    /// polling.
    /// </summary>
    void UpdateGhostIconTint()
    {
        // With no ghost icon there is nothing to tint. The ghoster state is then not read at all.
        if (ghostIcon == null) return;
        // A steady cyan tint while something is hidden; the default tint otherwise.
        if (ghoster != null && ghoster.HasHidden) ghostIcon.style.unityBackgroundImageTintColor = ghostHiddenCyan;
        else ghostIcon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
    }

    /// <summary>
    /// Public entry point that runs the same dispatch as HandleToolChanged, so outside code gets
    /// the same component switching and control sync as a tool change.
    /// </summary>
    public void SelectTool(string value)
    {
        HandleToolChanged(value);
    }

    /// <summary>
    /// Maps a tool string to its Select method. A value that matches no case does nothing: no
    /// component is switched and SyncSegmented is not called, so the control keeps its previous
    /// highlight.
    /// </summary>
    private void HandleToolChanged(string value)
    {
        switch (value)
        {
            case ToolBrush:
                // The brush case also turns decal brush mode on and sets the paint engine to
                // PaintTool.Brush, unlike the generic family selectors further down.
                SelectBrush();
                break;
            case ToolText:
                SelectText();
                break;
            case ToolBucket:
                SelectBucket();
                break;
            case ToolEraser:
                SelectEraser();
                break;
            case ToolEyedropper:
                SelectEyedropper();
                break;
            case ToolLine:
                SelectLine();
                break;
            case ToolRegionFill:
                SelectRegionFill();
                break;
            // The four shape-brush cases share one selector and differ only in the
            // RegionFillController.ShapeMode they pass, such as Lasso here and Rectangle for
            // ToolBrushRect.
            case ToolBrushLasso:
                SelectShapeBrush(RegionFillController.ShapeMode.Lasso);
                break;
            case ToolBrushPoly:
                SelectShapeBrush(RegionFillController.ShapeMode.Polygon);
                break;
            case ToolBrushCircle:
                SelectShapeBrush(RegionFillController.ShapeMode.Circle);
                break;
            case ToolBrushRect:
                SelectShapeBrush(RegionFillController.ShapeMode.Rectangle);
                break;
            case ToolSelection:
                SelectSelection();
                break;
            case ToolSelectionLasso:
                SelectLassoSelection();
                break;
            case ToolSelectionPoly:
                SelectPolySelection();
                break;
            case ToolSeedFill:
                SelectSeedFill();
                break;
            case ToolGem:
                SelectGem();
                break;
            case ToolConnectedSelect:
                SelectConnectedSelect();
                break;
            case ToolStamp:
                SelectStamp();
                break;
            case ToolQuickTexture:
                SelectQuickTexture();
                break;
            case ToolMirror:
                SelectMirror();
                break;
            case ToolMultiverse:
                SelectMultiverse();
                break;
            case ToolBlur:
                SelectBlur();
                break;
            case ToolDodgeBurn:
                SelectDodgeBurn();
                break;
            case ToolGlow:
                SelectGlow();
                break;
            case ToolSmudge:
                SelectSmudge();
                break;
            case ToolSharpen:
                SelectSharpen();
                break;
            case ToolThin:
                SelectThin();
                break;
            case ToolStreak:
                SelectStreak();
                break;
            case ToolDirt:
                SelectDirt();
                break;
            case ToolSnow:
                SelectSnow();
                break;
            case ToolSandstorm:
                SelectSandstorm();
                break;
            case ToolSand:
                SelectSand();
                break;
            case ToolFaceView:
                SelectFaceView();
                break;
            case ToolSmartDelete:
                SelectSmartDelete();
                break;
            case ToolSpray:
                SelectSpray();
                break;
            case ToolAirbrush:
                SelectAirbrush();
                break;
            case ToolWear:
                SelectWear();
                break;
            case ToolBump:
                SelectBump();
                break;
            case ToolEdgeNormal:
                SelectEdgeNormal();
                break;
            // This is the tool that SetAiToolsVisible moves off when the AI cell is hidden.
            case ToolNanoBanana:
                SelectNanoBanana();
                break;
            case ToolGhost:
                SelectGhosting();
                break;
            case ToolLight:
                SelectLight();
                break;
            case ToolWireReveal:
                SelectWireReveal();
                break;
            case ToolFocus:
                SelectFocus();
                break;
            case ToolDiagnostic:
                SelectDiagnostic();
                break;
            // From here to the end, most cases lead to SelectMeasureFamily or to a method with the
            // same deactivation sequence.
            case ToolIdealTexels:
                SelectIdealTexels();
                break;
            case ToolAuspex:
                SelectAuspex();
                break;
            case ToolCalibrate:
                SelectCalibrate();
                break;
            case ToolMeasure:
                SelectMeasure();
                break;
            case ToolNotes:
                SelectNotes();
                break;
            case ToolGuides:
                SelectGuides();
                break;
            case ToolRetopo:
                SelectRetopo();
                break;
            case ToolAtomicWeld:
                SelectAtomicWeld();
                break;
            case ToolDecimate:
                SelectDecimate();
                break;
            case ToolSmoothMesh:
                SelectSmoothMesh();
                break;
            case ToolScalpel:
                SelectScalpel();
                break;
            case ToolFlattener:
                SelectFlattener();
                break;
            case ToolCorners:
                SelectCorners();
                break;
            case ToolModelDecimate:
                SelectModelDecimate();
                break;
            case ToolTexturize:
                SelectTexturize();
                break;
            case ToolPrintSlice:
                SelectPrintSlice();
                break;
            case ToolLevelModel:
                SelectLevelModel();
                break;
            case ToolMoveParts:
                SelectMoveParts();
                break;
            case ToolMeshPen:
                SelectMeshPen();
                break;
            case ToolMeshPatch:
                SelectMeshPatch();
                break;
            case ToolBuildUp:
                SelectBuildUp();
                break;
            case ToolMeshDrag:
                SelectMeshDrag();
                break;
            case ToolPolyLine:
                SelectPolyLine();
                break;
            case ToolUVSeamMark:
                SelectUVSeamMark();
                break;
            case ToolPaletteMatch:
                SelectPaletteMatch();
                break;
            case ToolLightMesh:
                SelectLightMesh();
                break;
            case ToolTerrain:
                SelectTerrain();
                break;
            case ToolStrata:
                SelectStrata();
                break;
            case ToolPhotoMesh:
                SelectPhotoMesh();
                break;
            case ToolPhotoMaterial:
                SelectPhotoMaterial();
                break;
            case ToolTrimSheet:
                SelectTrimSheet();
                break;
            case ToolHairBrush:
                SelectHairBrush();
                break;
            case ToolTextPath:
                SelectTextPath();
                break;
            case ToolRibbonPath:
                SelectRibbonPath();
                break;
            case ToolVinePath:
                SelectVinePath();
                break;
            case ToolSpiderWeb:
                SelectSpiderWeb();
                break;
            case ToolCablePipe:
                SelectCablePipe();
                break;
            case ToolDroplets:
                SelectDroplets();
                break;
            case ToolPbrDecal:
                SelectPbrDecal();
                break;
            case ToolSkeleton:
                SelectSkeleton();
                break;
            case ToolMechaLine:
                SelectMechaLine();
                break;
            case ToolCircleTrack:
                SelectCircleTrack();
                break;
            case ToolPointer:
                SelectPointer();
                break;
        }
    }

    /// <summary>
    /// Does the same deactivation as SelectMeasureFamily, with decal brush mode off, and syncs the
    /// control to ToolIdealTexels. It does not change the paint engine's tool or release reference
    /// images.
    /// </summary>
    public void SelectIdealTexels() { eyedropperActive = false; ExitLightingIfActive(); if (lineTool != null) lineTool.SetActive(false); if (polygonFill != null) polygonFill.SetActive(false); if (stampTool != null) stampTool.SetActive(false); if (mirrorBrush != null) mirrorBrush.SetActive(false); if (multiverseBrush != null) multiverseBrush.SetActive(false); if (blurBrush != null) blurBrush.SetActive(false); if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false); if (glowBrush != null) glowBrush.SetActive(false); if (smudgeBrush != null) smudgeBrush.SetActive(false); if (streakBrush != null) streakBrush.SetActive(false); if (sharpenBrush != null) sharpenBrush.SetActive(false); if (thinBrush != null) thinBrush.SetActive(false); if (dirtTool != null) dirtTool.SetActive(false); if (ghostTool != null) ghostTool.SetActive(false); if (textDecalTool != null) textDecalTool.SetActive(false); if (decalManager != null) decalManager.SetBrushMode(false); if (bucketTool != null) bucketTool.SetActive(false); if (regionFillTool != null) regionFillTool.SetActive(false); if (seedFillTool != null) seedFillTool.SetActive(false); if (gemTool != null) gemTool.SetActive(false); if (connectedSelectTool != null) connectedSelectTool.SetActive(false); SyncSegmented(ToolIdealTexels); }
    /// <summary>
    /// Same sequence as SelectIdealTexels, synced to ToolAuspex. Any change to the shared
    /// deactivation list has to be made in this line, SelectIdealTexels and SelectMeasureFamily
    /// alike.
    /// </summary>
    public void SelectAuspex() { eyedropperActive = false; ExitLightingIfActive(); if (lineTool != null) lineTool.SetActive(false); if (polygonFill != null) polygonFill.SetActive(false); if (stampTool != null) stampTool.SetActive(false); if (mirrorBrush != null) mirrorBrush.SetActive(false); if (multiverseBrush != null) multiverseBrush.SetActive(false); if (blurBrush != null) blurBrush.SetActive(false); if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false); if (glowBrush != null) glowBrush.SetActive(false); if (smudgeBrush != null) smudgeBrush.SetActive(false); if (streakBrush != null) streakBrush.SetActive(false); if (sharpenBrush != null) sharpenBrush.SetActive(false); if (thinBrush != null) thinBrush.SetActive(false); if (dirtTool != null) dirtTool.SetActive(false); if (ghostTool != null) ghostTool.SetActive(false); if (textDecalTool != null) textDecalTool.SetActive(false); if (decalManager != null) decalManager.SetBrushMode(false); if (bucketTool != null) bucketTool.SetActive(false); if (regionFillTool != null) regionFillTool.SetActive(false); if (seedFillTool != null) seedFillTool.SetActive(false); if (gemTool != null) gemTool.SetActive(false); if (connectedSelectTool != null) connectedSelectTool.SetActive(false); SyncSegmented(ToolAuspex); }
    /// <summary>
    /// The one-line selectors below share SelectMeasureFamily and differ only in the tool value
    /// sent to SyncSegmented.
    /// </summary>
    public void SelectCalibrate()      { SelectMeasureFamily(ToolCalibrate); }
    /// <summary>
    /// Runs the shared family setup first, then shows the ruler. The other family tools leave the
    /// ruler as it was.
    /// </summary>
    public void SelectMeasure()
    {
        SelectMeasureFamily(ToolMeasure);
        // Measuring brings the ruler in; other tools leave its visibility as it was.
        if (measureRuler != null) measureRuler.SetVisible(true);
    }
    /// <summary>
    /// Like SelectCalibrate, this only passes its own tool value to the shared family setup.
    /// </summary>
    public void SelectNotes()          { SelectMeasureFamily(ToolNotes); }
    public void SelectGuides()         { SelectMeasureFamily(ToolGuides); }
    public void SelectRetopo()         { SelectMeasureFamily(ToolRetopo); }
    public void SelectAtomicWeld()     { SelectMeasureFamily(ToolAtomicWeld); }
    public void SelectDecimate()       { SelectMeasureFamily(ToolDecimate); }
    public void SelectSmoothMesh()     { SelectMeasureFamily(ToolSmoothMesh); }
    public void SelectScalpel()        { SelectMeasureFamily(ToolScalpel); }
    public void SelectFlattener()      { SelectMeasureFamily(ToolFlattener); }
    public void SelectCorners()        { SelectMeasureFamily(ToolCorners); }
    public void SelectModelDecimate()  { SelectMeasureFamily(ToolModelDecimate); }
    public void SelectTexturize()      { SelectMeasureFamily(ToolTexturize); }
    public void SelectPrintSlice()     { SelectMeasureFamily(ToolPrintSlice); }
    public void SelectLevelModel()     { SelectMeasureFamily(ToolLevelModel); }
    public void SelectMoveParts()      { SelectMeasureFamily(ToolMoveParts); }
    public void SelectMeshPen()        { SelectMeasureFamily(ToolMeshPen); }
    public void SelectMeshPatch()      { SelectMeasureFamily(ToolMeshPatch); }
    public void SelectBuildUp()        { SelectMeasureFamily(ToolBuildUp); }
    public void SelectMeshDrag()       { SelectMeasureFamily(ToolMeshDrag); }
    public void SelectPolyLine()       { SelectMeasureFamily(ToolPolyLine); }
    public void SelectWireReveal()     { SelectMeasureFamily(ToolWireReveal); }
    public void SelectUVSeamMark()     { SelectMeasureFamily(ToolUVSeamMark); }
    public void SelectPaletteMatch()   { SelectMeasureFamily(ToolPaletteMatch); }
    public void SelectLightMesh()      { SelectMeasureFamily(ToolLightMesh); }
    public void SelectTerrain()        { SelectMeasureFamily(ToolTerrain); }
    public void SelectStrata()         { SelectMeasureFamily(ToolStrata); }
    /// <summary>
    /// SelectCrater, SelectPlanet, SelectOrnament and SelectPolytoria follow the same pattern with
    /// their own tool values.
    /// </summary>
    public void SelectCrater()         { SelectMeasureFamily(ToolCrater); }
    public void SelectPlanet()         { SelectMeasureFamily(ToolPlanet); }
    public void SelectOrnament()       { SelectMeasureFamily(ToolOrnament); }
    public void SelectPolytoria()      { SelectMeasureFamily(ToolPolytoria); }
    public void SelectPhotoMesh()      { SelectMeasureFamily(ToolPhotoMesh); }
    public void SelectPhotoMaterial()  { SelectMeasureFamily(ToolPhotoMaterial); }
    public void SelectTrimSheet()      { SelectMeasureFamily(ToolTrimSheet); }
    public void SelectHairBrush()      { SelectMeasureFamily(ToolHairBrush); }
    public void SelectTextPath()       { SelectMeasureFamily(ToolTextPath); }
    public void SelectRibbonPath()     { SelectMeasureFamily(ToolRibbonPath); }
    public void SelectVinePath()       { SelectMeasureFamily(ToolVinePath); }
    public void SelectSpiderWeb()      { SelectMeasureFamily(ToolSpiderWeb); }
    public void SelectCablePipe()      { SelectMeasureFamily(ToolCablePipe); }
    public void SelectDroplets()       { SelectMeasureFamily(ToolDroplets); }
    public void SelectPbrDecal()       { SelectMeasureFamily(ToolPbrDecal); }
    public void SelectSkeleton()       { SelectMeasureFamily(ToolSkeleton); }
    public void SelectCircleTrack()    { SelectMeasureFamily(ToolCircleTrack); }
    public void SelectMechaLine()      { SelectMeasureFamily(ToolMechaLine); }
    /// <summary>
    /// The pointer uses the same family path, so selecting it also turns off every listed component
    /// and decal brush mode.
    /// </summary>
    public void SelectPointer()        { SelectMeasureFamily(ToolPointer); }

    /// <summary>
    /// Shared setup for tools with no paint component here. It clears the eyedropper, leaves
    /// lighting mode, turns off each tool component that is present and switches decal brush mode
    /// off. Finally it highlights the given tool in the segmented control. Each component is
    /// checked for null on its own, so a missing one is skipped without affecting the rest. Because
    /// the paint engine's tool is not changed, it keeps whatever tool it was last set to.
    /// </summary>
    void SelectMeasureFamily(string tool) { eyedropperActive = false; ExitLightingIfActive(); if (lineTool != null) lineTool.SetActive(false); if (polygonFill != null) polygonFill.SetActive(false); if (stampTool != null) stampTool.SetActive(false); if (mirrorBrush != null) mirrorBrush.SetActive(false); if (multiverseBrush != null) multiverseBrush.SetActive(false); if (blurBrush != null) blurBrush.SetActive(false); if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false); if (glowBrush != null) glowBrush.SetActive(false); if (smudgeBrush != null) smudgeBrush.SetActive(false); if (streakBrush != null) streakBrush.SetActive(false); if (sharpenBrush != null) sharpenBrush.SetActive(false); if (thinBrush != null) thinBrush.SetActive(false); if (dirtTool != null) dirtTool.SetActive(false); if (ghostTool != null) ghostTool.SetActive(false); if (textDecalTool != null) textDecalTool.SetActive(false); if (decalManager != null) decalManager.SetBrushMode(false); if (bucketTool != null) bucketTool.SetActive(false); if (regionFillTool != null) regionFillTool.SetActive(false); if (seedFillTool != null) seedFillTool.SetActive(false); if (gemTool != null) gemTool.SetActive(false); if (connectedSelectTool != null) connectedSelectTool.SetActive(false); SyncSegmented(tool); }

    /// <summary>
    /// Leaving for another tool exits the lighting controls when they are active.
    /// </summary>
    void ExitLightingIfActive()
    {
        // Only deactivates when a mode controller exists and reports lighting as active, so
        // selecting a tool outside lighting mode costs nothing here.
        if (modeController != null && modeController.LightingControlsActive)
            modeController.DeactivateLightingControls(true);
    }

    /// <summary>
    /// Sets up plain brush painting. It releases any reference image held for manual painting and
    /// turns every other tool component off. Decal brush mode goes on and the paint engine is set
    /// to PaintTool.Brush. SyncSegmented runs last, so the control is updated only after the
    /// component state is set.
    /// </summary>
    public void SelectBrush()
    {
        eyedropperActive = false;
        // Only the brush and bucket selectors shown here release the reference image. Text and the
        // family tools leave it held.
        if (referenceImages != null) referenceImages.ReleaseReferenceForManualPaint();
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
        // The brush is the only shown selector, apart from SelectText, that passes true here. The
        // family tools and the bucket pass false.
        if (decalManager != null) decalManager.SetBrushMode(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        // The paint engine is set explicitly because the family selectors never reset it, so it
        // may still hold an earlier tool.
        if (paintEngine != null)
            paintEngine.SetTool(PaintTool.Brush);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // Matching the highlight to ToolBrush also lets SetAiToolsVisible's fallback show the
        // brush as selected.
        SyncSegmented(ToolBrush);
    }

    /// <summary>
    /// Sets up text decals on top of brush mode. Other components go off, decal brush mode and the
    /// brush paint tool go on, and the text decal tool is turned on. It keeps any held reference
    /// image, unlike SelectBrush.
    /// </summary>
    public void SelectText()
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
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(true);
        if (paintEngine != null) paintEngine.SetTool(PaintTool.Brush);
        // The text decal tool is turned on after the list that turns it off in the other
        // selectors. Here it is absent from that list, so nothing undoes it later in this method.
        if (textDecalTool != null) textDecalTool.SetActive(true);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // The control is synced to ToolText, not ToolBrush, even though the paint engine is left
        // on the brush tool.
        SyncSegmented(ToolText);
    }

    /// <summary>
    /// Sets up bucket filling. It releases the reference image, turns every other component off,
    /// switches decal brush mode off and turns the bucket tool on. The paint engine's tool is left
    /// unchanged.
    /// </summary>
    public void SelectBucket()
    {
        eyedropperActive = false;
        if (referenceImages != null) referenceImages.ReleaseReferenceForManualPaint();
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
        if (regionFillTool != null) regionFillTool.SetActive(false);
        // The bucket is turned on after the region fill tool is turned off, so both fill tools are
        // never left active together by this method.
        if (bucketTool != null) bucketTool.SetActive(true);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // As in the other selectors, syncing comes last, after the bucket is active.
        SyncSegmented(ToolBucket);
    }
}
