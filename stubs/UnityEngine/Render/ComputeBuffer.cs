// Stand-in for UnityEngine.ComputeBuffer (Unity engine, not available here): keeps the data given with SetData so GetData returns it.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeBuffer : IDisposable
    {
        byte[] data;

        /// <summary>
        /// This stub takes any count and stride, unlike Unity, which throws ArgumentException when
        /// either one is zero or negative.
        /// </summary>
        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public bool IsValid() => data != null;

        public void Release() => data = null;

        public void Dispose() => Release();

        public void SetData(Array array) => SetData(array, 0, 0, array.Length);

        public void SetData(Array array, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            Copy(array, managedBufferStartIndex, computeBufferStartIndex, count, true);
        }

        public void GetData(Array array) => GetData(array, 0, 0, Math.Min(array.Length, this.count));

        public void GetData(Array array, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            Copy(array, managedBufferStartIndex, computeBufferStartIndex, count, false);
        }

        // Moves count elements between the managed array and the buffer; both are addressed in whole buffer elements.
        void Copy(Array array, int managedStart, int bufferStart, int count, bool toBuffer)
        {
            int size = Marshal.SizeOf(array.GetType().GetElementType());
            if (size != stride)
            {
                throw new ArgumentException("Array element size " + size + " does not match the buffer stride " + stride + ".");
            }
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                IntPtr at = handle.AddrOfPinnedObject() + managedStart * size;
                if (toBuffer)
                {
                    Marshal.Copy(at, data, bufferStart * stride, count * stride);
                }
                else
                {
                    Marshal.Copy(data, bufferStart * stride, at, count * stride);
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
