/*
 * Declares the entry points of the native USD reader as cdecl functions of a single library. The
 * calls fit a handle lifecycle. CWUSD_Load fills a handle, and the scene, node and mesh queries
 * take that handle with ulong indices. The Copy functions fill arrays that the caller allocates
 * and sizes, and CWUSD_Free releases the handle. Returned IntPtr strings must be converted on the
 * managed side, for example with Marshal.PtrToStringUTF8.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke declarations of the CWUSD native reader. Every call returns 1 on success; strings come
/// back as UTF-8 pointers owned by the library. Without the library the first call throws
/// DllNotFoundException, which CWUSDBridge reports as an unavailable importer.
/// </summary>
public static class CWUSDNative
{
    /// <summary>
    /// The runtime adds the platform's library prefix and extension, so one name serves every
    /// platform.
    /// </summary>
    const string LIB = "CWUSD";

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CWUSD_ApiVersion();

    /// <summary>
    /// The path is marshalled as UTF-8, so non-ASCII paths reach the library intact; the handle is
    /// passed by ref for the library to fill.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_Load([MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref IntPtr handle);

    /// <summary>
    /// Returns a raw pointer, not a managed string; the caller converts it.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetLastError();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CWUSD_Free(IntPtr handle);

    /// <summary>
    /// upAxis and metersPerUnit come back together with the counts, so a caller can adjust for the
    /// scene's orientation and units.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSceneInfo(IntPtr handle, out ulong meshCount, out ulong nodeCount, out int upAxis, out double metersPerUnit);

    /// <summary>
    /// [Out] copies the native writes back into the managed array; matrixLength tells the library
    /// how many elements that array holds.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetNode(IntPtr handle, ulong nodeIndex, ref int meshIndex, [Out] double[] matrix, ulong matrixLength);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetNodeName(IntPtr handle, ulong nodeIndex);

    /// <summary>
    /// hasNormals and hasUV come back as ints used as flags.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetMeshInfo(IntPtr handle, ulong meshIndex, out ulong vertexCount, out ulong indexCount, out int hasNormals, out int hasUV);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CWUSD_GetMeshName(IntPtr handle, ulong meshIndex);

    /// <summary>
    /// The Copy functions write into a caller-allocated array whose element count is passed as
    /// length.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyPositions(IntPtr handle, ulong meshIndex, [Out] float[] positions, ulong length);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyNormals(IntPtr handle, ulong meshIndex, [Out] float[] normals, ulong length);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopyUVs(IntPtr handle, ulong meshIndex, [Out] float[] uvs, ulong length);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSubmeshCount(IntPtr handle, ulong meshIndex, out ulong submeshCount);

    /// <summary>
    /// indexCount is passed by ref for the library to fill.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_GetSubmeshIndexCount(IntPtr handle, ulong meshIndex, ulong submesh, ref ulong indexCount);

    /// <summary>
    /// Indices arrive as unsigned 32-bit values.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    public static extern int CWUSD_CopySubmeshIndices(IntPtr handle, ulong meshIndex, ulong submesh, [Out] uint[] indices, ulong length);
}
