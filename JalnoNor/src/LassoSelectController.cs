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
    LassoOverlay overlay;
    bool dragging;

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
        if (mouse.leftButton.wasPressedThisFrame && !LassoOverlay.OverUi(uiDocument, pos))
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

    void Redraw()
    {
        if (overlay == null) overlay = new LassoOverlay("lasso-select", new Color(0.3f, 1f, 0.4f, 1f), loop);
        overlay.Redraw(uiDocument);
    }
}
