// The project's "new skybox" dialog: which platform (preset) the sky is painted for.
using System;
using JalnoNor.Skybox;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small floating dialog listing <see cref="SkyboxMap.PresetNames"/> with the chosen preset's
/// summary; Create hands the choice to the caller, Cancel or close hands nothing.
/// </summary>
public class SkyboxPlatformDialog : MonoBehaviour
{
    /// <summary>
    /// Initialize builds a hidden floating window once, with one button per preset name, a summary
    /// label and Cancel and Create buttons; later calls to Show only change its display. Show
    /// stores the callback and selects a preset through Choose, which clamps the index, moves the
    /// "selected" class to the matching button and rewrites the summary. Create, Cancel and the
    /// close button all go through Close, which drops the stored callback and hides the window, so
    /// one Show leads to at most one callback. If Initialize never built the window, Show calls
    /// back at once with the clamped preset.
    /// </summary>
    public float windowWidth = 380f;

    private VisualElement window;
    private Label summary;
    private readonly System.Collections.Generic.List<Button> presetButtons = new System.Collections.Generic.List<Button>();
    private int chosen;
    private Action<int> onCreate;

    public bool IsOpen()
    {
        return window != null && window.style.display == DisplayStyle.Flex;
    }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class.
        VisualElement appRoot = root.Q(null, "app") ?? root;

        window = new VisualElement { name = "skybox-platform-dialog" };
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.left = Length.Percent(50);
        window.style.top = Length.Percent(30);
        // Left at 50% plus a translate of -50% of the window's own width centres it horizontally
        // whatever its width.
        window.style.translate = new Translate(Length.Percent(-50), 0);
        window.style.display = DisplayStyle.None;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.Add(WindowChromeButtons.CreateCloseButton(Cancel, "Close without making a skybox"));
        header.Add(WindowTitleBar.CreateTitle("New Skybox"));
        window.Add(header);

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.flexWrap = Wrap.Wrap;
        row.style.marginTop = 6;
        for (int i = 0; i < SkyboxMap.PresetNames.Length; i++)
        {
            // The loop variable is copied so each button's lambda keeps its own index; capturing i
            // would give every button the value i holds after the loop ends.
            int index = i;
            var b = new Button(() => Choose(index)) { text = SkyboxMap.PresetNames[i] };
            b.AddToClassList("tbtn");
            row.Add(b);
            presetButtons.Add(b);
        }
        window.Add(row);

        summary = new Label();
        summary.style.whiteSpace = WhiteSpace.Normal;
        summary.style.marginTop = 6;
        summary.style.marginBottom = 6;
        window.Add(summary);

        var actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.justifyContent = Justify.FlexEnd;
        var cancel = new Button(Cancel) { text = "Cancel" };
        var create = new Button(Create) { text = "Create" };
        actions.Add(cancel);
        actions.Add(create);
        window.Add(actions);

        appRoot.Add(window);
        FloatingWindowDrag.Attach(window, header);
    }

    /// <summary>Opens with the preset pre-selected; Create calls back with the chosen one.</summary>
    public void Show(int preset, Action<int> create)
    {
        // Without a built window there is nothing to show, so the caller still gets a preset
        // choice, clamped like a normal selection.
        if (window == null)
        {
            if (create != null) create(SkyboxMap.ClampPresetIndex(preset));
            return;
        }
        onCreate = create;
        Choose(preset);
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
    }

    void Choose(int preset)
    {
        chosen = SkyboxMap.ClampPresetIndex(preset);
        for (int i = 0; i < presetButtons.Count; i++)
        {
            if (i == chosen) presetButtons[i].AddToClassList("selected");
            else presetButtons[i].RemoveFromClassList("selected");
        }
        if (summary != null) summary.text = SkyboxMap.PresetSummary(chosen);
    }

    void Create()
    {
        // The callback is read before Close clears onCreate, so it still runs once after the
        // window is hidden.
        Action<int> cb = onCreate;
        Close();
        if (cb != null) cb(chosen);
    }

    void Cancel()
    {
        Close();
    }

    void Close()
    {
        onCreate = null;
        if (window != null) window.style.display = DisplayStyle.None;
    }
}
