using AOT;
using UnityEngine;

/// <summary>
/// macOS "Open" requests.
///
/// Finder delivers a double-click or an "Open" command NOT as a command-line argument but as an Apple
/// Event. This holds the state of the hook that receives them; on any other player it is not installed.
/// </summary>
public static class MacOpenDocumentHook
{
    /// <summary>True once the hook is in place.</summary>
    public static bool installed;

    /// <summary>How many open calls have arrived since the hook went in.</summary>
    public static int callsReceived;

    /// <summary>How many files those calls carried.</summary>
    public static int filesReceived;

    /// <summary>
    /// Installs the hook where the player supports it.
    /// </summary>
    public static void Install()
    {
        // On this player Install only records why it did nothing. installed stays false, so
        // OnDeepLink in OSOpenBootstrap is the one that takes file URLs.
        installedNote = "not a macOS player";
    }

    /// <summary>Why the hook is, or is not, in place.</summary>
    public static string installedNote = "";

    /// <summary>Last hook failure, for the diagnostics panel.</summary>
    public static string lastError = "";
}
