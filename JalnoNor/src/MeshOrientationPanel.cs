using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Orientation controls of the Meshes sidebar: turn the model 90 degrees about world X, Y or
/// Z either way, put it back the way it loaded, and undo / redo those turns (orientation has its
/// own history, apart from paint undo). Every button goes to the MeshOrientationController.
/// Built in code into #section-mesh-actions.
/// </summary>
public class MeshOrientationPanel : MonoBehaviour
{
    public MeshOrientationController orientation;
    public UIThemeController theme;

    public const string BlockName = "mesh-orientation-block";

    Button undoBtn, redoBtn, resetBtn;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        if (orientation == null) orientation = FindObjectOfType<MeshOrientationController>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement existing = root.Q(BlockName);
        if (existing != null) existing.RemoveFromHierarchy();
        VisualElement host = root.Q("section-mesh-actions");
        CollapsibleSection section = host as CollapsibleSection;
        if (section != null) host = section.Content;
        if (host == null)
        {
            Debug.LogWarning("[MeshOrientationPanel] #section-mesh-actions not found - orientation controls were not added.");
            return;
        }

        var block = new VisualElement { name = BlockName };
        var title = new Label("ORIENTATION");
        title.AddToClassList("mesh-section-label");
        title.style.marginTop = 10;
        block.Add(title);
        var caption = new Label("Model sideways or upside down? Turn it in 90 degree steps. It is set back on the ground and re-framed after each turn.");
        caption.AddToClassList("tint-note");
        block.Add(caption);
        block.Add(AxisRow("X", 0));
        block.Add(AxisRow("Y", 1));
        block.Add(AxisRow("Z", 2));

        var row = Row();
        undoBtn = MakeButton("Undo", "Undo the last turn (only while nothing was painted after it)", () => { if (orientation != null) orientation.TryUndo(); });
        redoBtn = MakeButton("Redo", "Redo the turn just undone", () => { if (orientation != null) orientation.TryRedo(); });
        resetBtn = MakeButton("Reset", "Put the model back the way it loaded", () => { if (orientation != null) orientation.ResetOrientation(); });
        row.Add(undoBtn); row.Add(redoBtn); row.Add(resetBtn);
        block.Add(row);
        host.Add(block);
    }

    VisualElement AxisRow(string axis, int index)
    {
        var row = Row();
        var label = new Label(axis);
        label.style.width = 18f;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        row.Add(label);
        row.Add(MakeButton("-90", "Turn the model 90 degrees back about world " + axis, () => { if (orientation != null) orientation.RotateStep(index, -1); }));
        row.Add(MakeButton("+90", "Turn the model 90 degrees about world " + axis, () => { if (orientation != null) orientation.RotateStep(index, 1); }));
        return row;
    }

    static VisualElement Row()
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 4;
        return row;
    }

    Button MakeButton(string text, string tip, System.Action action)
    {
        var b = new Button(action) { text = text, tooltip = tip };
        b.AddToClassList("stamp-action-btn");
        b.style.flexGrow = 1;
        b.style.flexBasis = 0;
        AccentHoverButton.Attach(b, theme);
        return b;
    }

    void Update()
    {
        if (orientation == null || undoBtn == null) return;
        undoBtn.SetEnabled(orientation.UndoCount > 0);
        redoBtn.SetEnabled(orientation.RedoCount > 0);
        resetBtn.SetEnabled(orientation.hasBaseline);
    }
}
