namespace JalnoNor.Gltf
{
    /// <summary>
    /// A slice of the single binary buffer. Zero stride and zero target mean unset and are left
    /// out of the JSON.
    /// </summary>
    public class GltfBufferView
    {
        public int byteOffset;
        public int byteLength;
        public int byteStride;
        public int target;
    }
}
