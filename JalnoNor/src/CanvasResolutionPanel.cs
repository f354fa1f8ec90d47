using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A panel of buttons for taking the paint canvas to a resolution tier. It only wires existing
/// elements from the document and handles their callbacks.
///
/// Every button asks the user before doing anything, through CanvasResizeConfirmDialog - the
/// dialog is the one place a resize is decided. A refused request shows its reason in the
/// status line.
/// </summary>
public class CanvasResolutionPanel : MonoBehaviour
{
    public CanvasResizer resizer;

    /// <summary>
    /// Asked every time one of the buttons below is pressed. Left unset this panel has nothing
    /// to ask the user with and so refuses to resize at all.
    /// </summary>
    public CanvasResizeConfirmDialog confirmDialog;

    /// <summary>
    /// Used to refresh the panel when paint becomes ready or is cleared.
    /// </summary>
    public PaintEngine paintEngine;

    Label currentLabel;
    Label statusLabel;
    Button btn512;
    Button btn1k;
    Button btn2k;
    Button btn4k;
    Button btn8k;
    Button btnRaiseAll;

    float pollTimer;
    const float PollInterval = 0.5f;

    string lastState = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;

        currentLabel = root.Q<Label>("canvas-res-current");

        // The scope selector sits just before the current-size readout.
        if (currentLabel != null && confirmDialog != null)
        {
            // The selector is inserted at the label's own index, which pushes the label down one
            // place so the selector sits just before it.
            currentLabel.parent.Insert(currentLabel.parent.IndexOf(currentLabel), confirmDialog.CreateScopeControl());
        }

        statusLabel = root.Q<Label>("canvas-res-status");
        btn512 = root.Q<Button>("canvas-res-512");
        btn1k = root.Q<Button>("canvas-res-1k");
        btn2k = root.Q<Button>("canvas-res-2k");
        btn4k = root.Q<Button>("canvas-res-4k");
        btn8k = root.Q<Button>("canvas-res-8k");

        // Each tier asks for an exact power of two; SizeLabel's halfway thresholds map these back
        // to the button captions.
        if (btn512 != null) btn512.clicked += () => Request(512);
        if (btn1k != null) btn1k.clicked += () => Request(1024);
        if (btn2k != null) btn2k.clicked += () => Request(2048);
        if (btn4k != null) btn4k.clicked += () => Request(4096);
        if (btn8k != null) btn8k.clicked += () => Request(8192);

