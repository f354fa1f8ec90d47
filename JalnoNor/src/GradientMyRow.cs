/*
 * A UI Toolkit row for managing user gradients, made of a New button, a name box, and Save and
 * Delete buttons that work on the GradientManager's preset library. manager, appRoot and say are
 * assigned after construction, and without a manager each action returns early. Save stores the
 * manager's current stops under the cleaned name and then applies the saved preset; Enter in the
 * name box also saves. Delete asks for confirmation through a dialog mounted on appRoot before it
 * removes the picked user preset, and all messages go out through say.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class GradientMyRow : VisualElement
{
    public GradientManager manager;
    public VisualElement appRoot;
    public Action<string> say;

    public Button newBtn;
    public TextField nameField;
    public Button saveBtn, deleteBtn;

    public GradientMyRow()
    {
        AddToClassList("gradient-preset-row");

        // New gradient: a fresh two-colour gradient in the picked one's alphas.
        newBtn = SmallButton("New", OnNew, "New: start a fresh two-color gradient. Click the strip to add colors.");
        Add(newBtn);

        nameField = new TextField();
        ToolbarNumberField.Apply(nameField);
        nameField.style.flexGrow   = 1f;
        nameField.style.flexShrink = 1f;
        nameField.style.minWidth   = 60f;
        nameField.style.marginLeft = 6f;
        nameField.style.marginRight = 6f;
        nameField.tooltip = "The name to save this gradient under in My Gradients.";
        nameField.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                OnSave();
                // Stopping propagation keeps Enter from also reaching handlers further up the
                // tree.
                e.StopPropagation();
            }
        });
        Add(nameField);

        saveBtn = SmallButton("Save", OnSave, "Save: keep the gradient on the strip in My Gradients, under the name in the box. The same name replaces it.");
        Add(saveBtn);

        deleteBtn = SmallButton("Delete", OnDelete, "Delete: remove the picked gradient from My Gradients. Built-in presets stay.");
        deleteBtn.style.marginLeft = 4f;
        Add(deleteBtn);
    }

    private static Button SmallButton(string text, Action onClick, string tip)
    {
        Button b = new Button(onClick);
        b.text = text;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.AddToClassList("gradient-small-btn");
        b.tooltip = tip;
        return b;
    }

    // ---- behaviour ----

    private GradientPresetLibrary Library()
    {
        // Returns the manager's library, or null when there is no manager.
        if (manager == null) return null;
        if (manager.presets == null) manager.StopsText();   // forces the lazy read
        return manager.presets;
    }

    private void Say(string text)
    {
        if (say != null) say(text);
    }

    public void SyncName()
    {
        GradientPresetLibrary lib = Library();
        if (lib == null || nameField == null) return;

        // Only a user preset's name is copied into the box. With a built-in preset, or none
        // picked, the typed text stays as it is.
        if (lib.IsUser(manager.presetIndex))
            nameField.SetValueWithoutNotify(lib.NameOf(manager.presetIndex));
    }

    public void OnNew()
    {
        if (manager == null) return;

        // Runs white to black, keeping the alpha of the current start and end colours.
        Color a = new Color(1f, 1f, 1f, manager.startColor.a);
        Color b = new Color(0f, 0f, 0f, manager.endColor.a);

        manager.SetGradient(a, b, "");

        // A new gradient is shown straight away.
        if (!manager.gradientOn) manager.SetGradientOn(true);

        manager.SetEditTarget(GradientManager.EditTarget.Start);

        if (nameField != null) nameField.SetValueWithoutNotify("");
        Say("New gradient. Click the strip to add colors, then name it and Save.");
    }

    public void OnSave()
    {
        GradientPresetLibrary lib = Library();
        if (lib == null) return;

        // A missing name field is treated as empty text, which the length check below then
        // rejects.
        string name = GradientPresetLibrary.CleanName(nameField != null ? nameField.value : "");

        if (name.Length == 0)
        {
            Say("Type a name in the box, then Save.");
            FocusName();
            return;
        }

        // A built-in name cannot be overwritten, so the box is refocused for another name.
        if (lib.IsBuiltInName(name))
        {
            Say("\"" + name + "\" is a built-in preset. Type another name.");
            FocusName();
            return;
        }

        // Checked before SaveUser, because after saving the name would always be found.
        bool replacing = lib.IndexOf(name) >= 0;
        int index = lib.SaveUser(name, manager.StopsText());

        // SaveUser returns a negative index to signal failure.
        if (index < 0)
        {
            Say("Could not save \"" + name + "\". The log has the reason.");
            return;
        }

        // Applying the saved index makes the strip point at the stored preset. The box then shows
        // the library's name for it, which may differ from the typed text after cleaning.
        manager.ApplyPreset(index);
        if (nameField != null) nameField.SetValueWithoutNotify(lib.NameOf(index));

        Say((replacing ? "Updated \"" : "Saved \"") + lib.NameOf(index) + "\" in My Gradients.");
    }

    public void OnDelete()
    {
        GradientPresetLibrary lib = Library();
        if (lib == null) return;

        int i = manager.presetIndex;
        if (!lib.IsUser(i))
        {
            // An in-range index means a built-in preset is picked. Any other index, such as −1,
            // means nothing is picked.
            Say(i >= 0 && i < lib.Count
                ? "\"" + lib.NameOf(i) + "\" is built in. Delete removes one of My Gradients."
                : "Pick one of My Gradients in Preset, then Delete.");
            return;
        }

        // The name is captured before deletion, so both messages can still use it afterwards.
        string name = lib.NameOf(i);

        // The callback runs only if the user confirms; nothing happens on cancel.
        DestructiveConfirmDialog.Show(appRoot,
            "Delete this\ngradient?",
            "\"" + name + "\" will be removed from My Gradients. The colors on the strip stay, as a custom gradient.",
            "Delete", () =>
            {
                // Drops off the strip as well, so it cannot be reapplied out from under the list.
                manager.presetIndex = -1;

                GradientManager other = GradientManager.FindLive();
                // Another live manager whose index is the deleted one or comes after it is also
                // cleared, so it does not point at a different entry.
                if (other != null && other != manager && other.presetIndex >= i) other.presetIndex = -1;

                if (lib.DeleteUser(i))
                {
                    if (nameField != null) nameField.SetValueWithoutNotify("");
                    Say("Deleted \"" + name + "\".");
                }
                else
                {
                    Say("Could not delete \"" + name + "\". The log has the reason.");
                }
            }, null);
    }

    private void FocusName()
    {
        if (nameField != null) nameField.Focus();
    }
}
