using System;
using UnityEngine.UIElements;

/// <summary>
/// Small pieces shared by the library windows.
/// </summary>
public static class PersonalLibraryWidgets
{
    /// <summary>
    /// A one-line search box that stretches across its row and calls onChanged after every edit
    /// (the caller reads the value, and may debounce). Clicking in keeps the caret where it lands.
    /// </summary>
    public static TextField SearchField(string tooltip, Action onChanged)
    {
        TextField field = new TextField();
        field.tooltip = tooltip;
        field.isDelayed = false;
        field.style.flexGrow = 1f;
        field.style.flexShrink = 1f;
        field.style.minWidth = 80f;
        field.selectAllOnFocus = false;
        field.RegisterValueChangedCallback(e =>
        {
            if (onChanged != null) onChanged();
        });
        return field;
    }
}
