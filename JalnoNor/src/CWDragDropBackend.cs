/// <summary>
/// Which native drop hook CWDragDropBridge installs. None resolves to WindowsDLL.
/// </summary>
public enum CWDragDropBackend
{
    None,
    MacBundle,
    WindowsDLL
}
