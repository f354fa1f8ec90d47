namespace JalnoNor.Gltf
{
    /// <summary>
    /// One submesh converted for glTF by GlbMeshEncoder: flat float streams, 32-bit indices, the
    /// position bounds, and for each output vertex the source vertex it came from.
    /// </summary>
    public class GlbEncodedMesh
    {
        public float[] positions;
        public float[] normals;
        public float[] uvs;
        public float[] tangents;
        public uint[] indices;
        public int vertexCount;
        public int[] sourceIndices;
        public float[] minPosition = new float[3];
        public float[] maxPosition = new float[3];

        public bool IsEmpty { get { return vertexCount == 0 || indices == null || indices.Length < 3; } }
        public bool HasNormals { get { return normals != null && normals.Length == vertexCount * 3; } }
        public bool HasTangents { get { return tangents != null && tangents.Length == vertexCount * 4; } }
        public bool HasUVs { get { return uvs != null && uvs.Length == vertexCount * 2; } }
    }
}
