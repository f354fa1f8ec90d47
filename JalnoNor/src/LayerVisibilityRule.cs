/// <summary>
/// Painting onto a hidden active layer is refused.
/// </summary>
public static class LayerVisibilityRule
{
    /// <summary>
    /// An empty manager, no layers, or no active layer all count as not refusing.
    /// </summary>
    public static bool ActiveLayerRefusesPaint(LayerManager layers)
    {
        if (layers == null) return false;
        if (layers.GetLayerCount() <= 0) return false;
        int active = layers.GetActiveLayerIndex();
        if (active < 0) return false;
        return !layers.IsLayerVisible(active);
    }
}
