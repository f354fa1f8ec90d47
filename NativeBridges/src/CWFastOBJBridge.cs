/*
 * Loads an OBJ mesh through a native library and converts the result into managed Unity arrays.
 * TryLoad picks a backend with Resolve and calls that backend's Load. On status 1 it copies the
 * native buffers with CopyNative, then hands the native struct back to the same backend's Free,
 * even when copying throws. Backend is shared static state read by every call, and an unset value
 * falls back to the Windows DLL. GetVersion and GetLastError read ANSI strings from the selected
 * backend.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public enum CWFastOBJBackend
{
    None,
    MacBundle,
    WindowsDLL
}
public static class CWFastOBJBridge
{
    /// <summary>
    /// Set this before any call to force a backend; left as None, Resolve picks WindowsDLL.
    /// </summary>
    public static CWFastOBJBackend Backend;
    static CWFastOBJBackend Resolve()
    {
        if (Backend != CWFastOBJBackend.None)
            return Backend;
        return CWFastOBJBackend.WindowsDLL;
    }
    /// <summary>
    /// Managed copy of a loaded mesh: positions, uvs and normals share one index space of
    /// vertexCount entries, and indices refer into it.
    /// </summary>
    public struct MeshData
    {
        public Vector3[] positions;
        public Vector2[] uvs;
        public Vector3[] normals;
        public int[] indices;
        public bool hasUvs;
        public bool hasNormals;
        /// <summary>
        /// Statistics copied verbatim from the native result.
        /// </summary>
        public int sourceFaces;
        public int generatedTriangles;
        public long byteCount;
        public double readMilliseconds;
        public double parseMilliseconds;
    }
    /// <summary>
    /// Returns true only when native loading reported status 1 and both positions and indices were
    /// copied; otherwise error holds a message.
    /// </summary>
    public static bool TryLoad(string path, out MeshData meshData, out string error)
    {
        meshData = default(MeshData);
        error = null;
        CWFastOBJBackend backend = Resolve();
        if (backend == CWFastOBJBackend.None)
        {
            error = "No CWFastOBJ backend for this platform.";
            return false;
        }
        CWFastOBJNativeWindows.NativeMeshData native;
        int status;
        // A missing library or entry point raises an exception here, and its message becomes
        // error.
        try
        {
            switch (backend)
            {
                case CWFastOBJBackend.MacBundle:
                    status = CWFastOBJNativeMac.Load(path, out native);
                    break;
                case CWFastOBJBackend.WindowsDLL:
                    status = CWFastOBJNativeWindows.Load(path, out native);
                    break;
                default:
                    error = "No CWFastOBJ backend selected.";
                    return false;
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        // Only 1 counts as success; any other status takes the native error text.
        if (status != 1)
        {
            error = GetLastError(backend);
            return false;
        }
        // The finally block releases the native buffers even if copying throws, and the exception
        // then reaches the caller.
        try
        {
            meshData = CopyNative(native);
            return meshData.positions != null && meshData.indices != null;
        }
        finally
        {
            FreeNative(backend, ref native);
        }
    }
    public static string GetVersion()
    {
        CWFastOBJBackend backend = Resolve();
        IntPtr p;
        switch (backend)
        {
            case CWFastOBJBackend.MacBundle:
                p = CWFastOBJNativeMac.Version();
                break;
            case CWFastOBJBackend.WindowsDLL:
                p = CWFastOBJNativeWindows.Version();
                break;
            default:
                p = IntPtr.Zero;
                break;
        }
        // A null pointer yields an empty string rather than null.
        return p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p);
    }
    /// <summary>
    /// Expects positions to point at vertexCount*3 floats and indices at indexCount ints; for
    /// vertexCount 2 the flat array holds 6 floats and positions[1] takes flat[3..5].
    /// </summary>
    static MeshData CopyNative(CWFastOBJNativeWindows.NativeMeshData nativeData)
    {
        MeshData data = new MeshData();
        data.hasUvs = nativeData.hasUvs == 1;
        data.hasNormals = nativeData.hasNormals == 1;
        data.sourceFaces = nativeData.sourceFaces;
        data.generatedTriangles = nativeData.generatedTriangles;
        data.byteCount = nativeData.byteCount;
        data.readMilliseconds = nativeData.readMilliseconds;
        data.parseMilliseconds = nativeData.parseMilliseconds;
        float[] flat = new float[nativeData.vertexCount * 3];
        Marshal.Copy(nativeData.positions, flat, 0, flat.Length);
        data.positions = new Vector3[nativeData.vertexCount];
        int i = 0, p = 0;
        while (i < data.positions.Length)
        {
            data.positions[i] = new Vector3(flat[p], flat[p + 1], flat[p + 2]);
            i++; p += 3;
        }
        // UVs and normals are copied only when the flag was 1 and the pointer is non-zero;
        // otherwise those arrays stay null.
        if (data.hasUvs && nativeData.uvs != IntPtr.Zero)
        {
            float[] uvFlat = new float[nativeData.vertexCount * 2];
            Marshal.Copy(nativeData.uvs, uvFlat, 0, uvFlat.Length);
            data.uvs = new Vector2[nativeData.vertexCount];
            int u = 0, q = 0;
            while (u < data.uvs.Length)
            {
                data.uvs[u] = new Vector2(uvFlat[q], uvFlat[q + 1]);
                u++; q += 2;
            }
        }
        if (data.hasNormals && nativeData.normals != IntPtr.Zero)
        {
            float[] nFlat = new float[nativeData.vertexCount * 3];
            Marshal.Copy(nativeData.normals, nFlat, 0, nFlat.Length);
            data.normals = new Vector3[nativeData.vertexCount];
            int n = 0, q = 0;
            while (n < data.normals.Length)
            {
                data.normals[n] = new Vector3(nFlat[q], nFlat[q + 1], nFlat[q + 2]);
                n++; q += 3;
            }
        }
        data.indices = new int[nativeData.indexCount];
        Marshal.Copy(nativeData.indices, data.indices, 0, data.indices.Length);
        return data;
    }
    /// <summary>
    /// Must use the backend that filled the data; an unknown backend frees nothing.
    /// </summary>
    static void FreeNative(CWFastOBJBackend backend, ref CWFastOBJNativeWindows.NativeMeshData nativeData)
    {
        switch (backend)
        {
            case CWFastOBJBackend.MacBundle:
                CWFastOBJNativeMac.Free(ref nativeData);
                break;
            case CWFastOBJBackend.WindowsDLL:
                CWFastOBJNativeWindows.Free(ref nativeData);
                break;
        }
    }
    static string GetLastError(CWFastOBJBackend backend)
    {
        IntPtr p;
        switch (backend)
        {
            case CWFastOBJBackend.MacBundle:
                p = CWFastOBJNativeMac.GetLastError();
                break;
            case CWFastOBJBackend.WindowsDLL:
                p = CWFastOBJNativeWindows.GetLastError();
                break;
            default:
                p = IntPtr.Zero;
                break;
        }
        string msg = p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p);
        // Null or empty native text is replaced by a generic message, so error is never empty.
        return string.IsNullOrEmpty(msg) ? "CWFastOBJ native load failed." : msg;
    }
}
