// The stamp brush's axis-lock button in the top toolbar.

using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Toggles locking stamps to the symmetry axis from the "stamp-axislock-btn" button. Usable only
/// while symmetry is enabled; any symmetry change turns the lock off.
/// </summary>
public class StampAxisLockButton : MonoBehaviour
{
    public UIDocument uiDocument;
    public SymmetrySettings symmetry;
    public UIThemeController theme;

    public event Action OnChanged;

    Button button;
    bool isOn;
    bool canUse;

    /// <summary>True while stamps are locked to the symmetry axis.</summary>
    public bool Locked => canUse && isOn;

    /// <summary>The axis the stamps are locked to, valid while Locked.</summary>
    public SymmetrySettings.Axis LockedAxis => symmetry != null ? symmetry.axis : SymmetrySettings.Axis.X;

    public void Initialize(UIDocument doc, SymmetrySettings sym)
    {
        uiDocument = doc;
        if (symmetry != null) symmetry.OnChanged -= HandleSymmetryChanged;
        symmetry = sym;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (symmetry != null) symmetry.OnChanged += HandleSymmetryChanged;

        if (button != null) button.clicked -= Toggle;
        button = doc != null && doc.rootVisualElement != null ? doc.rootVisualElement.Q<Button>("stamp-axislock-btn") : null;
        if (button != null) button.clicked += Toggle;

        isOn = false;
        canUse = symmetry != null && symmetry.enabled;
        Apply();
    }

    void OnDestroy()
    {
        if (button != null) button.clicked -= Toggle;
        if (symmetry != null) symmetry.OnChanged -= HandleSymmetryChanged;
    }

    public void Toggle()
    {
        if (!canUse) return;
        isOn = !isOn;
        Apply();
    }

    void HandleSymmetryChanged()
    {
        canUse = symmetry != null && symmetry.enabled;
        isOn = false;
        Apply();
    }

    void Apply()
    {
        if (button != null)
        {
            button.SetEnabled(canUse);
            if (Locked)
            {
                button.AddToClassList("accent-soft-bg");
                button.AddToClassList("accent-fg");
                if (theme != null)
                {
                    Color a = theme.GetAccent();
                    button.style.backgroundColor = new Color(a.r, a.g, a.b, 0.13f);
                    button.style.color = a;
                }
            }
            else
            {
                button.RemoveFromClassList("accent-soft-bg");
                button.RemoveFromClassList("accent-fg");
                button.style.backgroundColor = StyleKeyword.Null;
                button.style.color = StyleKeyword.Null;
            }
            button.tooltip = "Lock stamps to the " + LockedAxis + " symmetry axis" + (canUse ? "" : " (needs symmetry on)");
        }
        var ev = OnChanged;
        if (ev != null) ev();
    }
}
