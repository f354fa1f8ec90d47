using UnityEngine;

/// <summary>
/// The Stamp tool: while it is the picked tool, the brush places one stamp per click instead
/// of painting lines (the paint engine's stamp mode), and the symmetry overlay shows its stamp
/// line. verticalAlign asks mirrored stamps to stand upright rather than mirror; it can only
/// be on while symmetry is (StampVAlignToggle).
/// </summary>
public class StampToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SymmetryPlaneOverlay symmetryOverlay;
    public bool isActive;
    public bool verticalAlign;

    public void SetActive(bool on)
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (symmetryOverlay == null) symmetryOverlay = FindObjectOfType<SymmetryPlaneOverlay>(true);
        // Turning off a tool that is not on leaves the engine alone, so another tool's stamp mode stays.
        if (!on && !isActive) return;
        isActive = on;
        if (paintEngine != null) paintEngine.SetStampMode(on);
        if (symmetryOverlay != null) symmetryOverlay.stampMode = on;
    }
}
