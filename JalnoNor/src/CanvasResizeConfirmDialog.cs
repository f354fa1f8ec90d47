using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Asks the user before the paint canvas is resized. CanvasResolutionPanel's resolution buttons
/// open it instead of resizing straight away, so the dialog is the one place a resize is decided.
///
/// The resize can apply to the material on screen or to every material the model has; the scope
/// selector built by CreateScopeControl sets which.
///
/// The prompt is plain UI Toolkit: a full-screen overlay in the document's "app" root, using
/// DestructiveConfirmDialog for the resize question and an OK-only notice for refusals. Hide() is
/// safe to call when nothing is showing.
/// </summary>
public class CanvasResizeConfirmDialog : MonoBehaviour
{
    public CanvasResizer resizer;

    /// <summary>
    /// True when the resize applies to every material the model has, false when it applies only to
    /// the selected material.
    /// </summary>
    public bool resizeAllMaterials;

    /// <summary>
    /// The long edge of the last resize asked about.
    /// </summary>
    public int lastTargetLongEdge;

    VisualElement appRoot;
    VisualElement overlay;
    readonly List<SegmentedControl> scopeControls = new List<SegmentedControl>();

    /// <summary>
    /// The title of the last resize question shown.
    /// </summary>
    public string lastQuestion = "";

    /// <summary>
    /// Which material a scoped resize means: -1 for every material, otherwise the selected
    /// submesh index (0 when there is no selection).
    /// </summary>
    public int TargetMaterialIndex()
    {
        if (resizeAllMaterials)
        {
            return -1;
        }
        var atr = resizer != null && resizer.paintEngine != null ? resizer.paintEngine.submeshVisibility : null;
        var selection = atr != null ? atr.submeshSelection : null;
        return selection != null ? selection.SelectedIndex : 0;
    }

    /// <summary>
    /// The selected material's name and current resolution, or null when every material is the
    /// subject of the prompt.
    /// </summary>
    public string SelectedMaterialDescription()
    {
        if (resizeAllMaterials || resizer == null || resizer.paintEngine == null)
        {
            return null;
        }
        int index = TargetMaterialIndex();
        Vector2Int size = resizer.paintEngine.GetSubmeshResolution(index);
        return resizer.paintEngine.GetSubmeshDisplayName(index) + ": " + size.x + " x " + size.y;
    }

