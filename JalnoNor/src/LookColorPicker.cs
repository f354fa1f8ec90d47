using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Pick the colour a tool should USE, off the painted model itself.
/// Click anywhere on the model and `onPicked` gets handed the model's colour under the click, averaged over
/// rings of samples around it so one detail doesn't decide it.</summary>
public class LookColorPicker : MonoBehaviour
{
    public static LookColorPicker instance;
    /// <summary>
    /// The first instance wins; later copies do not replace it.
    /// </summary>
    void Awake() { if (instance == null) instance = this; }

    public bool armed;
    public string thing = "sand";                 // the noun shown in the arm and result messages
    public EyedropperController eyedropper;       // does the actual per-point colour sampling
    public float sampleRadiusPx = 48f;
    public Color lastColor = Color.gray;
    public int lastHits;
    public Vector2 lastScreenPos;

    private System.Action<Color> onPicked;
    private System.Action<string> status;

    /// <summary>
    /// Finds an inactive instance too, and creates one if the scene has none, so callers always get
    /// a non-null picker.
    /// </summary>
    public static LookColorPicker Get()
    {
        if (instance == null) instance = FindObjectOfType<LookColorPicker>(true);
        if (instance == null)
        {
            var go = new GameObject("LookColorPicker");
            instance = go.AddComponent<LookColorPicker>();
        }
        return instance;
    }

    /// <summary>Arm it for the next click (Esc cancels). "what" is the noun the instruction uses.</summary>
    public void Arm(string what, System.Action<Color> picked, System.Action<string> statusLine)
    {
        // An empty noun falls back to the default so the messages still read sensibly.
        thing = string.IsNullOrEmpty(what) ? "sand" : what;
        onPicked = picked;
        status = statusLine;
        armed = true;
        Say("Click the model where its ground is the color you want - the " + thing + " will match the area under the click. Esc cancels.");
    }

    public void Cancel()
    {
        // Only an armed pick reports a cancel, so Esc or repeat calls do not spam the status line.
        if (!armed) return;
        armed = false;
        Say("Pick From Model cancelled.");
    }

    void Update()
    {
        if (!armed) return;
        var kb = Keyboard.current;
        if (kb != null && kb.escapeKey.wasPressedThisFrame) Cancel();
    }

    /// <summary>True when "screenPos" was taken by an armed pick.</summary>
    public static bool ConsumePress(Vector2 screenPos)
    {
        // Returns false when not armed so the caller handles the press as a normal click.
        if (instance == null || !instance.armed) return false;
        instance.PickAt(screenPos);
        return true;
    }

    public void PickAt(Vector2 screenPos)
    {
        if (eyedropper == null) eyedropper = FindObjectOfType<EyedropperController>(true);
        // Disarm when there is nothing to sample with, rather than leaving every later click
        // swallowed.
        if (eyedropper == null)
        {
            armed = false;                         // nothing to sample WITH - don't leave it armed and confusing
            Say("Pick From Model: no eyedropper in the scene, nothing picked.");
            return;
        }

        // one sample at the point, then rings at r/3, 2r/3, r
        float r = Mathf.Max(1f, sampleRadiusPx);
        float sr = 0f, sg = 0f, sb = 0f;
        int n = 0;

        if (eyedropper.SampleColorAt(screenPos, out Color c)) { sr += c.r; sg += c.g; sb += c.b; n++; }
        // 1 + 6 + 12 + 18 gives at most 37 samples; with the default 48 px radius the rings sit at
        // 16, 32 and 48 px.
        int[] counts = { 6, 12, 18 };
        for (int ri = 0; ri < counts.Length; ri++)
        {
            float rad = r * (ri + 1) / counts.Length;
            int cnt = counts[ri];
            for (int i = 0; i < cnt; i++)
            {
                // Ring ri is rotated by half a step times ri, so samples on neighbouring rings do
                // not line up along the same spokes.
                float a = (i + 0.5f * ri) * Mathf.PI * 2f / cnt;   // stagger each ring
                Vector2 p = screenPos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                if (eyedropper.SampleColorAt(p, out c)) { sr += c.r; sg += c.g; sb += c.b; n++; }
            }
        }

        lastScreenPos = screenPos;
        lastHits = n;
        // A total miss keeps the picker armed so the next click can try again.
        if (n == 0)
        {
            Say("Pick From Model: that click missed the model - click on its surface (Esc cancels).");
            return;
        }

        // Every hit counts equally; alpha is forced to 1.
        lastColor = new Color(sr / n, sg / n, sb / n, 1f);   // straight plain average
        armed = false;
        onPicked?.Invoke(lastColor);
        Say("The " + thing + " matches the model there now (" + n + " samples averaged, #" + ColorUtility.ToHtmlStringRGB(lastColor) + ").");
    }

    void Say(string msg) { status?.Invoke(msg); }
}
