// The pointer's look over the UI: a red "no" cursor over controls that cannot be used right now.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// RefusalRed is the shared colour of every "not possible here" mark (badges, cursors). After Initialize the
/// manager watches the pointer over the UI and shows a circle-and-slash cursor in that red while it is over
/// a button or field that is disabled, and the normal cursor everywhere else.
/// </summary>
public class UICursorManager : MonoBehaviour
{
    public static readonly Color32 RefusalRed = new Color32(230, 57, 53, 255);

    public UIDocument uiDocument;
    public int cursorSize = 32;

    private Texture2D refusalCursor;
    private bool refusing;
    private VisualElement watched;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (watched != null) watched.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        watched = uiDocument.rootVisualElement;
        watched.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        watched.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        if (refusalCursor == null) refusalCursor = BuildRefusalCursor(cursorSize);
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        SetRefusing(IsRefused(evt.target as VisualElement));
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        SetRefusing(false);
    }

    // A disabled button or field under the pointer (or the one it sits in).
    private static bool IsRefused(VisualElement e)
    {
        for (VisualElement v = e; v != null; v = v.parent)
        {
            if (v is Button || v is Toggle || v is TextField || v is Slider)
            {
                return !v.enabledInHierarchy;
            }
        }
        return false;
    }

    private void SetRefusing(bool on)
    {
        if (on == refusing) return;
        refusing = on;
        if (on) Cursor.SetCursor(refusalCursor, new Vector2(cursorSize * 0.5f, cursorSize * 0.5f), CursorMode.Auto);
        else Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    private static Texture2D BuildRefusalCursor(int size)
    {
        var px = new Color32[size * size];
        float c = (size - 1) * 0.5f, outer = size * 0.45f, inner = size * 0.32f, half = size * 0.07f;
        Color32 red = RefusalRed;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c, dy = y - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool ring = r <= outer && r >= inner;
                bool slash = r <= outer && Mathf.Abs(dx + dy) * 0.7071f <= half;
                px[y * size + x] = ring || slash ? red : new Color32(0, 0, 0, 0);
            }
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "RefusalCursor";
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    private void OnDestroy()
    {
        if (refusing) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        if (watched != null)
        {
            watched.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            watched.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }
        if (refusalCursor != null) Destroy(refusalCursor);
    }
}
