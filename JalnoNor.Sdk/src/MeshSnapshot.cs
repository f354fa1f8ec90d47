namespace JalnoNor.Sdk
{
    /// <summary>
    /// Copy of one part's mesh: positions as x,y,z triples, triangles as vertex index triples,
    /// UVs as u,v pairs (empty when the part has none). No GL handles are exposed.
    /// </summary>
    public class MeshSnapshot
    {
        public float[] vertices;
        public int[] triangles;
        public float[] uv;

        public int VertexCount { get { return vertices == null ? 0 : vertices.Length / 3; } }
        public int TriangleCount { get { return triangles == null ? 0 : triangles.Length / 3; } }
    }
}
