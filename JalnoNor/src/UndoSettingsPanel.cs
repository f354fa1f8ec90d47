/*
 * Builds the Undo rows inside the named settings section and wires each arrow button and checkbox
 * straight to a setter on the UndoSettings passed to Initialize. A click never updates the display
 * itself: Refresh is subscribed to OnChanged and also called once after building, so every label
 * and checkbox is repainted from the settings' fields. Initialize must run once before any row
 * exists, and OnDestroy removes the subscription it made.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings > Undo ("section-undo"): how many steps are kept (and how many small changes), each
/// stepped along its ladder with arrows, and whether saving keeps the history, whether the
/// layer eye stays out of undo, and whether only texture steps count. Writes go through
/// UndoSettings, which saves them; the panel follows its OnChanged.
/// </summary>
public class UndoSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;

    UndoSettings settings;
    Label stepsValue, smallValue;
    Toggle keepOnSave, eyeOut, textureOnly;

    public void Initialize(UIDocument doc, UndoSettings undoSettings)
    {
        // Stored before the null checks; if they return early, OnDestroy's removal of a handler
        // that was never added has no effect.
        settings = undoSettings;
        if (doc == null || doc.rootVisualElement == null || settings == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement section = doc.rootVisualElement.Q("section-undo");
        if (section == null) return;
        // Rows go into a CollapsibleSection's Content element when the section is one, otherwise
        // straight into the section.
        VisualElement body = section is CollapsibleSection c ? c.Content : section;

        // The arrows only pass -1 or +1; which value each step lands on is decided by
        // StepUndoSteps, and the label shows it only after Refresh runs.
        stepsValue = LadderRow(body, "Undo steps", () => settings.StepUndoSteps(-1), () => settings.StepUndoSteps(1),
            "How many strokes and edits can be undone. More steps use more memory.");
        smallValue = LadderRow(body, "Small changes", () => settings.StepSmallChangeSteps(-1), () => settings.StepSmallChangeSteps(1),
            "How many small changes (slider drags, toggles) are kept besides the paint steps.");
        keepOnSave = Check(body, "Keep history on save", settings.SetKeepHistoryOnSave,
            "Saving the project leaves the undo history as it is.");
        eyeOut = Check(body, "Layer eye outside undo", settings.SetLayerVisibilityOutOfUndo,
            "Showing and hiding layers is not an undo step.");
        textureOnly = Check(body, "Count only texture steps", settings.SetTextureOnlyStepCount,
            "Only steps that change paint count toward the undo limit.");
        settings.OnChanged += Refresh;
        // Fills the value labels, which LadderRow creates empty, and sets the checkboxes to the
        // stored state.
        Refresh();
    }

    void OnDestroy()
    {
        if (settings != null) settings.OnChanged -= Refresh;
    }

    /// <summary>
    /// Returns the middle value label so Refresh can write the number into it; the name label grows
    /// to push both arrows and the value to the row's right end.
    /// </summary>
    Label LadderRow(VisualElement body, string label, System.Action down, System.Action up, string tip)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.tooltip = tip;
        var name = new Label(label);
        name.AddToClassList("slider-label");
        name.style.flexGrow = 1;
        row.Add(name);
        var less = new Button(down) { text = "\u25C0" };
        var value = new Label();
        // A minimum width keeps the arrows where they are when the number gains or loses digits.
        value.style.minWidth = 44;
        value.style.unityTextAlign = TextAnchor.MiddleCenter;
        var more = new Button(up) { text = "\u25B6" };
        less.AddToClassList("tbtn");
        more.AddToClassList("tbtn");
        row.Add(less);
        row.Add(value);
        row.Add(more);
        body.Add(row);
        return value;
    }

    Toggle Check(VisualElement body, string label, System.Action<bool> set, string tip)
    {
        var t = new Toggle(label) { tooltip = tip };
        CheckboxToggle.Attach(t, theme);
        // Every change of the checkbox calls the setter with its new state; Refresh later sets the
        // box through CheckboxToggle.Set.
        t.RegisterValueChangedCallback(e => set(e.newValue));
        body.Add(t);
        return t;
    }

    void Refresh()
    {
        // Each control is checked for null because Initialize may have returned before building
        // the rows.
        if (settings == null) return;
        if (stepsValue != null) stepsValue.text = settings.undoSteps.ToString();
        if (smallValue != null) smallValue.text = settings.smallChangeSteps.ToString();
        if (keepOnSave != null) CheckboxToggle.Set(keepOnSave, settings.keepHistoryOnSave, theme);
        if (eyeOut != null) CheckboxToggle.Set(eyeOut, settings.layerVisibilityOutOfUndo, theme);
        if (textureOnly != null) CheckboxToggle.Set(textureOnly, settings.textureOnlyStepCount, theme);
    }
}
