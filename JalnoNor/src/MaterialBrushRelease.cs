using UnityEngine;

/// <summary>
/// Lets go of an armed PBR material when the user chooses something else to draw with (a
/// colour, a texture, a gradient, the clone stamp), and says so on the status bar.
/// </summary>
public class MaterialBrushRelease : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    public StatusBarController statusBar;

    public string lastReason = "";

    static MaterialBrushRelease instance;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Disarms the material brush, if one is armed; <paramref name="why"/> finishes
    /// the sentence "The material was put down because ...".</summary>
    public static void UserChangedWhatIsDrawn(string why)
    {
        MaterialBrushController brush = instance != null ? instance.materialBrush : null;
        if (brush == null) brush = Object.FindObjectOfType<MaterialBrushController>(true);
        if (brush == null || !brush.IsActive) return;
        string name = brush.ActiveMaterialName;
        brush.Disarm();
        string message = "Put down " + name + " because " + (string.IsNullOrEmpty(why) ? "you chose something else to paint with" : why) + ".";
        if (instance != null)
        {
            instance.lastReason = why ?? "";
            StatusBarController bar = instance.statusBar != null ? instance.statusBar : Object.FindObjectOfType<StatusBarController>(true);
            if (bar != null) bar.SetStatus(message);
        }
        Debug.Log("[MaterialBrushRelease] " + message);
    }
}
