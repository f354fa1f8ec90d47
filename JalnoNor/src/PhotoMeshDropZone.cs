/*
 * Shows an on-screen drop target that turns the next photo it receives into a mesh. Show builds
 * the overlay once, subscribes to app-state and photo-load events and arms the zone, while Hide
 * disarms it and clears any pending generate. A dropped path or clipboard image is loaded and
 * generated in the same call, whereas a photo chosen in the file dialog is picked up later through
 * OnPhotoLoaded using the generateOnNextPhoto flag. Switching the app to viewing, painting or
 * loading hides the zone.
 */
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// Drag-and-drop for PhotoMesh. While it is showing, the next photo that is dropped, pasted or
/// chosen goes straight into the mesh builder and the mesh is made from it right away.
///
/// The box sits on the viewport overlay; the overlay itself ignores picking, the box takes clicks
/// to open the file dialog.
public class PhotoMeshDropZone : MonoBehaviour
{
    public UIDocument uiDocument;
    public AppManager appManager;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;
    public UIThemeController theme;

    public const string Title = "Drop Photo Here To Create A Mesh";

    VisualElement overlay;
    VisualElement box;
    /// <summary>
    /// True between Show and Hide; the Take methods refuse input while it is false.
    /// </summary>
    bool armed;
    /// <summary>
    /// Set on the first Show; the handlers stay attached until OnDestroy, even while the zone is
    /// hidden.
    /// </summary>
    bool subscribed;

    // One-shot flag: the next photo that arrives is made into a mesh immediately.
    bool generateOnNextPhoto;

    // ------------------------------------------------------------------ public

    public bool IsArmed()
    {
        return armed;
    }

    public void Show()
    {
        // If the UI document has no root yet, nothing is built and overlay stays null, yet the
        // zone still arms and takes drops and pastes.
        EnsureBuilt();
        Subscribe();

        armed = true;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.Flex;
        }

