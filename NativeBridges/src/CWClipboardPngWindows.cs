using System;
using System.Runtime.InteropServices;

/// <summary>
/// Windows-only helpers for reading native clipboard PNG bytes.
/// </summary>
public static class CWClipboardPngWindows
{
    // 256 MiB safety cap (prevents accidental huge allocations from remote clipboard payloads).
    private const int MaxPngBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Cached so the format is registered once; a failure is cached as 0 and never retried.
    /// </summary>
    private static uint pngFormat;
    private static bool pngFormatResolved;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern UIntPtr GlobalSize(IntPtr hMem);

    private static uint PngFormat()
    {
        if (!pngFormatResolved)
        {
            pngFormatResolved = true;
            try
            {
                // RegisterClipboardFormatW returns the same id for the same name across processes,
                // so this matches the PNG that other apps publish.
                pngFormat = RegisterClipboardFormatW("PNG");
            }
            catch (Exception)
            {
                pngFormat = 0;
            }
        }
        return pngFormat;
    }

    /// <summary>True when the clipboard advertises a native PNG (e.g. Snipping Tool).</summary>
    public static bool HasPng()
    {
        try
        {
            uint fmt = PngFormat();
            if (fmt == 0) return false;
            return IsClipboardFormatAvailable(fmt);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies PNG bytes for the clipboard's registered "PNG" format into a managed array.
    /// Uses the same Windows clipboard ownership rules as other native formats: never free HGLOBALs.
    /// </summary>
    public static byte[] GetPngBytes()
    {
        if (!HasPng()) return null;

        if (!OpenClipboard(IntPtr.Zero)) return null;

        IntPtr hGlobal = IntPtr.Zero;
        IntPtr p = IntPtr.Zero;

        try
        {
            hGlobal = GetClipboardData(PngFormat());
            if (hGlobal == IntPtr.Zero) return null;

            // GlobalSize can exceed the real PNG length because allocations are rounded up; PNG
            // decoding ignores the trailing bytes.
            ulong size = (ulong)GlobalSize(hGlobal).ToUInt64();
            // The cap also keeps the (int) cast in Marshal.Copy below within range.
            if (size == 0 || size > (ulong)MaxPngBytes) return null;

            p = GlobalLock(hGlobal);
            if (p == IntPtr.Zero) return null;

            byte[] bytes = new byte[size];
            Marshal.Copy(p, bytes, 0, (int)size);

            // Minimal PNG signature check (not exhaustive).
            if (bytes.Length < 8 ||
                bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71)
            {
                return null;
            }

            return bytes;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Unlocks only when a lock succeeded; the handle itself belongs to the clipboard and
            // is not freed.
            if (p != IntPtr.Zero && hGlobal != IntPtr.Zero)
                GlobalUnlock(hGlobal);

            CloseClipboard();
        }
    }
}
