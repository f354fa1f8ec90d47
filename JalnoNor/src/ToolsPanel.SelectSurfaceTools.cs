/*
 * Switches the panel between ten surface tools, and the fields it uses are shared across the
 * partial ToolsPanel class. Each public Select method runs the same sequence. It clears the
 * eyedropper flag, leaves lighting through ExitLightingIfActive, and switches off each tool
 * component it references. It then sets the decal manager's brush mode and finally hands a Tool
 * value to SyncSegmented. Only SelectThin and SelectDirt switch a component on, and SelectWear
 * alone turns decal brush mode on and sets the paint engine's tool. The other seven methods switch
 * everything off and differ from one another only in the value they pass to SyncSegmented.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XDPaint;

public partial class ToolsPanel : MonoBehaviour
{
    /// <summary>
    /// Makes the thin brush the active surface tool. The method switches dirtTool off and thinBrush
    /// on, while SelectDirt does the reverse, so moving between these two leaves only one of them
    /// on.
    /// </summary>
    public void SelectThin()
    {
        // Clearing the flag first means that choosing any tool in this file ends eyedropper mode,
        // whatever tool was in use before.
        eyedropperActive = false;
        // Called before the toggles. Whatever ExitLightingIfActive changes, the SetActive calls
        // below run afterwards and decide which components end up on.
        ExitLightingIfActive();
        // Every toggle is null-guarded, so an unassigned reference is simply skipped. The panel
        // works with any subset of tools assigned, and the rest of the sequence still runs.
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
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        // Keeps the decal manager out of brush mode. Of the ten methods here, only SelectWear
        // passes true.
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (dirtTool != null) dirtTool.SetActive(false);
        // The only component switched on in this method. It sits among the deactivations rather
        // than at the end, which does not matter because no later line in the method touches
        // thinBrush.
        if (thinBrush != null) thinBrush.SetActive(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // Called last, once every component state is set, with ToolThin as the value.
        SyncSegmented(ToolThin);
    }

    /// <summary>
    /// Makes the dirt tool the active surface tool. It runs the same sequence as SelectThin, but
    /// turns thinBrush off and dirtTool on.
    /// </summary>
    public void SelectDirt()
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
        if (ghostTool != null) ghostTool.SetActive(false);
        if (textDecalTool != null) textDecalTool.SetActive(false);
        if (decalManager != null) decalManager.SetBrushMode(false);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // Enabled after every other toggle, so the dirt tool is the last component changed before
        // SyncSegmented runs.
        if (dirtTool != null) dirtTool.SetActive(true);
        // Passes ToolDirt. The reset order and the decal brush mode match SelectThin.
        SyncSegmented(ToolDirt);
    }

    /// <summary>
    /// Selects sand. Unlike SelectThin and SelectDirt, it switches no component on: every listed
    /// tool is turned off and the decal manager leaves brush mode. Only the ToolSand value given to
    /// SyncSegmented sets this method apart.
    /// </summary>
    public void SelectSand()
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
        // ToolSand is the one value that separates this method from SelectSnow, SelectSandstorm
        // and the other all-off selections below.
        SyncSegmented(ToolSand);
    }

    /// <summary>
    /// Selects snow with the same all-off sequence as SelectSand. For example, if the dirt tool was
    /// on, after this call dirtTool, thinBrush and every other listed tool are off, and
    /// SyncSegmented receives ToolSnow.
    /// </summary>
    public void SelectSnow()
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
        SyncSegmented(ToolSnow);
    }

    /// <summary>
    /// Selects sandstorm through the all-off sequence. The component states left behind are
    /// identical to those after SelectSand or SelectSnow, and only ToolSandstorm differs.
    /// </summary>
    public void SelectSandstorm()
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
        // The value handed to SyncSegmented is the only thing that distinguishes this selection in
        // this file.
        SyncSegmented(ToolSandstorm);
    }

    /// <summary>
    /// Selects smart delete. As in the other all-off selections, textDecalTool is switched off and
    /// the decal manager is kept out of brush mode, so neither stays on from an earlier selection.
    /// </summary>
    public void SelectSmartDelete()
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
        // Passes ToolSmartDelete once every reference has been switched off.
        SyncSegmented(ToolSmartDelete);
    }

    /// <summary>
    /// Selects face view. It deactivates the same components in the same order as SelectSand, so
    /// the resulting component state is the same.
    /// </summary>
    public void SelectFaceView()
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
        // ToolFaceView is the only value here that differs from the neighbouring methods.
        SyncSegmented(ToolFaceView);
    }

    /// <summary>
    /// Selects spray using the all-off sequence. No component is enabled here, and the paint
    /// engine's tool is not touched either.
    /// </summary>
    public void SelectSpray()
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
        // Passes ToolSpray after all toggles have run.
        SyncSegmented(ToolSpray);
    }

    /// <summary>
    /// Selects the airbrush using the same all-off sequence and the same decal brush mode as
    /// SelectSpray.
    /// </summary>
    public void SelectAirbrush()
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
        // ToolAirbrush is the only value that separates this call from SelectSpray's.
        SyncSegmented(ToolAirbrush);
    }

    /// <summary>
    /// Selects wear. Like the all-off selections it switches every listed component off. It differs
    /// from every other method here in two ways: it puts the decal manager into brush mode, and it
    /// tells the paint engine to use its brush tool.
    /// </summary>
    public void SelectWear()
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
        // The single SetBrushMode(true) in this file. Every other Select method passes false, so
        // choosing any of them after wear takes the decal manager back out of brush mode.
        if (decalManager != null) decalManager.SetBrushMode(true);
        if (bucketTool != null) bucketTool.SetActive(false);
        if (regionFillTool != null) regionFillTool.SetActive(false);
        // Only SelectWear calls paintEngine.SetTool, choosing XDPaint's PaintTool.Brush. None of
        // the other methods in this file reset the engine's tool, so after a later SelectSand it
        // is still Brush. A null paintEngine skips the call, as with the other references.
        if (paintEngine != null) paintEngine.SetTool(XDPaint.Core.PaintTool.Brush);
        if (seedFillTool != null) seedFillTool.SetActive(false);
        if (gemTool != null) gemTool.SetActive(false);
        if (connectedSelectTool != null) connectedSelectTool.SetActive(false);
        // Reports ToolWear once the decal and paint engine state have both been set.
        SyncSegmented(ToolWear);
    }
}
