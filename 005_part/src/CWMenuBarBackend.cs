/// <summary>Which native library drives the system menu bar; None means the in-app menu only.</summary>
public enum CWMenuBarBackend
{
    None,
    MacBundle
}
