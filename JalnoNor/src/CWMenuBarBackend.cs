/// <summary>
/// Which native menu bar CWMenuBarBridge drives. None leaves every menu call skipped.
/// </summary>
public enum CWMenuBarBackend
{
    None,
    MacBundle
}
