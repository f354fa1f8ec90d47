using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Component that provides the decal feature: wires the decal brush, bridge and compositor
/// together and clears transient decal state when the painting is cleared.
/// </summary>
public class DecalManager : MonoBehaviour
{
    [Tooltip("The PaintEngine (palette/brush source).")]
    public PaintEngine paintEngine;

    [Tooltip("The LayerManager (active layer source).")]
    public LayerManager layerManager;

    [Tooltip("XD Paint API bridge.")]
    public DecalBridge bridge;

    [Tooltip("GPU alpha-over compositor.")]
    public DecalCompositor compositor;

    [Tooltip("Decal brush controller.")]
    public DecalBrushController brush;

    [Tooltip("Decal settings (logo, color, opacity ...).")]
    public DecalSettings settings;

    [Tooltip("Pattern projector handed to the decal brush.")]
    public PatternProjector projector;

    /// <summary>
    /// Guards against adding the handler twice, since both OnEnable and Initialize call Subscribe.
    /// </summary>
    private bool subscribed;

    /// <summary>Called by the UI tab controller once it has built its markup.</summary>
    public void Initialize(UIDocument doc)
    {
        // References are handed to the brush before its Initialize so it can use them while
        // building its UI.
        if (brush != null)
        {
            brush.paintEngine = paintEngine;
            brush.layerManager = layerManager;
            brush.bridge = bridge;
            brush.compositor = compositor;
            brush.settings = settings;
            brush.projector = projector;
            brush.Initialize(doc);
        }
        if (bridge != null) bridge.paintEngine = paintEngine;
        Subscribe();
    }

    private void OnEnable() { Subscribe(); }
    private void OnDisable() { Unsubscribe(); }

    private void Subscribe()
    {
        if (subscribed || paintEngine == null) return;
        paintEngine.OnPaintCleared += HandlePaintCleared;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        // If paintEngine was cleared after subscribing, the flag stays set and the handler is not
        // removed.
        if (!subscribed || paintEngine == null) return;
        paintEngine.OnPaintCleared -= HandlePaintCleared;
        subscribed = false;
    }

    /// <summary>Exclusive Paint / Decal-brush toggle from the UI tab.</summary>
    public void SetBrushMode(bool enabled)
    {
        if (brush != null) brush.EnableBrushMode(enabled);
    }

    /// <summary>Decal eraser toggle (independent of brush placement).</summary>
    public void SetEraseMode(bool enabled)
    {
        if (brush != null) brush.EnableEraseMode(enabled);
    }

    public bool IsBrushMode()
    {
        return brush != null && brush.brushActive;
    }

    /// <summary>
    /// Clearing the painting drops any half-finished stroke and the bridge's resources, so nothing
    /// stale is composited onto the blank layers.
    /// </summary>
    private void HandlePaintCleared()
    {
        if (brush != null) brush.AbandonTransient();
        if (bridge != null) bridge.DisposeAll();
    }
}
