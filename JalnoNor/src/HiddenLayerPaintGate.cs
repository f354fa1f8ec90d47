using UnityEngine;

// Painting on a hidden layer would leave strokes nobody can see. A stroke started while the active
// layer is hidden is refused, the layer's row is revealed and the user is told to show it.
public class HiddenLayerPaintGate : MonoBehaviour
{
    public LayerManager layerManager;
    public HiddenLayerReveal reveal;
    public StatusBarController statusBar;

    public bool enforce = true;
    public int refusals = 0;

    // Once per press: the first refusal reveals the row and explains; later refusals in the same
    // press stay silent. Releasing the pointer re-arms it.
    public bool armed = true;

    private void Update()
    {
        if (!PointerInput.IsPressed()) armed = true;
    }

    public bool IsBlocking()
    {
        if (!enforce || layerManager == null) return false;
        if (layerManager.GetLayerCount() <= 0) return false;
        int active = layerManager.GetActiveLayerIndex();
        if (active < 0) return false;
        return !layerManager.IsLayerVisible(active);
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
                string name = layerManager.GetLayerName(layerManager.GetActiveLayerIndex());
                statusBar.SetStatus("\"" + name + "\" is hidden - turn its eye on in Layers to paint on it, or pick another layer.");
            }
        }
        return true;
    }

    public void ResetLatch()
    {
        armed = true;
    }
}
