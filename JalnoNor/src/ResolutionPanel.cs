// The canvas resolution panel under the name the sidebar setup uses, handed its paint engine with the document.

using UnityEngine.UIElements;

/// <summary>
/// The same panel as CanvasResolutionPanel; this entry point only takes the paint engine along with the document.
/// </summary>
public class ResolutionPanel : CanvasResolutionPanel
{
    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        if (engine != null) paintEngine = engine;
        Initialize(doc);
    }
}
