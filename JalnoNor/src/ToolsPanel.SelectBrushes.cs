/*
 * Switches the painting panel between its brush modes by turning off the other tool states and
 * then updating the segmented tool bar to the chosen tool. Each public Select method resets the
 * shared eyedropper flag, calls ExitLightingIfActive, calls SetActive(false) on the tools not
 * chosen and passes a tool constant to SyncSegmented. Quick Texture and Nano Banana turn off every
 * listed tool and also leave mask editing and clear the reference overlay. The brush selectors
 * turn on only their own brush and leave the mask and overlay state as it is. Every tool reference
 * is null-checked, so a tool left unassigned is skipped.
 */
using UnityEngine;

// Hub panel that switches between paint tools.
// Each Select* method turns every other tool off and the chosen one on,
// then syncs the segmented tool bar.
public partial class ToolsPanel : MonoBehaviour {
    /// <summary>
    /// Turns every listed tool off and turns none on in this method, so Quick Texture is left as
    /// the only mode the bar shows. The SyncSegmented call at the end is the only place the chosen
    /// tool is recorded here.
    /// </summary>
    public void SelectQuickTexture() {
        // Clearing the eyedropper flag first means that choosing any tool ends an eyedropper pick
        // that was in progress.
        eyedropperActive = false;
        // Runs before the tool toggles, so lighting mode is left before the painting tools are
        // switched.
        ExitLightingIfActive();
        // The else-if gives the open mask panel priority: if it is open, only Close is called and
        // paint-mask edit mode is not changed here. SetMaskEditMode(false) is called only when the
        // panel is closed or absent and the mask is still in edit mode.
        if (maskPanel != null && maskPanel.IsOpen) maskPanel.Close();
        else if (paintMask != null && paintMask.maskEditMode) paintMask.SetMaskEditMode(false);
        // Removes the active reference-image overlay. Only Quick Texture and Nano Banana do this,
        // while the brush selectors below keep it.
        if (referenceImages != null) referenceImages.ClearActiveOverlay();
        // Each tool is toggled only if its reference is set, so a panel with some tools unassigned
        // still switches without a null dereference.
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        // The decal manager is turned off through SetBrushMode(false) rather than SetActive, which
        // is the only call of that kind in each method.
        if (decalManager != null) decalManager.SetBrushMode(false);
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
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // The bar is synced after all state changes, so it shows Quick Texture only once the other
        // tools have been switched off.
        SyncSegmented(ToolQuickTexture);
    }

    /// <summary>
    /// Same sequence as SelectQuickTexture, except that it is gated by the AI visibility flag and
    /// ends on the Nano Banana entry.
    /// </summary>
    public void SelectNanoBanana() {
        // Fallback: route to Brush when AI tools are hidden.
        if (!aiToolsVisible) {
            SelectBrush();
            return;
        }
        eyedropperActive = false;
        ExitLightingIfActive();
        // Same mask precedence as in Quick Texture: an open panel is closed, otherwise edit mode
        // is left.
        if (maskPanel != null && maskPanel.IsOpen) maskPanel.Close();
        else if (paintMask != null && paintMask.maskEditMode) paintMask.SetMaskEditMode(false);
        if (referenceImages != null) referenceImages.ClearActiveOverlay();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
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
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Reached only when AI tools are visible, since the hidden case has already returned.
        SyncSegmented(ToolNanoBanana);
    }

    /// <summary>
    /// Unlike the two selectors above, this one does not close the mask panel, leave mask edit mode
    /// or clear the reference overlay, so those states carry over into mirror painting.
    /// </summary>
    public void SelectMirror() {
        eyedropperActive = false;
        ExitLightingIfActive();
        // Turns off the shape, stamp, ghost, text and decal tools first. Then it switches within
        // the brush group.
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        // Only the mirror brush gets true. Every other brush and fill tool in the list is set to
        // false in this same call.
        if (mirrorBrush != null) mirrorBrush.SetActive(true);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // The bar now shows Mirror, matching the single brush that was turned on.
        SyncSegmented(ToolMirror);
    }

