using System.Runtime.InteropServices;

public static partial class ModernFolderPicker
{
    /// <summary>The Windows shell's FileOpenDialog coclass (CLSID_FileOpenDialog); created as IFileOpenDialog.</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogRCW
    {
    }
}
