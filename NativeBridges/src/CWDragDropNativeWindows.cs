/*
 * Forwards drag-drop calls one-to-one to the CWDragAndDrop library's Cdecl exports. A delegate
 * passed to SetCallback is marshalled to a function pointer, and CWDragDropBridge keeps it
 * referenced in HeldCallback so that pointer stays valid while native code holds it.
 */
using System;
using System.Runtime.InteropServices;

public static class CWDragDropNativeWindows
{
    // Windows libs are loaded by plain name (lib prefix/.dll suffix) per Unity's plugin lookup rules.
    // https://docs.unity3d.com/Manual/NativePluginInterface.html
    const string LIB = "CWDragAndDrop";

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWDragAndDrop_SetCallback(CWDragDropBridge.NativePathsCallback cb);

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWDragAndDrop_Install();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWDragAndDrop_Uninstall();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CWDragAndDrop_Version();

    public static void SetCallback(CWDragDropBridge.NativePathsCallback cb)
    {
        CWDragAndDrop_SetCallback(cb);
    }

    /// <summary>
    /// The receiver treats 1 as installed and retries on any other value.
    /// </summary>
    public static int Install()
    {
        return CWDragAndDrop_Install();
    }

    public static void Uninstall()
    {
        CWDragAndDrop_Uninstall();
    }

    public static IntPtr Version()
    {
        return CWDragAndDrop_Version();
    }
}
