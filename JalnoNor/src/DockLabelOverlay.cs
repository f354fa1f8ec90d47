using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// ICONS ON DOCK: a column of text labels beside the dock (the toolbar-center element), one per
/// dock button, level with it, reading the button's tooltip. Also remembers the last dock button
/// pressed, which windows use as their anchor (DockWindowPlacement).
/// </summary>
public class DockLabelOverlay : MonoBehaviour
{
    public const float ColumnWidth = 132f;

    /// <summary>The dock button pressed last; null before any.</summary>
    public static VisualElement LastActivatedButton;

    /// <summary>Width the label column takes beside the dock while it shows; 0 while hidden.</summary>
    public static float LastColumnWidth;

    public bool enableDockLabels = true;

    private VisualElement root;
    private VisualElement dock;
    private VisualElement column;
    private readonly List<Button> hooked = new List<Button>();

    public void Initialize(UIDocument doc)
    {
        root = doc != null ? doc.rootVisualElement : null;
        if (root == null) return;
        column = new VisualElement { name = "dock-labels-column", pickingMode = PickingMode.Ignore };
        column.style.position = Position.Absolute;
        column.style.width = ColumnWidth;
        root.Add(column);
        enableDockLabels = UserPreferences.GetDockLabels(enableDockLabels);
        Refresh();
        root.schedule.Execute(Refresh).Every(500);
    }

    /// <summary>Shows or hides the labels and saves the choice.</summary>
    public void SetEnabled(bool on)
    {
        enableDockLabels = on;
        UserPreferences.SaveDockLabels(on);
        Refresh();
    }

    private void Refresh()
    {
        if (root == null || column == null) return;
        if (dock == null || dock.panel == null) dock = root.Q<VisualElement>("toolbar-center");
        if (dock == null)
        {
            column.style.display = DisplayStyle.None;
            LastColumnWidth = 0f;
            return;
        }

        List<Button> buttons = dock.Query<Button>().ToList();
        foreach (Button b in buttons)
        {
            if (hooked.Contains(b)) continue;
            hooked.Add(b);
            Button captured = b;
            b.RegisterCallback<ClickEvent>(e => LastActivatedButton = captured);
        }

        bool show = enableDockLabels && isActiveAndEnabled;
        column.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        LastColumnWidth = show ? ColumnWidth : 0f;
        if (!show) return;

        column.Clear();
        Rect dockRect = dock.worldBound;
        Vector2 origin = root.WorldToLocal(new Vector2(dockRect.xMax, dockRect.yMin));
        column.style.left = origin.x;
        column.style.top = origin.y;
        foreach (Button b in buttons)
        {
            if (b.resolvedStyle.display == DisplayStyle.None) continue;
            string text = !string.IsNullOrEmpty(b.tooltip) ? b.tooltip : b.text;
            if (string.IsNullOrEmpty(text)) continue;
            int cut = text.IndexOfAny(new[] { '.', '\n', ':' });
            if (cut > 0) text = text.Substring(0, cut);
            Label label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("dock-label");
            label.style.position = Position.Absolute;
            label.style.left = 4f;
            label.style.top = b.worldBound.yMin - dockRect.yMin;
            label.style.height = b.worldBound.height;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            column.Add(label);
        }
    }

    private void OnDisable()
    {
        LastColumnWidth = 0f;
        if (column != null) column.style.display = DisplayStyle.None;
    }
}
