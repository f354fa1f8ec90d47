using System;
using UnityEngine;

/// <summary>
/// JalnoNor's OS window title: the product name and version.
///
/// The player can set its own title after startup, so this retries from
/// Update until the title takes, up to maxAttempts times.
/// </summary>
public class AppWindowTitle : MonoBehaviour
{
    /// <summary>
    /// What to call the application itself in the OS title bar.
    /// </summary>
    public string titlePrefix = "JalnoNor";

    public string separator = " - ";

    public int maxAttempts = 120;

    public string currentTitle = "";
    public string lastResult = "";
    public bool applied;
    public int attempts;

    public string BuildTitle()
    {
        string version = Application.version;
        // An empty version gives the prefix alone, with no trailing separator.
        return string.IsNullOrEmpty(version) ? titlePrefix : titlePrefix + separator + version;
    }

    void Start()
    {
        // Counting starts again each time the component is started.
        applied = false;
        attempts = 0;
    }

    void Update()
    {
        // The component turns itself off once the title has been set or the tries run out, so
        // Update costs nothing afterwards.
        if (applied || attempts >= maxAttempts)
        {
            enabled = false;
            return;
        }

        // Counted before Apply, so the first try logs as attempt 1; at one try per frame, 120
        // tries is 120 frames.
        attempts++;
        Apply();
    }

    public bool Apply()
    {
        currentTitle = BuildTitle();
        applied = WindowsWindowTitle.SetTitle(currentTitle);
        lastResult = WindowsWindowTitle.lastResult;
        // Logged only on success, and not when the editor reports that it skipped.
        if (applied && attempts > 0 && lastResult != "editor - skipped")
            Debug.Log("[AppWindowTitle] '" + currentTitle + "' " + lastResult +
                " (attempt " + attempts + ")");
        return applied;
    }
}

/// <summary>
/// The macOS window title. On this build it sets nothing and reports "not macOS".
/// </summary>
public static class MacWindowTitle
{
    public static string lastResult = "";

    public static bool SetTitle(string title) { lastResult = "not macOS"; return false; }
}

/// <summary>
/// Sets the Windows window's title by enumerating this process's top-level
/// windows for the Unity player window (class "UnityWndClass") and calling
/// SetWindowTextW on it.
/// </summary>
public static class WindowsWindowTitle
{
    public static string lastResult = "";

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassNameW",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassNameW(IntPtr hWnd, System.Text.StringBuilder name, int max);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowTextW",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetWindowTextW(IntPtr hWnd, string text);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId")]
    private static extern uint GetCurrentProcessId();

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// These statics pass data between SetTitle and the callback, so SetTitle must not run on two
    /// threads at once.
    /// </summary>
    private static uint searchPid;
    private static IntPtr found;
    private static EnumWindowsProc callback;

    public static bool SetTitle(string title)
    {
        try
        {
            searchPid = GetCurrentProcessId();
            // Cleared on each call so a handle from an earlier search is never reused.
            found = IntPtr.Zero;
            // The delegate is created once and kept, so the callback the native
            // side calls stays alive.
            if (callback == null)
                callback = OnWindow;
            // The return value is not checked: stopping the enumeration early also returns false,
            // so success is judged from found.
            EnumWindows(callback, IntPtr.Zero);
            if (found == IntPtr.Zero)
            {
                lastResult = "no UnityWndClass window yet";
                return false;
            }
            bool ok = SetWindowTextW(found, title);
            lastResult = ok ? "set" : "SetWindowTextW failed";
            return ok;
        }
        catch (Exception e)
        {
            lastResult = "error: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Stops at the first visible top-level window of this process whose class
    /// is "UnityWndClass".
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(EnumWindowsProc))]
    private static bool OnWindow(IntPtr hWnd, IntPtr lParam)
    {
        uint pid;
        GetWindowThreadProcessId(hWnd, out pid);
        // Returning true tells EnumWindows to keep going; hidden windows and those of other
        // processes are skipped.
        if (pid != searchPid || !IsWindowVisible(hWnd))
            return true;
        // 64 characters is enough for "UnityWndClass"; longer class names are cut short and so
        // never match.
        System.Text.StringBuilder cls = new System.Text.StringBuilder(64);
        GetClassNameW(hWnd, cls, cls.Capacity);
        if (cls.ToString() != "UnityWndClass")
            return true;
        found = hWnd;
        // Returning false ends the enumeration at the first match.
        return false;
    }
}
