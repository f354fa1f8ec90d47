// The Notes tool's layer of note markers drawn over the viewport.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A minimised note stands on the model as a marker over its spot: a note that is collapsed, shows its
/// marker and can minimise to its anchor (<see cref="NoteData.CanMinimizeToAnchor"/>) gets a small pin
/// with its title at the anchor, following the camera and the model. Clicking the pin opens the note again.
/// </summary>
public class NotesMarkerLayer : MonoBehaviour
{
    public NotesController controller;
    public Color markerColor = new Color(0.32f, 0.86f, 0.38f, 1f);

    private VisualElement layer;
    private readonly Dictionary<int, Button> markers = new Dictionary<int, Button>();

    public void Initialize(NotesController owner)
    {
        controller = owner;
        VisualElement host = owner != null ? owner.OverlayHost() : null;
        if (host == null || layer != null) return;
        layer = new VisualElement();
        layer.name = "notes-marker-layer";
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0f;
        host.Add(layer);
    }

    /// <summary>The marker shown for a note, or null when it has none on screen.</summary>
    public VisualElement MarkerFor(int id)
    {
        Button b;
        return markers.TryGetValue(id, out b) && b.style.display != DisplayStyle.None ? b : null;
    }

    private void LateUpdate()
    {
        if (layer == null || controller == null || controller.store == null) return;
        HashSet<int> keep = new HashSet<int>();
        foreach (NoteData n in controller.store.items)
        {
            if (n == null || !n.collapsed || !n.showMarker) continue;
            Vector2 at;
            if (controller.pointerLayer == null || !controller.pointerLayer.AnchorInOverlay(n, out at)) continue;
            keep.Add(n.id);
            Button b;
            if (!markers.TryGetValue(n.id, out b))
            {
                NoteData note = n;
                b = new Button(() => controller.Reopen(note));
                b.AddToClassList("note-marker");
                b.style.position = Position.Absolute;
                b.style.backgroundColor = markerColor;
                b.style.color = new Color(0.05f, 0.12f, 0.05f, 1f);
                b.style.borderTopLeftRadius = b.style.borderTopRightRadius = 8f;
                b.style.borderBottomRightRadius = 8f;
                b.style.borderBottomLeftRadius = 0f;
                markers[n.id] = b;
                layer.Add(b);
            }
            b.text = n.DisplayTitle();
            b.tooltip = "Open the note \"" + n.DisplayTitle() + "\"";
            // The pin's lower-left corner stands on the spot.
            b.style.left = at.x;
            b.style.top = at.y - 22f;
            b.style.display = DisplayStyle.Flex;
        }
        List<int> gone = new List<int>();
        foreach (KeyValuePair<int, Button> kv in markers)
        {
            if (keep.Contains(kv.Key)) continue;
            kv.Value.style.display = DisplayStyle.None;
            if (controller.store.Find(kv.Key) == null) gone.Add(kv.Key);
        }
        foreach (int id in gone)
        {
            markers[id].RemoveFromHierarchy();
            markers.Remove(id);
        }
    }
}
