/*
 * Builds the OpenGL/DirectX green-flip controls in code and inserts them right after the element
 * named pbr-display-warning. Its two buttons forward to the NormalGreenFlipper. Initialize removes
 * any earlier copy of the block by name before building, so it can run more than once. Both
 * actions first pass Ready, which refuses when no flipper is wired or no submesh exists, and then
 * check that there is a Normal map to flip. Report and Refuse share ShowReadout to reveal the
 * hidden label; Report sends a status, while Refuse logs a warning and sends it to the status bar.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "Normal map: OpenGL / DirectX" - invert the green channel of the Normal map on the
/// selected mesh, or on every mesh that has one, on every layer.
///
/// "Flip This Mesh" fixes just the selected mesh; "Flip All Meshes" fixes the whole
/// model. Pressing again flips back.
///
/// Built in code, inserted right after the display warning, so no UXML needs to change.
/// </summary>
public class NormalFlipPanel : MonoBehaviour
{
    // ================================================================
    // SCENE WIRING
    // ================================================================

    public NormalGreenFlipper flipper;                // FlipSubmesh / FlipAll
    /// <summary>
    /// Optional: without it, FlipThis works on submesh 0.
    /// </summary>
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;             // progress + refusal reason
    public UIThemeController theme;

    /// <summary>Name of the block we insert, so a second Initialize never doubles it.</summary>
    public const string BlockName = "pbr-normal-flip-block";

    // ================================================================
    // CONTROLS
    // ================================================================

    Label readout;

    /// <summary>
    /// Assigned in Initialize; their clicks call FlipThis and FlipAll.
    /// </summary>
    Button flipThisBtn;
    Button flipAllBtn;

    // ================================================================
    // LIFECYCLE
    // ================================================================

    public void Initialize(UIDocument doc)
    {
        // Returning here builds nothing. FlipThis and FlipAll can still be called as public
        // methods, but the readout stays null, so their messages reach only the log and the status
        // bar.
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        // Idempotent: a second copy of the block would put two sets of flip buttons
        // on screen.
        var existing = root.Q(BlockName);
        // The old block is detached from the tree rather than hidden, so its buttons leave the
        // screen with it.
        if (existing != null) existing.RemoveFromHierarchy();

        var gamma = root.Q("pbr-display-warning");
        // Without the anchor, or when the anchor has no parent to insert into, the block is not
        // built and a warning is logged instead.
        if (gamma == null || gamma.parent == null)
        {
            Debug.LogWarning("[NormalFlipPanel] #pbr-display-warning not found - the " +
                             "OpenGL/DirectX flip controls were not added.");
            return;
        }

        var block = new VisualElement();
        block.name = BlockName;

        // ---------------------------------------------------------
        // TITLE
        // ---------------------------------------------------------
        var title = new Label("NORMAL MAP: OPENGL / DIRECTX");
        title.AddToClassList("mesh-section-label");
        title.style.marginTop = 14;
        block.Add(title);

        var caption = new Label("Bumps look like dents, or light seems to come from below? " +
                               "The normal map is the other convention. Flip its green " +
                               "channel. Press again to flip back.");
        caption.AddToClassList("tint-note");
        block.Add(caption);

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 8;

        flipThisBtn = MakeButton("Flip This Mesh",
            "Invert the green channel of the Normal map on the selected mesh, every " +
            "layer. Converts DirectX (-Y) to OpenGL (+Y) and back. One Ctrl+Z undoes it.");
        flipThisBtn.clicked += FlipThis;
        row.Add(flipThisBtn);

        flipAllBtn = MakeButton("Flip All Meshes",
            "Invert the green channel of the Normal map on every mesh that has one, every " +
            "layer. Converts DirectX (-Y) to OpenGL (+Y) and back. One Ctrl+Z undoes it.");
        flipAllBtn.style.marginLeft = 6;
        flipAllBtn.clicked += FlipAll;
        row.Add(flipAllBtn);

        block.Add(row);

        // ---------------------------------------------------------
        // READOUT
        //
        // Hidden until something happens. When a flip is refused the reason shows here.
        // ---------------------------------------------------------
        readout = new Label("");
        readout.AddToClassList("tint-note");
        readout.style.display = DisplayStyle.None;
        block.Add(readout);

        var parent = gamma.parent;
        // Inserting at the anchor's index plus one places the block directly below the warning
        // among its siblings. A warning at index 2 puts the block at index 3.
        parent.Insert(parent.IndexOf(gamma) + 1, block);
    }

    /// <summary>
    /// flexGrow 1 with flexBasis 0 makes the buttons in the row share its width equally, whatever
    /// their caption lengths.
    /// </summary>
    Button MakeButton(string text, string tip)
    {
        var b = new Button();
        b.text = text;
        b.tooltip = tip;
        b.AddToClassList("stamp-action-btn");
        b.style.flexGrow = 1;
        b.style.flexBasis = 0;
        AccentHoverButton.Attach(b, theme);
        return b;
    }

    // ================================================================
    // ACTIONS
    // ================================================================

    public void FlipThis()
    {
        if (!Ready()) return;

        // When no selection controller is wired, or the index is negative, the flip falls back to
        // the first mesh.
        int sub = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        if (sub < 0) sub = 0;

        // Checked before flipping, so a mesh without a Normal map gives a refusal instead of a
        // flip.
        if (!flipper.HasNormal(sub))
        {
            Refuse("This mesh has no Normal map to flip. Pick a mesh with one in the " +
                   "Meshes list, or use Flip All Meshes.");
            return;
        }

        flipper.FlipSubmesh(sub);

        // Mesh numbers are shown one-based, so submesh 0 reads "mesh 1". lastLayersFlipped is read
        // after FlipSubmesh, so it reflects this flip.
        Report("Flipped green on mesh " + (sub + 1) + " (" +
               flipper.lastLayersFlipped + " layer" +
               (flipper.lastLayersFlipped == 1 ? "" : "s") + "). Press again to flip back.");
    }

    public void FlipAll()
    {
        if (!Ready()) return;

        // Refuses only when no submesh at all has a Normal map. Otherwise FlipAll runs, and the
        // counts afterwards show how many it touched.
        if (flipper.CountWithNormal() == 0)
        {
            Refuse("No mesh on this model has a Normal map to flip.");
            return;
        }

        flipper.FlipAll();

        Report("Flipped green on " + flipper.lastSubmeshesFlipped + " mesh" +
               (flipper.lastSubmeshesFlipped == 1 ? "" : "es") + " (" +
               flipper.lastLayersFlipped + " layer" +
               (flipper.lastLayersFlipped == 1 ? "" : "s") + "). Press again to flip back.");
    }

    /// <summary>
    /// Checked in order: a missing flipper first, then a model with zero submeshes. Each failure
    /// goes through Refuse.
    /// </summary>
    bool Ready()
    {
        if (flipper == null)
        {
            Debug.LogWarning("[NormalFlipPanel] No NormalGreenFlipper wired.");
            Refuse("Normal flip is not available (not wired).");
            return false;
        }
        if (flipper.SubmeshCount() == 0)
        {
            Refuse("Load a model first - there is no Normal map to flip.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Success goes to the readout and to the status bar as a plain status.
    /// </summary>
    void Report(string msg)
    {
        ShowReadout(msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>
    /// A refusal shows in the readout and is also logged, and the status bar shows it as a warning.
    /// </summary>
    void Refuse(string msg)
    {
        ShowReadout(msg);
        Debug.LogWarning("[NormalFlipPanel] " + msg);
        if (statusBar != null) statusBar.SetWarning(msg);
    }

    void ShowReadout(string msg)
    {
        // The readout is null when Initialize returned early; the message then reaches only the
        // status bar and the log.
        if (readout == null) return;
        readout.text = msg;
        readout.style.display = DisplayStyle.Flex;
    }
}
