/*
 * Decides whether a right-press counts as the blur gesture, and drives a blur stroke while the
 * right button stays held. Initialize registers WantsRightPress as the orbit camera's claim
 * handler. The camera exposes rightBlurClaimed and rightBlurPressPos, which Update reads every
 * frame. A stroke starts only once the pointer has moved more than dragStartPixels from the press
 * point. It then continues each frame until the claim ends or IsPressed reports a press, and
 * Finish closes it. OnDestroy removes the handler only if it is still this instance's.
 */
using System;
using UnityEngine;

// owns the right-drag blur affordance: right-drag blurs under the pointer.
public class QuickBlurController : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public BlurBrushController blurBrush;
    public ToolsPanel toolsPanel;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public DecalBrushController decalBrush;
    // killswitch
    public bool quickBlurEnabled = true;
    public float dragStartPixels = 5f;
    // tool ids under which quick blur is allowed
    public string allowedTools = "brush,airbrush2,spray,eraser,blur,smudge,sharpen";

    /// <summary>
    /// holding is set on every frame the claim is owned, while stroking is set only after the drag
    /// threshold is passed. Finish uses both flags to undo just what was started.
    /// </summary>
    public bool holding;
    public bool stroking;
    public string lastRefusal = "";

    private string cachedAllowed;
    private string[] allowedList;

    public void Initialize()
    {
        if (orbitCamera != null) orbitCamera.rightBlurClaimHandler = WantsRightPress;
    }

    // is this right press the blur gesture?
    public bool WantsRightPress(Vector2 screenPos)
    {
        // The checks run in order and only the first failing one is recorded, so an empty string
        // means accepted. For example, with quickBlurEnabled false the result is "disabled" and
        // false is returned, whatever the later checks would say.
        string refusal = "";
        if (!quickBlurEnabled) refusal = "disabled";
        else if (blurBrush == null) refusal = "noBlurBrush";
        else if (appManager != null && appManager.currentState != AppManager.AppState.Painting)
            refusal = "state=" + appManager.currentState.ToString();
        else if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) refusal = "toolsDormant";
        else if (toolsPanel == null) refusal = "noToolsPanel";
        else if (!ToolAllowed(toolsPanel.CurrentTool)) refusal = "tool=" + toolsPanel.CurrentTool;

        lastRefusal = refusal;
        if (orbitCamera != null) orbitCamera.rightBlurRefusal = refusal;
        return refusal.Length == 0;
    }

    public bool ToolAllowed(string toolId)
    {
        if (string.IsNullOrEmpty(toolId)) return false;
        // The list is re-split only when allowedTools differs from the cached copy. For example,
        // "brush, blur" becomes ["brush","blur"] after Trim. Matching is an exact, case-sensitive
        // compare, so "Blur" is refused. An empty string gives an empty list, which refuses every
        // tool.
        if (allowedList == null || cachedAllowed != allowedTools)
        {
            cachedAllowed = allowedTools;
            allowedList = string.IsNullOrEmpty(allowedTools)
                ? new string[0]
                : allowedTools.Split(',');
            for (int i = 0; i < allowedList.Length; i++) allowedList[i] = allowedList[i].Trim();
        }
        for (int i = 0; i < allowedList.Length; i++)
            if (allowedList[i] == toolId) return true;
        return false;
    }

    void Update()
    {
        bool owns = orbitCamera != null && orbitCamera.rightBlurClaimed
                    && PointerInput.HasDevice() && PointerInput.IsRightPressed();
        if (!owns || PointerInput.IsPressed())
        {
            Finish();
            return;
        }

        holding = true;
        if (blurBrush != null) blurBrush.quickBlurHeld = true;

        Vector2 pos = PointerInput.Position();
        if (!stroking)
        {
            Vector2 press = orbitCamera.rightBlurPressPos;
            // The distance must exceed dragStartPixels. With 5 and a press at (100,100), (103,104)
            // gives exactly 5 and keeps waiting, while (104,104) gives about 5.66 and starts the
            // stroke from the press point.
            if ((pos - press).magnitude <= dragStartPixels) return;

            if (decalBrush != null) decalBrush.RevertHoverPreview();
            blurBrush.BeginQuickStroke(press, pos);
            stroking = true;
        }
        else
        {
            // The decal hover preview is reverted before every blur step, not only the first.
            if (decalBrush != null) decalBrush.RevertHoverPreview();
            blurBrush.ContinueQuickStroke(pos);
        }
    }

    private void Finish()
    {
        // After the first call, repeated calls on idle frames change nothing, because both flags
        // are already false.
        if (stroking && blurBrush != null) blurBrush.EndQuickStroke();
        stroking = false;
        if (holding && blurBrush != null) blurBrush.quickBlurHeld = false;
        holding = false;
    }

    void OnDisable() { Finish(); }

    void OnDestroy()
    {
        // Comparing against a delegate built from WantsRightPress matches both its target and its
        // method, so another instance's handler is left in place.
        if (orbitCamera != null
            && orbitCamera.rightBlurClaimHandler == (Func<Vector2, bool>)WantsRightPress)
            orbitCamera.rightBlurClaimHandler = null;
    }
}
