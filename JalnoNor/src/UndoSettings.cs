using System;
using UnityEngine;

// Undo preferences: keep history on save, layer visibility outside undo,
// texture-only step count, the small-change threshold and the undo depth.
//
// Every setter saves immediately and raises OnChanged. `Initialize` restores
// the stored values and pushes the undo limit to the engine at startup.
public class UndoSettings : MonoBehaviour
{
    public PaintEngine paintEngine;

    // --- values (read freely; write through the setters below) ---
    public bool keepHistoryOnSave = true;
    public bool layerVisibilityOutOfUndo = true;
    public bool textureOnlyStepCount = true;
    public int smallChangeSteps = 250;
    public int undoSteps = 20;

    // Values the step arrows move between.
    public int[] stepLadder = new int[] { 5, 10, 15, 20, 30, 50, 75, 100 };
    public int[] smallStepLadder = new int[] { 50, 100, 250, 500, 1000 };

    public event Action OnChanged;

    // Restore persisted values and push them to the engine. Safe to call more
    // than once.
    public void Initialize(PaintEngine engine)
    {
        if (engine != null)
        {
            paintEngine = engine;
        }
        if (paintEngine != null)
        {
            paintEngine.undoSettings = this;
        }
        keepHistoryOnSave = UserPreferences.GetUndoKeepOnSave(true);
        layerVisibilityOutOfUndo = UserPreferences.GetUndoSkipVisibility(true);
        textureOnlyStepCount = UserPreferences.GetUndoTextureOnly(true);
        smallChangeSteps = Mathf.Max(1, UserPreferences.GetUndoSmallSteps(250));
        // The engine's current limit is the fallback when nothing is stored, so a first run keeps
        // the engine default.
        int defaultLimit = paintEngine != null ? paintEngine.GetUndoStepLimit() : 20;
        undoSteps = Mathf.Max(1, UserPreferences.GetUndoSteps(defaultLimit));
        ApplyLimits();
    }

    public void SetKeepHistoryOnSave(bool on)
    {
        keepHistoryOnSave = on;
        UserPreferences.SaveUndoKeepOnSave(on);
        Raise();
    }

    public void SetLayerVisibilityOutOfUndo(bool on)
    {
        layerVisibilityOutOfUndo = on;
        UserPreferences.SaveUndoSkipVisibility(on);
        Raise();
    }

    public void SetTextureOnlyStepCount(bool on)
    {
        textureOnlyStepCount = on;
        UserPreferences.SaveUndoTextureOnly(on);
        ApplyLimits();
        Raise();
    }

    public void SetUndoSteps(int steps)
    {
        // Clamped to at least 1 before saving, so zero or negative input never reaches the stored
        // preference or the engine.
        undoSteps = Mathf.Max(1, steps);
        UserPreferences.SaveUndoSteps(undoSteps);
        ApplyLimits();
        Raise();
    }

    public void SetSmallChangeSteps(int steps)
    {
        smallChangeSteps = Mathf.Max(1, steps);
        UserPreferences.SaveUndoSmallSteps(smallChangeSteps);
        ApplyLimits();
        Raise();
    }

    // Dropdown arrows: step one rung up or down the ladder.
    public void StepUndoSteps(int dir)
    {
        SetUndoSteps(StepOnLadder(stepLadder, undoSteps, dir));
    }

    public void StepSmallChangeSteps(int dir)
    {
        SetSmallChangeSteps(StepOnLadder(smallStepLadder, smallChangeSteps, dir));
    }

    public void ApplyLimits()
    {
        if (paintEngine != null)
        {
            paintEngine.SetUndoStepLimit(undoSteps);
        }
    }

    private int StepOnLadder(int[] ladder, int current, int dir)
    {
        // Index of the rung at or under the current value.
        int idx = 0;
        for (int i = 0; i < ladder.Length; i++)
        {
            if (ladder[i] <= current)
            {
                // The last rung at or under the value wins, assuming the ladder is ascending; 40
                // sits on 30, so +1 gives 50 and -1 gives 20.
                idx = i;
            }
        }
        // Clamped at both ends: stepping past the top or bottom repeats the end rung, and a dir
        // larger than 1 skips rungs.
        idx = Mathf.Clamp(idx + dir, 0, ladder.Length - 1);
        return ladder[idx];
    }

    private void Raise()
    {
        if (OnChanged != null)
        {
            OnChanged();
        }
    }
}
