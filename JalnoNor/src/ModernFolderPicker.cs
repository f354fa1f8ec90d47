/*
 * Asks the user for a folder and returns its path, or null when nothing usable was chosen.
 * PickFolder first drives the Windows shell's file-open dialog in folder mode through COM interop.
 * Any exception on that path is logged, and the request is then repeated through
 * StandaloneFileBrowser. The dialog, start-folder and result COM objects are each released in the
 * method that obtains them. The returned path is copied out of native memory before that memory is
 * freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TriLibCore.SFB;
using UnityEngine;

public static partial class ModernFolderPicker
{
    /// <summary>
    /// These flags are ORed into the dialog's current options in PickFolderWindows.
    /// </summary>
    private const uint FOS_PICKFOLDERS = 0x20;
    private const uint FOS_FORCEFILESYSTEM = 0x40;
    private const uint FOS_PATHMUSTEXIST = 0x800;
    /// <summary>
    /// This display-name kind is passed to GetDisplayName to request a file-system path string.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const int S_OK = 0;

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid, out IShellItem ppv);

    public static string PickFolder(string title, string startDir)
    {
        NativeDialogGuard.Arm();
        try
        {
            // A cancelled dialog returns null here without an exception, so cancelling never opens
            // the fallback.
            return PickFolderWindows(title, startDir);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ModernFolderPicker] Modern dialog failed, using fallback: " + e.Message);
            return PickFolderFallback(title, startDir);
        }
    }

    public static string PickFolderFallback(string title, string startDir)
    {
        NativeDialogGuard.Arm();
        // A null start folder becomes an empty string, and only the first returned item is used.
        IList<ItemWithStream> items = StandaloneFileBrowser.OpenFolderPanel(title, startDir ?? "", false);
        if (items == null || items.Count == 0 || string.IsNullOrEmpty(items[0].Name)) return null;

        string path = items[0].Name;
        // Some backends hand back a file; use its folder instead.
        if (File.Exists(path) || (!Directory.Exists(path) && Path.HasExtension(path)))
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) path = dir;
        }
        return path;
    }

    private static string PickFolderWindows(string title, string startDir)
    {
        IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialogRCW();
        try
        {
            uint options;
            // Reading the options first keeps the dialog's defaults and only adds the three flags.
            dialog.GetOptions(out options);
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
            if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);

            if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir))
            {
                IShellItem folder;
                Guid iid = typeof(IShellItem).GUID;
                // A start folder that fails to parse is skipped, and the dialog opens at its
                // default location. A parsed item is released right after SetFolder.
                if (SHCreateItemFromParsingName(startDir, IntPtr.Zero, ref iid, out folder) == S_OK && folder != null)
                {
                    dialog.SetFolder(folder);
                    Marshal.ReleaseComObject(folder);
                }
            }

            // Show is declared PreserveSig, so a cancel comes back as a non-zero HRESULT and
            // yields null. The other interface methods throw on failing HRESULTs; PickFolder
            // catches those and falls back. Passing the active window as owner makes the dialog
            // modal to it.
            if (dialog.Show(GetActiveWindow()) != S_OK) return null;

            IShellItem result;
            dialog.GetResult(out result);
            if (result == null) return null;
            try
            {
                IntPtr pszPath;
                result.GetDisplayName(SIGDN_FILESYSPATH, out pszPath);
                if (pszPath == IntPtr.Zero) return null;
                string path = Marshal.PtrToStringUni(pszPath);
                // The shell allocates this string with the COM task allocator, so it is freed with
                // FreeCoTaskMem after being copied into a managed string.
                Marshal.FreeCoTaskMem(pszPath);
                return path;
            }
            finally
            {
                Marshal.ReleaseComObject(result);
            }
        }
        finally
        {
            // This outer finally also runs on every early return, so the dialog is released on
            // cancel and on failure.
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// For an IUnknown-based interface, the declared method order maps to the native vtable slots.
    /// Methods here must therefore keep their order and stay declared even when unused.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig]
        int Show(IntPtr hwndParent);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
        void AddPlace(IShellItem psi, uint fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr pFilter);
        void GetResults(out IntPtr ppenum);
        void GetSelectedItems(out IntPtr ppsai);
    }

    /// <summary>
    /// The same vtable-order rule applies here; only GetDisplayName is called.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }
}
