/*
 * Ties four viewport buttons to overlays and to the origin grid's shader, and marks each button
 * with the theme's vivid accent while its feature is on. Wireframe and UV islands keep their own
 * state, and the buttons follow them through the overlays' OnEnabledChanged events. Grid and axes
 * state lives here, is loaded from and saved to UserPreferences, and is pushed to the grid
 * renderer through a MaterialPropertyBlock. Initialize must run before the buttons respond, and it
 * also sets the initial look of each button.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// Viewport overlay toggles: wireframe, UV islands, origin grid and origin
// axes. Grid and axes are persisted via UserPreferences. Each button shows its
// on state with the vivid accent.
public class ViewportOverlayToggles : MonoBehaviour
{
    public WireframeOverlay wireframeOverlay;
    public UVSeamOverlay uvSeamOverlay;
    public NormalLinesOverlay normalLinesOverlay;
    public Renderer originGridRenderer;
    public UIDocument uiDocument;
    public UIThemeController theme;

    private Button wireBtn;
    private Button islandsBtn;
    private Button gridBtn;
    private Button originBtn;

    private bool gridOn;
    private bool axesOn;

    // Raised when the grid is toggled, with its new state.
    public event Action<bool> OnGridChanged;

    // Used when no theme controller can be found.
    private static readonly Color FallbackAccent = new Color(1f, 0.55f, 0.15f, 1f);

    /// <summary>
    /// Created lazily on first use and reused for every later write.
    /// </summary>
    private MaterialPropertyBlock gridBlock;
    private const string ShowGridProp = "_ShowGrid";
    private const string ShowAxesProp = "_ShowAxes";

    public bool IsGridOn() { return gridOn; }
    public bool IsAxesOn() { return axesOn; }
    /// <summary>
    /// Each query reports false when its overlay is not assigned.
    /// </summary>
    public bool IsWireframeOn() { return wireframeOverlay != null && wireframeOverlay.IsEnabled(); }
    public bool IsIslandsOn() { return uvSeamOverlay != null && uvSeamOverlay.IsEnabled(); }
    public bool IsNormalsOn() { return normalLinesOverlay != null && normalLinesOverlay.IsEnabled(); }

    public void ToggleNormals()
    {
        if (normalLinesOverlay != null)
        {
            normalLinesOverlay.SetEnabled(!normalLinesOverlay.IsEnabled());
        }
    }

    /// <summary>
    /// Only the wireframe, UV and grid references are set here; normalLinesOverlay must be assigned
    /// separately.
    /// </summary>
    public void Initialize(UIDocument doc, WireframeOverlay wire, UVSeamOverlay seams, Renderer gridRenderer)
    {
        uiDocument = doc;
        wireframeOverlay = wire;
        uvSeamOverlay = seams;
        originGridRenderer = gridRenderer;

        if (theme == null)
        {
            // Includes inactive objects.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = uiDocument.rootVisualElement;
        wireBtn = root.Q<Button>("wire-fab");
        islandsBtn = root.Q<Button>("islands-fab");
        gridBtn = root.Q<Button>("grid-fab");
        originBtn = root.Q<Button>("origin-fab");

        if (wireBtn != null) wireBtn.clicked += ToggleWireframe;
        if (islandsBtn != null) islandsBtn.clicked += ToggleIslands;
        if (gridBtn != null) gridBtn.clicked += ToggleGrid;
        if (originBtn != null) originBtn.clicked += ToggleOrigin;

        // The button look for these two follows the overlay's own event, so changes made elsewhere
        // also update it; OnDestroy removes both handlers.
        if (wireframeOverlay != null) wireframeOverlay.OnEnabledChanged += SyncWire;
        if (uvSeamOverlay != null) uvSeamOverlay.OnEnabledChanged += SyncIslands;

        // Both values are read with true as the argument passed to UserPreferences.
        gridOn = UserPreferences.GetOriginGrid(true);
        axesOn = UserPreferences.GetOriginAxes(true);
        if (originGridRenderer != null)
        {
            // The renderer is left enabled, and grid and axes are shown or hidden only through the
            // shader properties written below.
            originGridRenderer.enabled = true;
        }
        ApplyGridMaterial();

        // Sets each button's initial look from the current state, since no change event has fired
        // yet.
        SyncWire(wireframeOverlay != null && wireframeOverlay.IsEnabled());
        SyncIslands(uvSeamOverlay != null && uvSeamOverlay.IsEnabled());
        SyncGrid(gridOn);
        SyncOrigin(axesOn);
    }

    private void OnDestroy()
    {
        if (wireframeOverlay != null) wireframeOverlay.OnEnabledChanged -= SyncWire;
        if (uvSeamOverlay != null) uvSeamOverlay.OnEnabledChanged -= SyncIslands;
    }

    public void ToggleWireframe()
    {
        if (wireframeOverlay != null)
        {
            // The button is not updated here; it changes only when the overlay raises
            // OnEnabledChanged.
            wireframeOverlay.RequestEnable(!wireframeOverlay.IsEnabled());
        }
    }

    // Plain-wireframe and color-wireframe. Enabling forces the matching color
    // mode; toggling it off turns the overlay off and leaves colorByFaceType
    // where it was.
    public bool IsPlainWireframeOn()
    {
        return IsWireframeOn() && !wireframeOverlay.colorByFaceType;
    }

    public bool IsColorWireframeOn()
    {
        return IsWireframeOn() && wireframeOverlay.colorByFaceType;
    }

    public void TogglePlainWireframe()
    {
        if (wireframeOverlay == null)
        {
            return;
        }
        if (IsPlainWireframeOn())
        {
            // Plain mode is already showing, so this turns the overlay off and keeps
            // colorByFaceType as it is.
            wireframeOverlay.RequestEnable(false);
            return;
        }
        // If color wireframe was on, this only switches the mode and the overlay stays enabled.
        wireframeOverlay.SetColorByFaceType(false);
        if (!wireframeOverlay.IsEnabled())
        {
            wireframeOverlay.RequestEnable(true);
        }
    }

    public void ToggleColorWireframe()
    {
        if (wireframeOverlay == null)
        {
            return;
        }
        if (IsColorWireframeOn())
        {
            // Mirrors TogglePlainWireframe with the color mode set to true.
            wireframeOverlay.RequestEnable(false);
            return;
        }
        wireframeOverlay.SetColorByFaceType(true);
        if (!wireframeOverlay.IsEnabled())
        {
            wireframeOverlay.RequestEnable(true);
        }
    }

    public void ToggleIslands()
    {
        if (uvSeamOverlay != null)
        {
            // The islands button follows this through the SyncIslands handler, not through a
            // direct call here.
            uvSeamOverlay.SetEnabled(!uvSeamOverlay.IsEnabled());
        }
    }

    public void ToggleGrid()
    {
        gridOn = !gridOn;
        // The order is save, write to the shader, restyle the button, then notify. Only the grid
        // raises an event; axes changes do not.
        UserPreferences.SaveOriginGrid(gridOn);
        ApplyGridMaterial();
        SyncGrid(gridOn);
        if (OnGridChanged != null)
        {
            OnGridChanged.Invoke(gridOn);
        }
    }

    public void ToggleOrigin()
    {
        // Shares the same property block as the grid, so both flags are written together.
        axesOn = !axesOn;
        UserPreferences.SaveOriginAxes(axesOn);
        ApplyGridMaterial();
        SyncOrigin(axesOn);
    }

    private void ApplyGridMaterial()
    {
        if (originGridRenderer == null)
        {
            return;
        }
        if (gridBlock == null)
        {
            gridBlock = new MaterialPropertyBlock();
        }
        // Reads the renderer's current block first, so other properties already on it are kept
        // when it is written back.
        originGridRenderer.GetPropertyBlock(gridBlock);
        gridBlock.SetFloat(ShowGridProp, gridOn ? 1.0f : 0.0f);
        gridBlock.SetFloat(ShowAxesProp, axesOn ? 1.0f : 0.0f);
        // 1.0 shows the feature in the shader and 0.0 hides it.
        originGridRenderer.SetPropertyBlock(gridBlock);
    }

    private void SyncWire(bool on) { SetActive(wireBtn, on); }
    private void SyncIslands(bool on) { SetActive(islandsBtn, on); }
    private void SyncGrid(bool on) { SetActive(gridBtn, on); }
    private void SyncOrigin(bool on) { SetActive(originBtn, on); }

    private void SetActive(Button btn, bool on)
    {
        if (btn == null)
        {
            return;
        }
        // The theme lookup is retried here because a button can be restyled before Initialize
        // runs.
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        if (on)
        {
            Color accent = theme != null ? theme.GetAccentVivid() : FallbackAccent;
            // The class is added and the tint is also set inline, so the accent shows at once.
            btn.AddToClassList("accent-vivid-image");
            btn.style.unityBackgroundImageTintColor = accent;
            btn.AddToClassList("accent-vivid-border");
            btn.style.borderTopWidth = 1f;
            btn.style.borderRightWidth = 1f;
            btn.style.borderBottomWidth = 1f;
            btn.style.borderLeftWidth = 1f;
            if (theme != null)
            {
                // Border color is set only through the theme; with the fallback accent, the border
                // keeps its stylesheet color.
                theme.SetBorderColor(btn, accent);
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-vivid-image");
            btn.RemoveFromClassList("accent-vivid-border");
            // StyleKeyword.Null clears each inline value so the stylesheet's own values apply
            // again.
            btn.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            btn.style.borderTopWidth = StyleKeyword.Null;
            btn.style.borderRightWidth = StyleKeyword.Null;
            btn.style.borderBottomWidth = StyleKeyword.Null;
            btn.style.borderLeftWidth = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
