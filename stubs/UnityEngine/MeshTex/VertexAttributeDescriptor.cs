// Stand-in for UnityEngine.Rendering.VertexAttributeDescriptor (Unity engine, not available here).
namespace UnityEngine.Rendering
{
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        /// <summary>
        /// Unity's public struct has no such member; the byte size here is dimension times 4, 2 or
        /// 1 by format, so Float16 with dimension 3 gives 6.
        /// </summary>
        internal int Size
        {
            get
            {
                switch (format)
                {
                    case VertexAttributeFormat.Float32:
                    case VertexAttributeFormat.UInt32:
                    case VertexAttributeFormat.SInt32:
                        return 4 * dimension;
                    case VertexAttributeFormat.Float16:
                    case VertexAttributeFormat.UNorm16:
                    case VertexAttributeFormat.SNorm16:
                    case VertexAttributeFormat.UInt16:
                    case VertexAttributeFormat.SInt16:
                        return 2 * dimension;
                    default:
                        return dimension;
                }
            }
        }
    }
}
