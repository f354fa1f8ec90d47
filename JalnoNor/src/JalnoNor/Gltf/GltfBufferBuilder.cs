/*
 * Accumulates the binary chunk of a GLB in a MemoryStream together with a list of buffer views.
 * Floats and uints are packed four bytes each and reversed on big-endian hosts so the stored bytes
 * are little-endian. Every view starts at an offset padded with zero bytes to a multiple of 4.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Builds the single binary buffer of a GLB: each Add appends a 4-byte aligned view
    /// (little-endian data) and returns its index in Views.
    /// </summary>
    public class GltfBufferBuilder
    {
        private readonly MemoryStream data = new MemoryStream();
        private readonly List<GltfBufferView> views = new List<GltfBufferView>();

        public List<GltfBufferView> Views { get { return views; } }

        public int AddFloats(float[] values, int target)
        {
            byte[] bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) PutLittle(bytes, i * 4, BitConverter.GetBytes(values[i]));
            return Append(bytes, target);
        }

        public int AddUInts(uint[] values, int target)
        {
            byte[] bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) PutLittle(bytes, i * 4, BitConverter.GetBytes(values[i]));
            return Append(bytes, target);
        }

        /// <summary>Raw bytes (an embedded image): no target.</summary>
        public int AddBytes(byte[] bytes)
        {
            return Append(bytes, 0);
        }

        public byte[] ToArray()
        {
            return data.ToArray();
        }

        /// <summary>
        /// Padding is written before a view, not after it. After a 10-byte image, for example, the
        /// next view starts at offset 12.
        /// </summary>
        private int Append(byte[] bytes, int target)
        {
            while (data.Length % 4 != 0) data.WriteByte(0);
            views.Add(new GltfBufferView { byteOffset = (int)data.Length, byteLength = bytes.Length, target = target });
            data.Write(bytes, 0, bytes.Length);
            return views.Count - 1;
        }

        private static void PutLittle(byte[] dst, int at, byte[] src)
        {
            // src is the fresh array from BitConverter.GetBytes, so reversing it in place affects
            // nothing else.
            if (!BitConverter.IsLittleEndian) Array.Reverse(src);
            Buffer.BlockCopy(src, 0, dst, at, 4);
        }
    }
}
