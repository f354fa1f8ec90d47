using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Palette Match: while the tool is selected the active layer shows on the model redrawn with only
/// the colors the user has (PaletteMatchSource), through PaletteMatchQuantizer. Any change of
/// edge mode, strength, option or palette redraws it. Apply keeps the result as one undo step;
/// leaving the tool without Apply puts the layer back.
/// </summary>
public class PaletteMatchTool : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;
    public ModeController modeController;
    public PaletteMatchQuantizer quantizer;
    public PaletteMatchSource source;
    public PaletteMatchLayerSession session;
    public PaletteMatchOptionBar optionBar;

    /// <summary>0 None, 1 Dither (error diffusion), 2 Pattern (ordered).</summary>
    public int ditherMode = 1;
    /// <summary>0..1, how hard the dither works.</summary>
    public float strength = 0.8f;
    public bool active;
    public List<Color> palette = new List<Color>();

    const string PrefDither = "smp.palettematch.dither";
    const string PrefStrength = "smp.palettematch.strength";

    ToolsPanel toolsPanel;
    int paletteSignature;
    bool dirty;

    public void Initialize()
    {
        ditherMode = Mathf.Clamp(PlayerPrefs.GetInt(PrefDither, ditherMode), 0, 2);
        strength = Mathf.Clamp01(PlayerPrefs.GetFloat(PrefStrength, strength));
        toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
    }

    void OnToolChanged(string tool)
    {
        SetActive(tool == ToolsPanel.ToolPaletteMatch);
    }

    public void SetActive(bool on)
    {
        if (on == active) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.paletteMatchActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
        {
            if (session == null || !session.Begin())
            {
                Say("Palette Match: load a model with paint on the current layer first.");
                return;
            }
            Refresh();
            return;
        }
        if (session != null && session.active)
        {
            session.Revert();
            Say("Palette Match: left without Apply - the layer is back as it was.");
        }
        if (modeController != null) modeController.ClosePaletteMatchOptions();
    }

    public void SetDitherMode(int mode)
    {
        ditherMode = Mathf.Clamp(mode, 0, 2);
        PlayerPrefs.SetInt(PrefDither, ditherMode);
        Refresh();
    }

    public void SetStrength(float value)
    {
        strength = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(PrefStrength, strength);
        dirty = true;
    }

    /// <summary>Redraws the layer with the current palette and settings.</summary>
    public void Refresh()
    {
        dirty = false;
        if (!active || session == null) return;
        if (!session.active && !session.Begin()) return;
        palette = source != null ? source.Colors() : new List<Color>();
        paletteSignature = source != null ? source.Signature() : 0;
        if (palette.Count == 0)
        {
            Say("Palette Match: no colors to match to - add swatches under the color circle or paint jars to the bench.");
            return;
        }
        session.Preview(palette, ditherMode, strength);
        Say("Palette Match: " + (source != null ? source.Describe(palette.Count) : palette.Count + " colors")
            + ", " + session.lastPixelsMatched + " pixels changed. Apply keeps it.");
    }

    /// <summary>Keeps the matched layer as one undo step; the tool stays on with a fresh copy.</summary>
    public void Apply()
    {
        if (session == null || !session.active || !session.previewShown) return;
        session.Apply();
        Say("Palette Match applied - one Ctrl+Z takes it back.");
        if (active && session.Begin()) Refresh();
    }

    /// <summary>Puts the layer back as it was and starts over from it.</summary>
    public void Revert()
    {
        if (session == null || !session.active) return;
        session.Revert();
        Say("Palette Match: layer put back.");
        if (active) session.Begin();
    }

    void Update()
    {
        if (!active || source == null) return;
        // Strength drags and palette edits redraw once the value has settled for the frame.
        if (dirty || source.Signature() != paletteSignature) Refresh();
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
