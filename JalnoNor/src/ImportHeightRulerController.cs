/*
 * Draws a height ruler in the UI beside an imported model and removes it after a timed life. Show
 * measures the model's renderer bounds, fixes the ruler's two world end points beside it and
 * starts LifeCycle. BeginCountdown lets that coroutine move on, and it waits at most
 * armTimeoutSeconds for the call. Each frame LateUpdate asks the layer to repaint, and Draw
 * projects the end points through the main camera, so the ruler follows camera moves. The fade
 * changes only alpha, which Draw reads. Hide stops the coroutine and hides the layer but keeps it
 * for reuse.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A ruler beside a freshly imported model giving its real-world height: a vertical rule from
/// the model's base to its top, a small gap from its side, labelled with the height the file
/// gave it. Once the countdown is armed (or the arm timeout passes) it holds for showSeconds,
/// fades and removes itself - the ruler twin of SizeSilhouetteController.
/// </summary>
public class ImportHeightRulerController : MonoBehaviour
{
    public float showSeconds = 5f;
    public float fadeSeconds = 0.5f;
    /// <summary>
    /// Upper bound in seconds on the wait for BeginCountdown; once it passes, the hold starts
    /// anyway.
    /// </summary>
    public float armTimeoutSeconds = 30f;
    /// <summary>
    /// Gap from the model's side as a share of its X width. Bounds 2 m wide ending at x = 1 put the
    /// ruler at x = 1 + 2 × 0.15 = 1.3.
    /// </summary>
    public float gapFraction = 0.15f;
    public UIDocument uiDocument;

    VisualElement layer;
    Label label;
    Coroutine lifeRoutine;
    bool countdownArmed;
    Vector3 bottomWorld, topWorld;
    float heightMeters;
    float alpha = 1f;

    public void Show(GameObject model, float modelHeightMeters)
    {
        // Hides first so a ruler from an earlier import stops before the new one starts. On any
        // early return below, the ruler stays hidden.
        Hide();
        Bounds b;
        if (model == null || modelHeightMeters <= 0f || !ModelPlacement.TryRendererBounds(model, out b)) return;
        if (!EnsureLayer()) return;
        heightMeters = modelHeightMeters;
        float x = b.max.x + b.size.x * gapFraction;
        // Both ends share x and the bounds' centre z, so the rule is vertical in world space and
        // spans the bounds' full height.
        bottomWorld = new Vector3(x, b.min.y, b.center.z);
        topWorld = new Vector3(x, b.max.y, b.center.z);
        alpha = 1f;
        layer.style.display = DisplayStyle.Flex;
        // Reset so an arm left from the previous ruler does not skip this one's wait.
        countdownArmed = false;
        lifeRoutine = StartCoroutine(LifeCycle());
    }

    public void BeginCountdown()
    {
        countdownArmed = true;
    }

    public void Hide()
    {
        if (lifeRoutine != null) { StopCoroutine(lifeRoutine); lifeRoutine = null; }
        if (layer != null) layer.style.display = DisplayStyle.None;
    }

    bool EnsureLayer()
    {
        if (layer != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        VisualElement host = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        // Ignoring picks lets clicks pass through to the viewport underneath; the zero insets
        // below stretch the layer over its host.
        layer = new VisualElement { name = "import-height-ruler", pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        label = new Label { pickingMode = PickingMode.Ignore };
        label.style.position = Position.Absolute;
        label.style.color = Color.white;
        layer.Add(label);
        host.Add(layer);
        return true;
    }

    void LateUpdate()
    {
        // Repaints every frame while shown, because Draw re-projects through the camera and the
        // view may have moved.
        if (layer != null && layer.resolvedStyle.display == DisplayStyle.Flex) layer.MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext ctx)
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 a = cam.WorldToScreenPoint(bottomWorld), t = cam.WorldToScreenPoint(topWorld);
        // A point with z at or below zero is behind the camera, so the label is blanked and
        // nothing is drawn.
        if (a.z <= 0f || t.z <= 0f) { label.text = ""; return; }
        float h = layer.layout.height;
        // Screen y grows upward and UI y grows downward, so each y is flipped against the layer's
        // height.
        Vector2 pa = new Vector2(a.x, h - a.y), pt = new Vector2(t.x, h - t.y);
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(1f, 1f, 1f, alpha);
        p.lineWidth = 2f;
        p.BeginPath();
        p.MoveTo(pa); p.LineTo(pt);
        // End caps are 12-pixel horizontal bars centred on each end point.
        p.MoveTo(pa + new Vector2(-6f, 0f)); p.LineTo(pa + new Vector2(6f, 0f));
        p.MoveTo(pt + new Vector2(-6f, 0f)); p.LineTo(pt + new Vector2(6f, 0f));
        // Nine ticks at tenths of the length, drawn to the right. The middle one (i = 5) is 6 px
        // long and the rest are 3 px.
        for (int i = 1; i < 10; i++)
        {
            Vector2 q = Vector2.Lerp(pa, pt, i / 10f);
            p.MoveTo(q); p.LineTo(q + new Vector2(i == 5 ? 6f : 3f, 0f));
        }
        p.Stroke();
        label.style.left = (pa.x + pt.x) * 0.5f + 10f;
        label.style.top = (pa.y + pt.y) * 0.5f - 8f;
        label.style.opacity = alpha;
        // Heights of 1 m and over show in metres to two places, smaller ones in centimetres: 1.8
        // gives "1.8 m" and 0.456 gives "45.6 cm".
        label.text = heightMeters >= 1f ? heightMeters.ToString("0.##") + " m" : (heightMeters * 100f).ToString("0.#") + " cm";
    }

    IEnumerator LifeCycle()
    {
        float waited = 0f;
        // Adds up deltaTime frame by frame rather than waiting a fixed time, so the loop leaves as
        // soon as countdownArmed is set.
        while (!countdownArmed && waited < armTimeoutSeconds) { waited += Time.deltaTime; yield return null; }
        yield return new WaitForSeconds(showSeconds);
        float t = 0f;
        while (t < fadeSeconds)
        {
            t += Time.deltaTime;
            // With fadeSeconds 0.5, alpha is 0.5 at t = 0.25; Clamp01 holds the last frame at 0
            // when t overshoots.
            alpha = Mathf.Clamp01(1f - t / fadeSeconds);
            yield return null;
        }
        // Cleared before Hide so Hide does not try to stop the coroutine that is calling it.
        lifeRoutine = null;
        Hide();
    }
}
