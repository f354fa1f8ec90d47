// Stand-in for UnityEngine.Rendering.AsyncGPUReadback and AsyncGPUReadbackRequest (Unity engine, not available here): a request completes at once with the texture's or buffer's data.
using System;
using System.Reflection;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        byte[] data;
        bool failed;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height, int depth)
        {
            this.data = data;
            failed = data == null;
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public bool done
        {
            get { return true; }
        }

        public bool hasError
        {
            get { return failed || data == null; }
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public int depth { get; private set; }

        public int layerCount
        {
            get { return 1; }
        }

        public int layerDataSize
        {
            get { return data == null ? 0 : data.Length; }
        }

        public bool forcePlayerLoopUpdate { get; set; }

        public void Update()
        {
        }

        public void WaitForCompletion()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (data == null)
            {
                throw new InvalidOperationException("Cannot access the data as it is not available.");
            }
            // The layer argument is ignored, so every layer gives the same bytes; Unity returns
            // the data of the requested layer.
            return new NativeArray<T>(Texture2D.FromBytes<T>(data));
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            TextureFormat format = src is Texture2D t2 ? t2.format : src is RenderTexture rt ? RenderTexture.StorageFormat(rt.format) : TextureFormat.RGBA32;
            return Request(src, mipIndex, format, callback);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            int w = src == null ? 0 : Math.Max(1, src.width >> mipIndex);
            int h = src == null ? 0 : Math.Max(1, src.height >> mipIndex);
            return Request(src, mipIndex, 0, w, 0, h, 0, 1, dstFormat, callback);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            byte[] bytes = null;
            PixelBuffer source = src == null ? null : src.GetPixelBuffer(z);
            if (source != null)
            {
                if (mipIndex > 0)
                {
                    source = source.MipLevel(mipIndex);
                }
                PixelBuffer region = new PixelBuffer(width, height, dstFormat);
                PixelBuffer.Copy(source, x, y, width, height, region, 0, 0);
                bytes = region.data;
            }
            return Finish(new AsyncGPUReadbackRequest(bytes, width, height, depth), callback);
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
        {
            return Request(src, src == null ? 0 : src.count * src.stride, 0, callback);
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
        {
            byte[] bytes = null;
            byte[] all = src != null && src.IsValid() ? BufferBytes(src) : null;
            if (all != null)
            {
                bytes = new byte[size];
                Buffer.BlockCopy(all, offset, bytes, 0, size);
            }
            return Finish(new AsyncGPUReadbackRequest(bytes, size, 1, 1), callback);
        }

        // ComputeBuffer keeps its contents in a private byte array.
        static byte[] BufferBytes(ComputeBuffer src)
        {
            FieldInfo field = typeof(ComputeBuffer).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(src) as byte[];
        }

        static AsyncGPUReadbackRequest Finish(AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback)
        {
            // The callback runs inside Request, before it returns, whereas Unity calls it on a
            // later frame once the GPU has copied the data.
            callback?.Invoke(request);
            return request;
        }
    }
}
