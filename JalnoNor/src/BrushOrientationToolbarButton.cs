/*
 * Turns a named toolbar button into an icon toggle for whether the decal brush sticks to the
 * surface. Initialize resolves collaborators, finds the button, moves it just before
 * "toolbar-steep" when that exists, draws the icon and hooks the click. Toggle flips the setting,
 * saves it and syncs the brush panel. Update redraws when the setting is changed by other code.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class BrushOrientationToolbarButton : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public BrushSettingsPanel brushPanel;
    public UIDocument uiDocument;

    public UIThemeController theme;
    public Color iconGray = new Color(0.55f, 0.58f, 0.64f, 1f);

    private Button button;
    private VisualElement glyph;
    private Texture2D screenTex;
    private Texture2D normalTex;

    /// <summary>
    /// applied is the current stickToSurface state; lastApplied is the state last drawn by Apply.
    /// </summary>
    private bool lastApplied;
    private bool applied;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        if (decalBrush == null)
            decalBrush = FindObjectOfType<DecalBrushController>(true);
        if (brushPanel == null)
            brushPanel = FindObjectOfType<BrushSettingsPanel>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        button = root.Q<Button>("brushorient-toggle-btn");
        // With no such button nothing is hooked, and Update and Apply return early.
        if (button == null) return;

        screenTex = Resources.Load<Texture2D>("Icons/screenwhiteorientation");
        normalTex = Resources.Load<Texture2D>("Icons/normalwhiteorientation");

        button.text = string.Empty;
        glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        button.Add(glyph);

        VisualElement steepBtn = root.Q("toolbar-steep");
        // The button is removed before IndexOf so the index is taken after any shift the removal
        // causes, and the insert lands directly before steepBtn.
        if (steepBtn != null && steepBtn.parent != null)
        {
            VisualElement parent = steepBtn.parent;
            if (button.parent != null)
                button.parent.Remove(button);
            int idx = parent.IndexOf(steepBtn);
            parent.Insert(idx, button);
        }

        applied = decalBrush != null && decalBrush.stickToSurface;
        // Set opposite to applied so the state counts as undrawn until Apply runs.
        lastApplied = !applied;

        AccentHoverButton.Attach(button, theme);
        Apply();

        // The click handler is added only once the button exists; OnDestroy removes it.
        button.clicked += Toggle;
    }

    private void OnDestroy()
    {
        if (button != null)
            button.clicked -= Toggle;
    }

    public void Toggle()
    {
        if (decalBrush == null) return;
        decalBrush.stickToSurface = !decalBrush.stickToSurface;
        UserPreferences.SaveBrushStickToSurface(decalBrush.stickToSurface);
        if (brushPanel != null)
            brushPanel.SyncBrushOrientationFromBrush();
        applied = decalBrush.stickToSurface;
        Apply();
    }

    void Update()
    {
        if (button == null || decalBrush == null) return;
        // Polling picks up stickToSurface changes made outside Toggle.
        applied = decalBrush.stickToSurface;
        if (applied != lastApplied)
            Apply();
    }

    public void Apply()
    {
        if (button == null) return;
        lastApplied = applied;
        // Shows the normal-orientation icon when sticking to the surface and the screen icon
        // otherwise. A texture that failed to load leaves the previous image in place, but the
        // gray tint is still applied.
        Texture2D tex = applied ? normalTex : screenTex;
        if (glyph != null)
        {
            if (tex != null)
                glyph.style.backgroundImage = new StyleBackground(tex);
            glyph.style.unityBackgroundImageTintColor = iconGray;
        }
    }
}
