/*
 * Finds or creates the toggle button, restores its state from PlayerPrefs, and adds a full-screen
 * layer that ignores the pointer and draws through generateVisualContent. Edges are stored in
 * mesh-local space together with their transform, and Draw rebuilds them only after MeshGhoster
 * raises OnMarkedChanged. Draw projects them through Camera.main on every repaint. While the
 * outline is shown, Update repaints each frame so it follows the camera and moving objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Toolbar button ("ghost-outline-btn") that shows or hides the outline of the ghosted faces:
/// the boundary edges of MeshGhoster's marked triangles (edges only one marked triangle uses),
/// drawn over the viewport so one can see where hidden parts are. Remembered between sessions.
/// </summary>
public class GhostOutlineButton : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key, where 1 means the outline is shown and anything else means hidden.
    /// </summary>
    public const string PrefKey = "smp.ghost.outline";

    public MeshGhoster ghoster;
    public Color outlineColor = new Color(0.18f, 0.90f, 0.79f, 0.9f);
    public float lineWidth = 1.2f;
    /// <summary>
    /// Caps the total number of stored edges across all marked geometry.
    /// </summary>
    public int maxEdges = 20000;
    public bool showOutline;

    /// <summary>
    /// The endpoints stay in the renderer's local space, so moving the object only changes the
    /// projection, not the edge list.
    /// </summary>
    struct Edge
    {
        public Transform xf;
        public Vector3 a, b;
    }

    readonly List<Edge> edges = new List<Edge>();
    UIDocument uiDocument;
    Button button;
    VisualElement layer;
    /// <summary>
    /// Starts dirty, so the first draw builds the edges.
    /// </summary>
    bool edgesDirty = true;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Read before the document check, so the saved state is restored even without UI.
        showOutline = PlayerPrefs.GetInt(PrefKey, 0) == 1;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        button = root.Q<Button>("ghost-outline-btn");
        if (button == null)
        {
            // When the layout lacks the button, one is added beside the symmetry row, inside that
            // row's parent.
            VisualElement row = root.Q("toolbar-symmetry");
            if (row != null && row.parent != null)
            {
                button = new Button { name = "ghost-outline-btn", text = "Ghost outline" };
                row.parent.Add(button);
            }
        }
        if (button != null)
        {
            button.clicked += () => SetShown(!showOutline);
            button.tooltip = "Show where ghosted (hidden) faces are, as an outline.";
        }
        layer = new VisualElement { name = "ghost-outline", pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        root.Add(layer);
        Apply();
    }

    public void SetShown(bool on)
    {
        showOutline = on;
        PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
        Apply();
    }

    void Apply()
    {
        // The button is dimmed while the outline is off.
        if (button != null) button.style.opacity = showOutline ? 1f : 0.55f;
        if (layer != null) layer.MarkDirtyRepaint();
    }

    void OnMarksChanged()
    {
        edgesDirty = true;
    }

    void Update()
    {
        if (ghoster == null)
        {
            // Keeps looking each frame until a ghoster exists, then subscribes once.
            ghoster = MeshGhoster.Active != null ? MeshGhoster.Active : FindObjectOfType<MeshGhoster>(true);
            if (ghoster != null) ghoster.OnMarkedChanged += OnMarksChanged;
        }
        // Repaints every frame while shown, because the camera or objects may have moved.
        if (showOutline && layer != null) layer.MarkDirtyRepaint();
    }

    void OnDestroy()
    {
        // Unhooks both handlers so neither the ghoster nor the layer keeps calling into a
        // destroyed component.
        if (ghoster != null) ghoster.OnMarkedChanged -= OnMarksChanged;
        if (layer != null) layer.generateVisualContent -= Draw;
    }

    void RebuildEdges()
    {
        edgesDirty = false;
        edges.Clear();
        if (ghoster == null) return;
        foreach (MeshGhoster.MarkedGeometry g in ghoster.GetMarkedGeometry())
        {
            if (g.sourceMesh == null || g.renderer == null || !g.sourceMesh.isReadable) continue;
            Vector3[] v = g.sourceMesh.vertices;
            // The dictionaries are per geometry, so edges from different renderers never cancel
            // each other.
            var uses = new Dictionary<string, int>();
            var ends = new Dictionary<string, Vector3[]>();
            List<int> t = g.triangleVertexIndices;
            // i + 2 < Count skips any trailing partial triangle.
            for (int i = 0; i + 2 < t.Count; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 a = v[t[i + k]], b = v[t[i + (k + 1) % 3]];
                    // Keyed by position, so split vertices still match. An edge used exactly once
                    // is a boundary. With two marked triangles that share one edge, that edge
                    // counts 2 and is dropped, and the other four are kept.
                    string sa = a.ToString("R"), sb = b.ToString("R");
                    string key = string.CompareOrdinal(sa, sb) < 0 ? sa + "|" + sb : sb + "|" + sa;
                    int n;
                    uses.TryGetValue(key, out n);
                    uses[key] = n + 1;
                    ends[key] = new[] { a, b };
                }
            foreach (var kv in uses)
            {
                if (kv.Value != 1) continue;
                Vector3[] e = ends[kv.Key];
                edges.Add(new Edge { xf = g.renderer.transform, a = e[0], b = e[1] });
                // Reaching the cap stops the whole rebuild, including any remaining geometry.
                if (edges.Count >= maxEdges) return;
            }
        }
    }

    void Draw(MeshGenerationContext ctx)
    {
        // A repaint while hidden draws nothing, which clears the outline.
        if (!showOutline || uiDocument == null || uiDocument.rootVisualElement.panel == null) return;
        if (edgesDirty) RebuildEdges();
        Camera cam = Camera.main;
        if (cam == null || edges.Count == 0) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        Painter2D p = ctx.painter2D;
        p.strokeColor = outlineColor;
        p.lineWidth = lineWidth;
        // All edges go into one path with a single Stroke.
        p.BeginPath();
        foreach (Edge e in edges)
        {
            if (e.xf == null) continue;
            Vector3 a = cam.WorldToScreenPoint(e.xf.TransformPoint(e.a));
            Vector3 b = cam.WorldToScreenPoint(e.xf.TransformPoint(e.b));
            // A negative or zero z means a point is behind the camera, and the whole edge is
            // skipped.
            if (a.z <= 0f || b.z <= 0f) continue;
            // Flips y from bottom-up screen space before converting to panel space.
            p.MoveTo(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(a.x, Screen.height - a.y)));
            p.LineTo(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(b.x, Screen.height - b.y)));
        }
        p.Stroke();
    }
}
