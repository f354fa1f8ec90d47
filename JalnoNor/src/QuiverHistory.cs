/*
 * Keeps three most-recent-first lists (tools, colors, sizes) and stores each in the user
 * preferences as a joined string. Tool changes arrive by event and are recorded at once. Brush
 * colors arrive by event, and the radius is polled each frame; both are recorded only after they
 * have stayed unchanged for a while with no pointer button held. Update keeps calling Initialize
 * until the paint engine and tools panel exist. Initialize loads the stored lists, subscribes to
 * the events and seeds any empty list. Freeze holds new entries aside until Unfreeze replays them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

// Recent tools, colors and sizes, most recent first. Each list is capped
// (7 tools / 10 colors / 5 sizes), moves a repeated entry back to the front,
// and is saved to the user preferences on every change.
public class QuiverHistory : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;
    public DecalSettings decalSettings;

    public int maxTools = 7;
    public int maxColors = 10;
    public int maxSizes = 5;
    public float settleSeconds = 0.6f;
    /// <summary>
    /// Relative tolerance for treating two radii as one entry: 10 and 10.15 differ by 0.15, which
    /// is within 10.15 × 0.02 = 0.203, so they match.
    /// </summary>
    public float sizeSameFraction = 0.02f;
    /// <summary>
    /// During this window after initialization, lastSeenRadius keeps tracking the radius, so
    /// changes made at startup are not recorded later.
    /// </summary>
    public float ignoreStartupSeconds = 3f;

    public List<string> tools = new List<string>();
    public List<Color> colors = new List<Color>();
    public List<float> sizes = new List<float>();

    // While frozen the lists stay as they are; new entries are held as pending
    // and applied on Unfreeze.
    public bool frozen;
    /// <summary>
    /// Pending lists may hold repeats; replaying them in order leaves the last pending entry at the
    /// front.
    /// </summary>
    private readonly List<string> pendingTools = new List<string>();
    private readonly List<Color> pendingColors = new List<Color>();
    private readonly List<float> pendingSizes = new List<float>();

    // Initialization is retried each frame until the paint engine and the
    // tools panel can be found.
    public bool initialized;
    public float initializedAt;

    // A color is only recorded once no other color has followed it within
    // `settleSeconds` and no pointer button is held.
    private bool colorWaiting;
    private Color colorCandidate;
    private float colorChangedAt;

    private bool sizeWaiting;
    private float sizeChangedAt;

    private void Update()
    {
        if (!initialized)
        {
            Initialize();
            return;
        }
        if (decalSettings == null)
            decalSettings = FindObjectOfType<DecalSettings>();

        bool penDown = AnyPointerButtonHeld();
        float now = Time.unscaledTime;

        // First seconds of the run: keep watching, record nothing.
        if (now - initializedAt < ignoreStartupSeconds)
        {
            // Dropping the waiting flag discards any color set during the startup window.
            colorWaiting = false;
            if (decalSettings != null)
                lastSeenRadius = decalSettings.radius;
            return;
        }

        if (colorWaiting && !penDown && now - colorChangedAt >= settleSeconds)
        {
            colorWaiting = false;
            TouchColor(colorCandidate);
        }

        // Size: detected by polling the radius; it is recorded once it has
        // stopped changing for `settleSeconds` and no pointer button is held.
        if (decalSettings != null)
        {
            float r = decalSettings.radius;
            // The -1 sentinel makes the first poll adopt the current radius without marking it as
            // a change.
            if (lastSeenRadius < 0f) lastSeenRadius = r;
            if (!Mathf.Approximately(r, lastSeenRadius))
            {
                lastSeenRadius = r;
                sizeWaiting = true;
                sizeChangedAt = now;
            }
            if (sizeWaiting && !penDown && now - sizeChangedAt >= settleSeconds)
            {
                sizeWaiting = false;
                // r equals lastSeenRadius here, because a differing value would have restarted the
                // wait in this same frame.
                TouchSize(r);
            }
        }
    }

    public void Initialize()
    {
        if (initialized)
            return;

        if (paintEngine == null)
            paintEngine = FindObjectOfType<PaintEngine>();
        if (toolsPanel == null)
            toolsPanel = FindObjectOfType<ToolsPanel>();
        if (decalSettings == null)
            decalSettings = FindObjectOfType<DecalSettings>();
        // Without a paint engine or tools panel, initialized stays false and Update calls this
        // again next frame; decalSettings is optional.
        if (paintEngine == null || toolsPanel == null)
            return;

        // Load clears the lists first, so stored entries replace anything set in the Inspector.
        Load();

        toolsPanel.OnToolChanged += OnToolChanged;
        paintEngine.OnBrushColorSet += OnBrushColorSet;

        // A first run starts showing where the pen already is
        if (tools.Count == 0)
            TouchTool(toolsPanel.CurrentTool);
        if (colors.Count == 0)
            TouchColor(paintEngine.brushColor);
        if (sizes.Count == 0 && decalSettings != null)
            TouchSize(decalSettings.radius);

        if (decalSettings != null)
            lastSeenRadius = decalSettings.radius;

        initialized = true;
        // Starts the ignoreStartupSeconds window checked in Update.
        initializedAt = Time.unscaledTime;
    }

    private void OnDestroy()
    {
        if (toolsPanel != null)
            toolsPanel.OnToolChanged -= OnToolChanged;
        if (paintEngine != null)
            paintEngine.OnBrushColorSet -= OnBrushColorSet;
    }

    private void OnToolChanged(string value)
    {
        TouchTool(value);
    }

    private void OnBrushColorSet(Color c)
    {
        // Each event overwrites the candidate and restarts the timer, so in a rapid series only
        // the last color is recorded.
        colorCandidate = c;
        colorWaiting = true;
        colorChangedAt = Time.unscaledTime;
    }

    public void TouchTool(string value)
    {
        if (string.IsNullOrEmpty(value))
            return;
        if (frozen)
        {
            pendingTools.Add(value);
            return;
        }
        // Remove drops the existing copy, so a repeated tool moves to the front. Example: [Pen,
        // Brush] touched with Brush gives [Brush, Pen].
        tools.Remove(value);
        tools.Insert(0, value);
        while (tools.Count > maxTools)
            tools.RemoveAt(tools.Count - 1);
        SaveTools();
    }

    public void TouchColor(Color c)
    {
        // Alpha is forced to 1 because only RGB is saved, and matching ignores alpha.
        c.a = 1f;
        if (frozen)
        {
            pendingColors.Add(c);
            return;
        }
        int dup = IndexOfColor(c);
        if (dup >= 0)
            colors.RemoveAt(dup);
        colors.Insert(0, c);
        while (colors.Count > maxColors)
            colors.RemoveAt(colors.Count - 1);
        SaveColors();
    }

    public void TouchSize(float r)
    {
        // Non-positive radii are ignored, matching the r > 0 filter in Load.
        if (r <= 0f)
            return;
        if (frozen)
        {
            pendingSizes.Add(r);
            return;
        }
        int dup = IndexOfSize(r);
        if (dup >= 0)
            sizes.RemoveAt(dup);
        sizes.Insert(0, r);
        while (sizes.Count > maxSizes)
            sizes.RemoveAt(sizes.Count - 1);
        SaveSizes();
    }

    public void Freeze() { frozen = true; }

    public void Unfreeze()
    {
        // frozen is cleared before the replay so that the Touch calls apply the entries instead of
        // buffering them again. Each replayed entry saves its list.
        frozen = false;
        for (int i = 0; i < pendingTools.Count; i++)
            TouchTool(pendingTools[i]);
        for (int i = 0; i < pendingColors.Count; i++)
            TouchColor(pendingColors[i]);
        for (int i = 0; i < pendingSizes.Count; i++)
            TouchSize(pendingSizes[i]);
        pendingTools.Clear();
        pendingColors.Clear();
        pendingSizes.Clear();
    }

    /// <summary>
    /// Empties the stored lists without checking frozen and leaves the pending entries untouched.
    /// </summary>
    public void ClearAll()
    {
        tools.Clear();
        colors.Clear();
        sizes.Clear();
        SaveTools();
        SaveColors();
        SaveSizes();
    }

    public int IndexOfColor(Color c)
    {
        // Converting to Color32 rounds each channel to 0–255, so colors that differ by less than
        // one step count as the same entry.
        Color32 a = c;
        for (int i = 0; i < colors.Count; i++)
        {
            Color32 b = colors[i];
            if (a.r == b.r && a.g == b.g && a.b == b.b)
                return i;
        }
        return -1;
    }

    public int IndexOfSize(float r)
    {
        for (int i = 0; i < sizes.Count; i++)
            if (Mathf.Abs(sizes[i] - r) <= Mathf.Max(sizes[i], r) * sizeSameFraction)
                return i;
        return -1;
    }

    public void Load()
    {
        tools.Clear();
        colors.Clear();
        sizes.Clear();

        // Tools are stored joined by '|'. Empty and repeated names are skipped, and reading stops
        // once maxTools entries are loaded.
        string t = UserPreferences.GetQuiverTools("");
        if (!string.IsNullOrEmpty(t))
        {
            string[] parts = t.Split('|');
            for (int i = 0; i < parts.Length && tools.Count < maxTools; i++)
                if (parts[i].Length > 0 && !tools.Contains(parts[i]))
                    tools.Add(parts[i]);
        }

        string c = UserPreferences.GetQuiverColors("");
        if (!string.IsNullOrEmpty(c))
        {
            string[] hexes = c.Split(',');
            for (int i = 0; i < hexes.Length && colors.Count < maxColors; i++)
            {
                // Colors are stored as hex without '#', so it is added back before parsing.
                // Entries that fail to parse are skipped.
                if (ColorUtility.TryParseHtmlString("#" + hexes[i], out Color col))
                {
                    col.a = 1f;
                    colors.Add(col);
                }
            }
        }

        string s = UserPreferences.GetQuiverSizes("");
        if (!string.IsNullOrEmpty(s))
        {
            string[] nums = s.Split(',');
            for (int i = 0; i < nums.Length && sizes.Count < maxSizes; i++)
            {
                // Invariant culture keeps '.' as the decimal separator whatever the locale,
                // matching SaveSizes.
                if (float.TryParse(nums[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float r) && r > 0f)
                    sizes.Add(r);
            }
        }
    }

    private void SaveTools()
    {
        UserPreferences.SaveQuiverTools(string.Join("|", tools.ToArray()));
    }

    private void SaveColors()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < colors.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            // ToHtmlStringRGB writes six hex digits without '#' and drops alpha, which is the form
            // Load expects.
            sb.Append(ColorUtility.ToHtmlStringRGB(colors[i]));
        }
        UserPreferences.SaveQuiverColors(sb.ToString());
    }

    private void SaveSizes()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < sizes.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            // The "R" format writes a float that parses back to the same value.
            sb.Append(sizes[i].ToString("R", CultureInfo.InvariantCulture));
        }
        UserPreferences.SaveQuiverSizes(sb.ToString());
    }

    // True while any mouse button or the pen tip is down.
    private static bool AnyPointerButtonHeld()
    {
        // Reads the Input System devices directly; a missing mouse or pen counts as not pressed.
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed ||
                              mouse.middleButton.isPressed))
            return true;
        var pen = UnityEngine.InputSystem.Pen.current;
        if (pen != null && pen.tip.isPressed)
            return true;
        return false;
    }

    /// <summary>
    /// A negative value means no radius has been seen yet (see Update).
    /// </summary>
    private float lastSeenRadius = -1f;
}
