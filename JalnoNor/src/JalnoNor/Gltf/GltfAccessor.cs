namespace JalnoNor.Gltf
{
    /// <summary>
    /// A glTF accessor: how one buffer view is read (component type, element type, count, and the
    /// optional min/max bounds glTF requires on positions).
    /// </summary>
    public class GltfAccessor
    {
        public const int Float = 5126;
        public const int UnsignedInt = 5125;

        public int bufferView;
        public int componentType;
        public int count;
        public string type;
        public float[] min;
        public float[] max;
        public bool normalized;

        /// <summary>Float VEC3; min and max are copied so later edits to the caller's arrays don't leak in.</summary>
        public static GltfAccessor Vec3(int view, int count, float[] min, float[] max)
        {
            return new GltfAccessor
            {
                bufferView = view,
                componentType = Float,
                count = count,
                type = "VEC3",
                min = min != null ? (float[])min.Clone() : null,
                max = max != null ? (float[])max.Clone() : null,
            };
        }

        public static GltfAccessor Vec2(int view, int count)
        {
            return new GltfAccessor { bufferView = view, componentType = Float, count = count, type = "VEC2" };
        }

        public static GltfAccessor Vec4Float(int view, int count)
        {
            return new GltfAccessor { bufferView = view, componentType = Float, count = count, type = "VEC4" };
        }

        /// <summary>32-bit unsigned SCALAR indices.</summary>
        public static GltfAccessor Indices(int view, int count)
        {
            return new GltfAccessor { bufferView = view, componentType = UnsignedInt, count = count, type = "SCALAR" };
        }
    }
}
