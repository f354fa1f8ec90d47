using UnityEngine;
using UnityEngine.UI;
using XDPaint.Core;

// The per-window Tools panel. Each Tools-panel button maps to a paint-engine tool, a decal mode
// or a tool controller. Picking one stands every other tool down, then lights the picked button.
public partial class ToolsPanel : MonoBehaviour
{
    // Eraser: the decal eraser when the engine asks for it and a decal manager is linked,
    // otherwise the plain brush with decal brushing off.
    public void SelectEraser()
    {
        // Every pick starts by clearing the eyedropper flag and leaving lighting, before any tool
        // is switched.
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        // Decal erase only when the engine asks for it and a decal manager is linked; without the
        // manager this falls through to the plain brush, so the eraser always ends up with some
        // tool armed.
        if (paintEngine != null && paintEngine.useDecalEraser && decalManager != null)
        {
            decalManager.SetEraseMode(true);
            // The engine tool is set to None here so brush strokes don't paint while the decal
            // manager erases; both would otherwise act on the same stroke.
            if (paintEngine != null) paintEngine.SetTool(PaintTool.None);
        }
        else
        {
            // On the plain-brush path decal brushing is switched off before the engine brush is
            // armed, so a decal mode left on by an earlier pick can't carry over.
            if (decalManager != null) decalManager.SetBrushMode(false);
            if (paintEngine != null) paintEngine.SetTool(PaintTool.Brush);
        }
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // Highlighting comes last, so the button is lit only once the tool state is settled.
        SyncSegmented(ToolEraser);
    }

    // Eyedropper: latches the colour picker on the engine.
    public void SelectEyedropper()
    {
        // The only pick that sets this flag; every other pick clears it, so it is true just while
        // the colour picker is the chosen tool.
        eyedropperActive = true;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        // Decal brushing is turned off first so the colour picker isn't competing with a decal
        // mode left on by an earlier pick.
        if (paintEngine != null) paintEngine.SetTool(PaintTool.ColorPicker);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolEyedropper);
    }

    // Line: decal brushing goes off along with the other tools.
    public void SelectLine()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        // The line tool is switched on between the stand-down calls; it is the only line-tool call
        // in this method, so it is never switched off on its own pick.
        if (lineTool != null) lineTool.SetActive(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolLine);
    }

    // Region Fill. The engine-side tool gating lives inside RegionFillController.
    public void SelectRegionFill()
    {
        StandDownForRegionFill();
        if (regionFillTool != null)
        {
            regionFillTool.SetActive(true);
            // SetActive must come before EnterRegionTool, so the controller is live when it takes
            // over the engine-side tool choice.
            regionFillTool.EnterRegionTool();
        }
        SyncSegmented(ToolRegionFill);
    }

    // The same stand-down, then the region fill controller entered as one of its shape brushes.
    public void SelectShapeBrush(RegionFillController.ShapeMode shape)
    {
        StandDownForRegionFill();
        // With no region fill controller linked, every other tool is still stood down and the
        // button still lights, leaving no tool armed.
        if (regionFillTool != null)
        {
            regionFillTool.SetActive(true);
            // Same order as the plain region fill: activate first, then enter the chosen shape
            // brush.
            regionFillTool.EnterBrushVariant(shape);
        }
        // The lit button follows the shape, so each shape brush lights its own button rather than
        // the Region Fill one.
        SyncSegmented(ShapeBrushFor(shape));
    }

    // What the other tools have to drop before the region fill controller takes over.
    private void StandDownForRegionFill()
    {
        eyedropperActive = false;
        // Same tool-pick step-aside as the other tool entries: this IS a tool pick.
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
        if (bucketTool != null) bucketTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
    }

    // Selection (rectangle marquee).
    public void SelectSelection()
    {
        SelectSelectionAs(ToolSelection);
    }

    // Lasso and Polygon share the selection teardown and only re-shape the marquee.
    public void SelectLassoSelection()
    {
        SelectSelectionAs(ToolSelectionLasso);
    }

    public void SelectPolySelection()
    {
        SelectSelectionAs(ToolSelectionPoly);
    }

    /// <summary>
    /// Shared body of the three selection picks; value is both the marquee shape key and the button
    /// to light, so each caller passes one of the selection tool constants.
    /// </summary>
    private void SelectSelectionAs(string value)
    {
        eyedropperActive = false;
        // Tool-pick step-aside: release the image reference, the same as a paint-tool pick.
        if (referenceImages != null) referenceImages.ReleaseReferenceForManualPaint();
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // The region fill controller is dropped here but not in StandDownForRegionFill, since that
        // stand-down runs before region fill is switched on.
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (selectionTool != null)
        {
            selectionTool.SetActive(true);
            // Tool → mode routing: re-shape the marquee only when the requested shape differs.
            SelectionTool.ShapeMode want = SelectionShapeFor(value, selectionTool.shapeMode);
            // SetShapeMode is called only when the shape actually changes, so picking the same
            // marquee again leaves the current selection shape untouched.
            if (selectionTool.shapeMode != want) selectionTool.SetShapeMode(want);
        }
        // Lights the exact selection button that was passed in, so Rectangle, Lasso and Polygon
        // each show as separate picks.
        SyncSegmented(value);
    }

    // Seed Fill: the full teardown including the reference step-aside.
    public void SelectSeedFill()
    {
        eyedropperActive = false;
        // Tool-pick step-aside: release the image reference, same as a paint-tool or Selection pick.
        if (referenceImages != null) referenceImages.ReleaseReferenceForManualPaint();
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        // Switched on after every other tool is off, so two fill or select controllers are never
        // both active at once.
        if (seedFillTool != null) seedFillTool.SetActive(true);
        SyncSegmented(ToolSeedFill);
    }

    // Gem: the full teardown of every other tool, then the gem builder.
    public void SelectGem()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        // Turned on last, after every other controller has been switched off.
        if (gemTool != null) gemTool.SetActive(true);
        SyncSegmented(ToolGem);
    }

    // Connected Select: the full teardown of every other tool, then the magic wand.
    public void SelectConnectedSelect()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        if (stampTool != null) stampTool.SetActive(false);       // hide on paint tools
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        // Turned on last, after the other fill and gem controllers have been switched off.
        if (connectedSelectTool != null) connectedSelectTool.SetActive(true);
        SyncSegmented(ToolConnectedSelect);
    }

    // Stamp (clone stamp): leaves mask editing, clears the reference's active overlay and
    // stands every other tool down.
    public void SelectStamp()
    {
        eyedropperActive = false;
        ExitLightingIfActive();
        // Called before the stamp is armed so any material brush drawing is released first; the
        // string is the reason passed along.
        MaterialBrushRelease.UserChangedWhatIsDrawn("you picked the clone stamp");
        // Leaving Masks, so a single tap arms the stamp: close the Masks panel if it is open,
        // otherwise turn mask-edit mode off directly.
        if (maskPanel != null && maskPanel.IsOpen)
            maskPanel.Close();
        else if (paintMask != null && paintMask.maskEditMode)
            paintMask.SetMaskEditMode(false);
        // The reference stays up; only its active overlay is cleared.
        if (referenceImages != null) referenceImages.ClearActiveOverlay();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);   // hide on paint tools
        // Decal brushing goes off early here, before the brush stand-down, unlike the other picks;
        // each call is independent, so the order only matters against the stamp turning on.
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);   // switching back from Streak
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);         // switching back from Dirt/Ghost
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        // Activated after mask editing is left and decal brushing is off, so the stamp doesn't
        // start while either is still active.
        if (stampTool != null) stampTool.SetActive(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        SyncSegmented(ToolStamp);
    }
}
