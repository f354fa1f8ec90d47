/// <summary>
/// Set while the native menu bar is installed: the shortcuts its menus own (copy, paste, save...)
/// are then delivered by the menu bar, so the in-app keyboard handlers skip them instead of
/// running them twice.
/// </summary>
public static class CWMenuBarShortcutGate
{
    public static bool SuppressMenuOwnedShortcuts;
}