    /// <summary>
    /// Builds a scope selector ("Selected material" / "All materials"). Every selector built here
    /// is kept in step with the others.
    /// </summary>
    public VisualElement CreateScopeControl()
    {
        // Each selector built here joins scopeControls and is never removed, so every later change
        // also sets the value on the selectors built before it.
        SegmentedControl control = new SegmentedControl(FindObjectOfType<UIThemeController>(true));
        scopeControls.Add(control);
        control.onChange = value =>
        {
            // Any value other than "all" counts as the selected-material scope.
            resizeAllMaterials = value == "all";
            // The loop includes the control that raised the change, so the selectors can't drift
            // apart.
            foreach (SegmentedControl follower in scopeControls)
            {
                follower.SetValue(resizeAllMaterials ? "all" : "selected");
            }
        };
        return control.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "selected", label = "Selected material" },
            new SegmentedControl.Option { value = "all", label = "All materials" },
        }, resizeAllMaterials ? "all" : "selected");
    }

    /// <summary>
    /// Wiring only. The prompt is built fresh each time it is needed and taken out again in Hide.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    /// <summary>
    /// The call CanvasResolutionPanel makes instead of resizing directly.
    /// </summary>
    public void AskThenResize(int targetLongEdge)
    {
        AskThenResizeScoped(targetLongEdge, TargetMaterialIndex());
    }

    /// <summary>
    /// Asks about raising every smaller material to the longest edge the model already has.
    /// </summary>
    public void AskThenRaiseAll()
    {
        if (resizer == null)
        {
            Debug.LogWarning("[CanvasResizeConfirmDialog] No CanvasResizer wired - nothing to ask about.");
            return;
        }

        int largest = resizer.GetLargestLongEdge();
        if (largest <= 0)
        {
            string refusal = resizer.RefusalReason();
            ShowNotice("Cannot resize\nright now.",
                refusal != null ? refusal : "There is no paint canvas to resize yet.");
            return;
        }
        // -2 marks the raise-up-only scope: only materials smaller than largest are touched,
        // unlike -1, which resizes every material.
        AskThenResizeScoped(largest, -2);
    }

    /// <summary>
    /// Asks about resizing to targetLongEdge. materialIndex is one material's submesh index, -1 for
    /// every material, or -2 for every material smaller than the target.
    /// </summary>
    public void AskThenResizeScoped(int targetLongEdge, int materialIndex)
    {
        if (resizer == null)
        {
            Debug.LogWarning("[CanvasResizeConfirmDialog] No CanvasResizer wired - nothing to ask about.");
            return;
        }

        lastTargetLongEdge = targetLongEdge;
        bool raiseUpOnly = materialIndex == -2;
        // The manager this prompt is about, checked again on confirm so a resize is never applied
        // to a model that changed while the prompt was open.
        PaintManager targetManager = resizer.paintEngine != null
            ? resizer.paintEngine.GetPaintManagerByIndex(Mathf.Max(0, materialIndex))
            : null;
        string materialName = raiseUpOnly
            ? "Every smaller material"
            : materialIndex < 0
                ? "All materials"
                : resizer.paintEngine != null
                    ? resizer.paintEngine.GetSubmeshDisplayName(materialIndex)
                    : "Selected material";

        // Refusal is checked before the no-change test, so a refused resize always shows its
        // reason rather than "Already at that size".
        string refusal = resizer.RefusalReason();
        if (refusal != null)
        {
            ShowNotice("Cannot resize\nright now.", refusal);
            return;
        }

        // A resize that changes nothing is still costly: it rebuilds the canvas and clears undo,
        // so it is stopped here with a notice instead.
        if (resizer.WouldChangeNothing(targetLongEdge, materialIndex))
        {
            ShowNotice("Already at\nthat size.",
                (raiseUpOnly ? "Every material already uses " : materialName + " already uses ") + SizeLabel(targetLongEdge) +
                ". Resizing would rebuild the canvas, clear your undo history, and give you back the pixels you already have, so JalnoNor has left it alone.");
            return;
        }

        bool wouldLoseDetail = resizer.WouldLoseDetail(targetLongEdge, materialIndex);

        string title = wouldLoseDetail ? "Resize down and\nlose detail?" : "Resize the\npaint canvas?";
        string message = "Resize " + materialName + " to " + SizeLabel(targetLongEdge) +
            " on the longest edge, preserving each canvas's proportions. " +
            (materialIndex >= 0 ? "Other materials keep their current dimensions. " : "") +
            (raiseUpOnly ? "Materials already at " + SizeLabel(targetLongEdge) + " are left alone. " : "") +
            (wouldLoseDetail ? "Smaller canvases permanently lose paint detail. " : "Larger canvases add painting space without sharpening existing paint. ") +
            "Layers, PBR channels, masking tape and transparency are preserved. Undo history for the model is cleared.";
        string confirmLabel = (wouldLoseDetail ? "Resize Down To " : "Resize To ") + SizeLabel(targetLongEdge);

        // lastQuestion is recorded before the overlay is built, so it holds the title even when
        // appRoot is null and nothing is shown.
        lastQuestion = title;

        // A second prompt replaces whatever was showing.
        Hide();

        // The overlay returned is kept so Hide can remove it, and so a later prompt or notice
        // replaces it.
        overlay = DestructiveConfirmDialog.Show(appRoot, title, message, confirmLabel,
            () =>
            {
                // The resizer or engine may have been cleared while the prompt was open; in that
                // case the confirm quietly does nothing.
                if (resizer == null || resizer.paintEngine == null)
                {
                    return;
                }

                // This compares the manager captured when the prompt opened, using the same Max(0,
                // …) index, so a model swapped mid-prompt never gets the old request.
                if (resizer.paintEngine.GetPaintManagerByIndex(Mathf.Max(0, materialIndex)) != targetManager)
                {
                    ShowNotice("Model changed",
                        "Choose the resize again for the current model.");
                    return;
                }

                resizer.BeginResize(targetLongEdge, materialIndex);
            }, null);
    }

    string DownMessage(int current, int target)
    {
        return "Every layer will be resampled from " + SizeLabel(current) + " down to " + SizeLabel(target) +
            ". Detail finer than the smaller canvas is thrown away permanently, and no undo brings it back - the only copy is a project file you saved before now. Your layers, their names, opacity, blend modes, PBR channels, masking tape and painted transparency all carry across. Undo history is cleared either way.";
    }

    string UpMessage(int current, int target)
    {
        return "Every layer will be resampled from " + SizeLabel(current) + " up to " + SizeLabel(target) +
            ", giving you room to paint finer detail from here on. It does not sharpen what you have already painted - those strokes are simply carried across at the larger size, along with your layer settings, PBR channels, masking tape and painted transparency. Nothing you have made is lost, but the undo history is cleared, and a bigger canvas uses more memory.";
    }

    /// <summary>
    /// An OK-only modal on a full-screen overlay, dismissed by the button, Escape, Enter, or
    /// Ctrl/Cmd+Delete.
    /// </summary>
    void ShowNotice(string title, string message)
    {
        // Hide runs before the appRoot check, so even a notice that can't be shown still clears
        // any earlier prompt.
        Hide();

        // appRoot stays null until Initialize finds a document, and a notice has nowhere to go
        // before then.
        if (appRoot == null)
        {
            return;
        }

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // The overlay must be focusable, or its KeyDownEvent callback is never reached.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape
                || evt.keyCode == KeyCode.Return
                || evt.keyCode == KeyCode.KeypadEnter
                || (evt.keyCode == KeyCode.Delete
                    && (evt.commandKey || evt.ctrlKey)))
            {
                Hide();
                // StopPropagation keeps the dismissing key, such as Escape or Enter, from reaching
                // anything else once the notice closes.
                evt.StopPropagation();
            }
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        Label heading = new Label(title);
        heading.AddToClassList("modal-title");
        box.Add(heading);

        Label body = new Label(message);
        body.AddToClassList("modal-message");
        box.Add(body);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button ok = new Button();
        ok.text = "OK";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        ok.clicked += Hide;
        buttons.Add(ok);

        appRoot.Add(overlay);
        // Focus is given after the overlay is added, because an element outside a panel can't take
        // focus.
        ok.Focus();
    }

    /// <summary>
    /// Removes the prompt, if there is one - safe to call any time, including when none is
    /// displayed.
    /// </summary>
    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    /// <summary>
    /// Each threshold sits halfway down to the tier below, so near sizes round to the closest tier:
    /// 4096 and 3072 both read "4K", while 3071 reads "2K". Anything under 384 shows its exact
    /// pixel count.
    /// </summary>
    public static string SizeLabel(int px)
    {
        if (px >= 6144) return "8K";
        if (px >= 3072) return "4K";
        if (px >= 1536) return "2K";
        if (px >= 768) return "1K";
        if (px >= 384) return "512";
        return px + "px";
    }
}
