/*
 * Routes menu-bar calls to the Mac native layer and turns native command callbacks into the
 * managed OnMenuCommand event. Every call goes through Resolve, which yields None unless Backend
 * is set, so by default each call does nothing and Install returns 0. Install registers
 * HandleNativeCommand once through HeldCallback. Uninstall removes the native menu first, then
 * clears the callback.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
public static class CWMenuBarBridge
{
    [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
    public delegate void MenuCommandCallback(IntPtr utf8Token);
    public static CWMenuBarBackend Backend;
    static CWMenuBarBackend Resolve()
    {
        if (Backend != CWMenuBarBackend.None)
            return Backend;
        return CWMenuBarBackend.None;
    }
    /// <summary>
    /// Kept in a static field so the delegate handed to native code is not garbage-collected while
    /// native code can still call it.
    /// </summary>
    public static MenuCommandCallback HeldCallback;
    public static event Action<string> OnMenuCommand;
    static void NativeSetCallback(MenuCommandCallback cb)
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.SetCallback(cb);
    }
    public static int Install()
    {
        if (HeldCallback == null)
        {
            // Created only once; repeated Install calls keep the registered callback.
            HeldCallback = new MenuCommandCallback(HandleNativeCommand);
            NativeSetCallback(HeldCallback);
        }
        return Resolve() == CWMenuBarBackend.MacBundle ? CWMenuBarNativeMac.Install() : 0;
    }
    public static void Uninstall()
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.Uninstall();
        NativeSetCallback(null);
        HeldCallback = null;
    }
    public static void SetMenu(string json)
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.SetMenuJson(json);
    }
    public static void SetEnabled(string token, bool enabled)
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.SetItemEnabled(token, enabled ? 1 : 0);
    }
    public static void SetChecked(string token, bool isChecked)
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.SetItemChecked(token, isChecked ? 1 : 0);
    }
    public static void SetLabel(string token, string label)
    {
        if (Resolve() == CWMenuBarBackend.MacBundle) CWMenuBarNativeMac.SetItemLabel(token, label);
    }
    public static string GetVersion()
    {
        IntPtr p = Resolve() == CWMenuBarBackend.MacBundle ? CWMenuBarNativeMac.Version() : IntPtr.Zero;
        return p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p);
    }
    /// <summary>
    /// Required for callbacks from native code under ahead-of-time compilation, which also requires
    /// the method to be static.
    /// </summary>
    [MonoPInvokeCallback(typeof(MenuCommandCallback))]
    static void HandleNativeCommand(IntPtr utf8Token)
    {
        if (utf8Token == IntPtr.Zero)
            return;
        var token = PtrToStringUTF8(utf8Token);
        if (string.IsNullOrEmpty(token))
            return;
        // Copying the event to a local avoids a race with a concurrent unsubscribe between the
        // null check and the call.
        var h = OnMenuCommand;
        if (h != null)
            h(token);
    }
    /// <summary>
    /// Scans for the terminating NUL, then decodes the bytes as UTF-8; for the bytes 'a','b',0, len
    /// becomes 2.
    /// </summary>
    static string PtrToStringUTF8(IntPtr p)
    {
        if (p == IntPtr.Zero)
            return null;
        int len = 0;
        while (Marshal.ReadByte(p, len) != 0)
            len++;
        if (len == 0)
            return string.Empty;
        var bytes = new byte[len];
        Marshal.Copy(p, bytes, 0, len);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
