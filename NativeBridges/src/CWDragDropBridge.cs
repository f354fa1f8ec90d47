/*
 * Receives dropped file paths from a native plugin as one UTF-8 string of newline-separated paths,
 * splits and cleans it, and raises OnFilesDropped with the result. Install registers the callback
 * once and keeps the delegate in a static field so it stays alive while native code holds its
 * pointer, then installs the hook. Uninstall removes the hook before it clears the callback.
 * Resolve maps None to Windows, as the clipboard bridge does.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using AOT;
using UnityEngine;

public static class CWDragDropBridge
{
    /// <summary>
    /// The calling convention must match the native caller, whose argument points at a
    /// null-terminated UTF-8 buffer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativePathsCallback(IntPtr utf8Paths);

    // Events that `CWDragDropReceiver` subscribes to.
    public static event Action<string[]> OnFilesDropped;

    // Backend override. None resolves to WindowsDLL.
    public static CWDragDropBackend Backend = CWDragDropBackend.None;

    // Static root so the native side always has a live callback pointer.
    public static NativePathsCallback HeldCallback = null;

    private static CWDragDropBackend Resolve()
    {
        if (Backend != CWDragDropBackend.None) return Backend;
        return CWDragDropBackend.WindowsDLL;
    }

    static void NativeSetCallback(NativePathsCallback cb)
    {
        switch (Resolve())
        {
            case CWDragDropBackend.MacBundle: CWDragDropNativeMac.SetCallback(cb); break;
            case CWDragDropBackend.WindowsDLL: CWDragDropNativeWindows.SetCallback(cb); break;
        }
    }

    /// <summary>
    /// The attribute lets ahead-of-time compiled runtimes call this static method from native code.
    /// Empty entries and stray carriage returns are dropped, so "a\r\n\r\nb" yields [a, b].
    /// </summary>
    [MonoPInvokeCallback(typeof(NativePathsCallback))]
    private static void HandleNativePaths(IntPtr utf8Paths)
    {
        if (utf8Paths == IntPtr.Zero) return;

        string pathsStr = PtrToStringUTF8(utf8Paths);
        if (string.IsNullOrEmpty(pathsStr)) return;

        string[] split = pathsStr.Split(new[] { '\n' }, StringSplitOptions.None);

        var list = new List<string>(split.Length);
        for (int i = 0; i < split.Length; i++)
        {
            var s = split[i];
            if (string.IsNullOrEmpty(s)) continue;

            // Strip a trailing '\r' left by CRLF separators.
            if (s.Length > 0 && s[s.Length - 1] == '\r')
                s = s.Substring(0, s.Length - 1);

            if (!string.IsNullOrEmpty(s))
                list.Add(s);
        }

        if (list.Count == 0) return;

        var arr = list.ToArray();

        // The event is copied first so an unsubscribe between the null check and the call cannot
        // leave it null.
        var evt = OnFilesDropped;
        if (evt != null) evt.Invoke(arr);
    }

    static string PtrToStringUTF8(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;

        // Scans for the terminating zero byte to get the length, then decodes as UTF-8, which
        // PtrToStringAnsi would not do.
        int len = 0;
        while (Marshal.ReadByte(p, len) != 0) len++;
        if (len == 0) return string.Empty;

        byte[] buf = new byte[len];
        Marshal.Copy(p, buf, 0, len);
        return Encoding.UTF8.GetString(buf);
    }

    public static int Install()
    {
        // Registering only while no callback is held avoids re-registering on repeated install
        // retries, but the backend's Install still runs on every call, and any other backend
        // returns 0.
        if (HeldCallback == null)
        {
            HeldCallback = HandleNativePaths;
            NativeSetCallback(HeldCallback);
        }

        switch (Resolve())
        {
            case CWDragDropBackend.MacBundle: return CWDragDropNativeMac.Install();
            case CWDragDropBackend.WindowsDLL: return CWDragDropNativeWindows.Install();
            default: return 0;
        }
    }

    public static void Uninstall()
    {
        switch (Resolve())
        {
            case CWDragDropBackend.MacBundle: CWDragDropNativeMac.Uninstall(); break;
            case CWDragDropBackend.WindowsDLL: CWDragDropNativeWindows.Uninstall(); break;
        }

        // The native pointer is cleared before HeldCallback is released, so the delegate is no
        // longer referenced by this bridge only after native code has been told to drop it.
        NativeSetCallback(null);
        HeldCallback = null;
    }

    public static string GetVersion()
    {
        IntPtr p;
        switch (Resolve())
        {
            case CWDragDropBackend.MacBundle: p = CWDragDropNativeMac.Version(); break;
            case CWDragDropBackend.WindowsDLL: p = CWDragDropNativeWindows.Version(); break;
            default: p = IntPtr.Zero; break;
        }

        if (p == IntPtr.Zero) return string.Empty;
        return Marshal.PtrToStringAnsi(p);
    }
}
