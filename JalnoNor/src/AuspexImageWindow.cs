using JalnoNor.PBR;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Auspex's photo window: open a photo, then click two points on the known object (a coin, a
/// card) and two on the thing being measured. The clicks are turned into photo pixels and handed
/// to the measurement; the status line says which step is next.
/// </summary>
public class AuspexImageWindow : FloatingToolWindow
{
    public AuspexMeasurement measurement;
    public ReferenceImageController referenceImages;
    public PhotoMeshBuilder photoMeshBuilder;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;

    private VisualElement photo;
    private Label status;

    protected override string WindowName { get { return "auspex-image-window"; } }
    protected override string WindowTitle { get { return "Measure Photo"; } }

    public override void Initialize(UIDocument doc)
    {
        base.Initialize(doc);
        if (measurement != null) measurement.OnChanged += Refresh;
    }

    void OnDestroy()
    {
        if (measurement != null) measurement.OnChanged -= Refresh;
    }

    protected override void OnOpened()
    {
        Refresh();
    }

    public void ChoosePhoto()
    {
        var items = NativeDialogs.OpenFilePanel("Measure Photo", "",
            new[] { new TriLibCore.SFB.ExtensionFilter("Images", "png", "jpg", "jpeg") }, false);
        if (items == null || items.Count == 0 || items[0] == null || string.IsNullOrEmpty(items[0].Name)) return;
        LoadPhoto(items[0].Name);
    }

    public bool LoadPhoto(string path)
    {
        if (measurement == null || !File.Exists(path)) return false;
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(File.ReadAllBytes(path)))
        {
            Destroy(tex);
            Say("That file is not an image JalnoNor can read.");
            return false;
        }
        measurement.SetImage(tex, Path.GetFileNameWithoutExtension(path), false);
        return true;
    }

    /// <summary>The next click's meaning: known-object points first, then the measured object's.</summary>
    public void ClickPhoto(Vector2 pixel)
    {
        if (measurement == null || measurement.image == null) return;
        if (!measurement.hasRefA || (measurement.hasRefB && measurement.hasObjB)) measurement.SetRefPoint(0, pixel);
        else if (!measurement.hasRefB) measurement.SetRefPoint(1, pixel);
        else if (!measurement.hasObjA) measurement.SetObjPoint(0, pixel);
        else measurement.SetObjPoint(1, pixel);
    }

    protected override void BuildContent()
    {
        window.style.left = 80f;
        window.style.top = 80f;
        window.style.width = 520f;
        Button choose = new Button(ChoosePhoto);
        choose.text = "Choose Photo...";
        choose.AddToClassList("tbtn");
        window.Add(choose);
        photo = new VisualElement();
        photo.style.height = 360f;
        photo.style.backgroundColor = new Color(0.05f, 0.05f, 0.06f, 1f);
        photo.RegisterCallback<ClickEvent>(evt => OnPhotoClicked(evt.localPosition));
        window.Add(photo);
        status = new Label("");
        status.style.whiteSpace = WhiteSpace.Normal;
        window.Add(status);
    }

    /// <summary>Element coordinates to photo pixels (the photo is fitted inside the element, y up).</summary>
    void OnPhotoClicked(Vector3 local)
    {
        if (measurement == null || measurement.image == null || photo == null) return;
        Rect r = photo.contentRect;
        Texture2D img = measurement.image;
        float scale = Mathf.Min(r.width / img.width, r.height / img.height);
        if (!(scale > 0f)) return;
        float ox = (r.width - img.width * scale) * 0.5f, oy = (r.height - img.height * scale) * 0.5f;
        Vector2 pixel = new Vector2((local.x - ox) / scale, img.height - (local.y - oy) / scale);
        if (pixel.x < 0f || pixel.y < 0f || pixel.x > img.width || pixel.y > img.height) return;
        ClickPhoto(pixel);
    }

    void Refresh()
    {
        if (photo != null && measurement != null)
            photo.style.backgroundImage = measurement.image != null ? new StyleBackground(measurement.image) : new StyleBackground();
        if (status != null && measurement != null) status.text = measurement.StepStatus();
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
