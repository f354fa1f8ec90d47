/*
 * Builds the UI Toolkit panel for ComfyUI options and binds each text field and the mode switch to
 * ComfyUiSettings, so every value change is saved at once. Build must run before the other members
 * show anything. It fills the two mode lists, and ApplyModeLook then shows or hides those elements
 * from the stored mode. The Test button hands off to ComfyUiClient.RunSelfTest and shows the
 * returned report, while short messages go to the status bar. Client, theme and status bar
 * references left unassigned are looked up in the scene on first use, inactive objects included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

// The AI TOOLS settings page: how to reach a ComfyUI server and which workflow to run,
// plus a Test button that sends a generated square through the whole round trip and
// says which step broke.
public class ComfyUiSettingsBlock : MonoBehaviour
{
    /// <summary>
    /// If left unassigned, OnTest finds it and keeps it for later clicks. Every mode change also
    /// calls ForgetEditModels on it when it is set.
    /// </summary>
    public ComfyUiClient   client;
    /// <summary>
    /// If unassigned, Report looks it up on the first message. When none exists, messages are
    /// dropped.
    /// </summary>
    public StatusBarController statusBar;
    /// <summary>
    /// If unassigned, Build finds it in the scene before creating the SegmentedControl with it.
    /// </summary>
    public UIThemeController      theme;

    /// <summary>
    /// Created anew by each Build call. SetVisible does nothing until it exists.
    /// </summary>
    public VisualElement root;

    private TextField urlField;
    private TextField ckptField;
    private TextField denoiseField;
    private TextField workflowField;
    private Label     statusLine;
    private Button    testBtn;

    // Mode-specific elements are hidden on Mode changes rather than removed.
    private readonly List<VisualElement> retextureOnly = new List<VisualElement>();
    private readonly List<VisualElement> editOnly      = new List<VisualElement>();

    private SegmentedControl modeSeg;

    /// <summary>
    /// Each stored value is loaded with SetValueWithoutNotify, so filling the fields does not fire
    /// the save callbacks registered right after. Elements wrapped in Mode join the list that
    /// ApplyModeLook toggles. The closing ApplyModeLook call sets the first visibility from the
    /// saved mode.
    /// </summary>
    public VisualElement Build()
    {
        root = new VisualElement();
        root.name = "comfyui-settings";

        root.Add(Body("Sends the square you click to a ComfyUI server you run yourself, usually on " +
                       "this computer. No key and no per-click charge - it uses your own graphics " +
                       "card. JalnoNor runs the workflow below and paints back the first image it " +
                       "saves."));

        root.Add(Section("MODE"));
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        modeSeg = new SegmentedControl(theme);
        // The mode is saved before ApplyModeLook runs because ApplyModeLook reads
        // ComfyUiSettings.Mode(), not v. With the order swapped, the previous mode's fields would
        // stay visible.
        modeSeg.onChange = v =>
        {
            ComfyUiSettings.SaveMode(v);
            if (client != null) client.ForgetEditModels();
            ApplyModeLook();
            Report(v == "edit"
                ? "ComfyUI Edit mode: type an instruction, like \"make this look like real fur\"."
                : "ComfyUI Retexture mode: describe how the surface should look.");
        };
        // The saved mode is passed as the starting selection, so the control opens on whatever was
        // chosen last.
        var modeEl = modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "retexture", label = "Retexture",
                tooltip = "img2img on an ordinary checkpoint (SDXL, SD1.5...). Describe how the " +
                           "surface should LOOK. Fast, keeps shapes, does not understand the picture." },
            new SegmentedControl.Option { value = "edit", label = "Edit",
                tooltip = "An instruction editor (Qwen-Image-Edit). Tell it what to DO: \"make this " +
                           "deer look like a real deer, keep the pose\". Needs the Qwen models; " +
                           "JalnoNor finds them by name." }
        }, ComfyUiSettings.Mode());
        modeEl.style.marginTop = 4;
        root.Add(modeEl);

        root.Add(Mode(retextureOnly, Body(
            "Describe how the surface should LOOK: \"worn red car paint, fine scratches\". Redraws " +
            "the pixels near what is there.")));
        root.Add(Mode(editOnly, Body(
            "Say what to DO: \"make this deer look like a real deer, keep the pose\". Uses " +
            "Qwen-Image-Edit, picked from what ComfyUI has installed. For the Edit mode, ComfyUI " +
            "needs Qwen-Image-Edit: a qwen_image_edit_2511 diffusion model (models/diffusion_models), " +
            "qwen_2.5_vl_7b text encoder (models/text_encoders), qwen_image_vae (models/vae), and for " +
            "speed a Qwen-Image-Edit-2511-Lightning-4steps LoRA (models/loras). ComfyUI's own Qwen " +
            "Image Edit template downloads them.")));

        root.Add(Section("COMFYUI ADDRESS"));
        urlField = Field(false);
        urlField.SetValueWithoutNotify(ComfyUiSettings.RawUrl());
        urlField.tooltip = "Blank means http://127.0.0.1:8188, which is where ComfyUI starts unless " +
                            "you told it otherwise.";
        urlField.RegisterValueChangedCallback(evt => ComfyUiSettings.SaveUrl(evt.newValue));
        root.Add(urlField);
        root.Add(Body("Blank = http://127.0.0.1:8188 (ComfyUI's own default)."));

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6;
        testBtn = new Button(OnTest);
        testBtn.text = "Test ComfyUI";
        testBtn.AddToClassList("mesh-btn-row");
        testBtn.style.flexGrow = 1;
        testBtn.style.marginRight = 6;
        testBtn.tooltip = "Sends a generated test square all the way through: upload, run the " +
                           "workflow, download. Says which step failed. Space bar does the same.";
        row.Add(testBtn);
        var folderBtn = new Button(OnOpenFolder);
        folderBtn.text = "Workflow Folder";
        folderBtn.AddToClassList("mesh-btn-row");
        folderBtn.style.flexGrow = 1;
        folderBtn.tooltip = "Opens the folder holding JalnoNor's built-in workflow file, so you " +
                             "can edit its sampler, steps or CFG.";
        row.Add(folderBtn);
        root.Add(row);

        statusLine = new Label("");
        statusLine.style.fontSize = 11;
        statusLine.style.whiteSpace = WhiteSpace.Normal;
        statusLine.style.marginTop = 6;
        root.Add(statusLine);

        root.Add(Mode(retextureOnly, Section("CHECKPOINT")));
        ckptField = Field(false);
        ckptField.SetValueWithoutNotify(ComfyUiSettings.Checkpoint());
        ckptField.RegisterValueChangedCallback(evt => ComfyUiSettings.SaveCheckpoint(evt.newValue));
        root.Add(Mode(retextureOnly, ckptField));
        root.Add(Mode(retextureOnly, Body("Blank = the first model ComfyUI has installed. Test lists them.")));

        root.Add(Mode(retextureOnly, Section("STRENGTH")));
        denoiseField = Field(false);
        // Formatted with invariant culture and at most two decimals, so the separator is a dot in
        // any locale: 0.45 shows as "0.45", 0.5 as "0.5", 1 as "1".
        denoiseField.SetValueWithoutNotify(
            ComfyUiSettings.Denoise().ToString("0.##", CultureInfo.InvariantCulture));
        denoiseField.RegisterValueChangedCallback(evt => ComfyUiSettings.SaveDenoise(evt.newValue));
        root.Add(Mode(retextureOnly, denoiseField));
        root.Add(Mode(retextureOnly, Body(
            "0.05 to 1. How far the answer may move from your paint. 0.45 redoes the surface and " +
            "keeps the shapes; above 0.6 shapes start to move, and the patch will not line up when " +
            "it is painted back.")));

        root.Add(Section("WORKFLOW FILE"));
        workflowField = Field(false);
        workflowField.SetValueWithoutNotify(ComfyUiSettings.WorkflowPath());
        workflowField.RegisterValueChangedCallback(evt => ComfyUiSettings.SaveWorkflowPath(evt.newValue));
        root.Add(workflowField);
        root.Add(Body(
            "Blank = the built-in workflow for the mode above. A file here overrides both modes. To " +
            "use your own, export it from ComfyUI with Workflow > Export (API) and paste its path " +
            "here. Put {{INPUT_IMAGE}} where the LoadImage file name goes. Optional: {{PROMPT}}, " +
            "{{NEGATIVE}}, {{CHECKPOINT}}, {{SEED}}, {{DENOISE}}, {{STYLE_IMAGE}} (the pinned style " +
            "image)."));

        ApplyModeLook();
        return root;
    }

    /// <summary>
    /// Adds el to list and returns it unchanged, so it can wrap an element inline inside root.Add.
    /// </summary>
    private static VisualElement Mode(List<VisualElement> list, VisualElement el)
    {
        list.Add(el);
        return el;
    }

    public void ApplyModeLook()
    {
        // Any stored mode other than "edit" is treated as retexture here.
        bool edit = ComfyUiSettings.Mode() == "edit";
        foreach (var el in retextureOnly) el.style.display = edit ? DisplayStyle.None : DisplayStyle.Flex;
        foreach (var el in editOnly)      el.style.display = edit ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SetVisible(bool on)
    {
        // Called before Build, this does nothing because root is still null.
        if (root != null) root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ------------------------------------------------------------------ actions

    private void OnTest()
    {
        // The search includes inactive objects, and a found client is kept in the field.
        if (client == null) client = FindObjectOfType<ComfyUiClient>(true);
        if (client == null) { SetStatus("ComfyUI is not wired up in this session.", NanoBananaWidgets.Warn); return; }
        // A running request blocks the test rather than being queued behind it.
        if (client.busy) { SetStatus("ComfyUI is busy with the last request.", NanoBananaWidgets.Warn); return; }
        SetStatus("Testing " + ComfyUiSettings.Url() + " ...", NanoBananaWidgets.TextDim);
        // The dim "Testing" text stays until RunSelfTest calls OnTestDone with its report.
        client.RunSelfTest(OnTestDone);
    }

    private void OnTestDone(string report)
    {
        // Success is judged only by the report's opening text. A null report counts as a failure
        // and leaves the status line blank.
        bool pass = report != null && report.StartsWith("ComfyUI test PASSED");
        // Replace strips every occurrence of the tag, not just the first, so "[ComfyUITest] upload
        // ok" becomes "upload ok".
        string body = report == null ? "" : report.Replace("[ComfyUITest] ", "");
        SetStatus(body, pass ? NanoBananaWidgets.Ok : NanoBananaWidgets.Warn);
        // The full report goes to the settings status line, and the status bar only gets a
        // one-line verdict.
        Report(pass ? "ComfyUI test passed." : "ComfyUI test failed - details in Settings > AI TOOLS.");
    }

    private void OnOpenFolder()
    {
        string dir;
        string path = ComfyUiWorkflow.EnsureDefaultFile(out dir);
        // A non-empty out string is shown as a warning, and the folder is not opened.
        if (dir.Length > 0) { SetStatus(dir, NanoBananaWidgets.Warn); return; }
        string folder = Path.GetDirectoryName(path);
        Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        Report("Opening " + folder);
    }

    // ------------------------------------------------------------------ helpers

    private static TextField Field(bool password)
    {
        // The password flag is passed through to NanoBananaWidgets.Line. The side margins are then
        // zeroed, as Section and Body do, so fields line up with the labels.
        var f = NanoBananaWidgets.Line(password);
        f.style.marginLeft = 0; f.style.marginRight = 0; f.style.marginTop = 4;
        return f;
    }

    private static Label Section(string text)
    {
        var l = NanoBananaWidgets.SectionLabel(text);
        l.style.marginLeft = 0;
        return l;
    }

    private static Label Body(string text)
    {
        var l = NanoBananaWidgets.Body(text);
        l.style.marginLeft = 0;
        l.style.marginRight = 0;
        return l;
    }

    private void SetStatus(string text, Color c)
    {
        // Calls made before Build creates statusLine are ignored.
        if (statusLine == null) return;
        statusLine.text = text;
        statusLine.style.color = c;
    }

    private void Report(string message)
    {
        // The lookup runs only while the field is null. Once a status bar is found it is cached,
        // and when none exists the message is dropped.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
