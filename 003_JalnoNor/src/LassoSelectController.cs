// Stand-in for the project's missing LassoSelectController, written from its callers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Lasso selection of faces for the mesh ghoster: while active, drag a loop on screen and on
/// release the faces inside it are marked (Alt+drag unmarks; Shift reaches through to faces
/// turned away). The loop is drawn over the viewport while dragging.
/// </summary>
public class LassoSelectController : MonoBehaviour
{
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public MeshGhoster ghoster;
    public OrbitCamera orbitCamera;
    public bool active;
    public float minPointSpacing = 4f;
    public int lastMarked;

    readonly List<Vector2> loop = new List<Vector2>();
    bool dragging;
    VisualElement layer;

    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.lassoToolActive = on;
        if (!on) { dragging = false; loop.Clear(); Redraw(); }
    }

    void Update()
    {
        if (!active) return;
        Mouse mouse = Mouse.current;
        if (mouse == null) return;
        Vector2 pos = mouse.position.ReadValue();
        if (mouse.leftButton.wasPressedThisFrame && !OverUi(pos))
        {
            dragging = true;
            loop.Clear();
            loop.Add(pos);
        }
        else if (dragging && mouse.leftButton.isPressed)
        {
            if ((pos - loop[loop.Count - 1]).magnitude >= minPointSpacing) loop.Add(pos);
        }
        else if (dragging)
        {
            dragging = false;
            Keyboard kb = Keyboard.current;
            bool remove = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            bool through = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            if (ghoster != null && loop.Count >= 3) lastMarked = ghoster.MarkPolygon(new List<Vector2>(loop), !remove, !through);
            loop.Clear();
        }
        Redraw();
    }

    bool OverUi(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        VisualElement picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
        return picked != null && picked != uiDocument.rootVisualElement && picked.pickingMode == PickingMode.Position;
    }

    void Redraw()
    {
        if (layer == null)
        {
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            layer = new VisualElement { name = "lasso-select", pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
            layer.generateVisualContent += Draw;
            uiDocument.rootVisualElement.Add(layer);
        }
        layer.MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (loop.Count < 2 || uiDocument == null || uiDocument.rootVisualElement.panel == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(0.3f, 1f, 0.4f, 1f);
        p.lineWidth = 1.5f;
        p.BeginPath();
        for (int i = 0; i < loop.Count; i++)
        {
            Vector2 q = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(loop[i].x, Screen.height - loop[i].y));
            if (i == 0) p.MoveTo(q); else p.LineTo(q);
        }
        p.ClosePath();
        p.Stroke();
    }
}
