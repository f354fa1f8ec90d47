using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The second way to set the Ideal Texels scale: a vertical rule drawn beside the model from its
/// lowest to its highest point, labelled with the height that makes in metres at the current
/// scale. Typing the model's real height (a 1.8 m figure, a 0.3 m prop) sets the scale from the
/// model's height in units.
/// </summary>
public class IdealTexelHeightRulerOverlay : MonoBehaviour
{
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public Color color = new Color(0.55f, 0.9f, 1f, 1f);
    /// <summary>The model's real height in metres; 0 until typed.</summary>
    public float realHeightMeters;
    /// <summary>Units per metre in use, for the label; set by the calibrator.</summary>
    public float unitsPerMeter;
    public bool IsVisible { get; private set; }

    VisualElement root, rule, capTop, capBottom;
    Label label;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        root = new VisualElement { name = "ideal-texel-height-ruler", pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.left = 0f; root.style.top = 0f; root.style.right = 0f; root.style.bottom = 0f;
        root.style.display = DisplayStyle.None;
        rule = Bar(2f, 0f);
        capTop = Bar(0f, 2f);
        capBottom = Bar(0f, 2f);
        label = new Label { pickingMode = PickingMode.Ignore };
        label.style.position = Position.Absolute;
        label.style.color = color;
        root.Add(label);
        doc.rootVisualElement.Add(root);
    }

    VisualElement Bar(float w, float h)
    {
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute;
        if (w > 0f) e.style.width = w;
        if (h > 0f) { e.style.height = h; e.style.width = 16f; }
        e.style.backgroundColor = color;
        root.Add(e);
        return e;
    }

    public void SetVisible(bool on)
    {
        IsVisible = on;
        if (root != null) root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>World bounds of every paintable part; false when no model is loaded.</summary>
    public bool ModelBounds(out Bounds bounds)
    {
        bounds = new Bounds();
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintEngine == null) return false;
        bool any = false;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null) continue;
            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r == null) continue;
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        return any;
    }

    /// <summary>The model's height in units (world Y extent), or 0.</summary>
    public float ModelHeightUnits()
    {
        Bounds b;
        return ModelBounds(out b) ? b.size.y : 0f;
    }

    /// <summary>Units per metre from the typed real height, or 0 when either side is missing.</summary>
    public float UnitsPerMeterFromHeight()
    {
        float h = ModelHeightUnits();
        return h > 0f && realHeightMeters > 0f ? h / realHeightMeters : 0f;
    }

    void Update()
    {
        if (!IsVisible || root == null || root.panel == null) return;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        Bounds b;
        if (cam == null || !ModelBounds(out b)) { label.text = ""; return; }
        Vector3 right = cam.transform.right * b.extents.magnitude * 1.1f;
        Vector3 top = new Vector3(b.center.x, b.max.y, b.center.z) + right;
        Vector3 bottom = new Vector3(b.center.x, b.min.y, b.center.z) + right;
        Vector2 pt = ToPanel(cam.WorldToScreenPoint(top)), pb = ToPanel(cam.WorldToScreenPoint(bottom));
        float x = (pt.x + pb.x) * 0.5f;
        float y0 = Mathf.Min(pt.y, pb.y), y1 = Mathf.Max(pt.y, pb.y);
        rule.style.left = x - 1f; rule.style.top = y0; rule.style.height = y1 - y0;
        capTop.style.left = x - 8f; capTop.style.top = y0 - 1f;
        capBottom.style.left = x - 8f; capBottom.style.top = y1 - 1f;
        label.style.left = x + 10f; label.style.top = (y0 + y1) * 0.5f - 8f;
        float upm = unitsPerMeter > 1e-9f ? unitsPerMeter : 1f;
        label.text = (b.size.y / upm).ToString("0.###") + " m";
    }

    Vector2 ToPanel(Vector3 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
    }
}