        Say("PhotoMesh: drop a photo (or paste one) and the mesh is made from it right away.");
    }

    public void Hide()
    {
        armed = false;
        // Clearing the flag means a file dialog that returns after hiding does not generate a
        // mesh.
        generateOnNextPhoto = false;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.None;
        }
    }

    /// Called with a dropped image path. True when this zone took it; false when it is not armed.
    public bool TakeDroppedImage(string path)
    {
        if (!armed || photoMeshWindow == null || string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Cleared first so that, should OnPhotoLoaded fire during LoadPhoto, HandlePhotoLoaded
        // does not generate as well; generation happens once below.
        generateOnNextPhoto = false;
        photoMeshWindow.LoadPhoto(path);
        if (!photoMeshWindow.HasPhoto())
        {
            // A failed load still counts as taken: the drop is consumed and nothing is generated.
            return true;
        }

        GenerateNow();
        return true;
    }

    public bool TakeClipboard()
    {
        if (!armed || photoMeshWindow == null)
        {
            return false;
        }

        generateOnNextPhoto = false;

        // The photo references before and after are compared: a null or unchanged photo means the
        // clipboard gave nothing new, and no mesh is made.
        Texture2D before = photoMeshWindow.LoadedPhoto();
        photoMeshWindow.UseClipboardPhoto();
        if (photoMeshWindow.LoadedPhoto() == null || photoMeshWindow.LoadedPhoto() == before)
        {
            return true;
        }

        GenerateNow();
        return true;
    }

    /// Opens the file dialog; the photo it brings back is then generated straight away.
    public void ChooseFromBox()
    {
        if (photoMeshWindow == null)
        {
            return;
        }

        // There is no armed check here; the flag is set before ChoosePhoto so the load event is
        // caught whenever it fires, and HandlePhotoLoaded still needs the zone armed.
        generateOnNextPhoto = true;
        photoMeshWindow.ChoosePhoto();
    }

    void GenerateNow()
    {
        // Cleared before the checks, so one photo triggers at most one generate, even when
        // CanGenerate fails.
        generateOnNextPhoto = false;
        if (photoMeshWindow == null || !photoMeshWindow.CanGenerate())
        {
            return;
        }

        Say("PhotoMesh: making the mesh from " + photoMeshWindow.PhotoName() + "...");
        photoMeshWindow.GenerateAndOpenTool();
    }

    void HandlePhotoLoaded()
    {
        if (armed && generateOnNextPhoto)
        {
            GenerateNow();
        }
    }

    void HandleState(AppManager.AppState state)
    {
        // Only these three states hide an armed zone; any other state change leaves it showing.
        if (armed && (state == AppManager.AppState.Viewing || state == AppManager.AppState.Painting || state == AppManager.AppState.Loading))
        {
            Hide();
        }
    }

    void Subscribe()
    {
        if (subscribed)
        {
            return;
        }

        subscribed = true;
        if (appManager != null)
        {
            appManager.OnStateChanged += HandleState;
        }

        if (photoMeshWindow != null)
        {
            photoMeshWindow.OnPhotoLoaded += HandlePhotoLoaded;
        }
    }

    void OnDestroy()
    {
        if (subscribed)
        {
            if (appManager != null)
            {
                appManager.OnStateChanged -= HandleState;
            }
            if (photoMeshWindow != null)
            {
                photoMeshWindow.OnPhotoLoaded -= HandlePhotoLoaded;
            }
        }

        // The overlay is detached from its host so it does not stay in the UI after this component
        // is gone.
        if (overlay != null && overlay.parent != null)
        {
            overlay.parent.Remove(overlay);
        }
    }

    // ------------------------------------------------------------------ build

    void EnsureBuilt()
    {
        // Built once; later Show calls reuse the same elements.
        if (overlay != null)
        {
            return;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        if (theme == null)
        {
            // The true argument lets the search include inactive objects.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = uiDocument.rootVisualElement;

        // Prefer the viewport overlay, then the app root, then the document root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        overlay = new VisualElement();
        overlay.name = "photomesh-drop-zone";

        // The overlay fills its host and ignores picking; only the box takes clicks.
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.right = 0;
        overlay.style.top = 0;
        overlay.style.bottom = 0;
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        // Orange fallback accent when no theme controller is found.
        Color ch = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        box = new VisualElement();
        box.style.width = Length.Percent(62f);
        box.style.height = Length.Percent(56f);
        // The box is 62% by 56% of the overlay but never smaller than 360 by 240 pixels.
        box.style.minWidth = 360f;
        box.style.minHeight = 240f;
        box.style.alignItems = Align.Center;
        box.style.justifyContent = Justify.Center;
        box.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.55f);

        float border = 4f;
        box.style.borderTopWidth = border;
        box.style.borderBottomWidth = border;
        box.style.borderLeftWidth = border;
        box.style.borderRightWidth = border;
        box.style.borderTopColor = ch;
        box.style.borderBottomColor = ch;
        box.style.borderLeftColor = ch;
        box.style.borderRightColor = ch;

        float radius = 18f;
        box.style.borderTopLeftRadius = radius;
        box.style.borderTopRightRadius = radius;
        box.style.borderBottomLeftRadius = radius;
        box.style.borderBottomRightRadius = radius;

        box.tooltip = "Drop or paste a photo to make a mesh from it. Click to choose one.";
        // Any click on the box that reaches it opens the file dialog and arms the one-shot
        // generate.
        box.RegisterCallback<ClickEvent>(evt => { ChooseFromBox(); });

        // A dark outer ring just outside the accent border.
        VisualElement chrome = new VisualElement();
        // The ring ignores picking so clicks on it still land on the box.
        chrome.pickingMode = PickingMode.Ignore;
        chrome.style.position = Position.Absolute;
        // Offsetting by border + 2 = 6 pixels puts the 2-pixel ring just outside the 4-pixel
        // accent border, with corners rounded 4 more than the box.
        chrome.style.left = -(border + 2f);
        chrome.style.right = -(border + 2f);
        chrome.style.top = -(border + 2f);
        chrome.style.bottom = -(border + 2f);

        Color pl = new Color(8f / 255f, 10f / 255f, 13f / 255f, 0.9f);
        chrome.style.borderTopWidth = 2f;
        chrome.style.borderBottomWidth = 2f;
        chrome.style.borderLeftWidth = 2f;
        chrome.style.borderRightWidth = 2f;
        chrome.style.borderTopColor = pl;
        chrome.style.borderBottomColor = pl;
        chrome.style.borderLeftColor = pl;
        chrome.style.borderRightColor = pl;
        chrome.style.borderTopLeftRadius = radius + 4f;
        chrome.style.borderTopRightRadius = radius + 4f;
        chrome.style.borderBottomLeftRadius = radius + 4f;
        chrome.style.borderBottomRightRadius = radius + 4f;
        box.Add(chrome);

        Label title = new Label(Title);
        // Labels ignore picking so clicking the text still opens the file dialog through the box.
        title.pickingMode = PickingMode.Ignore;
        title.style.fontSize = 34f;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.color = Color.white;
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        title.style.whiteSpace = WhiteSpace.Normal;
        title.style.marginLeft = 24f;
        title.style.marginRight = 24f;
        box.Add(title);

        Label sub = new Label("or paste one (Ctrl+V), or click here to choose a photo. The mesh is made the moment it arrives; tweak it after in More...");
        sub.pickingMode = PickingMode.Ignore;
        sub.style.fontSize = 14f;
        sub.style.marginTop = 14f;
        sub.style.color = new Color(1f, 1f, 1f, 0.7f);
        sub.style.unityTextAlign = TextAnchor.MiddleCenter;
        sub.style.whiteSpace = WhiteSpace.Normal;
        sub.style.marginLeft = 32f;
        sub.style.marginRight = 32f;
        box.Add(sub);

        Button notNow = new Button(Hide);
        notNow.text = "Not now";
        notNow.tooltip = "Put this away. PhotoMesh is still on the left toolbar.";
        notNow.AddToClassList("tbtn");
        notNow.AddToClassList("tbtn-edged");
        notNow.style.marginTop = 22f;
        notNow.style.height = 28f;
        // The button's own click runs Hide; stopping propagation keeps that click from bubbling to
        // the box and opening the file dialog.
        notNow.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); });
        box.Add(notNow);

        overlay.Add(box);
        // Index 1 puts the overlay right after the host's first child, or at index 0 when the host
        // is empty; later children draw over it.
        host.Insert(Mathf.Min(1, host.childCount), overlay);

        // Starts hidden; only Show makes it visible.
        overlay.style.display = DisplayStyle.None;
    }

    void Say(string msg)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(msg);
        }
    }
}
