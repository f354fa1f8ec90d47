/*
 * Provides the macOS drag-drop entry points without native calls; Install returns 0 and Version
 * returns IntPtr.Zero.
 */
using System;

public static class CWDragDropNativeMac
{
    public static void SetCallback(CWDragDropBridge.NativePathsCallback cb) { }
    public static int Install() { return 0; }
    public static void Uninstall() { }
    public static IntPtr Version() { return IntPtr.Zero; }
}
