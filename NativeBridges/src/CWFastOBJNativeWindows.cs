/*
 * Binds the native CWFastOBJ library through P/Invoke with the Cdecl convention. Thin public
 * wrappers give the bridge the same signatures for either backend.
 */
using System;
using System.Runtime.InteropServices;
public static class CWFastOBJNativeWindows
{
    const string LIB = "CWFastOBJ";
    /// <summary>
    /// Sequential layout must match the native struct field for field; the pointer fields belong to
    /// the library and are released only through CWFastOBJ_Free.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeMeshData
    {
        public IntPtr positions;
        public IntPtr uvs;
        public IntPtr normals;
        public IntPtr indices;
        public int vertexCount;
        public int indexCount;
        public int hasUvs;
        public int hasNormals;
        public int sourceFaces;
        public int generatedTriangles;
        public long byteCount;
        public double readMilliseconds;
        public double parseMilliseconds;
    }
    /// <summary>
    /// The path is marshaled as a UTF-16 wide string.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWFastOBJ_Load([MarshalAs(UnmanagedType.LPWStr)] string path, out NativeMeshData data);
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWFastOBJ_Free(ref NativeMeshData data);
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWFastOBJ_GetLastError();
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWFastOBJ_Version();
    public static int Load(string path, out NativeMeshData data)
    {
        return CWFastOBJ_Load(path, out data);
    }
    public static void Free(ref NativeMeshData data)
    {
        CWFastOBJ_Free(ref data);
    }
    public static IntPtr GetLastError()
    {
        return CWFastOBJ_GetLastError();
    }
    public static IntPtr Version()
    {
        return CWFastOBJ_Version();
    }
}
