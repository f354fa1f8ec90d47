/*
 * Reads file paths from the Windows clipboard's CF_HDROP drop list, keeping only paths that are
 * not existing directories. HasFiles checks format availability. GetFilePaths opens the clipboard,
 * walks the drop handle by index and closes the clipboard in finally. Null means no files, a
 * failure, or nothing left after filtering.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public static class CWClipboardFilesWindows
{
    private const uint CF_HDROP = 15;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFileW(
        IntPtr hDrop,
        uint iFile,
        [Out] StringBuilder lpszFile,
        uint cch);

    public static bool HasFiles()
    {
        try
        {
            return IsClipboardFormatAvailable(CF_HDROP);
        }
        catch (Exception e)
        {
            return false;
        }
    }

    public static string[] GetFilePaths()
    {
        if (!HasFiles()) return null;

        if (!OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            IntPtr hDrop = GetClipboardData(CF_HDROP);
            if (hDrop == IntPtr.Zero) return null;

            // Index 0xFFFFFFFF asks DragQueryFileW for the file count instead of a name; a count
            // above 4096 returns null.
            uint count = DragQueryFileW(hDrop, 0xFFFFFFFF, null, 0);
            if (count == 0 || count > 4096) return null;

            var list = new List<string>((int)count);

            for (uint i = 0; i < count; i++)
            {
                // With a null buffer the call returns the name length without the terminator, so
                // cch gets one extra slot: a 10-character path uses cch 11.
                uint nameLen = DragQueryFileW(hDrop, i, null, 0);
                if (nameLen == 0) continue;

                var sb = new StringBuilder((int)nameLen + 1);
                if (DragQueryFileW(hDrop, i, sb, nameLen + 1) == 0) continue;

                string p = sb.ToString();
                if (string.IsNullOrEmpty(p)) continue;

                // Optional: skip directories
                try
                {
                    // If this check throws, the catch below lets the path through and it is still
                    // added.
                    if (Directory.Exists(p)) continue;
                }
                catch (Exception e)
                {
                    // ignore
                }

                list.Add(p);
            }

            return list.Count > 0 ? list.ToArray() : null;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            // Runs on every exit after a successful OpenClipboard, early returns included, so the
            // clipboard is not left open.
            CloseClipboard();
        }
    }
}