        btnRaiseAll = root.Q<Button>("canvas-res-raise-all");
        if (btnRaiseAll != null) btnRaiseAll.clicked += RequestRaiseAll;

        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += Refresh;
            paintEngine.OnPaintCleared += Refresh;
        }

        if (resizer != null)
        {
            resizer.OnResizeFinished += HandleResizeFinished;
        }

        Refresh();
    }

    void Update()
    {
        if (currentLabel == null)
        {
            return;
        }

        // A loaded model can change the current size with no event to hear, so this panel
        // polls at an interval rather than listening.
        pollTimer += Time.unscaledDeltaTime;
        if (pollTimer < PollInterval)
        {
            return;
        }
        pollTimer = 0f;

        // This fallback text must match the one in Refresh, or the polled state would never equal
        // lastState and the panel would refresh every interval.
        string refusalProbe = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";

        // Only refresh when something the panel shows actually changed.
        string state = DescribeCurrent() + "|" + (refusalProbe == null ? "" : refusalProbe) + "|"
            + (resizer != null ? resizer.GetLargestLongEdge() : 0);
        if (state == lastState)
        {
            return;
        }
        lastState = state;
        Refresh();
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= Refresh;
            paintEngine.OnPaintCleared -= Refresh;
        }

        if (resizer != null)
        {
            resizer.OnResizeFinished -= HandleResizeFinished;
        }
    }

    public void Refresh()
    {
        // The buttons are re-enabled on every refresh; refusals appear in the status line, not as
        // disabled buttons.
        if (btn512 != null) btn512.SetEnabled(true);
        if (btn1k != null) btn1k.SetEnabled(true);
        if (btn2k != null) btn2k.SetEnabled(true);
        if (btn4k != null) btn4k.SetEnabled(true);
        if (btn8k != null)
        {
            btn8k.SetEnabled(true);
        }

        if (currentLabel != null) currentLabel.text = DescribeCurrent();

        if (btnRaiseAll != null)
        {
            btnRaiseAll.SetEnabled(true);
            int largest = resizer != null ? resizer.GetLargestLongEdge() : 0;
            // A largest edge of 0 or less means nothing is loaded, so the caption falls back to
            // generic text.
            btnRaiseAll.text = largest > 0
                ? "Raise All Meshes To " + CanvasResizeConfirmDialog.SizeLabel(largest)
                : "Raise All Meshes To Largest";
        }

        if (statusLabel != null)
        {
            string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
            // A null refusal leaves the status line empty and hidden; any refusal shows it.
            statusLabel.text = refusal ?? "";
            statusLabel.style.display = refusal == null ? DisplayStyle.None : DisplayStyle.Flex;

            // Keep the polled state in step after refreshes driven from elsewhere.
            lastState = DescribeCurrent() + "|" + (refusal == null ? "" : refusal) + "|"
                + (resizer != null ? resizer.GetLargestLongEdge() : 0);
        }
    }

    void Request(int targetLongEdge)
    {
        // Some cards cap textures below the larger tiers - say so rather than failing inside the
        // resize.
        if (targetLongEdge > SystemInfo.maxTextureSize)
        {
            if (statusLabel != null)
            {
                statusLabel.text = "This graphics card's largest texture is " + SystemInfo.maxTextureSize + "px.";
                statusLabel.style.display = DisplayStyle.Flex;
            }
            return;
        }

        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        if (refusal != null)
        {
            if (statusLabel != null)
            {
                statusLabel.text = refusal;
                statusLabel.style.display = DisplayStyle.Flex;
            }

            Debug.LogWarning("[CanvasResolutionPanel] " + targetLongEdge + " refused: " + refusal);
            // Refresh runs after the status text is set and writes the same refusal again, so the
            // message stays visible.
            Refresh();
            return;
        }

        // No resize without the user's say-so.
        if (confirmDialog != null)
        {
            confirmDialog.AskThenResize(targetLongEdge);
        }
        else
        {
            Debug.LogWarning("[CanvasResolutionPanel] No confirm dialog wired - refusing to resize without asking the user first.");
        }
    }

    /// <summary>
    /// One-click shortcut: raises the model's materials to the longest edge any of them already
    /// uses, asking first through CanvasResizeConfirmDialog.
    /// </summary>
    void RequestRaiseAll()
    {
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        if (refusal != null)
        {
            if (statusLabel != null)
            {
                statusLabel.text = refusal;
                statusLabel.style.display = DisplayStyle.Flex;
            }

            Debug.LogWarning("[CanvasResolutionPanel] Raise All refused: " + refusal);
            Refresh();
            return;
        }

        if (confirmDialog != null)
        {
            confirmDialog.AskThenRaiseAll();
        }
        else
        {
            Debug.LogWarning("[CanvasResolutionPanel] No confirm dialog wired - refusing to resize without asking the user first.");
        }
    }

    /// <summary>
    /// Repaints and shows a finished resize's outcome until the next one.
    /// </summary>
    void HandleResizeFinished(bool succeeded, string message)
    {
        // Refresh runs first because it rewrites or hides the status line; setting the message
        // afterwards keeps the outcome on screen until a later refresh changes it.
        Refresh();
        if (statusLabel != null)
        {
            statusLabel.text = message;
            statusLabel.style.display = DisplayStyle.Flex;
        }
    }

    string DescribeCurrent()
    {
        if (resizer == null)
        {
            return "Canvas: unknown";
        }

        // One material's own resolution while the resize is scoped to one material.
        string selected = confirmDialog != null ? confirmDialog.SelectedMaterialDescription() : null;
        if (selected != null)
        {
            return selected;
        }

        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0)
        {
            return "Canvas: nothing loaded";
        }

        string parts = sizes.Count == 1 ? "1 part" : sizes.Count + " parts";
        if (resizer.IsUniform())
        {
            // IsUniform lets the first size stand for every part.
            return "Canvas: " + sizes[0].x + " x " + sizes[0].y + " on " + parts;
        }

        // Parts at different sizes have no single resolution to report, so report the longest
        // edge - the number the resolution buttons are written in.
        int largest = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > largest) largest = sizes[i].x;
            if (sizes[i].y > largest) largest = sizes[i].y;
        }
        return "Canvas: mixed sizes up to " + largest + "px across " + parts;
    }
}
