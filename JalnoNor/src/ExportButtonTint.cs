using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tints the toolbar's Export button ("tb-export-btn") in the theme accent while the model has
/// changes that have not been exported (ExportDirtyTracker), and puts the reason in its tooltip.
/// Clean, the button keeps its normal look.
/// </summary>
public class ExportButtonTint : MonoBehaviour
{
    public ExportDirtyTracker tracker;
    public UIThemeController theme;

    VisualElement button;
    string baseTooltip = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        button = doc.rootVisualElement.Q("tb-export-btn");
        if (button != null) baseTooltip = button.tooltip ?? "";
        if (tracker == null) tracker = FindObjectOfType<ExportDirtyTracker>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (tracker != null)
        {
            tracker.OnChanged -= Apply;
            tracker.OnChanged += Apply;
        }
        Apply();
    }

    void OnDestroy()
    {
        if (tracker != null) tracker.OnChanged -= Apply;
    }

    void Apply()
    {
        if (button == null) return;
        bool dirty = tracker != null && tracker.isDirty;
        if (dirty)
        {
            Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
            button.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.35f);
            button.tooltip = baseTooltip + (baseTooltip.Length > 0 ? "\n" : "") + "Not exported since: " + tracker.lastReason;
        }
        else
        {
            button.style.backgroundColor = StyleKeyword.Null;
            button.tooltip = baseTooltip;
        }
    }
}
