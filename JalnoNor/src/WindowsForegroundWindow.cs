using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Brings an application's own window to the front.
///
/// Prefers Unity's player window; falls back to any other visible window of this process. When Windows
/// refuses the foreground change, the refusal is recorded in lastResult.
/// </summary>
public static class WindowsForegroundWindow
{
    const int SW_RESTORE = 9;

    /// <summary>Finds this process's main window and brings it forward.
    /// 
    /// The outcome is recorded in lastResult.
    /// </summary>
    public static void BringToFront()
    {
        try
        {
            searchPid  = (uint)GetCurrentProcessId();
            foundUnity = IntPtr.Zero;
            foundAny   = IntPtr.Zero;

            // The delegate is kept in a static field so the GC cannot collect it while native code
            // calls it.
            if (callback == null) { callback = OnWindow; }
            EnumWindows(callback, IntPtr.Zero);

            var target = foundUnity != IntPtr.Zero ? foundUnity : foundAny;
            if (target == IntPtr.Zero)
            {
                lastResult = "no visible window found";
                return;
            }

            // A minimized window is restored first, or bringing it forward would leave it as a
            // taskbar button.
            if (IsIconic(target)) { ShowWindow(target, SW_RESTORE); }

            // Windows may refuse a foreground change from a process that does not have focus. That
            // refusal is recorded, not thrown.
            bool ok = SetForegroundWindow(target);
            lastResult = ok ? "brought to front" : "SetForegroundWindow refused";
        }
        catch (Exception e)
        {
            lastResult = "error: " + e.Message;
        }
    }

    // -- win32 -------------------------------------------------------------------------------

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    static uint searchPid;
    static IntPtr foundUnity;
    static IntPtr foundAny;
    static EnumWindowsProc callback;

    // IL2CPP reverse-p/invoke callback: the method must carry the attribute or the enumeration
    // callback cannot be marshalled.
    [AOT.MonoPInvokeCallback(typeof(EnumWindowsProc))]
    static bool OnWindow(IntPtr hWnd, IntPtr lParam)
    {
        // Static fields carry state instead of lParam, so BringToFront must not run on two threads
        // at once.
        GetWindowThreadProcessId(hWnd, out uint pid);
        if (pid != searchPid) return true;
        if (!IsWindowVisible(hWnd)) return true;

        var cls = new StringBuilder(64);
        GetClassNameW(hWnd, cls, cls.Capacity);

        // Unity's player window.
        if (cls.ToString() == "UnityWndClass")
        {
            foundUnity = hWnd;
            // Returning false stops EnumWindows, which makes it report failure. The return value
            // is not checked, so that is harmless.
            return false;                                   // this is the one - stop enumerating
        }

        // The first visible window is kept only as a fallback, in case no UnityWndClass window
        // turns up.
        if (foundAny == IntPtr.Zero) { foundAny = hWnd; }   // keep looking for Unity's own
        return true;
    }

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr hWnd, StringBuilder name, int max);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int command);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();

    // Why the last call returned what it did, for the diagnostics panel.
    public static string lastResult = "";
}
