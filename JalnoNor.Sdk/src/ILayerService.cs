namespace JalnoNor.Sdk
{
    /// <summary>
    /// Read/write access to the host's layer stack. Reads return copies of pixel data;
    /// writes go through the host's history system and trigger a viewport refresh.
    /// </summary>
    public interface ILayerService
    {
        bool HasLayers { get; }
        int LayerCount { get; }
        int ActiveLayerIndex { get; }

        string GetLayerName(int layerIndex);
        bool IsLayerVisible(int layerIndex);
        float GetLayerOpacity(int layerIndex);

        /// <summary>
        /// Sizes can differ per part, so ask before building a PixelBuffer for WriteLayer.
        /// </summary>
        void GetLayerSize(int layerIndex, int partIndex, out int width, out int height);

        /// <summary>Copy of the layer pixels in the active texture channel (alpha where available).</summary>
        PixelBuffer ReadLayer(int layerIndex, int partIndex);

        /// <summary>Write pixels into a layer, recorded as one undoable step. Returns false if the size does not match.</summary>
        bool WriteLayer(int layerIndex, int partIndex, PixelBuffer pixels);

        /// <summary>Append a layer. If pixels is null the host creates a transparent layer. Returns the new index.</summary>
        int AddLayer(string name, PixelBuffer pixelsForEveryPart);

        /// <summary>Append a layer with independent pixels per part. Each entry (index into parts) is used when its size matches the part; null/mismatched entries fall back to the layer default.</summary>
        int AddLayerPerPart(string name, PixelBuffer[] pixelsPerPart);

        /// <summary>
        /// Takes an index in the range 0 to LayerCount-1.
        /// </summary>
        void SetActiveLayer(int layerIndex);

        /// <summary>Bracket several layer edits into one undo step. Call EndUndoGroup exactly once after BeginUndoGroup.</summary>
        void BeginUndoGroup(string label);
        /// <summary>
        /// Each BeginUndoGroup needs exactly one matching call; skipping it or calling twice breaks
        /// the bracket.
        /// </summary>
        void EndUndoGroup();
    }
}
