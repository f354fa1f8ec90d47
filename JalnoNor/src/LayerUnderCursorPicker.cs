using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// Alt-click (held) selects the layer stack under the cursor, so a layer
/// can be reached even when the sidebar is closed and paint is blocked.
/// The ray against a submesh collider gives the exact point and uv;
/// every layer of that submesh is then sampled at that uv, top first,
/// and the substance on top (alpha above threshold) wins.
/// Alt+Shift is deliberately left to the orbit camera (magic-area menu).
public class LayerUnderCursorPicker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayersPanel layersPanel;
    public SubmeshSelectionController submeshSelection;
    public SubmeshVisibilityController submeshVisibility;
    public PaintInputBlocker inputBlocker;
    public OrbitCamera orbitCamera;
    public HiddenLayerReveal reveal;
    public UIThemeController theme;
    public StatusBarController statusBar;
    public DecalBrushController decalBrush;
    public UIDocument uiDocument;
    /// Master switch (the tweak panel's toggle). Off = Alt+click falls
    /// through to paint and the orbit menu. The held modifier is
    /// PaintInputBlocker.layerPick.
    public bool pickEnabled = true;
    public float minAlpha = 0.03f;     // below this a layer is treated as empty here
    public bool revealRow = true;      // also pulse the row (the hidden-row BFS, clipped)
    public int lastSubmesh = -1;       // TEST output: the submesh the pick resolved to
    public int lastLayer = -1;         // TEST output: the layer that won (-1 none)
    public string lastReport = "";     // TEST output: per-layer matched pixel alphas

    RenderTexture sampleRT;   // 3x3 GPU scratch for the folded alpha read
    Texture2D sampleTex;
    Camera viewCamera;

    /// <summary>
    /// The blocker's flag is synced before the early returns, so switching pickEnabled off takes
    /// effect even when no pick runs.
    /// </summary>
    void Update()
    {
        if (inputBlocker != null)
            inputBlocker.layerPickEnabled = pickEnabled;
        if (!pickEnabled) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (inputBlocker == null || !inputBlocker.LayerPickHeld) return;
        // Only the press frame counts, so holding the button does not re-pick every frame.
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;
        if (inputBlocker.selectionMenuBlocking) return;
        // a dormant paint tool means the pick stands down.
        if (inputBlocker.ToolsDormantExceptLayerPick) return;
        Vector2 p = PointerInput.Position();
        // Clicks on UI panels and on the orbit camera's magic area belong to them, not to the
        // pick.
        if (IsPointerOverUI(p)) return;
        if (orbitCamera != null && orbitCamera.IsInMagicArea(p)) return;
        PickAt(p);
    }

    /// screen point to layer selection. Returns true if anything painted was
    /// hit (even when the winning layer is none).
    public bool PickAt(Vector2 screenPos)
    {
        if (paintEngine == null || submeshVisibility == null) return false;
        Camera cam = ViewCamera();
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay((Vector3)screenPos);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity,
            OrientationGizmo.PaintRaycastMask(), out hit))
            return false;
        // The submesh comes from the hit itself, not from the current selection, so any visible
        // part can be picked.
        int sub = submeshVisibility.ResolveSubmeshIndex(hit);
        var pm = paintEngine.GetPaintManagerByIndex(sub);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return false;
        var layers = pm.LayersController.Layers;
        if (layers == null || layers.Count == 0) return false;
        // abort any tool hover preview first. Hidden layers still sample.
        if (decalBrush != null) decalBrush.RevertHoverPreview();
        Vector2 uv = hit.textureCoord;
        int winner = -1;
        string report = new System.Text.StringBuilder()
            .Append("[LayerPick] mesh ").Append(sub).Append(" '")
            .Append(paintEngine.GetSubmeshDisplayName(sub)).Append("' uv (")
            .Append(uv.x.ToString("0.000")).Append(", ").Append(uv.y.ToString("0.000")).Append(") top first:")
            .ToString();
        // Top of the stack is the last index; the first enabled layer whose alpha times opacity
        // reaches minAlpha wins, but every layer is still logged.
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            var l = layers[i];
            if (l == null) continue;
            float a = l.RenderTexture != null ? SampleMaxAlpha(l.RenderTexture, uv) : 0f;
            // Opacity is clamped to 0..1, so a layer at zero opacity never wins however much paint
            // it holds.
            float effective = a * Mathf.Clamp01(l.Opacity);
            report += " | " + i + " '" + l.Name + "' a=" + a.ToString("0.00")
                + (l.Enabled ? "" : " HIDDEN");
            // Hidden layers are sampled for the report but can never be picked.
            if (winner < 0 && l.Enabled && effective >= minAlpha) { winner = i; report += " <- PICK"; }
        }
        lastSubmesh = sub;
        lastLayer = winner;
        // The submesh is selected even when no layer wins, so the click still switches part.
        if (submeshSelection != null) submeshSelection.Select(sub);
        string part = paintEngine.GetSubmeshDisplayName(sub);
        if (winner >= 0)
        {
            // in place: so are the hover-restore row rebuild and the reveal
            // pulse. RebuildLayersList here would strand revealed rows as
            // chrome the moment the pointer leaves ("rows hide back again").
            if (layersPanel != null) layersPanel.SelectLayerInPlace(winner);
            else if (layerManager != null) layerManager.SetActiveLayer(winner);
            if (statusBar != null) statusBar.SetStatus("Layer '" + layers[winner].Name + "' on " + part + ".");
        }
        else
        {
            report += " | nothing visible here";
            if (statusBar != null) statusBar.SetStatus(part + " selected. No visible layer has paint here.");
        }
        if (revealRow && reveal != null)
        {
            Color glow = theme != null ? theme.GetAccentVivid() : Color.white;
            reveal.ShowActiveRow(glow);
        }
        lastReport = report;
        Debug.Log(report);
        return true;
    }

    /// max alpha of the pixel under uv across the 3x3 neighbourhood, read
    /// back from the GPU through a tiny pass (no full-texture readback).
    public float SampleMaxAlpha(RenderTexture rt, Vector2 uv)
    {
        int w = rt.width, h = rt.height;
        if (w <= 0 || h <= 0) return 0f;
        EnsureSampleTargets();
        // The center is clamped to 1..w-2 so the 3x3 block stays inside the texture; for a
        // 1024-wide texture and uv.x 0.999, cx is 1022 and the block covers 1021..1023.
        int cx = Mathf.Clamp(Mathf.FloorToInt(uv.x * w), 1,
            Mathf.Max(1, w - 2));
        int cy = Mathf.Clamp(Mathf.FloorToInt(uv.y * h), 1,
            Mathf.Max(1, h - 2));
        // blit the 3x3 block [cx-1..cx+1, cy-1..cy+1] into the scratch 3x3
        Vector2 scale = new Vector2(3f / w, 3f / h);
        Vector2 offset = new Vector2((cx - 1f) / w, (cy - 1f) / h);
        Graphics.Blit(rt, sampleRT, scale, offset);
        // The active render target is restored afterwards, so the read does not disturb other
        // rendering that relies on it.
        var prev = RenderTexture.active;
        RenderTexture.active = sampleRT;
        sampleTex.ReadPixels(new Rect(0, 0, 3, 3), 0, 0, false);
        sampleTex.Apply(false);
        RenderTexture.active = prev;
        // Pixel max, not the 3x3 mean: a thin or ring-shaped dab can leave
        // the center texel empty, and a mean would then read a plainly
        // painted region as empty.
        var px = sampleTex.GetPixels32();
        byte max = 0;
        for (int i = 0; i < px.Length; i++)
            if (px[i].a > max) max = px[i].a;
        return max / 255f;
    }

    void EnsureSampleTargets()
    {
        if (sampleRT == null)
        {
            // Linear and point-filtered so the read alpha is the stored texel value, not a blend
            // of neighbours or a colour-space conversion.
            sampleRT = new RenderTexture(3, 3, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            sampleRT.filterMode = FilterMode.Point;
            sampleRT.Create();
        }
        if (sampleTex == null)
            sampleTex = new Texture2D(3, 3, TextureFormat.RGBA32, false, true);
    }

    void OnDestroy()
    {
        // Both scratch targets are created lazily and owned here, so they are freed only on
        // destroy.
        if (sampleRT != null) { sampleRT.Release(); Destroy(sampleRT); sampleRT = null; }
        if (sampleTex != null) { Destroy(sampleTex); sampleTex = null; }
    }

    Camera ViewCamera()
    {
        if (orbitCamera != null)
        {
            Camera c = orbitCamera.GetComponent<Camera>();
            if (c != null) return c;
        }
        // Camera.main is cached after the first lookup; the orbit camera is always checked first.
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }
}
