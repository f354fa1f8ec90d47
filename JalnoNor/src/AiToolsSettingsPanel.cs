/*
 * Builds and runs the AI-tools settings page inside a UIDocument. Initialize wires the master
 * toggle, and if the body element exists it builds the body, shows whether a key is stored and
 * applies the enabled look. Picking a service saves the choice and shows or hides the
 * NanoBanana-only elements collected by G, together with the Comfy block. The key, prompt and
 * model are read from and written to NanoBananaKeyStore. Key status appears on the panel's own
 * status line, and other messages go to the status bar through Report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings page for the AI tools: the master toggle plus the NanoBanana API key,
/// the editable parameter prompt and the model override.
/// </summary>
public class AiToolsSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// SetEnabled uses this to switch the tools on or off. If it is still null after a scene
    /// lookup, the choice is written straight through AiUnlock.Save instead.
    /// </summary>
    [Tooltip("Optional. Found at runtime if left empty.")]
    public AiToolsGate gate;

    /// <summary>
    /// Report looks this up lazily. BuildBody also hands it to the Comfy block when that block has
    /// none of its own.
    /// </summary>
    [Tooltip("Optional. Found at runtime if left empty; carries the 'Settings saved' lines.")]
    public StatusBarController statusBar;

    [Tooltip("Optional. Found at runtime if left empty; supplies the checkbox tick graphic.")]
    public UIThemeController mpCheckboxTheme;

    /// <summary>
    /// BuildBody first searches the scene, inactive objects included, and then adds a component to
    /// this GameObject. After BuildBody this is therefore never null.
    /// </summary>
    public ComfyUiSettingsBlock comfyBlock;

    /// <summary>
    /// These UI references stay null until Initialize finds the elements or BuildBody creates them.
    /// Every method that touches them checks for null first, so calling those methods early does
    /// nothing.
    /// </summary>
    private UnityEngine.UIElements.Toggle toggle;
    private VisualElement body;
    private TextField keyField;
    private TextField modelField;
    private TextField promptField;
    private Label statusLine;

    /// <summary>
    /// Service-specific blocks, kept so switching between NanoBanana and Comfy can
    /// show or hide them together.
    /// </summary>
    private readonly List<VisualElement> googleOnly = new List<VisualElement>();
    /// <summary>
    /// The service selector. ApplyBackendLook keeps it in step with the stored choice.
    /// </summary>
    private SegmentedControl backendSeg;

    /// <summary>
    /// A non-null aiGate replaces the inspector value. Otherwise the inspector gate is kept, or one
    /// is found in the scene. The toggle is wired even when there is no body element, but the body
    /// is built only if "ai-tools-body" exists.
    /// </summary>
    public void Initialize(UIDocument doc, AiToolsGate aiGate)
    {
        if (aiGate != null) gate = aiGate;
        if (gate == null) gate = FindObjectOfType<AiToolsGate>(true);

        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        toggle = root.Q<UnityEngine.UIElements.Toggle>("ai-tools-toggle");
        body = root.Q("ai-tools-body");

        if (toggle != null)
        {
            if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
            CheckboxToggle.Attach(toggle, mpCheckboxTheme);
            // The stored state is set silently, so loading it does not fire the change callback
            // and run SetEnabled, which would save and report again. Refresh is then called
            // explicitly, because no change event fires after a silent set.
            bool on = AiUnlock.IsEnabled();
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
            // Only user changes reach this callback, and they go through SetEnabled.
            toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
        }

        // Without a body, only the toggle works. RefreshStatus and ApplyEnabledLook then have
        // nothing to act on.
        if (body == null) return;

        BuildBody();
        RefreshStatus();
        ApplyEnabledLook(AiUnlock.IsEnabled());
    }

    /// <summary>
    /// Called from the toggle or from outside. It saves the state through the gate, or through
    /// AiUnlock when there is no gate. It then brings the checkbox in line, shows or hides the body
    /// and reports.
    /// </summary>
    public void SetEnabled(bool on)
    {
        if (gate == null) gate = FindObjectOfType<AiToolsGate>(true);
        if (gate != null) gate.SetEnabled(on);
        else AiUnlock.Save(on);

        // When the call came from the toggle callback, the value already matches, so nothing is
        // set again. A mismatched value is set silently, so the callback does not run this method
        // again.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }

        ApplyEnabledLook(on);
        Report(on
            ? "AI tools on. The AI Brush is in the tool dock."
            : "AI tools off.");
    }

    // ------------------------------------------------------------------ build

    private void BuildBody()
    {
        // ----- which service the AI Brush talks to, and where it lives.
        body.Add(Section("IMAGE SERVICE"));

        // On change, the choice is saved, visibility is reapplied and a message is shown. Any
        // value other than "comfy" gets the NanoBanana message.
        backendSeg = new SegmentedControl(mpCheckboxTheme);
        backendSeg.onChange = v =>
        {
            AiBrushBackend.Save(v);
            ApplyBackendLook();
            Report(v == "comfy"
                ? "AI Brush now uses ComfyUI at " + ComfyUiSettings.Url() + "."
                : "AI Brush now uses Google NanoBanana.");
        };
        // The selected option starts from AiBrushBackend.Load(), so the selector opens on the
        // saved service.
        VisualElement backendRow = backendSeg.Build(
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option
                {
                    value = "google",
                    label = "Google",
                    tooltip = "Google's NanoBanana image service. Needs your own API key; " +
                              "each try is billed to that account."
                },
                new SegmentedControl.Option
                {
                    value = "comfy",
                    label = "ComfyUI",
                    tooltip = "A ComfyUI server you run yourself, usually on this computer. " +
                              "No key, no per-try charge - it uses your graphics card."
                }
            },
            AiBrushBackend.Load());
        backendRow.style.marginTop = 4;
        body.Add(backendRow);

        if (comfyBlock == null) comfyBlock = FindObjectOfType<ComfyUiSettingsBlock>(true);
        if (comfyBlock == null) comfyBlock = gameObject.AddComponent<ComfyUiSettingsBlock>();
        // The panel's status bar is shared only when the block has none assigned.
        if (comfyBlock.statusBar == null) comfyBlock.statusBar = statusBar;
        body.Add(comfyBlock.Build());

        // Every element wrapped in G is hidden while the Comfy service is chosen. Unwrapped
        // elements, such as the service selector, the prompt box and its reset button, stay
        // visible for both services.
        body.Add(G(Section("IMAGE SERVICE API KEY")));

        body.Add(G(Body("The AI Brush sends the square you click on to Google's image " +
            "service and paints the answer back. That needs an API key from your own " +
            "Google AI Studio account, and the pictures it makes are billed to that account.")));

        Button getKey = new Button(OnGetKey);
        getKey.text = "Get a key at aistudio.google.com";
        getKey.AddToClassList("mesh-btn-row");
        getKey.style.marginTop = 8;
        getKey.tooltip = "Opens https://aistudio.google.com/apikey in your web browser. " +
            "Sign in, press Create API key, and copy it into the box below. " +
            "Image generation is a paid feature, so that Google Cloud project needs " +
            "billing switched on - the free tier will not generate pictures.";
        body.Add(G(getKey));

        // The key box is masked. It never shows the stored key, only what is being typed, and
        // OnSave empties it after a successful save.
        keyField = NanoBananaWidgets.Line(password: true);
        Flush(keyField);
        keyField.style.marginTop = 6;
        body.Add(G(keyField));

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6;

        Button save = new Button(OnSave);
        save.text = "Save";
        save.AddToClassList("mesh-btn-row");
        save.style.flexGrow = 1;
        save.style.marginRight = 6;
        save.tooltip = "Store this key on this machine.";
        row.Add(save);

        Button clear = new Button(OnClear);
        clear.text = "Clear";
        clear.AddToClassList("mesh-btn-row");
        clear.style.width = 70;
        clear.tooltip = "Forget the stored key. The brush will refuse to run until a new one is saved.";
        row.Add(clear);

        body.Add(G(row));

        // Starts empty. RefreshStatus fills it at the end of Initialize.
        statusLine = new Label("");
        statusLine.style.fontSize = 11;
        statusLine.style.whiteSpace = WhiteSpace.Normal;
        statusLine.style.marginTop = 6;
        body.Add(G(statusLine));

        body.Add(G(Body("WHERE IT IS KEPT: in a small file in JalnoNor's own data folder, " +
            "next to your registration. It is scrambled so it is not sitting in plain text in a " +
            "backup or a screen recording - but that is not real encryption, and anyone with " +
            "access to this machine could read it back. Use a key you are willing to replace.")));

        // ----- the editable request. This one stays visible for ComfyUI too.
        body.Add(Section("WHAT TO DO WITH THE PATCH"));

        body.Add(Body("Sent with every square you click. Say what the surface should " +
            "look like - the framing is handled for you below. Saved as you type."));

        promptField = NanoBananaWidgets.Multiline(90f);
        Flush(promptField);
        promptField.SetValueWithoutNotify(NanoBananaKeyStore.LoadPrompt());
        // The prompt is saved on every keystroke. The error output is discarded, so a failed save
        // leaves no message.
        promptField.RegisterValueChangedCallback(evt => NanoBananaKeyStore.SavePrompt(evt.newValue, out _));
        body.Add(promptField);

        Button resetPrompt = new Button(OnResetPrompt);
        resetPrompt.text = "Reset to default";
        resetPrompt.AddToClassList("mesh-btn-row");
        resetPrompt.style.marginTop = 6;
        resetPrompt.tooltip = "Put the sentence JalnoNor ships with back in the box.";
        body.Add(resetPrompt);

        // ----- the half the user cannot reach, shown so it is not a mystery.
        body.Add(G(Section("JALNONOR ALWAYS ADDS")));

        body.Add(G(Body("You cannot change this part. It is what keeps the answer " +
            "lined up with the square it came from, so it can be painted back exactly where it was taken.")));

        // Display only: this panel shows the fixed text and does not send it anywhere itself.
        Label framing = NanoBananaWidgets.ReadOnlyBlock(
            "Return a single image. Keep the exact same framing, composition, scale, rotation and " +
            "proportions as the input - every feature must stay at the same position in the frame. " +
            "Fill the whole frame edge to edge. Do not add, remove or move any objects, do not crop, " +
            "do not zoom, do not add borders, text, watermarks, drop shadows or a background. " +
            "This is a flat texture patch, not a scene.");
        framing.style.marginLeft = 0; framing.style.marginRight = 0;
        body.Add(G(framing));

        // ----- model
        body.Add(G(Section("MODEL")));

        modelField = NanoBananaWidgets.Line(password: false);
        Flush(modelField);
        modelField.SetValueWithoutNotify(NanoBananaKeyStore.LoadModel());
        // Same pattern as the prompt: the model is saved on every change, and any error is
        // dropped.
        modelField.RegisterValueChangedCallback(evt => NanoBananaKeyStore.SaveModel(evt.newValue, out _));
        body.Add(G(modelField));

        body.Add(G(Body("Leave this alone unless the service has told you to use a different model name. " +
            "Default: gemini-3.1-flash-image")));

        // Runs after every G element has been registered. Calling it earlier would leave the later
        // elements visible for Comfy.
        ApplyBackendLook();
    }

    /// <summary>Marks an element as part of the NanoBanana group, for the backend switch.</summary>
    private VisualElement G(VisualElement el)
    {
        // Returns the same element, so a call can be nested inside body.Add.
        googleOnly.Add(el);
        return el;
    }

    /// <summary>
    /// Reads the stored service, not the selector's value. For example, a stored "comfy" sets every
    /// registered element to display None and makes the Comfy block visible. Null entries are
    /// skipped, and the selector is reset only when it disagrees with the stored value.
    /// </summary>
    public void ApplyBackendLook()
    {
        bool comfy = AiBrushBackend.UseComfy();
        for (int i = 0; i < googleOnly.Count; i++)
        {
            if (googleOnly[i] != null)
                googleOnly[i].style.display = comfy ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (comfyBlock != null) comfyBlock.SetVisible(comfy);
        if (backendSeg != null && backendSeg.Value != AiBrushBackend.Load())
            backendSeg.SetValue(AiBrushBackend.Load());
    }

    /// <summary>
    /// Forces the text fields and the read-only framing box flush with the rest of the block.
    /// </summary>
    private static void Flush(VisualElement el)
    {
        if (el == null) return;
        el.style.marginLeft = 0;
        el.style.marginRight = 0;
    }

    private static Label Section(string text) { var l = NanoBananaWidgets.SectionLabel(text); l.style.marginLeft = 0; return l; }
    private static Label Body(string text) { var l = NanoBananaWidgets.Body(text); l.style.marginLeft = 0; l.style.marginRight = 0; return l; }

    private void ApplyEnabledLook(bool on)
    {
        // When off, the body is both disabled and removed from the layout. Opacity is held at 1.
        if (body == null) return;
        body.SetEnabled(on);
        body.style.opacity = 1f;
        body.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ------------------------------------------------------------------ handlers

    private void OnGetKey()
    {
        // Opens the key page in the default browser and echoes that on the status bar.
        Application.OpenURL("https://aistudio.google.com/apikey");
        Report("Opening https://aistudio.google.com/apikey in your browser.");
    }

    private void OnSave()
    {
        // A missing field counts as empty. Input of spaces only, such as "   ", trims to length 0
        // and gets the same warning, so nothing is saved.
        string typed = keyField != null ? keyField.value : "";

        // An empty Save is ignored rather than read as "delete". A text box that vanishes
        // when the field is blanked looks like data loss, and there is already a Clear
        // button for the case where that is what is wanted.
        if (string.IsNullOrEmpty(typed) || typed.Trim().Length == 0)
        {
            SetStatus("Nothing typed - the stored key was left alone. Use Clear to remove it.", NanoBananaWidgets.Warn);
            return;
        }

        string error;
        // The store's own error text is shown in the warning colour. The typed key stays in the
        // box so it can be corrected.
        if (!NanoBananaKeyStore.SaveApiKey(typed, out error))
        {
            SetStatus(error, NanoBananaWidgets.Warn);
            return;
        }

        // The box is emptied so the key is not left on screen. RefreshStatus then shows only the
        // masked stored form.
        keyField.SetValueWithoutNotify("");
        RefreshStatus();
        Report("API key saved.");
    }

    private void OnClear()
    {
        string error;
        // Clearing is a save of an empty string. The result is ignored, and the status line comes
        // from reading the store back.
        NanoBananaKeyStore.SaveApiKey("", out error);
        if (keyField != null) keyField.SetValueWithoutNotify("");
        RefreshStatus();
        Report("API key cleared.");
    }

    private void OnResetPrompt()
    {
        // The same text that this button writes both to the store and to the box. Setting the box
        // silently stops the value-changed callback from saving it a second time.
        const string defaultPrompt = "Upscale this surface patch and make it look photorealistic. " +
            "Add fine, believable material detail - grain, wear, small imperfections - and keep the colors it already has.";
        string error;
        NanoBananaKeyStore.SavePrompt(defaultPrompt, out error);
        if (promptField != null) promptField.SetValueWithoutNotify(defaultPrompt);
        Report("Prompt reset to the default.");
    }

    /// <summary>Show whether a key is stored. Never the key itself.</summary>
    public void RefreshStatus()
    {
        // The key is read back from the store instead of taken from the last save, so the line
        // reflects what is actually kept. Only the masked form is ever shown.
        string key = NanoBananaKeyStore.LoadApiKey();
        if (key.Length == 0)
        {
            SetStatus("No key stored. The AI Brush will refuse to run.", NanoBananaWidgets.Warn);
        }
        else
        {
            SetStatus("Key stored: " + NanoBananaKeyStore.Mask(key), NanoBananaWidgets.Ok);
        }
    }

    private void SetStatus(string text, Color c)
    {
        // Before BuildBody has run there is no label, so messages passed here are dropped.
        if (statusLine == null) return;
        statusLine.text = text;
        statusLine.style.color = c;
    }

    private void Report(string message)
    {
        // Found on first use. If no status bar exists, the message is dropped.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
