using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

// Presentation mode displays a transient stack of keyboard chords in the
// lower-left corner of the viewport overlay. The overlay records all printable
// and navigation keys, mouse buttons, wheel direction, and the pen's tip,
// eraser and barrel buttons.
//
// A repeated press of the same chord is shown as one ×N chord instead of
// flooding the display with repeated rows. Typing is compacted separately so
// a sentence appears as one growing row until the typing pause expires. Mouse
// dragging changes the existing row from a click/button label to its drag label
// after motion rather than appending a redundant second row.

public class PresentationKeyOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public bool presentationOn;

    // Styling. Font size maps from UserPreferences.GetPresentationSize():
    // small 14, medium 18, large 24. Defaults to medium (18).
    public int fontSize = 18;
    public float leftInset = 48f;
    public float bottomInset = 64f;

    public Color rowPlateColor    = new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.72f); // row plate
    public Color keycapColor      = new Color(0.15686275f, 0.1764706f, 0.21176471f, 0.96f);    // keycap face
    public Color keycapEdgeColor  = new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.9f);  // keycap edge stroke
    public Color keycapTextColor  = new Color(0.93333334f, 0.94509804f, 0.9607843f, 1f);       // keycap text
    public Color plusColor        = new Color(0.74509805f, 0.76862746f, 0.80784315f, 1f);      // muted plus

    // Timing. holdSeconds is how long a finished row stays visible.
    // The final fade occupies part of that time, never additional time after it.
    public float holdSeconds = 2f;          // idle before a row is removed
    public float fadeSeconds = 0.6f;        // fade-out duration (clamped to
                                            // within holdSeconds so it doesn't
                                            // extend past the dismiss time)
    public float fadeFraction = 0.3f;       // fallback when holdSeconds is tiny
    public float typingMergeSeconds = 1.2f; // text keys this close together merge
    public float scrollMergeSeconds = 0.8f; // wheel steps this close together merge

    public float dragPixels = 6f;           // movement that upgrades a click → drag
    public int maxRows = 4;                 // keycap rows visible at any time
    public int maxTypedKeys = 16;           // typed keys one row may accumulate

    public List<PresentationChord> chords = new List<PresentationChord>();

    readonly List<string> heldMods = new List<string>();
    VisualElement container;
    bool warned;
    public bool hostFound;
    public bool isMac;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        isMac = Application.platform == RuntimePlatform.OSXPlayer
                || Application.platform == RuntimePlatform.OSXEditor;
        presentationOn = UserPreferences.GetPresentationMode(false);
        // Apply the persisted size preference before the first paint.
        fontSize = SizeToFont(UserPreferences.GetPresentationSize(1));
        holdSeconds = UserPreferences.GetPresentationHold(2f);
        EnsureContainer();
        ApplyVisibility();
    }

    public void SetEnabled(bool on)
    {
        presentationOn = on;
        // Turning the mode off wipes the displayed chords. Turning it on
        // starts a fresh chord list (do not replay historic keys).
        ClearRows();
        ApplyVisibility();
    }

    // Marks every active row dirty so the next UpdateRows pass rebuilds the
    // keycaps at the new font size.
    public void SetSize(int size)
    {
        fontSize = SizeToFont(size);
        // Rows are only marked here. The font change becomes visible on the next Update while
        // presentation mode is on.
        for (int i = 0; i < chords.Count; i++) { chords[i].dirty = true; }
    }

    // Live hold duration; rows already on screen use the new value too.
    public void SetHoldSeconds(float seconds)
    {
        // The clamp keeps hold between 0.05 s and 10 s, so a zero or negative value cannot make
        // rows vanish in the frame they close.
        holdSeconds = Mathf.Clamp(seconds, 0.05f, 10f);
    }

    // Fade time for one row: the configured 0.6 s, but never more than 30% of
    // the row's visible life, so a short hold never gets a fade longer than itself.
    public float EffectiveFade() { return Mathf.Min(fadeSeconds, holdSeconds * fadeFraction); }

    // Size setting → pixel size.
    public int SizeToFont(int size)
    {
        // Values below 0 map to Small and values above 2 map to Large, so out-of-range stored
        // preferences still give a valid size.
        if (size <= 0) { return 14; }  // Small
        if (size >= 2) { return 24; }  // Large
        return 18;                      // Medium
    }

    // Drop every displayed chord and its row element.
    public void ClearRows()
    {
        for (int i = 0; i < chords.Count; i++)
            if (chords[i].row != null) { chords[i].row.RemoveFromHierarchy(); }
        chords.Clear();
    }

    void Update()
    {
        if (!presentationOn) { return; }
        if (!EnsureContainer()) { return; }

        float now = Time.unscaledTime;
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        var pen = Pen.current;

        CollectHeldModifiers(kb);
        Vector2 mousePos = mouse != null ? mouse.position.ReadValue() : Vector2.zero;

        bool pressedMain = false;

        if (kb != null)
        {
            // A focused password field already displays its text as bullets; echoing
            // the same password into a keycap row would publish the secret beside
            // the field. Every key still presses and coalesces - its identity, not
            // its label, is what drives the row grouping.
            bool concealTyping = FocusIsPasswordField();
            foreach (var kc in kb.allKeys)
            {
                if (kc == null) { continue; }
                if (!kc.wasPressedThisFrame) { continue; }
                Key k = kc.keyCode;
                // Modifiers never make a row here. They are read as held state and are handled by
                // the modifier-only branch below.
                if (IsModifierKey(k)) { continue; }

                bool isChar = IsCharacterKey(k);
                // The concealment decision belongs where the label is made (here): the
                // chord's identity stays the real key, so "*" chords merge exactly like
                // the typing they came from instead of fragmenting into one row per key.
                string label = (isChar && concealTyping) ? "*" : KeyLabel(kc);
                HandleMainPress(label, kc, mousePos, "", isChar, false, 0, now);
                pressedMain = true;
            }
        }

        // Pen presses bypass Keyboard and Mouse, so the pen is read directly.
        bool penDownNow = false;
        if (pen != null)
        {
            // wasPressedThisFrame is included because a tap that goes down and up within one frame
            // can leave isPressed false. The mouse left-button skip below has to catch that case
            // too.
            penDownNow = pen.tip.isPressed || pen.tip.wasPressedThisFrame;
            if (pen.tip.wasPressedThisFrame)
            {
                HandleMainPress("Pen", pen.tip, mousePos, "Pen Drag", false, false, 0, now);
                pressedMain = true;
            }
            if (pen.eraser.wasPressedThisFrame)
            {
                HandleMainPress("Pen Eraser", pen.eraser, mousePos, "", false, false, 0, now);
                pressedMain = true;
            }
            if (pen.firstBarrelButton.wasPressedThisFrame)
            {
                HandleMainPress("Pen Button 1", pen.firstBarrelButton, mousePos, "", false, false, 0, now);
                pressedMain = true;
            }
            if (pen.secondBarrelButton.wasPressedThisFrame)
            {
                HandleMainPress("Pen Button 2", pen.secondBarrelButton, mousePos, "", false, false, 0, now);
                pressedMain = true;
            }
        }

        if (mouse != null)
        {
            // Unity mirrors a pen tip to Mouse.leftButton. Skip the mouse left
            // button while the pen drives input - the pen branch above already
            // recorded that press under its own label.
            if (!penDownNow && mouse.leftButton.wasPressedThisFrame)
            {
                HandleMainPress("Left Click", mouse.leftButton, mousePos, "Left Drag", false, false, 0, now);
                pressedMain = true;
            }
            if (mouse.rightButton.wasPressedThisFrame)
            {
                HandleMainPress("Right Click", mouse.rightButton, mousePos, "Right Drag", false, false, 0, now);
                pressedMain = true;
            }
            if (mouse.middleButton.wasPressedThisFrame)
            {
                HandleMainPress("Middle Click", mouse.middleButton, mousePos, "Middle Drag", false, false, 0, now);
                pressedMain = true;
            }
            // Extra side buttons: Back/Forward.
            if (mouse.backButton.wasPressedThisFrame)
            {
                HandleMainPress("Mouse Back", mouse.backButton, mousePos, "", false, false, 0, now);
                pressedMain = true;
            }
            if (mouse.forwardButton.wasPressedThisFrame)
            {
                HandleMainPress("Mouse Forward", mouse.forwardButton, mousePos, "", false, false, 0, now);
                pressedMain = true;
            }
            // The dead zone of ±0.01 ignores wheel noise. Each frame with scroll counts as one
            // step whatever its magnitude.
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll > 0.01f)
            {
                HandleMainPress("Scroll Up", null, mousePos, "", false, true, 1, now);
                pressedMain = true;
            }
            else if (scroll < -0.01f)
            {
                HandleMainPress("Scroll Down", null, mousePos, "", false, true, -1, now);
                pressedMain = true;
            }
        }

        // Stacking modifiers: press one to start a chord (a live,
        // unfinished row), then press more and they join that same
        // row while it is open. Otherwise a new row starts; it stays
        // hidden while the row before it shows the same modifiers.
        if (!pressedMain && ModifierPressedThisFrame(kb))
        {
            // A modifier pressed on its own frame, with no main key, either joins the live row or
            // starts a new modifier-only row.
            PresentationChord cur = Last();
            if (cur != null && !cur.isTyping && IsOpen(cur))
            {
                for (int i = 0; i < heldMods.Count; i++) { cur.AddModifier(heldMods[i]); }
            }
            else
            {
                PresentationChord media = NewChord(now);
                PresentationChord previous = chords.Count >= 2 ? chords[chords.Count - 2] : null;
                // When the row below already shows these same modifiers, the new row stays hidden,
                // so re-pressing Ctrl for a second Ctrl+S does not flash a bare "Ctrl" row.
                // UpdateRows reveals it or folds it away later.
                if (previous != null && !previous.isTyping && previous.SameModifiers(heldMods))
                {
                    media.hiddenPending = true;
                    media.row.style.display = DisplayStyle.None;
                }
            }
        }

        UpdateRows(now, mousePos);
    }

    // A press either repeats that same chord, folds into the chord below a
    // just-finished modifier row, appends text to the typing row, or starts a
    // fresh row.
    void HandleMainPress(string label, ButtonControl control, Vector2 pos, string dragLabel, bool isChar, bool isScroll, int scrollDir, float now)
    {
        PresentationChord cur = Last();

        if (isScroll)
        {
            // Wheel notches in the same direction with the same modifiers, each within
            // scrollMergeSeconds of the last, only refresh the row. No count is added, so a long
            // scroll stays a single bounded row.
            if (cur != null && cur.isScroll && cur.scrollDirection == scrollDir
                && cur.SameModifiers(heldMods) && now - cur.lastActivity < scrollMergeSeconds)
            {
                Touch(cur, now); // an unbroken wheel run folds into one bounded row
                return;
            }
            // Past the merge window, the same single scroll label repeats as a counted press.
            if (cur != null && cur.isScroll && cur.scrollDirection == scrollDir && cur.IsSinglePress(heldMods, label))
            {
                cur.Repeat(null, pos);
                Touch(cur, now);
                return;
            }
            // A scroll while a modifier-only row is open joins it, so Ctrl then wheel becomes
            // Ctrl+Scroll Up rather than two rows.
            PresentationChord sc = (cur != null && IsOpen(cur) && !cur.HasMains && !cur.isTyping) ? cur : NewChord(now);
            sc.isScroll = true;
            sc.scrollDirection = scrollDir;
            sc.AddMain(label, null, pos, "");
            // If the Ctrl+Scroll row now equals the row below it, it is folded into that row as a
            // repeat.
            if (sc == cur && FoldIntoPrevious(sc, null, pos, now)) { return; }
            Touch(sc, now);
            return;
        }

        // Typing: bare character keys (no modifiers held) merge into one row
        // while the user keeps typing; a pause, a non-character key, or any
        // held modifier ends it.
        if (isChar && heldMods.Count == 0)
        {
            // Pressing the same single character again on a one-key typing row counts up (A ×2)
            // rather than appending a second A keycap.
            if (cur != null && cur.isTyping && cur.IsSinglePress(heldMods, label))
            {
                cur.Repeat(control, pos);
                Touch(cur, now);
                return;
            }
            // Typing continues only while the row has not become a repeat run (repeatCount 1) and
            // the gap is under typingMergeSeconds. A row showing "A ×3" therefore never grows into
            // "A A A B".
            if (cur != null && cur.isTyping && cur.repeatCount == 1 && now - cur.lastActivity < typingMergeSeconds)
            {
                // The oldest typed key is dropped so a long sentence scrolls inside the row and
                // the row never holds more than maxTypedKeys labels.
                if (cur.mainLabels.Count >= maxTypedKeys) { cur.RemoveMainAt(0); }
                cur.AddMain(label, control, pos, "");
                Touch(cur, now);
                return;
            }
            PresentationChord tc = NewChord(now);
            tc.isTyping = true;
            tc.AddMain(label, control, pos, "");
            Touch(tc, now);
            return;
        }

        if (cur != null && !cur.isTyping && !cur.isScroll && IsOpenBefore(cur))
        {
            // A row with no main key yet is a modifier-only chord waiting for its key. A row whose
            // main is still held, not counting this frame's press, is extended, so holding Left
            // Click and then pressing Right Click gives one Left Click+Right Click row.
            bool chordStart = !cur.HasMains || cur.AnyMainHeldBefore();
            if (chordStart)
            {
                PresentationChord bc = cur;
                for (int i = 0; i < heldMods.Count; i++) { bc.AddModifier(heldMods[i]); }
                bc.AddMain(label, control, pos, dragLabel);
                // Only a chord that has just received its first main key can match the row below
                // it. Ctrl held, then Ctrl+S, folds into an earlier Ctrl+S row as ×2 rather than
                // adding a duplicate.
                if (bc.mainLabels.Count == 1 && FoldIntoPrevious(bc, control, pos, now)) { return; }
                if (bc.mainLabels.Count == 1)
                {
                    bc.firstPressTime = now;
                }
                Touch(bc, now);
                return;
            }
        }

        if (cur != null && !cur.isTyping && !cur.isScroll && cur.IsSinglePress(heldMods, label))
        {
            cur.Repeat(control, pos);
            Touch(cur, now);
            return;
        }

        PresentationChord c = NewChord(now);
        c.AddMain(label, control, pos, dragLabel);
        if (c.mainLabels.Count == 1)
        {
            c.firstPressTime = now;
        }
        Touch(c, now);
    }

    // A chord identical to the one directly below it is removed and counted
    // as a repetition of that earlier row instead.
    bool FoldIntoPrevious(PresentationChord c, ButtonControl control, Vector2 pos, float now)
    {
        // An index below 1 means the chord is either the bottom row or no longer in the list, and
        // in both cases there is nothing to fold into.
        int idx = chords.IndexOf(c);
        if (idx < 1) { return false; }
        PresentationChord prev = chords[idx - 1];
        if (!prev.SameAs(c)) { return false; }
        if (c.row != null) { c.row.RemoveFromHierarchy(); }
        chords.RemoveAt(idx);
        prev.Repeat(control, pos);
        Touch(prev, now);
        return true;
    }

    void Touch(PresentationChord c, float now)
    {
        c.lastActivity = now;
        // Setting closedAt to -1 resets the hold countdown. Closing is then stamped again by
        // UpdateRows once nothing in the row is held.
        c.closedAt = -1f; // activity reopens a fading-but-visible row
    }

    PresentationChord NewChord(float now)
    {
        PresentationChord c = new PresentationChord();
        for (int i = 0; i < heldMods.Count; i++) { c.AddModifier(heldMods[i]); }
        c.firstPressTime = now;
        c.lastActivity = now;

        c.row = new VisualElement();
        c.row.pickingMode = PickingMode.Ignore; // never swallow clicks meant for the app beneath
        c.row.style.flexDirection = FlexDirection.Row;
        c.row.style.alignItems = Align.Center;
        // Left-aligned rather than stretched, so each row's width follows
        // its own content.
        c.row.style.alignSelf = Align.FlexStart;
        c.row.style.marginTop = 6f;
        c.row.style.paddingLeft = 6f;
        c.row.style.paddingRight = 6f;
        c.row.style.paddingTop = 5f;
        c.row.style.paddingBottom = 5f;
        c.row.style.backgroundColor = rowPlateColor;
        SetRadius(c.row.style, 8f);
        container.Add(c.row);
        // The container is raised each time a row is added so it stays above other overlay content
        // added since it was mounted.
        container.BringToFront();

        chords.Add(c);
        // Capping the list evicts the oldest row, even if it is still open, so at most maxRows
        // rows are ever shown.
        while (chords.Count > maxRows)
        {
            if (chords[0].row != null) { chords[0].row.RemoveFromHierarchy(); }
            chords.RemoveAt(0);
        }
        return c;
    }

    PresentationChord Last() { return chords.Count > 0 ? chords[chords.Count - 1] : null; }

    // A chord is "open" while any of its parts is held - its modifiers, or a
    // main key/button pressed down (the chord may still complete as a
    // drag/scroll rather than a click there). An open chord is the live,
    // unfinished one; a press while it's open extends it instead of starting a
    // second row.
    bool IsOpen(PresentationChord c)
    {
        if (c.AnyMainHeld()) { return true; }
        for (int i = 0; i < c.modifiers.Count; i++)
        {
            if (heldMods.Contains(c.modifiers[i])) { return true; }
        }
        return false;
    }

    // IsOpen excluding the main key this very frame's event just pressed: lets a
    // press change roles (extend vs fold vs start fresh) based on whether the
    // chord was already open BEFORE the press, since a chord's new main key is
    // always the one triggering the call.
    bool IsOpenBefore(PresentationChord c)
    {
        if (c.AnyMainHeldBefore()) { return true; }
        for (int i = 0; i < c.modifiers.Count; i++)
        {
            if (heldMods.Contains(c.modifiers[i])) { return true; }
        }
        return false;
    }

    // mousePos is read once per frame by the caller and shared by every row.
    void UpdateRows(float now, Vector2 mousePos)
    {
        // The loop walks backwards because rows are removed by index inside it. FoldIntoPrevious
        // removes only the row at i, and expiry removes only the row at i, so the lower indices
        // still to be visited keep their positions.
        for (int i = chords.Count - 1; i >= 0; i--)
        {
            PresentationChord c = chords[i];

            // A held drag-capable button switches to its drag label once the
            // pointer has moved past the drag threshold from its press position.
            for (int m = 0; m < c.mainLabels.Count; m++)
            {
                string dragLabel = c.mainDragLabels[m];
                // Rows with no drag label, or ones already showing it, are skipped. Once switched,
                // the drag label stays even if the pointer moves back.
                if (dragLabel.Length == 0 || c.mainLabels[m] == dragLabel) { continue; }
                ButtonControl b = c.mainControls[m];
                if (b == null || !b.isPressed) { continue; }
                Vector2 pressPos = c.mainPressPositions[m];
                // The distance is measured from where the button went down, with the default 6 px
                // threshold. Moving from (100,100) to (104,105) is about 6.4 px, so the row
                // switches to the drag label.
                if ((mousePos - pressPos).magnitude > dragPixels)
                {
                    c.mainLabels[m] = dragLabel;
                    c.dirty = true;
                }
            }

            // Any held part keeps the row at full opacity. The first frame it is not held, the
            // close time is stamped, and the hold/fade countdown runs from that moment.
            if (IsOpen(c)) { c.closedAt = -1f; }
            else if (c.closedAt < 0f)
            {
                c.closedAt = now;
                // A finished modifier-only row that matches the row below it
                // folds into that row as a repetition.
                if (!c.HasMains && !c.isTyping && !c.isScroll && FoldIntoPrevious(c, null, mousePos, now))
                {
                    continue;
                }
            }

            // Reveal a hidden modifier row once it gains a main key or finishes.
            if (c.hiddenPending && (c.HasMains || c.closedAt >= 0f))
            {
                c.hiddenPending = false;
                if (c.row != null) { c.row.style.display = DisplayStyle.Flex; }
            }

            float opacity = 1f;
            if (c.closedAt >= 0f)
            {
                float elapsed = now - c.closedAt;
                float fadeDur = EffectiveFade();
                float fadeStart = holdSeconds - fadeDur;
                // Removal happens at holdSeconds after the row closes, and the fade is taken from
                // the end of that span. With hold 2 s and fade 0.6 s, full opacity lasts until 1.4
                // s, then opacity falls linearly to 0 at 2 s and the row is dropped on the next
                // frame past 2 s.
                if (elapsed > holdSeconds) // hard ceiling: <= holdSeconds visible - and the fade fits inside it
                {
                    if (c.row != null) { c.row.RemoveFromHierarchy(); }
                    chords.RemoveAt(i);
                    continue;
                }
                // The Max guard keeps a zero fade duration from dividing by zero. At elapsed 1.7 s
                // with fadeStart 1.4 s and fadeDur 0.6 s, opacity is 1 - 0.3 / 0.6 = 0.5.
                if (elapsed > fadeStart) { opacity = 1f - (elapsed - fadeStart) / Mathf.Max(0.01f, fadeDur); }
            }
            if (c.row != null) { c.row.style.opacity = opacity; }

            if (c.dirty) { Rebuild(c); }
        }
    }

    void Rebuild(PresentationChord c)
    {
        c.dirty = false;
        if (c.row == null) { return; }
        c.row.Clear();

        bool first = true;

        // Modifiers are shown once each, in a fixed order (Ctrl+Alt+Shift+Meta).
        if (!c.isTyping)
        {
            List<string> mods = OrderedModifiers(c.modifiers);
            for (int i = 0; i < mods.Count; i++)
            {
                if (!first) { c.row.Add(MakePlus()); }
                c.row.Add(MakeKeycap(mods[i]));
                first = false;
            }
        }

        // Consecutive identical main keys collapse into one keycap with a count;
        // a single-key chord multiplies its count by the chord's repetitions.
        List<string> labels = new List<string>();
        List<int> counts = new List<int>();
        for (int i = 0; i < c.mainLabels.Count; i++)
        {
            string l = c.mainLabels[i];
            int n = labels.Count;
            // Typing rows keep adjacent duplicate letters as separate keycaps, so "BOOK" shows
            // both O's.
            if (!c.isTyping && n > 0 && labels[n - 1] == l) { counts[n - 1]++; }
            else { labels.Add(l); counts.Add(1); }
        }
        int repeats = c.repeatCount;
        // For a single distinct key, the row's repeats are folded into that key's count. Three
        // repeats of a row holding two S presses show "S ×6" rather than a second counter.
        if (labels.Count == 1) { counts[0] *= repeats; repeats = 1; } // ×N, not +K.N
        for (int i = 0; i < labels.Count; i++)
        {
            if (!first && !c.isTyping) { c.row.Add(MakePlus()); }
            Label k = MakeKeycap(labels[i]);
            // Typing rows have no plus separators, so a 4 px gap keeps adjacent letter keycaps
            // apart.
            if (c.isTyping && !first) { k.style.marginLeft = 4f; }
            c.row.Add(k);
            if (counts[i] > 1) { c.row.Add(MakeCount(counts[i])); }
            first = false;
        }
        if (repeats > 1) { c.row.Add(MakeCount(repeats)); }
    }

    Label MakeCount(int n)
    {
        Label k = MakePlus();
        k.text = "x" + n;
        // The count label reuses the plus styling and adds a right margin of 15% of the font size,
        // so at 18 px that is 3 px before the next keycap.
        k.style.marginRight = Mathf.Round(fontSize * 0.15f);
        return k;
    }

    Label MakeKeycap(string text)
    {
        // Padding and margins are rounded to whole pixels so the keycap's
        // borders don't land on sub-pixel positions.
        Label l = new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = fontSize,
                unityFontStyleAndWeight = FontStyle.Bold,
                color = keycapTextColor,
                backgroundColor = keycapColor,
                paddingLeft = Mathf.Round(fontSize * 0.5f),
                paddingRight = Mathf.Round(fontSize * 0.5f),
                paddingTop = Mathf.Round(fontSize * 0.18f),
                paddingBottom = Mathf.Round(fontSize * 0.18f),
                marginLeft = 0f,
                marginRight = 0f,
                marginTop = 0f,
                marginBottom = 0f,
                unityTextAlign = TextAnchor.MiddleCenter,
                borderLeftWidth = 1f,
                borderRightWidth = 1f,
                borderTopWidth = 1f,
                borderBottomWidth = 2f,
                borderLeftColor = keycapEdgeColor,
                borderRightColor = keycapEdgeColor,
                borderTopColor = keycapEdgeColor,
                borderBottomColor = keycapEdgeColor
            }
        };
        SetRadius(l.style, 5f);
        return l;
    }

    Label MakePlus()
    {
        return new Label("+")
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = fontSize,
                unityFontStyleAndWeight = FontStyle.Bold,
                color = plusColor,
                marginLeft = Mathf.Round(fontSize * 0.35f),
                marginRight = Mathf.Round(fontSize * 0.35f),
                paddingLeft = 0f,
                paddingRight = 0f,
                unityTextAlign = TextAnchor.MiddleCenter
            }
        };
    }

    static void SetRadius(IStyle s, float r)
    {
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
    }

    bool EnsureContainer()
    {
        // container.panel is null once the container has been detached, for example after the
        // document's UI is rebuilt, so a new container is mounted.
        if (container != null && container.panel != null) { return true; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return false; }

        // Mount inside #viewport-overlay, anchored at its bottom-left.
        VisualElement host = uiDocument.rootVisualElement.Q("viewport-overlay");
        if (host == null)
        {
            hostFound = false;
            // The warning is logged once only, because Update calls this every frame while the
            // host is missing.
            if (!warned)
            {
                warned = true;
                Debug.LogWarning("[PresentationKeyOverlay] #viewport-overlay not found - Presentation mode has nowhere to draw.");
            }
            return false;
        }
        hostFound = true;

        container = new VisualElement();
        container.name = "presentation-keys";
        container.pickingMode = PickingMode.Ignore; // chrome, never swallows app clicks
        container.style.position = Position.Absolute;
        container.style.left = leftInset;
        container.style.bottom = bottomInset;
        container.style.flexDirection = FlexDirection.Column;
        // Width follows content: each row keeps its own width.
        container.style.alignItems = Align.FlexStart;
        host.Add(container);
        ApplyVisibility();
        return true;
    }

    void ApplyVisibility()
    {
        if (container == null) { return; }
        container.style.display = presentationOn ? DisplayStyle.Flex : DisplayStyle.None;
        if (presentationOn) { container.BringToFront(); }
    }

    void CollectHeldModifiers(Keyboard kb)
    {
        heldMods.Clear();
        if (kb == null) { return; }
        if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) { heldMods.Add("Ctrl"); }
        if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) { heldMods.Add(AltName()); }
        if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) { heldMods.Add("Shift"); }
        if (kb.leftMetaKey.isPressed || kb.rightMetaKey.isPressed) { heldMods.Add(MetaName()); }
    }

    bool ModifierPressedThisFrame(Keyboard kb)
    {
        if (kb == null) { return false; }
        return kb.leftCtrlKey.wasPressedThisFrame || kb.rightCtrlKey.wasPressedThisFrame
            || kb.leftAltKey.wasPressedThisFrame || kb.rightAltKey.wasPressedThisFrame
            || kb.leftShiftKey.wasPressedThisFrame || kb.rightShiftKey.wasPressedThisFrame
            || kb.leftMetaKey.wasPressedThisFrame || kb.rightMetaKey.wasPressedThisFrame;
    }

    List<string> OrderedModifiers(List<string> mods)
    {
        // The order is rebuilt on each call because the Alt and Meta names depend on isMac.
        string[] order = { "Ctrl", AltName(), "Shift", MetaName() };
        List<string> result = new List<string>();
        for (int i = 0; i < order.Length; i++)
        {
            if (mods.Contains(order[i])) { result.Add(order[i]); }
        }
        return result;
    }

    string AltName() { return isMac ? "Option" : "Alt"; }
    string MetaName() { return isMac ? "Cmd" : "Win"; }

    public static bool IsModifierKey(Key k)
    {
        return k == Key.LeftShift || k == Key.RightShift
            || k == Key.LeftAlt || k == Key.RightAlt
            || k == Key.LeftCtrl || k == Key.RightCtrl
            || k == Key.LeftMeta || k == Key.RightMeta;
    }

    public static bool IsCharacterKey(Key k)
    {
        if (k >= Key.A && k <= Key.Z) { return true; }
        // In the Input System's Key enum, Digit1 comes before Digit0, so this range covers all ten
        // digit keys.
        if (k >= Key.Digit1 && k <= Key.Digit0) { return true; }
        if (k >= Key.Numpad0 && k <= Key.Numpad9) { return true; }
        // The Backquote..Equals range covers the punctuation keys that sit between them in the Key
        // enum.
        if (k == Key.Space || (k >= Key.Backquote && k <= Key.Equals)) { return true; }
        return false;
    }

    public static string KeyLabel(KeyControl kc)
    {
        switch (kc.keyCode)
        {
            case Key.Space: return "Space";
            case Key.Escape: return "Esc";
            case Key.Enter: return "Enter";
            case Key.NumpadEnter: return "Enter";
            case Key.Tab: return "Tab";
            case Key.Backspace: return "Backspace";
            case Key.Delete: return "Del";
            case Key.Insert: return "Ins";
            case Key.Home: return "Home";
            case Key.End: return "End";
            case Key.PageUp: return "Page Up";
            case Key.PageDown: return "Page Down";
            case Key.UpArrow: return "Up";
            case Key.DownArrow: return "Down";
            case Key.LeftArrow: return "Left";
            case Key.RightArrow: return "Right";
            case Key.CapsLock: return "Caps Lock";
            case Key.ContextMenu: return "Menu";
            case Key.PrintScreen: return "Print Screen";
        }
        string name = kc.displayName;
        // When a key has no display name, the enum name is used so the keycap is never blank.
        if (string.IsNullOrEmpty(name)) { name = kc.keyCode.ToString(); }
        // Single-character names are upper-cased so letter keycaps read "A" whatever case
        // displayName returns.
        if (name.Length == 1) { name = name.ToUpperInvariant(); }
        return name;
    }

    // True while a password field holds keyboard focus. Queried once per
    // frame's burst of key presses rather than per key.
    bool FocusIsPasswordField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return false; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.focusController == null) { return false; }
        // The walk goes up from the focused element because focus can sit on an inner child of the
        // TextField rather than on the field itself. The nearest TextField decides the result.
        for (VisualElement f = panel.focusController.focusedElement as VisualElement; f != null; f = f.parent)
        {
            if (f is TextField tf) { return tf.isPasswordField; }
        }
        return false;
    }
}
