namespace JalnoNor.Sdk
{
    /// <summary>Read-only access to the open model. Parts are looked up by index.</summary>
    public interface IModelService
    {
        bool HasModel { get; }
        string SourcePath { get; }
        string DisplayName { get; }
        /// <summary>
        /// Part indices for the other calls run from 0 to PartCount-1.
        /// </summary>
        int PartCount { get; }

        string GetPartName(int partIndex);
        bool IsPartHidden(int partIndex);

        /// <summary>Vertex/triangle/UV snapshot. No GL handles are exposed.</summary>
        MeshSnapshot GetPartMesh(int partIndex);

        /// <summary>Copy of the current part color composite (the flattened layer stack) as RGBA.</summary>
        PixelBuffer ReadComposite(int partIndex);

        /// <summary>Copy of a flattened texture channel as RGBA (e.g. "Color", "Normal", "Roughness", "Metallic", "Emission"), if that channel has a texture.</summary>
        PixelBuffer ReadCompositeChannel(int partIndex, string channel);
    }
}
