/// <summary>Which native library serves the clipboard; None lets the bridge pick for the platform.</summary>
public enum CWClipboardBackend
{
    None,
    MacBundle,
    WindowsDLL,
    IOSNative
}
