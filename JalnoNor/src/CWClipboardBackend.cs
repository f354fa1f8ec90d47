/// <summary>
/// Which native clipboard library CWClipboardBridge talks to. None resolves to WindowsDLL.
/// </summary>
public enum CWClipboardBackend
{
    None,
    MacBundle,
    WindowsDLL,
    IOSNative
}
