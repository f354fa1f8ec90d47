// Stand-in for UnityEngine.Texture2D's NativeArray views of its pixel data (Unity engine, not available here).
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public partial class Texture2D
    {
        // The array behind the last view handed out; its contents go back into the pixels before any other pixel access.
        PixelBuffer Pixels
        {
            get
            {
                if (pixelView != null)
                {
                    Array view = pixelView;
                    pixelView = null;
                    CopyToBytes(view, pixels.data);
                }
                return pixels;
            }
        }

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (mipLevel != 0)
            {
                // Levels above 0 get a detached copy here, so writes to the array never reach the
                // texture, unlike Unity, whose array aliases the texture's memory.
                return new NativeArray<T>(FromBytes<T>(Level(mipLevel).data));
            }
            T[] view = FromBytes<T>(Pixels.data);
            pixelView = view;
            return new NativeArray<T>(view);
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            // This returns only level 0, whereas Unity's raw data view spans every mip level.
            return GetPixelData<T>(0);
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            T[] source = data.Buffer;
            if (source == null || Marshal.SizeOf(typeof(T)) * source.Length < Pixels.data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            CopyToBytes(source, Pixels.data);
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            SetPixelData(data.Buffer, mipLevel, sourceDataStartIndex);
        }

        internal static T[] FromBytes<T>(byte[] bytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            T[] result = new T[bytes.Length / size];
            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(bytes, 0, handle.AddrOfPinnedObject(), result.Length * size);
            }
            finally
            {
                handle.Free();
            }
            return result;
        }

        internal static void CopyToBytes(Array source, byte[] target)
        {
            int size = Marshal.SizeOf(source.GetType().GetElementType());
            GCHandle handle = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), target, 0, Math.Min(target.Length, source.Length * size));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
