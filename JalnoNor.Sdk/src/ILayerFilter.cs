namespace JalnoNor.Sdk
{
    /// <summary>What a layer filter is being applied to.</summary>
    public class LayerFilterTarget
    {
        /// <summary>
        /// Index into the layer stack, matching ILayerService indices.
        /// </summary>
        public int layerIndex;
        public string layerName;
        public int partIndex;
        public string partName;
        /// <summary>
        /// Size of the buffer handed to Apply; the returned buffer must keep it.
        /// </summary>
        public int width;
        public int height;

        /// <summary>True when the host has a selection the filter might want to respect.</summary>
        public bool hasSelection;
    }

    /// <summary>
    /// Per-pixel layer edit. Apply may read and write pixels and must return a buffer
    /// with the same size as the input. The host wraps Apply calls in the layer bulk
    /// edit path (one undo group).
    /// </summary>
    public interface ILayerFilter
    {
        string Id { get; }
        string Label { get; }
        string Description { get; }
        string SearchKeywords { get; }

        /// <summary>
        /// Returning a buffer of a different size breaks the contract; SameSizeAs can check it.
        /// </summary>
        PixelBuffer Apply(PixelBuffer pixels, LayerFilterTarget target, IPluginContext context);
    }
}
