/*
 * Builds the Tutor window lazily on the first Open and keeps it in the document afterwards; Close
 * only hides it, so the conversation stays between openings. A question goes through Ask: it is
 * trimmed and echoed into the log, the helper components are found if unset, and it is sent to the
 * online client with the app-state summary and the history text. The reply callback either shows
 * the answer and records the turn, falls back to the local manual when the service reports status
 * "off", or shows why there is no answer. Without a client, the manual answers straight away.
 */
using System.Collections.Generic;
using JalnoNor.Tutor;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Tutor window ("tutor-window"): a question box and the conversation. Ask sends the
/// question with a summary of the app's state and the recent turns (TutorClient); the answer,
/// or why there is none, is added below. When the online tutor is off, the local manual answers
/// (TutorLocalAnswer): the matching passages, each with a button that shows its control
/// (TutorReveals). Esc or the X closes it.
/// </summary>
public class TutorWindowController : MonoBehaviour
{
    public TutorClient client;
    public TutorHistory history;
    public TutorAppState appState;
    public TutorLocalAnswer local;
    public TutorReveals reveals;

    VisualElement window;
    ScrollView log;
    TextField question;
    Button ask;

    void Build()
    {
        // With no UIDocument, or one without a root, Build returns early and leaves window null;
        // Open checks for that.
        var doc = FindObjectOfType<UIDocument>();
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        window = new VisualElement { name = "tutor-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.right = 24; window.style.bottom = 24;
        window.style.width = 380; window.style.height = 460;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close the Tutor"));
        var title = new Label("Tutor");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        log = new ScrollView();
        log.style.flexGrow = 1;
        window.Add(log);
        question = new TextField { multiline = true };
        // Registered in the trickle-down phase so the key is handled before the multiline field
        // sees it. Return without Shift sends the question, while Shift+Return is left to the
        // field and adds a new line.
        question.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return && !e.shiftKey) { Ask(); e.StopPropagation(); }
            else if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); }
        }, TrickleDown.TrickleDown);
        window.Add(question);
        ask = new Button(Ask) { text = "Ask" };
        ask.AddToClassList("tbtn");
        window.Add(ask);
        (root.Q("app") ?? root).Add(window);
    }

    public void Open()
    {
        if (window == null) Build();
        // Build can fail to make the window, so this checks again after the call.
        if (window == null) return;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        question.Focus();
    }

    void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }

    void Ask()
    {
        // A null value counts as empty, and a question of only whitespace trims to nothing and
        // sends nothing.
        string q = question.value != null ? question.value.Trim() : "";
        if (q.Length == 0) return;
        // These lookups run on every Ask while a reference is still null, and passing true also
        // finds components on inactive objects.
        if (client == null) client = FindObjectOfType<TutorClient>(true);
        if (history == null) history = FindObjectOfType<TutorHistory>(true);
        if (appState == null) appState = FindObjectOfType<TutorAppState>(true);
        if (local == null) local = FindObjectOfType<TutorLocalAnswer>(true);
        if (reveals == null) reveals = FindObjectOfType<TutorReveals>(true);
        Line("You: " + q, false);
        // The box is cleared without a change notification, and before the request, so the next
        // question can be typed while this one waits.
        question.SetValueWithoutNotify("");
        if (client == null) { AnswerLocally(q); return; }
        // The button stays disabled until the reply callback runs; the callback turns it back on
        // for every outcome.
        ask.SetEnabled(false);
        client.Ask(q, appState != null ? appState.Build() : "", history != null ? history.Text() : "", r =>
        {
            ask.SetEnabled(true);
            // A missing reply gives "No reply.". A failed one shows its parseError when there is
            // one, and otherwise its status, for example "The tutor answered 500.". Only replies
            // that succeed are added to the history.
            if (r != null && r.Ok)
            {
                Line(r.answer, true);
                if (history != null) history.Add(q, r.answer);
            }
            else if (r != null && r.status == "off") AnswerLocally(q);
            else Line(r == null ? "No reply." : (string.IsNullOrEmpty(r.parseError) ? "The tutor answered " + r.status + "." : r.parseError), true);
        });
    }

    /// <summary>The manual's passages for the question, each with a Show button when it names a control.</summary>
    void AnswerLocally(string q)
    {
        // With no local answerer, the list is empty, so the next step reports that the tutor is
        // unavailable.
        List<TutorChunk> passages = local != null ? local.Passages(q) : new List<TutorChunk>();
        if (passages.Count == 0)
        {
            // There are three cases here: no local answerer; a manual with chunks that has no
            // match; or an empty or missing corpus, where the answerer's own Note is shown.
            Line(local == null ? "The tutor is not available in this build."
                : (local.corpus != null && local.corpus.chunks.Count > 0 ? "The manual has nothing on that. Try other words." : local.Note), true);
            return;
        }
        Line("From the manual:", true);
        foreach (TutorChunk c in passages)
        {
            Line(c.title + (string.IsNullOrEmpty(c.section) ? "" : "  (" + c.section + ")") + "\n" + c.text, true);
            if (string.IsNullOrEmpty(c.reveal) || reveals == null) continue;
            // The lambda captures this string, so each Show button reveals its own passage's
            // feature.
            string feature = c.reveal;
            var show = new Button(() => reveals.Reveal(feature)) { text = "Show me: " + c.title };
            show.AddToClassList("tbtn");
            show.AddToClassList("tutor-reveal-btn");
            log.Add(show);
        }
        // Only the first passage goes into the history, as title and text, standing in for the
        // whole local answer.
        if (history != null) history.Add(q, passages[0].title + ": " + passages[0].text);
    }

    void Line(string text, bool fromTutor)
    {
        var l = new Label(text);
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginBottom = 6;
        if (!fromTutor) l.style.unityFontStyleAndWeight = FontStyle.Bold;
        log.Add(l);
        // The scroll is scheduled for later so it runs after layout has measured the new label;
        // otherwise the offset would be set before the content grows.
        log.schedule.Execute(() => log.scrollOffset = new Vector2(0f, float.MaxValue));
    }
}
