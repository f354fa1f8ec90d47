// The project's viewport framing guide: a frame of the chosen aspect (16:9, 3:2, 4:3, 1:1, landscape or portrait) over the viewport.
using JalnoNor.Skybox;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows the largest frame of the chosen aspect (<see cref="SkyboxMap.AspectRatios"/>, turned
/// upright when <see cref="vertical"/>) centred in "viewport-overlay", with the outside dimmed,
/// so a shot can be framed. The three choices are saved.
/// </summary>
public class SkyboxViewportGuide : MonoBehaviour
{
    /// <summary>
    /// Awake loads the visible flag, the aspect index (clamped to the AspectRatios range) and the
    /// vertical flag from saved preferences. Initialize adds four dimming panels and a bordered
    /// frame to "viewport-overlay", none of which take pointer input, and lays them out again on
    /// every geometry change of that host. Each setter saves its value and calls Changed, which
    /// lays out again and raises OnChanged. Layout shows or hides all five elements together and,
    /// once the host has a measured size, places the frame from FrameIn with the dims around it.
    /// </summary>
    public bool visible;
    public int aspectIndex;
    public bool vertical;
    public Color frameColor = new Color(1f, 1f, 1f, 0.85f);
    public Color dimColor = new Color(0f, 0f, 0f, 0.35f);

    private VisualElement host;
    private VisualElement frame;
    private readonly VisualElement[] dims = new VisualElement[4];

    public event System.Action OnChanged;

    void Awake()
    {
        visible = UserPreferences.GetSkyboxViewGuide(false);
        aspectIndex = Mathf.Clamp(UserPreferences.GetSkyboxAspectIndex(0), 0, SkyboxMap.AspectRatios.Length - 1);
        vertical = UserPreferences.GetSkyboxVertical(false);
    }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        host = doc.rootVisualElement.Q("viewport-overlay");
        if (host == null) return;
        for (int i = 0; i < 4; i++)
        {
            dims[i] = new VisualElement { pickingMode = PickingMode.Ignore };
            dims[i].style.position = Position.Absolute;
            dims[i].style.backgroundColor = dimColor;
            host.Add(dims[i]);
        }
        frame = new VisualElement { name = "viewport-guide-frame", pickingMode = PickingMode.Ignore };
        frame.style.position = Position.Absolute;
        frame.style.borderTopWidth = frame.style.borderBottomWidth = frame.style.borderLeftWidth = frame.style.borderRightWidth = 1.5f;
        frame.style.borderTopColor = frame.style.borderBottomColor = frame.style.borderLeftColor = frame.style.borderRightColor = frameColor;
        host.Add(frame);
        // Lays the elements out again on every resize of the overlay, and after the first layout
        // once the host has a real size.
        host.RegisterCallback<GeometryChangedEvent>(e => Layout());
        Layout();
    }

    public void SetVisible(bool on)
    {
        visible = on;
        UserPreferences.SaveSkyboxViewGuide(on);
        Changed();
    }

    public void SetAspectIndex(int index)
    {
        aspectIndex = Mathf.Clamp(index, 0, SkyboxMap.AspectRatios.Length - 1);
        UserPreferences.SaveSkyboxAspectIndex(aspectIndex);
        Changed();
    }

    public void SetVertical(bool on)
    {
        vertical = on;
        UserPreferences.SaveSkyboxVertical(on);
        Changed();
    }

    /// <summary>Width over height of the frame.</summary>
    public float Aspect()
    {
        // Clamped again because aspectIndex is a public field that can be set without going
        // through SetAspectIndex.
        float a = SkyboxMap.AspectRatios[Mathf.Clamp(aspectIndex, 0, SkyboxMap.AspectRatios.Length - 1)];
        // Upright mode inverts the ratio, so a width-over-height of 2 becomes 0.5.
        return vertical ? 1f / a : a;
    }

    /// <summary>The frame inside a w x h area: the largest rectangle of the aspect, centred.</summary>
    public Rect FrameIn(float w, float h)
    {
        float a = Aspect();
        // Tries the full width first and falls back to the full height when too tall; for w=1000,
        // h=500, a=16/9: fh=562.5 exceeds 500, so fh=500, fw≈888.9, giving x≈55.6, y=0.
        float fw = w, fh = w / a;
        if (fh > h) { fh = h; fw = h * a; }
        return new Rect((w - fw) * 0.5f, (h - fh) * 0.5f, fw, fh);
    }

    void Changed()
    {
        Layout();
        if (OnChanged != null) OnChanged();
    }

    void Layout()
    {
        if (host == null || frame == null) return;
        DisplayStyle show = visible ? DisplayStyle.Flex : DisplayStyle.None;
        frame.style.display = show;
        for (int i = 0; i < 4; i++) dims[i].style.display = show;
        float w = host.resolvedStyle.width, h = host.resolvedStyle.height;
        // The resolved size is NaN before the host's first layout; the geometry callback runs
        // Layout again once it is measured.
        if (!visible || float.IsNaN(w) || float.IsNaN(h) || w <= 0f || h <= 0f) return;
        Rect r = FrameIn(w, h);
        Place(frame, r.x, r.y, r.width, r.height);
        // Top and bottom bands span the full width; the left and right bands only span the frame's
        // height, so the four never overlap.
        Place(dims[0], 0f, 0f, w, r.y);
        Place(dims[1], 0f, r.yMax, w, h - r.yMax);
        Place(dims[2], 0f, r.y, r.x, r.height);
        Place(dims[3], r.xMax, r.y, w - r.xMax, r.height);
    }

    static void Place(VisualElement e, float x, float y, float w, float h)
    {
        e.style.left = x;
        e.style.top = y;
        // Sizes are clamped at zero so a band is never given a negative size.
        e.style.width = Mathf.Max(0f, w);
        e.style.height = Mathf.Max(0f, h);
    }
}
