using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Flushes the Input System keyboard device whenever the application gains or loses focus.
///
/// When the player pulls up a native dialog (file picker, share sheet, permission
/// prompt) Unity loses focus. Input System keeps whatever key state it had at that moment,
/// so a key held down before the dialog can be reported back as still down.
///
/// The component builds itself after the first scene loads via RuntimeInitializeOnLoadMethod,
/// so no scene wiring is needed.
/// </summary>
public class FocusInputReset : MonoBehaviour
{
    /// <summary>How many times the keyboard has been flushed.</summary>
    public int resetCount = 0;
    /// <summary>Last focus state seen.</summary>
    public bool lastFocusState = true;

    private static FocusInputReset instance;

    /// <summary>
    /// Creates the singleton after the first scene loads. DontDestroyOnLoad keeps it alive
    /// across scene transitions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        // Guards against a second instance if AutoCreate runs again.
        if (instance != null) return;
        GameObject go = new GameObject("FocusInputReset");
        // Keeps the object alive across scene loads so focus changes are caught in every scene.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<FocusInputReset>();
    }

    public void OnApplicationFocus(bool focused)
    {
        lastFocusState = focused;
        // Resets on both gaining and losing focus, so no key held at the switch is reported as
        // still down afterwards.
        ResetKeyboard();
    }

    /// <summary>
    /// Tells Input System to reset the keyboard device. Mouse and pen state is left alone.
    /// </summary>
    public void ResetKeyboard()
    {
        var kb = Keyboard.current;
        // No keyboard device is present on some platforms; nothing is reset and the count is not
        // bumped.
        if (kb == null) return;
        InputSystem.ResetDevice(kb);
        resetCount++;
    }
}
