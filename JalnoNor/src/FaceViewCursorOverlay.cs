using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Reticle for the Face View (Flatten) brush: a ring of the brush radius at the surface under the pointer.</summary>
public class FaceViewCursorOverlay : BrushRingCursorOverlay
{
    public FaceViewNormalController faceView;

    protected override string RingName { get { return "faceview-cursor"; } }

    protected override bool ToolArmed()
    {
        if (faceView == null) faceView = FindObjectOfType<FaceViewNormalController>(true);
        return faceView != null && faceView.faceViewActive && (faceView.paintInputBlocker == null || !faceView.paintInputBlocker.ToolsDormant);
    }

    protected override UIDocument ToolDocument { get { return faceView.uiDocument; } }
    protected override Camera ToolCamera { get { return faceView.viewCamera; } }
    protected override float BrushRadius { get { return faceView.brushSettings != null ? faceView.brushSettings.radius : 0.25f; } }
}
