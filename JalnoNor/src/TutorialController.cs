/*
 * Runs a stepped tour over named interface elements, using one ring and one card that are created
 * once in Initialize and moved for each step. Initialize must run first; until it does, Show
 * returns at once. index holds the current step, or -1 when no tour runs, and both Next and the
 * Esc handler read it. Show walks forward from the asked-for step to the first element that exists
 * and is displayed. If none is left, the tour ends.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The first-run tour: one step at a time, a ring in the accent colour around a part of the
/// interface and a card beside it saying what it is for, with Next and Skip. Steps whose
/// element the layout does not have are passed over. Esc ends the tour.
/// </summary>
public class TutorialController : MonoBehaviour
{
    public UIThemeController theme;

    /// <summary>
    /// element is looked up by name with Q, so it must match an element's name in the document.
    /// </summary>
    struct Step
    {
        public string element, title, text;
        public Step(string element, string title, string text) { this.element = element; this.title = title; this.text = text; }
    }

    static readonly Step[] Steps =
    {
        new Step("viewport-overlay", "The viewport", "Your model. Drag with the left button beside the model to turn around it, with the right button to pan, and scroll to zoom. Dragging on the model paints."),
        new Step("paint-mode-btn", "Paint", "Brushes, colours and the layer stack: everything you paint with."),
        new Step("meshes-mode-btn", "Meshes", "The parts of the model: show, hide and pick what you paint on."),
        new Step("lighting-mode-btn", "Lighting", "Light the model to see the paint as it will look."),
        new Step("library-mode-btn", "Library", "Textures, brushes, stamps and materials, ready to drop on the model."),
        new Step("settings-mode-btn", "Settings", "Interface size and colour, undo, units and more."),
    };

    VisualElement root, ring, card;
    Label title, body;
    /// <summary>
    /// -1 means no tour is showing; the Esc handler acts only when index is 0 or more.
    /// </summary>
    int index = -1;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The ring ignores picking, so clicks inside it still reach the highlighted element.
        ring = new VisualElement { pickingMode = PickingMode.Ignore };
        ring.style.position = Position.Absolute;
        ring.style.borderTopWidth = ring.style.borderBottomWidth = ring.style.borderLeftWidth = ring.style.borderRightWidth = 3f;
        ring.style.display = DisplayStyle.None;
        root.Add(ring);

        card = new VisualElement();
        card.AddToClassList("mesh-panel");
        card.style.position = Position.Absolute;
        card.style.width = 300;
        card.style.display = DisplayStyle.None;
        title = new Label();
        title.AddToClassList("stamps-window-title");
        body = new Label();
        body.style.whiteSpace = WhiteSpace.Normal;
        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        var skip = new Button(EndTour) { text = "Skip" };
        // Next asks for the following index; Show then skips any later step whose element is
        // missing or hidden.
        var next = new Button(() => Show(index + 1)) { text = "Next" };
        skip.AddToClassList("tbtn");
        next.AddToClassList("tbtn");
        buttons.Add(skip);
        buttons.Add(next);
        card.Add(title);
        card.Add(body);
        card.Add(buttons);
        root.Add(card);
        // Trick-down on the root sees Esc before the focused element does. The event is stopped
        // only while a tour is showing.
        root.RegisterCallback<KeyDownEvent>(e =>
        {
            if (index >= 0 && e.keyCode == KeyCode.Escape) { EndTour(); e.StopPropagation(); }
        }, TrickleDown.TrickleDown);
    }

    public void StartTour()
    {
        Show(0);
    }

    void Show(int i)
    {
        if (root == null) return;
        for (; i < Steps.Length; i++)
        {
            VisualElement target = root.Q(Steps[i].element);
            // Elements hidden through resolved style are skipped, as well as those missing from
            // the layout.
            if (target == null || target.resolvedStyle.display == DisplayStyle.None) continue;
            index = i;
            Rect r = target.worldBound;
            // worldBound is NaN before the first layout pass, so the ring falls back to a
            // zero-size point in the middle of the root.
            if (float.IsNaN(r.width)) r = new Rect(root.layout.width * 0.5f, root.layout.height * 0.5f, 0f, 0f);
            Rect local = new Rect(root.WorldToLocal(r.position), r.size);
            Color accent = theme != null ? theme.GetAccentVivid() : Color.white;
            // The ring sits 4 px outside the element on each side: an element at (100, 50) sized
            // 40×20 gives a ring at (96, 46) sized 48×28.
            ring.style.left = local.x - 4f; ring.style.top = local.y - 4f;
            ring.style.width = local.width + 8f; ring.style.height = local.height + 8f;
            ring.style.borderTopColor = ring.style.borderBottomColor = ring.style.borderLeftColor = ring.style.borderRightColor = accent;
            ring.style.display = DisplayStyle.Flex;
            title.text = Steps[i].title + "  (" + (i + 1) + " of " + Steps.Length + ")";
            body.text = Steps[i].text;
            // The card sits beside the element, kept inside the window.
            float w = float.IsNaN(root.layout.width) ? 1280f : root.layout.width;
            float h = float.IsNaN(root.layout.height) ? 720f : root.layout.height;
            // The card is 300 wide, and 8 more keeps a margin, so left is clamped to [8, w − 308].
            // With w = 1280 and the element ending at 1200, the left edge of 1212 becomes 972.
            // Max(8, …) keeps the range valid in windows narrower than 316.
            card.style.left = Mathf.Clamp(local.xMax + 12f, 8f, Mathf.Max(8f, w - 308f));
            // The card's top lines up with the element, with 160 px reserved below it for the
            // card's height.
            card.style.top = Mathf.Clamp(local.y, 8f, Mathf.Max(8f, h - 160f));
            card.style.display = DisplayStyle.Flex;
            card.BringToFront();
            return;
        }
        // Reached only when no later step has a visible element, including when Next is pressed on
        // the last step.
        EndTour();
    }

    void EndTour()
    {
        index = -1;
        if (ring != null) ring.style.display = DisplayStyle.None;
        if (card != null) card.style.display = DisplayStyle.None;
    }
}
