/*
 * Mac backend whose Load returns status 0 with a zeroed struct, so TryLoad fails with the generic
 * message; Free does nothing and both getters return a null pointer.
 */
using System;
public static class CWFastOBJNativeMac
{
    public static int Load(string path, out CWFastOBJNativeWindows.NativeMeshData data)
    {
        data = default(CWFastOBJNativeWindows.NativeMeshData);
        return 0;
    }
    public static void Free(ref CWFastOBJNativeWindows.NativeMeshData data)
    {
    }
    public static IntPtr GetLastError()
    {
        return IntPtr.Zero;
    }
    public static IntPtr Version()
    {
        return IntPtr.Zero;
    }
}
