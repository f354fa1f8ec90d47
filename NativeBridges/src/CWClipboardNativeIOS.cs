/*
 * Gives the iOS clipboard entry points without native calls: each returns 0 or IntPtr.Zero, so the
 * bridge finds no image and fails every set.
 */
using System;

public static class CWClipboardNativeIOS
{
    // No-op implementation (keeps compile happy without actual iOS plugin).
    public static int HasImage() { return 0; }
    public static int GetImageBGRA(out IntPtr data, out int width, out int height) { data = IntPtr.Zero; width = 0; height = 0; return 0; }
    public static void FreeImage(IntPtr data) { }
    public static int SetImageBGRA(byte[] data, int width, int height) { return 0; }
    public static IntPtr Version() { return IntPtr.Zero; }
}
