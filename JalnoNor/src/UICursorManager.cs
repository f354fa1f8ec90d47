using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The pointer over the interface: over a control that is switched off it becomes a red
/// "not allowed" sign (a ring with a slash, drawn once in code), and goes back to the system
/// arrow elsewhere. RefusalRed is the one red of every refusal mark.
/// </summary>
public class UICursorManager : MonoBehaviour
{
    public static readonly Color RefusalRed = new Color(0.92f, 0.22f, 0.2f, 1f);
    public const int CursorSize = 32;

    Texture2D refusalCursor;
    bool refusing;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        doc.rootVisualElement.RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
        doc.rootVisualElement.RegisterCallback<PointerLeaveEvent>(e => SetRefusing(false));
    }

    void OnMove(PointerMoveEvent evt)
    {
        var target = evt.target as VisualElement;
        SetRefusing(target != null && !target.enabledInHierarchy && target.pickingMode == PickingMode.Position);
    }

    void SetRefusing(bool on)
    {
        if (on == refusing) return;
        refusing = on;
        if (on)
        {
            if (refusalCursor == null) refusalCursor = DrawRefusal();
            Cursor.SetCursor(refusalCursor, new Vector2(CursorSize * 0.5f, CursorSize * 0.5f), CursorMode.ForceSoftware);
        }
        else Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    void OnDestroy()
    {
        if (refusing) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        if (refusalCursor != null) Destroy(refusalCursor);
    }

    // a red ring with a slash from upper left to lower right, soft-edged
    static Texture2D DrawRefusal()
    {
        int n = CursorSize;
        var px = new Color[n * n];
        float c = n * 0.5f, r = n * 0.42f, half = n * 0.06f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float ring = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - r);
                float slash = Mathf.Abs(dx + dy) * 0.70710678f;
                float inside = Mathf.Sqrt(dx * dx + dy * dy) <= r ? slash : float.MaxValue;
                float a = Mathf.Clamp01(half + 0.5f - Mathf.Min(ring, inside));
                px[y * n + x] = new Color(RefusalRed.r, RefusalRed.g, RefusalRed.b, a);
            }
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }
}
