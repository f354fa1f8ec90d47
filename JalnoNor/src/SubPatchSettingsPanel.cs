using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

// Persistent SubPatch settings for LightWave models: the subdivision level
// (1-4) and whether the Tab key turns SubPatch on and off. Both persist through
// UserPreferences, so a setting chosen here is restored the next time the app
// opens or a new model is loaded.

public class SubPatchSettingsPanel : MonoBehaviour
{
    public LwoSubpatchToggle subpatchToggle;
    public StatusBarController statusBar;
    public UIThemeController theme;

    public int level;                      // committed LW subpatch level (1-4)

    private SegmentedControl seg;          // the 1-4 level control
    private SegmentedControl tabSeg;       // the Tab off/on control

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;

        // Resolve the theme here if it was not wired, so the segmented controls
        // below are drawn with the live theme.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // A stored level outside 1-4 is pulled back into range, so the control below always has a
        // matching option.
        level = Mathf.Clamp(UserPreferences.GetLwoSubpatchLevel(LwoImporter.defaultSubpatchLevel), 1, 4);

        VisualElement slot = doc.rootVisualElement.Q("subpatch-level-seg");
        if (slot == null) return;

        var opts = new List<SegmentedControl.Option>();
        for (int i = 1; i <= 4; i++)
            opts.Add(new SegmentedControl.Option { value = i.ToString(), label = i.ToString() });

        seg = new SegmentedControl(theme);
        // A value that does not parse as an integer is ignored rather than changing the level.
        seg.onChange = v =>
        {
            int n;
            if (int.TryParse(v, out n)) SetLevel(n);
        };
        // Build is given the current level as the initially selected option, so the control opens
        // on the restored value.
        slot.Add(seg.Build(opts, level.ToString()));

        BuildTabKeyControl(doc.rootVisualElement);
    }

    public void BuildTabKeyControl(VisualElement root)
    {
        VisualElement slot = root.Q("subpatch-tab-seg");
        if (slot == null) return;

        // Without a toggle, the stored preference falls back to off.
        bool on = UserPreferences.GetLwoSubpatchTabKey(
            subpatchToggle != null ? subpatchToggle.hotkeyDefault : false);

        var opts = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "off", label = "Off" },
            new SegmentedControl.Option { value = "on",  label = "On"  },
        };
        tabSeg = new SegmentedControl(theme);
        // Any value other than "on" counts as off.
        tabSeg.onChange = v => SetTabKey(v == "on");
        slot.Add(tabSeg.Build(opts, on ? "on" : "off"));
    }

    public void SetTabKey(bool on)
    {
        // The toggle owns the persisted value; going through it keeps its own
        // hotkey state in step in the same call.
        if (subpatchToggle != null) subpatchToggle.SetHotkeyEnabled(on);
        else                        UserPreferences.SaveLwoSubpatchTabKey(on);

        if (statusBar != null)
            statusBar.SetStatus(on ? "Tab now turns SubPatch on and off on a LightWave model."
                                   : "Tab no longer changes SubPatch.");
    }

    public void SetLevel(int n)
    {
        // Clamped before the no-change test, so 7 while at 4 reads as no change and saves nothing.
        n = Mathf.Clamp(n, 1, 4);
        // Only a change is saved and applied.
        if (n == level) return;

        level = n;
        // Persisted now, so the next load opens at the chosen level.
        UserPreferences.SaveLwoSubpatchLevel(n);
        Debug.Log("[SubPatchSettingsPanel] level " + n);

        // While SubPatch is live the toggle rebuilds at the new level right away;
        // otherwise the level waits for the next time SubPatch is turned on.
        if (subpatchToggle != null && subpatchToggle.ReapplyLevel()) return;

        if (statusBar != null)
            statusBar.SetStatus("SubPatch level " + n + " - used the next time SubPatch is turned on.");
    }
}
