using System;
using UnityEngine.UIElements;

/// <summary>
/// One row of the view-options popover: its button and the check, icon and label parts drawn
/// in it, the probe that tells whether the option is on, the action that flips it, and the
/// state the row was last painted for (so it is only repainted on a change).
/// </summary>
public class ViewOptionsRow
{
    public Button button;
    public Label check;
    public VisualElement icon;
    public Label label;
    public Func<bool> isOn;
    public Action toggle;
    /// <summary>The row has been painted at least once, for the state in syncedOn.</summary>
    public bool synced;
    public bool syncedOn;
}
