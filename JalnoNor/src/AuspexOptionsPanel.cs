using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Auspex's options: which known object is in the photo (its real length fills in, or type your
/// own in mm), the measured size, and the two measured exports. Built in code into the Auspex
/// options sidebar.
/// </summary>
public class AuspexOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public AuspexMeasurement measurement;
    public AuspexScaledExporter exporter;

    private VisualElement body;
    private DropdownField knownDrop;
    private FloatField lengthField;
    private Label sizeLabel;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void SetOpen(bool value)
    {
        if (value) Build();
        open = value && body != null;
        if (body != null) body.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) Refresh();
    }

    void Build()
    {
        if (body != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("auspex-options-sidebar") ?? root.Q(null, "app") ?? root;
        body = new VisualElement();
        body.name = "auspex-options";
        List<string> labels = AuspexKnownObjects.Labels();
        knownDrop = new DropdownField("Known object", labels, 0);
        knownDrop.RegisterValueChangedCallback(evt =>
        {
            int i = labels.IndexOf(evt.newValue);
            if (i >= 0 && measurement != null) measurement.SetKnownObject(i);
        });
        body.Add(knownDrop);
        lengthField = new FloatField("Real length (mm)");
        lengthField.RegisterValueChangedCallback(evt => { if (measurement != null) measurement.SetCustomLengthMm(evt.newValue); });
        body.Add(lengthField);
        sizeLabel = new Label("");
        sizeLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(sizeLabel);
        Button stl = new Button(() => { if (exporter != null) exporter.ExportStl(); });
        stl.text = "Export STL (mm)...";
        stl.AddToClassList("tbtn");
        body.Add(stl);
        Button glb = new Button(() => { if (exporter != null) exporter.ExportGlb(); });
        glb.text = "Export glTF (m)...";
        glb.AddToClassList("tbtn");
        body.Add(glb);
        host.Add(body);
        if (measurement != null) measurement.OnChanged += Refresh;
    }

    void Refresh()
    {
        if (body == null || measurement == null) return;
        List<string> labels = AuspexKnownObjects.Labels();
        if (measurement.knownObjectIndex >= 0 && measurement.knownObjectIndex < labels.Count)
            knownDrop.SetValueWithoutNotify(labels[measurement.knownObjectIndex]);
        lengthField.SetValueWithoutNotify(measurement.knownLengthMm);
        sizeLabel.text = exporter != null && exporter.ScaleReady() ? exporter.SizeText() : measurement.StepStatus();
    }

    void OnDestroy()
    {
        if (measurement != null) measurement.OnChanged -= Refresh;
    }
}
