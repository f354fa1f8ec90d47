/// <summary>Which native library delivers files dropped on the window; None lets the bridge pick.</summary>
public enum CWDragDropBackend
{
    None,
    MacBundle,
    WindowsDLL
}
