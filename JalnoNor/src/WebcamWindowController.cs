using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Webcam window: a live camera in a window over the viewport, a camera picker and a
/// mirror switch (both remembered), and Save, which opens the current (cropped) frame as a
/// reference photo. Opening it starts the camera; closing stops it. Esc closes.
/// </summary>
public class WebcamWindowController : MonoBehaviour
{
    public ReferenceImageController referenceImages;
    public UIThemeController theme;

    WebcamFeed feed;
    VisualElement window, preview;
    Label note;
    DarkDropdown cameraDropdown;
    Toggle mirrorToggle;
    List<string> devices = new List<string>();
    bool open;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc, WebcamFeed webcamFeed)
    {
        feed = webcamFeed;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement app = root.Q("app") ?? root;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (feed != null)
        {
            feed.deviceName = UserPreferences.GetWebcamDevice("");
            feed.mirror = UserPreferences.GetWebcamMirror(false);
            feed.OnStateChanged += Refresh;
        }
        Build(root.Q("viewport-overlay") ?? app);
        Button dockBtn = root.Q<Button>("webcam-btn");
        if (dockBtn != null) dockBtn.clicked += () => SetOpen(true);
        app.RegisterCallback<KeyDownEvent>(e =>
        {
            if (open && e.keyCode == KeyCode.Escape) { SetOpen(false); e.StopPropagation(); }
        }, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    void OnDestroy()
    {
        if (feed != null) feed.OnStateChanged -= Refresh;
        if (cameraDropdown != null) cameraDropdown.ClosePopup();
    }

    void Build(VisualElement host)
    {
        window = new VisualElement { name = "webcam-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.left = 60; window.style.top = 60;
        window.style.width = 480;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Webcam window"));
        var title = new Label("Webcam");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        preview = new VisualElement { name = "webcam-preview" };
        preview.style.height = 270;
        preview.style.backgroundColor = Color.black;
        preview.style.justifyContent = Justify.Center;
        preview.style.alignItems = Align.Center;
        note = new Label();
        note.style.color = new Color(0.8f, 0.82f, 0.86f, 1f);
        preview.Add(note);
        window.Add(preview);

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6;
        cameraDropdown = new DarkDropdown();
        cameraDropdown.theme = theme;
        cameraDropdown.valuePrefix = "Camera: ";
        cameraDropdown.style.flexGrow = 1;
        cameraDropdown.onIndexChanged += i =>
        {
            if (feed == null || i < 0 || i >= devices.Count) return;
            feed.StartCamera(devices[i]);
            UserPreferences.SaveWebcamDevice(feed.deviceName);
        };
        row.Add(cameraDropdown);
        mirrorToggle = new Toggle("Mirror");
        mirrorToggle.RegisterValueChangedCallback(e =>
        {
            if (feed == null) return;
            feed.mirror = e.newValue;
            UserPreferences.SaveWebcamMirror(e.newValue);
        });
        row.Add(mirrorToggle);
        var save = new Button(SaveFrame) { text = "Save" };
        save.tooltip = "Open the current frame (cropped) as a reference photo.";
        save.AddToClassList("tbtn");
        row.Add(save);
        window.Add(row);
        host.Add(window);
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (feed == null) return;
        if (open)
        {
            devices = feed.DeviceNames();
            if (cameraDropdown != null)
            {
                cameraDropdown.SetChoices(devices.Count > 0 ? devices : new List<string> { "No camera" });
                cameraDropdown.SetIndex(Mathf.Max(0, devices.IndexOf(feed.deviceName)));
            }
            if (mirrorToggle != null) mirrorToggle.SetValueWithoutNotify(feed.mirror);
            feed.StartCamera(feed.deviceName);
            Refresh();
        }
        else
        {
            if (cameraDropdown != null) cameraDropdown.ClosePopup();
            feed.StopCamera();
        }
    }

    void Refresh()
    {
        if (feed == null || preview == null) return;
        bool live = feed.state == WebcamFeed.State.Live && feed.preview != null;
        preview.style.backgroundImage = live
            ? new StyleBackground(Background.FromRenderTexture(feed.preview))
            : new StyleBackground(StyleKeyword.None);
        string text = feed.state == WebcamFeed.State.Starting ? "Starting camera..."
            : feed.state == WebcamFeed.State.Failed ? feed.problem
            : feed.state == WebcamFeed.State.Idle ? "Camera off" : "";
        note.text = text;
        note.style.display = text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void SaveFrame()
    {
        if (feed == null || feed.state != WebcamFeed.State.Live || referenceImages == null) return;
        Texture2D shot = feed.CaptureCropped();
        if (shot != null) referenceImages.AddReferenceFromTexture(shot, "Webcam " + System.DateTime.Now.ToString("HH:mm:ss"));
    }
}
