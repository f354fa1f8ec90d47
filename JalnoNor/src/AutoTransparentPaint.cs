using UnityEngine;

// Glue between Paint on the body and mesh Opacity. A cutout or opaque mesh does not show
// translucent strokes, so an Opacity of 30 percent looks exactly like 100.
//
// A stroke that starts on such a mesh switches it to Transparent, and the change rides
// the undo stack: the stroke's end pushes a state and Undo takes the whole stroke back,
// switch included.
public class AutoTransparentPaint : MonoBehaviour
{
    public ModelOpacityController modelOpacity;
    public SubmeshOpacityHistory history;
    public StatusBarController statusBar;
    public bool enableAutoTransparent;

    public bool flippedThisStroke;

    // Called when a stroke's first dab happens. True when the submesh under the brush
    // can take transparent paint, because it already is, or because it just was.
    public bool EnsureTransparentForStroke(int submeshIndex)
    {
        if (modelOpacity == null || submeshIndex < 0) return false;
        if (modelOpacity.IsSubmeshTransparent(submeshIndex)) return true;
        if (!enableAutoTransparent)
        {
            // user opted out: tell them rather than leaving the paint looking ignored
            if (statusBar != null)
            {
                statusBar.SetStatus("Mesh " + (submeshIndex + 1) +
                    " is Opaque, so Opacity below 1 cannot cut through. Turn on its Transparent chip " +
                    "in the MESHES list, or Settings > AUTO TRANSPARENT.");
            }
            return false;
        }
        // Must run before the flip, so the baseline snapshot still holds the opaque set.
        if (history != null) history.CaptureBaselineIfEmpty();      // so the first undo still goes back past the flip
        // The quiet setter pushes no history; the single push comes at stroke end, so undoing the
        // stroke also undoes the switch.
        modelOpacity.SetSubmeshTransparentQuiet(submeshIndex, true);    // the stroke-end push carries it
        flippedThisStroke = true;
        if (statusBar != null)
        {
            statusBar.SetStatus("Mesh " + (submeshIndex + 1) +
                " set to Transparent so this paint can show through. Undo takes it back.");
        }
        return true;
    }

    // Called at the end of a stroke. A stroke that did not flip anything pushes
    // nothing, so taps keep their own undo steps.
    public void NotifyStrokeEnd()
    {
        // The flag is cleared before the push, so a second stroke-end call pushes nothing more.
        if (!flippedThisStroke) return;
        flippedThisStroke = false;
        if (history != null) history.PushState();
    }

    public void SetEnabled(bool on, bool save)
    {
        enableAutoTransparent = on;
        if (save) UserPreferences.SaveAutoTransparent(on);
    }
}
