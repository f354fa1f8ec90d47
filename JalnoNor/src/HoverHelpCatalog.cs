/*
 * Holds help strings keyed by element name, by USS class and by type name, filled once by Seed.
 * Lookup tries the name, then each of the element's classes in order, then the runtime type name,
 * and returns the first hit, so name entries beat class entries and class entries beat type
 * entries. HoverHelpAutoText.BuildText replaces {label} in the returned strings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;


public class HoverHelpCatalog : MonoBehaviour
{
    public Dictionary<string, string> byName = new Dictionary<string, string>();
    public Dictionary<string, string> byClass = new Dictionary<string, string>();
    public Dictionary<string, string> byType  = new Dictionary<string, string>();

    /// <summary>
    /// Guards Seed so the tables are filled only once; Lookup seeds on its own if it runs before
    /// Awake.
    /// </summary>
    public bool seeded = false;

    public void Awake()
    {
        Seed();
    }

    public void Seed()
    {
        if (seeded) return;
        seeded = true;

        byName["gizmo-display"] = "Orientation cube. Click a face, edge or corner to snap the camera to that view. Double-click to frame the model from that side. Drag to turn the view.";

        byClass[CollapsibleSection.headerClass] = "{label}\nClick to open or close this section.";
        byClass["splitter-bar"]                 = "Drag to resize the panels on either side.";
        byClass["unity-foldout__toggle"]        = "{label}\nClick to open or close.";

        byType["SplitterBar"]           = "Drag to resize the panels on either side.";
        byType["InkSwatchColorChip"]    = "Current paint color. Click the old half to go back to the color you had before.";
        byType["InkSwatchView"]         = "Ink swatches. Click a swatch to paint with that color.";
        byType["QuiverView"]            = "Quiver: your saved brushes. Click one to pick it up.";
        byType["GradientStopBar"]       = "Gradient stops. Click to add a stop, drag a stop to move it, drag it off the bar to remove it.";
        byType["GradientShapePreview"]  = "Preview of the gradient shape you will paint.";
    }

    public string Lookup(VisualElement ve)
    {
        if (ve == null) return null;
        if (!seeded) Seed();

        string hit;

        if (!string.IsNullOrEmpty(ve.name) && byName.TryGetValue(ve.name, out hit))
        {
            return hit;
        }

        foreach (string cls in ve.GetClasses())
        {
            if (byClass.TryGetValue(cls, out hit)) return hit;
        }

        // Uses the short runtime type name, so a subclass does not match its base type's entry.
        if (byType.TryGetValue(ve.GetType().Name, out hit))
        {
            return hit;
        }

        return null;
    }

    /// <summary>
    /// Runs a full Lookup; HoverHelpAutoText.IsInteractive calls this, and BuildText looks the
    /// element up again.
    /// </summary>
    public bool Has(VisualElement ve)
    {
        return Lookup(ve) != null;
    }
}
