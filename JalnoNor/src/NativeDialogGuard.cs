using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Stops the Return/Space key that closed a native dialog from also being acted on by the
/// plugin's own UI afterwards.
///
/// Arm() is called right before a blocking native dialog opens. It drops keyboard focus in
/// the registered UI, and while armed every Return / keypad Enter / Space key-down and every
/// navigation submit on that UI is swallowed. The guard disarms once the submit keys are no
/// longer held (checked from the second frame after arming on), or after maxArmedSeconds.
///
/// KeysMayBeFromDialog() lets keyboard shortcuts ask whether a key may still belong to a
/// dialog: true while armed, or when the last frame took longer than stallSeconds.
/// </summary>
public class NativeDialogGuard : MonoBehaviour
{
    /// <summary>Longest the guard stays armed after a dialog was opened.</summary>
    public float  maxArmedSeconds = 2f;

    /// <summary>A frame this long is treated as a dialog having been up.</summary>
    public float  stallSeconds = 0.5f;

    /// <summary>
    /// These are public state fields for inspection. The counters only ever go up.
    /// </summary>
    public bool   armed;
    public int    armedFrame;
    public float  armedTime;
    public int    armCount;
    public int    swallowedCount;
    public int    shortcutIgnoredCount;

    /// <summary>
    /// There is one guard per process, created lazily by every static entry point.
    /// </summary>
    static NativeDialogGuard instance;
    VisualElement root;

    /// <summary>
    /// AutoCreate also runs on first use, so calls made before the scene loads still get an
    /// instance.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        if (instance != null) return;
        var go = new GameObject("NativeDialogGuard");
        // The guard and its registered callbacks outlive scene loads.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<NativeDialogGuard>();
    }

    public static void Register(VisualElement uiRoot)
    {
        AutoCreate();
        instance.Attach(uiRoot);
    }

    /// <summary>Call right before opening a blocking native dialog.</summary>
    public static void Arm()
    {
        AutoCreate();
        instance.ArmNow();
    }

    /// <summary>True if a keyboard shortcut should be ignored this event because a native
    /// dialog may just have closed.</summary>
    public static bool KeysMayBeFromDialog()
    {
        AutoCreate();
        // A blocking dialog freezes the player loop, so the next frame's delta is long. For
        // example, a dialog held open for 3 s gives a delta of about 3 s, which is over 0.5 and so
        // counts as a stall.
        bool b = instance.armed || UnityEngine.Time.unscaledDeltaTime > instance.stallSeconds;
        if (b) instance.shortcutIgnoredCount++;
        return b;
    }

    void Attach(VisualElement uiRoot)
    {
        // Registering the same root again does nothing, so callbacks are never attached twice.
        // Switching roots unregisters the old one first.
        if (root == uiRoot) return;
        if (root != null)
        {
            root.UnregisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
            root.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }
        root = uiRoot;
        if (root != null)
        {
            // TrickleDown lets the guard see the event before the focused element's handlers do,
            // so it can stop it in time.
            root.RegisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
            root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }
    }

    void ArmNow()
    {
        armCount++;
        armed = true;
        armedFrame = Time.frameCount;
        armedTime = Time.unscaledTime;

        // Drop keyboard focus so no field or button acts on the key that closes the dialog.
        if (root != null && root.panel != null && root.panel.focusController != null)
        {
            var focused = root.panel.focusController.focusedElement as VisualElement;
            if (focused != null) focused.Blur();
        }
    }

    void Update()
    {
        if (!armed) return;
        // No key check runs on the arming frame or the next one. For example, if armed on frame
        // 100, the first check is on frame 102.
        if (Time.frameCount < armedFrame + 2) return;
        // The time cap disarms the guard even if a submit key is still held, for example Space
        // held down.
        if (Time.unscaledTime - armedTime > maxArmedSeconds) { armed = false; return; }
        // The guard disarms as soon as none of the submit keys is down.
        if (!SubmitKeyHeld()) armed = false;
    }

    static bool SubmitKeyHeld()
    {
        var kb = Keyboard.current;
        // With no keyboard device, the keys count as not held.
        if (kb == null) return false;
        return kb.enterKey.isPressed || kb.numpadEnterKey.isPressed
            || kb.spaceKey.isPressed;
    }

    void OnSubmit(NavigationSubmitEvent evt)
    {
        if (!armed) return;
        // StopImmediatePropagation also stops any other handlers on this root.
        swallowedCount++;
        ((EventBase)evt).StopImmediatePropagation();
    }

    void OnKeyDown(KeyDownEvent evt)
    {
        if (!armed) return;
        // Only Return, keypad Enter and Space are swallowed. Other keys pass through while armed.
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter
            && evt.keyCode != KeyCode.Space) return;
        swallowedCount++;
        ((EventBase)evt).StopImmediatePropagation();
    }
}
/// <summary>
/// Each wrapper arms the guard before the dialog opens, so focus is dropped first. The finally
/// block resumes progress even if the dialog throws.
/// </summary>
public static class NativeDialogs
{
    public static System.Collections.Generic.IList<TriLibCore.SFB.ItemWithStream> OpenFilePanel(string title, string directory, string extension, bool multiselect)
    {
        NativeDialogGuard.Arm();
        CWProgressModel.Pause("Waiting for the file dialog");
        try   { return TriLibCore.SFB.StandaloneFileBrowser.OpenFilePanel(title, directory, extension, multiselect); }
        finally { CWProgressModel.Resume(); }
    }

    public static System.Collections.Generic.IList<TriLibCore.SFB.ItemWithStream> OpenFilePanel(string title, string directory, TriLibCore.SFB.ExtensionFilter[] extensions, bool multiselect)
    {
        NativeDialogGuard.Arm();
        CWProgressModel.Pause("Waiting for the file dialog");
        try   { return TriLibCore.SFB.StandaloneFileBrowser.OpenFilePanel(title, directory, extensions, multiselect); }
        finally { CWProgressModel.Resume(); }
    }

    public static System.Collections.Generic.IList<TriLibCore.SFB.ItemWithStream> OpenFolderPanel(string title, string directory, bool multiselect)
    {
        NativeDialogGuard.Arm();
        CWProgressModel.Pause("Waiting for the file dialog");
        try   { return TriLibCore.SFB.StandaloneFileBrowser.OpenFolderPanel(title, directory, multiselect); }
        finally { CWProgressModel.Resume(); }
    }

    public static TriLibCore.SFB.ItemWithStream SaveFilePanel(string title, string directory, string defaultName, string extension)
    {
        NativeDialogGuard.Arm();
        CWProgressModel.Pause("Waiting for the file dialog");
        try   { return TriLibCore.SFB.StandaloneFileBrowser.SaveFilePanel(title, directory, defaultName, extension); }
        finally { CWProgressModel.Resume(); }
    }

    public static TriLibCore.SFB.ItemWithStream SaveFilePanel(string title, string directory, string defaultName, TriLibCore.SFB.ExtensionFilter[] extensions)
    {
        NativeDialogGuard.Arm();
        CWProgressModel.Pause("Waiting for the file dialog");
        try   { return TriLibCore.SFB.StandaloneFileBrowser.SaveFilePanel(title, directory, defaultName, extensions); }
        finally { CWProgressModel.Resume(); }
    }
}
