using UnityEngine;
using PaintCore;

// Bridges the color picker and the direct-pointer pipeline.
//
// Picking a color normally only sets the brush color on PaintEngine, which drives
// the surface brush and so leaves a selected ribbon/decal/skeleton untouched. This
// component listens for that color change while the pointer tool is on and, when
// objects are selected, hands the color to them as well.
public class PointerColorApply : MonoBehaviour
{
    public SurfacePointerTool pointer;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    bool hooked;
    bool wasActive;
    int lastSelectionHash;
    float quietUntil;          // ignore colors set for a moment after a selection change

    /// <summary>
    /// Subscribes lazily each frame until the engine is found, so the engine may appear after this
    /// component starts.
    /// </summary>
    void Update()
    {
        if (!hooked)
        {
            if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
            if (paintEngine != null)
            {
                paintEngine.OnBrushColorSet += OnColorSet;
                hooked = true;
            }
        }
        if (pointer == null) return;

        // A color picked WHILE the tool is off belongs to the surface, so the
        // settle window also opens when the tool is switched on. Otherwise a
        // color set right at that moment would recolor a still-selected object.
        if (pointer.active && !wasActive) quietUntil = Time.unscaledTime + settleSeconds;
        wasActive = pointer.active;

        // Selections change from several paths, so compare a cheap identity hash
        // rather than instrumenting every one of them.
        int h = SelectionHash();
        if (h != lastSelectionHash)
        {
            lastSelectionHash = h;
            quietUntil = Time.unscaledTime + settleSeconds;
        }
    }

    void OnDestroy()
    {
        // Without this the engine would keep calling into a destroyed component.
        if (hooked && paintEngine != null) paintEngine.OnBrushColorSet -= OnColorSet;
    }

    /// <summary>
    /// Order-sensitive: the same items selected in a different order give a different hash and also
    /// restart the window.
    /// </summary>
    int SelectionHash()
    {
        int h = 17;
        for (int i = 0; i < pointer.selection.Count; i++)
        {
            if (pointer.selection[i] == null || pointer.selection[i].item == null) continue;
            // Uses reference identity, so an edited object keeps its hash while a different object
            // with equal data does not.
            h = h * 31 + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(pointer.selection[i].item);
        }
        return h;
    }

    void OnColorSet(Color c)
    {
        if (!enableApply || pointer == null || !pointer.active || pointer.selection.Count == 0) return;
        // Unscaled time keeps the window working while the game is paused or time-scaled.
        if (Time.unscaledTime < quietUntil) return;

        // Selected objects take the picked color fully opaque.
        var col = new Color(c.r, c.g, c.b, 1f);

        int n = 0;
        var sel = pointer.selection;
        for (int i = 0; i < sel.Count; i++)
        {
            var r = sel[i];
            if (r == null || r.adapter == null || !r.Alive()) continue;
            // Adapters that do not recolor return false and are neither marked changed nor
            // counted.
            if (!r.adapter.ApplyColor(r.item, col)) continue;
            r.adapter.MarkChanged(r.item);
            n++;
        }
        lastCount = n;

        // Normal paint mode must be untouched: with no object selected
        // ApplyColor touches nothing and this is skipped.
        if (n == 0) return;
        applies++;
        if (statusBar == null) statusBar = pointer.statusBar;
        if (statusBar != null)
            statusBar.SetStatus("Pointer: color set on " + n + " selected object" + (n == 1 ? "" : "s") + ".");
    }

    // diagnostics
    public int applies;
    public int lastCount;

    // Master switch for the whole feature. Off restores the old behaviour exactly:
    // a picked color only touches the brush, regardless of what is selected.
    public bool enableApply = true;

    // Colors that arrive inside this window after a selection change or the tool
    // being switched on are attributed to the surface, not the selection.
    public float settleSeconds = 0.25f;
}
