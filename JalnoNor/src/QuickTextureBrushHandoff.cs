/*
 * Puts the brush into a fixed state through a set of flag-gated steps: tiling, no follow distance,
 * no follow-stroke, no gradient, white colour. Each step uses the UI panel when it is wired, so
 * the controls update too. Otherwise it falls back to changing the model directly. lastResult
 * lists which steps actually ran, and applyCount counts every call.
 */
using UnityEngine;

// puts the brush into a known state: tiling, no follow, no gradient, white
public class QuickTextureBrushHandoff : MonoBehaviour
{
    public BrushSettingsPanel brushSettingsPanel;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public SmoothFollowBrush followBrush;
    public BrushOptionBar brushOptionBar;
    public GradientPanel gradientPanel;
    public GradientManager gradientManager;

    // the action list
    public bool applyTiling = true;
    public bool applyFollowOff = true;
    public bool applyFollowStrokeOff = true;
    public bool applyGradientOff = true;
    public bool applyWhite = true;

    public string lastResult = "never run";
    public int applyCount;

    public void Apply()
    {
        Apply(true);
    }

    // the same handoff with an explicit tiling value
    public void Apply(bool tilingOn)
    {
        applyCount++;
        string did = "";

        if (applyTiling)
        {
            if (brushSettingsPanel != null)
            {
                brushSettingsPanel.SetTilingOn(tilingOn);
                did += tilingOn ? "tiling " : "tiling-off ";
            }
            else if (decalSettings != null)
            {
                decalSettings.tiling = tilingOn;
                UserPreferences.SaveBrushTiling(tilingOn);
                did += (tilingOn ? "tiling" : "tiling-off") + "(model-only) ";
            }
        }

        if (applyFollowOff && followBrush != null)
        {
            // The follow distance is set to 0 and the follow state is then cleared.
            followBrush.SetFollowDistance(0f);
            followBrush.ClearState();
            // refresh the option bar so it shows the new value
            if (brushOptionBar != null) brushOptionBar.RefreshChipValues();
            did += "rope-off ";
        }

        if (applyFollowStrokeOff && decalSettings != null)
        {
            decalSettings.followStroke = false;
            UserPreferences.SaveBrushFollowStroke(false);
            // Both panels re-read followStroke from the brush, so their controls show the new
            // false value.
            if (brushSettingsPanel != null)
            {
                brushSettingsPanel.SyncFollowStrokeFromBrush();
                if (brushSettingsPanel.stampsPanel != null)
                    brushSettingsPanel.stampsPanel.SyncFollowStrokeFromBrush();
            }
            did += "follow-stroke-off ";
        }

        if (applyGradientOff)
        {
            if (gradientPanel != null)
            {
                gradientPanel.TurnOffToSolid();
                did += "gradient-off ";
            }
            else if (gradientManager != null)
            {
                gradientManager.SetGradientOn(false);
                did += "gradient-off(model-only) ";
            }
        }

        if (applyWhite && paintEngine != null)
        {
            paintEngine.SetBrushColorFromTool(Color.white);
            did += "white ";
        }

        // If only the white step ran, did is "white " and becomes "white". If no step ran, because
        // its flag was off or nothing was wired, the result is "nothing wired".
        lastResult = did.Length > 0 ? did.TrimEnd() : "nothing wired";
    }
}
