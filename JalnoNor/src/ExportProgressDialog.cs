using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small centred window shown only while an export is running: what is being made, how long it has
/// taken so far, and an indeterminate sliding block under the progress track.
///
/// The block does not track progress: it sweeps, showing that the app is still working.
/// </summary>
public class ExportProgressDialog : MonoBehaviour
{
    /// <summary>
    /// Set true by Show and false by Close; Update does nothing while it is false.
    /// </summary>
    public bool isOpen;
    public float elapsedSeconds;

    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement track;
    private VisualElement block;
    private Label timeLabel;
    /// <summary>
    /// Realtime stamp from Show, so the elapsed time keeps counting even when Time.timeScale is
    /// zero.
    /// </summary>
    private float startedAt;

    public float boxWidth = 380f;
    public float blockFraction = 0.28f;     // block width as a share of the track
    public float sweepSeconds = 1.4f;       // one pass of the block across the track
    public string lastWhat = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the element with class "app" so the overlay sits under the app's styles; the
        // document root is the fallback.
        appRoot = root.Q(null, "app") ?? root;
    }

    /// What is being exported, e.g. "Mipmap Test (KTX-4k)". Shown under the title.
    public void Show(string what)
    {
        // Tears down any earlier window first, so a second Show never stacks two overlays or keeps
        // stale element references.
        Close();
        // Initialize may never have run; this looks up a UIDocument in the scene instead, and with
        // none the window is not shown at all.
        if (appRoot == null) FindRoot();
        if (appRoot == null) return;

        lastWhat = what ?? "";
        startedAt = Time.realtimeSinceStartup;
        elapsedSeconds = 0f;

        overlay = new VisualElement();
        overlay.name = "export-progress-overlay";
        overlay.AddToClassList("modal-overlay");

        VisualElement box = new VisualElement();
        box.name = "export-progress-box";
        box.AddToClassList("modal-box");
        box.style.width = boxWidth;
        overlay.Add(box);

        Label titleLabel = new Label("Exporting...");
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        // Name what is being exported so the window says whose export it is.
        if (!string.IsNullOrEmpty(lastWhat))
        {
            Label whatLabel = new Label(lastWhat);
            whatLabel.AddToClassList("modal-message");
            whatLabel.style.marginBottom = 10f;
            box.Add(whatLabel);
        }

        // The track clips the block so it cannot paint over the modal's edges.
        track = new VisualElement();
        track.name = "export-progress-track";
        track.style.height = 6f;
        track.style.borderTopLeftRadius = 3f;
        track.style.borderTopRightRadius = 3f;
        track.style.borderBottomLeftRadius = 3f;
        track.style.borderBottomRightRadius = 3f;
        track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        track.style.overflow = Overflow.Hidden;
        box.Add(track);

        // The block slides in from outside the clipped track, so it enters and leaves cleanly
        // instead of popping. It is repositioned every frame in Update.
        block = new VisualElement();
        block.name = "export-progress-block";
        block.AddToClassList("accent-bg");
        block.style.position = Position.Absolute;
        block.style.top = 0f;
        block.style.bottom = 0f;
        block.style.width = Length.Percent(blockFraction * 100f);
        block.style.borderTopLeftRadius = 3f;
        block.style.borderTopRightRadius = 3f;
        block.style.borderBottomLeftRadius = 3f;
        block.style.borderBottomRightRadius = 3f;
        track.Add(block);

        timeLabel = new Label("0.0 s");
        timeLabel.AddToClassList("modal-message");
        timeLabel.style.marginTop = 8f;
        timeLabel.style.marginBottom = 0f;
        box.Add(timeLabel);

        // Added last so the whole box is built before it appears; BringToFront then puts it above
        // siblings added earlier.
        appRoot.Add(overlay);
        overlay.BringToFront();
        isOpen = true;
    }

    public void Close()
    {
        isOpen = false;
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        // Cleared so Update stops touching elements that are no longer in the panel.
        track = null;
        block = null;
        timeLabel = null;
    }

    public bool IsOpen()
    {
        return isOpen;
    }

    private void Update()
    {
        if (!isOpen || overlay == null) return;

        // Derived from the start stamp each frame rather than accumulated, so a dropped frame
        // never makes the time drift.
        elapsedSeconds = Time.realtimeSinceStartup - startedAt;
        if (timeLabel != null) timeLabel.text = FormatSeconds(elapsedSeconds);

        if (block != null)
        {
            // Sweep left edge to right edge, then start over at the left.
            float phase = Mathf.Repeat(elapsedSeconds / Mathf.Max(0.1f, sweepSeconds), 1f);
            // Runs from -blockFraction (block just off the left edge) to 1 (just off the right).
            // With 0.28 and phase 0.5, left is 0.36, i.e. 36%.
            float left = Mathf.Lerp(-blockFraction, 1f, phase);
            block.style.left = Length.Percent(left * 100f);
        }
    }

    /// Under a minute: one decimal ("2.5 s"). From a minute on: whole minutes and seconds ("3 min 05 s").
    public static string FormatSeconds(float s)
    {
        // 59.96 rounds to "60.0 s"; 60 and above take the minutes form.
        if (s < 60f) return s.ToString("0.0") + " s";
        int whole = Mathf.FloorToInt(s);
        // Seconds are truncated, not rounded: 185.9 gives "3 min 05 s".
        return (whole / 60) + " min " + (whole % 60).ToString("00") + " s";
    }

    private void FindRoot()
    {
        UIDocument doc = Object.FindObjectOfType<UIDocument>();
        if (doc != null) Initialize(doc);
    }
}
