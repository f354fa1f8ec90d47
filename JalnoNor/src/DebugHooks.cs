/// <summary>
/// Holds one process-wide flag, which stays false until some code sets it.
/// </summary>
public static class DebugHooks {
    public static bool enabled;
}
