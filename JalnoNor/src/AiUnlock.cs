using UnityEngine;

/// <summary>
/// Whether the AI tools are switched on: a plain boolean saved with UserPreferences,
/// default off.
/// </summary>
public static class AiUnlock
{
    /// <summary>
    /// GateTag is not used by the methods shown here.
    /// </summary>
    public const string GateTag = "ai";

    /// <summary>Default off: a fresh install, and any install that never saw the toggle, is unchanged.</summary>
    public static bool IsEnabled()
    {
        return UserPreferences.GetAiToolsEnabled(fallback: false);
    }

    public static void Save(bool on)
    {
        // This writes only the flag. Callers that need gate side effects go through
        // AiToolsGate.SetEnabled.
        UserPreferences.SaveAiToolsEnabled(on);
    }
}
