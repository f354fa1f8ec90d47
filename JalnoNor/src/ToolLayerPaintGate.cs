using UnityEngine;
using PaintCore;

// Tool layers are owned by their tool. A stroke started on one is refused, and the user is
// told which tool draws on that layer.

public class ToolLayerPaintGate : MonoBehaviour
{
    public LayerManager layerManager;
    public ToolLayerRegistry registry;
    public HiddenLayerReveal reveal;
    public StatusBarController statusBar;

    public bool enforce = true;
    public int refusals = 0;

    // Once per press: the first refusal reveals the layer and explains; later refusals in the
    // same press stay silent. The latch is released as soon as no pointer is pressed.
    public bool armed = true;

    /// <summary>
    /// A refusal made while the pointer is still held stays silent; releasing the pointer re-arms
    /// the latch for the next press.
    /// </summary>
    private void Update()
    {
        if (!PointerInput.IsPressed()) armed = true;
    }

    public bool IsBlocking()
    {
        if (!enforce || registry == null || layerManager == null) return false;
        // Every failed precondition lets painting through rather than blocking it.
        if (layerManager.GetLayerCount() <= 0) return false;
        int active = layerManager.GetActiveLayerIndex();
        if (active < 0) return false;
        return registry.IsToolLayer(active);
    }

    // Returns true when the stroke must not paint.
    public bool RefusePaint()
    {
        if (!IsBlocking()) return false;
        refusals++;
        if (armed)
        {
            armed = false;
            if (reveal != null) reveal.Show();
            if (statusBar != null)
            {
                int active = layerManager.GetActiveLayerIndex();
                string name = layerManager.GetLayerName(active);
                // OwnerOfName gives an empty string when the registry no longer recognises the
                // name, so the message can then contain an empty owner.
                string owner = registry.OwnerOfName(name);
                statusBar.SetStatus("\"" + name + "\" is a " + owner + " layer - only the "
                                    + owner + " tool draws on it. Pick another layer to paint.");
            }
        }
        return true;
    }

    public void ResetLatch()
    {
        armed = true;
    }
}
