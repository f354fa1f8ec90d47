/*
 * Mac menu-bar layer whose methods accept their arguments and do nothing, with Install returning 0
 * and Version a null pointer.
 */
using System;
public static class CWMenuBarNativeMac
{
    /// <summary>
    /// Produces NUL-terminated UTF-8: null or empty input yields a single zero byte, and "ab"
    /// yields 3 bytes.
    /// </summary>
    static byte[] ToUtf8(string s)
    {
        if (string.IsNullOrEmpty(s))
            return new byte[1]; // NUL
        int n = System.Text.Encoding.UTF8.GetByteCount(s);
        var buf = new byte[n + 1];
        System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, buf, 0);
        buf[n] = 0;
        return buf;
    }
    public static void SetCallback(CWMenuBarBridge.MenuCommandCallback cb) { }
    public static int Install() { return 0; }
    public static void Uninstall() { }
    public static void SetMenuJson(string json) { }
    public static void SetItemEnabled(string token, int enabled) { }
    public static void SetItemChecked(string token, int checkedState) { }
    public static void SetItemLabel(string token, string label) { }
    public static IntPtr Version() { return IntPtr.Zero; }
}
