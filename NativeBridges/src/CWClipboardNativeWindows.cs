/*
 * Wraps the CWClipboard native library's Cdecl exports one-to-one in public methods that the
 * bridge calls. Integer results of 1 mean success. An image buffer returned by GetImageBGRA stays
 * owned by the caller until it is passed to FreeImage.
 */
using System;
using System.Runtime.InteropServices;

public static class CWClipboardNativeWindows
{
    /// <summary>
    /// A plain name; the runtime adds the platform's library suffix when it loads the library.
    /// </summary>
    const string LIB = "CWClipboard";

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWClipboard_HasImage();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWClipboard_GetImageBGRA(out IntPtr data, out int width, out int height);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWClipboard_FreeImage(IntPtr data);

    /// <summary>
    /// The byte array is pinned only for the duration of the call, so native code must copy the
    /// pixels before returning.
    /// </summary>
    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWClipboard_SetImageBGRA(byte[] data, int width, int height);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWClipboard_Version();

    public static int HasImage()
    {
        return CWClipboard_HasImage();
    }

    public static int GetImageBGRA(out IntPtr data, out int width, out int height)
    {
        return CWClipboard_GetImageBGRA(out data, out width, out height);
    }

    public static void FreeImage(IntPtr data)
    {
        CWClipboard_FreeImage(data);
    }

    public static int SetImageBGRA(byte[] data, int width, int height)
    {
        return CWClipboard_SetImageBGRA(data, width, height);
    }

    public static IntPtr Version()
    {
        return CWClipboard_Version();
    }
}