    /// <summary>
    /// Follows the same pattern as SelectMirror. The mirror brush moves into the group that is
    /// switched off, and the multiverse brush gets true.
    /// </summary>
    public void SelectMultiverse() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        // This is the only activation in the method. The brushes after it and the fill and select
        // tools are all set to false.
        if (multiverseBrush != null) multiverseBrush.SetActive(true);
        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Marks Multiverse as the selected segment after the toggles.
        SyncSegmented(ToolMultiverse);
    }

    /// <summary>
    /// Uses the same sequence as the other brush selectors, with the blur brush being the one set
    /// to true.
    /// </summary>
    public void SelectBlur() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        // Every other brush in the group is switched off before the blur brush is turned on.
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        // Blur is turned on last in its group, after the other brushes have been turned off.
        if (blurBrush != null) blurBrush.SetActive(true);

        // The fill and selection tools are switched off after the brush is on. All five are off
        // whichever brush was picked.
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Blur segment once the brush states are settled.
        SyncSegmented(ToolBlur);
    }

    /// <summary>
    /// Glow selector. It turns off the other brushes and then turns the glow brush on, as the blur
    /// selector does for blur.
    /// </summary>
    public void SelectGlow() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        // Glow is the only brush set to true here. The blur, dodge-burn, sharpen, thin, smudge,
        // streak and dirt tools are all off by this point.
        if (glowBrush != null) glowBrush.SetActive(true);

        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Glow segment once the brush states are settled.
        SyncSegmented(ToolGlow);
    }

    /// <summary>
    /// Smudge selector. It has the same structure as the glow and blur selectors.
    /// </summary>
    public void SelectSmudge() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        // Turns on the smudge brush after the other seven brush-group tools have been set to
        // false.
        if (smudgeBrush != null) smudgeBrush.SetActive(true);

        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Smudge segment once the brush states are settled.
        SyncSegmented(ToolSmudge);
    }

    /// <summary>
    /// Streak selector. It turns off the other brushes and then enables the streak brush.
    /// </summary>
    public void SelectStreak() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        if (blurBrush != null) blurBrush.SetActive(false);
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        // Only the streak brush receives true. The fill and selection tools are turned off after
        // it.
        if (streakBrush != null) streakBrush.SetActive(true);

        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Streak segment once the brush states are settled.
        SyncSegmented(ToolStreak);
    }

    /// <summary>
    /// Dodge-burn selector. It uses the same sequence as the other brush selectors.
    /// </summary>
    public void SelectDodgeBurn() {
        eyedropperActive = false;
        ExitLightingIfActive();
        if (lineTool != null) lineTool.SetActive(false);
        if (polygonFill != null) polygonFill.SetActive(false);
        if (stampTool != null) stampTool.SetActive(false);
        if (mirrorBrush != null) mirrorBrush.SetActive(false);
        if (multiverseBrush != null) multiverseBrush.SetActive(false);
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        if (blurBrush != null) blurBrush.SetActive(false);
        if (glowBrush != null) glowBrush.SetActive(false);
        if (smudgeBrush != null) smudgeBrush.SetActive(false);
        if (sharpenBrush != null) sharpenBrush.SetActive(false);
        if (thinBrush != null) thinBrush.SetActive(false);
        if (streakBrush != null) streakBrush.SetActive(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        // The dodge-burn brush is turned on only after blur, glow, smudge, sharpen, thin, streak
        // and dirt have been switched off.
        if (dodgeBurnBrush != null) dodgeBurnBrush.SetActive(true);

        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Dodge-Burn segment once the brush states are settled.
        SyncSegmented(ToolDodgeBurn);
    }

    /// <summary>
    /// Sharpen selector. Here most brushes are switched off together with the shape and decal
    /// tools, and the dirt and thin tools are set around the activation.
    /// </summary>
    public void SelectSharpen() {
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
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);

        if (dirtTool != null) dirtTool.SetActive(false);
        // The sharpen brush is set to true between the dirt and thin tools, which are both set to
        // false, so it is the only brush left on.
        if (sharpenBrush != null) sharpenBrush.SetActive(true);
        if (thinBrush != null) thinBrush.SetActive(false);

        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);

        // Selects the Sharpen segment last, after every tool toggle in this method has run.
        SyncSegmented(ToolSharpen);
    }
}
