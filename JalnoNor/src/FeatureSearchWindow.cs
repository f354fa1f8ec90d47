/*
 * Opens a modal overlay on the app root that holds a text field and a result list. Every edit asks
 * the registry again and rebuilds the rows, and a selected index is kept in step with the row
 * highlight. Initialize must run first, because Open does nothing without an app root. Rows are
 * added in the same order as the shown list, so Select and Enter can share one index between them.
 * Running an entry always closes the overlay before the entry's action or reveal happens.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Ctrl+K: a search box over every registered feature (FeatureRegistry). Typing lists the best
/// matches with where they live; Up/Down move, Enter or a click runs the feature, or - for one
/// with no action of its own - shows where it is (FeatureRevealHighlighter). Escape or a click
/// outside closes it. Built in code like the dialogs.
/// </summary>
public class FeatureSearchWindow : MonoBehaviour
{
    public FeatureRegistry registry;
    public FeatureRevealHighlighter revealer;
    public int maxResults = 12;

    public bool isOpen;

    VisualElement appRoot;
    VisualElement overlay;
    TextField query;
    VisualElement list;
    /// <summary>
    /// Holds the entries behind the current rows, index for index. Select and Enter use it to map a
    /// row to its entry.
    /// </summary>
    readonly List<FeatureEntry> shown = new List<FeatureEntry>();
    /// <summary>
    /// This is -1 when no result is shown, and otherwise lies within 0..shown.Count-1.
    /// </summary>
    int selected;

    public void Initialize(UIDocument doc)
    {
        // Q(null, "app") takes the first element with the class "app" and falls back to the
        // document root.
        if (doc != null && doc.rootVisualElement != null)
            appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
        // Passing true lets FindObjectOfType also find components on inactive objects.
        if (registry == null) registry = FindObjectOfType<FeatureRegistry>(true);
        if (revealer == null) revealer = FindObjectOfType<FeatureRevealHighlighter>(true);
    }

    public void Toggle()
    {
        if (isOpen) Close();
        else Open();
    }

    public void Open()
    {
        // Guards against a second overlay being stacked on an open one.
        if (appRoot == null || isOpen) return;
        isOpen = true;
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Clicks inside the box bubble up to the overlay, so only a press on the bare overlay
        // itself closes the window.
        overlay.RegisterCallback<PointerDownEvent>(e => { if (e.target == overlay) Close(); });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.AddToClassList("feature-search");
        overlay.Add(box);

        query = new TextField { name = "feature-search-field" };
        query.tooltip = "Type what you want to do, e.g. \"wireframe\" or \"export png\".";
        query.RegisterValueChangedCallback(e => Refresh(e.newValue));
        // TrickleDown lets this handler see a key before the text field does. A handled key then
        // stops propagation, so the arrows don't also move the caret.
        query.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
        box.Add(query);

        list = new ScrollView();
        list.AddToClassList("feature-search-results");
        box.Add(list);

        appRoot.Add(overlay);
        // An empty query lists whatever the registry returns for empty text, and never shows the
        // "nothing matches" line.
        Refresh("");
        query.Focus();
    }

    public void Close()
    {
        isOpen = false;
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
        // Once list is null, Refresh and Select become no-ops, which keeps late callbacks from
        // touching removed elements.
        query = null;
        list = null;
        shown.Clear();
    }

    void OnKey(KeyDownEvent e)
    {
        switch (e.keyCode)
        {
            case KeyCode.Escape: Close(); break;
            case KeyCode.DownArrow: Select(selected + 1); break;
            case KeyCode.UpArrow: Select(selected - 1); break;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                // The bounds check covers selected being -1 on an empty list.
                if (selected >= 0 && selected < shown.Count) Run(shown[selected]);
                break;
            // Other keys return before StopPropagation, so they still reach the text field.
            default: return;
        }
        e.StopPropagation();
    }

    void Refresh(string text)
    {
        if (list == null) return;
        list.Clear();
        shown.Clear();
        if (registry != null) shown.AddRange(registry.Search(text, maxResults));
        for (int i = 0; i < shown.Count; i++)
        {
            FeatureEntry entry = shown[i];
            // Each button captures its own local entry.
            Button row = new Button(() => Run(entry)) { tooltip = entry.description };
            row.AddToClassList("feature-search-row");
            row.text = entry.displayName + (string.IsNullOrEmpty(entry.locationPath) ? "" : "   -   " + entry.locationPath);
            list.Add(row);
        }
        if (shown.Count == 0 && !string.IsNullOrEmpty(text))
        {
            // The label comes after any rows, and Select only loops up to shown.Count, so it never
            // gets the highlight.
            Label none = new Label("Nothing matches \"" + text + "\".");
            none.AddToClassList("modal-message");
            list.Add(none);
        }
        Select(0);
    }

    void Select(int index)
    {
        if (list == null) return;
        // Clamps rather than wraps. With 3 results, Down from index 2 asks for 3 and stays on 2,
        // and Up from 0 stays on 0.
        selected = shown.Count == 0 ? -1 : Mathf.Clamp(index, 0, shown.Count - 1);
        for (int i = 0; i < shown.Count && i < list.childCount; i++)
        {
            if (i == selected) list[i].AddToClassList("feature-search-row-selected");
            else list[i].RemoveFromClassList("feature-search-row-selected");
        }
    }

    void Run(FeatureEntry entry)
    {
        Close();
        if (entry == null) return;
        // A direct action takes priority. Only entries without one fall through to the
        // prepare-and-reveal path.
        if (entry.invoke != null)
        {
            entry.invoke();
            return;
        }
        if (entry.revealPrepare != null) entry.revealPrepare();
        if (revealer != null && !string.IsNullOrEmpty(entry.revealElement)) revealer.RevealElement(entry.revealElement);
    }
}
