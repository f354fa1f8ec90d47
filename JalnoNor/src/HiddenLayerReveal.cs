/*
 * Highlights the active layer's row in the Layers panel for a short time. ShowActiveRow ends any
 * earlier pulse, forces hidden ancestors visible and remembers them, and scrolls the nearest
 * ScrollView to the row. It then sets a coloured border and schedules End after pulseMs. End
 * cancels the pending call, removes the inline border and re-hides the ancestors it opened.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Points at the active layer's row in the Layers panel: any collapsed container above the row is
// opened, the row is scrolled into view and outlined in a glow colour for a moment, and then the
// containers that were opened for it close again.
public class HiddenLayerReveal : MonoBehaviour
{
    public LayersPanel layersPanel;
    public UIThemeController theme;

    /// <summary>
    /// Highlight duration in milliseconds.
    /// </summary>
    public long pulseMs = 1400;
    public float borderWidth = 2f;

    private VisualElement pulsing;
    /// <summary>
    /// Ancestors this class forced visible, so End hides exactly those again.
    /// </summary>
    private readonly List<VisualElement> opened = new List<VisualElement>();
    private IVisualElementScheduledItem pending;

    public void Show()
    {
        ShowActiveRow(theme != null ? theme.GetAccentVivid() : Color.white);
    }

    public void ShowActiveRow(Color glow)
    {
        if (layersPanel == null) layersPanel = FindObjectOfType<LayersPanel>(true);
        VisualElement row = layersPanel != null ? layersPanel.GetActiveRow() : null;
        if (row == null) return;
        // A previous pulse is undone first, so its row and opened containers don't stay changed.
        End();

        for (VisualElement e = row.parent; e != null; e = e.parent)
        {
            // An ancestor counts as hidden if either its resolved or its inline display is None;
            // visible ones are left alone.
            if (e.resolvedStyle.display != DisplayStyle.None && e.style.display != DisplayStyle.None) continue;
            e.style.display = DisplayStyle.Flex;
            opened.Add(e);
        }
        // Only the nearest enclosing ScrollView scrolls; the loop stops at the first one.
        for (VisualElement e = row.parent; e != null; e = e.parent)
        {
            ScrollView sv = e as ScrollView;
            if (sv == null) continue;
            sv.ScrollTo(row);
            break;
        }

        pulsing = row;
        row.style.borderTopWidth = borderWidth;
        row.style.borderBottomWidth = borderWidth;
        row.style.borderLeftWidth = borderWidth;
        row.style.borderRightWidth = borderWidth;
        row.style.borderTopColor = glow;
        row.style.borderBottomColor = glow;
        row.style.borderLeftColor = glow;
        row.style.borderRightColor = glow;
        // End is scheduled on the row itself and delayed by pulseMs.
        pending = row.schedule.Execute(End);
        pending.ExecuteLater(pulseMs);
    }

    private void End()
    {
        // Pausing stops the scheduled End from also running when End is called early.
        if (pending != null) { pending.Pause(); pending = null; }
        if (pulsing != null)
        {
            // StyleKeyword.Null drops the inline border, so the stylesheet's own border applies
            // again.
            pulsing.style.borderTopWidth = StyleKeyword.Null;
            pulsing.style.borderBottomWidth = StyleKeyword.Null;
            pulsing.style.borderLeftWidth = StyleKeyword.Null;
            pulsing.style.borderRightWidth = StyleKeyword.Null;
            pulsing.style.borderTopColor = StyleKeyword.Null;
            pulsing.style.borderBottomColor = StyleKeyword.Null;
            pulsing.style.borderLeftColor = StyleKeyword.Null;
            pulsing.style.borderRightColor = StyleKeyword.Null;
            pulsing = null;
        }
        // Opened containers go back to display None inline, even if their stylesheet had hidden
        // them.
        for (int i = 0; i < opened.Count; i++) if (opened[i] != null) opened[i].style.display = DisplayStyle.None;
        opened.Clear();
    }
}
